// Stand-in for the game's FileHelpers (assembly_valheim): only what OblaLin uses.
using System.IO;

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud,
    }

    public enum FileHelperType
    {
        Binary,
    }

    public static bool CloudStorageSupported;
    public static LocalStorageSupport LocalStorageSupport = LocalStorageSupport.Supported;

    public static bool LocalStorageSupportedAndAllowed
    {
        get { return LocalStorageSupport == LocalStorageSupport.Supported; }
    }

    /// <summary>
    /// Ignores grouping and fileSource and always copies local files, unlike the game, which
    /// handles Cloud through cloud storage.
    /// </summary>
    public static void ReplaceOldFile(string path, string newPath, string oldPath, Splatform.CloudStorageFileGrouping grouping, FileSource fileSource)
    {
        if (File.Exists(path))
        {
            File.Copy(path, oldPath, true);
        }
        File.Copy(newPath, path, true);
        File.Delete(newPath);
    }
}
