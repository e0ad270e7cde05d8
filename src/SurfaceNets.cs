/*
 * Meshes a signed density grid with surface nets. Each cell whose corners change sign gets one
 * vertex at the mean of its edge crossings, and each sign change between neighbouring samples
 * becomes a quad joining the four cells around that edge. Build sorts the quads into top, wall and
 * dirt render sections by facing and by height against an optional surface function, welds one
 * vertex per cell within each section, and adds every emitted quad to a separate collision mesh;
 * it then fills per-section tangents with Tangents. Scratch arrays and dedup maps are
 * thread-static, so builds on different threads do not share them, while Output instances come
 * from a shared concurrent pool that ReleaseOutput refills. Noise and SoilBoundary supply the
 * smooth variation that places the soil boundary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoxelTerrain
{
    internal static class SurfaceNets
    {
        /// <summary>
        /// Scratch buffers are reused across calls on the same thread. They only grow, so each
        /// thread keeps the largest size it has needed.
        /// </summary>
        [ThreadStatic] private static Vector3[] t_cellVert, t_cellNormal;
        [ThreadStatic] private static bool[] t_hasVert;
        [ThreadStatic] private static float[] t_corner;
        [ThreadStatic] private static Dictionary<int, int> t_topMap, t_wallMap, t_dirtMap, t_colMap;

        /// <summary>Thickness of the soil crust at position p.</summary>
        public static float SoilBoundary(Vector3 p, float soilDepth)
        {
            // Noise values in [0, 1] are remapped to [-1, 1], so the result ranges over soilDepth
            // ± 2.8. lump varies slowly in x and z only, and rough adds finer 3D variation; for
            // soilDepth 3 the value stays between 0.2 and 5.8.
            if (soilDepth <= 0f) return 0f;
            float lump = Noise(p.x * 0.05f, 11.3f, p.z * 0.05f) * 2f - 1f;
            float rough = Noise(p.x * 0.35f, p.y * 0.35f, p.z * 0.35f) * 2f - 1f;
            return soilDepth + lump * 2f + rough * 0.8f;
        }

        // Per-vertex tangents from UV (Lengyel).
        [ThreadStatic] private static Vector3[] t_tan, t_bit;
        public static void Tangents(List<Vector3> v, List<Vector3> n, List<Vector2> uv,
            List<int> tris, List<Vector4> result)
        {
            result.Clear();
            int count = v.Count;
            if (count == 0) return;
            // Grown to 1.5 times the needed count so that slightly larger meshes later do not
            // reallocate; only the first count entries are cleared and used.
            if (t_tan == null || t_tan.Length < count) { t_tan = new Vector3[count + count / 2]; t_bit = new Vector3[t_tan.Length]; }
            Vector3[] tan1 = t_tan, tan2 = t_bit;
            Array.Clear(tan1, 0, count); Array.Clear(tan2, 0, count);
            // Each triangle's edges are solved against its UV deltas for the directions of
            // increasing u (sdir) and v (tdir), and both are summed into its three vertices.
            // Triangles whose UV determinant is near zero have no defined direction and are
            // skipped, and a trailing incomplete triple is ignored.
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                Vector3 e1 = v[i1] - v[i0], e2 = v[i2] - v[i0];
                Vector2 duv1 = uv[i1] - uv[i0], duv2 = uv[i2] - uv[i0];
                float det = duv1.x * duv2.y - duv2.x * duv1.y;
                if (Mathf.Abs(det) < 1e-12f) continue;
                float r = 1f / det;
                Vector3 sdir = (e1 * duv2.y - e2 * duv1.y) * r;
                Vector3 tdir = (e2 * duv1.x - e1 * duv2.x) * r;
                tan1[i0] += sdir; tan1[i1] += sdir; tan1[i2] += sdir;
                tan2[i0] += tdir; tan2[i1] += tdir; tan2[i2] += tdir;
            }
            for (int i = 0; i < count; i++)
            {
                Vector3 nw = n[i];
                // Removes the normal component so the tangent lies in the surface. If nothing
                // remains, e.g. a vertex touched only by skipped triangles, a perpendicular is
                // built from up, or from right when the normal is within about 8 degrees of
                // vertical.
                Vector3 tg = tan1[i] - nw * Vector3.Dot(nw, tan1[i]);
                if (tg.sqrMagnitude < 1e-12f) tg = Vector3.Cross(nw, Mathf.Abs(nw.y) < 0.99f ? Vector3.up : Vector3.right);
                tg.Normalize();
                // w records handedness: -1 when the summed v direction points against normal ×
                // tangent, so a shader can rebuild the bitangent as cross(n, t) * w.
                float w = Vector3.Dot(Vector3.Cross(nw, tg), tan2[i]) < 0f ? -1f : 1f;
                result.Add(new Vector4(tg.x, tg.y, tg.z, w));
            }
        }

        // Smooth value noise for terrain detail.
        public static float Noise(float x, float y, float z)
        {
            // Trilinear interpolation of hashed lattice values with smoothstep weights 3t² - 2t³,
            // giving results in [0, 1] with zero slope at lattice points. Example: x = 2.25 gives
            // xi = 2 and xf = 0.25, weighted to 0.15625.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y), zi = Mathf.FloorToInt(z);
            float xf = x - xi, yf = y - yi, zf = z - zi;
            xf = xf * xf * (3f - 2f * xf); yf = yf * yf * (3f - 2f * yf); zf = zf * zf * (3f - 2f * zf);
            float n000 = Hash(xi, yi, zi), n100 = Hash(xi + 1, yi, zi);
            float n010 = Hash(xi, yi + 1, zi), n110 = Hash(xi + 1, yi + 1, zi);
            float n001 = Hash(xi, yi, zi + 1), n101 = Hash(xi + 1, yi, zi + 1);
            float n011 = Hash(xi, yi + 1, zi + 1), n111 = Hash(xi + 1, yi + 1, zi + 1);
            float nx00 = n000 + (n100 - n000) * xf, nx10 = n010 + (n110 - n010) * xf;
            float nx01 = n001 + (n101 - n001) * xf, nx11 = n011 + (n111 - n011) * xf;
            float nxy0 = nx00 + (nx10 - nx00) * yf, nxy1 = nx01 + (nx11 - nx01) * yf;
            return nxy0 + (nxy1 - nxy0) * zf;
        }

        private static float Hash(int x, int y, int z)
        {
            // Mixes the three lattice coordinates into 32 bits and keeps the low 24, so dividing
            // by 2^24 - 1 maps them onto [0, 1]. Equal inputs always give equal outputs.
            int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (((uint)(h ^ (int)((uint)h >> 15))) & 0xFFFFFF) / 16777215f;
        }

        /// <summary>Geometry finished by a mesher, ready for upload. Instances are
        /// pooled. The consumer hands it back with <see cref="ReleaseOutput"/> once
        /// the meshes are on the GPU.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentBag<Output> _outputs
            = new System.Collections.Concurrent.ConcurrentBag<Output>();
        /// <summary>
        /// Each section keeps parallel per-vertex lists plus a triangle list of indices into them.
        /// </summary>
        internal sealed class Output
        {
            public readonly List<Vector3> TopVerts = new List<Vector3>(), TopNormals = new List<Vector3>();
            public readonly List<Vector2> TopUv = new List<Vector2>();
            public readonly List<Color> TopColors = new List<Color>();
            public readonly List<int> TopTris = new List<int>();
            public readonly List<Vector4> TopTangents = new List<Vector4>();
            public readonly List<Vector3> WallVerts = new List<Vector3>(), WallNormals = new List<Vector3>();
            public readonly List<Vector2> WallUv = new List<Vector2>();
            public readonly List<int> WallTris = new List<int>();
            public readonly List<Vector4> WallTangents = new List<Vector4>();
            public readonly List<Color> WallColors = new List<Color>();
            // Dirt: ground below the soil boundary that is not part of the top surface.
            public readonly List<Vector3> DirtVerts = new List<Vector3>(), DirtNormals = new List<Vector3>();
            public readonly List<Vector2> DirtUv = new List<Vector2>();
            public readonly List<Color> DirtColors = new List<Color>();
            public readonly List<int> DirtTris = new List<int>();
            public readonly List<Vector4> DirtTangents = new List<Vector4>();
            // Collision: one welded vertex per cell, all sections in a single mesh.
            public readonly List<Vector3> ColVerts = new List<Vector3>();
            public readonly List<int> ColTris = new List<int>();
            public Bounds Bounds;

            public void Clear()
            {
                TopVerts.Clear(); TopNormals.Clear(); TopUv.Clear(); TopColors.Clear(); TopTris.Clear(); TopTangents.Clear();
                WallVerts.Clear(); WallNormals.Clear(); WallUv.Clear(); WallTris.Clear(); WallTangents.Clear(); WallColors.Clear();
                DirtVerts.Clear(); DirtNormals.Clear(); DirtUv.Clear(); DirtColors.Clear(); DirtTris.Clear(); DirtTangents.Clear();
                ColVerts.Clear(); ColTris.Clear(); Bounds = default(Bounds);
            }
        }
        private static Output TakeOutput()
        {
            Output o;
            // Reused instances are cleared here, when taken, not when released.
            if (_outputs.TryTake(out o)) { o.Clear(); return o; }
            return new Output();
        }
        /// <summary>
        /// The pool holds at most 64 idle instances; past that, a released Output is left to the
        /// garbage collector. A caller must stop using an Output once released, since the next
        /// TakeOutput clears it.
        /// </summary>
        public static void ReleaseOutput(Output o) { if (o != null && _outputs.Count < 64) _outputs.Add(o); }

        public static Output Build(float[] d, int n, Vector3 origin, float cell, Func<float, float, Color> colorAt,
            Func<float, float, Vector2> uvAt, float wallUvScale,
            int limX, int limY, int limZ,
            Func<float, float, float> surfaceAt = null, float surfaceTolerance = 0.35f, float soilDepth = 0f,
            int ownX0 = int.MinValue, int ownX1 = int.MaxValue,
            int ownZ0 = int.MinValue, int ownZ1 = int.MaxValue, float openDigDepth = 0f)
        {
            // d holds (n + 2)³ samples: n interior plus one padding sample on each side, giving n
            // + 1 cells per axis. For example, n = 16 gives size 18, cs 17 and 4913 cells.
            int size = n + 2;
            int cs = size - 1; // cells per axis
            int cells = cs * cs * cs;
            // The three per-cell arrays grow together and only grow, so a later call with a
            // smaller n reuses larger arrays and indexes them with its own strides.
            if (t_cellVert == null || t_cellVert.Length < cells)
            {
                t_cellVert = new Vector3[cells];
                t_cellNormal = new Vector3[cells];
                t_hasVert = new bool[cells];
            }
            Vector3[] cellVert = t_cellVert;
            Vector3[] cellNormal = t_cellNormal;
            bool[] hasVert = t_hasVert;
            // Idx strides through samples (size per axis) and CIdx through cells (cs per axis);
            // mixing them up reads the wrong element.
            int Idx(int x, int y, int z) { return (z * size + y) * size + x; }
            int CIdx(int x, int y, int z) { return (z * cs + y) * cs + x; }

            // Vertex dedup by cell index, one map per mesh.
            Output o = TakeOutput();
            Dictionary<int, int> topMap = t_topMap ?? (t_topMap = new Dictionary<int, int>());
            Dictionary<int, int> wallMap = t_wallMap ?? (t_wallMap = new Dictionary<int, int>());
            Dictionary<int, int> dirtMap = t_dirtMap ?? (t_dirtMap = new Dictionary<int, int>());
            Dictionary<int, int> colMap = t_colMap ?? (t_colMap = new Dictionary<int, int>());
            // Each lambda below maps a cell index to that cell's vertex index in one section,
            // appending the vertex on first use. Quads sharing a cell share a vertex within a
            // section, but each section gets its own copy.
            topMap.Clear(); wallMap.Clear(); dirtMap.Clear(); colMap.Clear();
            Func<int, int> Top = delegate (int ci)
            {
                int at;
                if (topMap.TryGetValue(ci, out at)) return at;
                at = o.TopVerts.Count;
                Vector3 v = cellVert[ci];
                o.TopVerts.Add(v);
                o.TopNormals.Add(cellNormal[ci]);
                o.TopUv.Add(uvAt(v.x, v.z));
                o.TopColors.Add(colorAt(v.x, v.z));
                topMap[ci] = at;
                return at;
            };
            Func<int, int> Wall = delegate (int ci)
            {
                int at;
                if (wallMap.TryGetValue(ci, out at)) return at;
                at = o.WallVerts.Count;
                Vector3 v = cellVert[ci];
                Vector3 nrm = cellNormal[ci];
                o.WallVerts.Add(v);
                o.WallNormals.Add(nrm);
                float ax = Mathf.Abs(nrm.x), ay = Mathf.Abs(nrm.y), az = Mathf.Abs(nrm.z);
                // Projects onto the axis plane most facing the normal, e.g. normal (0.9, 0.1, 0.3)
                // uses (z, y), then scales by wallUvScale. No colour is added here.
                Vector2 tx = ax >= ay && ax >= az ? new Vector2(v.z, v.y) : az >= ay ? new Vector2(v.x, v.y) : new Vector2(v.x, v.z);
                o.WallUv.Add(tx * wallUvScale);
                wallMap[ci] = at;
                return at;
            };
            Func<int, int> Dirt = delegate (int ci)
            {
                int at;
                if (dirtMap.TryGetValue(ci, out at)) return at;
                at = o.DirtVerts.Count;
                Vector3 v = cellVert[ci];
                Vector3 nrm = cellNormal[ci];
                o.DirtVerts.Add(v); o.DirtNormals.Add(nrm);
                o.DirtUv.Add(uvAt(v.x, v.z));
                o.DirtColors.Add(colorAt(v.x, v.z));
                dirtMap[ci] = at;
                return at;
            };
            // Collision gets its own welded vertex set.
            Vector3 colMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), colMax = -colMin;
            // Also widens the collision bounds; colMin and colMax start at opposite extremes so
            // the first vertex sets both.
            Func<int, int> Col = delegate (int ci)
            {
                int at;
                if (colMap.TryGetValue(ci, out at)) return at;
                at = o.ColVerts.Count;
                Vector3 v = cellVert[ci];
                o.ColVerts.Add(v);
                colMin = Vector3.Min(colMin, v);
                colMax = Vector3.Max(colMax, v);
                colMap[ci] = at;
                return at;
            };
            Action<int, int, int, int, bool> Quad = delegate (int c0, int c1, int c2, int c3, bool flip)
            {
                // A cell without a vertex, e.g. at the grid edge, drops the whole quad from every
                // section, collision included.
                if (!hasVert[c0] || !hasVert[c1] || !hasVert[c2] || !hasVert[c3]) return;
                // Swapping c1 and c3 reverses the winding, so faces turn toward the outside
                // whichever side of the edge holds positive density.
                if (flip) { int t = c1; c1 = c3; c3 = t; }
                // Taken after the flip, so this triangle normal points away from the positive
                // side.
                Vector3 q = Vector3.Cross(cellVert[c1] - cellVert[c0], cellVert[c2] - cellVert[c0]);
                // Upward-facing quads that lie on the terrain surface go to the
                // grass section.
                bool isTop = q.normalized.y > 0.55f;
                bool deep = false;
                if (surfaceAt != null)
                {
                    Vector3 mid = (cellVert[c0] + cellVert[c1] + cellVert[c2] + cellVert[c3]) * 0.25f;
                    // gap is the surface height minus the quad centre's height, positive when the
                    // centre lies below the surface. An upward face counts as top only within
                    // surfaceTolerance, and the quad is deep when gap is under SoilBoundary there.
                    // Example: gap 0.3 with a boundary of 2 makes a non-top quad deep, and the 0.6
                    // rule below then forces it to top.
                    float gap = surfaceAt(mid.x, mid.z) - mid.y;
                    if (isTop) isTop = Mathf.Abs(gap) <= surfaceTolerance;
                    deep = gap < SoilBoundary(mid, soilDepth);
                    // Soil must never start right at the surface: that is a brown
                    // skirt on every cliff edge.
                    if (!isTop && deep && gap < 0.6f) isTop = true;
                    // Within an open dig's depth the ground reads as surface, not as
                    // wall or soil.
                    if (!isTop && openDigDepth > 0f && gap <= openDigDepth) { isTop = true; deep = false; }
                }
                // Dirt is checked first, then top, then wall. Each quad splits into triangles (0,
                // 1, 2) and (0, 2, 3) with the winding chosen above.
                if (!isTop && deep)
                {
                    // Give soil a crisp material boundary instead of blending it into grass.
                    int d0 = Dirt(c0), d1 = Dirt(c1), d2 = Dirt(c2), d3 = Dirt(c3);
                    o.DirtTris.Add(d0); o.DirtTris.Add(d1); o.DirtTris.Add(d2);
                    o.DirtTris.Add(d0); o.DirtTris.Add(d2); o.DirtTris.Add(d3);
                }
                else if (isTop)
                {
                    int v0 = Top(c0), v1 = Top(c1), v2 = Top(c2), v3 = Top(c3);
                    o.TopTris.Add(v0); o.TopTris.Add(v1); o.TopTris.Add(v2);
                    o.TopTris.Add(v0); o.TopTris.Add(v2); o.TopTris.Add(v3);
                }
                else
                {
                    int w0 = Wall(c0), w1 = Wall(c1), w2 = Wall(c2), w3 = Wall(c3);
                    o.WallTris.Add(w0); o.WallTris.Add(w1); o.WallTris.Add(w2);
                    o.WallTris.Add(w0); o.WallTris.Add(w2); o.WallTris.Add(w3);
                }
                // One collision quad per grid quad, winding kept.
                int cv0 = Col(c0), cv1 = Col(c1), cv2 = Col(c2), cv3 = Col(c3);
                o.ColTris.Add(cv0); o.ColTris.Add(cv1); o.ColTris.Add(cv2);
                o.ColTris.Add(cv0); o.ColTris.Add(cv2); o.ColTris.Add(cv3);
            };

            // Only the cells this call uses are cleared; entries beyond them from an earlier,
            // larger call are never read.
            Array.Clear(hasVert, 0, cells);
            // The eight corner values are staged once per cell: the crossing search
            // below reads each corner up to three times.
            float[] corner = t_corner ?? (t_corner = new float[8]);
            for (int z = 0; z < cs; z++)
            {
                for (int y = 0; y < cs; y++)
                {
                    for (int x = 0; x < cs; x++)
                    {
                        // Corner k sits at offset (k & 1, (k >> 1) & 1, (k >> 2) & 1), and bit k
                        // of mask is set when that corner's density is positive. Masks 0 and 255
                        // put all corners on one side, so the cell gets no vertex.
                        int mask = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            float v = d[Idx(x + (k & 1), y + ((k >> 1) & 1), z + ((k >> 2) & 1))];
                            corner[k] = v;
                            if (v > 0) mask |= 1 << k;
                        }
                        if (mask == 0 || mask == 255) continue;

                        // One vertex per surface-crossing cube: mean of edge crossings.
                        Vector3 vv = Vector3.zero; int count = 0;
                        // b steps through the x, y and z bits, and only neighbours with that bit
                        // added are visited, so each of the 12 cube edges is checked once. At
                        // least one edge changes sign here, so count is never zero.
                        for (int a = 0; a < 8; a++)
                        {
                            for (int b = 1; b < 8; b <<= 1)
                            {
                                int nb = a | b; if (nb == a) continue;
                                if (((mask >> a) & 1) == ((mask >> nb) & 1)) continue;
                                float da = corner[a], db = corner[nb];
                                // Linear zero crossing: da = 0.3 and db = -0.1 give tt = 0.3 / 0.4
                                // = 0.75, three quarters of the way from a to b. The signs differ,
                                // so da - db is not zero.
                                float tt = da / (da - db);
                                Vector3 pa = new Vector3(a & 1, (a >> 1) & 1, (a >> 2) & 1);
                                Vector3 pb = new Vector3(nb & 1, (nb >> 1) & 1, (nb >> 2) & 1);
                                vv += pa + (pb - pa) * tt; count++;
                            }
                        }
                        int ci = CIdx(x, y, z);
                        // Sample index 1 sits at origin, so cell x starts at origin + (x - 1) *
                        // cell, and the padding ring maps to just below origin.
                        cellVert[ci] = origin + (new Vector3(x - 1, y - 1, z - 1) + vv / count) * cell;

                        // Field gradient.
                        float gx = (corner[1] + corner[3] + corner[5] + corner[7]) - (corner[0] + corner[2] + corner[4] + corner[6]);
                        float gy = (corner[2] + corner[3] + corner[6] + corner[7]) - (corner[0] + corner[1] + corner[4] + corner[5]);
                        float gz = (corner[4] + corner[5] + corner[6] + corner[7]) - (corner[0] + corner[1] + corner[2] + corner[3]);
                        Vector3 grad = new Vector3(gx, gy, gz);
                        // When the differences cancel, the direction from the outside corners'
                        // centroid to the inside corners' centroid is used instead. cnt is between
                        // 1 and 7 here, so neither divisor is zero, and Vector3.down is the last
                        // resort.
                        if (grad.sqrMagnitude < 1e-6f)
                        {
                            Vector3 inSum = Vector3.zero, outSum = Vector3.zero;
                            for (int k = 0; k < 8; k++)
                            {
                                Vector3 pk = new Vector3(k & 1, (k >> 1) & 1, (k >> 2) & 1);
                                if (((mask >> k) & 1) != 0) inSum += pk; else outSum += pk;
                            }
                            // Popcount of the mask.
                            int cnt = 0;
                            for (int k = 0; k < 8; k++) cnt += (mask >> k) & 1;
                            grad = inSum / cnt - outSum / (8 - cnt);
                            if (grad.sqrMagnitude < 1e-6f) grad = Vector3.down;
                        }
                        // Negated so the normal points from positive density toward non-positive
                        // density; the down fallback therefore gives an upward normal.
                        cellNormal[ci] = -grad.normalized;
                        hasVert[ci] = true;
                    }
                }
            }

            // Connect across faces where the field changes sign, scanning only this
            // chunk's ownership range.
            for (int z = 1; z <= n && z <= limZ; z++)
                for (int y = 1; y <= n && y <= limY; y++)
                    for (int x = 1; x <= n && x <= limX; x++)
                    {
                        // Samples outside the ownX and ownZ range emit no quads; y has no
                        // ownership limit, only limY.
                        if (x < ownX0 || x > ownX1 || z < ownZ0 || z > ownZ1) continue;
                        bool inside = d[Idx(x, y, z)] > 0f;
                        // A sign change toward the +x neighbour crosses an edge shared by the four
                        // cells at cell x with y - 1..y and z - 1..z; the +y and +z cases pick the
                        // matching four cells. flip is set when this sample is not positive, i.e.
                        // the positive side is the neighbour.
                        if (x + 1 <= limX && inside != d[Idx(x + 1, y, z)] > 0f)
                            Quad(CIdx(x, y - 1, z - 1), CIdx(x, y, z - 1), CIdx(x, y, z), CIdx(x, y - 1, z), !inside);
                        if (y + 1 <= limY && inside != d[Idx(x, y + 1, z)] > 0f)
                            Quad(CIdx(x - 1, y, z - 1), CIdx(x - 1, y, z), CIdx(x, y, z), CIdx(x, y, z - 1), !inside);
                        if (z + 1 <= limZ && inside != d[Idx(x, y, z + 1)] > 0f)
                            Quad(CIdx(x - 1, y - 1, z), CIdx(x, y - 1, z), CIdx(x, y, z), CIdx(x - 1, y, z), !inside);
                    }

            // Bounds over the collision mesh only: it holds every vertex of the
            // other sections.
            if (o.ColVerts.Count > 0) o.Bounds.SetMinMax(colMin, colMax);
            // Runs after all quads, so each section's vertex, normal, UV and triangle lists are
            // complete; every section gets one tangent per vertex.
            Tangents(o.TopVerts, o.TopNormals, o.TopUv, o.TopTris, o.TopTangents);
            Tangents(o.WallVerts, o.WallNormals, o.WallUv, o.WallTris, o.WallTangents);
            Tangents(o.DirtVerts, o.DirtNormals, o.DirtUv, o.DirtTris, o.DirtTangents);
            // Wall colours are plain white.
            for (int t = 0; t < o.WallVerts.Count; t++) o.WallColors.Add(Color.white);
            return o;
        }
    }
}
