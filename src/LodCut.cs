using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>
    /// The game's distant (LOD) terrain is cut where ready voxel zones stand, so its coarse
    /// surface never shows through dug ground. Along the zone edges that face away from the
    /// camera and border open terrain, one row of it stays as a thin rim, so no crack opens
    /// between the voxel ground and the far terrain behind it.
    /// </summary>
    internal static class LodCut
    {
        sealed class Lod
        {
            public Mesh Mesh;
            public int[] Full;        // the game's triangles, uncut
            public bool[] Cut;        // per triangle
            public Vector3[] World;   // vertex positions at the last cut
        }
        static readonly Dictionary<Heightmap, Lod> _lods = new Dictionary<Heightmap, Lod>();
        static readonly HashSet<Vector2s> _covered = new HashSet<Vector2s>(), _now = new HashSet<Vector2s>();
        static readonly List<Heightmap> _gone = new List<Heightmap>();
        static readonly List<int> _kept = new List<int>();
        static Vector2s _camZone;
        static bool _dirty;
        // How far inside a rim edge a vertex must lie to be cut: the vertices on the edge stay,
        // so the rim is one LOD cell wide.
        const float Rim = 0.5f, Eps = 0.01f;

        public static void Patch(Harmony harmony)
        {
            // A rebuilt distant mesh comes back whole, so it is cut again at once.
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh"),
                postfix: new HarmonyMethod(typeof(LodCut), nameof(RebuildPostfix)));
        }

        static void RebuildPostfix(Heightmap __instance)
        {
            if (!__instance.IsDistantLod) return;
            MeshFilter mf = __instance.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) { _lods.Remove(__instance); return; }
            var lod = new Lod { Mesh = mesh, Full = mesh.triangles };
            lod.Cut = new bool[lod.Full.Length / 3];
            _lods[__instance] = lod;
            Apply(__instance, lod);
        }

        /// <summary>Only ready zones cover: one still building shows the far terrain meanwhile.</summary>
        public static void SetCovered(IEnumerable<VoxelZone> zones)
        {
            _now.Clear();
            foreach (VoxelZone z in zones) { if (z.Ready) _now.Add(z.Zone); }
            if (_now.SetEquals(_covered)) return;
            _covered.Clear();
            _covered.UnionWith(_now);
            _dirty = true;
        }

        /// <summary>Recuts when the covered zones change or the camera enters another zone (which
        /// edges are behind depends only on that).</summary>
        public static void Update(Camera cam)
        {
            if (cam == null) return;
            Vector2s at = ZoneSystem.GetZone(cam.transform.position);
            if (at.x != _camZone.x || at.y != _camZone.y) { _camZone = at; _dirty = true; }
            if (!_dirty) return;
            _dirty = false;
            _gone.Clear();
            foreach (KeyValuePair<Heightmap, Lod> kv in _lods)
            {
                if (kv.Key == null) _gone.Add(kv.Key);
                else Apply(kv.Key, kv.Value);
            }
            foreach (Heightmap hm in _gone) _lods.Remove(hm);
        }

        /// <summary>Beyond this distance from the camera the game draws its distant terrain instead
        /// of the zones' own heightmaps.</summary>
        public static float HideDistance()
        {
            return Heightmap.DistantHideDistance;
        }

        public static string DescribeAt(float x, float z)
        {
            var sb = new StringBuilder();
            Vector2s id = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            sb.Append("distant terrain: zone ").Append(_covered.Contains(id) ? "covered" : "open")
                .Append(", hide distance ").Append(HideDistance().ToString("0")).Append(" m");
            foreach (KeyValuePair<Heightmap, Lod> kv in _lods)
            {
                int t = kv.Key != null ? TriangleAt(kv.Value, x, z) : -1;
                if (t >= 0) sb.Append(", ").Append(kv.Key.name).Append(kv.Value.Cut[t] ? " cut here" : " drawn here");
            }
            return sb.ToString();
        }

        static void Apply(Heightmap hm, Lod lod)
        {
            Vector3[] v = lod.Mesh.vertices;
            Transform t = hm.transform;
            var cut = new bool[v.Length];
            for (int i = 0; i < v.Length; i++) { v[i] = t.TransformPoint(v[i]); cut[i] = Covered(v[i]); }
            lod.World = v;
            bool changed = false;
            _kept.Clear();
            int[] f = lod.Full;
            for (int k = 0, i = 0; i + 2 < f.Length; k++, i += 3)
            {
                // A triangle goes only when all its corners are covered, so the cut never
                // reaches past a zone edge.
                bool c = cut[f[i]] && cut[f[i + 1]] && cut[f[i + 2]];
                if (c != lod.Cut[k]) { lod.Cut[k] = c; changed = true; }
                if (!c) { _kept.Add(f[i]); _kept.Add(f[i + 1]); _kept.Add(f[i + 2]); }
            }
            if (changed) lod.Mesh.triangles = _kept.ToArray();
        }

        /// <summary>A zone's square is closed (a point on the line between two zones is in both),
        /// but shrunk by the rim on edges behind it that face open terrain.</summary>
        static bool Covered(Vector3 p)
        {
            Vector2s lo = ZoneSystem.GetZone(new Vector3(p.x - Eps, 0f, p.z - Eps));
            Vector2s hi = ZoneSystem.GetZone(new Vector3(p.x + Eps, 0f, p.z + Eps));
            for (int x = lo.x; x <= hi.x; x++)
                for (int z = lo.y; z <= hi.y; z++)
                {
                    var id = new Vector2s(x, z);
                    if (!_covered.Contains(id)) continue;
                    // Half a 64 m zone.
                    Vector3 c = ZoneSystem.GetZonePos(id);
                    if (p.x <= c.x + 32f - Inset(id, 1, 0) + Eps && p.x >= c.x - 32f + Inset(id, -1, 0) - Eps
                        && p.z <= c.z + 32f - Inset(id, 0, 1) + Eps && p.z >= c.z - 32f + Inset(id, 0, -1) - Eps)
                        return true;
                }
            return false;
        }

        /// <summary>The edge on side (dx, dz) keeps the rim when open terrain lies past it and it
        /// faces away from the camera.</summary>
        static float Inset(Vector2s id, int dx, int dz)
        {
            if (_covered.Contains(new Vector2s(id.x + dx, id.y + dz))) return 0f;
            bool behind = dx > 0 ? _camZone.x <= id.x : dx < 0 ? _camZone.x >= id.x
                : dz > 0 ? _camZone.y <= id.y : _camZone.y >= id.y;
            return behind ? Rim : 0f;
        }

        static int TriangleAt(Lod lod, float x, float z)
        {
            if (lod.World == null) return -1;
            int[] f = lod.Full;
            Vector3[] w = lod.World;
            for (int i = 0; i + 2 < f.Length; i += 3)
            {
                Vector3 a = w[f[i]], b = w[f[i + 1]], c = w[f[i + 2]];
                float d1 = Side(x, z, a, b), d2 = Side(x, z, b, c), d3 = Side(x, z, c, a);
                bool neg = d1 < 0f || d2 < 0f || d3 < 0f, pos = d1 > 0f || d2 > 0f || d3 > 0f;
                if (!(neg && pos)) return i / 3;
            }
            return -1;
        }

        static float Side(float x, float z, Vector3 a, Vector3 b) { return (x - b.x) * (a.z - b.z) - (a.x - b.x) * (z - b.z); }
    }
}
