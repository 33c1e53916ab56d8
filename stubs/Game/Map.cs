// Stand-in for the game's map: platforms (islands) on chunks of 20x20 tiles, buildings on their tiles,
// the layout that finds either by position, and bunch edits that defer simulation work to their end.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Game.Core.Map
{
    public readonly record struct IslandId(int Value);

    public readonly record struct BuildingId(int Value);

    /// <summary>A building's live state; simulation systems keep their own derived kinds.</summary>
    public class EntityState
    {
        public T Cast<T>() where T : EntityState => (T)this;
        public virtual string Serialize() => null;
        public virtual void Deserialize(string data) { }
    }

    public sealed class IslandModel(IslandId id, IIslandDefinition definition, GlobalChunkTransform transform, object configuration)
    {
        public IslandId Id { get; } = id;
        public IIslandDefinition Definition { get; } = definition;
        public GlobalChunkTransform Transform { get; } = transform;
        public GlobalChunkCoordinate Position => Transform.Position;
        public object Configuration { get; } = configuration;
        public HashSet<BuildingModel> Buildings { get; } = new();
        /// <summary>The layers its buildings use, one bit a layer.</summary>
        public int UsedLayers { get; private set; }

        public void UseLayer(int layer) => UsedLayers |= 1 << layer;

        public void RecountLayers()
        {
            UsedLayers = 0;
            foreach (var building in Buildings) UsedLayers |= 1 << building.Transform.Position.z;
        }

        public IEnumerable<GlobalChunkCoordinate> Chunks()
        {
            var transform = Transform;
            foreach (var chunk in Definition.Layout.GetChunkPositions()) yield return chunk.ToGlobal(ref transform);
        }
    }

    public sealed class BuildingModel(BuildingId id, IBuildingDefinition definition, GlobalTileTransform transform,
        IslandModel island, object configuration, EntityState state)
    {
        public BuildingId Id { get; } = id;
        public IBuildingDefinition Definition { get; } = definition;
        public GlobalTileTransform Transform { get; } = transform;
        public IslandModel Island { get; } = island;
        public object Configuration { get; } = configuration;
        public EntityState State { get; } = state;
    }

    public readonly struct BuildingInstance(BuildingModel model)
    {
        public readonly BuildingModel Model = model;
        public readonly GlobalTileTransform Transform = model.Transform;
        public EntityState State => Model.State;
        public IBuildingDefinition Definition => Model.Definition;
    }

    public readonly struct IslandInstance(IslandModel model)
    {
        public IslandModel Model { get; } = model;
        public object State => Model;
    }

    public interface IMapModel
    {
        Game.Core.BunchEditing.BunchEditScope StartBunchEdit();
    }
}

namespace Game.Core.Map.Layout
{
    public interface IReadOnlyMapLayout
    {
        bool TryGetIsland(GlobalChunkCoordinate chunk, out IslandInstance island);
        bool TryGetBuilding(in GlobalTileCoordinate tile, out BuildingInstance building);
    }
}

namespace Game.Core.Map.Layout.Model
{
    /// <summary>What placement reads of a map: the platforms and buildings by position.</summary>
    public interface IReadOnlyMapLayoutModel
    {
        bool TryGetIsland(GlobalChunkCoordinate chunk, out IslandModel island);
        bool TryGetBuilding(GlobalTileCoordinate tile, out BuildingModel building);
    }
}

namespace Game.Core.BunchEditing
{
    public interface IBunchEditable { void EndBunchEdit(); }

    /// <summary>Open while a batch of edits runs; disposing the outermost one finalizes the simulation.</summary>
    public struct BunchEditScope(IBunchEditable owner) : IDisposable
    {
        private IBunchEditable _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            _owner = null;
            owner?.EndBunchEdit();
        }
    }
}

/// <summary>Finds platforms by chunk and buildings by tile.</summary>
public class MapLayout : IReadOnlyMapLayout
{
    internal readonly Dictionary<GlobalChunkCoordinate, IslandModel> Chunks = new();
    internal readonly Dictionary<GlobalTileCoordinate, BuildingModel> Tiles = new();

    public bool TryGetIsland(GlobalChunkCoordinate chunk, out IslandInstance island)
    {
        var found = Chunks.TryGetValue(chunk, out var model);
        island = found ? new IslandInstance(model) : default;
        return found;
    }

    public bool TryGetBuilding(in GlobalTileCoordinate tile, out BuildingInstance building)
    {
        var found = Tiles.TryGetValue(tile, out var model);
        building = found ? new BuildingInstance(model) : default;
        return found;
    }

    internal void AddIsland(IslandModel island)
    {
        foreach (var chunk in island.Chunks()) Chunks.Add(chunk, island);
    }

