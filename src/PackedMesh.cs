/*
 * Converts mesher output lists into one interleaved vertex array and a 16- or 32-bit index array,
 * both rented from a pool, then uploads them into a Unity Mesh through the low-level buffer API.
 * Pack quantises tangents, colours and UVs on the way. Upload copies only the counted part of
 * those arrays into the mesh. Release and the AddReader/EndRead pair share a lock-guarded reader
 * count, so the arrays go back to the pool only once release has been asked for and no reader is
 * active. Static counters collect allocation statistics; per-thread byte counts are used only when
 * a one-time probe shows the runtime's counter actually moves.
 */
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelTerrain
{
    /// <summary>Compact vertex record of 36 bytes.
    /// Tangent: snorm8; UV: half floats; color: 32-bit.</summary>
    internal sealed class PackedMesh
    {
        /// <summary>
        /// Running byte total; Count adds to it with Interlocked, so several threads may report at
        /// once.
        /// </summary>
        public static long Allocated;
        private static int _counterState;   // 0 unknown, 1 works, -1 broken
        public static long PoolHits, PoolMisses;
        /// <summary>
        /// Per-thread allocation bytes summed by ThreadDone, indexed by its kind argument, which
        /// must be 0, 1 or 2.
        /// </summary>
        public static readonly long[] ThreadAlloc = new long[3];

        /// <summary>
        /// Overlays a float and a uint on the same four bytes, so Half can read the float's raw
        /// IEEE 754 bits without unsafe code.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits { [FieldOffset(0)] public float F; [FieldOffset(0)] public uint U; }
        /// <summary>
        /// Field order and sizes must match Layout entry for entry: 12 + 12 + 4 + 4 + 4 = 36 bytes,
        /// the stride SetVertexBufferData copies by.
        /// </summary>
        public struct Vertex
        {
            public Vector3 Position, Normal;
            public sbyte Tx, Ty, Tz, Tw;
            public Color32 Color;
            /// <summary>
            /// Raw half-float bit patterns produced by Half, not numeric texture coordinates.
            /// </summary>
            public ushort U, V;
        }
        public static readonly VertexAttributeDescriptor[] Layout =
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.SNorm8, 4),
            new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2)
        };

        /// <summary>
        /// Only the first VertexCount and IndexCount entries are written by Pack and uploaded by
        /// Upload.
        /// </summary>
        public Vertex[] Vertices;
        /// <summary>
        /// Pack sets exactly one of the two index arrays: Indices16 when there are fewer than 65535
        /// vertices, Indices32 otherwise. Upload picks the index format by checking Indices16 for
        /// null.
        /// </summary>
        public ushort[] Indices16;
        public int[] Indices32;
        public int VertexCount, IndexCount;
        private int _readers;      // renders in flight
        private bool _released;
        public static void Count(long bytes) { Interlocked.Add(ref Allocated, bytes); }
        public static long ThreadNow()
        {
            // -1 is a sentinel for an unusable counter; ThreadDone treats any negative start as
            // not measured.
            if (!ThreadCounterWorks) return -1;
            try { return System.GC.GetAllocatedBytesForCurrentThread(); }
            catch { return -1; }
        }
        // First compute this by allocating and watching: on some runtimes the
        // call silently reads as zero, and then it must not be trusted.
        public static bool ThreadCounterWorks
        {
            get
            {
                if (_counterState == 0)
                {
                    try
                    {
                        long a = System.GC.GetAllocatedBytesForCurrentThread();
                        // A 1 MiB allocation must raise the counter by at least 1 << 20 bytes. A
                        // counter that reads zero leaves b - a at 0, which marks it broken (-1).
                        byte[] probe = new byte[1 << 20];
                        long b = System.GC.GetAllocatedBytesForCurrentThread();
                        // KeepAlive keeps the probe referenced until after the second reading.
                        System.GC.KeepAlive(probe);
                        _counterState = b - a >= (1 << 20) ? 1 : -1;
                    }
                    catch { _counterState = -1; }
                }
                return _counterState > 0;
            }
        }
        public static void ThreadDone(int kind, long start)
        {
            // A negative start means ThreadNow had no counter, so the measurement is dropped. A
            // reading below start is also dropped rather than added as a negative amount.
            if (start < 0) return;
            long end = ThreadNow();
            if (end >= start) Interlocked.Add(ref ThreadAlloc[kind], end - start);
        }
        /// <summary>
        /// Each AddReader must be paired with one EndRead; the count is guarded by the same
        /// instance lock that Release takes.
        /// </summary>
        public void AddReader() { lock (this) _readers++; }
        public void EndRead()
        {
            // If Release came first, the last reader to finish returns the arrays instead.
            lock (this) { if (--_readers == 0 && _released) ReturnArrays(); }
        }
        // Remesh or unload: the arrays go back to the pool, but never while a
        // render is still reading them.
        public void Release()
        {
            lock (this)
            {
                // Later calls return at once.
                if (_released) return;
                _released = true;
                if (_readers == 0) ReturnArrays();
            }
        }
        private void ReturnArrays()
        {
            ArrayPool<Vertex>.Return(Vertices);
            ArrayPool<ushort>.Return(Indices16);
            ArrayPool<int>.Return(Indices32);
            // Nulling the fields drops this instance's references to the returned arrays.
            Vertices = null; Indices16 = null; Indices32 = null;
        }

        public static PackedMesh Pack(System.Collections.Generic.List<Vector3> v,
            System.Collections.Generic.List<Vector3> n,
            System.Collections.Generic.List<Vector2> uv,
            System.Collections.Generic.List<Color> c,
            System.Collections.Generic.List<int> t,
            System.Collections.Generic.List<Vector4> tangents)
        {
            // An empty triangle list yields a PackedMesh with no arrays, which Upload turns into a
            // cleared Mesh.
            PackedMesh p = new PackedMesh { VertexCount = v.Count, IndexCount = t.Count };
            if (t.Count == 0) return p;
            // Vertices come back from the pool uninitialised: every field is written
            // in the loop below.
            Vertex[] verts = p.Vertices = ArrayPool<Vertex>.Rent(v.Count);
            // Optional streams are used only when they hold one entry per vertex. Otherwise
            // defaults apply: a tangent from FallbackTangent, UV (0, 0) and white. The normal list
            // n is read for every vertex without such a check.
            bool hasTan = tangents != null && tangents.Count == v.Count;
            bool hasCol = c != null && c.Count == v.Count;
            bool hasUv = uv != null && uv.Count == v.Count;
            for (int i = 0; i < p.VertexCount; i++)
            {
                Vector3 nn = n[i];
                Vector4 tan = hasTan ? tangents[i] : FallbackTangent(nn);
                Vector2 uvi = hasUv ? uv[i] : Vector2.zero;
                Color col = hasCol ? c[i] : Color.white;
                // Tangent w keeps only its sign, ±127, which SNorm8 reads back as ±1. Example:
                // tangent x 1.0 becomes 127, 0.2 becomes 25 (round of 25.4), and colour 0.2
                // becomes 51.
                verts[i] = new Vertex
                {
                    Position = v[i],
                    Normal = nn,
                    Tx = Snorm(tan.x), Ty = Snorm(tan.y), Tz = Snorm(tan.z),
                    Tw = tan.w < 0 ? (sbyte)-127 : (sbyte)127,
                    U = Half(uvi.x), V = Half(uvi.y),
                    Color = new Color32(Unorm(col.r), Unorm(col.g), Unorm(col.b), Unorm(col.a))
                };
            }
            // With fewer than 65535 vertices every index fits in a ushort; e.g. 40000 vertices
            // give indices up to 39999.
            if (v.Count < 65535)
            {
                ushort[] idx = p.Indices16 = ArrayPool<ushort>.Rent(t.Count);
                for (int i = 0; i < t.Count; i++) idx[i] = (ushort)t[i];
            }
            else
            {
                int[] idx = p.Indices32 = ArrayPool<int>.Rent(t.Count);
                t.CopyTo(idx);
            }
            return p;
        }

        /// <summary>
        /// m is created on first use and reused afterwards; the caller's field is updated through
        /// ref.
        /// </summary>
        public static void Upload(ref Mesh m, string name, PackedMesh p, Bounds bounds)
        {
            if (m == null) m = new Mesh { name = name };
            if (p == null || p.IndexCount == 0) { m.Clear(); return; }
            // Buffer sizes come from the counts, not the array lengths, so any entries past the
            // counts are not uploaded.
            m.SetVertexBufferParams(p.VertexCount, Layout);
            // Validation and bounds recalculation are skipped, so the bounds passed in are the
            // only bounds the mesh gets, set on both the submesh and the mesh.
            m.SetVertexBufferData(p.Vertices, 0, 0, p.VertexCount, 0,
                MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            if (p.Indices16 != null)
            {
                m.SetIndexBufferParams(p.IndexCount, IndexFormat.UInt16);
                m.SetIndexBufferData(p.Indices16, 0, 0, p.IndexCount, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            }
            else
            {
                m.SetIndexBufferParams(p.IndexCount, IndexFormat.UInt32);
                m.SetIndexBufferData(p.Indices32, 0, 0, p.IndexCount, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            }
            m.subMeshCount = 1;
            m.SetSubMesh(0, new SubMeshDescriptor(0, p.IndexCount, MeshTopology.Triangles)
            { bounds = bounds, firstVertex = 0, vertexCount = p.VertexCount },
                MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
            m.bounds = bounds;
        }

        private static Vector4 FallbackTangent(Vector3 n)
        {
            // Any vector perpendicular to the normal works. The cross with forward vanishes when
            // the normal lies along ±z, e.g. n = (0, 0, 1), so right is used instead.
            Vector3 t = Vector3.Cross(n, Vector3.forward);
            if (t.sqrMagnitude < 0.0001f) t = Vector3.Cross(n, Vector3.right);
            t.Normalize();
            return new Vector4(t.x, t.y, t.z, 1f);
        }
        private static sbyte Snorm(float f) { return (sbyte)Mathf.Clamp(Mathf.RoundToInt(f * 127f), -127, 127); }
        private static byte Unorm(float f) { return (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255); }

        /// <summary>
        /// Re-biases the float exponent from 127 to 15 and keeps the top 10 mantissa bits, rounding
        /// on the first dropped bit. Example: 1.0f has exponent field 127, giving exp 15 and result
        /// 15 &lt;&lt; 10 = 0x3C00; 0.5f gives 14 &lt;&lt; 10 = 0x3800.
        /// </summary>
        private static ushort Half(float f)
        {
            uint bits = new Bits { F = f }.U;
            uint sign = (bits >> 16) & 0x8000u;
            int exp = (int)((bits >> 23) & 0xFF) - 127 + 15;
            uint mant = bits & 0x7FFFFFu;
            // exp <= 0 is below the smallest normal half. The implicit leading 1 is restored and
            // the mantissa is shifted down into a subnormal; values with exp < -10 are too small
            // and become signed zero.
            if (exp <= 0)
            {
                if (exp < -10) return (ushort)sign;
                mant |= 0x800000u;
                int shift = 14 - exp;
                uint h = mant >> shift;
                if (((mant >> (shift - 1)) & 1u) != 0) h += 1;
                return (ushort)(sign | h);
            }
            // Exponents of 31 and above overflow the half range and become signed infinity.
            if (exp >= 31) return (ushort)(sign | 0x7C00u);
            uint r = sign | ((uint)exp << 10) | (mant >> 13);
            // A carry from this round-up can spill into the exponent field, which yields the next
            // power of two.
            if ((mant & 0x1000u) != 0) r += 1;
            return (ushort)r;
        }
    }
}
