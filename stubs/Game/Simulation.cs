// Stand-in for the game's simulation: a graph of nodes (one per simulated building) linked through
// their connectors into clusters with an update order, bunch edits that defer graph work, tenant
// systems that buildings are offered to, and the simulator that ties them to the map.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Simulation.Clustering;

namespace Game.Core.Simulation
{
    public readonly record struct Ticks(long Value)
    {
        public static bool operator >(Ticks a, Ticks b) => a.Value > b.Value;
        public static bool operator <(Ticks a, Ticks b) => a.Value < b.Value;
        public static Ticks operator +(Ticks a, long b) => new(a.Value + b);
    }
}

namespace Game.Core.Map.Simulation
{
    /// <summary>What a tile's simulation is: a belt path or a signal network.</summary>
    public interface ISimulation;

    public readonly struct SimulationSystemPropagationHandle(Simulator simulator)
    {
        public Simulator Simulator { get; } = simulator;
    }

    public interface IBuildingTenantSimulationSystem
    {
        void BuildingWasAdded(in BuildingInstance building, IReadOnlyMapLayout layout);
        bool BuildingOfferIsTerminated(in BuildingInstance building, IReadOnlyMapLayout layout,
            in SimulationSystemPropagationHandle propagation);
    }
}

namespace Game.Core.Map.Simulation.Clustering
{
    public sealed class SimulationConnector(SimulationNode owner, GlobalTileCoordinate target, bool output)
    {
        public SimulationNode Owner { get; } = owner;
        /// <summary>The tile this connector reaches.</summary>
        public GlobalTileCoordinate Target { get; } = target;
        public bool IsOutput { get; } = output;
        public SimulationNode ConnectedNode { get; set; }
    }

    public sealed class SimulationNode
    {
        public SimulationNode(BuildingModel building)
        {
            Building = building;
            var transform = building.Transform;
            foreach (var connector in ((BuildingDefinition)building.Definition).ConnectorData
                         .BuildingConnectorsOfType<BuildingConnector>())
            {
                var pivot = connector.Pivot(in transform);
                Connectors.Add(new SimulationConnector(this, pivot.Position + pivot.Direction,
                    connector is BuildingItemOutput));
            }
        }

        public BuildingModel Building { get; }
        public GlobalTileCoordinate Position => Building.Transform.Position;
        public List<SimulationConnector> Connectors { get; } = new();
        public SimulationCluster Cluster { get; set; }
        public int UpdateIndex { get; set; } = -1;
        public override string ToString() => $"node {Building.Definition} {Position}";
    }

    /// <summary>Linked nodes updated together, downstream first.</summary>
    public sealed class SimulationCluster(Ticks time)
    {
        private List<SimulationNode> UpdateOrder = new();
        private readonly HashSet<SimulationNode> _Visited = new();
        private readonly List<GlobalChunkCoordinate> _Chunks = new();

        public Ticks ClusterTime { get; set; } = time;
        public bool HasValidUpdateOrder { get; private set; }
        public bool HasValidChunks { get; private set; }
        public IReadOnlyList<SimulationNode> Nodes => UpdateOrder;
        public IReadOnlyList<GlobalChunkCoordinate> Chunks => _Chunks;

        public void AddNodeFast(SimulationNode node)
        {
            node.Cluster = this;
            node.UpdateIndex = UpdateOrder.Count;
            UpdateOrder.Add(node);
            Invalidate();
        }

        internal void RemoveNode(SimulationNode node)
        {
            // The slot stays, empty, until the order is recomputed.
            UpdateOrder[node.UpdateIndex] = null;
            node.Cluster = null;
            node.UpdateIndex = -1;
            Invalidate();
        }

        internal void Invalidate()
        {
            HasValidUpdateOrder = false;
            HasValidChunks = false;
        }

