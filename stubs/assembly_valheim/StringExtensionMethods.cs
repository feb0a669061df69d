// Stand-in for the game's StringExtensionMethods (assembly_valheim): only what OblaLin uses.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str)
        {
            hash = unchecked(hash * 33 + c);
        }
        return hash;
    }

    public static string EnsureSlashes(this string path)
    {
        return path.Replace('\\', '/');
    }
}
