// Stand-in for the game's ZSyncTransform (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public bool m_wasOwner;
    public Projectile m_projectile;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    public static List<ZSyncTransform> Instances = new List<ZSyncTransform>();

    public void OwnerSync()
    {
        // The body's velocity is synced only while m_syncBodyVelocity is on (KinematicOwnerSyncGuard turns it off).
        if (m_syncBodyVelocity && m_body != null && m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set("vel", Vector3.zero);
        }
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }
}
