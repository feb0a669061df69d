// Stand-in for the MagicaCloth2 cloth component: only what OblaLin reaches.
namespace MagicaCloth2
{
    public class MagicaCloth : UnityEngine.MonoBehaviour
    {
    }
}