    internal void RemoveIsland(IslandModel island)
    {
        foreach (var chunk in island.Chunks()) Chunks.Remove(chunk);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddBuilding(BuildingModel building)
    {
        Tiles.Add(building.Transform.Position, building);
        building.Island.Buildings.Add(building);
        building.Island.UseLayer(building.Transform.Position.z);
    }

    /// <summary>Frees the building's tile, takes it off its platform and recounts the platform's layers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBuilding(BuildingModel building)
    {
        Tiles.Remove(building.Transform.Position);
        building.Island.Buildings.Remove(building);
        building.Island.RecountLayers();
    }
}

/// <summary>The map: creates and deletes platforms and buildings and tells the simulation.</summary>
public class Map : IBunchEditable
{
    protected readonly ILogger Logger = new GameLogger("map");
    private readonly Dictionary<IslandId, IslandModel> _Islands = new();
    private readonly Dictionary<BuildingId, BuildingModel> _Buildings = new();
    private Action<IslandModel> _OnBeforeIslandRemoved;
    private int _nextId;
    private int _bunchEdits;

    public MapLayout Layout { get; } = new();
    public Simulator Simulator { get; set; }
    public event Action<IslandModel> OnBeforeIslandRemoved
    {
        add => _OnBeforeIslandRemoved += value;
        remove => _OnBeforeIslandRemoved -= value;
    }
    public event Action<IslandModel> OnIslandCreated;
    /// <summary>A building was added (true) or removed (false).</summary>
    public event Action<BuildingModel, bool> OnBuildingChanged;

    public int IslandCount => _Islands.Count;
    public int BuildingCount => _Buildings.Count;
    public IEnumerable<IslandModel> Islands => _Islands.Values;
    public IEnumerable<BuildingModel> Buildings => _Buildings.Values;

    public Game.Core.BunchEditing.BunchEditScope StartBunchEdit()
    {
        if (_bunchEdits++ == 0) Simulator?.StartBunchEdit();
        return new Game.Core.BunchEditing.BunchEditScope(this);
    }

    void IBunchEditable.EndBunchEdit()
    {
        if (--_bunchEdits == 0) Simulator?.FinalizeBunchEditMode();
    }

    public bool TryGetIsland(in IslandId id, out IslandInstance island)
    {
        var found = _Islands.TryGetValue(id, out var model);
        island = found ? new IslandInstance(model) : default;
        return found;
    }

    public IslandModel CreateIsland(IIslandDefinition definition, GlobalChunkTransform transform, object configuration)
    {
        var island = new IslandModel(new IslandId(++_nextId), definition, transform, configuration);
        if (island.Chunks().Any(Layout.Chunks.ContainsKey))
            throw new InvalidOperationException($"chunk of platform at {transform.Position} is taken");
        Layout.AddIsland(island);
        _Islands.Add(island.Id, island);
        OnIslandCreated?.Invoke(island);
        return island;
    }

    /// <summary>Removes the platform's buildings, then tells listeners, then frees its chunks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteIsland(in IslandId id)
    {
        if (!_Islands.TryGetValue(id, out var island)) return;
        using (StartBunchEdit())
        {
            foreach (var building in island.Buildings.ToArray()) RemoveBuilding(building);
        }
        _OnBeforeIslandRemoved?.Invoke(island);
        Layout.RemoveIsland(island);
        _Islands.Remove(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BuildingModel CreateBuilding(IBuildingDefinition definition, GlobalTileTransform transform,
        object configuration, EntityState state)
    {
        if (Layout.Tiles.ContainsKey(transform.Position) ||
            !Layout.Chunks.TryGetValue(transform.Position.ToChunkCoordinate(), out var island))
            throw new InvalidOperationException($"tile {transform.Position} is taken or off any platform");
        var building = new BuildingModel(new BuildingId(++_nextId), definition, transform, island, configuration,
            state ?? Simulator?.CreateState(definition) ?? new EntityState());
        Layout.AddBuilding(building);
        _Buildings.Add(building.Id, building);
        Simulator?.RegisterBuilding(building);
        OnBuildingChanged?.Invoke(building, true);
        return building;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteBuilding(BuildingId id)
    {
        if (_Buildings.TryGetValue(id, out var building)) RemoveBuilding(building);
    }

    private void RemoveBuilding(BuildingModel building)
    {
        OnBeforeBuildingInstanceRemoved(building, Layout);
        Layout.RemoveBuilding(building);
        _Buildings.Remove(building.Id);
        OnBuildingChanged?.Invoke(building, false);
    }

    protected virtual void OnBeforeBuildingInstanceRemoved(BuildingModel building, IReadOnlyMapLayout layout) =>
        Simulator?.UnregisterBuilding(building, layout);
}

namespace Game.Core.Map.Model
{
    /// <summary>The session's map with the lookups that the game's tools use.</summary>
    public sealed class MapModel : global::Map, IMapModel, IReadOnlyMapLayoutModel
    {
        public bool TryGetIsland(GlobalChunkCoordinate chunk, out IslandModel island) =>
            Layout.Chunks.TryGetValue(chunk, out island);

        public bool TryGetBuilding(GlobalTileCoordinate tile, out BuildingModel building) =>
            Layout.Tiles.TryGetValue(tile, out building);

        public BuildingModel CreateBuilding(IBuildingDefinition definition, GlobalTileTransform transform, object configuration) =>
            CreateBuilding(definition, transform, configuration, null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnBeforeBuildingInstanceRemoved(BuildingModel building, IReadOnlyMapLayout layout) =>
            base.OnBeforeBuildingInstanceRemoved(building, layout);
    }
}
