// Stand-in for the game's WearNTearUpdater (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class WearNTearUpdater : MonoBehaviour
{
    public float m_sleepUntil;
    public float m_sleepUntilNext;
    public Texture m_ashlandsWearTexture;

    // WearUpdaterBudget: Update calls UpdateWearNTear; a pass is due while both sleep timers agree.
    private void Update()
    {
        float time = Time.time;
        if (time >= m_sleepUntilNext)
        {
            m_sleepUntil = m_sleepUntilNext;
            foreach (WearNTear w in WearNTear.GetAllInstances().ToArray())
            {
                if (w != null)
                {
                    w.UpdateWear(time);
                }
            }
        }
        UpdateWearNTear(Time.deltaTime, time);
    }

    private void UpdateWearNTear(float deltaTime, float time)
    {
        if (m_sleepUntil != m_sleepUntilNext)
        {
            return;
        }
        m_sleepUntilNext = time + 1f;
        var all = WearNTear.GetAllInstances();
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] != null && all[i].enabled)
            {
                all[i].UpdateCover(deltaTime);
            }
        }
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] != null)
            {
                all[i].UpdateAshlandsMaterialValues(time);
            }
        }
    }
}
