// Stand-in for the game's MaterialVariationWorld (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class MaterialVariationWorld : MonoBehaviour
{
    private void Update()
    {
    }
}
