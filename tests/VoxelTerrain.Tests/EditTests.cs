/*
 * Checks that every VoxelEdit kind keeps all six fields through a ToLine and TryParse round trip,
 * that TryParse refuses empty, comment, short, non-numeric and unknown-kind lines, and that
 * DensityGrid reads values from its formula and allocates a brick only when a sample is set away
 * from the formula.
 */
using UnityEngine;
using VoxelTerrain;
using Xunit;

public class VoxelEditTests
{
    [Fact]
    public void EachKindReadsBackFromItsLine()
    {
        VoxelEdit[] kinds =
        {
            VoxelEdit.Sphere(new Vector3(1.1f, -2.25f, 300.7f), 1.3f),
            VoxelEdit.Level(new Vector3(0.1f, 2f, -3f), 4.5f, true),
            VoxelEdit.Smooth(new Vector3(5f, 6f, 7f), 2f, 0.3f),
            VoxelEdit.SmoothTo(new Vector3(-5f, 6.5f, 7f), 3f, 0.7f),
            VoxelEdit.Plane(new Vector3(1f, 2f, 3f), 1.5f, new Vector3(0f, -1f, 0f)),
            VoxelEdit.Raise(new Vector3(9f, 8f, 7f), 2.5f, -0.4f, 0.9f, false),
        };
        foreach (VoxelEdit e in kinds)
        {
            Assert.True(VoxelEdit.TryParse(e.ToLine(), out VoxelEdit back));
            Assert.Equal((e.Kind, e.P, e.R, e.A, e.B, e.C), (back.Kind, back.P, back.R, back.A, back.B, back.C));
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("# note")]
    [InlineData("1 2 3")]
    [InlineData("a b c d")]
    [InlineData("L 1 2 3 4")]
    [InlineData("X 1 2 3 4 5")]
    [InlineData("1 2 x 4")]
    public void BadLineIsRefused(string line)
    {
        Assert.False(VoxelEdit.TryParse(line, out _));
    }
}

public class DensityGridTests
{
    // 40^3 samples (3 bricks a side), flat ground at 10 m, 1 m cells, 4 steps per metre.
    static DensityGrid Flat(float q = 4f)
    {
        var h = new float[40 * 40];
        for (int i = 0; i < h.Length; i++) h[i] = 10f;
        return new DensityGrid(40, 40, 40, h, 0f, 1f, q);
    }

    [Fact]
    public void FormulaIsPositiveBelowTheSurfaceAndClamped()
    {
        DensityGrid g = Flat();
        // Ground is at 10 m with 4 steps per metre. y=7 is 3 m below it, so 3*4 = 12; y=12 is 2 m
        // above it, so -8. At 40 steps per metre, y=0 would give 400, which is held at 127.
        Assert.Equal(12, g.Get(3, 7, 3));
        Assert.Equal(-8, g.Get(3, 12, 3));
        Assert.Equal(127, Flat(40f).Get(0, 0, 0));
        Assert.Equal(27, g.BrickCount);
        Assert.Equal(0, g.AllocatedBricks);
    }

    [Fact]
    public void SetAllocatesOnlyTheBrickItChanges()
    {
        DensityGrid g = Flat();
        // Writing the value the formula already gives allocates nothing, so a brick is stored only
        // once one of its samples differs from the formula.
        g.Set(5, 5, 5, g.Formula(5, 5, 5));
        Assert.Equal(0, g.AllocatedBricks);

        g.Set(5, 5, 5, -100);
        g.Set(20, 30, 35, 50);
        g[1 + 40 * (2 + 40 * 3)] = 7;   // flat index, same brick as (5,5,5)
        Assert.Equal(2, g.AllocatedBricks);
        Assert.Equal(-100, g.Get(5, 5, 5));
        Assert.Equal(50, g.Get(20, 30, 35));
        Assert.Equal(7, g.Get(1, 2, 3));
        Assert.Equal(g.Formula(6, 5, 5), g.Get(6, 5, 5));
        // Column (5,5) holds the edited sample at (5,5,5). Columns (20,5) and (39,39) hold no
        // edited sample, so they still read as formula.
        Assert.False(g.ColumnIsFormula(5, 5));
        Assert.True(g.ColumnIsFormula(20, 5));
        Assert.True(g.ColumnIsFormula(39, 39));
    }
}
