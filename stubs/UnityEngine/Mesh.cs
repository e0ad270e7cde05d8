// Stand-in for the Unity engine: Mesh as a data holder. The raw vertex and index buffers are
// decoded by their layout, so vertices, triangles and mesh-collider rays work. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
    }

    public sealed class Mesh : Object
    {
        private int _vertexCount;
        private Vector3[] _positions, _normals;
        private Vector4[] _tangents;
        private Color[] _colors;
        private Vector2[] _uv;
        private VertexAttributeDescriptor[] _layout = new VertexAttributeDescriptor[0];
        private int[] _indices = new int[0];
        private readonly List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor> { default };
        private MeshTree _tree;
        private int _version, _treeVersion = -1;
        // Set once a mesh collider uses this mesh; only then do its changes concern physics.
        internal bool UsedByCollider;

        public int vertexCount => _vertexCount;
        /// <summary>
        /// Always true in this stub; in Unity a mesh whose data is not kept readable on the CPU
        /// reports false here.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add(default);
                _subMeshes.RemoveRange(value, _subMeshes.Count - value);
                Changed();
            }
        }

        public Vector3[] vertices
        {
            get => Copy(_positions);
            set
            {
                _positions = (Vector3[])value.Clone();
                _vertexCount = value.Length;
                Changed();
            }
        }

        public Vector3[] normals { get => Copy(_normals); set => _normals = (Vector3[])value?.Clone(); }
        public Vector4[] tangents { get => Copy(_tangents); set => _tangents = (Vector4[])value?.Clone(); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = (Vector2[])value?.Clone(); }
        public Color[] colors { get => Copy(_colors); set => _colors = (Color[])value?.Clone(); }
        public Color32[] colors32 => Array.ConvertAll(Copy(_colors), c => (Color32)c);

        // Every triangle sub-mesh's indices in order, base vertex added.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMeshDescriptor d in _subMeshes)
                {
                    for (int i = d.indexStart; i < d.indexStart + d.indexCount && i < _indices.Length; i++) all.Add(_indices[i] + d.baseVertex);
                }
                return all.ToArray();
            }
            set => SetIndices(value, MeshTopology.Triangles, 0);
        }

        private void Changed()
        {
            _version++;
            if (UsedByCollider) Collider.SceneChanged();
        }

        private T[] Copy<T>(T[] a)
        {
            var r = new T[a == null ? 0 : Math.Min(a.Length, _vertexCount)];
            if (a != null) Array.Copy(a, r, r.Length);
            return r;
        }

        public void Clear()
        {
            _vertexCount = 0;
            _positions = _normals = null;
            _tangents = null;
            _colors = null;
            _uv = null;
            _indices = new int[0];
            _subMeshes.Clear();
            _subMeshes.Add(default);
            bounds = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(_vertexCount > 0 ? _positions[0] : Vector3.zero, Vector3.zero);
            for (int i = 1; i < _vertexCount; i++) b.Encapsulate(_positions[i]);
            bounds = b;
        }

        // One sub-mesh's indices; the index buffer is rebuilt from all sub-meshes.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            var all = new List<int>();
            var subs = new List<SubMeshDescriptor>();
            for (int s = 0; s < Math.Max(submesh + 1, _subMeshes.Count); s++)
            {
                SubMeshDescriptor old = s < _subMeshes.Count ? _subMeshes[s] : default;
                // Every sub-mesh rebuilt here takes the passed topology and a base vertex of zero,
                // whereas Unity changes only the named sub-mesh and keeps the other sub-meshes'
                // topology and base vertex.
                var d = new SubMeshDescriptor(all.Count, s == submesh ? indices.Length : old.indexCount, topology);
                if (s == submesh) all.AddRange(indices);
                else all.AddRange(new ArraySegment<int>(_indices, old.indexStart, old.indexCount));
                subs.Add(d);
            }
            _indices = all.ToArray();
            _subMeshes.Clear();
            _subMeshes.AddRange(subs);
            Changed();
            RecalculateBounds();
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _vertexCount = vertexCount;
            _layout = (VertexAttributeDescriptor[])attributes.Clone();
            Array.Sort(_layout, (a, b) => a.attribute.CompareTo(b.attribute));   // the engine's order in a stream
            bool Has(VertexAttribute a) { return Array.Exists(_layout, d => d.attribute == a); }
            _positions = Has(VertexAttribute.Position) ? new Vector3[vertexCount] : null;
            _normals = Has(VertexAttribute.Normal) ? new Vector3[vertexCount] : null;
            _tangents = Has(VertexAttribute.Tangent) ? new Vector4[vertexCount] : null;
            _colors = Has(VertexAttribute.Color) ? new Color[vertexCount] : null;
            _uv = Has(VertexAttribute.TexCoord0) ? new Vector2[vertexCount] : null;
            Changed();
        }

        // count elements of data land at element meshBufferStart of the stream; each vertex's
        // attributes are read from the raw bytes.
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            VertexAttributeDescriptor[] attrs = Array.FindAll(_layout, a => a.stream == stream);
            int stride = 0;
            foreach (VertexAttributeDescriptor a in attrs) stride += Size(a.format) * a.dimension;
            if (stride == 0) return;
            int first = meshBufferStart * Marshal.SizeOf<T>() / stride;
            int n = Math.Min(bytes.Length / stride, _vertexCount - first);
            Span<float> f = stackalloc float[4];
            for (int v = 0; v < n; v++)
            {
                int at = first + v, offset = v * stride;
                foreach (VertexAttributeDescriptor a in attrs)
                {
                    int size = Size(a.format);
                    f.Clear();
                    for (int i = 0; i < a.dimension && i < 4; i++)
                    {
                        ReadOnlySpan<byte> b = bytes.Slice(offset + i * size);
                        // Only Float32, Float16 and UNorm8 are decoded; any other format is sized
                        // as one byte by Size and read as SNorm8, whereas Unity also reads 16- and
                        // 32-bit integer and normalised formats at their own sizes.
                        f[i] = a.format == VertexAttributeFormat.Float32 ? MemoryMarshal.Read<float>(b)
                            : a.format == VertexAttributeFormat.Float16 ? (float)MemoryMarshal.Read<Half>(b)
                            : a.format == VertexAttributeFormat.UNorm8 ? b[0] / 255f
                            : Math.Max((sbyte)b[0] / 127f, -1f);
                    }
                    offset += size * a.dimension;
                    // Only position, normal, tangent, colour and the first UV set are kept; Unity
                    // keeps every attribute in the layout, such as further UV sets and blend
                    // weights.
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: _positions[at] = new Vector3(f[0], f[1], f[2]); break;
                        case VertexAttribute.Normal: _normals[at] = new Vector3(f[0], f[1], f[2]); break;
                        case VertexAttribute.Tangent: _tangents[at] = new Vector4(f[0], f[1], f[2], f[3]); break;
                        case VertexAttribute.Color: _colors[at] = new Color(f[0], f[1], f[2], f[3]); break;
                        case VertexAttribute.TexCoord0: _uv[at] = new Vector2(f[0], f[1]); break;
                    }
                }
            }
            Changed();
        }

        private static int Size(VertexAttributeFormat f)
        {
            return f == VertexAttributeFormat.Float32 ? 4 : f == VertexAttributeFormat.Float16 ? 2 : 1;
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            _indices = new int[indexCount];
            Changed();
        }

        // The raw indices are read by the buffer's format, 16 or 32 bits.
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            int first = meshBufferStart * Marshal.SizeOf<T>() / size;
            int n = Math.Min(bytes.Length / size, _indices.Length - first);
            for (int i = 0; i < n; i++)
            {
                _indices[first + i] = size == 2 ? MemoryMarshal.Read<ushort>(bytes.Slice(i * 2)) : MemoryMarshal.Read<int>(bytes.Slice(i * 4));
            }
            Changed();
        }

        /// <summary>
        /// An index at or past subMeshCount grows the sub-mesh list here, whereas Unity throws for
        /// a sub-mesh index out of range.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            while (_subMeshes.Count <= index) _subMeshes.Add(default);
            _subMeshes[index] = desc;
            Changed();
        }

        // The ray-cast tree over the current triangles, null when there are none.
        internal MeshTree Tree
        {
            get
            {
                if (_treeVersion != _version)
                {
                    int[] tris = triangles;
                    _tree = _positions != null && tris.Length >= 3 ? new MeshTree(Copy(_positions), tris) : null;
                    _treeVersion = _version;
                }
                return _tree;
            }
        }
    }

    // A mesh's triangles in a box tree, in the mesh's own space.
    internal sealed class MeshTree
    {
        private readonly Vector3[] _v;
        private readonly int[] _idx;
        public readonly BoxTree Boxes;
        public readonly Bounds Box;

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public MeshTree(Vector3[] vertices, int[] indices)
        {
            _v = vertices;
            _idx = indices;
            int n = indices.Length / 3;
            var lo = new Vector3[n];
            var hi = new Vector3[n];
            for (int t = 0; t < n; t++)
            {
                Vector3 a = V(t, 0), b = V(t, 1), c = V(t, 2);
                lo[t] = Vector3.Min(a, Vector3.Min(b, c));
                hi[t] = Vector3.Max(a, Vector3.Max(b, c));
            }
            Boxes = new BoxTree(lo, hi);
            Box = Boxes.Root;
        }

        public Vector3 V(int tri, int corner)
        {
            int i = _idx[tri * 3 + corner];
            return (uint)i < (uint)_v.Length ? _v[i] : Vector3.zero;
        }

        private struct TriangleVisitor : BoxTree.IVisitor
        {
            public MeshTree Mesh;
            public Vector3 O, D, Normal;
            public bool Backfaces;
            public int Triangle;

            [MethodImpl(MethodImplOptions.AggressiveOptimization)]
            public void Visit(int t, ref float maxT)
            {
                Vector3 a = Mesh.V(t, 0), b = Mesh.V(t, 1), c = Mesh.V(t, 2);
                if (!Geometry.RayTriangle(O, D, a, b, c, Backfaces, maxT, out float hit)) return;
                maxT = hit;
                Triangle = t;
                Normal = Vector3.Cross(b - a, c - a).normalized;
            }
        }

        // The nearest hit within maxT, with the triangle's face normal.
        public bool Raycast(Vector3 o, Vector3 d, float maxT, bool backfaces, out float hitT, out Vector3 normal, out int triangle)
        {
            var v = new TriangleVisitor { Mesh = this, O = o, D = d, Backfaces = backfaces, Triangle = -1 };
            hitT = Boxes.Raycast(o, d, maxT, ref v);
            normal = v.Normal;
            triangle = v.Triangle;
            return triangle >= 0;
        }
    }
}
