// Stand-in for the game's Player (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    // EquipModifierNoBox: the SharedData float fields summed per slot into m_equipmentModifierValues.
    public static FieldInfo[] s_equipmentModifierSourceFields = { typeof(ItemDrop.ItemData.SharedData).GetField("m_modifier") };
    public float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];

    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public float m_teleportCooldown = 10f;
    public float m_stamina = 100f;
    public float m_lastCombatTimer = 1000f;
    public bool m_godMode;
    public bool m_ghostMode;
    public Skills m_skills = new Skills();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // The teleport is advanced before the stats each frame. UpdateStats is empty in this stub,
        // unlike the game, where it regenerates stamina and updates food and other stats over
        // time.
        UpdateTeleport(dt);
        UpdateStats(dt);
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public void OnSpawned()
    {
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        return true;
    }

    // PortalArrival / TeleportWait: the trip ends once the timer passes 8 s.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer > 8f)
        {
            transform.position = m_teleportTargetPos;
            m_teleporting = false;
        }
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    /// <summary>
    /// Always false in this stub; the game reports whether the player is currently in a bed.
    /// </summary>
    public bool IsSleeping()
    {
        return false;
    }

    public bool CanSwitchPVP()
    {
        return true;
    }

    public void UseStamina(float v)
    {
        m_stamina -= v;
    }

    public void RPC_UseStamina(long sender, float v)
    {
        UseStamina(v);
    }

    public void AddStamina(float v)
    {
        m_stamina += v;
    }

    public void UpdateStats(float dt)
    {
    }

    public void UpdateModifiers()
    {
        // Eight equipment slots feed every modifier field. Each entry of m_equipmentModifierValues
        // is that field summed over whichever slots hold an item, so empty slots add nothing.
        ItemDrop.ItemData[] slots = { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem };
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in slots)
            {
                if (item != null) sum += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            }
            m_equipmentModifierValues[i] = sum;
        }
    }

    // The first inventory item that one of the recipe's requirements names, or null when the inventory holds none.
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == req.m_resItem.m_itemData.m_shared.m_name) return item;
            }
        }
        return null;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }
}
