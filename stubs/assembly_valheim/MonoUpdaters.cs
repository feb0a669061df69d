// Stand-in for the game's MonoUpdaters (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class MonoUpdaters : MonoBehaviour
{
    public static readonly List<IUpdateAI> s_updateAI = new List<IUpdateAI>();
    public static readonly List<IMonoUpdater> s_fixedUpdate = new List<IMonoUpdater>();
    public static readonly List<IMonoUpdater> s_update = new List<IMonoUpdater>();
    public static readonly List<IMonoUpdater> s_lateUpdate = new List<IMonoUpdater>();

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        MonoUpdatersExtra.UpdateAI(s_updateAI, "MonoUpdaters.FixedUpdate.UpdateAI", dt);
        MonoUpdatersExtra.CustomFixedUpdate(s_fixedUpdate, "MonoUpdaters.FixedUpdate.CustomFixedUpdate", dt);
    }

    private void Update()
    {
        MonoUpdatersExtra.CustomUpdate(s_update, "MonoUpdaters.Update.CustomUpdate", Time.deltaTime);
    }

    private void LateUpdate()
    {
        MonoUpdatersExtra.CustomLateUpdate(s_lateUpdate, "MonoUpdaters.LateUpdate.CustomLateUpdate", Time.deltaTime);
    }
}
