using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
        // A fresh folder each run (and process), so every setting starts at its default.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "VoxelTerrain.Tests-" + Environment.ProcessId);
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Paths.ConfigPath, true); } catch (IOException) { } };
        _manager = new GameObject("BepInEx_Manager");
        _manager.AddComponent<Plugin>();
    }

    /// <summary>A new world (by default one never saved) whose local player stands on the ground at (x, z).</summary>
    public static Player World(float x, float z, string name = null)
    {
        Ensure();
        StandInWorld.Destroy();
        float was = Time.unscaledTime;
        EngineLoop.Reset(_manager);
        // Game time never goes back: the plug-in's timers are set from it.
        EngineLoop.RunFrame(was);
        StandInWorld.Create(name ?? "tests" + ++_worlds, true, new Vector3(x, 0f, z));
        for (int i = 0; i < 20 && Player.m_localPlayer == null; i++) EngineLoop.RunFrame(0.02f);
        Assert.NotNull(Player.m_localPlayer);
        return Player.m_localPlayer;
    }

    static readonly Stopwatch _pace = Stopwatch.StartNew();

    /// <summary>Frames at the game's pace (60 a second), so the plug-in's worker threads keep up as in the game.</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            EngineLoop.RunFrame(1f / 60f);
            Thread.Sleep(Math.Max(0, 16 - (int)_pace.ElapsedMilliseconds));
            _pace.Restart();
            Assert.Empty(EngineLoop.Exceptions);
        }
    }

    /// <summary>Frames until the condition holds (true) or the seconds of game time are up (false).</summary>
    public static bool Until(Func<bool> done, float seconds)
    {
        for (int i = 0; i < seconds * 60f; i++)
        {
            if (done()) return true;
            Frames(1);
        }
        return done();
    }
}
