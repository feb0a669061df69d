// Stand-in for the FiresEasyBakeMeshes mod: only what OblaLin reaches.
namespace FiresEasyBakeMeshes
{
    public static class EbmApi
    {
        public static bool GpuFiresActive { get; set; }
    }
}
