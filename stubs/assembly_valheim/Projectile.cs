// Stand-in for the game's Projectile (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    // FightFrame: an allocating Physics.SphereCastAll(Vector3, float, Vector3, float, int).
    private void FixedUpdate()
    {
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, 0f, transform.forward, 0f, 0);
    }

    // FightFrame: an allocating Physics.OverlapSphere(Vector3, float, int, QueryTriggerInteraction).
    public void DoAOE(Vector3 hitPoint)
    {
        Collider[] hits = Physics.OverlapSphere(hitPoint, 0f, 0, QueryTriggerInteraction.UseGlobal);
    }
}
