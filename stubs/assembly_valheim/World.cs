// Stand-in for the game's World (assembly_valheim): only what OblaLin uses.
public class World
{
    public string m_name = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public Version.World m_worldVersion;
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource;
    public AltBiomeWorldData m_biomeData;

    public string GetSaveDirectory(FileHelpers.FileSource source)
    {
        return Utils.GetSaveDataPath(source) + "/worlds_local/" + m_name + "/";
    }
}
