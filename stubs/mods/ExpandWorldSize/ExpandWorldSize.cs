// Stand-in for the Expand World Size mod: only what OblaLin reaches.
namespace ExpandWorldSize
{
    public static class Configuration
    {
        public static float WorldTotalRadius { get; set; } = 10500f;
    }
}
