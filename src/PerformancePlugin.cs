/*
 * Times selected game methods and installs optional optimisation patches at plugin start. Awake
 * resolves each Targets entry by reflection and patches it with TimingProbe prefixes and
 * finalizers, recording which stage each method belongs to in TimingProbe.Stages. It then logs the
 * module version id of every assembly it patched, installs patch sets chosen by command-line
 * arguments and the exact game version string, and finally starts LoadBenchmark. All patches go
 * through the single Harmony instance kept in _harmony. Update polls the benchmark and blueprint
 * helpers every frame, and OnDestroy undoes everything and clears TimingProbe's static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Shapez2Performance;

[BepInPlugin(PluginId, "Shapez 2 Performance", "0.2.0")]
public sealed class PerformancePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony id, so UnpatchSelf in OnDestroy removes
    /// exactly the patches registered under this id.
    /// </summary>
    private const string PluginId = "jallelio.shapez2.performance";

    /// <summary>
    /// Assembly-qualified names in "Type, Assembly" form, which Type.GetType needs for types
    /// outside the calling assembly. Names written without a namespace resolve only if the type
    /// sits in the global namespace.
    /// </summary>
    private const string Session = "GameSessionOrchestrator, Game.Orchestration";
    private const string Placement = "EntityPlacementRunner, Game.Interaction";
    private const string Graph = "Game.Core.Map.Simulation.Clustering.SimulationGraph, Game.Core.Map.Simulation";
    private const string Cluster = "Game.Core.Map.Simulation.Clustering.SimulationCluster, Game.Core.Map.Simulation";
    /// <summary>
    /// Class names are appended straight to this prefix, so it must keep its trailing dot.
    /// </summary>
    private const string BlueprintNamespace =
        "Game.Interaction.EntitiesPlacement.BlueprintPlacement.";
    /// <summary>
    /// DeclaredOnly means a method inherited from a base class is not found on the listed type, and
    /// that target is then skipped as not unique.
    /// </summary>
    private const BindingFlags DeclaredMethods =
        BindingFlags.Public |
        BindingFlags.NonPublic |
        BindingFlags.Instance |
        BindingFlags.Static |
        BindingFlags.DeclaredOnly;

    /// <summary>
    /// Each tuple gives a stage, a type, a method name and a parameter count. The count is what
    /// tells overloads apart. The blank lines group the entries into save and load, per-frame, and
    /// editing stages, but gating in Awake follows the Stage enum order, not the order of this
    /// array.
    /// </summary>
    private static readonly (Stage Stage, string Type, string Method, int Parameters)[] Targets =
    [
        (Stage.ReadFile, "SaveFileAccessor, SPZGameAssembly", "Read", 2),
        (Stage.InflateZip, "SaveFileAccessor, SPZGameAssembly", "ReadBlobsFromZipStream", 2),
        (Stage.SaveCurrent, Session, "TrySaveCurrent", 1),
        (Stage.SerializeSave, "SavegameSerializer, SPZGameAssembly", "SerializeSavegame", 5),
        (Stage.SerializeMap, "MapSerializer, SPZGameAssembly", "Serialize", 2),
        (Stage.SaveSimulationUpdate, "Simulator, Game.Core.Map.Simulation", "SynchronousUpdate", 3),
        (Stage.WriteSaveArchive, "SaveFileAccessor, SPZGameAssembly", "WriteToStream", 2),

        (Stage.InitWorld, Session, "Init_3_SavegameAndMode", 3),
        (Stage.RestoreSave, Session, "Init_3_1_ExistingSavegame", 3),
        (Stage.LoadGameMode, "SavegameSerializationUtils, SPZGameAssembly", "Load", 14),
        (Stage.RestoreResources, "GameResourcesMap, SPZGameAssembly", "Deserialize", 1),
        (Stage.RestoreMap, "MapSerializer, SPZGameAssembly", "Deserialize", 1),
        (Stage.RestorePlatform, "IslandLayoutSerializer, SPZGameAssembly", "Deserialize", 2),
        (Stage.RestorePlatformBuildings, "IslandLayoutSerializer, SPZGameAssembly", "DeserializeBuildings", 3),
        (Stage.RestoreTrainsAndCargo, "MapSimulationSerializer, SPZGameAssembly", "Deserialize", 1),
        (Stage.FinishSimulatorBatch, "Simulator, Game.Core.Map.Simulation", "FinalizeBunchEditMode", 0),
        (Stage.FinishGraphBatch, Graph, "FinalizeBunchEditMode", 0),
        (Stage.PrepareNeighborClusters, Graph, "PrepareClustersConnectableToNewNodeForModification", 1),
        (Stage.ReindexCluster, Cluster, "IndexUpdateOrderAndSetCluster", 1),
        (Stage.FindConnectableNodes, Graph, "FindConnectableNodes", 2),
        (Stage.RecomputeClusterOrder, Cluster, "RecomputeUpdateOrder", 1),
        (Stage.RecomputeClusterChunks, Cluster, "RecomputeChunks", 0),
        (Stage.InitHud, Session, "Init_8_HUD", 0),
        (Stage.RefreshBlueprintLibrary, "BlueprintLibrary, SPZGameAssembly", "Refresh", 0),
        (Stage.ImportLibraryBlueprint, "Game.Core.Blueprint.Importer.BlueprintImporter, " +
            "Game.Core.Blueprint.Importer", "TryImport", 4),
        (Stage.ParseBlueprintContent, "Game.Core.Blueprint.Importer.Deserialization.BlueprintDeserializer, " +
            "Game.Core.Blueprint.Importer", "TryDeserialize", 3),
        (Stage.ResolveBlueprintDefinitions, "Game.Core.Blueprint.Importer.Writing.BlueprintWriter, " +
            "Game.Core.Blueprint.Importer", "Write", 2),

        (Stage.Tick, Session, "Tick", 1),
        (Stage.FinishLogic, Session, "FinalizeLogicUpdate", 0),
        (Stage.SetupPredictions, Session, "SetupPredictions", 3),
        (Stage.StartPredictionUpdate, Session, "StartPredictionUpdate", 2),
        (Stage.ApplyPredictionChanges, "Game.Interaction.EntitiesPlacement." +
            "LazyEventMapLayout, Game.Interaction",
            "ExecuteLazily", 1),
        (Stage.TickHud, "HUD, SPZGameAssembly", "OnGameUpdate", 2),
        (Stage.DrawMap, "DrawManager, SPZGameAssembly", "DrawMap", 0),
        (Stage.UpdatePlacement, Placement, "Update", 2),
        (Stage.ProcessBuildingBlueprint,
            "BuildingBlueprintProcessor, Game.Interaction", "Process", 5),
        (Stage.ProcessIslandBlueprint,
            BlueprintNamespace + "IslandBlueprintProcessor, Game.Interaction", "Process", 5),
        (Stage.ReadBlueprintCache,
            BlueprintNamespace + "BlueprintCachedDataProcessor, " +
                "Game.Interaction",
            "Process", 5),
        (Stage.StagePreview, Placement, "ModifyLayoutWithPlacementData", 1),
        (Stage.RebuildPreviewDrawData, "EntityPlacementDrawer, Game.Interaction",
            "UpdatePlacementDataForAllDrawers", 2),
        (Stage.DrawPreview, "EntityPlacementDrawer, Game.Interaction", "Draw", 2),
        (Stage.QueuePlacement, Placement, "ExecutePlacementAction", 0),
        (Stage.ExecuteActions, "PlayerActionManager, SPZGameAssembly", "ExecuteScheduledActions", 0),
        (Stage.ModifyPlatforms, "ActionModifyIsland, SPZGameAssembly", "ExecuteInternal", 2),
        (Stage.PlacePlatforms, "ActionModifyIsland, SPZGameAssembly", "ExecutePlace", 2),
        (Stage.DeletePlatforms, "ActionModifyIsland, SPZGameAssembly", "ExecuteDelete", 2),
        (Stage.ModifyBuildings, "ActionModifyBuildings, SPZGameAssembly", "ExecuteInternal", 2),
        (Stage.RemoveMapIsland, "Map, Game.Core.Map", "DeleteIsland", 1),
        (Stage.RemoveMapBuilding, "Map, Game.Core.Map", "DeleteBuilding", 1),
        (Stage.RemoveLayoutBuilding, "MapLayout, Game.Core.Map", "RemoveBuilding", 1),
        (Stage.NotifyRemovedBuilding, "Game.Core.Map.Model.MapModel, Game.Core.Map.Model",
            "OnBeforeBuildingInstanceRemoved", 2),
        (Stage.UnregisterBuildingSimulation, "Simulator, Game.Core.Map.Simulation",
            "UnregisterBuilding", 2),
        (Stage.RemoveSimulationNode, Graph, "ExecuteRemove", 1),
        (Stage.SyncEntityState, "SimulationStateContainer, Game.Core.Map.Simulation", "Sync", 1),
        (Stage.AddMapBuilding, "Map, Game.Core.Map", "CreateBuilding", 4),
        (Stage.ValidateBuildingAction, "ActionModifyBuildings, SPZGameAssembly",
            "IsPossible", 1),
        (Stage.RestoreBuildingActionState, "ActionModifyBuildings, SPZGameAssembly",
            "ApplySerializedState", 2),
        (Stage.RegisterSignalBuilding, "SignalNetworkSystem, Game.Content", "BuildingWasAdded", 2),
        (Stage.UnregisterSignalBuilding, "SignalNetworkSystem, Game.Content",
            "BuildingWillBeRemoved", 2),
    ];

    /// <summary>
    /// Stays null until Awake runs; InstallPatch checks for that.
    /// </summary>
    private Harmony? _harmony;
    /// <summary>
    /// Null when LoadBenchmark.TryStart returns null, so every use goes through ?.
    /// </summary>
    private LoadBenchmark? _benchmark;
    private void Awake()
    {
        _harmony = new(PluginId);
        // Set before any patch is applied, so the probes have a logger from their first call.
        TimingProbe.Log = Logger;
        Logger.LogInfo(
            "Shapez 2 " + Application.version + ". 开始接入性能测点。");
        // Contains compares whole arguments ordinally, so a flag only counts when it is passed
        // exactly as written, with no "=value" suffix or case change.
        string[] arguments = Environment.GetCommandLineArgs();
        bool editDetails = arguments.Contains(
            "--jallelio-perf-edit-details", StringComparer.Ordinal);

        // A set, so an assembly that holds several targets is logged only once below.
        HashSet<Assembly> gameAssemblies = [];
        foreach ((Stage Stage, string Type, string Method, int Parameters) target in Targets)
        {
            // For example "Map, Game.Core.Map.DeleteIsland/1". Both warning paths use it.
            string label =
                $"{target.Type}.{target.Method}/{target.Parameters}";
            // This relies on the declaration order of Stage: ExecuteActions and every stage
            // declared after it are patched only when --jallelio-perf-edit-details is passed.
            if (target.Stage >= Stage.ExecuteActions && !editDetails)
            {
                continue;
            }

            // Wrapped per target, so one failure such as a load or patch exception skips only that
            // stage.
            try
            {
                // Type.GetType with a single argument returns null instead of throwing when the
                // type is missing. candidates is then null and handled by the uniqueness check.
                Type? type = Type.GetType(target.Type);
                MethodInfo[]? candidates = type?
                    .GetMethods(DeclaredMethods)
                    .Where(method =>
                        method.Name == target.Method &&
                        !method.IsGenericMethod &&
                        method.GetParameters().Length == target.Parameters)
                    .ToArray();
                // True for null, for no match and for two or more matches, so an ambiguous
                // overload is skipped rather than guessed.
                if (candidates is not { Length: 1 })
                {
                    Logger.LogWarning(
                        $"跳过 {target.Stage}。未找到唯一方法 {label}。");
                    continue;
                }

                MethodInfo method = candidates[0];
                // The Tick stage gets its own prefix; all other stages share Start.
                string start = target.Stage == Stage.Tick
                    ? nameof(TimingProbe.StartTick)
                    : nameof(TimingProbe.Start);
                // A finalizer runs even when the original method throws, so Finish still closes
                // the measurement on exceptions.
                _harmony.Patch(method,
                    prefix: new(typeof(TimingProbe), start),
                    finalizer: new(typeof(TimingProbe), nameof(TimingProbe.Finish)));
                // Recorded only after Patch succeeded, so Stages holds only methods that really
                // carry the probes.
                TimingProbe.Stages.Add(method, target.Stage);
                gameAssemblies.Add(method.Module.Assembly);
                Logger.LogInfo(
                    $"{target.Stage} 已接入 {method.DeclaringType?.FullName}.{method}");
            }
            catch (Exception exception)
            {
                Logger.LogWarning(
                    $"接入 {target.Stage} 失败。{label}。{exception.Message}");
            }
        }

        // ModuleVersionId identifies the exact assembly build that the patches were bound against.
        foreach (Assembly assembly in gameAssemblies)
        {
            Logger.LogInfo(
                $"{assembly.GetName()} MVID=" +
                $"{assembly.ManifestModule.ModuleVersionId}");
        }

        // Opt-in only, and unlike the patches below it does not depend on the game version.
        if (arguments.Contains(LargeBlueprintPreview.Argument,
                StringComparer.Ordinal))
        {
            try
            {
                LargeBlueprintPreview.Install(_harmony, Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    "大蓝图轻量预览未能启用。" +
                    exception.GetBaseException().Message);
            }
        }

        // Applied only when the version string matches exactly. It is on by default and turned off
        // by its own argument.
        if (Application.version == "1.2.0-rc3" && !arguments.Contains(
                ClearTraversalSet.DisableArgument,
                StringComparer.Ordinal))
        {
            try
            {
                ClearTraversalSet.Install(_harmony, Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    "模拟图遍历优化未能启用。" +
                    exception.GetBaseException().Message);
            }
        }

        // Parallel parsing is considered only when this condition is false, meaning another
        // version or the disable argument. If the on-demand install throws, parallel parsing is
        // not tried as a fallback.
        if (Application.version == "1.2.0-rc3" && !arguments.Contains(
                OnDemandBlueprintLibrary.DisableArgument,
                StringComparer.Ordinal))
        {
            try
            {
                OnDemandBlueprintLibrary.Install(_harmony, Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    "蓝图库按需读取未能启用。" +
                    exception.GetBaseException().Message);
            }
        }
        else if (arguments.Contains(
                ParallelBlueprintParsing.Argument,
                StringComparer.Ordinal))
        {
            try
            {
                ParallelBlueprintParsing.Install(_harmony, Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    "蓝图库并行解析未能启用。" +
                    exception.GetBaseException().Message);
            }
        }

        // Every patch in this block has its own try, directly or through InstallPatch, so one
        // failure does not stop the later ones.
        if (Application.version == "1.2.0-rc3")
        {
            if (!arguments.Contains(BlueprintRemoval.DisableArgument,
                    StringComparer.Ordinal))
            {
                try
                {
                    BlueprintRemoval.Install(_harmony);
                    Logger.LogInfo("[performance] 已启用蓝图拆除优化。");
                }
                catch (Exception exception)
                {
                    Logger.LogError(
                        "蓝图拆除优化未能启用。" +
                        exception.GetBaseException().Message);
                }
            }

            if (!arguments.Contains(
                    ConveyorPathRemoval.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(ConveyorPathRemoval.Install, "整条传送带批量拆除");
            }

            if (!arguments.Contains(
                    PlatformRenderInvalidation.DisableArgument,
                    StringComparer.Ordinal))
            {
                try
                {
                    PlatformRenderInvalidation.Install(_harmony);
                    Logger.LogInfo("[performance] 已启用批量编辑渲染缓存优化。");
                }
                catch (Exception exception)
                {
                    Logger.LogError(
                        "批量编辑渲染缓存优化未能启用。" +
                        exception.GetBaseException().Message);
                }
            }

            if (!arguments.Contains(
                    SaveCompression.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(SaveCompression.Install, "存档快速压缩");
            }

            // Has no disable argument and is always installed on this version; OnDestroy calls its
            // Uninstall.
            InstallPatch(PendingSaveOnExit.Install, "退出时等待已提交的保存");

            if (!arguments.Contains(
                    WorldLoadBatches.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(WorldLoadBatches.Install, "读档和预测模拟合批");
            }

            if (!arguments.Contains(
                    PlatformFootprintPreview.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(
                    PlatformFootprintPreview.Install, "平台占地预览");
            }

            if (!arguments.Contains(
                    ClipboardBlueprintLoad.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(
                    ClipboardBlueprintLoad.Install, "剪贴板蓝图后台解析");
            }

            // Also has no disable argument. Its Update still runs every frame even when this
            // install failed or the version did not match.
            try
            {
                BlueprintAutoCopy.Install(_harmony, Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError(
                    "蓝图自动复制优化未能启用。" +
                    exception.GetBaseException().Message);
            }

            if (!arguments.Contains(
                    SignalBuildingChanges.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(
                    SignalBuildingChanges.Install, "信号网络建筑过滤");
            }

            if (!arguments.Contains(
                    PlatformBuildingBatches.DisableArgument,
                    StringComparer.Ordinal))
            {
                InstallPatch(PlatformBuildingBatches.Install, "平台建筑合批");
            }
        }

        // Runs last and for every game version, after all patches are in place.
        _benchmark = LoadBenchmark.TryStart(_harmony, Logger);
    }

    /// <summary>
    /// Shared install wrapper with uniform success and error logging. It does nothing when _harmony
    /// is null, which can only happen before Awake assigns it. Errors are reduced to the innermost
    /// exception's message.
    /// </summary>
    private void InstallPatch(Action<Harmony> install, string name)
    {
        if (_harmony == null)
        {
            return;
        }

        try
        {
            install(_harmony);
            Logger.LogInfo($"[performance] 已启用{name}。");
        }
        catch (Exception exception)
        {
            Logger.LogError(
                $"[performance] {name}未能启用。" +
                exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Called by Unity every frame. These static calls run whether or not their patches were
    /// installed.
    /// </summary>
    private void Update()
    {
        _benchmark?.CheckDeadline();
        BlueprintAutoCopy.Update();
        BlueprintSelectionLoad.Update();
        ClipboardBlueprintLoad.Update();
    }

    /// <summary>
    /// Helpers are released and unhooked before UnpatchSelf. TimingProbe.Log is cleared only after
    /// the probes are removed, and Stages is emptied so a later plugin instance starts fresh.
    /// </summary>
    private void OnDestroy()
    {
        ClipboardBlueprintLoad.Release();
        PendingSaveOnExit.Uninstall();
        _harmony?.UnpatchSelf();
        _benchmark?.Dispose();
        TimingProbe.Log = null;
        TimingProbe.Stages.Clear();
    }
}
