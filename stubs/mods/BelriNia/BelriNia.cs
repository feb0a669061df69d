// Stand-in for the mesh mod of assembly BelriNia: only what OblaLin reaches.
namespace BelriNia
{
    public static class EbmApi
    {
        public static bool LightFlickerLodActive { get; set; }
    }
}
