using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace VoxelTerrain;

// Own-path ground (paint, skipped vanilla meshes, the ground check) and the cave / draw debug reports.
public sealed partial class Plugin
{
    /// <summary>
    /// Builds the own-path paint for a zone from a copy of its computed paint mask and its heights,
    /// using the heightmap's material; returns null when no terrain material can be found.
    /// </summary>
    private OwnPaint MakeOwnPaint(Vector2s id, Heightmap hm)
    {
        Material material = hm != null ? hm.m_material : null;
        if (material == null)
        {
            // The heightmap is not set up yet: borrow the terrain material from the zone prefab.
            ZoneSystem zs = ZoneSystem.instance;
            Heightmap prefab = zs != null && zs.m_zonePrefab != null ? zs.m_zonePrefab.GetComponentInChildren<Heightmap>() : null;
            material = prefab != null ? prefab.m_material : null;
        }

        if (material == null)
        {
            return null;
        }

        OwnZone data = OwnZoneData(id);
        // The paint array is cloned so later edits to the zone data do not change the paint
        // already handed out; the revision records which terrain state the copy matches.
        return new OwnPaint(id, (Color32[])data.Paint.Clone(), data.Heights, material, data.Revision);
    }

    /// <summary>
    /// Brings each zone's own paint up to date when the live terrain revision has moved on, but
    /// only once computed data for exactly that revision is ready, so paint never pairs with other
    /// heights.
    /// </summary>
    private void RefreshOwnPaint()
    {
        PruneGroundJobs();
        foreach (VoxelZone v in _zones.Values)
        {
            OwnPaint own = v.Own;
            if (own == null)
            {
                continue;
            }

            LiveTerrainData(v.Zone, out uint revision);
            if (revision != own.Revision)
            {
                OwnZone data = OwnZoneReady(v.Zone);
                if (data != null && data.Revision == revision)
                {
                    own.Replace((Color32[])data.Paint.Clone(), revision);
                }
            }
        }
    }

