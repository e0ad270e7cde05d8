using System.IO;
using BepInEx;
using UnityEngine;
using VoxelTerrain;
using Xunit;

// The patches hold for the whole process, so the tests run one at a time on one set of them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in once, as the loader does, and makes the stand-in world the tests play in.</summary>
static class Host
{
    static GameObject _manager;
    static int _worlds;

    public static Plugin Plugin => _manager.GetComponent<Plugin>();

    public static void Ensure()
    {
        if (_manager != null) return;
        // A fresh folder each run, so every setting starts at its default.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "VoxelTerrain.Tests");
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        _manager = new GameObject("BepInEx_Manager");
        _manager.AddComponent<Plugin>();
    }

    /// <summary>A new world (by default one never saved) whose local player stands on the ground at (x, z).</summary>
    public static Player World(float x, float z, string name = null)
    {
        Ensure();
        StandInWorld.Destroy();
        EngineLoop.Reset(_manager);
        StandInWorld.Create(name ?? "tests" + ++_worlds, true, new Vector3(x, 0f, z));
        for (int i = 0; i < 20 && Player.m_localPlayer == null; i++) EngineLoop.RunFrame(0.02f);
        Assert.NotNull(Player.m_localPlayer);
        return Player.m_localPlayer;
    }
}
