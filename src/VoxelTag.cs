using UnityEngine;

namespace VoxelTerrain
{
    // Tags an object with the voxel zone it belongs to.
    internal sealed class VoxelTag : MonoBehaviour
    {
        /// <summary>
        /// Null when the object is not part of any zone.
        /// </summary>
        public VoxelZone Zone;
    }
}
