// Stand-in for the game's Turret (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public class TrophyTarget
    {
        public ItemDrop m_item;
    }

    public ZNetView m_nview;
    public int m_maxAmmo = 10;
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Always false here, whatever the item; the game's turret takes matching ammo items and
        // loads them.
        return false;
    }

    /// <summary>
    /// Empty here, so no ammo is ever added, unlike the game.
    /// </summary>
    public void RPC_AddAmmo(long sender, string name)
    {
    }
}
