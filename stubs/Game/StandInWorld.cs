// Stand-in for the game (stand-in only): the host world the example and the tests play in.
using System.Collections.Generic;
using UnityEngine;

public static class StandInWorld
{
    private static readonly Dictionary<string, PlayerProfile> s_profiles = new Dictionary<string, PlayerProfile>();
    // The world's objects by world name, as its save keeps them across a restart.
    private static readonly Dictionary<string, ZDOMan> s_saves = new Dictionary<string, ZDOMan>();
    private static Material[] s_materials;

    // Everything of the world hangs under it, so Destroy takes it all.
    public static GameObject Root { get; private set; }

    // A host listens on loopback port ZNet.m_port; a client connects. The player appears at its logout point,
    // else at spawn on the ground, once loaded. Load the plug-in first, so the world's setup runs patched.
    public static void Create(string worldName, bool server = true, Vector3 spawn = default)
    {
        Destroy();
        Root = new GameObject("_World");
        WorldGenerator.instance = new WorldGenerator();
        HeightmapBuilder.instance = new HeightmapBuilder(WorldGenerator.instance);
        _ = Localization.instance;   // the game's words come up (SetupLanguage) on first use
        // A client's objects come from its host.
        ZDOMan.instance = server && s_saves.TryGetValue(worldName, out ZDOMan kept) ? kept : new ZDOMan();
        if (server) s_saves[worldName] = ZDOMan.instance;
        ZRoutedRpc.instance = new ZRoutedRpc();
        // Blank stand-ins of the game's materials that the plug-in looks up by name.
        if (s_materials == null || s_materials[0] == null)
            s_materials = new[] { new Material(Shader.Find("Custom/Trilinearmap")) { name = "rock_internal" }, new Material(Shader.Find("Standard")) { name = "cliff" } };
        Root.AddComponent<ZNet>().Init(worldName, server);
        Root.AddComponent<ZNetScene>().AddPrefab("TarPit", p => TarPit(p));
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<ObjectDB>();
        Root.AddComponent<ClutterSystem>();
        Root.AddComponent<MessageHud>();
        if (!s_profiles.TryGetValue(worldName, out PlayerProfile profile)) s_profiles[worldName] = profile = new PlayerProfile();
        Game game = Root.AddComponent<Game>();
        game.m_playerProfile = profile;
        game.m_spawnPoint = spawn;
        Spawn("Main Camera", spawn).AddComponent<GameCamera>();
    }

    public static void Destroy()
    {
        if (Root == null) return;
        Game.instance?.Logout();
        Object.Destroy(Root);
        Root = null;
        WorldGenerator.instance = null;
        HeightmapBuilder.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static GameObject Spawn(string name, Vector3 position)
    {
        var go = new GameObject(name);
        if (Root != null) go.transform.SetParent(Root.transform, false);
        go.transform.position = position;
        return go;
    }

    // A dip dug at a point on the ground, and a tar pit in it.
    public static LiquidVolume MakeTarPit(Vector3 center)
    {
        TerrainOp.Spawn(center, new TerrainOp.Settings { m_raise = true, m_raiseRadius = 4f, m_raiseDelta = -1.5f });
        return TarPit(center);
    }

    // The pit alone: made, or back from its kept ZDO.
    private static LiquidVolume TarPit(Vector3 center)
    {
        GameObject pit = Spawn("TarPit", center);
        pit.AddComponent<ZNetView>();
        pit.AddComponent<MeshFilter>();
        pit.AddComponent<MeshRenderer>();
        var surface = new GameObject("LiquidSurface");
        surface.transform.SetParent(pit.transform, false);
        surface.AddComponent<LiquidSurface>();
        var trigger = surface.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(10f, 4f, 10f);
        return pit.AddComponent<LiquidVolume>();
    }
}
