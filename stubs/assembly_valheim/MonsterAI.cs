// Stand-in for the game's MonsterAI (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
    public bool m_avoidWater = true;

    public override bool UpdateAI(float dt)
    {
        return base.UpdateAI(dt);
    }

    public void MakeTame()
    {
    }

    public void ResetPatrolPoint()
    {
        m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    // FightFrame: an allocating Physics.OverlapSphere(Vector3, float, int).
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        Collider[] hits = Physics.OverlapSphere(transform.position, maxRange, 0);
        return null;
    }
}
