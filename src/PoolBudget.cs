namespace VoxelTerrain
{
    // Placed-object budget.
    internal static class PoolBudget
    {
        /// <summary>
        /// 48 MiB, that is 50,331,648 bytes.
        /// </summary>
        public const long MaxBytes = 48L << 20;

        // Copies made this session.
        public static long Kept;
    }
}
