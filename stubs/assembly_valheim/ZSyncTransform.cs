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