    // Remember the zones a paint stroke may touch, so their next regeneration copies the new mask.
    private static void FollowPaint(Vector3 pos, float radius)
    {
        // Probes a 3 by 3 grid spread by radius plus one metre, so a stroke near a zone edge or
        // corner also marks the neighbours; for example radius 4 probes 5 m away in each
        // direction.
        float reach = radius + 1f;
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                _paintFollow.Add(ZoneSystem.GetZone(pos + new Vector3(dx * reach, 0f, dz * reach)));
            }
        }

        // The grass reset list is capped at 64 areas; further strokes still mark zones but do not
        // queue another grass reset.
        if (_grassAfterPaint.Count < 64)
        {
            _grassAfterPaint.Add(new Vector4(pos.x, pos.y, pos.z, reach));
        }

        // Stamped so UpdateRestore can drop stale follow requests after five seconds without a
        // regeneration.
        _paintFollowAt = Time.unscaledTime;
    }

    /// <summary>
    /// After the game regenerates a heightmap, copies its fresh paint mask into the own-path paint
    /// if that zone was marked by a paint stroke. Distant LOD heightmaps are neither counted nor
    /// followed.
    /// </summary>
    private static void RegeneratePostfix(Heightmap __instance)
    {
        if (__instance != null && !__instance.IsDistantLod)
        {
            VanillaRegens++;
        }

        Plugin self = _self;
        if (_paintFollow.Count == 0 || self == null || __instance == null || __instance.IsDistantLod)
        {
            return;
        }

        Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
        // Each marked zone is taken only once: removing it here means a later regeneration of the
        // same zone is not copied again until a new stroke.
        if (!_paintFollow.Remove(zone))
        {
            return;
        }

        if (self._zones.TryGetValue(zone, out VoxelZone v) && v.Own != null)
        {
            Texture2D mask = __instance.GetPaintMask();
            if (mask != null)
            {
                // The game's mask replaces the pixels but the revision is kept, so RefreshOwnPaint
                // does not treat it as a terrain change.
                v.Own.Replace(mask.GetPixels32(), v.Own.Revision);
                v.Own.Flush();
            }
        }

        // Grass is reset over every queued stroke area on each followed regeneration, since it is
        // not known which zone a stroke area belongs to.
        if (ClutterSystem.instance != null)
        {
            foreach (Vector4 area in _grassAfterPaint)
            {
                ClutterSystem.instance.ResetGrass(new Vector3(area.x, area.y, area.z), area.w);
            }
        }

        // The grass areas are cleared only when no marked zone is left to regenerate, so later
        // zones of the same stroke still reset grass.
        if (_paintFollow.Count == 0)
        {
            _grassAfterPaint.Clear();
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the game's terrain mesh build. It is skipped only on
    /// the own path, for a near heightmap whose voxel zone is ready; the heightmap is remembered so
    /// its mesh can be restored later.
    /// </summary>
    private static bool SkipTerrainMeshPrefix(Heightmap __instance)
    {
        Plugin self = _self;
        if (self == null || __instance == null || __instance.IsDistantLod || !self.OwnPath)
        {
            return true;
        }

        Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
        if (!self._zones.TryGetValue(zone, out VoxelZone v) || !v.Ready)
        {
            return true;
        }

        // HashSet.Add returns false for a heightmap already skipped, so the counter counts each
        // heightmap once.
        if (_noMesh.Add(__instance))
        {
            _meshesSkipped++;
        }

        return false;
    }

    /// <summary>
    /// Queues a skipped heightmap to get its game mesh back; heightmaps never skipped are ignored,
    /// and the list holds each one once.
    /// </summary>
    internal static void RestoreTerrainMesh(Heightmap hm)
    {
        if (hm == null || !_noMesh.Remove(hm))
        {
            return;
        }

        if (!_restore.Contains(hm))
        {
            _restore.Add(hm);
        }
    }

    /// <summary>
    /// Runs per frame. Expires follow requests five seconds after the last stroke, then restores
    /// queued game meshes near the camera, walking backwards so removals keep the indices valid.
    /// </summary>
    private void UpdateRestore(Vector3 cam)
    {
        if (_paintFollow.Count > 0 && Time.unscaledTime - _paintFollowAt > 5f)
        {
            _paintFollow.Clear();
            _grassAfterPaint.Clear();
        }

        if (_restore.Count == 0)
        {
            return;
        }

        float reach = LodCut.HideDistance() + 32f;
        for (int i = _restore.Count - 1; i >= 0; i--)
        {
            Heightmap hm = _restore[i];
            if (hm == null)
            {
                _restore.RemoveAt(i);
                continue;
            }

            Vector2s zone = ZoneSystem.GetZone(hm.transform.position);
            // A zone that became ready again needs no game mesh, so the heightmap goes back to the
            // skipped set instead of being regenerated.
            if (_zones.TryGetValue(zone, out VoxelZone v) && v.Ready)
            {
                _restore.RemoveAt(i);
                _noMesh.Add(hm);
            }
            else if (!(EdgeDistance(zone, cam) > reach))
            {
                _restore.RemoveAt(i);
                hm.Regenerate();
                _restored++;
                // Only one far zone per frame: the near ones come back first.
                if (EdgeDistance(zone, cam) > 128f)
                {
                    return;
                }
            }
        }
    }

    // Compares the own-path ground (heights, paint mask, vertex colours) with what the game built.
    private void CheckOwnGround(Vector2s id, Heightmap hm)
    {
        // Skipped for remote play, distant LOD, or before the game's builders exist, since the
        // comparison needs the world generator and height builder.
        if (_remote || hm == null || hm.IsDistantLod || HeightmapBuilder.instance == null || WorldGenerator.instance == null)
        {
            return;
        }

        try
        {
            List<float> game = _hmHeights(hm);
            Stopwatch sw = Stopwatch.StartNew();
            float[] own = ComputeGround(id, hm.transform.position, hm.m_width, hm.m_scale, out int modifiers, out bool oldEdits, out Color32[] paint, out Color32[] colours);
            double ms = sw.Elapsed.TotalMilliseconds;
            // A size mismatch means the grids cannot be compared point by point, so only the sizes
            // are logged.
            if (game == null || game.Count != own.Length)
            {
                Log.LogWarning(string.Format("Own ground {0},{1}: size {2} vs game {3}", id.x, id.y, own.Length, game?.Count));
                return;
            }

            float maxDiff = 0f;
            double sum = 0d;
            int worst = 0;
            int off = 0;
            for (int i = 0; i < own.Length; i++)
            {
                float diff = Mathf.Abs(own[i] - game[i]);
                sum += diff;
                // A vertex counts as off when its height differs by more than 1 cm; the mean and
                // the worst vertex cover all vertices.
                if (diff > 0.01f)
                {
                    off++;
                }

                if (diff > maxDiff)
                {
                    maxDiff = diff;
                    worst = i;
                }
            }

            // Heights are stored row by row with width plus one values per row, so index modulo
            // row gives the column and index divided by row the row.
            int row = hm.m_width + 1;
            // Minus one marks a check that could not run, logged as "-", unlike zero meaning it
            // ran and matched.
            int paintOff = -1;
            int colourOff = -1;
            int paintMax = 0;
            Texture2D mask = hm.GetPaintMask();
            if (mask != null && mask.width * mask.height == paint.Length)
            {
                Color32[] pixels = mask.GetPixels32();
                paintOff = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    int d = Mathf.Max(Mathf.Max(Mathf.Abs(pixels[i].r - paint[i].r), Mathf.Abs(pixels[i].g - paint[i].g)),
                        Mathf.Max(Mathf.Abs(pixels[i].b - paint[i].b), Mathf.Abs(pixels[i].a - paint[i].a)));
                    // A pixel or colour counts as off only when a channel differs by more than 1
                    // of 255, allowing for rounding.
                    if (d > 1)
                    {
                        paintOff++;
                    }

                    paintMax = Mathf.Max(paintMax, d);
                }
            }

            Mesh mesh = hm.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null && mesh.vertexCount == colours.Length)
            {
                Color32[] meshColours = mesh.colors32;
                colourOff = 0;
                for (int i = 0; i < meshColours.Length; i++)
                {
                    if (Mathf.Abs(meshColours[i].r - colours[i].r) > 1 || Mathf.Abs(meshColours[i].g - colours[i].g) > 1
                        || Mathf.Abs(meshColours[i].b - colours[i].b) > 1 || Mathf.Abs(meshColours[i].a - colours[i].a) > 1)
                    {
                        colourOff++;
                    }
                }
            }

            bool digs = _zones.TryGetValue(id, out VoxelZone v) && v.Edits.Count > 0;
            Log.LogInfo(string.Format("Own ground {0},{1}: max diff {2:0.000} m (vertex {3},{4}: own {5:0.00}, game {6:0.00}), ", id.x, id.y, maxDiff, worst % row, worst / row, own[worst], game[worst])
                + string.Format("mean {0:0.0000} m, {1} of {2} off by >1 cm; paint {3}, ", sum / own.Length, off, own.Length, paintOff < 0 ? "-" : string.Format("{0} off (max {1}/255)", paintOff, paintMax))
                + string.Format("colours {0}; location modifiers {1}, old edits {2}, ", colourOff < 0 ? "-" : colourOff + " off", modifiers, oldEdits ? "yes" : "no")
                + string.Format("voxel digs {0}, {1:0.0} ms", digs ? "yes" : "no", ms));
        }
        catch (Exception e)
        {
            Log.LogWarning(string.Format("Own ground {0},{1}: {2}", id.x, id.y, e));
        }
    }

    /// <summary>
    /// Debug shortcuts fire only when developer mode is turned on.
    /// </summary>
    private static bool DevKey(ConfigEntry<KeyboardShortcut> k)
    {
        if (_devMode != null && _devMode.Value)
        {
            return k.Value.IsDown();
        }

        return false;
    }

    // A log source that only passes on fatal, error, warning and message entries.
    private static ManualLogSource Quiet(ManualLogSource real)
    {
        ManualLogSource quiet = new ManualLogSource(real.SourceName);
        quiet.LogEvent += (s, e) =>
        {
            // Info and debug entries are dropped; the others are forwarded with their level
            // unchanged to the real source.
            if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message)) != 0)
            {
                real.Log(e.Level, e.Data);
            }
        };
        return quiet;
    }

    // Physics errors about mesh colliders (the voxel chunks' are the ones built at run time),
    // counted from any thread; the first is logged, the rest only counted.
    private static int _physxErrors;
    private static int _physxLogged;
    // Set while PhysxLog logs, so its own line coming back through the log callback is skipped.
    [ThreadStatic]
    private static bool _inPhysxLog;

    /// <summary>
    /// Unity's threaded log callback, so it may run on a worker thread: only interlocked counts
    /// and one log line, no Unity objects.
    /// </summary>
    private static void PhysxLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Log || _inPhysxLog || condition == null)
        {
            return;
        }

        if (condition.IndexOf("PhysX", StringComparison.OrdinalIgnoreCase) < 0
            && condition.IndexOf("MeshCollider", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        Interlocked.Increment(ref _physxErrors);
        if (Interlocked.Exchange(ref _physxLogged, 1) != 0)
        {
            return;
        }

        _inPhysxLog = true;
        try
        {
            Log.LogWarning(string.Format("Physics {0}: {1} (later ones only counted)\n{2}", type, condition, stackTrace));
        }
        finally
        {
            _inPhysxLog = false;
        }
    }

    internal static bool PickMode => _self != null && _self._pickMode;

    /// <summary>
    /// Harmony postfix: while pick mode is on, reports that the game takes no input.
    /// </summary>
    private static void TakeInputPostfix(ref bool __result)
    {
        if (PickMode)
        {
            __result = false;
        }
    }

    // Every terrain renderer whose bounds hold the point, with its material and, for our own
    // meshes, the vertex nearest to it.
    private void DrawnAt(StringBuilder sb, Vector3 p)
    {
        Vector2s zone = ZoneSystem.GetZone(p);
        sb.AppendLine(string.Format("  DRAWN AT {0:F1} (zone {1},{2}): {3}", p, zone.x, zone.y, LodCut.DescribeAt(p.x, p.z)));
        int listed = 0;
        foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (mr == null || !mr.gameObject.activeInHierarchy)
            {
                continue;
            }

            Bounds bounds = mr.bounds;
            // The bounds are widened by 0.5 m sideways and 3 m vertically so a point lying on a
            // flat or thin mesh still counts as inside.
            if (p.x < bounds.min.x - 0.5f || p.x > bounds.max.x + 0.5f || p.z < bounds.min.z - 0.5f || p.z > bounds.max.z + 0.5f
                || p.y < bounds.min.y - 3f || p.y > bounds.max.y + 3f)
            {
                continue;
            }

            string path = mr.name;
            for (Transform t = mr.transform.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }

            // Only terrain-like renderers are listed: voxel zones, game heightmaps, or paths
            // naming terrain or a zone.
            if (!(path.StartsWith("VoxelZone") || mr.GetComponent<Heightmap>() != null || path.Contains("Terrain") || path.Contains("_Zone")))
            {
                continue;
            }

            Material mat = mr.sharedMaterial;
            float[] depth = mat != null && mat.HasProperty("_depth") ? mat.GetFloatArray("_depth") : null;
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            sb.AppendLine(string.Format("    {0}: {1}{2}, shadows {3}, ", path, mr.enabled ? "enabled" : "disabled", mr.forceRenderingOff ? ", forced off" : "", mr.shadowCastingMode)
                + "material " + (mat != null ? mat.name + " #" + mat.GetInstanceID() : "none")
                + ", depth [" + (depth != null ? string.Join(" ", Array.ConvertAll(depth, d => d.ToString("0.0"))) : "-") + "], "
                + string.Format("probes light {0} reflection {1}, mesh {2}, bounds y {3:0.0}-{4:0.0}", mr.lightProbeUsage, mr.reflectionProbeUsage,
                    mesh != null ? mesh.name + " " + mesh.vertexCount + " v" : "none", bounds.min.y, bounds.max.y));
            // Vertex details need a readable mesh and are only gathered for voxel zone meshes.
            if (mesh != null && mesh.isReadable && path.StartsWith("VoxelZone") && mesh.vertexCount > 0)
            {
                Vector3[] vertices = mesh.vertices;
                Vector3[] normals = mesh.normals;
                Color32[] meshColours = mesh.colors32;
                Vector2[] uvs = mesh.uv;
                Vector4[] tangents = mesh.tangents;
                Vector3 local = mr.transform.InverseTransformPoint(p);
                int nearest = 0;
                float best = float.MaxValue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    float sq = (vertices[i] - local).sqrMagnitude;
                    if (sq < best)
                    {
                        best = sq;
                        nearest = i;
                    }
                }

                string paintThere = "-";
                Texture2D mask = mat != null && mat.HasProperty("_ClearedMaskTex") ? mat.GetTexture("_ClearedMaskTex") as Texture2D : null;
                if (mask != null && uvs.Length > nearest && mask.isReadable)
                {
                    paintThere = ((Color32)mask.GetPixelBilinear(uvs[nearest].x, uvs[nearest].y)).ToString();
                }

                sb.AppendLine(string.Format("      nearest vertex {0:0.00} m: pos {1:F2}, normal {2}, ", Mathf.Sqrt(best), mr.transform.TransformPoint(vertices[nearest]),
                        normals.Length > nearest ? normals[nearest].ToString("F3") : "-")
                    + "colour " + (meshColours.Length > nearest ? meshColours[nearest].ToString() : "-")
                    + ", uv " + (uvs.Length > nearest ? uvs[nearest].ToString("F4") : "-")
                    + ", tangent " + (tangents.Length > nearest ? tangents[nearest].ToString("F2") : "-")
                    + ", paint there " + paintThere
                    + " (tex " + (mask != null ? mask.name + " " + mask.width + "x" + mask.height + " " + mask.format + " mips " + mask.mipmapCount + " " + mask.filterMode : "none") + ")");
            }

            // At most 24 renderers are listed to keep the report bounded.
            if (++listed >= 24)
            {
                break;
            }
        }
    }

    // Writes to the log what the click ray meets, which cave chunks the screen shows, and each
    // zone's own cave report around the camera.
    private void CaveReport(Camera cam, Ray pick)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(string.Format("CAVE DEBUG at camera {0:F1}: camera inside a cave (rock overhead) {1}", cam.transform.position, VoxelZone.CameraUnderground));
        int layers = LayerMask.GetMask("static_solid", "terrain", "Default", "piece");
        RaycastHit[] hits = Physics.RaycastAll(pick, 80f, layers, QueryTriggerInteraction.Ignore);
        // RaycastHit results come in no set order, so they are sorted to make the first hit the
        // one nearest the camera.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        sb.AppendLine(string.Format("  click ray from {0:F1} towards {1:F2}", pick.origin, pick.direction));
        if (hits.Length == 0)
        {
            sb.AppendLine("  clicked: nothing within 80 m");
        }

        // Steps the click ray in 0.5 m steps and reports only the first point below the generated
        // world height, then stops.
        for (float dist = 0.5f; dist < 80f; dist += 0.5f)
        {
            Vector3 point = pick.GetPoint(dist);
            if (WorldGenerator.instance == null || point.y > WorldGenerator.instance.GetHeight(point.x, point.z))
            {
                continue;
            }

            Vector2s zone = ZoneSystem.GetZone(point);
            Heightmap hm = Heightmap.FindHeightmap(point);
            MeshRenderer renderer = hm != null ? hm.GetComponent<MeshRenderer>() : null;
            MeshCollider collider = hm != null ? hm.GetComponent<MeshCollider>() : null;
            sb.AppendLine(string.Format("  ray goes under the original ground at {0:F1} ({1:0.0} m), zone {2},{3}: loaded {4}, ", point, dist, zone.x, zone.y, ZoneSystem.instance.IsZoneLoaded(zone))
                + "game terrain " + (hm == null ? "NONE" : hm.name + " renderer " + (renderer == null ? "none" : renderer.enabled ? "on" : "off")
                    + " collider " + (collider == null ? "none" : collider.enabled ? "on" : "off")));
            if (_zones.TryGetValue(zone, out VoxelZone under))
            {
                sb.AppendLine("    voxel zone: " + under.DescribePoint(point));
                break;
            }

            sb.AppendLine("    no voxel zone here");
            break;
        }

        for (int n = 0; n < hits.Length && n < 8; n++)
        {
            RaycastHit hit = hits[n];
            string what = null;
            foreach (VoxelZone v in _zones.Values)
            {
                what = v.DescribeCollider(hit.collider);
                if (what != null)
                {
                    what = v.Zone.x + "," + v.Zone.y + " " + what;
                    break;
                }
            }

            sb.AppendLine(string.Format("  clicked ray hit #{0}{1}: {2} [{3}] at {4:F1}, {5:0.0} m: {6}", n + 1, n == 0 ? " (what you see there)" : "",
                hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.point, hit.distance, what ?? "not a voxel chunk"));
        }

        if (hits.Length != 0)
        {
            DrawnAt(sb, hits[0].point);
        }

        HashSet<object> seen = new HashSet<object>();
        // A 112 by 63 grid of screen rays, 7056 in total, sampled at cell centres, collects which
        // cave chunks are visible for the audits below.
        const int columns = 112;
        const int rows = 63;
        int rays = 0;
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                Ray ray = cam.ViewportPointToRay(new Vector3((x + 0.5f) / columns, (y + 0.5f) / rows, 0f));
                rays++;
                if (Physics.Raycast(ray, out RaycastHit screenHit, 300f, layers, QueryTriggerInteraction.Ignore))
                {
                    foreach (VoxelZone v in _zones.Values)
                    {
                        object chunk = v.CaveChunkOf(screenHit.collider);
                        if (chunk != null)
                        {
                            seen.Add(chunk);
                            break;
                        }
                    }
                }
            }
        }

        sb.AppendLine(string.Format("  screen rays {0}: {1} cave / tunnel chunks seen on screen", rays, seen.Count));
        foreach (VoxelZone v in _zones.Values)
        {
            if (v.Ready)
            {
                v.Audit(cam.transform.position, seen, sb, 60f);
            }
        }

        HashSet<Collider> blockers = new HashSet<Collider>();
        foreach (VoxelZone v in _zones.Values)
        {
            if (v.Ready)
            {
                v.CollectBlockers(cam.transform.position, 40f, blockers);
            }
        }

        foreach (Collider blocker in blockers)
        {
            foreach (VoxelZone v in _zones.Values)
            {
                string described = v.DescribeCollider(blocker);
                if (described != null)
                {
                    sb.AppendLine(string.Format("  blocker {0},{1} {2}", v.Zone.x, v.Zone.y, described));
                    break;
                }
            }
        }

        foreach (VoxelZone v in _zones.Values)
        {
            if (v.Ready)
            {
                v.DebugReport(cam.transform.position, sb, 40f);
            }
        }

        Log.LogInfo(sb.ToString());
        Say("Cave debug written to the log");
    }

    // Dig radius from the config, scaled by the tool's pickaxe damage and the pickaxe skill.
    private float DigRadiusFor(Humanoid character, ItemDrop.ItemData weapon)
    {
        float radius = _digRadius.Value;
        if (!_digScale.Value)
        {
            return radius;
        }

        float damage = weapon.GetDamage().m_pickaxe;
        // The tool scale is the square root of pickaxe damage over 20, clamped to 0.7 to 2.2;
        // damage below 1 counts as 1. Damage 20 gives 1, damage 80 gives 2.
        float toolScale = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(1f, damage) / 20f), 0.7f, 2.2f);
        float skill = character.GetSkillLevel(Skills.SkillType.Pickaxes) / 100f;
        // Skill 0 to 100 adds up to 20 percent; for example damage 80 at skill 50 makes a 1 m
        // radius 2 × 1.1 = 2.2 m.
        radius *= toolScale * (1f + 0.2f * skill);
        string key = weapon.m_shared.m_name + "/" + weapon.m_quality;
        // Logged only when the tool name or quality changes, not on every swing.
        if (key != _lastPickaxe)
        {
            _lastPickaxe = key;
            Log.LogInfo(string.Format("Pickaxe {0} q{1}: pickaxe damage {2:0}, skill {3:0} -> dig radius {4:0.00} m",
                weapon.m_shared.m_name, weapon.m_quality, damage, skill * 100f, radius));
        }

        return radius;
    }

    // The attack that dug last, and its frame: one swing digs once, even when both attack patches
    // see it.
    private static Attack _digAttack;
    private static int _digFrame = -1;

    /// <summary>
    /// Harmony prefix: a pickaxe hit on the ground in a voxel zone, or where one should be, digs a
    /// sphere there, and the game's own terrain dig is skipped. Elsewhere the game digs.
    /// </summary>
    private static bool SpawnOnHitTerrainPrefix(Attack __instance, Vector3 hitPoint)
    {
        Plugin self = _self;
        if (self == null)
        {
            return true;
        }

        return !self.PickaxeDig(__instance, hitPoint);
    }

    /// <summary>
    /// Harmony postfix: the game's melee attack sends only hits on its own terrain to
    /// SpawnOnHitTerrain. A swing whose ray lands on a voxel chunk digs there through the same dig.
    /// </summary>
    private static void MeleePostfix(Attack __instance)
    {
        Plugin self = _self;
        if (self == null || self._zones.Count == 0
            || (_digAttack == __instance && _digFrame == Time.frameCount))
        {
            return;
        }

        Humanoid character = _attackCharacter(__instance);
        if (character == null)
        {
            return;
        }

        // The nearest hit along the swing that is not the attacker itself decides.
        Transform own = character.transform;
        int n = Physics.RaycastNonAlloc(character.GetEyePoint(), character.GetLookDir(), _meleeHits,
            __instance.m_attackRange, ~0, QueryTriggerInteraction.Ignore);
        int nearest = -1;
        for (int i = 0; i < n; i++)
        {
            if (_meleeHits[i].collider == null || Under(_meleeHits[i].collider.transform, own))
            {
                continue;
            }

            if (nearest < 0 || _meleeHits[i].distance < _meleeHits[nearest].distance)
            {
                nearest = i;
            }
        }

        if (nearest >= 0 && _meleeHits[nearest].collider.GetComponent<VoxelTag>() != null)
        {
            self.PickaxeDig(__instance, _meleeHits[nearest].point);
        }
    }

    private static readonly RaycastHit[] _meleeHits = new RaycastHit[16];

    /// <summary>
    /// The pickaxe dig of both attack patches: a sphere sized by the tool and the skill, recorded
    /// in the ready zone at the point, or applied everywhere it reaches where a zone should be but
    /// is not built yet. False when nothing is dug (not a pickaxe, or no voxel ground here).
    /// </summary>
    private bool PickaxeDig(Attack attack, Vector3 point)
    {
        Humanoid character = _attackCharacter(attack);
        ItemDrop.ItemData weapon = _attackWeapon(attack);
        if (character == null || weapon == null || weapon.GetDamage().m_pickaxe <= 0f)
        {
            return false;
        }

        VoxelZone zone = ZoneAt(point);
        if (zone == null && !ShouldBeVoxel(point))
        {
            return false;
        }

        float radius = DigRadiusFor(character, weapon);
        VoxelEdit dig = VoxelEdit.Sphere(point, radius);
        _digAttack = attack;
        _digFrame = Time.frameCount;
        if (zone == null)
        {
            // The zone is built soon after; the dig is already in its saved edits by then.
            ApplyEverywhere(dig, radius + 1f, null, null);
            Hurry(point);
            return true;
        }

        Log.LogInfo(string.Format("Dig at {0} in voxel zone {1},{2}: r {3:0.00}", point, zone.Zone.x, zone.Zone.y, radius));
        Record(zone, dig);
        return true;
    }

    /// <summary>
    /// Build pieces standing on dug ground. With NotifyOncePerDig the grounded ones touching the dig
    /// are held (their wear paused) until the zone's new colliders are in, and ReleaseHeld tells
    /// them once; the old way tells every piece in the area right away.
    /// </summary>
    private static void NoticeDig(Vector3 center, float radius)
    {
        // A little past the sphere: a piece on its rim loses ground too.
        float reach = radius + 0.5f;
        if (!VoxelZone.NotifyOncePerDig)
        {
            NotifyArea(center, reach);
            return;
        }

        _notifyList.Clear();
        GroundContacts.Touching(center, reach, _notifyList);
        foreach (WearNTear w in _notifyList)
        {
            if (_held.Add(w))
            {
                GroundContacts.Told++;
            }
        }

        _notifyList.Clear();
    }

    /// <summary>
    /// The old way (NotifyOncePerDig off): every piece with a collider in the area works out its
    /// support now. Called at the dig, and again by the zone for each collider covering a recent
    /// dig as it comes in.
    /// </summary>
    internal static void NotifyArea(Vector3 center, float radius)
    {
        int n = Physics.OverlapSphereNonAlloc(center, radius, _areaHits, ~0, QueryTriggerInteraction.Ignore);
        _areaSeen.Clear();
        _notifyList.Clear();
        for (int i = 0; i < n; i++)
        {
            WearNTear w = _areaHits[i] != null ? _areaHits[i].GetComponentInParent<WearNTear>() : null;
            // A piece with several colliders in the area is told once.
            if (w != null && _areaSeen.Add(w))
            {
                _notifyList.Add(w);
            }
        }

        foreach (WearNTear w in _notifyList)
        {
            _updateSupport(w);
            GroundContacts.Told++;
        }

        _notifyList.Clear();
        _areaSeen.Clear();
    }

    /// <summary>
    /// Harmony prefix (priority 900): a held piece's wear waits, so a support check made between
    /// the old ground colliders going and the new ones coming in does not break it.
    /// </summary>
    private static bool HoldWearPrefix(WearNTear __instance)
    {
        return !_held.Contains(__instance);
    }
}