        /// <summary>Orders the live nodes so that each one comes before the nodes that feed it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int RecomputeUpdateOrder(out List<SimulationNode> order)
        {
            order = new List<SimulationNode>(UpdateOrder.Count);
            var visited = _Visited;
            visited.Clear();
            var stack = new Stack<(SimulationNode Node, bool Done)>();
            foreach (var start in UpdateOrder)
            {
                if (start == null || !visited.Add(start)) continue;
                stack.Push((start, false));
                while (stack.Count > 0)
                {
                    var (node, done) = stack.Pop();
                    if (done) { order.Add(node); continue; }
                    stack.Push((node, true));
                    foreach (var connector in node.Connectors)
                        if (connector.IsOutput && connector.ConnectedNode is { } next && next.Cluster == this && visited.Add(next))
                            stack.Push((next, false));
                }
            }
            return order.Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IndexUpdateOrderAndSetCluster(List<SimulationNode> order)
        {
            UpdateOrder = order;
            for (var i = 0; i < order.Count; i++)
            {
                order[i].UpdateIndex = i;
                order[i].Cluster = this;
            }
            HasValidUpdateOrder = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecomputeChunks()
        {
            _Chunks.Clear();
            foreach (var node in UpdateOrder)
                if (node != null && !_Chunks.Contains(node.Position.ToChunkCoordinate()))
                    _Chunks.Add(node.Position.ToChunkCoordinate());
            HasValidChunks = true;
        }
    }

    public sealed class SimulationGraph
    {
        private bool UpdateClustersBeforeModification = true;
        private readonly HashSet<SimulationCluster> _Clusters = new();
        private readonly Dictionary<GlobalTileCoordinate, SimulationNode> _NodesByTile = new();
        private readonly List<SimulationNode> _NewNodes = new();
        private bool _bunchEdit;

        public Ticks SimulationTime { get; private set; }
        public IReadOnlyCollection<SimulationCluster> Clusters => _Clusters;
        /// <summary>How many batches the graph has closed.</summary>
        public int Batches { get; private set; }

        internal void StartBunchEdit() => _bunchEdit = true;

        public void AddNode(SimulationNode node)
        {
            _NodesByTile[node.Position] = node;
            _NewNodes.Add(node);
            if (!_bunchEdit) FinalizeBunchEditMode();
        }

        /// <summary>
        /// Prepares the clusters next to each node added since the batch began, then links the nodes.
        /// The clusters they join are ordered again before they next update.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeBunchEditMode()
        {
            _bunchEdit = false;
            Batches++;
            foreach (var node in _NewNodes) PrepareClustersConnectableToNewNodeForModification(node);
            foreach (var node in _NewNodes) Link(node);
            _NewNodes.Clear();
        }

        /// <summary>Brings each cluster that the new node will join up to date and orders it afresh.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareClustersConnectableToNewNodeForModification(SimulationNode node)
        {
            var neighbors = new HashSet<SimulationNode>();
            FindConnectableNodes(node, neighbors);
            foreach (var neighbor in neighbors)
            {
                var cluster = neighbor.Cluster;
                if (UpdateClustersBeforeModification && SimulationTime > cluster.ClusterTime)
                    cluster.ClusterTime = SimulationTime;
                cluster.RecomputeUpdateOrder(out var order);
                cluster.IndexUpdateOrderAndSetCluster(order);
                cluster.RecomputeChunks();
            }
        }

        /// <summary>The linked nodes already in clusters that connect to the node's connectors.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FindConnectableNodes(SimulationNode node, HashSet<SimulationNode> result)
        {
            foreach (var connector in node.Connectors)
                if (Partner(connector) is { Owner.Cluster: not null } partner)
                    result.Add(partner.Owner);
        }

        /// <summary>The other node's connector that faces this one: an output meets an input and back.</summary>
        private SimulationConnector Partner(SimulationConnector connector)
        {
            if (!_NodesByTile.TryGetValue(connector.Target, out var other) || other == connector.Owner) return null;
            return other.Connectors.FirstOrDefault(candidate => candidate.Target == connector.Owner.Position &&
                candidate.IsOutput != connector.IsOutput);
        }

        private void Link(SimulationNode node)
        {
            var cluster = node.Cluster;
            foreach (var connector in node.Connectors)
            {
                if (Partner(connector) is not { Owner.Cluster: { } other } partner) continue;
                connector.ConnectedNode = partner.Owner;
                partner.ConnectedNode = node;
                if (cluster == null) { cluster = other; cluster.AddNodeFast(node); }
                else if (other != cluster) Merge(cluster, other);
            }
            if (cluster == null) CreateCluster(SimulationTime).AddNodeFast(node);
        }

        private void Merge(SimulationCluster into, SimulationCluster from)
        {
            foreach (var node in from.Nodes.ToArray())
                if (node != null) into.AddNodeFast(node);
            _Clusters.Remove(from);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SimulationCluster CreateCluster(Ticks time)
        {
            var cluster = new SimulationCluster(time);
            _Clusters.Add(cluster);
            return cluster;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PrepareClusterForUpdate(SimulationCluster cluster)
        {
            if (!cluster.HasValidUpdateOrder)
            {
                cluster.RecomputeUpdateOrder(out var order);
                cluster.IndexUpdateOrderAndSetCluster(order);
            }
            if (!cluster.HasValidChunks) cluster.RecomputeChunks();
        }

        /// <summary>
        /// Unlinks the node and drops its cluster once no node is left in it. What is left of the
        /// cluster is ordered again before it next updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteRemove(SimulationNode node)
        {
            _NodesByTile.Remove(node.Position);
            if (_NewNodes.Remove(node)) return;
            foreach (var connector in node.Connectors)
            {
                var other = connector.ConnectedNode;
                if (other == null) continue;
                foreach (var back in other.Connectors)
                    if (back.ConnectedNode == node) back.ConnectedNode = null;
                connector.ConnectedNode = null;
            }
            var cluster = node.Cluster;
            cluster.RemoveNode(node);
            if (IsClusterEmpty(cluster)) _Clusters.Remove(cluster);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsClusterEmpty(SimulationCluster cluster)
        {
            foreach (var node in cluster.Nodes)
                if (node != null) return false;
            return true;
        }

        /// <summary>One simulation step: every cluster is ordered if it has to be, then catches up to the new time.</summary>
        internal void Advance()
        {
            SimulationTime += 1;
            foreach (var cluster in _Clusters)
            {
                if (!cluster.HasValidUpdateOrder || !cluster.HasValidChunks) PrepareClusterForUpdate(cluster);
                cluster.ClusterTime = SimulationTime;
            }
        }

        /// <summary>
        /// The game's own consistency check: no empty cluster, each node indexed in its cluster, and each
        /// cluster's order the same as a fresh recompute. Returns the problems found.
        /// </summary>
        public List<string> Check()
        {
            var problems = new List<string>();
            foreach (var cluster in _Clusters)
            {
                var nodes = cluster.Nodes;
                if (nodes.All(node => node == null)) problems.Add("an empty cluster");
                else if (nodes.Select((node, index) => node?.UpdateIndex == index && node.Cluster == cluster).Any(ok => !ok))
                    problems.Add("a cluster with a stale index");
                else if (cluster.RecomputeUpdateOrder(out var order) != nodes.Count || !order.SequenceEqual(nodes))
                    problems.Add($"a cluster of {nodes.Count} nodes whose order differs from a fresh recompute");
            }
            return problems;
        }
    }
}

/// <summary>Copies the simulation's state where the game reads it each tick.</summary>
public sealed class SimulationStateContainer
{
    public long SyncedTicks { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sync(Ticks time) => SyncedTicks = time.Value;
}

/// <summary>Registers simulated buildings with the graph and with the tenant systems that own them.</summary>
public class Simulator
{
    private readonly IReadOnlyMapLayout Layout;
    private readonly Dictionary<BuildingModel, SimulationNode> _Nodes = new();
    private readonly IBuildingTenantSimulationSystem[] _TenantSystems;
    private readonly Dictionary<IBuildingDefinition, IBuildingTenantSimulationSystem> _PathSystems = new();
    private readonly SimulationStateContainer _States = new();

    public Simulator(IReadOnlyMapLayout layout, GameMode mode)
    {
        Layout = layout;
        Conveyors = new ConveyorSimulationSystem();
        Signals = new SignalNetworkSystem();
        _TenantSystems = [Signals];
        _PathSystems.Add(mode.Buildings.ForwardBelt, Conveyors);
    }

    public SimulationGraph Graph { get; } = new();
    public ConveyorSimulationSystem Conveyors { get; }
    public SignalNetworkSystem Signals { get; }

    public EntityState CreateState(IBuildingDefinition definition) =>
        _PathSystems.ContainsKey(definition) ? new ConveyorSimulationState() : new EntityState();

    public void StartBunchEdit() => Graph.StartBunchEdit();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalizeBunchEditMode() => Graph.FinalizeBunchEditMode();

    public void RegisterBuilding(BuildingModel building)
    {
        var instance = new BuildingInstance(building);
        if (((BuildingDefinition)building.Definition).IsSimulated)
        {
            var node = new SimulationNode(building);
            _Nodes.Add(building, node);
            Graph.AddNode(node);
        }
        foreach (var system in _TenantSystems) system.BuildingWasAdded(in instance, Layout);
        if (_PathSystems.TryGetValue(building.Definition, out var path)) path.BuildingWasAdded(in instance, Layout);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnregisterBuilding(BuildingModel building, IReadOnlyMapLayout layout)
    {
        TerminateBuildingOffer(new BuildingInstance(building));
        if (_Nodes.Remove(building, out var node)) Graph.ExecuteRemove(node);
    }

    /// <summary>Ends the building's tenancy: first in every general system, then in its own path system.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TerminateBuildingOffer(in BuildingInstance building)
    {
        var propagation = new SimulationSystemPropagationHandle(this);
        foreach (var system in _TenantSystems)
            system.BuildingOfferIsTerminated(in building, Layout, in propagation);
        if (_PathSystems.TryGetValue(building.Definition, out var path))
            path.BuildingOfferIsTerminated(in building, Layout, in propagation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryFindTileSimulation(in GlobalTileCoordinate tile, out ISimulation simulation) =>
        Conveyors.TryGetPath(tile, out simulation) || Signals.TryGetNetwork(tile, out simulation);

    /// <summary>Steps the simulation to the given time, as the game does before it saves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SynchronousUpdate(Ticks until, bool forSave, ILogger logger)
    {
        while (Graph.SimulationTime < until) Graph.Advance();
        _States.Sync(Graph.SimulationTime);
    }

    public void Update()
    {
        Graph.Advance();
        _States.Sync(Graph.SimulationTime);
    }
}
