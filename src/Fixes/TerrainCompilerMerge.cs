using BepInEx.Configuration;
using OblaLin.Moved;

namespace OblaLin.Fixes
{
    // Merging a tile's terrain-compiler edits into the build it is doing, so the tile is not
    // built twice, is already done by Moved/TerrainRebuildSpread's merged first build. Its
    // switch ("02 - Client Performance" / "Merge Edited Terrain First Build", bound earlier by
    // MovedFromFgn) is this class's switch too, so there is no second patch and no second key.
    internal static class TerrainCompilerMerge
    {
        internal static ConfigEntry<bool> Enabled;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = TerrainRebuildSpread.ConfigMergeFirstBuild;
        }
    }
}
