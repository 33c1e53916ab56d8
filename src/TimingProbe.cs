using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace Shapez2Performance;

/// <summary>
/// The timed stages in the order of PerformancePlugin.Targets. The edit-details switch relies on this
/// order: ExecuteActions and every stage declared after it are patched only on request.
/// </summary>
internal enum Stage
{
    ReadFile,
    InflateZip,
    SaveCurrent,
    SerializeSave,
    SerializeMap,
    SaveSimulationUpdate,
    WriteSaveArchive,
    InitWorld,
    RestoreSave,
    LoadGameMode,
    RestoreResources,
    RestoreMap,
    RestorePlatform,
    RestorePlatformBuildings,
    RestoreTrainsAndCargo,
    FinishSimulatorBatch,
    FinishGraphBatch,
    PrepareNeighborClusters,
    ReindexCluster,
    FindConnectableNodes,
    RecomputeClusterOrder,
    RecomputeClusterChunks,
    InitHud,
    RefreshBlueprintLibrary,
    ImportLibraryBlueprint,
    ParseBlueprintContent,
    ResolveBlueprintDefinitions,
    Tick,
    FinishLogic,
    SetupPredictions,
    StartPredictionUpdate,
    ApplyPredictionChanges,
    TickHud,
    DrawMap,
    UpdatePlacement,
    ProcessBuildingBlueprint,
    ProcessIslandBlueprint,
    ReadBlueprintCache,
    StagePreview,
    RebuildPreviewDrawData,
    DrawPreview,
    QueuePlacement,
    ExecuteActions,
    ModifyPlatforms,
    PlacePlatforms,
    DeletePlatforms,
    ModifyBuildings,
    RemoveMapIsland,
    RemoveMapBuilding,
    RemoveLayoutBuilding,
    NotifyRemovedBuilding,
    UnregisterBuildingSimulation,
    RemoveSimulationNode,
    SyncEntityState,
    AddMapBuilding,
    ValidateBuildingAction,
    RestoreBuildingActionState,
    RegisterSignalBuilding,
    UnregisterSignalBuilding,
}

/// <summary>
/// The shared prefix and finalizer of every timed method. Calls inside a session tick add up for
/// ReportTick. A call that starts outside any tick, such as a session's start from the menu or a save
/// on a pool thread, is logged when it ends, with the stages that ran inside it.
/// </summary>
internal static class TimingProbe
{
    private static readonly int StageCount = Enum.GetValues<Stage>().Length;
    /// <summary>
    /// The current tick's totals. Only the thread running the tick adds to them, but ReportTick may
    /// read them from anywhere, so both go through the lock.
    /// </summary>
    private static readonly Totals CurrentTick = new();
    private static readonly object Gate = new();
    /// <summary>
    /// How many timed calls are open on this thread. A call that ends at depth one is the outermost.
    /// </summary>
    [ThreadStatic] private static int _depth;
    [ThreadStatic] private static bool _inTick;
    /// <summary>
    /// What ran inside the open outermost call on this thread, when that call is outside any tick.
    /// </summary>
    [ThreadStatic] private static Totals? _outside;

    internal static ManualLogSource? Log;
    /// <summary>
    /// Filled during Awake, before any timed call can run on another thread, and cleared only after
    /// every patch is removed.
    /// </summary>
    internal static readonly Dictionary<MethodBase, Stage> Stages = new();

    internal static void Start(out long __state)
    {
        _depth++;
        __state = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The prefix of GameSessionOrchestrator.Tick, which opens a new tick.
    /// </summary>
    internal static void StartTick(out long __state)
    {
        lock (Gate)
        {
            CurrentTick.Clear();
        }
        _inTick = true;
        Start(out __state);
    }

    /// <summary>
    /// Runs even when the original throws, so every started call is counted and closed.
    /// </summary>
    internal static void Finish(MethodBase __originalMethod, long __state)
    {
        long elapsed = Stopwatch.GetTimestamp() - __state;
        bool outermost = --_depth == 0;
        bool inTick = _inTick;
        Totals? inside = _outside;
        if (outermost)
        {
            // The end of the outermost call closes the tick, or the work outside one.
            _inTick = false;
            _outside = null;
        }
        if (!Stages.TryGetValue(__originalMethod, out Stage stage))
        {
            return;
        }

        if (inTick)
        {
            lock (Gate)
            {
                CurrentTick.Add(stage, elapsed);
            }
            return;
        }

        if (!outermost)
        {
            (_outside ??= new Totals()).Add(stage, elapsed);
            return;
        }

        string details = inside == null ? "" : $"其中 {inside.Describe()}。";
        Log?.LogInfo($"[timing] {stage} 在游戏更新之外用时 {Milliseconds(elapsed):F2} 毫秒。{details}");
    }

    /// <summary>
    /// One line with the label and each stage that ran in the current tick, in Stage order.
    /// </summary>
    internal static void ReportTick(string label)
    {
        string stages;
        lock (Gate)
        {
            stages = CurrentTick.Describe();
        }
        Log?.LogInfo($"[timing] {label}。本次游戏更新：{(stages.Length == 0 ? "无" : stages)}。");
    }

    private static double Milliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    private sealed class Totals
    {
        private readonly long[] _ticks = new long[StageCount];
        private readonly int[] _calls = new int[StageCount];

        internal void Add(Stage stage, long ticks)
        {
            _ticks[(int)stage] += ticks;
            _calls[(int)stage]++;
        }

        internal void Clear()
        {
            Array.Clear(_ticks);
            Array.Clear(_calls);
        }

        internal string Describe() => string.Join("，", Enum.GetValues<Stage>()
            .Where(stage => _calls[(int)stage] > 0)
            .Select(stage =>
                $"{stage} {Milliseconds(_ticks[(int)stage]):F2} 毫秒 {_calls[(int)stage]} 次"));
    }
}
