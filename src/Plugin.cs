/*
 * Sets up the mod's settings and hooks into the game at load. Awake binds BepInEx settings and
 * rewrites a few old stored values to new defaults. It copies several settings into static fields
 * on VoxelZone, and only some of those copies follow later edits through SettingChanged. It then
 * installs Harmony patches that route game methods into static methods of this partial class.
 * Those static methods share state with the instance through the static fields declared here, and
 * through _self, which points back at the single instance.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace VoxelTerrain
{
    [BepInPlugin(Plugin.Guid, "VoxelTerrain", Plugin.Version)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used twice: as the BepInPlugin id and as the Harmony instance id in Awake, which every
        /// helper's Bind or Patch call receives.
        /// </summary>
        public const string Guid = "voxelterrain";
        /// <summary>
        /// Also printed in the load line at the end of Awake.
        /// </summary>
        public const string Version = "0.27.22";
        // Edits per batch: per zone-data packet, and per Update of a zone not yet built.
        internal const int ZoneChunk = 256;
        // Columns of the screen-probe grid; ScreenProbe's 96 x 54 walk depends on it.
        private const int ProbeW = 96;

        /// <summary>
        /// Starts as BepInEx's Logger, or Quiet(Logger) when DeveloperMode is off; static so the
        /// static patch methods can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static handle to the one instance, assigned first in Awake, so static patch methods can
        /// reach instance fields.
        /// </summary>
        private static Plugin _self;
        // True after a teleport until the zones around the player are built; the patched
        // Player.IsTeleporting reads it, so it is static.
        internal static bool LoadingHold;
        // Set by a finished own-ground job on its worker thread.
        private static volatile bool GroundJobDone;
        // The game's own (non-distant) heightmap regenerations, counted by RegeneratePostfix;
        // VanillaRegensLast is the count of the last report period.
        private static int VanillaRegens;
        private static int VanillaRegensLast;

        // Settings.
        private static ConfigEntry<bool> _devMode;
        /// <summary>
        /// Read together with _digRadius; per its description the radius scales by sqrt(damage /
        /// 20), so 80 pickaxe damage gives sqrt(4) = 2, i.e. 2.2 m at the default 1.1 m.
        /// </summary>
        private ConfigEntry<bool> _digScale;
        private ConfigEntry<bool> _showStatus;
        private ConfigEntry<bool> _checkOwnGround;
        private ConfigEntry<bool> _ownGround;
        private ConfigEntry<KeyboardShortcut> _caveDebugKey;
        private ConfigEntry<KeyboardShortcut> _revertKey;
        private ConfigEntry<KeyboardShortcut> _partsViewKey;
        private ConfigEntry<KeyboardShortcut> _wallLookKey;
        private ConfigEntry<KeyboardShortcut> _soilLookKey;
        /// <summary>
        /// Kept between 0.25 and 2 m by its AcceptableValueRange, which BepInEx clamps on load.
        /// </summary>
        private ConfigEntry<float> _cellSize;
        private ConfigEntry<float> _digRadius;
        private ConfigEntry<float> _depthBelow;
        private ConfigEntry<float> _heightAbove;
        private ConfigEntry<float> _loadDistance;
        private ConfigEntry<float> _activeDistance;
        private ConfigEntry<float> _hoeStamina;
        private ConfigEntry<float> _hammerStamina;
        private ConfigEntry<float> _cultivatorStamina;
        private ConfigEntry<float> _soilDepth;
        private ConfigEntry<float> _stonePerM3;
        /// <summary>
        /// Range 16 to 200 and default 80, from its binding in Awake.
        /// </summary>
        private ConfigEntry<int> _maxZones;
        /// <summary>
        /// 0 to 64; 0 means no zone is kept warm.
        /// </summary>
        private ConfigEntry<int> _warmZones;
        /// <summary>
        /// Milliseconds per frame, a double, bound between 1 and 30.
        /// </summary>
        private ConfigEntry<double> _meshBudget;
        private ConfigEntry<string> _wallMaterial;
        private ConfigEntry<string> _soilMaterial;

        // Attack's private character and weapon, for the static dig patches.
        private static AccessTools.FieldRef<Attack, Humanoid> _attackCharacter;
        /// <summary>
        /// FieldRefs to Attack's private m_character and m_weapon, resolved in Awake before any
        /// patch is installed, so the static dig patches find them set when they first run.
        /// </summary>
        private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> _attackWeapon;

        // The world and session.
        private string _world;
        private bool _remote;
        private bool _worldMode;
        private bool _indexReceived;
        private bool _wasTeleporting;

        // Timers, in Time.unscaledTime.
        private float _nextScan;
        private float _nextRescue;
        private float _nextSelfCheck;
        private float _nextStatsLog;
        private float _nextPartsView;
        private float _nextProvisionalCheck;
        private static float _paintFollowAt;

        // Scan.
        private bool _createWaited;
        private int _createDeferred;

        // The visibility ray batch.
        private NativeArray<RaycastCommand> _visCmdArr;
        /// <summary>
        /// Hits of a job-filled RaycastHit array may be read only after the JobHandle that writes
        /// them (_visJob) has completed.
        /// </summary>
        private NativeArray<RaycastHit> _visHitArr;
        private JobHandle _visJob;
        private bool _visPending;
        private Quaternion _visRot;
        private float _visSettleUntil;
        private bool _visWaited;
        private bool _skipVis;
        private int _visSkipped;
        /// <summary>
        /// The existing ProbeW comment gives a 96 x 54 grid, which is 5,184 probe points.
        /// </summary>
        private int _probeCount;
        private int _probeIndex;
        private int _probeMask;
        private Vector3 _sortFrom;
        private Comparison<VoxelZone> _byEdgeDistance;

        // Looks.
        private int _wallLook;
        private Material _wallMat;
        private Material _wallMatFixed;
        private Material _soilMat;
        private bool _wallMatSearched;
        private bool _soilSearched;

        // Debug and input.
        private bool _pickMode;
        private bool _savedCapture;
        private bool _partsView;
        private string _lastPickaxe;

        // Grass-probe counters, written by the static ground-info patches.
        private static int _giCalls, _giOk, _giMiss, _giOther, _giFlipped, _giSteep, _giTilt20, _giCleared, _giNoBiome;
        private static double _giVegSum, _giAltSum;
        private static int _vCalls, _vOk, _vTilt20, _vSteep, _vCleared;
        private static bool _inVoxelProbe;
        private int _lastLoggedCalls;

        // Counters for the profile line.
        private static int _rescues;
        private static int _meshesSkipped;
        private int _restored;

        // The zone being constructed, for OwnHeight; set only around the VoxelZone constructor.
        private Vector2s? _ownTarget;
        /// <summary>
        /// Paired with _ownTarget and valid only while it is set.
        /// </summary>
        private OwnZone _ownTargetData;

        void Awake()
        {
            // Assigned before anything else so that code reached later in Awake, or any patch, can
            // already use the instance.
            _self = this;
            Log = Logger;
            // Read at once, so the choice of logger below is fixed for the whole session; toggling
            // the setting later does not swap the logger back.
            _devMode = Config.Bind("General", "DeveloperMode", false,
                "The developer's keys: the cave debug pick (Ctrl+F4), the parts view (Alt+F3), the wall / soil looks (PageUp / PageDown), and the diagnostic log lines. Off: those keys do nothing (Home and Ctrl+Delete always work) and only warnings and errors are logged.");
            // Replaced before any logging, so the load line at the end of Awake already goes
            // through the quiet logger.
            if (!_devMode.Value)
                Log = Quiet(Logger);
            _caveDebugKey = Config.Bind("Keys", "CaveDebug",
                new KeyboardShortcut(KeyCode.F4, KeyCode.LeftControl),
                "Diagnostics: logs every cave / tunnel chunk within 40 m - drawn or hidden, and what its line-of-sight rays hit.");
            // A stored CaveDebug main key with KeyCode value 279 is replaced by Ctrl+F4. Assigning
            // Value changes the setting for this run, and with BepInEx's default save-on-set it is
            // also written to the file.
            if ((int)_caveDebugKey.Value.MainKey == 279)
                _caveDebugKey.Value = new KeyboardShortcut(KeyCode.F4, KeyCode.LeftControl);
            _revertKey = Config.Bind("Keys", "Revert",
                new KeyboardShortcut(KeyCode.Delete, KeyCode.LeftControl),
                "Turn the zone you stand in back to normal terrain (deletes its voxel edits).");
            _partsViewKey = Config.Bind("Keys", "PartsView",
                new KeyboardShortcut(KeyCode.F3, KeyCode.LeftAlt),
                "Debug: the voxel ground in flat colours by part - green = surface (the game's terrain material), red = walls (cave rock), blue = soil. A slit still there in it is a hole in the mesh; gone = a material's own effect.");
            _wallLookKey = Config.Bind("Keys", "WallLook",
                new KeyboardShortcut(KeyCode.PageUp),
                "Prototype: cycle the wall/ceiling material (rock / terrain / rock unmodified) to compare.");
            _soilLookKey = Config.Bind("Keys", "SoilLook",
                new KeyboardShortcut(KeyCode.PageDown),
                "Prototype: cycle the soil layer material (configured soil, then every cave material candidate).");
            // Same rewrite for Revert and SoilLook on value 279; WallLook below checks 278
            // instead, each rewritten to its own default.
            if ((int)_revertKey.Value.MainKey == 279)
                _revertKey.Value = new KeyboardShortcut(KeyCode.Delete, KeyCode.LeftControl);
            if ((int)_soilLookKey.Value.MainKey == 279)
                _soilLookKey.Value = new KeyboardShortcut(KeyCode.PageDown);
            if ((int)_wallLookKey.Value.MainKey == 278)
                _wallLookKey.Value = new KeyboardShortcut(KeyCode.PageUp);
            // Out-of-range values in the file are clamped into 0.25 to 2 by the
            // AcceptableValueRange when BepInEx loads them.
            _cellSize = Config.Bind("Voxels", "CellSize", 0.5f,
                new ConfigDescription("Voxel size in meters (smaller = smoother, heavier).",
                    new AcceptableValueRange<float>(0.25f, 2.0f)));
            // Only the value read now is copied into VoxelZone; no SettingChanged handler is
            // attached, so an edit during play takes effect only on the next load.
            VoxelZone.NotifyOncePerDig = Config.Bind("Digs", "NotifyOncePerDig", true,
                "Build pieces standing on dug ground are told once per dig, when the new ground's colliders are in (none lost). Off = the 0.27.22 way (told at the dig and per covering collider, up to 64 digs for 10 s).").Value;
            _digRadius = Config.Bind("Voxels", "DigRadius", 1.1f,
                new ConfigDescription("Radius removed per hit by a pickaxe with 20 pickaxe damage (antler pickaxe). Stronger pickaxes (damage incl. upgrades) and a higher Pickaxes skill dig wider.",
                    new AcceptableValueRange<float>(0.3f, 4.0f)));
            _digScale = Config.Bind("Voxels", "DigScalesWithPickaxe", true,
                "Dig radius grows with the pickaxe's pickaxe damage (sqrt of damage / 20) and up to +20% with the Pickaxes skill.");
            _depthBelow = Config.Bind("Voxels", "DepthBelowSurface", 100f,
                "How deep below the lowest surface point you can dig (m). Unbreakable bedrock at the bottom.");
            // Any stored value approximately equal to 24 moves to 100, including one a user chose
            // deliberately.
            if (Mathf.Approximately(_depthBelow.Value, 24f))
                _depthBelow.Value = 100f; // deep-cave default, existing configs move too
            _heightAbove = Config.Bind("Voxels", "HeightAboveSurface", 8f,
                "Air kept above the highest surface point (m).");
            _loadDistance = Config.Bind("Voxels", "LoadDistance", 160f,
                "Zones you dug in are loaded as voxels closer than this.");
            _maxZones = Config.Bind("Voxels", "MaxZones", 80,
                new ConfigDescription("Most voxel zones kept built and drawn at once (built zones stay out to the game's terrain hide distance; beyond this number the farthest are put away first).",
                    new AcceptableValueRange<int>(16, 200)));
            // Reports a zone id as voxel only when _zones holds that id and the zone is Ready; an
            // unknown id or a zone still being built gives false.
            VoxelZone.IsVoxel = id => _zones.TryGetValue(id, out var z) && z.Ready;
            _warmZones = Config.Bind("Voxels", "WarmZones", 12,
                new ConfigDescription("Zones you leave are kept whole (hidden) for when you come back - this many, the oldest dropped first (~1-3 MB each). 0 = always rebuilt.",
                    new AcceptableValueRange<int>(0, 64)));
            var openDig = Config.Bind("Voxels", "OpenDigTerrainDepth", 1000f,
                new ConfigDescription("Everything dug down to this depth is drawn with the game's terrain material, like a vanilla pickaxe pit (snow / grass to rock by slope). Wherever another material (soil, cave rock) meets it, the shaders draw the shared edge apart: see-through slits. 1000 = everywhere, no seams (default); a smaller depth keeps the soil and cave rock look deeper; 0 = that look everywhere (as before 0.27.6).",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // Exact comparison is reliable here because 6 is exactly representable as a float; 6
            // becomes 1000, any other value is kept.
            if (openDig.Value == 6f)
                openDig.Value = 1000f; // 0.27.6's former default, existing configs move too
            // Copied once now and again on every SettingChanged, so VoxelZone follows edits made
            // while the game runs.
            VoxelZone.OpenDigDepth = openDig.Value;
            openDig.SettingChanged += (_, __) => VoxelZone.OpenDigDepth = openDig.Value;
            var meshThreads = Config.Bind("Voxels", "MeshThreads", 0,
                new ConfigDescription("Voxel meshing jobs running at once on worker threads. 0 = half the CPU threads (leaves the rest to the game's main thread and Unity's own workers). More = zones mesh faster while flying, but the game can stutter.",
                    new AcceptableValueRange<int>(0, 64)));
            // 0 means automatic: 12 CPU threads give 12 / 2 = 6 jobs, while 2 or 3 threads give 1,
            // which Mathf.Max raises to 2. The SettingChanged lambda below repeats the same
            // formula, so the two must change together.
            VoxelZone.MaxInFlight =
                meshThreads.Value > 0 ? meshThreads.Value : Mathf.Max(2, Environment.ProcessorCount / 2);
            meshThreads.SettingChanged += (_, __) =>
                VoxelZone.MaxInFlight = meshThreads.Value > 0
                    ? meshThreads.Value
                    : Mathf.Max(2, Environment.ProcessorCount / 2);
            // One budget shared by all zones per frame, bound between 1 and 30 ms.
            _meshBudget = Config.Bind("Voxels", "MeshBudgetMs", 4.0,
                new ConfigDescription("Main-thread time per frame for the voxel meshes (uploading chunks, colliders), all zones together, nearest first. Lower = smoother flying, zones appear a little later; higher = faster loading, more hitches.",
                    new AcceptableValueRange<double>(1.0, 30.0)));
            // Range 10 to 160 m from the zone edge.
            _activeDistance = Config.Bind("Voxels", "ActiveDistance", 96f,
                new ConfigDescription("World mode: untouched zones become voxel terrain when you come this close to them (m from the zone edge), sooner in the direction you move; farther away the game's own terrain (looks the same) is drawn. Lower = less memory on weak PCs, but moving fast you can reach a zone before it's voxel.",
                    new AcceptableValueRange<float>(10f, 160f)));
            // New default; existing configs move to it too (the old value was 40)
            if (Mathf.Approximately(_activeDistance.Value, 40f))
                _activeDistance.Value = 96f;
            // stamina per strike; -1 keeps vanilla behaviour
            _hoeStamina = Config.Bind("Gameplay", "HoeStamina", 1f,
                new ConfigDescription("Stamina per hoe use (vanilla ~5, less with skill). -1 = vanilla.",
                    new AcceptableValueRange<float>(-1f, 50f)));
            // -1 is the low end of the 50-point range and means vanilla stamina; the same applies
            // to the hoe and cultivator entries.
            _hammerStamina = Config.Bind("Gameplay", "HammerStamina", 1f,
                new ConfigDescription("Stamina per hammer use: building, removing and repairing (vanilla ~5, less with skill). -1 = vanilla.",
                    new AcceptableValueRange<float>(-1f, 50f)));
            _cultivatorStamina = Config.Bind("Gameplay", "CultivatorStamina", 1f,
                new ConfigDescription("Stamina per cultivator use (vanilla ~5, less with skill). -1 = vanilla.",
                    new AcceptableValueRange<float>(-1f, 50f)));
            _wallMaterial = Config.Bind("Look", "CaveMaterial", "rock_internal",
                "Game material for everything dug (walls, ceilings, pit and tunnel floors). Triplanar materials (shader Custom/Trilinearmap) work best. Untouched ground keeps the terrain material.");
            _soilMaterial = Config.Bind("Look", "SoilMaterial", "",
                "Material for dug surfaces in the soil layer. Empty = the terrain's own dirt (what the hoe leaves), or the name of a game material.");
            // An old stored "mudpile" becomes the empty string, which the description defines as
            // the terrain's own dirt.
            if (_soilMaterial.Value == "mudpile")
                _soilMaterial.Value = "";
            _soilDepth = Config.Bind("Look", "SoilDepth", 10000f,
                "Depth of the soil layer (terrain dirt/rock texture) below the original ground (m); CaveMaterial below. Default: everything.");
            // A stored value approximately equal to 5 moves to 10000, the new default, which per
            // its description covers everything.
            if (Mathf.Approximately(_soilDepth.Value, 5f))
                _soilDepth.Value = 10000f;
            // Per the description a full hit removes about 5 m^3, so the default 0.35 gives about
            // 1.75 stone per hit.
            _stonePerM3 = Config.Bind("Voxels", "StonePerCubicMeter", 0.35f,
                new ConfigDescription("Stone dropped per cubic meter dug with the pickaxe (a full hit is ~5 m^3).",
                    new AcceptableValueRange<float>(0f, 5f)));
            _showStatus = Config.Bind("Look", "ShowStatus", true,
                "Small status line while you are in a voxel zone.");
            _checkOwnGround = Config.Bind("Voxels", "CheckOwnGround", false,
                "Diagnostics: every zone's own ground is computed a second time and compared with the game's terrain (log 'Own ground').");
            _ownGround = Config.Bind("Voxels", "OwnGround", true,
                "The voxel ground is built from the mod's own heights (world generator + location levelling + the world's old terrain edits, the same as the game's) instead of reading the game's terrain. Off = read the game's terrain.");
            // Looked up by field name on Attack; these must be set before the Attack patches below
            // can be reached.
            _attackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
            _attackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
            // One Harmony instance carries the patches of this class and of every helper given it
            // below.
            var harmony = new Harmony(Guid);
            CarrySkill.Bind(Config, harmony);
            GroundPiles.Bind(Config, harmony);
            LodCut.Patch(harmony);
            GroundContacts.Patch(harmony);
            FallDamage.Bind(Config, harmony);
            // CarrySkill is also added as a component on the plugin's GameObject, beside the
            // patches its Bind call installed.
            gameObject.AddComponent<CarrySkill>();
            harmony.Patch(AccessTools.Method(typeof(Attack), "SpawnOnHitTerrain"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SpawnOnHitTerrainPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(MeleePostfix)));
            // The same prefix guards both the collision rebuild here and the render rebuild below,
            // so a change to it affects both meshes.
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipTerrainMeshPrefix)));
            // Priority 900 is above Harmony's Priority.First (800); higher priorities run earlier,
            // so this prefix runs ahead of prefixes registered at the named levels.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "UpdateWear"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(HoldWearPrefix)) { priority = 900 });
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipTerrainMeshPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(Heightmap), "Regenerate"),
                postfix: new HarmonyMethod(typeof(Plugin),
                    nameof(RegeneratePostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(TerrainOp), "Awake"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TerrainOpPrefix)));
            // The same postfix is attached to ObjectDB.Awake and to CopyOtherDB, so it runs on
            // either path that fills the ObjectDB.
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ObjectDBPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(ObjectDBPostfix)));

            harmony.Patch(AccessTools.Method(typeof(Player), "SetPlaceMode"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(SetPlaceModePrefix)));
            harmony.Patch(AccessTools.Method(typeof(PlayerProfile), "SetLogoutPoint"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(LogoutPointPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(PlacementGhostPostfix)));
            harmony.Patch(AccessTools.Method(typeof(CircleProjector), "Update"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CircleProjectorPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "IsTeleporting"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(IsTeleportingPostfix)));
            // A prefix and a postfix on the same method, so work can be done on both sides of the
            // game's spawn search.
            harmony.Patch(AccessTools.Method(typeof(Game), "FindSpawnPoint"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(FindSpawnPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(FindSpawnPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "GetGroundData"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GroundDataPostfix)));
            // This overload takes a Vector3 and an out float, selected by MakeByRefType; the
            // single-Vector3 overload below is patched separately, so calls through either one are
            // intercepted.
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "GetGroundHeight",
                    new[] { typeof(Vector3), typeof(float).MakeByRefType() }),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(GroundHeightOutPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GroundHeightOutPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "GetGroundHeight",
                    new[] { typeof(Vector3) }),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GroundHeightPostfix)));
            // The same postfix sits on Player.TakeInput and PlayerController.TakeInput, so it runs
            // for both input checks.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(TakeInputPostfix)));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.TakeInput)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(TakeInputPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "PlacePiece"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(PlacePiecePrefix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "PieceRayTest"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(PieceRayPostfix)));
            // Character.SetLiquidLevel and Floating.SetLiquidLevel are separate methods, each with
            // its own prefix.
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.SetLiquidLevel)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(CharacterLiquidPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Floating), nameof(Floating.SetLiquidLevel)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(FloatingLiquidPrefix)));
            // Selects the GetLiquidLevel overload with a Vector3, a float and a LiquidType.
            harmony.Patch(AccessTools.Method(typeof(Floating), nameof(Floating.GetLiquidLevel),
                    new[] { typeof(Vector3), typeof(float), typeof(LiquidType) }),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GetLiquidPostfix)));
            TarFix.Patch(harmony);
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.UnderWorldCheck)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(UnderWorldPrefix)));
            // The prefix and postfix around GetGroundInfo feed the grass-probe counters declared
            // above.
            harmony.Patch(AccessTools.Method(typeof(ClutterSystem), "GetGroundInfo"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(GroundInfoPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GroundInfoPostfix)));
            // Unity may raise logMessageReceivedThreaded from worker threads as well as the main
            // thread, so PhysxLog can run off the main thread.
            Application.logMessageReceivedThreaded += PhysxLog;
            // Written through Log, so the quiet logger decides whether this line appears when
            // DeveloperMode is off.
            Log.LogInfo($"VoxelTerrain {Version} (prototype) loaded. {_revertKey.Value}: revert the zone you stand in.");
        }
    }
}
