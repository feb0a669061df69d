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

    /// <summary>
    /// Always false here; the game's OnAddOre takes an allowed ore from the user's inventory and
    /// sends it to the station by RPC.
    /// </summary>
    public bool OnAddOre(Humanoid user)
    {
        return false;
    }

    public bool OnAddFuel(Humanoid user)
    {
        return false;
    }

    // An allowed ore goes to the end of the queue: "item<n>" under the queue count.
    public void RPC_AddOre(long sender, string name, bool flag)
    {
        // The game's RPC_AddOre acts only on the station's owner; this stub queues for any caller.
        if (!IsItemAllowed(name))
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        zdo.Set(("item" + queued).GetStableHashCode(), name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    public void RPC_AddFuel(long sender)
    {
    }

    /// <summary>
    /// Empty here; the game's update burns fuel and turns queued ore into products over time.
    /// </summary>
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

    // The time since the stored start time (none stored: now), which becomes the new start time.
    public double GetDeltaTime()
    {
        ZDO zdo = m_nview.GetZDO();
        System.DateTime now = ZNet.instance.GetTime();
        double dt = (now - new System.DateTime(zdo.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        return dt;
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
        return GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0".GetStableHashCode(), "") : "";
    }

    // The first ore leaves the queue; the rest move up one place.
    public void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        if (queued == 0)
        {
            return;
        }
        for (int i = 1; i < queued; i++)
        {
            zdo.Set(("item" + (i - 1)).GetStableHashCode(), zdo.GetString(("item" + i).GetStableHashCode(), ""));
        }
        zdo.Set(("item" + (queued - 1)).GetStableHashCode(), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
    }

    // What the station made is counted under "spawnAmount".
    public void QueueProcessed(string ore)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("spawnAmount".GetStableHashCode(), zdo.GetInt("spawnAmount".GetStableHashCode(), 0) + 1);
    }

    public void SpawnProcessed()
    {
    }
}
