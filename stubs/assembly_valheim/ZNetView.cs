// Stand-in for the game's ZNetView (assembly_valheim): only what OblaLin uses.
using System.Reflection;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_distant;
    public bool m_persistent;
    public ZDO m_zdo;
    public static ZDO m_initZDO;

    private void Awake()
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
        // Unlike the game's Awake, this one never calls LoadFields, so field values saved on the
        // object are not applied when the view is created.
        m_zdo.Created = true;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ResetZDO()
    {
        if (m_zdo != null)
        {
            m_zdo.Created = false;
        }
        m_zdo = null;
    }

    public static void FinishGhostInit()
    {
    }

    // LoadFieldsCache's transpiler swaps the Type.GetFields(BindingFlags) call here.
    public void LoadFields()
    {
        if (m_zdo == null || !m_zdo.GetBool("HasFields"))
        {
            return;
        }
        foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
        {
            string typeName = component.GetType().Name;
            if (!m_zdo.GetBool("HasFields" + typeName))
            {
                continue;
            }
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                string key = typeName + "." + field.Name;
                if (field.FieldType == typeof(int) && m_zdo.GetInt(key, out int i))
                {
                    field.SetValue(component, i);
                }
                else if (field.FieldType == typeof(float) && m_zdo.GetFloat(key, out float f))
                {
                    field.SetValue(component, f);
                }
                else if (field.FieldType == typeof(bool) && m_zdo.GetBool(key, out bool b))
                {
                    field.SetValue(component, b);
                }
                else if (field.FieldType == typeof(Vector3) && m_zdo.GetVec3(key, out Vector3 v))
                {
                    field.SetValue(component, v);
                }
                else if (field.FieldType == typeof(string) && m_zdo.GetString(key, out string s))
                {
                    field.SetValue(component, s);
                }
            }
        }
    }

    private void OnDestroy()
    {
    }
}
