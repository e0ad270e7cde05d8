using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelTerrain;

// Zone activation and looks, and the game patches: water, spawning, ground probes, terrain ops, building.
public sealed partial class Plugin : BaseUnityPlugin
{
    private void AttachLoaded()
    {
        // The zone dictionary cannot be changed while its values are being enumerated, so rebuilds
        // are collected here and applied after the loop.
        _rebuild.Clear();
        // The provisional-ground recheck is throttled: twice a second, not per
        // zone per frame while it waits for the game.
        bool recheck = _provisional.Count > 0 && Time.unscaledTime >= _nextProvisionalCheck;
        if (recheck) _nextProvisionalCheck = Time.unscaledTime + 0.5f;
        foreach (VoxelZone zone in _zones.Values)
        {
            // A zone with no ground under it yet: give it the game's heightmap
            // the moment it appears, so the attach has a ground to build from.
            if (zone.Heightmap == null)
            {
                long scanT = ScanT();
                Heightmap hmFound = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone.Zone));
                AttachAdd(1, scanT);
                // A distant-LOD heightmap is never attached; the zone waits for the full one.
                if (hmFound != null && !hmFound.IsDistantLod)
                {
                    scanT = ScanT();
                    zone.Attach(hmFound);
                    AttachAdd(2, scanT);
                    scanT = ScanT();
                    // Water is only clipped against a zone whose solid is ready.
                    if (zone.Ready)
                    {
                        zone.HideWaterIfDry(WaterLevel);
                        zone.ClipWater(WaterLevel);
                    }
                    AttachAdd(3, scanT);
                }
            }
            // The game's ground has now settled under a provisional zone and its
            // objects have spawned: compare the two, and where the level
            // diverges, redo the ground, so the solid matches the surface.
            if (recheck && _provisional.TryGetValue(zone.Zone, out float[] provisional)
                && ZoneSystem.instance.IsZoneLoaded(zone.Zone)
                && ZoneObjectsReady(zone.Zone))
            {
                long evalT0 = ScanT();
                try
                {
                    OwnZone final = OwnZoneReady(zone.Zone);
                    // The zone stays in _provisional and is compared again on a later recheck. The
                    // finally block still records the timing for this pass.
                    if (final == null) continue;  // the game's bare ground, not levelled
                    // Removed before comparing, so each provisional zone is compared at most once.
                    _provisional.Remove(zone.Zone);
                    float[] settled = final.Heights;
                    float maxDiff = 0f;
                    // Bounded by both arrays, so a size mismatch compares only the common prefix.
                    for (int k = 0; k < settled.Length && k < provisional.Length; k++)
                        maxDiff = Mathf.Max(maxDiff, Mathf.Abs(settled[k] - provisional[k]));
                    // A rebuild swaps the whole mesh and collider, which reads as the
                    // ground jumping under the player: only worth it for a real
                    // difference.
                    if (maxDiff > 0.01f) _rebuild.Add(zone.Zone);
                    Log.LogInfo($"Voxel zone {zone.Zone.x},{zone.Zone.y}: the game loaded it - "
                        + "location levelling " + (maxDiff > 0.01f
                            ? $"changes the ground by up to {maxDiff:0.00} m, rebuilt" : "matches, kept"));
                }
                finally { AttachAdd(4, evalT0); }
            }
        }
        // Levelling rebuilds go last: the old mesh is parked until its
        // replacement is built.
        foreach (Vector2s id in _rebuild)
        {
            // At most one mesh is parked per zone; an older parked one is destroyed first.
            if (_replacing.TryGetValue(id, out VoxelZone oldMesh)) oldMesh.Destroy();
            _replacing[id] = _zones[id];
            // Dropping it from _zones lets the scan rebuild it. CreateZoneInner sees the parked
            // entry and keeps the new zone hidden until then.
            _zones.Remove(id);
            _nextScan = 0f;  // rebuild it in the next batch, not in a second
        }
    }

    // Whether a zone's objects have spawned: the zone must be loaded and inside
    // the active area, every object of the zone must have its instance, and no
    // location in it may still be waiting to spawn.
    private static bool ZoneObjectsReady(Vector2s id)
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null
            || !ZoneSystem.instance.IsZoneLoaded(id)) return false;
        if (ZNetScene.instance.OutsideActiveArea(ZoneSystem.GetZonePos(id))) return false;
        _zoneZdos.Clear();
        // _zoneZdos is a shared static list, refilled on every call.
        ZDOMan.instance.FindSectorObjects(id, new SimulationDistance(0, 0, false), _zoneZdos, null);
        foreach (ZDO zdo in _zoneZdos)
        {
            int prefab = zdo.GetPrefab();
            // Objects whose prefab the scene does not know are skipped, so they cannot hold the
            // zone back.
            if (prefab == 0 || ZNetScene.instance.GetPrefab(prefab) == null) continue;
            ZNetView found = ZNetScene.instance.FindInstance(zdo);
            if (found == null) return false;  // spawned object not instantiated yet
            LocationProxy proxy = found.GetComponent<LocationProxy>();
            if (proxy != null && _locationNeedsSpawn(proxy)) return false;
        }
        return true;
    }

    // Creation waits for the game to have produced the zone's ground and its
    // geometry. `why` says what was missing.
    private bool TryActivate(Vector2s id, out string why)
    {
        why = null;
        // Unparking reuses an already built mesh, so none of the waits below apply.
        if (Unpark(id)) return true;  // edits already computed, no waiting
        Heightmap hm = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(id));
        // A distant-LOD heightmap does not match the zone we track; the full
        // one shows up once that zone is in range.
        if (hm != null && hm.IsDistantLod) hm = null;
        // The own-ground path skips the mesh and material checks below, and hm may be null there.
        if (OwnPath) return ActivateOwn(id, hm, out why);
        if (hm == null) { why = "terrain not loaded yet"; return false; }
        MeshFilter mf = hm.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0)
        {
            why = "terrain not built yet"; return false;
        }
        Material topMat = hm.GetComponent<MeshRenderer>()?.sharedMaterial;
        if (topMat == null) { why = "no terrain material"; return false; }
        if (!ZoneObjectsReady(id))
        {
            // The one-second wait restarts whenever the area drops back to loading.
            _areaReadySince.Remove(id);
            why = "area still loading"; return false;
        }
        // Once the area is ready, the zone waits a second for its terrain
        // edits before building on it.
        if (!_areaReadySince.TryGetValue(id, out float readySince))
        {
            // The first ready pass only records the time. Building needs a later call at least one
            // second of game time after it, and Time.time stops when the game's time scale is
            // zero.
            _areaReadySince[id] = Time.time;
            why = "waiting for terrain edits"; return false;
        }
        if (Time.time - readySince < 1f)
        {
            why = "waiting for terrain edits"; return false;
        }
        _areaReadySince.Remove(id);
        // On a client, the server's digs for the zone must have arrived.
        if (_remote && !HaveRemoteZone(id)) { why = "waiting for the server's digs"; return false; }
        return CreateZone(id, hm, topMat, false);
    }

    // Own ground: builds as soon as the zone's edits and ground are known,
    // without waiting for the game's heightmap.
    private bool ActivateOwn(Vector2s id, Heightmap hm, out string why)
    {
        why = null;
        if (_remote && !HaveRemoteZone(id)) { why = "waiting for the server's digs"; return false; }
        // On a client, the zone builds from the server's terrain.
        if (_remote && !HaveRemoteTerrain(id)) { why = "waiting for the server's terrain"; return false; }
        // A zone the game has not loaded yet is built provisionally and checked
        // again once its objects have spawned.
        bool appearing = !ZoneSystem.instance.IsZoneLoaded(id) || !ZoneObjectsReady(id);
        if (!GroundPrepared(id)) { why = "computing the ground"; return false; }
        return CreateZone(id, hm, null, appearing);
    }

    // Whether the game's own ground function may be run at all.
    private bool OwnPath => _ownGround.Value
        && HeightmapBuilder.instance != null && WorldGenerator.instance != null;

    // The zone build, timed as its own scan stage.
    private bool CreateZone(Vector2s id, Heightmap hm, Material topMat, bool provisional)
    {
        long createT = ScanT();
        try
        {
            return CreateZoneInner(id, hm, topMat, provisional);
        }
        finally { ScanAdd(3, createT); }
    }

    private bool CreateZoneInner(Vector2s id, Heightmap hm, Material topMat, bool provisional)
    {
        // Timings for the setup log line below.
        Stopwatch sw = Stopwatch.StartNew();
        Func<int, int, float> ownHeight = null;
        OwnPaint paint = null;
        Color32[] heightColors = null;
        if (_ownGround.Value && HeightmapBuilder.instance != null && WorldGenerator.instance != null)
        {
            ownHeight = OwnHeight;
            paint = MakeOwnPaint(id, hm);
            heightColors = OwnZoneData(id).Colors;
        }
        long tPaint = sw.ElapsedMilliseconds;
        // Without own paint and without a terrain material there is nothing to draw the top with.
        if (paint == null && topMat == null) return false;
        // These fields are set only around the constructor call and cleared right after it.
        _ownTarget = id;
        _ownTargetData = ownHeight != null ? OwnZoneData(id) : null;
        _nbHm.Clear();
        VoxelZone zone = new(id, hm, _cellSize.Value, topMat, WallMaterial(),
            _depthBelow.Value, _heightAbove.Value, ownHeight, paint, heightColors)
        { SoilDepth = _soilDepth.Value, DirtMaterial = SoilMaterial() };
        _ownTarget = null;
        _ownTargetData = null;
        long tGrid = sw.ElapsedMilliseconds;
        foreach (VoxelEdit e in LoadEdits(id)) zone.QueueEdit(e);
        long tEdits = sw.ElapsedMilliseconds;
        _zones[id] = zone;
        // While an old mesh is parked for this zone, the new one is built hidden.
        if (_replacing.ContainsKey(id)) zone.HoldHidden(true);
        _resetGrassFor.Add(id);
        if (_checkOwnGround.Value && hm != null) _ownCheck.Add((id, hm));
        // A zone built before the game loaded it keeps its heights, to be
        // compared once the game's ground has settled.
        if (provisional && ownHeight != null)
            _provisional[id] = OwnZoneData(id).Heights;
        else _provisional.Remove(id);
        Log.LogInfo($"Voxel zone {id.x},{id.y}: {zone.NX}x{zone.NY}x{zone.NZ} samples, "
            + $"{zone.Edits.Count} edits, set up in {sw.ElapsedMilliseconds} ms "
            + $"(paint + material {tPaint}, grid {tGrid - tPaint} [{zone.SetupProfile}], "
            + $"edits {tEdits - tGrid}, rest {sw.ElapsedMilliseconds - tEdits})"
            + (hm == null ? " (own ground, before the game loaded it"
                + (provisional ? ", provisional)" : ")") : ""));
        return true;
    }

    // ------------------------------------------------------------------ wall look ---

    // What the walls look like. The configured material comes first, with LOD
    // dithering off and unmodified, then up to eight distinct-named materials
    // with a triplanar shader or a cliff name. Searched once, cached; the
    // terrain material is the fallback when nothing is found.
    private Material WallMaterial()
    {
        // After the first search the cached list is used, and its first entry is the default look.
        if (_wallMatSearched) return _looks.Count > 0 ? _looks[0].Item2 : null;
        _wallMatSearched = true;
        string name = _wallMaterial.Value;
        Material best = null;
        var seen = new HashSet<string>();
        var others = new List<Material>();
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null || m.shader == null) continue;
            if (!string.IsNullOrEmpty(name))
            {
                // An exact name beats the first partial match; with several exact matches, the
                // last one found is kept.
                if (m.name == name) _wallMat = m;
                else if (best == null && m.name.Contains(name)) best = m;
            }
            // At most eight extra candidates, one per material name; the first material seen with
            // a name wins.
            if ((m.shader.name.IndexOf("Trilinear", StringComparison.OrdinalIgnoreCase) >= 0
                || m.name.IndexOf("cliff", StringComparison.OrdinalIgnoreCase) >= 0)
                && others.Count < 8 && seen.Add(m.name))
                others.Add(m);
        }
        if (_wallMat == null) _wallMat = best;
        if (_wallMat != null)
        {
            // The keywords are turned off on a copy, so the game's shared material is left
            // untouched. The copy is owned here and destroyed in UnloadAll.
            _wallMatFixed = new Material(_wallMat) { name = _wallMat.name + " (voxel)" };
            _wallMatFixed.DisableKeyword("LOD_FADE_CROSSFADE");
            _wallMatFixed.DisableKeyword("_ALPHATEST_ON");
            // Order of _looks: the modified copy, then the unmodified material, then the other
            // candidates. Index 0 is the default.
            _looks.Add((_wallMat.name + ", LOD dithering off", _wallMatFixed));
            _looks.Add((_wallMat.name + ", unmodified", _wallMat));
        }
        foreach (Material m in others)
            _looks.Add((m.name + " [" + m.shader.name + "]", m));
        foreach ((var label, Material m) in _looks)
            Log.LogInfo("Wall look candidate: " + label + "; " + Describe(m));
        if (_looks.Count == 0) Log.LogInfo("No wall material found, using terrain material");
        return _looks.Count > 0 ? _looks[0].Item2 : null;
    }

    // The buried soil's material, named by config; searched once, cached.
    private Material SoilMaterial()
    {
        if (_soilSearched) return _soilMat;
        _soilSearched = true;
        string name = _soilMaterial.Value;
        // An empty name is not retried, because the searched flag is already set.
        if (string.IsNullOrEmpty(name)) return null;
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m != null && m.name == name) { _soilMat = m; break; }
        }
        Log.LogInfo(_soilMat != null
            ? "Soil material: " + _soilMat.name + " (" + _soilMat.shader?.name + ")"
            : "Soil material " + name + " not found, rock everywhere");
        return _soilMat;
    }

    private static string Describe(Material m)
    {
        StringBuilder sb = new();
        sb.Append("keywords: ").Append(string.Join(" ", m.shaderKeywords)).Append("; properties:");
        Shader sh = m.shader;
        for (int i = 0; i < sh.GetPropertyCount(); i++)
        {
            string pn = sh.GetPropertyName(i);
            sb.Append(' ').Append(pn);
            var t = sh.GetPropertyType(i);
            if (t == ShaderPropertyType.Float || t == ShaderPropertyType.Range)
                sb.Append('=').Append(m.GetFloat(pn).ToString("0.###",
                    CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // The wall material the admin GUI currently picked (or the terrain material).
    internal static Material CurrentWallMaterial(Material topMat)
    {
        Plugin p = _self;
        if (p == null) return topMat;
        p.WallMaterial();
        // The picked index wraps over the candidate count, and a null entry falls back to the
        // terrain material.
        return p._looks.Count > 0 ? p._looks[p._wallLook % p._looks.Count].Item2 ?? topMat : topMat;
    }

    // ------------------------------------------------------------- admin actions ---

    // Turn one zone into voxel terrain, eagerly, and save the edits (empty) so
    // the choice survives restarts.
    private void Voxelize(Vector2s id)
    {
        // Clients never convert zones; only the host decides.
        if (_remote)
        {
            Say("Only the host can voxelize zones."); return;
        }
        if (_zones.ContainsKey(id))
        {
            Say("This zone is already voxel terrain."); return;
        }
        if (!TryActivate(id, out var why))
        {
            Say($"Can't voxelize here: {why}"); return;
        }
        _saved.Add(id);
        // An empty edit list is written on purpose, so the zone is still voxel terrain after a
        // restart.
        SaveEdits(id, _zones[id].Edits);  // record the choice even without edits
        Say($"Zone {id.x},{id.y} is now voxel terrain: dig with the pickaxe. {_revertKey.Value} reverts it.");
    }

    // Drop a zone's voxel data and its saved digs, and tell the clients.
    private void Revert(Vector2s id)
    {
        if (_remote)
        {
            Say("Only the host can revert zones."); return;
        }
        _serverCount.Remove(id);
        // Clients are told first, then the local zone, warm copy and parked mesh are dropped.
        SendReset(id);
        if (_zones.TryGetValue(id, out VoxelZone z))
        {
            z.Destroy(); _zones.Remove(id);
        }
        EvictWarm(id);  // a warm copy would resurrect the reverted zone
        if (_replacing.TryGetValue(id, out VoxelZone parked))
        {
            parked.Destroy(); _replacing.Remove(id);
        }
        if (_saved.Remove(id))
        {
            try
            {
                // A failed delete is ignored. The zone has already left _saved, so this message
                // still reports the digs as removed.
                File.Delete(ZoneFile(id));
            }
            catch
            {
            }
            Say($"Zone {id.x},{id.y}: digs removed"
                + (_worldMode ? " (rebuilt fresh)." : ", back to normal terrain."));
        }
        else Say("No digs in this zone.");
        _nextScan = 0f;
    }

    // Drops every zone and the cached state.
    private void UnloadAll()
    {
        foreach (VoxelZone z in _zones.Values) z.Destroy();
        _zones.Clear();
        ClearWarm();
        ClearReplacing();
        _paintFollow.Clear();
        _grassAfterPaint.Clear();
        _saved.Clear();
        _world = null;  // a fresh copy on the next connect, not this one's
        ResetNet();
        ResetExport();
        _wallMat = null;
        // Only the owned copy is destroyed; _wallMat is a shared scene material and is just
        // forgotten.
        if (_wallMatFixed != null) Destroy(_wallMatFixed);
        _wallMatFixed = null;
        _looks.Clear();
        // Clearing the flags makes the next search run again against the materials present then.
        _wallMatSearched = false;
        _soilMat = null;
        _soilSearched = false;
    }

    // ---------------------------------------- underground water ---

    private static float WaterLevel => ZoneSystem.instance != null
        ? ZoneSystem.instance.m_waterLevel : 30f;

    // While the camera is in a dry dug-out space, the water surfaces near it
    // are hidden; they are shown again once it is out.
    private void UpdateUndergroundWater()
    {
        Camera cam = Utils.GetMainCamera();
        bool dry = false;
        if (cam != null)
        {
            Vector3 camPos = cam.transform.position;
            foreach (VoxelZone z in _zones.Values)
                if (z.Ready && z.UndergroundDry(camPos, WaterLevel)) { dry = true; break; }
        }
        // Surfaces are hidden once per dry spell and restored only when the camera leaves it.
        if (dry && _undergroundHidden.Count == 0)
        {
            Vector3 camPos = cam.transform.position;
            foreach (WaterVolume w in WaterVolume.Instances)
            {
                if (w == null || w.m_waterSurface == null) continue;
                // Surfaces already off are not recorded, so the restore never turns on one the
                // game disabled itself.
                if (!w.m_waterSurface.enabled) continue;
                if (Flat(w.transform.position - camPos) > 128f) continue;
                w.m_waterSurface.enabled = false;
                _undergroundHidden.Add(w.m_waterSurface);
            }
        }
        else if (!dry && _undergroundHidden.Count > 0)
        {
            foreach (MeshRenderer r in _undergroundHidden)
                if (r != null) r.enabled = true;
            _undergroundHidden.Clear();
        }
    }

    // The state of each water volume near a point, logged once per distinct
    // state.
    private void WaterDiag(Vector3 p)
    {
        foreach (WaterVolume w in WaterVolume.Instances)
        {
            if (w == null || w.m_waterSurface == null) continue;
            if (Flat(w.transform.position - p) > 120f) continue;
            Vector2s zone = ZoneSystem.GetZone(w.transform.position);
            MeshFilter mf = w.m_waterSurface.GetComponent<MeshFilter>();
            Material mat = w.m_waterSurface.sharedMaterial;
            float[] depth = null;
            // A _depth read that throws is logged as "-".
            try { if (mat != null && mat.HasProperty("_depth")) depth = mat.GetFloatArray("_depth"); }
            catch { }
            float[] recomputed = _wvDepth(w);
            Heightmap hm = w.m_heightmap;
            string oceanDepth = hm != null
                ? string.Join("/", Array.ConvertAll(hm.GetOceanDepth(), x => x.ToString("0.0"))) : "-";
            string msg = $"Water {zone.x},{zone.y}: enabled {w.m_waterSurface.enabled}, mesh '"
                + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-") + "' "
                + $"tris {(mf != null && mf.sharedMesh != null ? mf.sharedMesh.triangles.Length / 3 : 0)}, "
                + $"force {w.m_forceDepth:0.00}, "
                + "depth " + string.Join("/", Array.ConvertAll(recomputed, x => x.ToString("0.00"))) + ", "
                + "mat _depth " + (depth != null
                    ? string.Join("/", Array.ConvertAll(depth, x => x.ToString("0.00"))) : "-")
                + ", heightmap " + (hm != null ? hm.name + " ocean " + oceanDepth : "none")
                + ", mat " + (mat != null ? mat.name + " q" + mat.renderQueue + " ["
                    + string.Join(" ", mat.shaderKeywords) + "]" : "-")
                + $", voxel zone {_zones.ContainsKey(zone)}";
            // Each distinct message is logged once. The seen set keeps every distinct message for
            // the rest of the session.
            if (_waterDiagSeen.Add(msg)) Log.LogInfo(msg);
        }
    }

    // Standing water and liquid queries must not report or use the heightmap
    // floor under a dug-out open space.
    private static bool DryAt(Vector3 p)
    {
        Plugin plugin = _self;
        if (plugin == null || plugin._zones.Count == 0) return false;
        foreach (VoxelZone z in plugin._zones.Values)
            if (z.Ready && z.IsDry(p, WaterLevel)) return true;
        return false;
    }

    private static void CharacterLiquidPrefix(Character __instance, ref float level, LiquidType type)
    {
        // -10000 means no liquid here. Values at or below -9999 already mean that and are left as
        // they are.
        if (type == LiquidType.Water && level > -9999f && DryAt(__instance.transform.position))
            level = -10000f;
    }

    private static void FloatingLiquidPrefix(Floating __instance, ref float level, LiquidType type)
    {
        if (type == LiquidType.Water && level > -9999f && DryAt(__instance.transform.position))
            level = -10000f;
    }

    // Liquid height queries other than tar report no liquid where the point is
    // dry.
    private static void GetLiquidPostfix(Vector3 p, LiquidType type, ref float __result)
    {
        // Tar queries always pass through unchanged.
        if (type != LiquidType.Tar && __result > -9999f && DryAt(p))
            __result = -10000f;
    }

    // A character under or inside the voxel solid is moved up to free space or
    // onto the surface instead of the game's own under-world handling.
    private static bool UnderWorldPrefix(Character __instance)
    {
        Plugin plugin = _self;
        // The local player is held while the ground at the spawn point is not
        // ready.
        if (plugin != null && __instance == Player.m_localPlayer
            && plugin.HoldSpawn(__instance.transform.position))
            return false;
        if (plugin == null || plugin._zones.Count == 0) return true;
        Vector3 pos = __instance.transform.position;
        foreach (VoxelZone z in plugin._zones.Values)
        {
            // The probe height is pinned to just above the grid origin, so only the horizontal
            // bounds decide, whatever height the character is at.
            if (!z.Ready || !z.Contains(new Vector3(pos.x, z.Origin.y + 1f, pos.z))) continue;
            float rescue = float.NaN;
            if (pos.y < z.Origin.y + 0.5f)
            {
                // Under the grid: out through the top.
                float top = z.TopAt(pos);
                if (!float.IsNaN(top)) rescue = top + 0.3f;
            }
            // Only inside a body does the ground around 60 cm above still
            // count.
            else if (z.DensityAt(pos + Vector3.up * 0.6f) > 0.15f)
            {
                // Buried: first try the nearest open air above, then fall
                // back to the surface.
                rescue = z.FreeSpaceAbove(pos, 30f);
                if (float.IsNaN(rescue))
                {
                    float top = z.TopAt(pos);
                    if (!float.IsNaN(top)) rescue = top + 0.3f;
                }
            }
            // A character inside a ready zone with no rescue height still skips the game's
            // under-world handling.
            if (float.IsNaN(rescue)) return false;
            Vector3 fixedPos = new(pos.x, rescue, pos.z);
            __instance.transform.position = fixedPos;
            Rigidbody rb = _body(__instance);
            // The body is moved as well and its velocity zeroed, so the next physics step starts
            // from the rescued spot with no fall speed carried over.
            if (rb != null) { rb.position = fixedPos; rb.linearVelocity = Vector3.zero; }
            _rescues++;
            if (__instance == Player.m_localPlayer)
                Log.LogInfo($"Rescued player from {pos} to {fixedPos}");
            // Only the first containing zone is considered; later zones are never tried.
            return false;
        }
        return true;
    }

    // ---- spawn, teleport and logout: wait for the voxel ground -----------------

    // Set while the game looks for a spawn point, so the ground-height answers
    // give the floor the player will stand on.
    private static bool _findingSpawn;
    // A logout point inside a cave (under a ready zone's top), as it was set.
    private static Vector3? _caveLogout;

    // While the ground around the player is still being built after a
    // teleport, the game is told the teleport goes on, so it keeps its loading
    // state and does not drop the player onto missing ground.
    private static void IsTeleportingPostfix(ref bool __result)
    {
        if (LoadingHold) __result = true;
    }

    private static void FindSpawnPrefix()
    {
        _findingSpawn = true;
    }

    // A spawn point where a voxel zone should be but is not built yet is "not
    // found yet": the game asks again on a later frame, until the zone is
    // ready or the wait runs out.
    private static void FindSpawnPostfix(ref bool __result, ref Vector3 point, bool usedLogoutPoint)
    {
        _findingSpawn = false;
        Plugin plugin = _self;
        if (!__result || plugin == null) return;
        // Back into the cave the player logged out in, not onto the surface
        // above it.
        if (usedLogoutPoint && _caveLogout.HasValue && Flat(_caveLogout.Value - point) < 1f)
            point = _caveLogout.Value;
        if (!plugin.SpawnWaits(point))
        {
            _spawnWaitStart = -1f;
            return;
        }
        // The wait (shared with the spawn hold) starts with the first answer
        // held back and ends with the first one let through.
        if (_spawnWaitStart < 0f) _spawnWaitStart = Time.unscaledTime;
        if (Time.unscaledTime - _spawnWaitStart > SpawnHoldLimit)
        {
            // Left run out, so the spawn hold does not wait a second time.
            Log.LogWarning($"Spawn at {point}: the voxel ground there is not ready after {SpawnHoldLimit:0} s, spawning anyway");
            return;
        }
        plugin.Hurry(point);
        __result = false;
    }

    // A logout point in a cave is kept as it was set, so the next spawn puts
    // the player back there; one on or over the top is the game's business.
    private static void LogoutPointPostfix(Vector3 point)
    {
        Plugin plugin = _self;
        VoxelZone z = plugin != null ? plugin.ZoneAt(point) : null;
        float top = z != null ? z.TopAt(point) : float.NaN;
        // Within a metre under the top is standing on it, not in a cave.
        if (float.IsNaN(top) || top < point.y + 1f)
        {
            _caveLogout = null;
            return;
        }
        _caveLogout = point;
        Log.LogInfo($"Logout point {point} is in a cave ({top - point.y:0.0} m under the top), kept");
    }

    // ---- ground info: diagnostics on the normal and cleared reads --------------

    // Counts the game's own ground answers, skipping the one the voxel probe
    // just gave.
    private static void GroundInfoPostfix(Vector3 normal, Vector3 point,
        Heightmap hmap, bool __result)
    {
        // Harmony still runs this postfix when the prefix skipped the original. The flag set by
        // the voxel prefix makes exactly one following postfix call reset it and skip counting, so
        // voxel answers are not counted as the game's own.
        if (_inVoxelProbe) { _inVoxelProbe = false; return; }
        _vCalls++;
        if (!__result || hmap == null) return;
        _vOk++;
        if (normal.y < 0.94f) _vTilt20++;
        if (normal.y < 0.866f) _vSteep++;
        if (hmap.IsCleared(point)) _vCleared++;
    }

    // Answer from the zone solid instead of the heightmap, by a ray down onto
    // the zone's layer.
    private static bool GroundInfoPrefix(Vector3 p, ref Vector3 point, ref Vector3 normal,
        ref Heightmap hmap, ref Heightmap.Biome biome, ref bool __result)
    {
        Plugin plugin = _self;
        if (plugin == null || plugin._zones.Count == 0) return true;
        foreach (VoxelZone z in plugin._zones.Values)
        {
            if (!z.Ready || !z.Contains(new Vector3(p.x, z.Origin.y + 1f, p.z))) continue;
            // Set before any early return, so misses and foreign hits are also kept out of the
            // game's counts.
            _inVoxelProbe = true;
            point = p;  // a stale out value is what reaches player placement otherwise
            normal = Vector3.up;
            hmap = null;
            biome = Heightmap.Biome.Meadows;
            // Every early return below reports no ground unless a zone hit overwrites these
            // values.
            __result = false;
            _giCalls++;
            // The ray runs from 1000 m above the point to 1000 m below it and only sees the zone's
            // own layer, so the point's height does not decide what is found.
            if (!Physics.Raycast(p + Vector3.up * 1000f, Vector3.down,
                out RaycastHit hit, 2000f, 1 << z.Layer, QueryTriggerInteraction.Ignore))
            {
                _giMiss++;
                return false;
            }
            if (hit.collider.GetComponent<VoxelTag>() == null || z.Heightmap == null)
            {
                // A different object is between the query and the zone: let the
                // game not answer rather than answer from a stranger.
                _giOther++;
                _giOtherName = hit.collider.name + " (layer "
                    + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")";
                return false;
            }
            point = hit.point;
            // From the zone's own gradient rather than the mesh's.
            normal = z.NormalAt(hit.point);
            // Up-facing from here on.
            if (normal.y < 0f) { normal = -normal; _giFlipped++; }
            hmap = z.Heightmap;
            biome = hmap.GetBiome(point, 0.02f, false);
            __result = true;
            _giOk++;
            if (normal.y < 0.866f) _giSteep++;
            if (normal.y < 0.94f) _giTilt20++;
            if (hmap.IsCleared(point)) _giCleared++;
            _giVegSum += hmap.GetVegetationMask(point);
            if (biome == Heightmap.Biome.None) _giNoBiome++;
            // Height above the water level.
            _giAltSum += point.y - WaterLevel;
            return false;
        }
        return true;
    }

    // ---- ground height and data: the voxel floor, not the heightmap ------------

    // Set by the height prefix when it answered, so the postfix that Harmony
    // still runs leaves that answer alone.
    private static bool _ghAnswered;

    // In a ready zone, the voxel floor at the point: the nearest chunk surface
    // at or below it (a cave floor under a cave ceiling), else the nearest one
    // below a point high above it. False outside ready zones or with no chunk
    // collider there.
    private static bool VoxelFloor(Vector3 p, out RaycastHit hit, out VoxelZone zone)
    {
        hit = default;
        Plugin plugin = _self;
        zone = plugin != null && plugin._zones.Count > 0 ? plugin.ZoneAt(p) : null;
        if (zone == null) return false;
        int mask = 1 << zone.Layer;
        // A spawn point is where the player stood, a little over or into its
        // floor; other queries sit on theirs.
        float above = _findingSpawn ? 1f : 0.3f;
        return NearestVoxelHit(p + Vector3.up * above, 2000f, mask, out hit)
            || NearestVoxelHit(p + Vector3.up * 1000f, 2000f, mask, out hit);
    }

    // The nearest voxel chunk straight down from `from`. All hits are taken, so
    // the game's own colliders on the same layer are looked past.
    private static bool NearestVoxelHit(Vector3 from, float distance, int mask, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        int n = Physics.RaycastNonAlloc(from, Vector3.down, _ghHits, distance, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = _ghHits[i];
            if (h.collider == null || h.collider.GetComponent<VoxelTag>() == null) continue;
            if (!found || h.distance < nearest.distance) { nearest = h; found = true; }
        }
        return found;
    }

    // A ready zone's top from its own grid, for zones that keep no colliders
    // (far from the player) or where no chunk answered.
    private static bool VoxelTop(Vector3 p, out float top)
    {
        Plugin plugin = _self;
        VoxelZone z = plugin != null && plugin._zones.Count > 0 ? plugin.ZoneAt(p) : null;
        top = z != null ? z.TopAt(p) : float.NaN;
        return !float.IsNaN(top);
    }

    // The game's ray lands on a chunk, which has no Heightmap: the zone's
    // Heightmap, its biome and the voxel normal are answered, at the voxel
    // floor.
    private static void GroundDataPostfix(ref Vector3 p, ref Vector3 normal,
        ref Heightmap.Biome biome, ref Heightmap hmap)
    {
        if (!VoxelFloor(p, out RaycastHit hit, out VoxelZone z) || z.Heightmap == null) return;
        p = hit.point;
        normal = z.NormalAt(hit.point);
        if (normal.y < 0f) normal = -normal;
        hmap = z.Heightmap;
        biome = hmap.GetBiome(p, 0.02f, false);
    }

    private static bool GroundHeightOutPrefix(Vector3 p, ref float height, ref bool __result)
    {
        if (!VoxelFloor(p, out RaycastHit hit, out _)) return true;
        height = hit.point.y;
        __result = true;
        _ghAnswered = true;
        return false;
    }

    // No chunk answered in a ready zone: the game's heightmap there is hidden
    // or dug away, so the zone's own top is given.
    private static void GroundHeightOutPostfix(Vector3 p, ref float height, ref bool __result)
    {
        if (_ghAnswered) { _ghAnswered = false; return; }
        if (!VoxelTop(p, out float top)) return;
        height = top;
        __result = true;
    }

    private static void GroundHeightPostfix(Vector3 p, ref float __result)
    {
        if (VoxelFloor(p, out RaycastHit hit, out _)) __result = hit.point.y;
        else if (VoxelTop(p, out float top)) __result = top;
    }

    // --------------------------------------------------------- terrain ops ---

    // First ready zone whose horizontal bounds contain the point.
    private VoxelZone ZoneAt(Vector3 p)
    {
        foreach (VoxelZone z in _zones.Values)
            if (z.Ready && z.Contains(new Vector3(p.x, z.Origin.y + 1f, p.z))) return z;
        return null;
    }

    // Where a zone should be but is not ready yet: a zone with saved digs, or
    // any zone in world mode.
    private bool ShouldBeVoxel(Vector3 p)
    {
        Vector2s id = ZoneSystem.GetZone(p);
        if (_zones.TryGetValue(id, out VoxelZone z) && z.Ready) return false;
        return _worldMode || _saved.Contains(id);
    }

    // A spawn waits where ShouldBeVoxel says, and on a client without the host's zone list
    // yet, which cannot tell (as AreaBuilt).
    private bool SpawnWaits(Vector3 p)
    {
        return (_remote && !_indexReceived) || ShouldBeVoxel(p);
    }

    // Terrain ops in voxel zones (or where a zone should be) become voxel
    // edits and lose their heightmap effect; a smoothing stroke aimed at a
    // ceiling close by flattens that ceiling instead.
    private static bool TerrainOpPrefix(TerrainOp __instance)
    {
        Plugin plugin = _self;
        if (plugin == null || __instance == null || TerrainOp.m_forceDisableTerrainOps) return true;
        TerrainOp.Settings s = __instance.m_settings;
        Vector3 tPos = __instance.transform.position;
        // Only a pure smoothing stroke qualifies, and only when the looked-at hit faces downward
        // (normal y below -0.6) within 4 m of the op, since the squared distance is under 16.
        if (s != null && s.m_smooth && !s.m_raise
            && plugin.LookHit(out RaycastHit hit, out VoxelZone hitZone)
            && hit.normal.y < -0.6f
            && (hit.point - tPos).sqrMagnitude < 16f)
        {
            plugin.FlattenPlane(hitZone, hit.point,
                Mathf.Max(1.5f, s.m_smoothRadius), Vector3.down);
            // The op object is destroyed and the original is skipped, so the stroke has no other
            // effect.
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
        VoxelZone zone = s != null ? plugin.ZoneAt(tPos) : null;
        // A cultivate paint stroke records no voxel edit. Its heightmap effects are still switched
        // off below.
        bool materialStroke = s != null && s.m_paintCleared
            && s.m_paintType == TerrainModifier.PaintType.Cultivate;
        if (s != null && (zone != null || plugin.ShouldBeVoxel(tPos)))
        {
            if (!materialStroke) plugin.RecordStroke(zone, tPos, s);
            s.m_level = false;  // this op does nothing vanilla
            s.m_raise = false;
            s.m_smooth = false;
            if (s.m_paintCleared) FollowPaint(tPos, s.m_paintRadius);
        }
        return true;
    }

    // Record a terrain op as voxel edits in its zone; outside every loaded
    // zone, it is applied everywhere it reaches.
    private void RecordStroke(VoxelZone zone, Vector3 pos, TerrainOp.Settings modifier)
    {
        if (zone == null)
        {
            // Outside loaded zones, the reach is the op radius plus 1. For example, a level radius
            // of 4 affects zones within 5.
            if (modifier.m_level)
                ApplyEverywhere(VoxelEdit.Level(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square),
                    modifier.m_levelRadius + 1f, null, null);
            if (modifier.m_raise && modifier.m_raiseDelta != 0f)
                ApplyEverywhere(VoxelEdit.Raise(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_raisePower, modifier.m_square),
                    modifier.m_raiseRadius + 1f, null, null);
            if (modifier.m_smooth) ApplyEverywhere(VoxelEdit.SmoothTo(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_smoothPower),
                modifier.m_smoothRadius + 1f, null, null);
            Hurry(pos);
            return;
        }
        Log.LogInfo($"Terrain op at {pos} in voxel zone: level {modifier.m_level} "
            + $"(r {modifier.m_levelRadius}, offset {modifier.m_levelOffset}), raise {modifier.m_raise} "
            + $"(delta {modifier.m_raiseDelta}), smooth {modifier.m_smooth} "
            + $"(r {modifier.m_smoothRadius}, power {modifier.m_smoothPower})");
        // Characters are protected before the edits are recorded.
        ProtectCharacters(zone, pos, 8f);
        if (modifier.m_level)
            Record(zone, VoxelEdit.Level(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square));
        if (modifier.m_raise && modifier.m_raiseDelta != 0f)
            Record(zone, VoxelEdit.Raise(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_raisePower, modifier.m_square));
        if (modifier.m_smooth)
        {
            Vector3 center = pos + Vector3.up * modifier.m_levelOffset;
            // The smoothing centre's height is replaced by one computed from the zone itself, not
            // the op's own height.
            center.y = zone.SmoothTarget(center, modifier.m_smoothRadius, modifier.m_smoothPower);
            Record(zone, VoxelEdit.SmoothTo(center, modifier.m_smoothRadius, modifier.m_smoothPower));
        }
        // Protect is emptied once this stroke's edits are recorded, so it does not carry into the
        // next stroke.
        zone.Protect.Clear();
    }
    // The characters near a stroke are handed to the zone, so its edits leave
    // them room instead of burying them.
    private void ProtectCharacters(VoxelZone zone, Vector3 pos, float radius)
    {
        float r2 = radius * radius;
        foreach (Character c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (c == null || c.IsDead() || (c.transform.position - pos).sqrMagnitude > r2) continue;
            zone.Protect.Add(c.transform.position);
        }
    }

    private static int _lookMask;

    // The camera's centre ray onto a ready zone's chunk. Anything else in the
    // way (a piece, a rock) means the look is not on voxel rock.
    private bool LookHit(out RaycastHit hit, out VoxelZone zone)
    {
        hit = default;
        zone = null;
        Camera cam = Utils.GetMainCamera();
        if (cam == null || _zones.Count == 0) return false;
        if (_lookMask == 0) _lookMask = LayerMask.GetMask("static_solid", "terrain", "Default", "piece");
        int mask = _lookMask;
        foreach (VoxelZone z in _zones.Values) mask |= 1 << z.Layer;
        if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out hit, 50f,
            mask, QueryTriggerInteraction.Ignore)) return false;
        VoxelTag tag = hit.collider.GetComponent<VoxelTag>();
        // Only a zone still registered under its id: the chunks of a parked or
        // replaced set would take edits that are never kept.
        if (tag == null || tag.Zone == null || !tag.Zone.Ready
            || !_zones.TryGetValue(tag.Zone.Zone, out VoxelZone live) || live != tag.Zone) return false;
        zone = live;
        return true;
    }

    // Flatten a ceiling or wall face: the rock standing out of the plane
    // through the point, on the normal's side, is cut away within the radius.
    private void FlattenPlane(VoxelZone zone, Vector3 point, float radius, Vector3 normal)
    {
        Log.LogInfo($"Flatten at {point} in voxel zone {zone.Zone.x},{zone.Zone.y}: "
            + $"r {radius:0.0}, normal {normal.ToString("F2")}");
        ProtectCharacters(zone, point, 8f);
        Record(zone, VoxelEdit.Plane(point, radius, normal));
        zone.Protect.Clear();
    }

    // ------------------------------------------------- tools and placement ---

    // A stroke that only smooths: on voxel floors it smooths, on a ceiling or
    // wall it flattens the face (the same test as TerrainOpPrefix).
    private static bool FlattensFaces(TerrainOp.Settings s) => s != null && s.m_smooth && !s.m_raise;

    // The looked-at voxel face a smoothing stroke at `at` flattens: a ceiling
    // or a wall within 4 m of it. Floors get the stroke itself.
    private bool FaceHit(Vector3 at, out RaycastHit hit, out VoxelZone zone)
    {
        return LookHit(out hit, out zone) && hit.normal.y <= 0.6f && (hit.point - at).sqrMagnitude < 16f;
    }

    // The stamina per use of the hoe, hammer and cultivator, from the config;
    // -1 leaves the item as it is.
    private static void ObjectDBPostfix(ObjectDB __instance)
    {
        Plugin plugin = _self;
        if (plugin == null) return;
        SetToolStamina(__instance, "Hoe", plugin._hoeStamina.Value);
        SetToolStamina(__instance, "Hammer", plugin._hammerStamina.Value);
        SetToolStamina(__instance, "Cultivator", plugin._cultivatorStamina.Value);
    }

    private static void SetToolStamina(ObjectDB db, string name, float stamina)
    {
        if (stamina < 0f) return;
        GameObject prefab = db.GetItemPrefab(name);
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item == null) return;
        item.m_itemData.m_shared.m_useStamina = stamina;
        Log.LogInfo($"{name}: stamina per use {stamina:0.##}");
    }

    // The first time a tool's piece table is used, its terrain pieces become
    // known to the player, so they can be placed on voxel ground from the
    // start.
    private static void SetPlaceModePrefix(Player __instance, PieceTable buildPieces)
    {
        if (buildPieces == null || !_tablesSeen.Add(buildPieces)) return;
        HashSet<string> known = _knownRecipes(__instance);
        if (known == null) return;
        int added = 0;
        foreach (GameObject go in buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_terrainOp != null && known.Add(piece.m_name)) added++;
        }
        if (added > 0) Log.LogInfo($"{buildPieces.name}: {added} terrain pieces made known");
    }

    // The placement ray on a voxel chunk: the zone's heightmap is given, so
    // ground pieces (hoe and cultivator strokes) can be placed there.
    private static void PieceRayPostfix(bool __result, Vector3 point, Vector3 normal, ref Heightmap heightmap)
    {
        Plugin plugin = _self;
        if (!__result || heightmap != null || plugin == null || plugin._zones.Count == 0) return;
        VoxelZone z = plugin.ZoneAt(point);
        if (z == null || z.Heightmap == null) return;
        // Only where the ray really met voxel ground: a short probe back along
        // the normal finds the chunk under the point.
        if (!Physics.Raycast(point + normal * 0.25f, -normal, out RaycastHit hit, 0.5f,
            1 << z.Layer, QueryTriggerInteraction.Ignore)
            || hit.collider.GetComponent<VoxelTag>() == null) return;
        heightmap = z.Heightmap;
    }

    // The ghost the wall marker was last shown on, and the frame, for the ring
    // below.
    private static GameObject _markedGhost;
    private static int _markedFrame = -10;

    // While a smoothing tool's ghost looks at voxel rock on a wall or ceiling,
    // the wall marker shows the face a stroke there flattens.
    private static void PlacementGhostPostfix(Player __instance)
    {
        Plugin plugin = _self;
        if (plugin == null || __instance != Player.m_localPlayer || plugin._zones.Count == 0) return;
        GameObject ghost = _ghost(__instance);
        if (ghost == null || !ghost.activeSelf) return;
        // The ghost is a look only: the stroke is the tool's selected piece's.
        ItemDrop.ItemData tool = _rightItem(__instance);
        PieceTable table = tool != null ? tool.m_shared.m_buildPieces : null;
        Piece piece = table != null ? table.GetSelectedPiece() : null;
        TerrainOp.Settings s = piece != null ? piece.m_terrainOp : null;
        if (!FlattensFaces(s) || !plugin.FaceHit(ghost.transform.position, out RaycastHit hit, out _)) return;
        float half = Mathf.Max(1.5f, s.m_smoothRadius);
        WallFx.Show(ghost, _marker(__instance), hit.point, hit.normal, half);
        _markedGhost = ghost;
        _markedFrame = Time.frameCount;
        if (_ghostLogged.Add(ghost.name))
            Log.LogInfo($"Wall marker on {ghost.name}: face normal {hit.normal.ToString("F2")}, "
                + $"half size {half:0.0} m, placement rotation "
                + $"{_placeRotation(__instance) * _placeRotationDeg(__instance):0} deg");
    }

    private static readonly HashSet<CircleProjector> _ringsHidden = new();

    // The tool's ring is set onto the voxel ground under it, and hidden while
    // the wall marker shows the face the stroke will flatten instead.
    private static void CircleProjectorPostfix(CircleProjector __instance)
    {
        Plugin plugin = _self;
        if (plugin == null) return;
        List<GameObject> segments = _segments(__instance);
        if (segments == null || segments.Count == 0) return;
        bool hide = _markedGhost != null && Time.frameCount - _markedFrame <= 1
            && Under(__instance.transform, _markedGhost.transform);
        if (hide || _ringsHidden.Contains(__instance))
        {
            foreach (GameObject seg in segments)
                if (seg != null && seg.activeSelf == hide) seg.SetActive(!hide);
            if (hide) { _ringsHidden.Add(__instance); return; }
            _ringsHidden.Remove(__instance);
        }
        if (plugin._zones.Count == 0) return;
        Vector3 c = __instance.transform.position;
        int moved = 0;
        foreach (GameObject seg in segments)
        {
            if (seg == null) continue;
            Vector3 sp = seg.transform.position;
            VoxelZone z = plugin.ZoneAt(sp);
            if (z == null) continue;
            // From a little over the ring, so a segment over a pit goes down
            // to its floor and one on a slope up onto it.
            if (!NearestVoxelHit(new Vector3(sp.x, Mathf.Max(sp.y, c.y) + 2f, sp.z), 12f,
                1 << z.Layer, out RaycastHit hit)) continue;
            seg.transform.position = new Vector3(sp.x, hit.point.y + 0.05f, sp.z);
            moved++;
        }
        if (moved > 0 && _projLogged.Add(__instance.GetInstanceID()))
            Log.LogInfo($"Ring {__instance.name}: {moved} of {segments.Count} segments set onto voxel ground");
    }

    private static bool Under(Transform t, Transform root)
    {
        for (; t != null; t = t.parent)
            if (t == root) return true;
        return false;
    }

    // A smoothing stroke aimed at a voxel wall flattens that wall: the piece
    // is not placed, the tool's swing is played here. Ceilings are left to
    // TerrainOpPrefix, which flattens them as the stroke lands.
    private static bool PlacePiecePrefix(Player __instance, Piece piece, ref bool __result)
    {
        Plugin plugin = _self;
        if (plugin == null || piece == null || __instance != Player.m_localPlayer) return true;
        TerrainOp.Settings s = piece.m_terrainOp;
        GameObject ghost = _ghost(__instance);
        if (!FlattensFaces(s) || ghost == null || _rightItem(__instance) == null
            || !plugin.FaceHit(ghost.transform.position, out RaycastHit hit, out VoxelZone zone)
            || hit.normal.y < -0.6f) return true;
        plugin.FlattenPlane(zone, hit.point, Mathf.Max(1.5f, s.m_smoothRadius), hit.normal);
        ZSyncAnimation zanim = _zanimRef(__instance);
        if (zanim != null) zanim.SetTrigger("swing");
        __result = true;
        return false;
    }
}
