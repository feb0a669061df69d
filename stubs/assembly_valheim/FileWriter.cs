// Stand-in for the game's FileWriter (assembly_valheim): only what OblaLin uses.
using System.IO;

public class FileWriter
{
    public enum WriterStatus
    {
        Open,
        CloseSucceeded,
    }

    public BinaryWriter m_binary;

    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping, FileHelpers.FileHelperType type, FileHelpers.FileSource fileSource)
    {
        m_binary = new BinaryWriter(File.Create(path));
    }

    public WriterStatus Status { get; private set; }

    public void Finish()
    {
        m_binary.Close();
        Status = WriterStatus.CloseSucceeded;
    }
}
