// Stand-in for the game's content definitions: a few platforms and buildings in code, their
// connectors, the game mode that lists them, and shape items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Logic
{
    public readonly record struct BuildingDefinitionId(string Name);

    public readonly record struct IslandDefinitionId(string Name);

    /// <summary>Data attached to a definition or metadata, one value per type.</summary>
    public sealed class CustomDataContainer
    {
        private readonly List<object> _values = new();
        public void Attach<T>(T value) { _values.RemoveAll(item => item is T); _values.Add(value); }
        public bool Has<T>() => _values.Any(item => item is T);
        public T Get<T>() => TryGet<T>(out var value) ? value : throw new KeyNotFoundException(typeof(T).Name);
        public bool TryGet<T>(out T value)
        {
            foreach (var item in _values)
                if (item is T found) { value = found; return true; }
            value = default;
            return false;
        }
    }

    public interface IEntityDefinition { CustomDataContainer CustomData { get; } }

    public interface IBuildingDefinition : IEntityDefinition { BuildingDefinitionId Id { get; } }

    public interface IIslandDefinition : IEntityDefinition
    {
        IslandDefinitionId Id { get; }
        IslandLayout Layout { get; }
    }

    public interface IEntityResolver
    {
        bool TryGetDefinition(BuildingDefinitionId id, out IBuildingDefinition definition);
        bool TryGetDefinition(IslandDefinitionId id, out IIslandDefinition definition);
    }

    public readonly record struct ConnectorPivot(GlobalTileCoordinate Position, TileVector Direction);

    /// <summary>A connector on one of the building's tiles, facing Direction in the building's own frame.</summary>
    public abstract class BuildingConnector(TileVector tile, TileVector direction)
    {
        public TileVector Tile { get; } = tile;
        public TileVector Direction { get; } = direction;

        public ConnectorPivot Pivot(in GlobalTileTransform transform)
        {
            var copy = transform;
            return new(Tile.ToGlobal(ref copy), Direction.Rotate(transform.Rotation));
        }
    }

    public sealed class BuildingItemInput(TileVector tile, TileVector direction) : BuildingConnector(tile, direction);

    public sealed class BuildingItemOutput(TileVector tile, TileVector direction) : BuildingConnector(tile, direction);

    public sealed class BuildingSignalJunction(TileVector tile, TileVector direction) : BuildingConnector(tile, direction);

    public interface IBuildingConnectorData
    {
        IReadOnlyList<TileVector> Tiles { get; }
        IReadOnlyList<T> BuildingConnectorsOfType<T>() where T : BuildingConnector;
    }

    public sealed class BuildingConnectorData(IReadOnlyList<TileVector> tiles, params BuildingConnector[] connectors)
        : IBuildingConnectorData
    {
        public IReadOnlyList<TileVector> Tiles { get; } = tiles;
        public IReadOnlyList<T> BuildingConnectorsOfType<T>() where T : BuildingConnector => connectors.OfType<T>().ToArray();
    }

    public sealed class BuildingDefinition : IBuildingDefinition
    {
        public BuildingDefinition(string name, params BuildingConnector[] connectors)
        {
            Id = new(name);
            ConnectorData = new BuildingConnectorData([new TileVector(0, 0)], connectors);
            CustomData.Attach(ConnectorData);
        }

        public BuildingDefinitionId Id { get; }
        public CustomDataContainer CustomData { get; } = new();
        public IBuildingConnectorData ConnectorData { get; }
        /// <summary>Buildings with item or signal connectors take part in the simulation.</summary>
        public bool IsSimulated => ConnectorData.BuildingConnectorsOfType<BuildingConnector>().Count > 0;
        public override string ToString() => Id.Name;
    }

    public sealed class CanHoldBuildingsIslandTag;

    /// <summary>The chunks a platform covers, relative to its origin chunk.</summary>
    public sealed class IslandLayout(params ChunkVector[] chunks)
    {
        public IReadOnlyList<ChunkVector> GetChunkPositions() => chunks;
    }

    public sealed class IslandDefinition : IIslandDefinition
    {
        public IslandDefinition(string name, bool holdsBuildings, params ChunkVector[] chunks)
        {
            Id = new(name);
            Layout = new IslandLayout(chunks);
            if (holdsBuildings) CustomData.Attach(new CanHoldBuildingsIslandTag());
        }

        public IslandDefinitionId Id { get; }
        public IslandLayout Layout { get; }
        public CustomDataContainer CustomData { get; } = new();
        public override string ToString() => Id.Name;
    }

    public enum NotchFlag { Entrance }

    /// <summary>Tile questions about a platform placed at a transform.</summary>
    public readonly struct IslandLayoutQuery(IIslandDefinition definition, GlobalChunkTransform transform, int maxLayer)
    {
        public bool IsValidAndBuildableTile_I(in IslandTileCoordinate tile)
        {
            var chunk = new ChunkVector(Floor(tile.x), Floor(tile.y), 0);
            return tile.z >= 0 && tile.z <= maxLayer && definition.Layout.GetChunkPositions().Contains(chunk);
        }

        /// <summary>The middle four tiles of each chunk border are the notches where platforms meet.</summary>
        public NotchFlag? GetNotchFlag_I(in IslandTileCoordinate tile)
        {
            int x = Mod(tile.x), y = Mod(tile.y);
            var border = x == 0 || y == 0 || x == GlobalChunkCoordinate.Size - 1 || y == GlobalChunkCoordinate.Size - 1;
            var middle = x is >= 8 and <= 11 || y is >= 8 and <= 11;
            return border && middle ? NotchFlag.Entrance : null;
        }

        private static int Floor(int value) => (int)Math.Floor(value / (double)GlobalChunkCoordinate.Size);
        private static int Mod(int value) => value - Floor(value) * GlobalChunkCoordinate.Size;
    }

    public readonly record struct ShapeId(string Code);

    public sealed record ShapeItem(ShapeId Id);

    public sealed class ShapeIdManager
    {
        public ShapeId Resolve(string code) => new(code);
    }

    public sealed class ShapeRegistry
    {
        private readonly Dictionary<ShapeId, ShapeItem> _items = new();
        public ShapeItem GetItem(ShapeId id) => _items.TryGetValue(id, out var item) ? item : _items[id] = new ShapeItem(id);
    }
}

