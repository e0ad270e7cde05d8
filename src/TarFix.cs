using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace VoxelTerrain
{
    internal static class TarFix
    {
        private static readonly AccessTools.FieldRef<LiquidVolume, List<float>> _heights =
            AccessTools.FieldRefAccess<LiquidVolume, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<LiquidVolume, List<float>> _depths =
            AccessTools.FieldRefAccess<LiquidVolume, List<float>>("m_depths");
        private static readonly AccessTools.FieldRef<LiquidVolume, object> _lock =
            AccessTools.FieldRefAccess<LiquidVolume, object>("m_meshDataLock");
        private static readonly AccessTools.FieldRef<LiquidVolume, bool> _needsSaving =
            AccessTools.FieldRefAccess<LiquidVolume, bool>("m_needsSaving");
        private static readonly AccessTools.FieldRef<LiquidVolume, bool> _dirty =
            AccessTools.FieldRefAccess<LiquidVolume, bool>("m_dirty");
        private static readonly AccessTools.FieldRef<LiquidVolume, ZNetView> _nview =
            AccessTools.FieldRefAccess<LiquidVolume, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<LiquidVolume, Mesh> _mesh =
            AccessTools.FieldRefAccess<LiquidVolume, Mesh>("m_mesh");
        private static readonly Action<LiquidVolume> _initLevels =
            AccessTools.MethodDelegate<Action<LiquidVolume>>(
                AccessTools.Method(typeof(LiquidVolume), "InitializeLevels"));
        private static readonly Func<LiquidVolume, Vector3, Vector2> _toLocal =
            AccessTools.MethodDelegate<Func<LiquidVolume, Vector3, Vector2>>(
                AccessTools.Method(typeof(LiquidVolume), "WorldToLocal"));
        private static readonly int SaveKey = "VoxelTerrain_tarLevels".GetStableHashCode();

        // pits whose columns haven't been read yet - no tar flows in them until then
        private static readonly HashSet<LiquidVolume> _blind = new HashSet<LiquidVolume>();
        private static long _waited, _refilled, _moves, _loaded, _converted;
        // read from other threads only under their own lock
        private static readonly Dictionary<LiquidVolume, PitLevels> _levels = new Dictionary<LiquidVolume, PitLevels>();
        private static readonly Dictionary<LiquidVolume, PitLevels> _shared = new Dictionary<LiquidVolume, PitLevels>();
        private static readonly Dictionary<LiquidVolume, PitDrawing> _drawn = new Dictionary<LiquidVolume, PitDrawing>();
        internal static bool DebugLog = false;
        private static int _lastLookCol = -1;

        private const int K = 16;                 // floors kept per column
        private const float Reach = 110f;         // how far below the pivot columns are probed
        private const float Epsilon = 0.001f;     // less tar than this counts as none
        private const float SaveMin = 0.0005f;    // less tar than this isn't saved
        private const float MinLiquid = 0.1f;     // thinnest surface drawn above a floor
        private const float CeilGap = 0.06f;      // tar this close to its ceiling is sealed in and not drawn
        private const float RowSplit = 0.6f;      // levels further apart than this are drawn as separate surfaces
        private const int NearPerFrame = 200;
        private const int FarPerFrame = 100;
        private const float SaveInterval = 5f;
        private const int SaveVersion = 1;
        [ThreadStatic] private static float[] _oldF, _oldD;

        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "Awake"),
                new HarmonyMethod(typeof(TarFix), nameof(AwakePrefix)),
                new HarmonyMethod(typeof(TarFix), nameof(AwakePostfix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "UpdateHeights"), null,
                new HarmonyMethod(typeof(TarFix), nameof(HeightsPostfix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "UpdateLiquid"),
                new HarmonyMethod(typeof(TarFix), nameof(LiquidPrefix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "PrebuildMesh"), null,
                new HarmonyMethod(typeof(TarFix), nameof(MeshPostfix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "PostBuildMesh"),
                new HarmonyMethod(typeof(TarFix), nameof(PostBuildPrefix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "GetSurface"), null,
                new HarmonyMethod(typeof(TarFix), nameof(SurfacePostfix)));
            harmony.Patch(AccessTools.Method(typeof(LiquidVolume), "OnDestroy"), null,
                new HarmonyMethod(typeof(TarFix), nameof(DestroyPostfix)));
        }

        private static void AwakePrefix(LiquidVolume __instance)
        {
            // Adding the static_solid layer to the ground mask lets the ray probes and the game's
            // own height probes hit solid built pieces as ground too.
            int s = LayerMask.NameToLayer("static_solid");
            if (s >= 0) __instance.m_groundLayer |= (1 << s);
            // Every new pit starts blind. LiquidPrefix holds its flow still until HeightsPostfix
            // has read its ground.
            lock (_blind) _blind.Add(__instance);
        }

        private static bool HasOwnSave(LiquidVolume lv)
        {
            var z = _nview(lv);
            return z != null && z.IsValid() && z.GetZDO().GetByteArray(SaveKey) != null;
        }

        private static void AwakePostfix(LiquidVolume __instance)
        {
            var z = _nview(__instance);
            // A refill happens only on the owner and only when the pit has no save of ours. A pit
            // with its own save keeps whatever levels it saved, even empty ones.
            if (z == null || !z.IsValid() || !z.IsOwner() || HasOwnSave(__instance)) return;
            var depths = _depths(__instance);
            float total = 0f;
            lock (_lock(__instance))   // the game's own mesh lock guards these lists
            {
                for (int i = 0; i < depths.Count; i++) total += depths[i];
                // no own save and under half its initial volume: fill it again
                if (total >= __instance.m_initialVolume * 0.5f) return;
                // Depths are zeroed before InitializeLevels so the fill starts from an empty pit
                // and the initial volume isn't added on top of what is left.
                for (int i = 0; i < depths.Count; i++) depths[i] = 0f;
                _initLevels(__instance);
                _needsSaving(__instance) = true;
                _dirty(__instance) = true;
            }
            _refilled++;
            Plugin.Log.LogInfo($"VoxelTerrain: tar pit at {__instance.transform.position:F0} had drained to " +
                $"{total.ToString("0")} - filled again ({__instance.m_initialVolume.ToString("0")})");
        }

        private static void HeightsPostfix(LiquidVolume __instance)
        {
            // while nine in ten heights still sit at -m_maxDepth the game hasn't found its ground yet
            var heights = _heights(__instance);
            float undefined = -__instance.m_maxDepth;
            int unknown = 0;
            for (int i = 0; i < heights.Count; i++)
                if (heights[i] == undefined) unknown++;
            // When at least 90% of the heights still equal -m_maxDepth the columns aren't read,
            // and the pit stays blind so no tar flows. With 121 heights that means 109 or more
            // still unset.
            if (unknown * 10 >= heights.Count * 9) { _waited++; return; }
            // the game's mesh lock keeps the flow on its worker thread out while columns are read
            lock (_lock(__instance)) Levels(__instance);
            lock (_blind) _blind.Remove(__instance);
        }

        // the nearest rock face overhead that points down (other faces are probed past), as a height
        // relative to the pit's pivot
        private static float Ceiling(Vector3 floor, float pivotY, int mask, float reach)
        {
            Vector3 o = floor + Vector3.up * 0.05f;
            // At most 8 faces are stepped past. When the reach or the passes run out, the answer
            // is open sky, the same as when nothing is hit.
            for (int pass = 0; pass < 8 && reach > 0.1f; pass++)
            {
                if (!Physics.Raycast(o, Vector3.up, out var rh, reach, mask, QueryTriggerInteraction.Ignore))
                    return float.MaxValue;
                // Only a face pointing down counts as a ceiling. Upward and vertical faces
                // overhead, such as a floor above an overhang, are probed past.
                if (rh.normal.y < -0.05f) return rh.point.y - pivotY;
                reach -= rh.distance + 0.05f;
                o = rh.point + Vector3.up * 0.05f;
            }
            return float.MaxValue;   // nothing overhead - open sky
        }

        // Reads one column's floors top-down, each with its ceiling, and moves the tar it held onto the
        // new floor nearest at or below its old one
        private static void ReadColumn(LiquidVolume lv, PitLevels st, int i, int w)
        {
            float maxDepth = lv.m_maxDepth;
            float hw = lv.m_width * lv.m_scale * 0.5f;
            Vector3 pos = lv.transform.position;
            int mask = lv.m_groundLayer.value;
            int cx = i % w, cz = i / w;
            // a ray can fail for a moment (a collider still being set up) - then the column keeps what it had
            if (_oldF == null) { _oldF = new float[K]; _oldD = new float[K]; }
            int nOld = st.Count[i];
            for (int k = 0; k < nOld; k++) { _oldF[k] = st.Floor[i * K + k]; _oldD[k] = st.D[i * K + k]; }
            // Rays start max(m_maxDepth, 15) above the pivot and reach as far again plus
            // max(m_maxDepth, Reach) below it. With m_maxDepth 10 that is 15 above and 15 + 110 =
            // 125 of reach in all.
            var ray = new Vector3(pos.x - hw + cx * lv.m_scale, pos.y + Mathf.Max(maxDepth, 15f),
                pos.z - hw + cz * lv.m_scale);
            float reach = Mathf.Max(maxDepth, 15f) + Mathf.Max(maxDepth, Reach);
            int n = 0;
            // At most 48 hits are stepped through and at most K floors kept, so a column under
            // many stacked faces still ends.
            for (int pass = 0; pass < 48 && n < K && reach > 0.1f; pass++)
            {
                // each upward face is a floor; one within 0.3 of the last is the same floor
                if (!Physics.Raycast(ray, Vector3.down, out var h, reach, mask, QueryTriggerInteraction.Ignore)) break;
                reach -= h.distance + 0.05f;            // probe on from under the face that was just read
                ray = h.point + Vector3.down * 0.05f;
                if (h.normal.y < 0.05f) continue;       // vertical and overhanging faces don't hold liquid
                float floor = h.point.y - pos.y;
                // Floors closer than 0.3 to the last one kept are the same surface hit again (a
                // seam or a thin ledge), so they're skipped rather than taking one of the K slots.
                if (n > 0 && Mathf.Abs(st.Floor[i * K + n - 1] - floor) < 0.3f) continue;
                float ceil = Ceiling(h.point, pos.y, mask, 60f);
                st.Floor[i * K + n] = floor; st.Ceil[i * K + n] = ceil; st.D[i * K + n] = 0f; n++;
            }
            // No floor found this time while the column had some before: the old floors and depths
            // are written back and Count is left as it was, so a briefly failing ray loses no tar.
            // Ceil is not written back here.
            if (n == 0 && nOld > 0)
            {
                for (int k = 0; k < nOld; k++) { st.Floor[i * K + k] = _oldF[k]; st.D[i * K + k] = _oldD[k]; }
                return;
            }
            st.Count[i] = (byte)n;
            for (int k = n; k < nOld; k++) st.D[i * K + k] = 0f;
            // Each old floor's tar goes to the new floor nearest at or below it, with 0.3 allowed
            // above; only when every new floor sits higher does it go to the nearest one at all.
            // Tar is moved, never dropped, as long as some floor was found.
            for (int k = 0; k < nOld; k++)
            {
                if (_oldD[k] <= 0f || n == 0) continue;
                int best = -1; float bestD = float.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    float f = st.Floor[i * K + j];
                    if (f > _oldF[k] + 0.3f) continue;
                    float d = _oldF[k] - f;
                    if (d < bestD) { bestD = d; best = j; }
                }
                if (best < 0)
                    for (int j = 0; j < n; j++)
                    {
                        float d = Mathf.Abs(st.Floor[i * K + j] - _oldF[k]);
                        if (d < bestD) { bestD = d; best = j; }
                    }
                st.D[i * K + best] += _oldD[k];
            }
        }

        // Keeps a pit's columns current: all of them when first seen, afterwards the ones the ground changed
        // under, a share of those near tar and a few of the others per update
        private static void Levels(LiquidVolume lv)
        {
            int width = lv.m_width + 1;
            int count = width * width;
            PitLevels st;
            // The store is rebuilt when the grid size changed, because every index is z * (m_width
            // + 1) + x and a stale store would put columns in the wrong place. A new store is
            // unread, so it is read whole again.
            if (!_levels.TryGetValue(lv, out st) || st.Count.Length != count)
            {
                st = new PitLevels
                {
                    Floor = new float[count * K], Ceil = new float[count * K], D = new float[count * K],
                    Count = new byte[count]
                };
                _levels[lv] = st;
                // _shared is the copy the mesh and flow patches read under a lock. _levels is used
                // without a lock, so it must only be touched from the thread that runs
                // UpdateHeights.
                lock (_shared) _shared[lv] = st;
            }
            if (!st.Read)
            {
                // All columns are read before Load and FromGame, since both pour tar onto the
                // floors that are found now.
                for (int i = 0; i < count; i++) ReadColumn(lv, st, i, width);
                st.Read = true;
                st.Dirty.Clear();
                FitTrigger(lv);
                bool fromOwnSave;
                try { fromOwnSave = Load(lv, st); }
                catch (Exception ex)
                {
                    fromOwnSave = false;
                    Plugin.Log.LogWarning($"VoxelTerrain: tar pit at {lv.transform.position:F0} - its save can't be read ({ex.Message}), the game's tar taken over");
                }
                if (!fromOwnSave)
                {
                    // nothing of ours saved: the game's tar is taken over instead. A load that failed part way
                    // may have poured some depths already - those are discarded first.
                    Array.Clear(st.D, 0, st.D.Length);
                    FromGame(lv, st);
                }
                _dirty(lv) = true;
                return;
            }
            else
            {
                // columns marked by GroundChanged
                foreach (int i in st.Dirty)
                    if (i >= 0 && i < count) ReadColumn(lv, st, i, width);
                if (st.Dirty.Count > 0) _dirty(lv) = true;
                st.Dirty.Clear();
                // Columns within 3 of any column holding tar (a 7x7 block) count as near. Up to
                // NearPerFrame of them are re-read per update, and FarPerFrame cursor steps cover
                // the rest.
                var near = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    bool hot = false;
                    for (int k = 0; k < st.Count[i]; k++)
                        if (st.D[i * K + k] > 0f) { hot = true; break; }
                    if (!hot) continue;
                    int cx = i % width, cz = i / width;
                    for (int dz = -3; dz <= 3; dz++)
                        for (int dx = -3; dx <= 3; dx++)
                        {
                            int x = cx + dx, z = cz + dz;
                            if (x >= 0 && z >= 0 && x < width && z < width) near[z * width + x] = true;
                        }
                }
                int done = 0;
                for (int step = 0; step < count && done < NearPerFrame; step++)
                {
                    st.NearCursor = (st.NearCursor + 1) % count;
                    if (near[st.NearCursor]) { ReadColumn(lv, st, st.NearCursor, width); done++; }
                }
                // The far cursor moves FarPerFrame steps even when it lands on near columns and
                // skips them, so far columns are re-read at a steady rate.
                for (int step = 0; step < FarPerFrame; step++)
                {
                    st.Cursor = (st.Cursor + 1) % count;
                    if (!near[st.Cursor]) ReadColumn(lv, st, st.Cursor, width);
                }
            }

            var view = _nview(lv);
            // Saving happens at most once every SaveInterval seconds, and only on the owner of the
            // pit's ZDO.
            if (st.SaveDirty && Time.time - st.LastSave > SaveInterval && view != null && view.IsValid() && view.IsOwner())
                Save(lv, st, width);
        }

        // Widen every box of the surface's trigger over the columns' whole range, as world boxes
        private static void FitTrigger(LiquidVolume lv)
        {
            var ls = lv.GetComponentInChildren<LiquidSurface>(true);
            if (ls == null) return;
            Vector3 pos = lv.transform.position;
            float hw = lv.m_width * lv.m_scale * 0.5f, maxDepth = lv.m_maxDepth;
            // The box runs from below the lowest probed floor up to above where the rays start, so
            // a player standing in tar on any floor the column reader can find is inside the
            // trigger.
            var lo = new Vector3(pos.x - hw, pos.y - Mathf.Max(maxDepth, Reach) - 1f, pos.z - hw);
            var hi = new Vector3(pos.x + hw, pos.y + Mathf.Max(maxDepth, 15f) + 1f, pos.z + hw);
            // a box already spanning the range stays as it is, any other grows to cover it
            foreach (var box in ls.GetComponents<BoxCollider>())
            {
                Bounds wb = box.bounds;
                if (wb.min.y <= lo.y && wb.max.y >= hi.y && wb.min.x <= lo.x && wb.max.x >= hi.x &&
                    wb.min.z <= lo.z && wb.max.z >= hi.z) continue;
                var tr = box.transform;
                // The bounds are in world space and are widened there, then turned back into the
                // box's local space. With a scaled or rotated parent the resulting box may come
                // out larger than the world range.
                var a = tr.InverseTransformPoint(Vector3.Min(wb.min, lo));
                var b = tr.InverseTransformPoint(Vector3.Max(wb.max, hi));
                box.center = (a + b) * 0.5f;
                box.size = new Vector3(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y), Mathf.Abs(b.z - a.z));
                _triggers++;
            }
        }
        private static long _triggers;

        // Tar the game already holds is taken over: its total is shared evenly over the grounded columns of
        // the pit's middle (m_initialArea across), each poured onto the floor nearest the game's height there
        private static void FromGame(LiquidVolume lv, PitLevels st)
        {
            var heights = _heights(lv);
            var depths = _depths(lv);
            // The game's lists must match the grid one for one. If they don't, nothing is taken
            // over and the pit keeps no tar.
            if (heights.Count != st.Count.Length || depths.Count != st.Count.Length) return;
            float old = 0f;
            for (int i = 0; i < depths.Count; i++) old += Mathf.Max(0f, depths[i]);
            if (old <= 0f) return;
            int cells = lv.m_width, grid = cells + 1;
            // The middle block runs from half - span to half + span on each axis. With m_width 20
            // and m_initialArea 6 that is columns 7..13, so 7x7 = 49 columns, each taking
            // total/49. Edge columns and columns without a floor are left out.
            int half = cells / 2, span = Mathf.Max(1, lv.m_initialArea / 2);
            var cols = new List<int>();
            for (int z = half - span; z <= half + span; z++)
                for (int x = half - span; x <= half + span; x++)
                {
                    int i = z * grid + x;
                    // The edge rows are excluded because Flow never moves tar into or out of them.
                    if (x > 0 && z > 0 && x < grid - 1 && z < grid - 1 && st.Count[i] > 0) cols.Add(i);
                }
            if (cols.Count == 0) return;
            float share = old / cols.Count;
            foreach (int i in cols)
            {
                int best = 0; float bestD = float.MaxValue;
                for (int k = 0; k < st.Count[i]; k++)
                {
                    float d = Mathf.Abs(st.Floor[i * K + k] - heights[i]);
                    if (d < bestD) { bestD = d; best = k; }
                }
                st.D[i * K + best] += share;
            }
            st.SaveDirty = true;
            _converted++;
            Plugin.Log.LogInfo($"VoxelTerrain: tar pit at {lv.transform.position:F0} taken over ({old.ToString("0")} of tar, poured at its middle)");
        }

        // Saves every floor holding tar - column, floor height and depth - as a compressed, versioned package
        // on the pit's ZDO
        private static void Save(LiquidVolume lv, PitLevels st, int width)
        {
            // LastSave and SaveDirty are set before writing, so if the write throws the pit isn't
            // retried until SaveInterval has passed or its tar moves again.
            st.LastSave = Time.time; st.SaveDirty = false;
            var z = new ZPackage();
            z.Write(SaveVersion);
            z.Write(width);
            // The count is written first and has to match the loop below exactly, since Load reads
            // that many records without looking for an end.
            int n = 0;
            for (int i = 0; i < st.Count.Length; i++)
                for (int k = 0; k < st.Count[i]; k++)
                    if (st.D[i * K + k] > SaveMin) n++;
            z.Write(n);
            for (int i = 0; i < st.Count.Length; i++)
                for (int k = 0; k < st.Count[i]; k++)
                {
                    float d = st.D[i * K + k];
                    if (d <= SaveMin) continue;
                    z.Write(i); z.Write(st.Floor[i * K + k]); z.Write(d);
                }
            // The package holds the version, the width, the count and then records of (column,
            // floor, depth), all compressed as one byte array under SaveKey.
            _nview(lv).GetZDO().Set(SaveKey, Utils.Compress(z.GetArray()));
        }

        private static bool Load(LiquidVolume lv, PitLevels st)
        {
            var v = _nview(lv);
            byte[] bytes = v != null && v.IsValid() ? v.GetZDO().GetByteArray(SaveKey) : null;
            if (bytes == null) return false;
            var z = new ZPackage(Utils.Decompress(bytes));
            // A package of another version or grid width returns false, and the caller then takes
            // over the game's tar instead.
            if (z.ReadInt() != SaveVersion) return false;
            int width = z.ReadInt();
            if (width * width != st.Count.Length) return false;
            int n = z.ReadInt();
            for (int k = 0; k < n; k++)
            {
                // saved indexes are checked rather than trusted
                int i = z.ReadInt();
                float floor = z.ReadSingle(), depth = z.ReadSingle();
                // A saved depth whose column now has no floor is dropped, so tar saved there is
                // lost.
                if (i < 0 || i >= st.Count.Length || st.Count[i] == 0) continue;        // column ungrounded now
                int best = 0; float bestD = float.MaxValue;
                for (int j = 0; j < st.Count[i]; j++)
                {
                    float d = Mathf.Abs(st.Floor[i * K + j] - floor);
                    if (d < bestD) { bestD = d; best = j; }
                }
                // onto the floor nearest the saved one
                st.D[i * K + best] += depth;
            }
            _loaded++;
            return true;
        }

        // marks the columns of every pit within r (plus a margin) of a ground change at c to be read again
        internal static void GroundChanged(Vector3 c, float r)
        {
            // _levels is iterated without a lock, so this must run on the same thread that adds
            // pits to it and removes them.
            foreach (var kv in _levels)
            {
                var lv = kv.Key;
                if (lv == null) continue;
                int w1 = lv.m_width + 1;
                float hw = lv.m_width * lv.m_scale * 0.5f;
                // Columns are marked up to 1.5 beyond the change radius, and the range is clamped
                // to the grid. If a pit already holds more than 4096 marks, no more are added
                // until they have been read.
                float reach = r + 1.5f;
                Vector3 pos = lv.transform.position;
                int x0 = Mathf.Max(0, Mathf.FloorToInt((c.x - reach - pos.x + hw) / lv.m_scale));
                int x1 = Mathf.Min(w1 - 1, Mathf.CeilToInt((c.x + reach - pos.x + hw) / lv.m_scale));
                int z0 = Mathf.Max(0, Mathf.FloorToInt((c.z - reach - pos.z + hw) / lv.m_scale));
                int z1 = Mathf.Min(w1 - 1, Mathf.CeilToInt((c.z + reach - pos.z + hw) / lv.m_scale));
                if (x0 > x1 || z0 > z1 || kv.Value.Dirty.Count > 4096) continue;
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        kv.Value.Dirty.Add(z * w1 + x);
            }
        }

        // the game's own flow never runs: a pit still waiting for its ground holds still, the rest flow here
        private static bool LiquidPrefix(LiquidVolume __instance)
        {
            lock (_blind)
                if (_blind.Contains(__instance)) return false;
            PitLevels st;
            lock (_shared) _shared.TryGetValue(__instance, out st);
            // Returning false skips the game's own UpdateLiquid in every case, blind or not. A pit
            // with no store just holds still.
            if (st == null || !st.Read) return false;
            bool moved;
            lock (_lock(__instance)) moved = Flow(__instance, st);
            if (moved)
            {
                _dirty(__instance) = true;
                st.SaveDirty = true;
            }
            return false;
        }

        // one pass of flow between every inner column and its neighbours in x and z
        private static bool Flow(LiquidVolume lv, PitLevels st)
        {
            int width = lv.m_width + 1;
            float visc = lv.m_viscocity;
            bool moved = false;
            // Only inner columns take part, and pairs are only formed with inner neighbours, so no
            // tar ever reaches the outer ring.
            for (int r = 1; r < width - 1; r++)
                for (int c = 1; c < width - 1; c++)
                {
                    int a = r * width + c;
                    if (c + 1 < width - 1) moved |= Pair(st, a, a + 1, visc);
                    if (r + 1 < width - 1) moved |= Pair(st, a, a + width, visc);
                }
            return moved;
        }

        // every floor of one column against every floor of the other: where they share at least 0.25 of open
        // height and either holds tar, the higher surface sheds towards the lower - no more than viscosity,
        // half the difference and what it holds allow, nor past the shared opening or the receiver's ceiling
        private static bool Pair(PitLevels st, int a, int b, float visc)
        {
            bool moved = false;
            int na = st.Count[a], nb = st.Count[b];
            for (int ka = 0; ka < na; ka++)
                for (int kb = 0; kb < nb; kb++)
                {
                    int ia = a * K + ka, ib = b * K + kb;
                    float da = st.D[ia], db = st.D[ib];
                    // Tar moves in place as the loops go, so a column's later pairs in the same
                    // pass already see what its earlier pairs moved.
                    if (da <= 0f && db <= 0f) continue;
                    float fa = st.Floor[ia], fb = st.Floor[ib];
                    float ca = st.Ceil[ia], cb = st.Ceil[ib];
                    float bottom = Mathf.Max(fa, fb);
                    // Floors whose open spans overlap by less than 0.25 aren't connected, for
                    // example a cave floor lying under a floor on the surface.
                    if (Mathf.Min(ca, cb) - bottom < 0.25f) continue;
                    float ta = fa + da, tb = fb + db;
                    float diff = ta - tb;
                    if (Mathf.Abs(diff) < 0.001f) continue;
                    int from = diff > 0f ? ia : ib, to = diff > 0f ? ib : ia;
                    float high = diff > 0f ? ta : tb, low = diff > 0f ? tb : ta;
                    float held = st.D[from];
                    float ceil = st.Ceil[to];
                    diff = Mathf.Abs(diff);
                    // The amount is the smallest of sqrt(diff * viscosity), half the difference
                    // and what the source holds. With diff 0.4 and viscosity 0.1 that is min(0.2,
                    // 0.2, held), so at most half the gap closes per pass and the levels don't
                    // swap places.
                    float amount = Mathf.Min(Mathf.Sqrt(diff * visc), diff * 0.5f, held);
                    amount = Mathf.Min(amount, high - bottom);
                    // The receiver is kept 0.02 under its ceiling. If low is already above that,
                    // the amount comes out negative and nothing moves.
                    if (ceil != float.MaxValue) amount = Mathf.Min(amount, ceil - 0.02f - low);
                    if (amount <= 0f) continue;
                    st.D[from] -= amount;
                    st.D[to] += amount;
                    _moves++;
                    moved = true;
                }
            return moved;
        }

        // a floor's drawn surface: at least MinLiquid above the floor, kept 0.05 under its ceiling
        private static float Top(PitLevels st, int n)
        {
            float top = st.Floor[n] + Mathf.Max(MinLiquid, st.D[n]);
            float ceil = st.Ceil[n];
            // Even an empty floor would be drawn MinLiquid thick, but MeshPostfix and LookTick
            // only call this for floors holding at least Epsilon.
            return ceil == float.MaxValue || top <= ceil - 0.05f ? top : ceil - 0.05f;
        }

        private static void MeshPostfix(LiquidVolume __instance)
        {
            PitLevels st;
            lock (_shared) _shared.TryGetValue(__instance, out st);
            if (st == null || !st.Read) return;
            int cells = __instance.m_width;
            int grid = cells + 1;
            if (_dv == null)
            {
                _dv = new List<Vector3>(); _dn = new List<Vector3>(); _dc = new List<Color>();
                _du = new List<Vector2>(); _dt = new List<int>();
            }
            _dv.Clear(); _dn.Clear(); _dc.Clear(); _du.Clear(); _dt.Clear();
            var vertices = _dv; var colors = _dc; var normals = _dn; var indexes = _dt; var uv = _du;
            float scale = __instance.m_scale;
            float offset = cells * scale * -0.5f;
            // per cell, the tar surfaces at its four corners (bit 0 of k steps x, bit 1 steps z), left out
            // where the tar is sealed under its ceiling
            var tops = new float[64]; var cornerOf = new int[64]; var rowOf = new int[64];
            var cornerLevel = new float[4]; var cornerAlpha = new float[4];
            for (int cz = 0; cz < grid - 1; cz++)
                for (int cx = 0; cx < grid - 1; cx++)
                {
                    int cnt = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int i = (cz + (k >> 1)) * grid + cx + (k & 1);
                        for (int j = 0; j < st.Count[i]; j++)
                        {
                            int n = i * K + j;
                            if (st.D[n] < Epsilon) continue;
                            if (st.Ceil[n] != float.MaxValue && st.Floor[n] + st.D[n] >= st.Ceil[n] - CeilGap) continue;
                            tops[cnt] = Top(st, n); cornerOf[cnt] = k; rowOf[cnt] = -1; cnt++;
                        }
                    }
                    if (cnt == 0) continue;
                    // surfaces within RowSplit of a row's first level join that row
                    int rows = 0;
                    for (int a = 0; a < cnt; a++)
                    {
                        if (rowOf[a] >= 0) continue;
                        // Rows are grouped greedily against the first unassigned level, not
                        // chained, so two rows can lie closer than RowSplit to each other.
                        for (int b = a; b < cnt; b++)
                            if (rowOf[b] < 0 && Mathf.Abs(tops[b] - tops[a]) <= RowSplit) rowOf[b] = rows;
                        rows++;
                    }
                    for (int rw = 0; rw < rows; rw++)
                    {
                        // each row is one quad: a corner holding the row takes its surface nearest the row's mean
                        // level, a corner without it sits transparent on its floor nearest that level
                        float level = 0f; int cn = 0;
                        for (int k = 0; k < cnt; k++) if (rowOf[k] == rw) { level += tops[k]; cn++; }
                        level /= cn;
                        for (int k = 0; k < 4; k++)
                        {
                            int best = -1;
                            for (int j = 0; j < cnt; j++)
                                if (rowOf[j] == rw && cornerOf[j] == k &&
                                    (best < 0 || Mathf.Abs(tops[j] - level) < Mathf.Abs(tops[best] - level))) best = j;
                            if (best >= 0) { cornerLevel[k] = tops[best]; cornerAlpha[k] = 1f; continue; }
                            cornerAlpha[k] = 0f;
                            int gi = (cz + (k >> 1)) * grid + cx + (k & 1);
                            // A corner without the row is placed on its floor nearest the level,
                            // searching from RowSplit below to 2.5 above. With no floor there it
                            // stays at the level. Its vertex alpha is 0, so the quad fades out
                            // toward it.
                            float g = level, bestD = float.MaxValue;
                            for (int j = 0; j < st.Count[gi]; j++)
                            {
                                float f = st.Floor[gi * K + j];
                                if (f < level - RowSplit || f > level + 2.5f) continue;
                                float d = Mathf.Abs(f - level);
                                if (d < bestD) { bestD = d; g = f; }
                            }
                            cornerLevel[k] = g;
                        }
                        int start = vertices.Count;
                        for (int k = 0; k < 4; k++)
                        {
                            int xi = cx + (k & 1), zi = cz + (k >> 1);
                            vertices.Add(new Vector3(offset + xi * scale, cornerLevel[k], offset + zi * scale));
                            colors.Add(new Color(1f, 1f, 1f, cornerAlpha[k]));
                            uv.Add(new Vector2((float)xi / cells, (float)zi / cells));
                        }
                        // The x slope is corners 0 + 2 minus corners 1 + 3, the left pair minus the right
                        // pair, and z works the same way. With every corner at the same height the
                        // normal is straight up.
                        var slope = new Vector3(cornerLevel[0] + cornerLevel[2] - cornerLevel[1] - cornerLevel[3], 0f,
                            cornerLevel[0] + cornerLevel[1] - cornerLevel[2] - cornerLevel[3]);
                        var normal = new Vector3(slope.x * 0.5f / scale, 1f, slope.z * 0.5f / scale).normalized;
                        for (int k = 0; k < 4; k++) normals.Add(normal);
                        // Corner order is 0 = (x, z), 1 = (x+1, z), 2 = (x, z+1), 3 = (x+1, z+1).
                        // The triangles 0-2-1 and 1-2-3 keep that winding.
                        indexes.Add(start); indexes.Add(start + 2); indexes.Add(start + 1);
                        indexes.Add(start + 1); indexes.Add(start + 2); indexes.Add(start + 3);
                    }
                }
            var drawn = new PitDrawing
                { V = _dv.ToArray(), N = _dn.ToArray(), C = _dc.ToArray(), U = _du.ToArray(), T = _dt.ToArray() };
            // Only the latest drawing per pit is kept, so a drawing that hasn't been taken up yet
            // is replaced.
            lock (_drawn) _drawn[__instance] = drawn;   // taken up by PostBuildPrefix
        }

        [ThreadStatic] private static List<Vector3> _dv;
        [ThreadStatic] private static List<Vector3> _dn;
        [ThreadStatic] private static List<Color> _dc;
        [ThreadStatic] private static List<Vector2> _du;
        [ThreadStatic] private static List<int> _dt;

        // Puts the surface MeshPostfix drew into the pit's mesh in place of the game's own
        private static bool PostBuildPrefix(LiquidVolume __instance)
        {
            PitDrawing d;
            lock (_drawn)
            {
                // With no drawing ready, the game's own PostBuildMesh runs instead.
                if (!_drawn.TryGetValue(__instance, out d)) return true;
                _drawn.Remove(__instance);
            }
            var mesh = _mesh(__instance);
            if (mesh == null) return true;
            mesh.Clear();
            // 16-bit indices stop at 65535 vertices, so larger surfaces switch to 32-bit indices.
            // The format is not switched back for smaller ones.
            if (d.V.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = d.V; mesh.normals = d.N; mesh.colors = d.C; mesh.uv = d.U;
            mesh.SetIndices(d.T, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();
            // make sure the filter draws this mesh
            var f = __instance.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != mesh) f.sharedMesh = mesh;
            return false;
        }

        // The tar level at a point: at each of the four surrounding columns the highest floor holding tar that
        // lies no more than 1 above the point and whose ceiling isn't below it, weighted as the game weighs its
        // corners; no such floor anywhere answers no tar
        private static void SurfacePostfix(LiquidVolume __instance, Vector3 p, ref float __result)
        {
            try
            {
                var lv = __instance;
                PitLevels st;
                if (!_levels.TryGetValue(lv, out st) || !st.Read) return;
                int width = lv.m_width, w1 = width + 1;
                var local = _toLocal(lv, p);
                // Points outside the pit are clamped onto its edge columns, and x0 and z0 are kept
                // at most width-1 so that +1 stays inside the grid.
                float rx = Mathf.Clamp(local.x, 0f, width), rz = Mathf.Clamp(local.y, 0f, width);
                int x0 = Mathf.Min((int)rx, width - 1), z0 = Mathf.Min((int)rz, width - 1);
                float fx = rx - x0, fz = rz - z0;
                float rel = p.y - lv.transform.position.y;   // same reference as the column reader
                float sum = 0f, wsum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    int i = (z0 + (k >> 1)) * w1 + x0 + (k & 1);
                    float w = ((k & 1) == 1 ? fx : 1f - fx) * ((k >> 1) == 1 ? fz : 1f - fz);
                    int hit = -1;
                    for (int j = 0; j < st.Count[i]; j++)
                    {
                        int n = i * K + j;
                        if (st.D[n] < Epsilon) continue;
                        // A floor counts up to 1 above the point, so a point just under the
                        // surface of thin tar still finds its floor.
                        if (st.Floor[n] > rel + 1f) continue;
                        if (st.Ceil[n] < rel) continue;
                        if (hit < 0 || st.Floor[n] > st.Floor[hit]) hit = n;
                    }
                    if (hit < 0) continue;
                    // The level answered is capped at the ceiling, so tar pressed against a
                    // ceiling reads as the ceiling's height.
                    sum += Mathf.Min(st.Floor[hit] + st.D[hit], st.Ceil[hit]) * w;
                    wsum += w;
                }
                // When the weights found add up to less than 0.05 (the point sits almost wholly at
                // corners without tar), the answer is -10000, which means no tar.
                __result = wsum < 0.05f ? -10000f : lv.transform.position.y + sum / wsum;
            }
            catch
            {
            }
        }

        // ~once a second: for the pit the player stands in, the tar level answered, the game's tar level,
        // the surface trigger's colliders and the four columns around the player
        private static float _lastFeel;
        private static void FeelTick()
        {
            if (Time.time - _lastFeel < 1f) return;
            _lastFeel = Time.time;
            var p = Player.m_localPlayer;
            if (p == null) return;
            Vector3 fp = p.transform.position;
            foreach (var kv in _levels)
            {
                var lv = kv.Key;
                if (lv == null || !kv.Value.Read) continue;
                Vector3 pos = lv.transform.position;
                float hw = lv.m_width * lv.m_scale * 0.5f;
                if (Mathf.Abs(fp.x - pos.x) > hw || Mathf.Abs(fp.z - pos.z) > hw) continue;
                float s = lv.GetSurface(fp);
                var sb = new StringBuilder();
                sb.Append($"VoxelTerrain tar feel: player at {fp:F1}, tar level answered ");
                sb.Append(s < -9999f ? "none" : s.ToString("0.00"));
                sb.Append($", game's liquid level for the player {Floating.GetLiquidLevel(fp, 1f, LiquidType.Tar):0.00}; ");
                var ls = lv.GetComponentInChildren<LiquidSurface>(true);
                var cols = ls != null ? ls.GetComponents<Collider>() : new Collider[0];
                sb.Append("trigger: " + (ls == null ? "no LiquidSurface" : ls.name) +
                    " on layer " + (ls != null ? LayerMask.LayerToName(ls.gameObject.layer) : "-"));
                foreach (var col in cols)
                    sb.Append($", {col.GetType().Name} enabled {col.enabled} trigger {col.isTrigger} bounds {col.bounds.min:F1}..{col.bounds.max:F1} player inside {col.bounds.Contains(fp)}");
                int cw = lv.m_width + 1;
                var lc = _toLocal(lv, fp);
                int cx = Mathf.Clamp((int)lc.x, 0, cw - 2), cz = Mathf.Clamp((int)lc.y, 0, cw - 2);
                for (int k = 0; k < 4; k++)
                {
                    int i = (cz + (k >> 1)) * cw + cx + (k & 1);
                    sb.Append($"\n   column {cx + (k & 1)},{cz + (k >> 1)}:");
                    for (int j = 0; j < kv.Value.Count[i]; j++)
                    {
                        int n = i * K + j;
                        float c = kv.Value.Ceil[n];
                        sb.Append($"  {pos.y + kv.Value.Floor[n]:0.0}..{(c == float.MaxValue ? "sky" : (pos.y + c).ToString("0.0"))}");
                        if (kv.Value.D[n] >= Epsilon) sb.Append($" tar {kv.Value.D[n]:0.00}");
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
                return;
            }
        }

        // ~once a second with debug logging on: the 3x3 columns where the camera looks at a pit's ground,
        // with their floors, ceilings and tar
        internal static void LookTick()
        {
            if (!DebugLog) return;
            try { FeelTick(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Tar feel: {ex.Message}"); }
            if (Time.time - _lastLook < 1f || _levels.Count == 0) return;
            _lastLook = Time.time;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            foreach (var kv in _levels)
            {
                var lv = kv.Key;
                var st = kv.Value;
                if (lv == null || !st.Read) continue;
                Vector3 pos = lv.transform.position;
                if ((cam.transform.position - pos).sqrMagnitude > 60f * 60f) continue;
                if (!Physics.Raycast(cam.transform.position, cam.transform.forward,
                        out var rh, 80f, lv.m_groundLayer.value, QueryTriggerInteraction.Ignore)) continue;
                int w1 = lv.m_width + 1;
                float hw = lv.m_width * lv.m_scale * 0.5f;
                int cx = Mathf.RoundToInt((rh.point.x - pos.x + hw) / lv.m_scale);
                int cz = Mathf.RoundToInt((rh.point.z - pos.z + hw) / lv.m_scale);
                if (cx < 1 || cz < 1 || cx >= w1 - 1 || cz >= w1 - 1) continue;
                int at = cz * w1 + cx;
                // The same column isn't logged twice in a row. The return also stops the other
                // pits being looked at this tick.
                if (at == _lastLookCol) return;
                _lastLookCol = at;
                var sb = new StringBuilder();
                sb.Append($"VoxelTerrain tar look at {rh.point:F1} (column {cx},{cz} of pit {pos:F0}):");
                // The 3x3 is listed from the row with the highest z down, to match a top-down
                // view. The range check above keeps every index inside the grid.
                for (int z = cz + 1; z >= cz - 1; z--)
                    for (int x = cx - 1; x <= cx + 1; x++)
                    {
                        int i = z * w1 + x;
                        sb.Append($"\n   [{x - cx:+0;-0;0},{z - cz:+0;-0;0}]");
                        for (int j = 0; j < st.Count[i]; j++)
                        {
                            int n = i * K + j;
                            float c = st.Ceil[n];
                            sb.Append($"  {pos.y + st.Floor[n]:0.0}..{(c == float.MaxValue ? "sky" : (pos.y + c).ToString("0.0"))}");
                            if (st.D[n] >= Epsilon) sb.Append($" tar {st.D[n]:0.00} (top {pos.y + Top(st, n):0.0})");
                        }
                    }
                Plugin.Log.LogInfo(sb.ToString());
                return;
            }
        }
        private static float _lastLook;

        // saves what's still unsaved, then forgets the pit
        private static void DestroyPostfix(LiquidVolume __instance)
        {
            PitLevels st;
            if (_levels.TryGetValue(__instance, out st) && st.SaveDirty)
            {
                var z = _nview(__instance);
                // A failing final save is ignored so the pit is still forgotten below and no entry
                // is left in the maps.
                try { if (z != null && z.IsValid() && z.IsOwner()) Save(__instance, st, __instance.m_width + 1); }
                catch { }
            }
            _levels.Remove(__instance);
            lock (_shared) _shared.Remove(__instance);
            lock (_drawn) _drawn.Remove(__instance);
            lock (_blind) _blind.Remove(__instance);
        }

        public static string Status()
        {
            return $"tar pits: waited for ground {_waited}, drained pits filled again {_refilled}, loaded from their own save {_loaded}, taken over from the game's {_converted}, triggers widened {_triggers}, moves {_moves}";
        }

        // per column up to K floors, each with its ceiling and the tar depth on it
        private sealed class PitLevels
        {
            /// <summary>
            /// Floor, Ceil and D are laid out as column * K + floor. Only the first Count[column]
            /// entries are valid. Heights are relative to the pit's pivot, and Ceil is
            /// float.MaxValue under open sky.
            /// </summary>
            public float[] Floor;
            public float[] Ceil;
            public float[] D;
            public byte[] Count;
            /// <summary>
            /// Cursor and NearCursor are kept apart so the near sweep and the far sweep each go
            /// round the grid at their own pace.
            /// </summary>
            public int Cursor;
            public int NearCursor;
            public bool Read;
            public bool SaveDirty;
            public float LastSave;
            public readonly HashSet<int> Dirty = new HashSet<int>();
        }

        private sealed class PitDrawing
        {
            public Vector3[] V;
            public Vector3[] N;
            public Color[] C;
            public Vector2[] U;
            public int[] T;
        }
    }
}
