// Stand-in for the BepInEx loader: the plug-in attribute and base class, the config folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Environment.GetEnvironmentVariable("VOXELTERRAIN_CONFIG") is string s && s.Length > 0
            ? s : Path.Combine(".", "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made with the component, so both exist when Awake runs.
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute this stub falls back to the type's own name, unlike
            // BepInEx, which throws when such a plug-in is created.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name) { ToConsole = true };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info != null ? info.GUID : GetType().FullName) + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
