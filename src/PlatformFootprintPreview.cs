/*
 * Harmony patches that keep large island-blueprint previews cheap. While a blueprint placement is
 * unconfirmed, island processing emits platforms without their buildings. The cost comes from a
 * cached per-building allowability scan, and every drawer except the platform drawer receives
 * empty data. A confirmation counts only if the confirm press began over a preview that has
 * platforms; after that, buildings expand and the deferred path-upgrade and replacement processors
 * run. Thread-static flags carry state between patches: _footprintsOnly covers one Process call,
 * and _confirmedRunner lasts from scheduling an action to the end of that runner's Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Core.Collections.Scoped;
using Core.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprints;
using Game.Core.Coordinates;
using Game.Core.Map.Layout.Model;
using Game.Core.Map.Model;
using Game.Core.Map.Simulation;
using Game.Core.Mode;
using Game.Interaction;
using Game.Interaction.EntitiesPlacement;
using Game.Interaction.EntitiesPlacement.BlueprintPlacement;
using Game.Interaction.EntitiesPlacement.PlacerBuilders;
using Game.Interaction.EntitiesPlacement.PlacerBuilders.Processors;
using Game.Logic;
using Game.Placement;
using Game.Placement.Data;
using Game.Placement.Processing;
using HarmonyLib;

namespace Shapez2Performance;

/// <summary>预览时只呈现平台；确认蓝图点击后恢复建筑，并延后仅在确认时使用的路径结果。</summary>
internal static class PlatformFootprintPreview
{
    internal const string DisableArgument = "--jallelio-perf-original-platform-preview";
    /// <summary>
    /// Platform count at which a preview counts as large: path upgrades and layout staging are
    /// skipped, drawers are simplified and decorations are turned off.
    /// </summary>
    internal const int SimplifyAtPlatformCount = 128;

    /// <summary>
    /// Building count at which allowability checks are memoized per definition and layer, and at
    /// which a scheduled placement marks its runner as confirmed.
    /// </summary>
    private const int MinimumBuildings = 10_000;
    /// <summary>
    /// Keyed by the results array handed to CachedBuildingBlueprintData, so a lookup succeeds only
    /// with that same array instance; entries go away when the array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PlacementAllowability[], PlatformBlueprintData> CachedBlueprints = new();
    /// <summary>
    /// Per-input click state, keyed by the placement input object itself.
    /// </summary>
    private static readonly ConditionalWeakTable<BlueprintPlacementInput<GlobalChunkCoordinate>, PreviewClick> PreviewClicks = new();
    /// <summary>
    /// Direct reference to the placer's private processor list, so list entries can be replaced in
    /// place.
    /// </summary>
    private static readonly AccessTools.FieldRef<ModularEntityPlacer<FlatPlacementData>, List<IPlacementProcessor>> Processors =
        AccessTools.FieldRefAccess<ModularEntityPlacer<FlatPlacementData>, List<IPlacementProcessor>>("_PlacementProcessors");
    /// <summary>
    /// Open-instance delegate: the first argument is the computer the check runs on.
    /// </summary>
    private static Func<BlueprintBuildingStaticAllowabilityCacheComputer, BuildingBlueprint.Entry, PlacementAllowability> _checkBuilding;
    /// <summary>
    /// Set by Begin and restored by End around each Process call; read by IncludeBuildings on the
    /// same thread.
    /// </summary>
    [ThreadStatic] private static bool _footprintsOnly;
    /// <summary>
    /// Set only on the thread that scheduled the action; cleared by the runner's Update finalizer.
    /// </summary>
    [ThreadStatic] private static EntityPlacementRunner _confirmedRunner;

    /// <summary>补丁是否已安装。</summary>
    internal static bool Enabled { get; private set; }

    internal static void Install(Harmony harmony)
    {
        // Every lookup here throws before any patch is applied, so a missing target leaves the
        // game untouched.
        var starterType = typeof(GameSessionOrchestrator).Assembly.GetType("BlueprintStarter") ?? throw new TypeLoadException("BlueprintStarter");
        var placer = AccessTools.DeclaredMethod(starterType, "CreateBlueprintPlacer", [typeof(IAnnotatedBlueprint)]) ??
            throw new MissingMethodException(starterType.FullName, "CreateBlueprintPlacer");
        var processorType = typeof(IslandBlueprintProcessor);
        // Single throws unless exactly one private instance overload with ten parameters exists.
        var processor = processorType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(method => method.Name == "AddIslandBlueprintToPlacementData" && method.GetParameters().Length == 10);
        var allowabilityType = typeof(BlueprintBuildingStaticAllowabilityCacheComputer);
        _checkBuilding = AccessTools.MethodDelegate<Func<BlueprintBuildingStaticAllowabilityCacheComputer, BuildingBlueprint.Entry, PlacementAllowability>>(
            AccessTools.DeclaredMethod(allowabilityType, "CheckBuildingAllowability") ?? throw new MissingMethodException(allowabilityType.FullName, "CheckBuildingAllowability"), null, true);
        // If the transpiler cannot find its pattern it throws, Install stops, and Enabled stays
        // false.
        harmony.Patch(processor, transpiler: new(typeof(PlatformFootprintPreview), nameof(DelayBuildings)));
        harmony.Patch(AccessTools.DeclaredMethod(processorType, "Process"), prefix: new(typeof(PlatformFootprintPreview), nameof(Begin)),
            finalizer: new(typeof(PlatformFootprintPreview), nameof(End)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(BlueprintCostPlacementProcessor), "Process"), prefix: new(typeof(PlatformFootprintPreview), nameof(UseCachedCost)));
        harmony.Patch(placer, postfix: new(typeof(PlatformFootprintPreview), nameof(ConfigurePlatformPlacer)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(CompletePlacementTracker), "Track"), prefix: new(typeof(PlatformFootprintPreview), nameof(RequirePreviewClick)));
        harmony.Patch(AccessTools.DeclaredMethod(allowabilityType, "ComputeData"), prefix: new(typeof(PlatformFootprintPreview), nameof(CacheBuildingAllowability)));
        var runner = typeof(EntityPlacementRunner);
        harmony.Patch(AccessTools.DeclaredMethod(runner, "ExecutePlacementAction"),
            postfix: new(typeof(PlatformFootprintPreview), nameof(MarkScheduledPlacement)));
        harmony.Patch(AccessTools.DeclaredMethod(runner, "ModifyLayoutWithPlacementData"), prefix: new(typeof(PlatformFootprintPreview), nameof(SkipCommittedPreview)));
        harmony.Patch(AccessTools.DeclaredMethod(runner, "Update"), finalizer: new(typeof(PlatformFootprintPreview), nameof(ClearScheduledPlacement)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityPlacementDrawer), "UpdatePlacementDataForAllDrawers"),
            prefix: new(typeof(PlatformFootprintPreview), nameof(UpdatePlatformDrawer)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(PlacementIslandsDrawer), "SetNewPlacementData"), prefix: new(typeof(PlatformFootprintPreview), nameof(ColorPlatformWarnings)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(IslandsPreviewDrawer), "Draw"), prefix: new(typeof(PlatformFootprintPreview), nameof(SkipPreviewDecorations)));
        PlatformDetailPreview.Install(harmony);
        // Reached only after every patch call returned.
        Enabled = true;
    }

    // 记录刚排入大量建筑且不删除任何平台的放置动作所属的 runner。
    private static void MarkScheduledPlacement(EntityPlacementRunner __instance, IPlayerAction __result, PlayerActionManager ___PlayerActions, IPlacementData ___CurrentPlacementData)
    {
        // Marks the runner only for a scheduled island change that deletes nothing and holds at
        // least 10,000 buildings; every other action leaves the mark untouched.
        if (__result is not ActionModifyIsland { Data.Delete.Count: 0 } ||
            ___CurrentPlacementData is not IFlatPlacementData { Buildings.Count: >= MinimumBuildings } || !___PlayerActions.IsActionScheduled(__result))
            return;
        _confirmedRunner = __instance;
    }

    /// <summary>已确认的 runner 不再修改布局；大预览只清空暂存地图。</summary>
    private static bool SkipCommittedPreview(EntityPlacementRunner __instance, IPlacementData __0, IEntityPlacer ___CurrentPlacer, StagingPlacementMapExtender ___LazyStagingPlacementMap)
    {
        // Returning false skips the original layout change for the marked runner for the rest of
        // its current Update.
        if (_confirmedRunner == __instance) return false;
        if (___CurrentPlacer is null || !IsLargePreview(__0, ___CurrentPlacer.PlacementInput)) return true;
        // Clearing the staging map drops any earlier staged layout, so stale content is not shown
        // under a footprint-only preview.
        ___LazyStagingPlacementMap.Clear();
        return false;
    }

    /// <summary>只匹配本处理器写入的大预览：有平台、无建筑、仍处于预览。</summary>
    private static bool IsLargePreview(IPlacementData data, PlacementInputHolder input) =>
        data is IFlatPlacementData { Islands.Count: >= SimplifyAtPlatformCount, Buildings.Count: 0 } && IsPreview(input);

    /// <summary>
    /// Prefix on the drawer update. It feeds the detail preview for unconfirmed footprint-only
    /// data, then either lets the original run or sends the real data to the platform drawer alone.
    /// </summary>
    private static bool UpdatePlatformDrawer(EntityPlacementDrawer __instance, IPlacementData __0, PlacementInputHolder __1,
        IPlacementDrawer[] ___PlacementDrawers, ILogger ___Logger)
    {
        var selectedBlueprint = __1.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> selected);
        // The detail preview needs cached blueprint data and footprint-only data with at least one
        // platform; otherwise it is cleared.
        if (selectedBlueprint && !selected.Confirmed && __0 is IFlatPlacementData { Islands.Count: > 0, Buildings.Count: 0 } flatData &&
            GetCachedBlueprint(__0) is { } preview)
            PlatformDetailPreview.SetPlacement(__instance, flatData, selected, preview, CountCopies(selected, preview.Dimensions));
        else PlatformDetailPreview.ClearPlacement(__instance);
        // The non-short-circuit & binds tighter than &&, so this reads (runner marked & blueprint
        // selected) && confirmed. The original runs unless that holds or the data is a large
        // preview.
        if (!(_confirmedRunner is not null & selectedBlueprint && selected.Confirmed) && !IsLargePreview(__0, __1)) return true;
        // 平台绘制器保留原始数据，其余绘制器收到空数据。
        using var emptyData = new FlatPlacementData(___Logger);
        foreach (var drawer in ___PlacementDrawers)
        {
            // Each drawer is isolated, so one drawer throwing is logged and the rest still receive
            // their data.
            try
            {
                if (drawer is PlacementIslandsDrawer) drawer.SetNewPlacementData(__0, __1);
                else drawer.SetNewPlacementData(emptyData, default);
            }
            catch (Exception exception) { ___Logger.Exception?.LogException(exception); }
        }
        return false;
    }

    /// <summary>确认前只把下单后会被拒绝的平台染为红色；确认后保留原版逐建筑颜色。</summary>
    private static bool ColorPlatformWarnings(IPlacementData __0, PlacementInputHolder __1, List<IslandPreviewRenderData> ___DrawData)
    {
        // Falls back to the original when the input is not an unconfirmed blueprint, when the cost
        // is unaffordable, or when no platform had a blocked building (the blocked array is then
        // null).
        if (!__1.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> selected) || selected.Confirmed || !__0.CanAfford ||
            GetCachedBlueprint(__0) is not { PlatformsWithBlockedBuildings: not null } cache)
            return true;
        // Example: 3 source platforms and 2 copies give total 6; placement index 4 maps to source
        // platform 4 % 3 = 1. Indices outside 0..total-1 keep their own allowability. The long
        // type keeps the product from overflowing int.
        var total = (long)cache.PlatformsWithBlockedBuildings.Length * CountCopies(selected, cache.Dimensions);
        ___DrawData.Clear();
        using var scoped = ScopedHashSet.Get<IslandPlacement>();
        __0.GetAllIslands(scoped);
        foreach (var platform in scoped)
        {
            var index = platform.PlacementIndex;
            var allowability = index >= 0 && index < total && cache.PlatformsWithBlockedBuildings[index % cache.PlatformsWithBlockedBuildings.Length]
                ? PlacementAllowability.Blocked
                : platform.PlacementAllowability;
            ___DrawData.Add(new(platform.Descriptor, allowability));
        }
        return false;
    }

    /// <summary>平台数达到阈值时跳过预览装饰。</summary>
    private static void SkipPreviewDecorations(IReadOnlyList<IslandPreviewRenderData> __2, ref bool __3, ref bool __4, ref bool __5)
    {
        // Decorations are turned off only when the count reaches the threshold and all three flags
        // are true; if any flag is already false, none are changed.
        if (__2.Count >= SimplifyAtPlatformCount & __3 & __4 & __5)
            (__3, __4, __5) = (false, false, false);
    }

    /// <summary>Update 结束后清除本 runner 的确认标记。</summary>
    private static void ClearScheduledPlacement(EntityPlacementRunner __instance)
    {
        // As a finalizer this runs even when Update throws, so the mark never survives into
        // another Update.
        if (_confirmedRunner == __instance) _confirmedRunner = null;
    }

    private static bool IsPreview(PlacementInputHolder input) => input.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> selected) && !selected.Confirmed;

    /// <summary>
    /// Prefix on IslandBlueprintProcessor.Process. The saved value goes to End through Harmony's
    /// __state.
    /// </summary>
    private static void Begin(PlacementInputHolder __1, out bool __state)
    {
        // Process 可能重入；保存进入时的状态，结束时恢复。
        __state = _footprintsOnly;
        _footprintsOnly = IsPreview(__1);
    }

    /// <summary>
    /// As a finalizer, this restores the flag even if Process throws.
    /// </summary>
    private static void End(bool __state) => _footprintsOnly = __state;

    // 原版读取该字段两次；第一次读取后紧跟展开建筑的条件分支。
    private static IEnumerable<CodeInstruction> DelayBuildings(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var buildings = AccessTools.DeclaredField(typeof(IslandBlueprint.Entry), nameof(IslandBlueprint.Entry.BuildingBlueprint));
        // The pattern check requires exactly two loads of the field and a brfalse right after the
        // first; anything else throws. Only that first load gets wrapped, and the second load is
        // left as it is.
        var index = code.FindIndex(op => op.LoadsField(buildings));
        if (index < 0 || code.Count(op => op.LoadsField(buildings)) != 2 ||
            code[index + 1].opcode != OpCodes.Brfalse && code[index + 1].opcode != OpCodes.Brfalse_S)
            throw new InvalidOperationException("找不到平台预览展开建筑的分支。");
        // The inserted call pops the loaded BuildingBlueprint and pushes a bool, so the existing
        // brfalse skips building expansion whenever IncludeBuildings returns false.
        code.Insert(index + 1, new(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PlatformFootprintPreview), nameof(IncludeBuildings))));
        return code;
    }

    // 把栈上的字段值替换为“确认后才展开”的布尔值。
    private static bool IncludeBuildings(BuildingBlueprint buildings) => buildings is not null && !_footprintsOnly;

    /// <summary>预览时用缓存的可放置建筑数计算蓝图点费用。</summary>
    private static bool UseCachedCost(IPlacementData __0, PlacementInputHolder __1, DifficultyGameParameters ___GameDifficulty, BlueprintCurrencyManager ___BlueprintCurrencyManager)
    {
        // Runs the original cost computation when confirmed or when no cache is attached to this
        // data.
        if (!IsPreview(__1) || GetCachedBlueprint(__0) is not { } cached) return true;
        var placements = CountCopies(__1.As<BlueprintPlacementInput<GlobalChunkCoordinate>>(), cached.Dimensions);
        __0.CostBlueprintPoints = true;
        // BuildingCount holds only the buildings that will be placed. Example: 12,000 placeable
        // buildings × 4 copies are priced as 48,000 buildings.
        __0.BlueprintCost = (cached.BuildingCount * placements).ComputeCost(___GameDifficulty);
        __0.CanAffordBlueprintCost = ___BlueprintCurrencyManager.BlueprintCurrency >= __0.BlueprintCost;
        return false;
    }

    /// <summary>把源蓝图的母块范围转换为输入循环修改后的实际母块数量。</summary>
    private static int CountCopies(BlueprintPlacementInput<GlobalChunkCoordinate> input, ChunkDimensions dimensions)
    {
        // Each axis counts whole blueprint lengths in the dragged span plus the starting copy,
        // using integer division.
        var span = input.EndPosition - input.StartPosition;
        var rotated = input.Rotation is GridRotation.RotateCW or GridRotation.RotateCCW;
        // Example: dimensions (2,3,1) and span (4,6,0) give (4/2+1)×(6/3+1)×(0/1+1) = 9 copies.
        // Rotated by a quarter turn, x and y swap divisors: (4/3+1)×(6/2+1)×1 = 8.
        return (Math.Abs(span.x) / (rotated ? dimensions.y : dimensions.x) + 1) *
            (Math.Abs(span.y) / (rotated ? dimensions.x : dimensions.y) + 1) *
            (Math.Abs(span.z) / dimensions.z + 1);
    }

    /// <summary>读取附加在放置数据上的缓存蓝图结果；未缓存时返回 null。</summary>
    private static PlatformBlueprintData GetCachedBlueprint(IPlacementData data) =>
        data.AdditionalData.TryGetUniqueDataAttached<ICachedBuildingBlueprintData<PlacementAllowability>>(
            MultipleAdditionalDataOutcome.ReturnFirstFound, out var allowability) &&
        CachedBlueprints.TryGetValue(allowability.Data, out var cached) ? cached : null;

    /// <summary>
    /// Prefix replacing ComputeData for island blueprints; other blueprints run the original. It
    /// fills one flat allowability array across all platforms and registers the summary for later
    /// lookups.
    /// </summary>
    private static bool CacheBuildingAllowability(BlueprintBuildingStaticAllowabilityCacheComputer __instance, IBlueprint __0, ref ICachedBlueprintData __result)
    {
        if (__0 is not IslandBlueprint island) return true;
        // At 10,000 or more buildings, results are memoized by definition and layer. Below that,
        // grouped is null and every building is checked on its own.
        var grouped = island.BuildingCount >= MinimumBuildings ? new Dictionary<(IBuildingDefinition Building, int Layer), PlacementAllowability>() : null;
        var results = new PlacementAllowability[island.BuildingCount];
        // offsets[i] is where platform i's buildings start in results. Example: platforms with 5,
        // 0 and 3 buildings give offsets [0,5,5] and 8 results.
        var offsets = new int[island.Entries.Length];
        // Allocated only when some building won't be placed, so it stays null for a fully
        // placeable blueprint.
        bool[] blocked = null;
        var buildings = 0;
        var allowed = 0;
        for (var platformIndex = 0; platformIndex < island.Entries.Length; platformIndex++)
        {
            offsets[platformIndex] = buildings;
            var platformBuildings = island.Entries[platformIndex].BuildingBlueprint;
            // A platform without buildings keeps its offset but adds no entries.
            if (platformBuildings is null) continue;
            foreach (var entry in platformBuildings.Entries)
            {
                var key = (entry.Definition, entry.Tile_L.z);
                if (!(grouped?.TryGetValue(key, out var allowability) ?? false))
                {
                    allowability = _checkBuilding(__instance, entry);
                    grouped?.Add(key, allowability);
                }
                results[buildings++] = allowability;
                if (allowability.WillBePlaced()) ++allowed;
                else (blocked ??= new bool[island.Entries.Length])[platformIndex] = true;
            }
        }
        // A fresh results array is used as the key each time, so Add never meets a duplicate.
        CachedBlueprints.Add(results, new(island, allowed, blocked, results, offsets));
        __result = new CachedBuildingBlueprintData<PlacementAllowability>(results);
        return false;
    }

    /// <summary>
    /// Postfix on CreateBlueprintPlacer that rewires island blueprint placers.
    /// </summary>
    private static void ConfigurePlatformPlacer(IAnnotatedBlueprint __0, IEntityPlacer __result, IInteractionMode ___InteractionMode)
    {
        // 只处理岛屿蓝图的模块化放置器。
        if (__0 is not AnnotatedIslandBlueprint || __result is not ModularEntityPlacer<FlatPlacementData> placer) return;
        var research = PlatformPreviewResearch.Attach(___InteractionMode, placer);
        // Inserted at index 0, so click observation comes first in the tracker list.
        placer.InsertTracker(new ObservePreviewClick(research), 0);
        var replacement = placer.PlacementProcessors.FirstOrDefault(processor => processor is IReplacementRulesProcessor);
        if (replacement is not null) placer.ReplaceProcessor<IReplacementRulesProcessor>(new ReplacementOnConfirm(replacement));
        // 邻接路径升级处理器在大预览时延后到确认后执行。
        var processors = Processors(placer);
        // Generic path-upgrade processors are wrapped in place in the private list, keeping their
        // position in the processing order.
        for (var index = 0; index < processors.Count; ++index)
        {
            var processor = processors[index];
            var type = processor.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NeighborPathUpgradeProcessor<,,,,,,,,,,,,>))
                processors[index] = new NeighborConnectionsOnConfirm(processor, (IPlacementProcessorWorkerGenerator)processor);
        }
    }

    /// <summary>
    /// Prefix on CompletePlacementTracker.Track. Inputs with no click record, or with an armed
    /// click, run the original.
    /// </summary>
    private static bool RequirePreviewClick(InputDownstreamContext __0, PlacementInputHolder __2, ref bool __6)
    {
        if (!__2.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> input) || !PreviewClicks.TryGetValue(input, out var click) || click.Armed) return true;
        // 确认键未在有平台的预览上按下时，撤销原版这次确认。
        __0.ConsumeWasDeactivated(ObservePreviewClick.Binding);
        __6 = input.Confirmed;
        input.Confirmed = false;
        return false;
    }

    /// <summary>
    /// Per-input flag that is true while the current confirm press began over data that has
    /// platforms.
    /// </summary>
    private sealed class PreviewClick { internal bool Armed; }

    private sealed class ObservePreviewClick(PlatformPreviewResearch research) : IPlacementTracker
    {
        internal const string Binding = "building-placement.confirm-placement";

        /// <summary>
        /// Arms on press when platforms exist and disarms once the binding is idle; while held or
        /// just released, the state stays as it is.
        /// </summary>
        public void Track(InputDownstreamContext inputContext, Viewport viewport, PlacementInputHolder placementInput, IReadOnlyMapLayoutModel map, IPlacementData placementData, IPlacementErrors placementErrors, out bool inputUpdated)
        {
            var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
            var click = PreviewClicks.GetValue(input, _ => new());
            if (inputContext.IsActivated(Binding)) click.Armed = placementData is IFlatPlacementData { Islands.Count: > 0 };
            else if (!inputContext.IsActive(Binding) && !inputContext.IsDeactivated(Binding)) click.Armed = false;
            // A null research object reports no input change.
            inputUpdated = research?.Refresh() ?? false;
        }
    }

    /// <summary>
    /// Cached per-blueprint summary: the placeable-building count, per-platform blocked flags (null
    /// if none), per-building allowability and per-platform start offsets.
    /// </summary>
    internal sealed class PlatformBlueprintData(IslandBlueprint blueprint, int buildingCount, bool[] platformsWithBlockedBuildings, PlacementAllowability[] buildingAllowability, int[] buildingOffsets)
    {
        internal readonly IslandBlueprint Blueprint = blueprint;
        internal readonly int BuildingCount = buildingCount;
        internal readonly bool[] PlatformsWithBlockedBuildings = platformsWithBlockedBuildings;
        internal readonly PlacementAllowability[] BuildingAllowability = buildingAllowability;
        internal readonly int[] BuildingOffsets = buildingOffsets;
        internal ChunkDimensions Dimensions => Blueprint.Dimensions;
    }

    private sealed class NeighborConnectionsOnConfirm(
        IPlacementProcessor processor, IPlacementProcessorWorkerGenerator workers) : IPlacementProcessor, IPlacementProcessorWorkerGenerator
    {
        private readonly IPlacementProcessor _processor = processor;
        private readonly IPlacementProcessorWorkerGenerator _workers = workers;

        /// <summary>
        /// Delays only large previews; forced placement still runs the wrapped processor.
        /// </summary>
        private static bool Delay(IPlacementData data, PlacementInputHolder input) =>
            IsLargePreview(data, input) && !input.As<BlueprintPlacementInput<GlobalChunkCoordinate>>().UseForce;

        public void Process(IPlacementData data, PlacementInputHolder input, IMapModel realMap, IReadOnlyMapLayoutModel virtualMap, IPlacementErrors errors)
        {
            if (!Delay(data, input)) _processor.Process(data, input, realMap, virtualMap, errors);
        }
        public int JobCount(in PlacementContext context, out int expectedJobTimeInMicroseconds)
        {
            // Reporting zero jobs while delayed means no parallel work is scheduled for this
            // processor.
            if (Delay(context.PlacementData, context.PlacementInput)) { expectedJobTimeInMicroseconds = 0; return 0; }
            return _workers.JobCount(context, out expectedJobTimeInMicroseconds);
        }
        /// <summary>
        /// Worker creation and cleanup are always forwarded, since job counts already gate delayed
        /// work.
        /// </summary>
        public void CreateWorkers<TWorkerList>(in PlacementContext context, int workers, TWorkerList outWorkers) where TWorkerList : IList<IPlacementProcessingWorker> => _workers.CreateWorkers(context, workers, outWorkers);
        public void Cleanup() => _workers.Cleanup();
    }

    private sealed class ReplacementOnConfirm(IPlacementProcessor replacement) : IPlacementProcessor, IReplacementRulesProcessor
    {
        private readonly IPlacementProcessor _replacement = replacement;
        /// <summary>
        /// Replacement rules run once confirmed, or during preview when the placement is forced.
        /// </summary>
        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap, IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            if (!IsPreview(placementInput) || placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>().UseForce)
                _replacement.Process(placementData, placementInput, realMap, virtualMap, placementErrors);
        }
    }
}
