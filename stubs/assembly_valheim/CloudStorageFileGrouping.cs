// Stand-in for the game's Splatform.CloudStorageFileGrouping (assembly_valheim): only what OblaLin uses.
namespace Splatform
{
    public enum CloudStorageFileGrouping
    {
        Character,
    }
}
