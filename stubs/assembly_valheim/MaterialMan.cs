// Stand-in for the game's MaterialMan (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public class PropertyContainer
    {
    }

    public static MaterialMan instance;
    public List<PropertyContainer> m_containersToUpdate = new List<PropertyContainer>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Does nothing in this stub; the game sets the named shader property on the object's
    /// renderers.
    /// </summary>
    public void SetValue<T>(GameObject go, int nameID, T value, bool updateRenderers = false)
    {
    }

    public void QueuePropertyUpdate(PropertyContainer p)
    {
        if (!m_containersToUpdate.Contains(p))
        {
            m_containersToUpdate.Add(p);
        }
    }
}
