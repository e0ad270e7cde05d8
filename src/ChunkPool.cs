using System.Collections.Generic;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>
    /// Free list of chunk GameObjects, to recycle instead of destroying the previous
    /// ones. Each chunk is a Unity object (GameObject + MeshFilters + MeshRenderers +
    /// MeshCollider).
    /// </summary>
    internal static class ChunkPool
    {
        internal sealed class Objects
        {
            public GameObject Go;
            public MeshFilter TopFilter, WallFilter, DirtFilter;
            public MeshRenderer TopRenderer, WallRenderer, DirtRenderer;
            public MeshCollider Collider;
            public VoxelTag Tag;
        }

        /// <summary>
        /// Beyond this many pooled chunks, returned objects are destroyed instead of kept.
        /// </summary>
        const int Max = 4000;   // per-chunk objects retained, the rest are destroyed
        static readonly Stack<Objects> _free = new Stack<Objects>();
        static GameObject _holder;

        public static Objects Take()
        {
            while (_free.Count > 0)
            {
                var o = _free.Pop();
                // Unity's overloaded null check catches components destroyed while the chunk sat
                // in the pool. Such entries are discarded.
                if (o.Go != null && o.TopRenderer != null && o.WallRenderer != null && o.DirtRenderer != null && o.Collider != null && o.Tag != null)
                    return o;
                // otherwise it was destroyed and the stack holds a stale reference
            }
            return null;
        }

        public static void Give(Objects o)
        {
            if (o == null || o.Go == null) return;   // if it was destroyed, the handle is empty
            if (_free.Count >= Max) { Object.Destroy(o.Go); return; }
            // The inactive parent keeps pooled chunks hidden without disabling each child
            // separately.
            if (_holder == null) { _holder = new GameObject("VoxelTerrain chunk pool"); _holder.SetActive(false); }
            o.Go.SetActive(false);
            o.Go.transform.SetParent(_holder.transform, false);
            // Clearing the meshes means pooled chunks do not keep old mesh data referenced, and a
            // reused chunk never shows stale geometry.
            if (o.TopFilter != null) o.TopFilter.sharedMesh = null;
            if (o.WallFilter != null) o.WallFilter.sharedMesh = null;
            if (o.DirtFilter != null) o.DirtFilter.sharedMesh = null;
            if (o.Collider != null) o.Collider.sharedMesh = null;
            if (o.Tag != null) o.Tag.Zone = null;
            _free.Push(o);
        }
    }
}
