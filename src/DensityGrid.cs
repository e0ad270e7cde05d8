using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>
    /// Density grid of quantized SDFs (sbyte, 1 byte).
    ///
    /// Sparse: 16³ bricks allocate on demand. While a brick is empty, Get evaluates
    /// the formula h(p)*Q; writes allocate only the bricks they touch.
    /// </summary>
    internal sealed class DensityGrid
    {
        public readonly int NX, NY, NZ;
        public readonly int BX, BY, BZ;   // count of 16³ bricks

        public DensityGrid(int nx, int ny, int nz, float[] heights, float y0, float cell, float q)
        {
            NX = nx; NY = ny; NZ = nz;
            // Rounds up to whole bricks, e.g. nx = 33 gives 3 bricks.
            BX = (nx + Mask) >> Shift; BY = (ny + Mask) >> Shift; BZ = (nz + Mask) >> Shift;
            _bricks = new sbyte[BX * BY * BZ][];
            _heights = heights; _y0 = y0; _cell = cell; _q = q;
        }

        public int BrickCount { get { return _bricks.Length; } }
        public float Y0 { get { return _y0; } }
        public float Height(int x, int z) { return _heights[z * NX + x]; }
        /// <summary>True if every brick of the column is still a formula, with no
        /// allocated edit. Then Formula(x,y,z) = h(x,z)-(y0+y*cell) depends only on y
        /// for a fixed column.</summary>
        public bool ColumnIsFormula(int x, int z)
        {
            // Same brick layout as Brick(): index = (bz*BY + by)*BX + bx, so stepping by moves by
            // BX.
            int b0 = (z >> Shift) * BY * BX + (x >> Shift);
            for (int by = 0; by < BY; by++)
                if (_bricks[b0 + by * BX] != null) return false;
            return true;
        }
        public int AllocatedBricks
        {
            get { int n = 0; foreach (var b in _bricks) if (b != null) n++; return n; }
        }
        public const int B = 16, Shift = 4, Mask = 15;

        readonly sbyte[][] _bricks;   // null = pure formula terrain, non-null = edited
        readonly float[] _heights;
        readonly float _y0, _cell, _q;

        public sbyte Formula(int x, int y, int z)
        {
            // Height minus cell altitude, times q, clamped to the sbyte range. With h = 10, y0 =
            // 0, cell = 1, y = 7 and q = 4, the value is 12; positive means below the surface.
            return (sbyte)Mathf.Clamp(Mathf.RoundToInt((_heights[z * NX + x] - (_y0 + y * _cell)) * _q), -127, 127);
        }
        int Brick(int x, int y, int z) { return ((z >> Shift) * BY + (y >> Shift)) * BX + (x >> Shift); }
        static int Local(int x, int y, int z) { return ((((z & Mask) << Shift) + (y & Mask)) << Shift) + (x & Mask); }

        public sbyte Get(int x, int y, int z)
        {
            var b = _bricks[Brick(x, y, z)];
            return b != null ? b[Local(x, y, z)] : Formula(x, y, z);
        }

        /// <summary>Writes a value; the first write in a brick allocates it (its other cells are
        /// evaluated from the formula, so the grid stays whole).</summary>
        public void Set(int x, int y, int z, sbyte v)
        {
            int bi = Brick(x, y, z);
            var b = _bricks[bi];
            if (b == null)
            {
                // Writing the value the formula already gives allocates nothing, so the brick
                // stays sparse.
                if (Formula(x, y, z) == v) return;   // same as the terrain, nothing to store
                b = new sbyte[B * B * B];
                int x0 = (x >> Shift) << Shift, y0 = (y >> Shift) << Shift, z0 = (z >> Shift) << Shift;
                for (int lz = 0; lz < B; lz++)
                    for (int ly = 0; ly < B; ly++)
                        for (int lx = 0; lx < B; lx++)
                        {
                            // x and z are clamped because bricks can extend past the grid edge and
                            // the height array is only NX*NZ. y needs no clamp since it only
                            // enters the formula arithmetically.
                            int gx = Mathf.Min(x0 + lx, NX - 1), gy = y0 + ly, gz = Mathf.Min(z0 + lz, NZ - 1);
                            b[(((lz << Shift) + ly) << Shift) + lx] = Formula(gx, gy, gz);
                        }
                b[Local(x, y, z)] = v;
                _bricks[bi] = b;
                return;
            }
            b[Local(x, y, z)] = v;
        }

        /// <summary>Flat index x + NX*(y + NY*z).</summary>
        public sbyte this[int i]
        {
            get { int x = i % NX, r = i / NX; return Get(x, r % NY, r / NY); }
            set { int x = i % NX, r = i / NX; Set(x, r % NY, r / NY, value); }
        }
    }
}
