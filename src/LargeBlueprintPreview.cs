/*
 * Skips ModifyLayoutWithPlacementData while the current placer belongs to an island blueprint with
 * at least 10000 buildings. A postfix on BlueprintStarter.StartBlueprintPlacement remembers the
 * placer started for such a blueprint. The prefix compares that placer by reference with the
 * runner's current placer, and a StopPlacement postfix forgets it when that placer stops.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Coordinates;
using HarmonyLib;

#pragma warning disable SPZET001

namespace Shapez2Performance;

internal static class LargeBlueprintPreview
{
    internal const string Argument = "--jallelio-perf-light-preview";
    private const int LargeBlueprintBuildingCount = 10000;
    private static IEntityPlacer? _largePlacer;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
        // BlueprintStarter is looked up by name in the game assembly, and the two-parameter
        // overload is required. Any missing member throws before a patch is applied.
        var starter = typeof(GameSessionOrchestrator).Assembly.GetType("BlueprintStarter")
            ?? throw new TypeLoadException("BlueprintStarter");
        var start = AccessTools.DeclaredMethod(starter, "StartBlueprintPlacement",
                          new[] { typeof(IAnnotatedBlueprint), typeof(GridRotation?) })
            ?? throw new MissingMethodException(starter.FullName, "StartBlueprintPlacement");
        var modify = AccessTools.DeclaredMethod(typeof(EntityPlacementRunner), nameof(EntityPlacementRunner.ModifyLayoutWithPlacementData),
            new[] { typeof(Game.Placement.Data.IPlacementData) })
            ?? throw new MissingMethodException(nameof(EntityPlacementRunner), nameof(EntityPlacementRunner.ModifyLayoutWithPlacementData));
        var stop = AccessTools.DeclaredMethod(typeof(EntityPlacementRunner), nameof(EntityPlacementRunner.StopPlacement),
            new[] { typeof(IEntityPlacer) })
            ?? throw new MissingMethodException(nameof(EntityPlacementRunner), nameof(EntityPlacementRunner.StopPlacement));
        harmony.Patch(modify, prefix: new HarmonyMethod(typeof(LargeBlueprintPreview), nameof(StagePrediction)));
        harmony.Patch(stop, postfix: new HarmonyMethod(typeof(LargeBlueprintPreview), nameof(ClearPlacer)));
        harmony.Patch(start, postfix: new HarmonyMethod(typeof(LargeBlueprintPreview), nameof(ObserveBlueprint)));
        log.LogInfo($"[light preview] 已启用。平台蓝图达到 {LargeBlueprintBuildingCount} 座建筑时，预览期间暂停预测物品流动。");
    }

    private static void ObserveBlueprint(IAnnotatedBlueprint __0, EntityPlacementRunner ___PlacementRunner)
    {
        // Smaller blueprints and non-island blueprints leave any remembered placer unchanged.
        if (__0 is AnnotatedIslandBlueprint { IslandBlueprint.BuildingCount: >= LargeBlueprintBuildingCount }
            && ___PlacementRunner.TryGetCurrentPlacer(out var placer))
            _largePlacer = placer;
    }

    /// <summary>
    /// Returning false makes Harmony skip the original method, and it does so only while the large
    /// blueprint's own placer is current.
    /// </summary>
    private static bool StagePrediction(IEntityPlacer ___CurrentPlacer) =>
        _largePlacer is null || !ReferenceEquals(_largePlacer, ___CurrentPlacer);

    /// <summary>
    /// Only the remembered placer clears the field; stopping any other placer leaves it set.
    /// </summary>
    private static void ClearPlacer(IEntityPlacer __0)
    {
        if (ReferenceEquals(_largePlacer, __0))
            _largePlacer = null;
    }
}
