// Stand-in for the game's ImpactEffect (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    // CollisionContactsReuse: reads Collision.contacts.
    private void OnCollisionEnter(Collision info)
    {
        ContactPoint[] contacts = info.contacts;
    }
}
