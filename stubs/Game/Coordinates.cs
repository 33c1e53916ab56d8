// Stand-in for the game's grid coordinates: chunks of 20x20 tiles, layers on z, four rotations.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace Game.Core.Coordinates
{
    public enum GridRotation { NoRotate, RotateCW, Rotate180, RotateCCW }

    public static class GridRotationExtensions
    {
        private static readonly GridRotation[] Clockwise =
            [GridRotation.NoRotate, GridRotation.RotateCW, GridRotation.Rotate180, GridRotation.RotateCCW];

        extension(GridRotation)
        {
            public static IReadOnlyList<GridRotation> RotationsInClockwiseOrder => Clockwise;
        }

        public static GridRotation Add(this GridRotation rotation, GridRotation other) =>
            (GridRotation)(((int)rotation + (int)other) % 4);
    }

    public readonly record struct TileVector(int x, int y, int z = 0)
    {
        public static TileVector operator +(TileVector a, TileVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static TileVector operator -(TileVector a, TileVector b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>Turns the vector clockwise (x right, y down) by the rotation.</summary>
        public TileVector Rotate(GridRotation rotation) => rotation switch
        {
            GridRotation.RotateCW => new(-y, x, z),
            GridRotation.Rotate180 => new(-x, -y, z),
            GridRotation.RotateCCW => new(y, -x, z),
            _ => this,
        };

        public GlobalTileCoordinate ToGlobal(ref GlobalTileTransform transform) =>
            transform.Position + Rotate(transform.Rotation);
    }

    public readonly record struct ChunkVector(int x, int y, int z)
    {
        public static readonly ChunkVector Zero = default;
        public static ChunkVector operator +(ChunkVector a, ChunkVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static ChunkVector operator -(ChunkVector a, ChunkVector b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public ChunkVector Rotate(GridRotation rotation) => rotation switch
        {
            GridRotation.RotateCW => new(-y, x, z),
            GridRotation.Rotate180 => new(-x, -y, z),
            GridRotation.RotateCCW => new(y, -x, z),
            _ => this,
        };

        public GlobalChunkCoordinate ToGlobal(ref GlobalChunkTransform transform) =>
            transform.Position + Rotate(transform.Rotation);
    }

    public readonly record struct ChunkDimensions(int x, int y, int z);

    public readonly record struct GlobalChunkCoordinate(int x, int y, int z)
    {
        public const int Size = 20;
        public static readonly GlobalChunkCoordinate Origin = default;
        public static GlobalChunkCoordinate operator +(GlobalChunkCoordinate a, ChunkVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static GlobalChunkCoordinate operator -(GlobalChunkCoordinate a, ChunkVector b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static ChunkVector operator -(GlobalChunkCoordinate a, GlobalChunkCoordinate b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public GlobalTileCoordinate ToOrigin_G() => new(x * Size, y * Size, z);
        public float3 ToCenter_W() => new(x * Size + Size / 2f, z, y * Size + Size / 2f);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public readonly record struct GlobalTileCoordinate(int x, int y, int z)
    {
        public static readonly GlobalTileCoordinate Origin = default;
        public static GlobalTileCoordinate operator +(GlobalTileCoordinate a, TileVector b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static TileVector operator -(GlobalTileCoordinate a, GlobalTileCoordinate b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public GlobalChunkCoordinate ToChunkCoordinate() =>
            new(FloorDiv(x), FloorDiv(y), 0);
        private static int FloorDiv(int value) => (int)Math.Floor(value / (double)GlobalChunkCoordinate.Size);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    /// <summary>A tile on a platform's own grid.</summary>
    public readonly record struct IslandTileCoordinate(short x, short y, short z = 0);

    public struct GlobalChunkTransform(GlobalChunkCoordinate position, GridRotation rotation)
    {
        public GlobalChunkCoordinate Position = position;
        public GridRotation Rotation = rotation;
    }

    public struct GlobalTileTransform(GlobalTileCoordinate position, GridRotation rotation)
    {
        public GlobalTileCoordinate Position = position;
        public GridRotation Rotation = rotation;
    }

    public struct LocalTileTransform(TileVector position, GridRotation rotation)
    {
        public TileVector Position = position;
        public GridRotation Rotation = rotation;

        public GlobalTileTransform ToGlobal(ref GlobalTileTransform transform) =>
            new(Position.ToGlobal(ref transform), Rotation.Add(transform.Rotation));
    }

    public struct LocalChunkTransform(ChunkVector position, GridRotation rotation)
    {
        public ChunkVector Position = position;
        public GridRotation Rotation = rotation;
    }
}
