/*
 * Batches large platform placements so that one ExecutePlace run shares a bunch-edit scope across
 * up to 16 platforms at a time, and trims the work done when those scopes close. Begin and End
 * bracket ExecutePlace and keep the active batch in a thread-static field. BeginChild counts each
 * TryPlaceBuildings call into that batch, and BuildingBatch.Flush disposes the scope while lending
 * its neighbor set through _openNeighbors. The rewritten FinalizeBunchEditMode then calls
 * PrepareExistingNeighbors, which runs the graph's cluster preparation only when a new node
 * touches a neighbor that needs it. Inside a batch, state payloads are cut to those carrying
 * serialized state, and any open scope is flushed before states are restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Game.Core.BunchEditing;
using Game.Core.Map.Simulation.Clustering;
using HarmonyLib;

namespace Shapez2Performance;

internal static class PlatformBuildingBatches
{
    internal const string DisableArgument = "--jallelio-perf-original-platform-batches";
    private const string OriginalClusterSplitArgument = "--jallelio-perf-original-platform-cluster-split";
    internal const string OriginalBuildingRestoreArgument = "--jallelio-perf-original-building-restore";
    /// <summary>
    /// PlatformsPerBatch is both the minimum Place count that starts a batch and the number of
    /// platforms that share one bunch-edit scope.
    /// </summary>
    private const int PlatformsPerBatch = 16;
    /// <summary>
    /// Because the field is thread-static, a batch started on one thread is never seen by patches
    /// running on another; it holds the batch of the innermost ExecutePlace call on this thread, or
    /// null.
    /// </summary>
    [ThreadStatic]
    private static BuildingBatch? _active;
    /// <summary>
    /// Non-null only while BuildingBatch.Flush disposes a scope; PrepareExistingNeighbors takes
    /// this as the signal to use its filtering path.
    /// </summary>
    [ThreadStatic]
    private static HashSet<SimulationNode>? _openNeighbors;
    /// <summary>
    /// These delegates are bound once in Install to the graph's non-public methods and cluster
    /// getters, so the hot paths call them without reflection.
    /// </summary>
    private static Action<SimulationGraph, SimulationNode, HashSet<SimulationNode>> _findNeighbors = null!;
    private static Action<SimulationGraph, SimulationNode> _prepareNeighbors = null!;
    private static Func<SimulationCluster, bool>? _hasValidOrder;
    private static Func<SimulationCluster, bool>? _hasValidChunks;
    private static AccessTools.FieldRef<SimulationGraph, bool> _updateBeforeModification = null!;
    private static bool _splitClusters;

    internal static void Install(Harmony harmony)
    {
        // Both command-line switches are checked by exact, case-sensitive match. When the cluster
        // switch is absent, splitting is enabled and its delegates are bound before any patch can
        // reach PlatformClusterSplit.
        _splitClusters = !Environment.GetCommandLineArgs()
            .Contains(OriginalClusterSplitArgument, StringComparer.Ordinal);
        if (_splitClusters)
        {
            PlatformClusterSplit.Bind();
        }

        // Each required target is looked up by its exact parameter list, and a missing one throws
        // at install time rather than leaving that patch out silently.
        var method = AccessTools.DeclaredMethod(
            typeof(ActionModifyIsland),
            nameof(ActionModifyIsland.ExecutePlace),
            [typeof(IInteractionMode), typeof(List<ActionModifyIsland.DeletePayload>)])
            ?? throw new MissingMethodException(
                typeof(ActionModifyIsland).FullName,
                nameof(ActionModifyIsland.ExecutePlace));
        // Begin runs as the prefix and End as the finalizer, so the batch is flushed and the outer
        // one restored even when ExecutePlace throws; the transpiler reroutes its state restore.
        harmony.Patch(
            method,
            new HarmonyMethod(typeof(PlatformBuildingBatches), nameof(Begin)),
            finalizer: new HarmonyMethod(typeof(PlatformBuildingBatches), nameof(End)),
            transpiler: new HarmonyMethod(
                typeof(PlatformBuildingBatches),
                nameof(FlushBeforeRestore)));

        var child = AccessTools.DeclaredMethod(
            typeof(ActionModifyIsland),
            nameof(ActionModifyIsland.TryPlaceBuildings),
            [typeof(IInteractionMode),
            typeof(IReadOnlyList<PlaceBuildingPayload>),
            typeof(int).MakeByRefType()])
            ?? throw new MissingMethodException(
                typeof(ActionModifyIsland).FullName,
                nameof(ActionModifyIsland.TryPlaceBuildings));
        // Each TryPlaceBuildings call counts as one platform.
        harmony.Patch(
            child,
            prefix: new HarmonyMethod(typeof(PlatformBuildingBatches), nameof(BeginChild)));

        var prepare = AccessTools.DeclaredMethod(
            typeof(ActionModifyIsland),
            "PreparePlacePayloadWithIslandId")
            ?? throw new MissingMethodException(
                typeof(ActionModifyIsland).FullName,
                "PreparePlacePayloadWithIslandId");
        harmony.Patch(
            prepare,
            prefix: new HarmonyMethod(typeof(PlatformBuildingBatches), nameof(CollectStates)));
        // Skipping empty state restores is optional and is turned off by its own switch.
        if (!Environment.GetCommandLineArgs()
            .Contains(OriginalBuildingRestoreArgument, StringComparer.Ordinal))
        {
            var restore = AccessTools.DeclaredMethod(
                typeof(ActionModifyBuildings),
                nameof(ActionModifyBuildings.ApplySerializedState));
            harmony.Patch(
                restore,
                prefix: new HarmonyMethod(
                    typeof(PlatformBuildingBatches),
                    nameof(HasStateToRestore)));
        }

        var graph = typeof(SimulationGraph);
        var findNeighbors = AccessTools.DeclaredMethod(graph, "FindConnectableNodes")
            ?? throw new MissingMethodException(
                graph.FullName,
                "FindConnectableNodes");
        var prepareNeighbors = AccessTools.DeclaredMethod(graph, "PrepareClustersConnectableToNewNodeForModification")
            ?? throw new MissingMethodException(
                graph.FullName,
                "PrepareClustersConnectableToNewNodeForModification");
        var finalize = AccessTools.DeclaredMethod(graph, "FinalizeBunchEditMode")
            ?? throw new MissingMethodException(
                graph.FullName,
                "FinalizeBunchEditMode");
        _findNeighbors = AccessTools.MethodDelegate<Action<SimulationGraph, SimulationNode, HashSet<SimulationNode>>>(findNeighbors);
        _prepareNeighbors = AccessTools.MethodDelegate<Action<SimulationGraph, SimulationNode>>(prepareNeighbors);
        _hasValidOrder = AccessTools.MethodDelegate<Func<SimulationCluster, bool>>(
            AccessTools.PropertyGetter(
                typeof(SimulationCluster), nameof(SimulationCluster.HasValidUpdateOrder)));
        _hasValidChunks = AccessTools.MethodDelegate<Func<SimulationCluster, bool>>(
            AccessTools.PropertyGetter(
                typeof(SimulationCluster), nameof(SimulationCluster.HasValidChunks)));
        // UpdateClustersBeforeModification is read through a field reference on every call, so
        // PrepareClusters sees its current value rather than one captured at install time.
        _updateBeforeModification = AccessTools.FieldRefAccess<SimulationGraph, bool>(
            "UpdateClustersBeforeModification");
        harmony.Patch(
            finalize,
            transpiler: new HarmonyMethod(
                typeof(PlatformBuildingBatches),
                nameof(SkipEmptyNeighborPreparation)));
    }

    private static void Begin(
        ActionModifyIsland __instance,
        ActionModifyIsland.Payload ___Data,
        out BuildingBatch? __state)
    {
        // The previous value goes into __state so that End can restore it, which keeps a nested
        // ExecutePlace call from clobbering an outer batch.
        __state = _active;
        // Only pure placements of at least 16 platforms are batched. Any deletion or a smaller
        // count yields null, which also hides an outer batch from this call's children. Example:
        // 20 places and 0 deletes give a batch; 20 places and 1 delete give null.
        _active = ___Data.Delete.Count == 0
            && ___Data.Place.Count >= PlatformsPerBatch
            ? new BuildingBatch(__instance)
            : null;
    }

    private static void BeginChild(ActionModifyIsland __instance)
    {
        var active = _active;
        // The instance check stops a TryPlaceBuildings call on a different action, run while this
        // batch is active, from being counted into it.
        if (active != null && active.Action == __instance)
        {
            active.BeginPlatform();
        }
    }

    private static void End(BuildingBatch? __state)
    {
        var active = _active;
        // The outer batch is put back before Flush, so a throw from Flush still leaves _active
        // pointing at the outer batch.
        _active = __state;
        active?.Flush();
    }

    private static IEnumerable<CodeInstruction> FlushBeforeRestore(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var apply = AccessTools.DeclaredMethod(
            typeof(ActionModifyBuildings),
            nameof(ActionModifyBuildings.ApplySerializedState));
        // The call must appear exactly once. Zero or several matches throw, so the wrong call is
        // never redirected.
        var index = code.FindIndex(op => op.Calls(apply));
        if (index < 0 || code.Count(op => op.Calls(apply)) != 1)
        {
            throw new InvalidOperationException("找不到平台蓝图恢复建筑状态的调用。");
        }

        // Only the operand changes, so RestoreState must keep the same static parameter list as
        // ApplySerializedState to consume the same stack values.
        code[index].operand = AccessTools.DeclaredMethod(
            typeof(PlatformBuildingBatches),
            nameof(RestoreState));
        return code;
    }

    private static IEnumerable<CodeInstruction> SkipEmptyNeighborPreparation(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var prepare = AccessTools.DeclaredMethod(
            typeof(SimulationGraph),
            "PrepareClustersConnectableToNewNodeForModification");
        var index = code.FindIndex(op => op.Calls(prepare));
        if (index < 0 || code.Count(op => op.Calls(prepare)) != 1)
        {
            throw new InvalidOperationException("找不到模拟图批处理中的相邻簇准备步骤。");
        }

        // The replaced call targets an instance method, so the graph receiver already on the stack
        // becomes PrepareExistingNeighbors' first argument. The opcode is set to Call because a
        // static target cannot be reached through callvirt.
        code[index].opcode = OpCodes.Call;
        code[index].operand = AccessTools.DeclaredMethod(
            typeof(PlatformBuildingBatches),
            nameof(PrepareExistingNeighbors));
        return code;
    }

    private static void PrepareExistingNeighbors(SimulationGraph graph, SimulationNode node)
    {
        var neighbors = _openNeighbors;
        // Outside a batch flush, this behaves exactly like the graph's own method.
        if (neighbors == null)
        {
            _prepareNeighbors(graph, node);
            return;
        }

        // FindConnectableNodes fills the shared set with the new node's neighbors.
        _findNeighbors(graph, node, neighbors);
        // With splitting on, preparation runs only if some neighbor cluster is stale; with it off,
        // it runs whenever the node has any neighbor. A node with no neighbors never triggers
        // preparation.
        var prepare = _splitClusters
            ? PrepareClusters(graph, neighbors)
            : neighbors.Count != 0;
        // The set is emptied before preparing, so the next node in this flush starts from an empty
        // set even if preparation throws.
        neighbors.Clear();
        if (prepare)
        {
            _prepareNeighbors(graph, node);
        }
    }

    private static bool PrepareClusters(
        SimulationGraph graph,
        HashSet<SimulationNode> neighbors)
    {
        var updateBeforeModification = _updateBeforeModification(graph);
        var rebuild = false;
        foreach (var neighbor in neighbors)
        {
            // Splitting can move the neighbor into a new cluster, so the cluster is read only
            // after Prepare has run.
            PlatformClusterSplit.Prepare(graph, neighbor.Cluster);
            var cluster = neighbor.Cluster;
            // A cluster needs rebuilding if its update order or chunks are invalid, or if the
            // graph requests pre-modification updates and the simulation has moved past the
            // cluster's time. The loop does not stop at the first hit, so every neighbor cluster
            // still gets its split attempt.
            if (!_hasValidOrder!(cluster)
                || !_hasValidChunks!(cluster)
                || (updateBeforeModification && graph.SimulationTime > cluster.ClusterTime))
            {
                rebuild = true;
            }
        }

        return rebuild;
    }

    private static void RestoreState(
        IMapModel map,
        IReadOnlyCollection<PlaceBuildingPayload> payload)
    {
        // Any open scope is flushed before states are applied. The batch stays active, so later
        // platforms start a fresh scope.
        _active?.Flush();
        ActionModifyBuildings.ApplySerializedState(map, payload);
    }

    private static bool HasStateToRestore(
        IReadOnlyCollection<PlaceBuildingPayload> __1)
    {
        // Outside a batch, the game method always runs.
        if (_active == null)
        {
            return true;
        }

        // Inside a batch, the restore is skipped unless at least one payload carries serialized
        // state; an empty collection also skips it.
        foreach (var payload in __1)
        {
            if (payload.SerializedState != null)
            {
                return true;
            }
        }

        return false;
    }

    private static bool CollectStates(
        ActionModifyIsland __instance,
        IEnumerable<PlaceBuildingPayload> __0,
        IslandId __1,
        ref List<PlaceBuildingPayload>? __result)
    {
        var batch = _active;
        // With no batch, or for calls from another action, the game method runs as usual.
        if (batch == null || batch.Action != __instance)
        {
            return true;
        }

        // Within the batch, only payloads with serialized state are kept, each rebuilt with the
        // supplied island id. Returning false skips the game method and makes __result this
        // filtered list, which is empty if no payload has state.
        var states = new List<PlaceBuildingPayload>();
        foreach (var payload in __0)
        {
            var built = payload;
            if (built.SerializedState != null)
            {
                states.Add(new PlaceBuildingPayload(
                    __1,
                    built.Definition,
                    built.Configuration,
                    ref built.Transform_I,
                    built.SerializedState,
                    built.AdditionalDataSavegameVersion,
                    built.ForceAllowPlace));
            }
        }

        __result = states;
        return false;
    }

    /// <summary>
    /// Owns the bunch-edit scope shared by up to 16 consecutive platforms of one action, and the
    /// neighbor set lent to PrepareExistingNeighbors while that scope closes.
    /// </summary>
    private sealed class BuildingBatch(ActionModifyIsland action)
    {
        internal readonly ActionModifyIsland Action = action;
        private BunchEditScope _scope;
        private int _platforms;
        private readonly HashSet<SimulationNode> _neighbors = [];

        internal void BeginPlatform()
        {
            // Example with 40 platforms: calls 1, 17 and 33 open scopes, calls 17 and 33 first
            // flush the full previous scope, and End flushes the last 8.
            if (_platforms == PlatformsPerBatch)
            {
                Flush();
            }

            if (_platforms == 0)
            {
                _scope = Action.Map.StartBunchEdit();
            }

            _platforms++;
        }

        internal void Flush()
        {
            if (_platforms == 0)
            {
                return;
            }

            // The counter is zeroed before disposing, so a throw from Dispose cannot lead to the
            // same scope being disposed again.
            _platforms = 0;
            // The previous value is saved and restored in finally, so nested flushes each lend
            // their own set and none is left exposed after an exception.
            var outerNeighbors = _openNeighbors;
            _openNeighbors = _neighbors;
            try
            {
                _scope.Dispose();
            }
            finally
            {
                _neighbors.Clear();
                _openNeighbors = outerNeighbors;
            }
        }
    }
}
