// Stand-in for the Unity engine: colliders, layers, ray casts and overlaps, tested for real
// against the enabled mesh and box colliders on active objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct LayerMask
    {
        // The engine's built-in names plus the game's layers the code names.
        private static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "terrain", "static_solid", "piece", "piece_nonsolid", "character", "character_trigger", "item", "vehicle",
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { value = intVal }; }

        // Unknown names are left out.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            }
            return mask;
        }

        public static int NameToLayer(string layerName) { return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(_names, layerName); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < _names.Length ? _names[layer] : ""; }
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
        // Zero for a ray that hit nothing.
        public int colliderInstanceID => ReferenceEquals(collider, null) ? 0 : collider.GetInstanceID();
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask, bool hitMultipleFaces, QueryTriggerInteraction hitTriggers, bool hitBackfaces)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    public struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public QueryParameters queryParameters { get; set; }

        // Runs every cast now, so the handle is already complete. Command i's hits fill
        // results[i * maxHits ...], nearest first; unused slots stay empty.
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            maxHits = Math.Max(1, maxHits);
            var all = new List<RaycastHit>();
            for (int i = 0; i < commands.Length && (i + 1) * maxHits <= results.Length; i++)
            {
                RaycastCommand c = commands[i];
                QueryParameters q = c.queryParameters;
                all.Clear();
                // hitMultipleFaces is never read, so each collider yields at most one hit, its
                // nearest, whereas Unity with that flag can return several faces of one mesh
                // collider.
                Physics.Cast(c.from, c.direction, c.distance, q.layerMask, q.hitTriggers, q.hitBackfaces, maxHits > 1 ? all : null, out RaycastHit h);
                if (maxHits == 1) all.Add(h);
                all.Sort((a, b) => a.distance.CompareTo(b.distance));
                for (int k = 0; k < maxHits; k++) results[i * maxHits + k] = k < all.Count ? all[k] : default;
            }
            return default;
        }
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = -5;   // all but "Ignore Raycast"

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false, null, out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, false, null, out hitInfo);
        }

        // One hit per collider met (its nearest), nearest first.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = new List<RaycastHit>();
            Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, false, all, out _);
            // Sorted nearest first here; Unity's RaycastAll returns its hits in no set order.
            all.Sort((a, b) => a.distance.CompareTo(b.distance));
            return all.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] all = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            // When results is too short, the nearest hits are kept; Unity makes no promise about
            // which hits fill the buffer or in what order.
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        // The colliders whose surface (a mesh's triangles, a box's volume) comes within radius.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var r = new Vector3(radius, radius, radius);
            var near = new List<int>();
            int n = 0;
            lock (Collider.All)
            {
                EnsureScene();
                _scene.Overlap(position - r, position + r, near);
                foreach (int i in near)
                {
                    Collider c = _placed[i];
                    if (n < results.Length && Usable(c, layerMask, queryTriggerInteraction) && c.Touches(position, radius)) results[n++] = c;
                }
            }
            return n;
        }

        private static bool Usable(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal is the engine's default: triggers are hit.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            return !c.Destroyed && c.enabled && (!c.isTrigger || hitTriggers) && ((1 << c.gameObject.layer) & layerMask) != 0;
        }

        // The placed colliders and a box tree over them; rebuilt when the scene version moves.
        private static Collider[] _placed;
        private static BoxTree _scene;
        private static int _sceneVersion = -1;

        private static void EnsureScene()
        {
            if (_sceneVersion == Collider.SceneVersion) return;
            _sceneVersion = Collider.SceneVersion;
            var placed = new List<Collider>();
            var lo = new List<Vector3>();
            var hi = new List<Vector3>();
            foreach (Collider c in Collider.All)
            {
                if (c.Destroyed || !c.Refresh().Active || !c.World.HasShape) continue;
                placed.Add(c);
                lo.Add(c.World.Box.min);
                hi.Add(c.World.Box.max);
            }
            _placed = placed.ToArray();
            _scene = new BoxTree(lo.ToArray(), hi.ToArray());
        }

        private struct ColliderVisitor : BoxTree.IVisitor
        {
            public Vector3 O, D;
            public int Mask;
            public QueryTriggerInteraction Triggers;
            public bool Backfaces, Found;
            public List<RaycastHit> All;
            public RaycastHit Best;

            [MethodImpl(MethodImplOptions.AggressiveOptimization)]
            public void Visit(int item, ref float maxT)
            {
                Collider c = _placed[item];
                if (!Usable(c, Mask, Triggers)) return;
                Collider.Placement w = c.Refresh();
                if (!c.CastLocal(w.Inverse.Point(O), w.Inverse.Vector(D), maxT, Backfaces, out float t, out Vector3 n)) return;
                var h = new RaycastHit(c, O + D * t, w.Matrix.Normal(w.Inverse, n), t);
                All?.Add(h);
                if (!Found || t < Best.distance) Best = h;
                Found = true;
                // With All every collider's hit is wanted, so the ray keeps its length.
                if (All == null) maxT = t;
            }
        }

        // The nearest hit; with all, every collider's nearest hit is added to it too.
        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, bool backfaces, List<RaycastHit> all, out RaycastHit hit)
        {
            var v = new ColliderVisitor { O = origin, D = direction.normalized, Mask = layerMask, Triggers = triggers, Backfaces = backfaces, All = all };
            if (v.D.sqrMagnitude > 0.5f && maxDistance >= 0f)
            {
                lock (Collider.All)
                {
                    EnsureScene();
                    _scene.Raycast(origin, v.D, maxDistance, ref v);
                }
            }
            hit = v.Best;
            return v.Found;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        // Moves when a collider is added or destroyed, moves, changes activity or shape.
        internal static int SceneVersion;
        internal static void SceneChanged() { System.Threading.Interlocked.Increment(ref SceneVersion); }

        internal static void Register(Collider c) { lock (All) All.Add(c); SceneChanged(); }
        internal static void Compact() { lock (All) All.RemoveAll(c => c.Destroyed); }

        internal struct Placement
        {
            public Affine Matrix, Inverse;
            public Bounds Box;
            public bool Active, HasShape;
        }

        internal Placement World;
        private int _version = -1;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => Refresh().HasShape ? World.Box : new Bounds(transform.position, Vector3.zero);

        internal Placement Refresh()
        {
            if (_version != SceneVersion)
            {
                _version = SceneVersion;
                World.Matrix = transform.LocalToWorld;
                World.Inverse = World.Matrix.Inverse();
                World.Active = gameObject.activeInHierarchy;
                World.HasShape = LocalBounds(out Bounds local);
                World.Box = World.Matrix.Box(local);
            }
            return World;
        }

        /// <summary>
        /// A Collider of any type other than MeshCollider or BoxCollider keeps these defaults, so
        /// it has no shape, stays out of the scene tree and is never hit or overlapped, unlike
        /// Unity, where sphere, capsule and other colliders have real shapes.
        /// </summary>
        internal virtual bool LocalBounds(out Bounds b) { b = default; return false; }
        internal virtual bool CastLocal(Vector3 o, Vector3 d, float maxT, bool backfaces, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            return false;
        }
        internal virtual bool Touches(Vector3 centre, float radius) { return false; }
    }

    public class MeshCollider : Collider
    {
        private Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                if (value != null) value.UsedByCollider = true;
                SceneChanged();
            }
        }

        private MeshTree Tree => _mesh != null ? _mesh.Tree : null;

        internal override bool LocalBounds(out Bounds b)
        {
            b = Tree?.Box ?? default;
            return Tree != null;
        }

        internal override bool CastLocal(Vector3 o, Vector3 d, float maxT, bool backfaces, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = default;
            return Tree != null && Tree.Raycast(o, d, maxT, backfaces, out t, out normal, out _);
        }

        // Triangles near the sphere are found in the mesh's space, then measured in the world.
        internal override bool Touches(Vector3 centre, float radius)
        {
            MeshTree tree = Tree;
            if (tree == null) return false;
            Placement w = Refresh();
            Bounds local = w.Inverse.Box(new Bounds(centre, new Vector3(radius, radius, radius) * 2f));
            var near = new List<int>();
            tree.Boxes.Overlap(local.min, local.max, near);
            foreach (int t in near)
            {
                Vector3 a = w.Matrix.Point(tree.V(t, 0)), b = w.Matrix.Point(tree.V(t, 1)), c = w.Matrix.Point(tree.V(t, 2));
                if ((Geometry.ClosestOnTriangle(centre, a, b, c) - centre).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center, _size = Vector3.one;

        public Vector3 center { get => _center; set { _center = value; SceneChanged(); } }
        public Vector3 size { get => _size; set { _size = value; SceneChanged(); } }

        internal override bool LocalBounds(out Bounds b)
        {
            b = new Bounds(_center, _size);
            return true;
        }

        // A ray that starts inside the box does not hit it, as in the engine.
        internal override bool CastLocal(Vector3 o, Vector3 d, float maxT, bool backfaces, out float t, out Vector3 normal)
        {
            normal = default;
            var b = new Bounds(_center, _size);
            if (b.Contains(o) || !Geometry.RayBox(o, d, b.min, b.max, maxT, out t)) { t = 0f; return false; }
            // The face entered is the one whose plane the entry point lies on.
            Vector3 p = o + d * t - _center, e = b.extents;
            float ax = MathF.Abs(MathF.Abs(p.x) - e.x), ay = MathF.Abs(MathF.Abs(p.y) - e.y), az = MathF.Abs(MathF.Abs(p.z) - e.z);
            normal = ax <= ay && ax <= az ? new Vector3(MathF.Sign(p.x), 0f, 0f)
                : ay <= az ? new Vector3(0f, MathF.Sign(p.y), 0f) : new Vector3(0f, 0f, MathF.Sign(p.z));
            return true;
        }

        internal override bool Touches(Vector3 centre, float radius)
        {
            Placement w = Refresh();
            Vector3 nearest = w.Matrix.Point(new Bounds(_center, _size).ClosestPoint(w.Inverse.Point(centre)));
            return (nearest - centre).sqrMagnitude <= radius * radius;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Only stored; nothing here simulates bodies, so neither velocity nor gravity ever moves
        /// the transform, unlike Unity.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
    }

    // A bounding-volume tree over boxes (a mesh's triangles, or the placed colliders). Rays walk
    // it nearest box first; the visitor tests the items and may shorten the ray.
    internal sealed class BoxTree
    {
        internal interface IVisitor
        {
            void Visit(int item, ref float maxT);
        }

        private struct Node
        {
            public Vector3 Min, Max;
            public int Start, Count;   // a leaf's items, or (Count 0) the first of two children
        }

        private readonly int[] _items;
        private readonly Vector3[] _lo, _hi, _centre;
        private readonly List<Node> _nodes = new List<Node> { default };
        private readonly Node[] _flat;

        public BoxTree(Vector3[] lo, Vector3[] hi)
        {
            _lo = lo;
            _hi = hi;
            _items = new int[lo.Length];
            _centre = new Vector3[lo.Length];
            for (int i = 0; i < lo.Length; i++)
            {
                _items[i] = i;
                _centre[i] = (lo[i] + hi[i]) * 0.5f;
            }
            Build(0, 0, lo.Length, 0);
            _flat = _nodes.ToArray();
        }

        public Bounds Root
        {
            get
            {
                var b = new Bounds();
                b.SetMinMax(_flat[0].Min, _flat[0].Max);
                return b;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private void Build(int node, int start, int count, int depth)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo, clo = lo, chi = hi;
            for (int i = start; i < start + count; i++)
            {
                int t = _items[i];
                lo = Vector3.Min(lo, _lo[t]);
                hi = Vector3.Max(hi, _hi[t]);
                clo = Vector3.Min(clo, _centre[t]);
                chi = Vector3.Max(chi, _centre[t]);
            }
            _nodes[node] = new Node { Min = lo, Max = hi, Start = start, Count = count };
            if (count <= 4) return;
            // Split the centres' longest side in the middle; a lopsided split (or a deep branch)
            // falls back to halves, which bounds the depth.
            Vector3 ext = chi - clo;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            float mid = (Axis(clo, axis) + Axis(chi, axis)) * 0.5f;
            int a = start, b = start + count - 1;
            while (a <= b)
            {
                if (Axis(_centre[_items[a]], axis) < mid) a++;
                else
                {
                    int s = _items[a];
                    _items[a] = _items[b];
                    _items[b--] = s;
                }
            }
            int left = a - start;
            if (left == 0 || left == count || depth > 40)
            {
                Array.Sort(_items, start, count, Comparer<int>.Create((p, q) => Axis(_centre[p], axis).CompareTo(Axis(_centre[q], axis))));
                left = count / 2;
            }
            int child = _nodes.Count;
            _nodes.Add(default);
            _nodes.Add(default);
            _nodes[node] = new Node { Min = lo, Max = hi, Start = child, Count = 0 };
            Build(child, start, left, depth + 1);
            Build(child + 1, start + left, count - left, depth + 1);
        }

        private static float Axis(Vector3 v, int axis) { return axis == 0 ? v.x : axis == 1 ? v.y : v.z; }

        // The items whose boxes overlap lo..hi.
        public void Overlap(Vector3 lo, Vector3 hi, List<int> into)
        {
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0 && _items.Length > 0)
            {
                Node nd = _flat[stack.Pop()];
                if (nd.Min.x > hi.x || nd.Max.x < lo.x || nd.Min.y > hi.y || nd.Max.y < lo.y || nd.Min.z > hi.z || nd.Max.z < lo.z) continue;
                if (nd.Count == 0)
                {
                    stack.Push(nd.Start);
                    stack.Push(nd.Start + 1);
                    continue;
                }
                for (int i = nd.Start; i < nd.Start + nd.Count; i++)
                {
                    int t = _items[i];
                    if (_lo[t].x <= hi.x && _hi[t].x >= lo.x && _lo[t].y <= hi.y && _hi[t].y >= lo.y && _lo[t].z <= hi.z && _hi[t].z >= lo.z) into.Add(t);
                }
            }
        }

        // Returns the ray length left after the visitor shortened it.
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public float Raycast<TVisitor>(Vector3 o, Vector3 d, float maxT, ref TVisitor visitor) where TVisitor : struct, IVisitor
        {
            // 1/0 is infinite, and the slab test still answers right with it.
            Vector3 inv = new Vector3(1f / d.x, 1f / d.y, 1f / d.z);
            Span<int> stack = stackalloc int[128];   // the depth stays far below this
            Span<float> near = stackalloc float[128];
            int sp = 0;
            if (_items.Length > 0 && Enter(_flat[0], o, inv, maxT, out near[0])) stack[sp++] = 0;
            while (sp > 0)
            {
                sp--;
                if (near[sp] > maxT) continue;
                Node nd = _flat[stack[sp]];
                if (nd.Count > 0)
                {
                    for (int i = nd.Start; i < nd.Start + nd.Count; i++) visitor.Visit(_items[i], ref maxT);
                    continue;
                }
                int l = nd.Start, r = nd.Start + 1;
                bool hl = Enter(_flat[l], o, inv, maxT, out float tl), hr = Enter(_flat[r], o, inv, maxT, out float tr);
                // The nearer child goes on top, to be searched first.
                if (hl && hr && tr > tl) (l, r, tl, tr) = (r, l, tr, tl);
                if (hl) { stack[sp] = l; near[sp++] = tl; }
                if (hr) { stack[sp] = r; near[sp++] = tr; }
            }
            return maxT;
        }

        private static bool Enter(in Node n, Vector3 o, Vector3 inv, float maxT, out float tmin)
        {
            float x0 = (n.Min.x - o.x) * inv.x, x1 = (n.Max.x - o.x) * inv.x;
            float y0 = (n.Min.y - o.y) * inv.y, y1 = (n.Max.y - o.y) * inv.y;
            float z0 = (n.Min.z - o.z) * inv.z, z1 = (n.Max.z - o.z) * inv.z;
            // NaN (0 * infinity, a ray along a face) compares false and so does not narrow the span.
            tmin = 0f;
            float tmax = maxT;
            Narrow(x0, x1, ref tmin, ref tmax);
            Narrow(y0, y1, ref tmin, ref tmax);
            Narrow(z0, z1, ref tmin, ref tmax);
            return tmin <= tmax;
        }

        private static void Narrow(float t0, float t1, ref float tmin, ref float tmax)
        {
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > tmin) tmin = t0;
            if (t1 < tmax) tmax = t1;
        }
    }
}
