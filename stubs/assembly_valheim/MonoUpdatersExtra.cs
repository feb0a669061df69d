// Stand-in for the game's MonoUpdatersExtra (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;

public static class MonoUpdatersExtra
{
    public static void UpdateAI(List<IUpdateAI> source, string profileScope, float deltaTime)
    {
        foreach (var u in source.ToArray()) u.UpdateAI(deltaTime);
    }

    public static void CustomFixedUpdate(List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        foreach (var u in source.ToArray()) u.CustomFixedUpdate(deltaTime);
    }

    public static void CustomUpdate(List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        foreach (var u in source.ToArray()) u.CustomUpdate(deltaTime);
    }

    public static void CustomLateUpdate(List<IMonoUpdater> source, string profileScope, float deltaTime)
    {
        foreach (var u in source.ToArray()) u.CustomLateUpdate(deltaTime);
    }
}
