// Stand-in for the game's Valheim.SettingsGui.ISettingsTab (assembly_valheim): only what OblaLin uses.
namespace Valheim.SettingsGui
{
    public interface ISettingsTab
    {
    }
}
