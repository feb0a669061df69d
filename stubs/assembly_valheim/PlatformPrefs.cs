// Stand-in for the game's PlatformPrefs (assembly_valheim): only what OblaLin uses.
public static class PlatformPrefs
{
    public static int GetInt(string key, int defaultValue = 0)
    {
        return defaultValue;
    }
}
