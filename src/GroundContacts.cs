/*
 * Keeps a spatial index of built pieces whose support has reached its maximum, updated by Harmony
 * hooks on support updates and destruction. Filing a piece computes one box around its enabled,
 * non-trigger colliders and adds the piece to each 4 m grid cell that box overlaps. The cells are
 * stored with the piece so unfiling can remove it from exactly those lists. Touching scans only
 * the cells covering a query radius and tests each candidate's box. Clear empties both maps
 * together so they stay consistent.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>
    /// Index of built pieces touching the ground, kept up to date by a postfix on
    /// WearNTear.UpdateSupport and a prefix on WearNTear.OnDestroy, and queried per
    /// 4 m cell instead of scanning every instance. Only the grounded pieces (full
    /// support) are indexed, each entry carrying the bounds of its colliders.
    /// </summary>
    internal static class GroundContacts
    {
        sealed class Entry
        {
            public Bounds Box;
            public List<long> Cells = new List<long>();
        }
        static readonly Dictionary<WearNTear, Entry> _grounded = new Dictionary<WearNTear, Entry>();
        /// <summary>
        /// Maps a cell key to the pieces whose box overlaps that cell; a piece appears in every
        /// cell it spans.
        /// </summary>
        static readonly Dictionary<long, List<WearNTear>> _byCell = new Dictionary<long, List<WearNTear>>();
        /// <summary>
        /// Shared scratch list, cleared at the start of each File call.
        /// </summary>
        static readonly List<Collider> _cols = new List<Collider>();
        const float CellSize = 4f;
        static readonly AccessTools.FieldRef<WearNTear, float> _support = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
        static readonly AccessTools.FieldRef<WearNTear, List<Collider>> _supportColliders = AccessTools.FieldRefAccess<WearNTear, List<Collider>>("m_supportColliders");
        static readonly Func<WearNTear, float> _maxSupport = AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));
        /// <summary>
        /// Checked counts the candidates examined by Touching.
        /// </summary>
        public static long Told, Checked;
        public static int Count { get { return _grounded.Count; } }

        public static void Patch(Harmony harmony)
        {
            // Each support update files or unfiles the piece; destruction unfiles it.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "UpdateSupport"),
                postfix: new HarmonyMethod(typeof(GroundContacts), nameof(SupportPostfix)));
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(GroundContacts), nameof(DestroyPrefix)));
        }

        public static void Clear() { _grounded.Clear(); _byCell.Clear(); }

        /// <summary>
        /// Packs x into the high 32 bits and z, as unsigned, into the low 32. For example, x = −1
        /// and z = 2 give 0xFFFFFFFF00000002, so negative z cannot spill into x.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        static void SupportPostfix(WearNTear __instance)
        {
            if (__instance == null) return;
            // A piece is filed or unfiled only when its state changes. Its box is computed only at
            // filing, so it stays fixed until the piece is unfiled and filed again.
            bool grounded = _support(__instance) >= _maxSupport(__instance);
            if (grounded == _grounded.ContainsKey(__instance)) return;
            if (grounded) File(__instance); else Unfile(__instance);
        }

        /// <summary>
        /// Unfiles before destruction so no cell list keeps the piece.
        /// </summary>
        static void DestroyPrefix(WearNTear __instance) { Unfile(__instance); }

        static void File(WearNTear w)
        {
            _cols.Clear();
            w.GetComponentsInChildren(false, _cols);
            bool any = false;
            Bounds b = default;
            foreach (var c in _cols)
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            // A piece with no usable collider is never indexed.
            if (!any) return;
            // Bounds.Expand grows the size by 0.3, so each side moves out by 0.15 m.
            b.Expand(0.3f);
            var e = new Entry { Box = b };
            // Example: a box from x = −1.2 to 5 covers cells −1, 0 and 1.
            int x0 = Mathf.FloorToInt(b.min.x / CellSize), x1 = Mathf.FloorToInt(b.max.x / CellSize);
            int z0 = Mathf.FloorToInt(b.min.z / CellSize), z1 = Mathf.FloorToInt(b.max.z / CellSize);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    if (!_byCell.TryGetValue(k, out var l)) _byCell[k] = l = new List<WearNTear>();
                    l.Add(w);
                    e.Cells.Add(k);
                }
            _grounded[w] = e;
        }

        static void Unfile(WearNTear w)
        {
            // Pieces that are not indexed are ignored. Cell lists that become empty are removed
            // from the map.
            if (w == null || !_grounded.TryGetValue(w, out var e)) return;
            foreach (long k in e.Cells)
                if (_byCell.TryGetValue(k, out var l)) { l.Remove(w); if (l.Count == 0) _byCell.Remove(k); }
            _grounded.Remove(w);
        }

        public static void Touching(Vector3 c, float r, List<WearNTear> into)
        {
            // Visits the square of cells that encloses the query circle; the exact distance test
            // comes later.
            int x0 = Mathf.FloorToInt((c.x - r) / CellSize), x1 = Mathf.FloorToInt((c.x + r) / CellSize);
            int z0 = Mathf.FloorToInt((c.z - r) / CellSize), z1 = Mathf.FloorToInt((c.z + r) / CellSize);
            float r2 = r * r;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!_byCell.TryGetValue(Key(x, z), out var l)) continue;
                    // Walks backward so RemoveAt is safe, clearing out destroyed pieces found
                    // during the scan.
                    for (int i = l.Count - 1; i >= 0; i--)
                    {
                        var w = l[i];
                        if (w == null) { l.RemoveAt(i); continue; }
                        Checked++;
                        // A piece listed in several cells, or already in the caller's list, is
                        // added only once; the list is not cleared here.
                        if (into.Contains(w)) continue;
                        // SqrDistance is 0 inside the box, so a center within the box always
                        // counts.
                        if (_grounded.TryGetValue(w, out var e) && e.Box.SqrDistance(c) <= r2) into.Add(w);
                    }
                }
        }
    }
}
