// Host program: plays BepInEx's chainloader and the game's part, so OblaLin starts on the stand-ins as its users start it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class GameHost
{
    public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

    // The game folder, the plug-ins as the chainloader loads them, then the game's own objects, in one of the
    // three ways the game runs: a player's game, a dedicated server (Application.isBatchMode, set by -batchmode) or,
    // with joined, a client joined to a server.
    public static void Start(string root, IEnumerable<string> pluginFiles, bool console, bool joined = false)
    {
        Paths.SetGameRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        if (console) BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new UnityLogListener());
        BepInEx.Logging.Logger.Sources.Add(new UnityLogSource());
        var assemblies = new List<Assembly> { LoadOblaLin() };
        assemblies.AddRange(pluginFiles.Select(f => Assembly.LoadFrom(Path.GetFullPath(f))));
        var types = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
        foreach (Type t in DependenciesFirst(types))
        {
            var meta = t.GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            Plugins.Add((BaseUnityPlugin)go.AddComponent(t));
        }
        StartGame(joined);
        // The plug-ins' Start runs on the first frame; then the local player spawns, as the game spawns it.
        Frames(1);
        if (!Application.isBatchMode)
        {
            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            Player.m_localPlayer = player.AddComponent<Player>();
            Player.m_localPlayer.OnSpawned();
        }
    }

    private static Assembly LoadOblaLin()
    {
        try { return Assembly.Load(new AssemblyName("OblaLin")); }
        catch (FileNotFoundException) { return Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "OblaLin.dll")); }
    }

    // A plug-in comes after the loaded plug-ins it names in BepInDependency, soft or hard.
    private static List<Type> DependenciesFirst(List<Type> types)
    {
        var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
        var order = new List<Type>();
        void Visit(Type t)
        {
            if (order.Contains(t)) return;
            foreach (var d in t.GetCustomAttributes<BepInDependency>())
                if (byGuid.TryGetValue(d.DependencyGUID, out Type dep) && dep != t) Visit(dep);
            if (!order.Contains(t)) order.Add(t);
        }
        types.ForEach(Visit);
        return order;
    }

    // The game's own objects, added as its scenes add them, so their Awake and Update patches run.
    private static void StartGame(bool joined)
    {
        new GameObject("_Menu").AddComponent<FejdStartup>();
        // The world scene: its objects wake together once the prefab table is set, as a loaded scene's do.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var net = main.AddComponent<ZNet>();
        net.m_isDedicated = Application.isBatchMode;
        net.m_isServer = !joined;
        List<GameObject> prefabs = Prefabs();
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        foreach (Type t in new[] { typeof(ZoneSystem), typeof(ObjectDB), typeof(MonoUpdaters), typeof(WearNTearUpdater), typeof(EnvMan),
                     typeof(ClutterSystem), typeof(Game), typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Minimap),
                     typeof(AudioMan), typeof(Menu), typeof(RandEventSystem), typeof(PersistentEventSystem), typeof(global::Console),
                     typeof(Pathfinding), typeof(MaterialMan) })
            main.AddComponent(t);
        // The game camera, and one clutter entry (grass) drawn with its own material.
        var camera = new GameObject("_GameCamera") { tag = "MainCamera" };
        camera.transform.SetParent(main.transform);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        var reflection = new GameObject("_Reflection");
        reflection.transform.SetParent(main.transform);
        var probes = new ReflectionProbe[2];
        for (int i = 0; i < 2; i++)
        {
            var probe = new GameObject("probe" + (i + 1));
            probe.transform.SetParent(reflection.transform);
            probes[i] = probe.AddComponent<ReflectionProbe>();
        }
        var sky = reflection.AddComponent<ReflectionUpdate>();
        sky.m_probe1 = probes[0];
        sky.m_probe2 = probes[1];
        var grass = new GameObject("grass");
        grass.transform.SetParent(prefabs[0].transform.parent);
        grass.AddComponent<InstanceRenderer>().m_material = new Material { renderQueue = 2000 };
        main.GetComponent<ClutterSystem>().m_clutter.Add(new ClutterSystem.Clutter { m_prefab = grass });
        // The item prefabs, and a status effect that draws Boars (the love-potion commands look for one).
        var db = main.GetComponent<ObjectDB>();
        db.m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        db.m_StatusEffects.Add(new SE_Stats { name = "SE_Pheromone", m_pheromoneTarget = prefabs[0], m_pheromoneSpawnMinLevel = 2,
            m_pheromoneSpawnChanceOverride = 50f, m_pheromoneMaxInstanceOverride = 3 });
        main.SetActive(true);
        ZNet.m_world = new World { m_name = "HostWorld" };
        // The zone the player stands in: its terrain tile and its spawner (ff_love_potion_spawns_test rolls through one).
        new GameObject("_ZoneTile", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider)).AddComponent<Heightmap>();
        var zone = new GameObject("_ZoneCtrl");
        zone.AddComponent<ZNetView>();
        zone.AddComponent<SpawnSystem>();
        // What was built there: a fire pit and a pole.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), new Vector3(20f, 0f, -20f), Quaternion.identity);
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_pole"), new Vector3(22f, 0f, -20f), Quaternion.identity);
        if (joined)
        {
            // The server this client joined: in the peer lists, and the owner of the world's objects.
            var server = new ZNetPeer { m_uid = 2, m_server = true, m_playerName = "server" };
            net.m_peers.Add(server);
            ZDOMan.instance.m_peers.Add(new ZDOMan.ZDOPeer { m_peer = server });
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) zdo.SetOwner(server.m_uid);
        }
    }

    // The prefabs the console commands and fixes name, under an inactive root as prefab assets are (no Awake until cloned).
    private static List<GameObject> Prefabs()
    {
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        var list = new List<GameObject>();
        GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            go.AddComponent<ZNetView>();
            foreach (Type t in components) go.AddComponent(t);
            list.Add(go);
            return go;
        }
        Make("Boar", typeof(Humanoid), typeof(MonsterAI));
        Make("piece_chest_wood", typeof(Piece), typeof(WearNTear), typeof(Container));
        // Fires: a fire pit to build, and a fire that burns in the world on its own; each has its looping sound and particles.
        foreach (GameObject fire in new[] { Make("fire_pit", typeof(Piece), typeof(WearNTear), typeof(Fireplace)), Make("fire", typeof(Fireplace)) })
        {
            var lit = new GameObject("_enabled");
            lit.transform.SetParent(fire.transform);
            lit.AddComponent<AudioSource>().loop = true;
            lit.AddComponent<ZSFX>();
            fire.GetComponent<Fireplace>().m_enabledObject = lit;
            foreach (string name in new[] { "flames", "smoke" })
            {
                var ps = new GameObject(name);
                ps.transform.SetParent(lit.transform);
                ps.AddComponent<ParticleSystem>();
            }
        }
        Make("smelter", typeof(Piece), typeof(WearNTear), typeof(Smelter));
        Make("Wood", typeof(ItemDrop));
        Make("wood_pole", typeof(Piece), typeof(WearNTear));
        return list;
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) MonoBehaviour.RunFrame();
    }

    // A line typed into the game's console; returns what the console printed for it.
    public static string Type(string line)
    {
        var output = new StringWriter();
        TextWriter was = System.Console.Out;
        System.Console.SetOut(output);
        try { global::Console.instance.TryRunCommand(line); }
        finally { System.Console.SetOut(was); }
        return output.ToString().TrimEnd();
    }

    // Closes as the game does: quitting raised, every object destroyed, the config and the log written.
    public static void Quit()
    {
        Application.Quit();
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>(true)) UnityEngine.Object.DestroyImmediate(go);
        foreach (var p in Plugins) p.Config.Save();
        foreach (var l in BepInEx.Logging.Logger.Listeners.ToList()) l.Dispose();
    }
}
