// Stand-in for the game's Smelter (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public SmokeSpawner m_smokeSpawner;
    public Windmill m_windmill;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public bool m_requiresRoof;
    public bool m_haveRoof;
    public bool m_blockedSmoke;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // An item is allowed when the conversion list takes it.
    public bool IsItemAllowed(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public bool OnAddOre(Humanoid user)
    {
        return false;
    }

    public bool OnAddFuel(Humanoid user)
    {
        return false;
    }

    public void RPC_AddOre(long sender, string name, bool flag)
    {
    }

    public void RPC_AddFuel(long sender)
    {
    }

    public void UpdateSmelter()
    {
    }

    public void UpdateRoof()
    {
    }

    public void UpdateSmoke()
    {
    }

    public void UpdateState()
    {
    }

    public double GetDeltaTime()
    {
        return 0.0;
    }

    public float GetAccumulator()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_accTime, 0f);
    }

    public void SetAccumulator(float t)
    {
        m_nview.GetZDO().Set(ZDOVars.s_accTime, t);
    }

    public float GetFuel()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }

    public void SetFuel(float fuel)
    {
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public float GetBakeTimer()
    {
        return m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer, 0f);
    }

    public void SetBakeTimer(float t)
    {
        m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, t);
    }

    public int GetQueueSize()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
    }

    public string GetQueuedOre()
    {
        return "";
    }

    public void RemoveOneOre()
    {
    }

    public void QueueProcessed(string ore)
    {
    }

    public void SpawnProcessed()
    {
    }
}
