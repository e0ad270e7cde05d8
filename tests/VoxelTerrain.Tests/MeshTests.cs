/*
 * Checks the chunk meshing path in three parts. SurfaceNets.Build turns a density grid into top,
 * wall, dirt and collision triangle sets. PackedMesh compresses vertex lists and uploads them to a
 * Unity Mesh. ArrayPool rents arrays and takes them back under a byte budget. Densities are
 * written as functions of position and sampled by a helper, so each case reads as a shape: a
 * plane, a hollow sphere, a pit. Geometry tests check winding with cross products, and the pool
 * test changes the static PoolBudget.Kept and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelTerrain;
using Xunit;

public class SurfaceNetsTests
{
    /// <summary>
    /// The number of cells per side of the meshed chunk. The sample grid is two wider.
    /// </summary>
    const int N = 16;

    // Samples one border sample past each side, as Build reads them: sample (x,y,z) sits at
    // (x-1, y-1, z-1) m; positive = solid.
    static SurfaceNets.Output Mesh(Func<Vector3, float> density, Func<float, float, float> surfaceAt = null, float soil = 0f, float openDig = 0f)
    {
        // Gives 18 samples per axis for N = 16, flattened with x fastest: index (z·18 + y)·18 + x.
        int size = N + 2;
        var d = new float[size * size * size];
        for (int z = 0; z < size; z++)
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    d[(z * size + y) * size + x] = density(new Vector3(x - 1, y - 1, z - 1));
        // Every column gets white colour and the plain x, z as UV. Soil and open dig depth default
        // to 0.
        return SurfaceNets.Build(d, N, Vector3.zero, 1f, (x, z) => Color.white, (x, z) => new Vector2(x, z), 1f,
            N + 1, N + 1, N + 1, surfaceAt, 0.35f, soil, openDigDepth: openDig);
    }

    /// <summary>
    /// Returns the unnormalised face normal. Its sign follows the triangle's winding, so it shows
    /// which way a triangle faces.
    /// </summary>
    static Vector3 Face(List<Vector3> v, List<int> t, int i) { return Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]); }

    [Fact]
    public void FlatGroundIsATopSurfaceAtItsHeight()
    {
        // Density 8.5 − y is positive below 8.5 m, so the grid is solid under a flat plane at 8.5
        // m and the whole surface should be top.
        SurfaceNets.Output o = Mesh(p => 8.5f - p.y);
        Assert.NotEmpty(o.TopTris);
        Assert.Empty(o.WallTris);
        Assert.Empty(o.DirtTris);
        foreach (Vector3 v in o.TopVerts) Assert.Equal(8.5f, v.y, 3);
        foreach (Vector3 n in o.TopNormals) Assert.True(n.y > 0.99f);
        for (int i = 0; i < o.TopTris.Count; i += 3) Assert.True(Face(o.TopVerts, o.TopTris, i).y > 0f);
    }

    [Fact]
    public void DugSphereIsClosedAndFacesOutOfTheRock()
    {
        var c = new Vector3(8f, 8f, 8f);
        // Distance minus 4.3 is negative inside the ball, so this is a hollow in rock. Centre 8
        // and radius 4.3 keep it between 3.7 and 12.3 m, clear of the grid's edges, so the
        // collision mesh can close.
        SurfaceNets.Output o = Mesh(p => (p - c).magnitude - 4.3f);
        // Closed and consistently wound: every directed edge has exactly one reverse.
        var edges = new Dictionary<(int, int), int>();
        for (int i = 0; i < o.ColTris.Count; i += 3)
            for (int k = 0; k < 3; k++)
            {
                // This is the directed edge from corner k to corner k+1 of each triangle. A second
                // copy in the same direction would mean overlapping or flipped faces.
                var e = (o.ColTris[i + k], o.ColTris[i + (k + 1) % 3]);
                edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
            }
        Assert.NotEmpty(edges);
        foreach (var kv in edges)
        {
            Assert.Equal(1, kv.Value);
            Assert.True(edges.ContainsKey((kv.Key.Item2, kv.Key.Item1)));
        }
        // Out of the rock = into the hollow, towards its centre.
        for (int i = 0; i < o.ColTris.Count; i += 3)
        {
            Vector3 mid = (o.ColVerts[o.ColTris[i]] + o.ColVerts[o.ColTris[i + 1]] + o.ColVerts[o.ColTris[i + 2]]) / 3f;
            // Compares each face normal with the vector from the triangle's centre to the sphere
            // centre.
            Assert.True(Vector3.Dot(Face(o.ColVerts, o.ColTris, i), c - mid) > 0f);
        }
        // Wall vertex normals must also point into the hollow.
        for (int i = 0; i < o.WallVerts.Count; i++) Assert.True(Vector3.Dot(o.WallNormals[i], c - o.WallVerts[i]) > 0f);
    }

    // Ground at 12.5 m with a 6 m square pit dug down to about 5 m.
    static float Pit(Vector3 p) { return p.x > 5f && p.x < 11f && p.z > 5f && p.z < 11f && p.y > 4.5f ? -1f : 12.5f - p.y; }

    [Fact]
    public void SectionsFollowTheGapBelowTheSurface()
    {
        // The surface height passed to Build is 12.5 m everywhere, level with the untouched
        // ground.
        Func<float, float, float> surface = (x, z) => 12.5f;
        // No soil: the untouched ground is top, the pit's floor and walls are rock wall.
        SurfaceNets.Output rock = Mesh(Pit, surface);
        // Top vertices stay near the 12.5 m ground, while the pit floor near 4.5 m must show up as
        // wall.
        foreach (Vector3 v in rock.TopVerts) Assert.True(v.y > 11f);
        Assert.Contains(rock.WallVerts, v => v.y < 6f);
        Assert.Empty(rock.DirtTris);
        // A deep soil layer: everything dug is soil, no rock wall.
        SurfaceNets.Output soil = Mesh(Pit, surface, soil: 100f);
        Assert.Empty(soil.WallTris);
        // The pit floor, below 6 m, now comes out as dirt.
        Assert.Contains(soil.DirtVerts, v => v.y < 6f);
        // Within the open dig depth all of it reads as surface.
        SurfaceNets.Output open = Mesh(Pit, surface, openDig: 1000f);
        Assert.Empty(open.WallTris);
        Assert.Empty(open.DirtTris);
        Assert.Contains(open.TopVerts, v => v.y < 6f);
    }
}

public class PackedMeshTests
{
    static PackedMesh Pack(int vertices, params int[] tris)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        // Vertex i sits at (i, 0, i mod 7), so vertex 2 is (2, 0, 2). Every UV is (0.5, −2), and
        // both values are exact in half precision.
        for (int i = 0; i < vertices; i++) { v.Add(new Vector3(i, 0f, i % 7)); n.Add(Vector3.up); uv.Add(new Vector2(0.5f, -2f)); }
        // No colours are passed, and the packed colour comes out opaque white.
        return PackedMesh.Pack(v, n, uv, null, new List<int>(tris), null);
    }

    [Fact]
    public void PackUsesHalfFloatsAndTheSmallestIndexType()
    {
        PackedMesh small = Pack(3, 0, 2, 1);
        Assert.Equal(0.5f, (float)BitConverter.UInt16BitsToHalf(small.Vertices[1].U));
        Assert.Equal(-2f, (float)BitConverter.UInt16BitsToHalf(small.Vertices[1].V));
        Assert.Equal(new Color32(255, 255, 255, 255), small.Vertices[0].Color);
        Assert.NotNull(small.Indices16);
        Assert.Null(small.Indices32);
        // 65534 vertices still fit 16-bit indices. 70000 do not, so the pack switches to 32-bit
        // and keeps index 69999 intact.
        Assert.NotNull(Pack(65534, 0, 65533, 1).Indices16);
        PackedMesh big = Pack(70000, 0, 69999, 1);
        Assert.Null(big.Indices16);
        Assert.Equal(69999, big.Indices32[1]);
    }

    [Fact]
    public void UploadPutsThePackOnTheMesh()
    {
        Mesh m = null;
        var b = new Bounds(Vector3.zero, Vector3.one * 100f);
        // m starts null, so Upload must create the mesh and write it back through ref.
        PackedMesh.Upload(ref m, "chunk", Pack(3, 0, 2, 1), b);
        Assert.Equal("chunk", m.name);
        Assert.Equal(IndexFormat.UInt16, m.indexFormat);
        Assert.Equal(new[] { 0, 2, 1 }, m.triangles);
        Assert.Equal(new Vector3(2f, 0f, 2f), m.vertices[2]);
        Assert.Equal(new Vector2(0.5f, -2f), m.uv[1]);
        Assert.Equal(b, m.bounds);

        // Uploading again into the same mesh switches its index format to follow the new pack.
        PackedMesh.Upload(ref m, "chunk", Pack(70000, 0, 69999, 1), b);
        Assert.Equal(IndexFormat.UInt32, m.indexFormat);
        Assert.Equal(69999, m.triangles[1]);

        // A pack that has vertices but no triangles leaves the mesh with no vertices.
        PackedMesh.Upload(ref m, "chunk", Pack(3), b);
        Assert.Equal(0, m.vertexCount);
    }

    [Fact]
    public void ArraysGoBackOnlyAfterTheLastReader()
    {
        PackedMesh p = Pack(3, 0, 1, 2);
        // Calling Release while a reader holds the pack keeps the arrays. Only EndRead from that
        // reader gives them back.
        p.AddReader();
        p.Release();
        Assert.NotNull(p.Vertices);
        p.EndRead();
        Assert.Null(p.Vertices);
    }
}

public class ArrayPoolTests
{
    [Fact]
    public void RentRoundsUpToAQuarterOctave()
    {
        // Sizes fall into classes of quarter steps between powers of two, with 256 as the
        // smallest. So 257 rounds to 256 · 1.25 = 320, 513 rounds to 640, and 1000 rounds to 1024.
        Assert.Equal(256, ArrayPool<long>.Rent(1).Length);
        Assert.Equal(256, ArrayPool<long>.Rent(256).Length);
        Assert.Equal(320, ArrayPool<long>.Rent(257).Length);
        Assert.Equal(640, ArrayPool<long>.Rent(513).Length);
        Assert.Equal(1024, ArrayPool<long>.Rent(1000).Length);
    }

    [Fact]
    public void ReturnedArraysAreReusedWithinTheByteBudget()
    {
        // 1500 rounds to the 1536 class. 1400 is above 1280, so it lands in the same class and the
        // second Rent gets the returned array back.
        long[] a = ArrayPool<long>.Rent(1500);
        ArrayPool<long>.Return(a);
        Assert.Same(a, ArrayPool<long>.Rent(1400));
        // An array of no class size is left to the collector.
        var odd = new long[1500];
        ArrayPool<long>.Return(odd);
        Assert.NotSame(odd, ArrayPool<long>.Rent(1500));

        // PoolBudget.Kept is static state. It is saved here and put back in finally, so other
        // tests see the real budget.
        long kept = PoolBudget.Kept;
        try
        {
            // Only 100 bytes of room are left, so a returned 5000 array cannot be kept. It sits in
            // the 5120 class, which is 40 960 bytes.
            PoolBudget.Kept = PoolBudget.MaxBytes - 100;
            long[] big = ArrayPool<long>.Rent(5000);
            long dropped = ArrayPool<long>.DroppedBytes;
            ArrayPool<long>.Return(big);
            // The whole array counts as dropped, at 8 bytes per long, and Kept does not move.
            Assert.Equal(dropped + big.Length * 8L, ArrayPool<long>.DroppedBytes);
            Assert.Equal(PoolBudget.MaxBytes - 100, PoolBudget.Kept);
            Assert.NotSame(big, ArrayPool<long>.Rent(5000));
        }
        finally { PoolBudget.Kept = kept; }
    }
}
