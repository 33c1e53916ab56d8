using System;
using Game.Core.BunchEditing;
using Game.Interaction.EntitiesPlacement;
using HarmonyLib;

namespace Shapez2Performance;

/// <summary>
/// Holds one bunch edit open around the whole map restore of a save and around each lazy update of
/// the prediction layout, so the simulation closes its batch once instead of once per platform or per
/// change.
/// </summary>
internal static class WorldLoadBatches
{
    internal const string DisableArgument = "--jallelio-perf-original-load-batches";

    internal static void Install(Harmony harmony)
    {
        // Both targets are looked up before either is patched, so a missing one leaves the game
        // unpatched.
        var restore = AccessTools.DeclaredMethod(typeof(MapSerializer), "Deserialize")
            ?? throw new MissingMethodException(nameof(MapSerializer), "Deserialize");
        var predictions = AccessTools.DeclaredMethod(typeof(LazyEventMapLayout), "ExecuteLazily")
            ?? throw new MissingMethodException(nameof(LazyEventMapLayout), "ExecuteLazily");
        // A finalizer rather than a postfix, so the batch is closed even when the original throws.
        harmony.Patch(restore, prefix: new HarmonyMethod(typeof(WorldLoadBatches), nameof(BeginRestore)),
            finalizer: new HarmonyMethod(typeof(WorldLoadBatches), nameof(End)));
        harmony.Patch(predictions, prefix: new HarmonyMethod(typeof(WorldLoadBatches), nameof(BeginPredictions)),
            finalizer: new HarmonyMethod(typeof(WorldLoadBatches), nameof(End)));
    }

    private static void BeginRestore(MapRestore __0, out BunchEditScope __state) => __state = __0.Map.StartBunchEdit();

    private static void BeginPredictions(LazyEventMapLayout __instance, out BunchEditScope __state) =>
        __state = __instance.Map.StartBunchEdit();

    /// <summary>
    /// Closing the outermost scope finalizes the simulation's batch once for everything inside it.
    /// </summary>
    private static void End(BunchEditScope __state) => __state.Dispose();
}
