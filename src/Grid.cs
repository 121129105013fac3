using System;
using UnityEngine;

namespace TooManyLagsDedicatedAddon;

/// <summary>
/// A square region of the world on one of several grids (4m, 6.4m, 8m or 16m cells).
/// </summary>
internal struct Cell : IEquatable<Cell>
{
    internal int X;
    internal int Z;

    internal Cell(int x, int z)
    {
        X = x;
        Z = z;
    }

    /// <summary>Cell of the default 8m grid containing the point.</summary>
    internal static bool At(float x, float z, out Cell cell)
        => At(x, z, 8f, out cell);

    /// <summary>Cell of the given grid containing the point.</summary>
    internal static bool At(float x, float z, float size, out Cell cell)
    {
        cell = default;
        int sub = Subdivisions(size);
        if (sub == 0)
            return false;
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z))
            return false;

        // Moving the origin by 32 before scaling puts cell edges at -32 plus multiples of the cell
        // size. At 8m, x = 10 gives (42 × 8/64) = 5.25, which floors to cell 5. Edge(5, 8) gives
        // back 8.
        double scale = sub / 64d;
        double cx = Math.Floor((x + 32d) * scale);
        double cz = Math.Floor((z + 32d) * scale);

        // Outside the grid there is no cell - the caller decides what that means.
        int bound = 256 * sub;
        if (cx < -bound || cx >= bound || cz < -bound || cz >= bound)
            return false;

        cell = new Cell((int)cx, (int)cz);
        return true;
    }

    /// <summary>Cells per 64 world units for a given size - 16 at 4m, 10 at 6.4m, 8 at 8m, 4 at 16m; 0 otherwise.</summary>
    internal static int Subdivisions(float size)
    {
        if (size == 4f)    return 16;
        if (size == 6.4f)  return 10;
        if (size == 8f)    return 8;
        if (size == 16f)   return 4;
        return 0;
    }

    /// <summary>Grid coordinate back to the world coordinate of that cell's edge.</summary>
    internal static double Edge(int coordinate, int subdivisions)
        => coordinate * 64d / subdivisions - 32d;

    /// <summary>The 64m zone containing a cell of the grid of the given size.</summary>
    internal static Cell Zone(Cell fine, float size)
    {
        // Ten cells make one zone here. That is not a power of two, so the code divides instead of
        // shifting.
        if (size == 6.4f)
            return new Cell(Floor10(fine.X), Floor10(fine.Z));
        // The arithmetic right shift floors negative coordinates: cell -1 at 8m falls in zone -1.
        // Any size other than 4 or 16 is treated as 8m.
        int shift = size == 4f ? 4
                  : size == 16f ? 2
                  : 3;
        return new Cell(fine.X >> shift, fine.Z >> shift);
    }

    private static int Floor10(int value)
        => value < 0 ? (value + 1) / 10 - 1 : value / 10;

    public bool Equals(Cell other) => X == other.X && Z == other.Z;
    public override bool Equals(object other) => other is Cell cell && Equals(cell);
    public override int GetHashCode() => X * 397 ^ Z;
}

/// <summary>
/// One peer's place on the grid, with what the grid code needs to know about it.
/// </summary>
internal struct GridPeer
{
    internal GridPeer(long uid, Cell cell, float yaw = 0f, int coverage = -1,
        bool fastForward = false, bool large = false)
    {
        Uid = uid;
        Cell = cell;
        Yaw = yaw;
        // A value of -1 means no coverage is set, which is different from 0.
        Coverage = coverage;
        FastForward = fastForward;
        Large = large;
    }

    /// <summary>
    /// A virtual peer for one cell of a bigger footprint; no yaw is claimed.
    /// </summary>
    internal static GridPeer Covered(long uid, Cell cell, int coverage)
        => new(uid, cell, float.NaN, coverage);

    /// <summary>The peer's uid.</summary>
    internal long Uid;
    /// <summary>The cell the peer is in.</summary>
    internal Cell Cell;
    /// <summary>Which way the peer is facing. NaN where none is claimed.</summary>
    internal float Yaw;
    /// <summary>
    /// The footprint slot the grid uses instead of the one the yaw gives; -1 when not set.
    /// </summary>
    internal int Coverage;
    /// <summary>Marks a fast-forward peer.</summary>
    internal bool FastForward;
    /// <summary>Marks a large peer.</summary>
    internal bool Large;
}
