// Stand-in for the game's BiomeHelpers (assembly_valheim): only what OblaLin uses.
public static class BiomeHelpers
{
    public static byte ToBiomeIndex(Heightmap.Biome biome)
    {
        int index = 0;
        for (int b = (int)biome; b > 1; b >>= 1)
        {
            index++;
        }
        return biome == Heightmap.Biome.None ? (byte)0 : (byte)(index + 1);
    }
}