namespace Game.Core.Mode
{
    using Game.Core.Logic;

    public sealed class IslandDefinitions
    {
        public IslandDefinition Foundation1x1 { get; } = new("Foundation_1x1", true, ChunkVector.Zero);
        public IslandDefinition Foundation2x1 { get; } = new("Foundation_2x1", true, ChunkVector.Zero, new ChunkVector(1, 0, 0));
        public IReadOnlyList<IIslandDefinition> AllDefinitions => [Foundation1x1, Foundation2x1];
    }

    public sealed class BuildingDefinitions
    {
        private static readonly TileVector Back = new(-1, 0), Front = new(1, 0), Here = new(0, 0);
        public BuildingDefinition ForwardBelt { get; } =
            new("BeltDefaultForward", new BuildingItemInput(Here, Back), new BuildingItemOutput(Here, Front));
        public BuildingDefinition WireForward { get; } =
            new("WireDefaultForward", new BuildingSignalJunction(Here, Back), new BuildingSignalJunction(Here, Front));
        public BuildingDefinition Label { get; } = new("Label");
        public IReadOnlyList<BuildingDefinition> All => [ForwardBelt, WireForward, Label];
    }
}

/// <summary>The rules of a game: the platforms and buildings it offers and how high buildings may go.</summary>
public sealed class GameMode : IEntityResolver
{
    public IslandDefinitions Islands { get; } = new();
    public BuildingDefinitions Buildings { get; } = new();
    public int MaxBuildingLayer { get; } = 2;

    public bool TryGetDefinition(BuildingDefinitionId id, out IBuildingDefinition definition) =>
        (definition = Buildings.All.FirstOrDefault(item => item.Id == id)) != null;

    public bool TryGetDefinition(IslandDefinitionId id, out IIslandDefinition definition) =>
        (definition = Islands.AllDefinitions.FirstOrDefault(item => item.Id == id)) != null;
}
