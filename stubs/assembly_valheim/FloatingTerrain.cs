// Stand-in for the game's FloatingTerrain (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class FloatingTerrain : MonoBehaviour
{
    // SmallFixes0159 transpiler: reads Collision.contacts.
    private void OnCollisionStay(Collision collision)
    {
        ContactPoint[] contacts = collision.contacts;
    }
}
