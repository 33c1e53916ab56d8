/*
 * Splits a simulation cluster into one cluster per connected group of nodes when its update order
 * is invalid. Prepare finds the groups with union-find over the nodes' update indices and
 * connectors. It keeps the group holding index 0 in the existing cluster, moves the other groups
 * into clusters created with the same cluster time, and prepares each resulting cluster for
 * update. Bind must run first, since Prepare calls the delegates it sets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game.Core.Map.Simulation.Clustering;
using Game.Core.Simulation;
using HarmonyLib;

namespace Shapez2Performance;

internal static class PlatformClusterSplit
{
    /// <summary>
    /// Clusters with fewer than 128 nodes are left whole.
    /// </summary>
    private const int MinimumNodes = 128;
    private static Func<SimulationCluster, bool> _hasValidOrder = null!;
    private static AccessTools.FieldRef<SimulationCluster, List<SimulationNode>> _updateOrder = null!;
    private static Func<SimulationGraph, Ticks, SimulationCluster> _createCluster = null!;
    private static Action<SimulationGraph, SimulationCluster> _prepareCluster = null!;

    internal static void Bind()
    {
        var graphType = typeof(SimulationGraph);
        var clusterType = typeof(SimulationCluster);
        _hasValidOrder = AccessTools.MethodDelegate<Func<SimulationCluster, bool>>(
            AccessTools.PropertyGetter(clusterType,
            nameof(SimulationCluster.HasValidUpdateOrder)));
        _updateOrder = AccessTools.FieldRefAccess<SimulationCluster, List<SimulationNode>>("UpdateOrder");
        _createCluster = AccessTools.MethodDelegate<Func<SimulationGraph, Ticks, SimulationCluster>>(
            AccessTools.DeclaredMethod(graphType, "CreateCluster", [typeof(Ticks)]));
        _prepareCluster = AccessTools.MethodDelegate<Action<SimulationGraph, SimulationCluster>>(
            AccessTools.DeclaredMethod(graphType, "PrepareClusterForUpdate", [clusterType]));
    }

    internal static void Prepare(SimulationGraph graph, SimulationCluster cluster)
    {
        // Only clusters whose update order is invalid and whose time equals the graph's current
        // simulation time are considered.
        if (_hasValidOrder(cluster) || cluster.ClusterTime != graph.SimulationTime)
        {
            return;
        }

        var order = _updateOrder(cluster);
        if (order.Count < MinimumNodes)
        {
            return;
        }

        // Union-find over update indices. components tracks how many separate components remain.
        var parents = new int[order.Count];
        var components = order.Count;
        for (var i = 0; i < order.Count; i++)
        {
            parents[i] = i;
        }

        for (var i = 0; i < order.Count; i++)
        {
            var node = order[i];
            // A node out of place means the order cannot be trusted, so the cluster is left whole.
            // Nothing has been changed at this point.
            if (node == null || node.UpdateIndex != i || node.Cluster != cluster)
            {
                return;
            }

            foreach (var connector in node.Connectors)
            {
                var other = connector.ConnectedNode;
                if (other == null)
                {
                    continue;
                }

                var otherIndex = other.UpdateIndex;
                // The unsigned cast also rejects negative indices: -1 becomes 4294967295, which is
                // never below the count.
                if (other.Cluster != cluster || (uint)otherIndex >= (uint)order.Count
                    || order[otherIndex] != other)
                {
                    return;
                }

                var root = Root(parents, i);
                var otherRoot = Root(parents, otherIndex);
                if (root != otherRoot)
                {
                    // Linking the larger root under the smaller keeps each root at its component's
                    // lowest index, so the component containing index 0 always has root 0.
                    parents[Math.Max(root, otherRoot)] = Math.Min(root, otherRoot);
                    components--;
                }
            }
        }

        if (components == 1)
        {
            return;
        }

        // The nodes are copied out before the order list is cleared, then re-added in their former
        // index order.
        var nodes = order.ToArray();
        var clusters = new SimulationCluster[nodes.Length];
        // The original keeps its first component.
        clusters[0] = cluster;
        order.Clear();
        for (var i = 0; i < nodes.Length; i++)
        {
            // The clusters array is indexed by root, so each component gets one cluster, created
            // when its first node is reached. Example: 200 nodes split into 0–99 and 100–199 give
            // roots 0 and 100; the first half stays in place and the second goes to clusters[100].
            var root = Root(parents, i);
            (clusters[root] ??= _createCluster(graph, cluster.ClusterTime))
                .AddNodeFast(nodes[i]);
        }

        // Every resulting cluster is prepared, including the existing one.
        foreach (var other in clusters)
        {
            if (other != null)
            {
                _prepareCluster(graph, other);
            }
        }
    }

    /// <summary>
    /// Uses path halving: each step points a node at its grandparent, which shortens later
    /// searches.
    /// </summary>
    private static int Root(int[] parents, int index)
    {
        while (parents[index] != index)
        {
            parents[index] = parents[parents[index]];
            index = parents[index];
        }

        return index;
    }
}
