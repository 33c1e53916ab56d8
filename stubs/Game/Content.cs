// Stand-in for the game's content systems: belts joined into paths that carry shape items, and signal
// wires joined into networks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Game.Content.BuildingPath
{
    /// <summary>A run of buildings that feed each other, first to last.</summary>
    public abstract class BuildingPathSimulation : ISimulation
    {
        public List<BuildingInstance> Buildings { get; } = new();
    }

    /// <summary>Joins buildings whose output feeds the next one's input into one path per run.</summary>
    public abstract class BuildingPathSimulationSystem<TPath, TInput, TOutput> : IBuildingTenantSimulationSystem
        where TPath : BuildingPathSimulation, new()
        where TInput : BuildingConnector
        where TOutput : BuildingConnector
    {
        protected readonly Dictionary<GlobalTileCoordinate, TPath> PathByPosition = new();

        public bool TryGetPath(GlobalTileCoordinate tile, out ISimulation path)
        {
            var found = PathByPosition.TryGetValue(tile, out var value);
            path = value;
            return found;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildingWasAdded(in BuildingInstance building, IReadOnlyMapLayout layout) => AddToPath(building);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BuildingOfferIsTerminated(in BuildingInstance building, IReadOnlyMapLayout layout,
            in SimulationSystemPropagationHandle propagation)
        {
            RemoveBuildingFromPath(building);
            return true;
        }

        private static TileVector Direction<T>(in BuildingInstance building) where T : BuildingConnector
        {
            var transform = building.Transform;
            return ((BuildingDefinition)building.Definition).ConnectorData.BuildingConnectorsOfType<T>()[0]
                .Pivot(in transform).Direction;
        }

        private void AddToPath(BuildingInstance building)
        {
            var path = new TPath();
            path.Buildings.Add(building);
            Register(path);
            var position = building.Transform.Position;
            // Joined with the path whose last building feeds this one, then with the path this one feeds.
            if (PathByPosition.TryGetValue(position + Direction<TInput>(building), out var before) && before != path &&
                before.Buildings[^1].Transform.Position + Direction<TOutput>(before.Buildings[^1]) == position)
                path = Join(before, path);
            if (PathByPosition.TryGetValue(position + Direction<TOutput>(building), out var after) && after != path &&
                after.Buildings[0].Transform.Position + Direction<TInput>(after.Buildings[0]) == position)
                Join(path, after);
        }

        private TPath Join(TPath first, TPath second)
        {
            var joined = new TPath();
            joined.Buildings.AddRange(first.Buildings);
            joined.Buildings.AddRange(second.Buildings);
            Register(joined);
            return joined;
        }

        private void Register(TPath path)
        {
            foreach (var building in path.Buildings) PathByPosition[building.Transform.Position] = path;
        }

        /// <summary>Takes the building out of its path; the belts left on either side become a path each.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveBuildingFromPath(BuildingInstance building)
        {
            if (!PathByPosition.TryGetValue(building.Transform.Position, out var path)) return;
            DeletePath(path);
            var index = path.Buildings.FindIndex(item => item.Model == building.Model);
            foreach (var part in new[] { path.Buildings.Take(index), path.Buildings.Skip(index + 1) })
            {
                var rest = new TPath();
                rest.Buildings.AddRange(part);
                if (rest.Buildings.Count > 0) Register(rest);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeletePath(TPath path)
        {
            foreach (var building in path.Buildings)
                if (PathByPosition.TryGetValue(building.Transform.Position, out var current) && current == path)
                    PathByPosition.Remove(building.Transform.Position);
        }
    }
}

namespace Game.Content.BuildingPath.Simulation
{
    public sealed class ConnectableConveyorSimulation : BuildingPathSimulation;

    public sealed class BeltSlotState
    {
        public ShapeItem Item { get; set; }
    }

    /// <summary>A belt's state: the item on its slot, kept through removal and undo.</summary>
    public sealed class ConveyorSimulationState : EntityState
    {
        public BeltSlotState Slot0 { get; } = new();
        public override string Serialize() => Slot0.Item?.Id.Code;
        public override void Deserialize(string data) => Slot0.Item = data == null ? null : new ShapeItem(new ShapeId(data));
    }

    public sealed class ConveyorSimulationSystem
        : BuildingPathSimulationSystem<ConnectableConveyorSimulation, BuildingItemInput, BuildingItemOutput>;

    /// <summary>Wires joined through facing junctions. A changed network is replaced, never edited.</summary>
    public sealed class ConnectableSignalNetwork : ISimulation, IDisposable
    {
        private readonly List<GlobalChunkCoordinate> _OccupiedChunks = new();
        private bool HasValidChunks;

        public ConnectableSignalNetwork(IEnumerable<BuildingInstance> wires) => Wires.AddRange(wires);

        public List<BuildingInstance> Wires { get; } = new();
        public bool IsDisposed { get; private set; }

        public int NumOccupiedChunks
        {
            get
            {
                if (!HasValidChunks) ComputeOccupiedChunks();
                return _OccupiedChunks.Count;
            }
        }

        public GlobalChunkCoordinate GetOccupiedChunk(int index)
        {
            if (!HasValidChunks) ComputeOccupiedChunks();
            return _OccupiedChunks[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComputeOccupiedChunks()
        {
            _OccupiedChunks.Clear();
            foreach (var wire in Wires)
            {
                var chunk = wire.Transform.Position.ToChunkCoordinate();
                if (!_OccupiedChunks.Contains(chunk)) _OccupiedChunks.Add(chunk);
            }
        }

        /// <summary>The wire of this network on the other side of the junction, facing back.</summary>
        public bool TryGetConnectedJunction(in ConnectorPivot pivot, out BuildingInstance connected)
        {
            foreach (var wire in Wires)
                if (wire.Transform.Position == pivot.Position + pivot.Direction && FacesBack(wire, pivot.Position))
                {
                    connected = wire;
                    return true;
                }
            connected = default;
            return false;
        }

        private static bool FacesBack(BuildingInstance wire, GlobalTileCoordinate position)
        {
            var transform = wire.Transform;
            return ((BuildingDefinition)wire.Definition).ConnectorData.BuildingConnectorsOfType<BuildingSignalJunction>()
                .Any(junction => junction.Pivot(in transform) is var pivot && pivot.Position + pivot.Direction == position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose() => IsDisposed = true;
    }
}

/// <summary>Keeps the signal networks: joins wires on add and splits their network on removal.</summary>
public sealed class SignalNetworkSystem : IBuildingTenantSimulationSystem
{
    private readonly Dictionary<GlobalTileCoordinate, ConnectableSignalNetwork> NetworkByPosition = new();

    /// <summary>Part searches that began at a port with no wire behind it.</summary>
    public int EmptyPortSearches { get; private set; }

    public bool TryGetNetwork(GlobalTileCoordinate tile, out ISimulation network)
    {
        var found = NetworkByPosition.TryGetValue(tile, out var value);
        network = value;
        return found;
    }

    private static IReadOnlyList<ConnectorPivot> Junctions(in BuildingInstance building)
    {
        var transform = building.Transform;
        return ((BuildingDefinition)building.Definition).ConnectorData.BuildingConnectorsOfType<BuildingSignalJunction>()
            .Select(junction => junction.Pivot(in transform)).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildingWasAdded(in BuildingInstance building, IReadOnlyMapLayout layout)
    {
        var wires = new List<BuildingInstance> { building };
        var junctions = Junctions(building);
        foreach (var pivot in junctions)
        {
            if (!NetworkByPosition.TryGetValue(pivot.Position + pivot.Direction, out var network) ||
                !network.TryGetConnectedJunction(pivot, out _) || network.IsDisposed) continue;
            wires.AddRange(network.Wires);
            Replace(network);
        }
        if (junctions.Count > 0) Add(new ConnectableSignalNetwork(wires));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BuildingOfferIsTerminated(in BuildingInstance building, IReadOnlyMapLayout layout,
        in SimulationSystemPropagationHandle propagation)
    {
        BuildingWillBeRemoved(in building, layout);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildingWillBeRemoved(in BuildingInstance building, IReadOnlyMapLayout layout)
    {
        if (NetworkByPosition.TryGetValue(building.Transform.Position, out var network)) SplitNetwork(network, building);
    }

    /// <summary>Each junction of the removed wire starts a search for the part of the network behind it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SplitNetwork(ConnectableSignalNetwork network, BuildingInstance removed)
    {
        Replace(network);
        var reached = new HashSet<BuildingModel> { removed.Model };
        var junctions = Junctions(removed);
        var index = 0;
        while (index < junctions.Count)
        {
            var pivot = junctions[index++];
            if (network.TryGetConnectedJunction(pivot, out var neighbor))
            {
                if (reached.Contains(neighbor.Model)) continue;
            }
            FindNetworkParts(network, neighbor, reached);
        }
    }

    /// <summary>Collects the wires linked to the start into a network of their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindNetworkParts(ConnectableSignalNetwork network, BuildingInstance start, HashSet<BuildingModel> reached)
    {
        if (start.Model == null)
        {
            EmptyPortSearches++;
            return;
        }
        var part = new List<BuildingInstance>();
        var queue = new Queue<BuildingInstance>();
        reached.Add(start.Model);
        queue.Enqueue(start);
        while (queue.TryDequeue(out var wire))
        {
            part.Add(wire);
            foreach (var pivot in Junctions(wire))
                if (network.TryGetConnectedJunction(pivot, out var next) && reached.Add(next.Model)) queue.Enqueue(next);
        }
        Add(new ConnectableSignalNetwork(part));
    }

    private void Add(ConnectableSignalNetwork network)
    {
        foreach (var wire in network.Wires) NetworkByPosition[wire.Transform.Position] = network;
    }

    private void Replace(ConnectableSignalNetwork network)
    {
        foreach (var wire in network.Wires)
            if (NetworkByPosition.TryGetValue(wire.Transform.Position, out var current) && current == network)
                NetworkByPosition.Remove(wire.Transform.Position);
        network.Dispose();
    }
}
