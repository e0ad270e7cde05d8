namespace VoxelTerrain
{
    // The byte budget the array pools share.
    internal static class PoolBudget
    {
        /// <summary>
        /// 48 MiB, that is 50,331,648 bytes.
        /// </summary>
        public const long MaxBytes = 48L << 20;

        // Bytes the array pools keep now.
        public static long Kept;
    }
}
