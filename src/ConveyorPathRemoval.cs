/*
 * Defers conveyor tile removals made while a platform is deleted in a bulk removal. Where every
 * tile of a path of at least four belts on that platform was deferred, it deletes the path with
 * one call. A DeleteIsland prefix opens a thread-static PlatformRemoval, and the rewritten
 * TerminateBuildingOffer routes conveyor terminations into it. Pending tiles are flushed before
 * the island-removed event, before a lookup of a deferred path's tile, before any building is
 * added to the same layout, and in the finalizer. Partly removed paths are replayed tile by tile,
 * and paths reaching other platforms are never deferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Game.Content.BuildingPath;
using Game.Content.BuildingPath.Simulation;
using Game.Core.Coordinates;
using HarmonyLib;

#pragma warning disable SPZET001

namespace Shapez2Performance;

/// <summary>
/// 官方在拆除传送带时会逐格触发路径分离，两侧剩余部分则会再次合并成新的完整路径。整条拆除表示这些正向重建
/// 都将被丢弃，因此改在平台稳定后注销完整路径。注销复用官方的删除方法。
/// </summary>
internal static class ConveyorPathRemoval
{
    internal const string DisableArgument = "--jallelio-perf-original-conveyor-removal";
    /// <summary>
    /// Shorter paths are never deferred and keep the game's per-tile handling.
    /// </summary>
    private const int MinimumPathLength = 4;
    /// <summary>
    /// Removal for the DeleteIsland call running on this thread, or null. Nested calls save and
    /// restore it through Harmony state.
    /// </summary>
    [ThreadStatic] private static PlatformRemoval? _platform;
    /// <summary>
    /// Bound in Install to non-public members of the generic path system and its PathByPosition
    /// map, and used with ! afterwards.
    /// </summary>
    private static Action<ConveyorSimulationSystem, ConnectableConveyorSimulation>? _deletePath;
    private static Action<ConveyorSimulationSystem, BuildingInstance>? _removeTile;
    private static Func<ConveyorSimulationSystem, Dictionary<GlobalTileCoordinate, ConnectableConveyorSimulation>>? _getPaths;

    internal static int BatchedPaths { get; private set; }
    internal static int BatchedBuildings { get; private set; }

    /// <summary>
    /// All delegates are bound before patching, so a missing member throws while nothing is patched
    /// yet. If a Patch call fails, every patch method in the table is unpatched from its target and
    /// the exception is rethrown.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        var path = typeof(BuildingPathSimulationSystem<ConnectableConveyorSimulation, BuildingItemInput,
            BuildingItemOutput>);
        _deletePath = AccessTools.MethodDelegate<Action<ConveyorSimulationSystem, ConnectableConveyorSimulation>>(
            Method(path, "DeletePath"));
        _removeTile = AccessTools.MethodDelegate<Action<ConveyorSimulationSystem, BuildingInstance>>(
            Method(path, "RemoveBuildingFromPath"));
        var pathField = AccessTools.FieldRefAccess<ConveyorSimulationSystem,
            Dictionary<GlobalTileCoordinate, ConnectableConveyorSimulation>>("PathByPosition");
        _getPaths = system => pathField(system);
        var owner = typeof(ConveyorPathRemoval);
        var targets = new (System.Reflection.MethodInfo Target, string? Prefix, string? Transpiler, string? Finalizer)[]
        {
            (Method(typeof(Simulator), nameof(Simulator.TerminateBuildingOffer)), null, nameof(UsePathRemoval), null),
            (Method(typeof(Map), nameof(Map.DeleteIsland)), nameof(Begin), nameof(FinishBeforeIslandEvent), nameof(End)),
            (Method(typeof(Simulator), nameof(Simulator.TryFindTileSimulation)), nameof(FlushBeforeLookup), null, null),
            (Method(typeof(MapLayout), nameof(MapLayout.AddBuilding)), nameof(FlushBeforeAdd), null, null)
        };
        try
        {
            foreach (var target in targets)
                harmony.Patch(target.Target,
                    prefix: target.Prefix is null ? null : new HarmonyMethod(owner, target.Prefix),
                    transpiler: target.Transpiler is null ? null : new HarmonyMethod(owner, target.Transpiler),
                    finalizer: target.Finalizer is null ? null : new HarmonyMethod(owner, target.Finalizer));
        }
        catch
        {
            foreach (var target in targets)
                foreach (var name in new[] { target.Prefix, target.Transpiler, target.Finalizer })
                    if (name is not null)
                        harmony.Unpatch(target.Target, Method(owner, name));
            throw;
        }
    }

    private static System.Reflection.MethodInfo Method(Type type, string name) =>
        AccessTools.DeclaredMethod(type, name) ?? throw new MissingMethodException(type.FullName, name);

    /// <summary>
    /// Flushes the enclosing removal first. It then opens a new one only for a bulk removal whose
    /// island id resolves; otherwise terminations inside take the original path.
    /// </summary>
    private static void Begin(Map __instance, in IslandId __0, out PlatformRemoval? __state)
    {
        __state = _platform;
        _platform?.Flush();
        _platform = BlueprintRemoval.IsBulkRemoval && __instance.TryGetIsland(in __0, out var island)
            ? new PlatformRemoval(__instance.Layout, island) : null;
    }

    /// <summary>
    /// Harmony finalizer: an exception switches the flush to recovery, and the finally restores the
    /// enclosing removal even if the flush throws.
    /// </summary>
    private static void End(PlatformRemoval? __state, Exception? __exception)
    {
        try
        {
            if (_platform is { } active)
                active.Flush(__exception is not null);
        }
        finally
        {
            _platform = __state;
        }
    }

    /// <summary>
    /// Flushes only when the looked-up tile belongs to a path deferred on this layout, so the
    /// lookup sees the deferred removals applied.
    /// </summary>
    private static void FlushBeforeLookup(in GlobalTileCoordinate __0, IReadOnlyMapLayout ___Layout)
    {
        if (_platform is { } active && ReferenceEquals(___Layout, active.Layout))
            active.FlushForLookup(in __0);
    }

    /// <summary>
    /// An addition on the same layout settles every deferred removal first.
    /// </summary>
    private static void FlushBeforeAdd(MapLayout __instance)
    {
        if (_platform is { } active && ReferenceEquals(__instance, active.Layout))
            active.Flush();
    }

    /// <summary>
    /// Redirects the second of exactly two BuildingOfferIsTerminated calls to TerminateOffer. Its
    /// static signature puts the system first and then the same arguments, so the stack already
    /// matches and only the opcode and operand change. Any other call count throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> UsePathRemoval(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var original = Method(typeof(IBuildingTenantSimulationSystem), nameof(IBuildingTenantSimulationSystem.BuildingOfferIsTerminated));
        var calls = list.Where(op => op.Calls(original)).ToArray();
        if (calls.Length != 2)
            throw new InvalidOperationException("找不到建筑模拟系统的注销调用。");
        calls[1].opcode = OpCodes.Call;
        calls[1].operand = Method(typeof(ConveyorPathRemoval), nameof(TerminateOffer));
        return list;
    }

    /// <summary>
    /// Inserts FinishPlatform before the single load of _OnBeforeIslandRemoved and moves that
    /// instruction's labels onto it, so branches to the event also flush first.
    /// </summary>
    private static IEnumerable<CodeInstruction> FinishBeforeIslandEvent(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var removalEvent = AccessTools.DeclaredField(typeof(Map), "_OnBeforeIslandRemoved");
        var index = list.FindIndex(op => op.LoadsField(removalEvent));
        if (index < 0 || list.Count(op => op.LoadsField(removalEvent)) != 1)
            throw new InvalidOperationException("找不到平台移除通知的位置。");
        var finish = new CodeInstruction(OpCodes.Call, Method(typeof(ConveyorPathRemoval), nameof(FinishPlatform)));
        finish.labels.AddRange(list[index].labels);
        list[index].labels.Clear();
        list.Insert(index, finish);
        return list;
    }

    private static void FinishPlatform() => _platform?.Flush();

    /// <summary>
    /// Returning true without calling the system reports the tile terminated while its path stays
    /// whole until Flush. Other systems, other layouts and refused tiles use the original call.
    /// </summary>
    private static bool TerminateOffer(IBuildingTenantSimulationSystem system, in BuildingInstance building,
        IReadOnlyMapLayout layout, in SimulationSystemPropagationHandle propagation)
    {
        if (_platform is { } active && ReferenceEquals(layout, active.Layout)
            && system is ConveyorSimulationSystem conveyor && active.Defer(conveyor, in building))
            return true;
        return system.BuildingOfferIsTerminated(in building, layout, in propagation);
    }

    private sealed class PlatformRemoval(IReadOnlyMapLayout layout, IslandInstance island)
    {
        internal readonly IReadOnlyMapLayout Layout = layout;
        private readonly IslandInstance _island = island;
        private Dictionary<ConnectableConveyorSimulation, DeferredPath>? _paths;
        private List<(DeferredPath Path, BuildingInstance Building)>? _deferred;
        /// <summary>
        /// Blocks deferring and nested flushes while deferred removals are being applied.
        /// </summary>
        private bool _flushing;
        private ConveyorSimulationSystem? _system;

        /// <summary>
        /// The first tile of a path checks that all its buildings lie on chunks whose island shares
        /// the deleted island's State. A path reaching another platform is not recorded, so each of
        /// its tiles is refused. Accepted tiles are listed in order and counted per path: deleting
        /// all tiles of an 8-belt path gives Count 8.
        /// </summary>
        internal bool Defer(ConveyorSimulationSystem system, in BuildingInstance building)
        {
            if (_flushing || !_getPaths!(system).TryGetValue(building.Transform.Position, out var path)
                || path.Buildings.Count < MinimumPathLength)
                return false;

            _paths ??= new();
            if (!_paths.TryGetValue(path, out var deferredPath))
            {
                foreach (var occupied in path.Buildings)
                    if (!Layout.TryGetIsland(occupied.Transform.Position.ToChunkCoordinate(), out var candidate)
                        || !ReferenceEquals(candidate.State, _island.State))
                        return false;
                deferredPath = new(system, path);
                _paths.Add(path, deferredPath);
                _system = system;
            }
            (_deferred ??= new()).Add((deferredPath, building));
            deferredPath.Count++;
            return true;
        }

        /// <summary>
        /// Nothing happens unless deferred paths exist and the position maps to one of them.
        /// </summary>
        internal void FlushForLookup(in GlobalTileCoordinate position)
        {
            if (_flushing || _system is not { } system)
                return;
            if (_paths is { Count: > 0 } paths && _getPaths!(system).TryGetValue(position, out var path)
                && paths.ContainsKey(path))
                Flush();
        }

        /// <summary>
        /// A path whose Count equals its building count is deleted once, and later entries skip it.
        /// Otherwise each tile is replayed through RemoveBuildingFromPath, and Replaying keeps the
        /// path per-tile for the rest of the flush. Recovery never deletes a whole path and replays
        /// a tile only if the layout no longer holds a building with the same State at its
        /// position.
        /// </summary>
        internal void Flush(bool recovering = false)
        {
            if (_flushing || _deferred is not { Count: > 0 } deferred)
                return;
            _flushing = true;
            try
            {
                foreach (var (deferredPath, building) in deferred)
                {
                    if (deferredPath.Removed)
                        continue;
                    // 异常恢复必须沿平台快照回退；部分拆除本身合法时也走原始的逐格处理。
                    if (!recovering && deferredPath.Count == deferredPath.Path.Buildings.Count
                        && !deferredPath.Replaying)
                    {
                        _deletePath!(deferredPath.System, deferredPath.Path);
                        BatchedPaths++;
                        BatchedBuildings += deferredPath.Count;
                        deferredPath.Removed = true;
                    }
                    else if (!recovering || !Layout.TryGetBuilding(in building.Transform.Position, out var occupant)
                        || !ReferenceEquals(occupant.State, building.State))
                    {
                        deferredPath.Replaying = true;
                        _removeTile!(deferredPath.System, building);
                    }
                }
            }
            finally
            {
                deferred.Clear();
                _paths?.Clear();
                _system = null;
                _flushing = false;
            }
        }
    }

    private sealed class DeferredPath(ConveyorSimulationSystem system, ConnectableConveyorSimulation path)
    {
        internal readonly ConveyorSimulationSystem System = system;
        internal readonly ConnectableConveyorSimulation Path = path;
        internal int Count;
        internal bool Removed;
        internal bool Replaying;
    }
}
