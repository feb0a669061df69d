// Stand-in for the game's SaveFileHelper (assembly_valheim): only what OblaLin uses.
using System;
using System.IO;

public static class SaveFileHelper
{
    public class SaveReader : IDisposable
    {
        public BinaryReader m_binary;
        public ZPackage Pkg;

        public SaveReader(BinaryReader binary, ZPackage pkg)
        {
            m_binary = binary;
            Pkg = pkg;
        }

        public void Dispose()
        {
            m_binary.Close();
        }
    }

    public static SaveReader CreateZPackageForReading(string path, FileHelpers.FileSource fileSource)
    {
        // fileSource is ignored here; the game can also read cloud-stored saves.
        BinaryReader binary = new BinaryReader(File.OpenRead(path));
        ZPackage pkg = new ZPackage();
        pkg.SetReader(binary);
        return new SaveReader(binary, pkg);
    }
}
