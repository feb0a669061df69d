// Stand-in for the game's BiomeSector (assembly_valheim): only what OblaLin uses.
public class BiomeSector
{
    // Heightmap.GetBiomeColor(BiomeSector) answers from it.
    public Heightmap.Biome m_biome;
}
