// Stand-in for the game's FileSourceHelper (assembly_valheim): only what OblaLin uses.
public static class FileSourceHelper
{
    public static bool IsCloud(FileHelpers.FileSource source)
    {
        return source == FileHelpers.FileSource.Cloud;
    }

    public static bool IsNotCloud(FileHelpers.FileSource source)
    {
        return !IsCloud(source);
    }
}
