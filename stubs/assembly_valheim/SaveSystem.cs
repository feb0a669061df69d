// Stand-in for the game's SaveSystem (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using System.IO;

public static class SaveSystem
{
    public static string GetCharacterFolderPath(FileHelpers.FileSource source)
    {
        return Utils.GetSaveDataPath(source) + "/characters/";
    }

    public static List<string> GetChunkFilesForSave(string saveDirectory)
    {
        List<string> files = new List<string>();
        if (Directory.Exists(saveDirectory))
        {
            files.AddRange(Directory.GetFiles(saveDirectory));
            files.Sort();
        }
        return files;
    }

    public static bool HasSessionFlag(SaveSystemSessionFlags flag)
    {
        // Always false here, whereas the game reports flags actually set this session.
        return false;
    }

    public static void InvalidateCache(SaveDataType dataType)
    {
    }
}
