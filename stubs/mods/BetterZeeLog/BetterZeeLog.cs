// Stand-in for the BetterZeeLog mod: only what OblaLin reaches (its GUID).
using BepInEx;

namespace BetterZeeLog
{
    [BepInPlugin("redseiko.valheim.betterzeelog", "BetterZeeLog", "1.0.0")]
    public class BetterZeeLog : BaseUnityPlugin
    {
    }
}
