// Stand-in for the game's Version (assembly_valheim): only what OblaLin uses.
public static class Version
{
    public enum World
    {
        ZDOHasRevisionAndOwner = 40,
        MinimapWorldGenVersion = 41,
    }
}
