/*
 * Runs a scripted blueprint benchmark inside a live game session, one step per call to Advance,
 * with the Phase field as its state machine. It reads private session objects by reflection and
 * optionally runs the conveyor and signal removal checks. It then starts a platform blueprint
 * preview by direct import, by an asynchronous library file or by a clipboard paste, and swaps the
 * mouse trackers for a ScriptedCursor that moves the preview and can confirm it. After placing, it
 * checks undo, and optionally redo and island deletion, by comparing island and building counts,
 * then saves and returns the save path. Enter resets the per-phase frame count and timer, and Stop
 * ends placement mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Core.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Exporter;
using Game.Core.Blueprint.Importer;
using Game.Core.Coordinates;
using Game.Core.Map;
using Game.Core.Map.Model;
using Game.Core.Simulation;
using Game.HUD.BlueprintPlacement;
using Game.Interaction.EntitiesPlacement;
using Game.Interaction.EntitiesPlacement.BlueprintPlacement;
using Game.Orchestration;
using Game.Placement.Data;
using Game.Placement.Processing;
using HarmonyLib;
using UnityEngine;

namespace Shapez2Performance;

/// <summary>
/// Holds the baseline counts, flags and game objects that carry one run from phase to phase, so
/// each instance serves a single benchmark run.
/// </summary>
internal sealed class BlueprintBenchmark {
    /// <summary>
    /// Used two ways: Placed, Redone and Removed wait this many frames before acting, while
    /// Preview, Place, Remove, Redo and Delete throw once it passes without success.
    /// </summary>
    private const int SettleFrames = 60;
    /// <summary>
    /// When present, the run ends after the preview checks and never places the blueprint.
    /// </summary>
    internal const string PreviewOnlyArgument = "--jallelio-perf-preview-only";

    private readonly ManualLogSource _log;
    private readonly string _blueprintPath;
    private Phase _phase;
    private int _frames;
    /// <summary>
    /// Baseline counts taken just before the preview starts; undo and deletion succeed only when
    /// both counts return exactly to these values.
    /// </summary>
    private int _initialIslands;
    private int _initialBuildings;
    /// <summary>
    /// Every flag is read once, when the instance is built, and each matches a whole command-line
    /// argument with ordinal comparison.
    /// </summary>
    private readonly bool _verifyEdits = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-verify-blueprint-edits", StringComparer.Ordinal);
    private readonly bool _asyncPreview = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-async-blueprint-preview", StringComparer.Ordinal);
    private readonly bool _clipboardPreview = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-clipboard-preview", StringComparer.Ordinal);
    private readonly bool _checkPlatformWarning = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-check-platform-warning", StringComparer.Ordinal);
    private readonly bool _previewOnly = Environment.GetCommandLineArgs().Contains(
        PreviewOnlyArgument, StringComparer.Ordinal);
    private readonly bool _checkDetails = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-preview-details", StringComparer.Ordinal);
    private readonly bool _checkConveyorRemoval = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-check-conveyor-delete", StringComparer.Ordinal);
    private readonly bool _checkSignalRemoval = Environment.GetCommandLineArgs().Contains(
        "--jallelio-perf-check-signal-delete", StringComparer.Ordinal);
    /// <summary>
    /// Filled only when edit verification is on; Redone uses it to tell the blueprint's islands
    /// apart from those already in the sandbox.
    /// </summary>
    private HashSet<IslandId> _originalIslands;
    /// <summary>
    /// Counts recorded right after placement, which Redo must reach again.
    /// </summary>
    private int _placedIslands;
    private int _placedBuildings;
    /// <summary>
    /// Snapshots of the ConveyorPathRemoval counters, so Delete can log only the paths and belts
    /// batched by its own deletion.
    /// </summary>
    private int _previousBatchedPaths;
    private int _previousBatchedBelts;
    private IBlueprintStarter _starter;
    private MapModel _map;
    private PlayerActionManager _actions;
    private EntityPlacementRunner _runner;
    private readonly ScriptedCursor _cursor = new();
    /// <summary>
    /// Enter restarts this timer in every phase, so IsOverdue only fires when a single phase runs
    /// for 300 seconds.
    /// </summary>
    private readonly Stopwatch _timer = new();
    /// <summary>
    /// Restarted only when the paste is issued, so it spans WaitingForPreview and keeps running
    /// until the first preview move.
    /// </summary>
    private readonly Stopwatch _pasteTimer = new();
    private bool _checkedConflict;
    private bool _reportedFirstPreview;
    private int _expectedDetails;
    internal bool IsOverdue => _timer.Elapsed.TotalSeconds >= 300;
    internal bool PreviewOnlyCompleted { get; private set; }

    internal BlueprintBenchmark(ManualLogSource log, string blueprintPath) {
        _log = log;
        _blueprintPath = blueprintPath;
    }

    /// <summary>
    /// Call once per game update. The counter is incremented before the switch, so the first call
    /// in a new phase sees 1. It returns null until the Removed phase has saved, then returns that
    /// save's path. Any failed check throws InvalidOperationException.
    /// </summary>
    internal string Advance(GameSessionOrchestrator session, string uid) {
        _frames++;
        switch (_phase) {
            case Phase.Start:
                _map = ReadField<MapModel>(session, "MapModel");
                _actions = ReadField<PlayerActionManager>(session, "PlayerActions");
                // With no removal check requested, control falls straight into RemovalChecked, so
                // the preview starts on this same first call.
                if (!_checkConveyorRemoval && !_checkSignalRemoval) goto case Phase.RemovalChecked;
                // Invokes the session's non-public FinalizeLogicUpdate through a Harmony delegate
                // once before the removal checks read the simulator.
                AccessTools.MethodDelegate<Action<GameSessionOrchestrator>>(
                    AccessTools.DeclaredMethod(typeof(GameSessionOrchestrator), "FinalizeLogicUpdate")
                )(session);
                var removalSimulator = ReadField<Simulator>(session, "Simulator");
                var removalMode = ReadField<GameMode>(session, "Mode");
                if (_checkConveyorRemoval) {
                    // The conveyor check receives the item that the session's ShapeRegistry
                    // returns for the id the ShapeIdManager resolves from that shape code.
                    ConveyorRemovalBenchmark.Check(_map, _actions,
                        ReadField<Player>(_actions, "Player"), removalSimulator,
                        removalMode, ReadField<ShapeRegistry>(session, "ShapeRegistry").GetItem(
                            ReadField<ShapeIdManager>(session, "ShapeIdManager").Resolve("CuCuCuCu")), _log);
                    TimingProbe.ReportTick("传送带拆除校验");
                }
                if (_checkSignalRemoval) {
                    SignalRemovalBenchmark.Check(_map, removalSimulator, removalMode, _log);
                    TimingProbe.ReportTick("信号线路拆除校验");
                }
                // Takes the baselines on the next call, after the removal checks have altered the
                // map.
                Enter(Phase.RemovalChecked);
                break;
            case Phase.RemovalChecked:
                _initialIslands = _map.IslandCount;
                _initialBuildings = _map.BuildingCount;
                if (_verifyEdits) {
                    // Stores ids rather than counts so that islands added later can be picked out
                    // by set membership.
                    _originalIslands = _map.Islands.Select(island => island.Id).ToHashSet();
                }
                TimingProbe.ReportTick("放置前");
                _log.LogInfo($"[blueprint benchmark] 开始采样 {Path.GetFileName(_blueprintPath)}。");
                StartPreview(session);
                // Skips WaitingForPreview when a placer already exists.
                Enter(StartPreviewPhase());
                break;
            case Phase.WaitingForPreview:
                // This phase has no SettleFrames limit, so only IsOverdue bounds the wait.
                if (!_runner.TryGetCurrentPlacer(out var readyPlacer)) break;
                // A placer ready on the first update after Enter (counter 1) means parsing did not
                // run in the background, and this check treats that as a failure.
                if (_frames < 2) {
                    throw new InvalidOperationException("大型蓝图没有在后台等待解析。");
                }
                var entry = _clipboardPreview ? "粘贴" : "点选";
                _log.LogInfo(
                    $"[blueprint benchmark] {entry}后经过 {_frames} 次游戏更新启用预览，耗时 {ElapsedMilliseconds()} 毫秒。");
                // The cursor is installed only now, because clipboard and async starts may have
                // had no placer during StartPreview.
                SetUpCursor(session.Viewport, readyPlacer);
                Enter(Phase.Preview);
                break;
            case Phase.Preview:
                // The cursor sits on ConflictAnchor only on its first Track call. The first
                // preview island there must be marked as not placeable, since the anchor puts it
                // over an existing sandbox platform.
                if (_cursor.AtConflictAnchor && !_checkedConflict) {
                    if (!_runner.TryGetCurrentPlacer(out _, out var conflictData) ||
                        conflictData is not IFlatPlacementData flatData ||
                        flatData.Islands.Count == 0 ||
                        flatData.Islands[0].PlacementAllowability.WillBePlaced()) {
                        throw new InvalidOperationException("与沙盒原有平台重叠的蓝图平台没有标为冲突。");
                    }
                    _checkedConflict = true;
                    TimingProbe.ReportTick("平台冲突预览");
                    _log.LogInfo("[blueprint benchmark] 已核对平台冲突标记。");
                    break;
                }
                // Reported once, when the cursor has reached its first position.
                if ((_clipboardPreview || _previewOnly) &&
                    !_reportedFirstPreview && _cursor.PreviewMoves == 1) {
                    if (_clipboardPreview) {
                        _log.LogInfo(
                            $"[blueprint benchmark] 粘贴到首个可用预览耗时 {_pasteTimer.Elapsed.TotalMilliseconds:F2} 毫秒。");
                    }
                    TimingProbe.ReportTick("首帧预览");
                    _reportedFirstPreview = true;
                    break;
                }
                // The cursor reaches the value 3 after it has stood at positions 0, 1 and 2.
                if (_cursor.PreviewMoves == ScriptedCursor.PreviewPositions) {
                    TimingProbe.ReportTick("移动预览");
                    if (PlatformFootprintPreview.Enabled &&
                        _runner.TryGetCurrentPlacer(out var placer, out var previewData)) {
                        // Once a preview exists, the synthetic click must be accepted. SetUpCursor
                        // checks the opposite case, before a preview exists.
                        CheckConfirmation(placer.PlacementInput, previewData, true);
                    }
                    if (_runner.TryGetCurrentPlacer(out _, out var placementData) &&
                        placementData is IFlatPlacementData flatPlacementData) {
                        _log.LogInfo(
                            $"[blueprint benchmark] 预览展开了 {flatPlacementData.Islands.Count} 个平台和 {flatPlacementData.Buildings.Count} 座建筑。");
                    }
                    if (_previewOnly) {
                        if (_checkDetails) {
                            // While the cursor is still moving, the detail sample must report no
                            // drawn buildings.
                            if (_cursor.DetailSample.DrawnBuildings != 0) {
                                throw new InvalidOperationException("改变落点时仍在显示建筑细节。");
                            }
                            Enter(Phase.PreviewDetails);
                            break;
                        }
                        Stop();
                        PreviewOnlyCompleted = true;
                        break;
                    }
                    // The cursor turns this into one confirmed input on its next Track call.
                    _cursor.ConfirmRequested = true;
                    _log.LogInfo(
                        $"[blueprint benchmark] 已移动预览 {_cursor.PreviewMoves} 次，开始确认放置。");
                    Enter(Phase.Place);
                    break;
                }
                // A run can stall here if the cursor's Track is not called often enough for it to
                // reach position 2 within 60 updates.
                if (_frames >= SettleFrames) {
                    throw new InvalidOperationException("游戏未完成蓝图预览。");
                }
                break;
            case Phase.PreviewDetails:
                // Samples only after 650 ms in this phase, so the clamped cursor has stayed on one
                // spot.
                if (_timer.ElapsedMilliseconds < 650) break;
                var drawnBuildings = _cursor.DetailSample.DrawnBuildings;
                // _expectedDetails was set by SetUpCursor from the chosen sample platform.
                if (drawnBuildings != _expectedDetails) {
                    throw new InvalidOperationException(
                        $"停稳后绘制了 {drawnBuildings} 座建筑，预期 {_expectedDetails} 座。");
                }
                _log.LogInfo($"[blueprint benchmark] 停稳后绘制了 {drawnBuildings} 座建筑。");
                TimingProbe.ReportTick("停稳细节预览");
                // The cursor jumps to position 3, a new spot, so the next call expects details to
                // be hidden again.
                _cursor.ResumeMoving = true;
                Enter(Phase.PreviewResumed);
                break;
            case Phase.PreviewResumed:
                if (_cursor.DetailSample.DrawnBuildings != 0) {
                    throw new InvalidOperationException("重新移动时仍在显示建筑细节。");
                }
                TimingProbe.ReportTick("再次移动预览");
                _log.LogInfo("[blueprint benchmark] 再次移动时只显示平台。");
                Enter(Phase.PreviewDone);
                break;
            case Phase.PreviewDone:
                Stop();
                PreviewOnlyCompleted = true;
                break;
            case Phase.Place:
                // Success is detected only by a higher island count. A failed placement is caught
                // by the frame limit.
                if (_map.IslandCount > _initialIslands) {
                    TimingProbe.ReportTick("确认放置");
                    // Ends placement mode so the still-active scripted cursor cannot place the
                    // blueprint again.
                    _starter?.StopBlueprintPlacement();
                    _starter = null;
                    _placedIslands = _map.IslandCount;
                    _placedBuildings = _map.BuildingCount;
                    _log.LogInfo(
                        $"[blueprint benchmark] 放置完成，平台 +{_map.IslandCount - _initialIslands}，建筑 +{_map.BuildingCount - _initialBuildings}，耗时 {ElapsedMilliseconds()} 毫秒。");
                    Enter(Phase.Placed);
                } else if (_frames >= SettleFrames) {
                    throw new InvalidOperationException("放置后平台数量没有增加。请检查蓝图、坐标和游戏放置限制。");
                }
                break;
            case Phase.Placed:
                // Lets the placed blueprint run for SettleFrames updates before undoing.
                if (_frames < SettleFrames) break;
                TimingProbe.ReportTick("放置后");
                if (!_actions.CanUndo()) {
                    throw new InvalidOperationException("游戏没有记录可撤销的放置动作。");
                }
                _actions.ScheduleUndo();
                _log.LogInfo("[blueprint benchmark] 开始撤销放置。");
                Enter(Phase.Remove);
                break;
            case Phase.Remove:
                // Both counts must match exactly; for example, a stray building left behind keeps
                // this phase waiting until it times out.
                if (_map.IslandCount == _initialIslands && _map.BuildingCount == _initialBuildings) {
                    TimingProbe.ReportTick("撤销放置");
                    _log.LogInfo(
                        $"[blueprint benchmark] 平台和建筑数量已恢复，撤销耗时 {ElapsedMilliseconds()} 毫秒。");
                    if (_verifyEdits) {
                        if (!_actions.CanRedo()) {
                            throw new InvalidOperationException("游戏没有记录可重做的放置动作。");
                        }
                        _actions.ScheduleRedo();
                        Enter(Phase.Redo);
                    } else Enter(Phase.Removed);
                } else if (_frames >= SettleFrames) {
                    throw new InvalidOperationException("撤销后平台或建筑数量没有恢复。");
                }
                break;
            case Phase.Redo:
                // Redo must bring back exactly the counts recorded when placement finished.
                if (_map.IslandCount == _placedIslands && _map.BuildingCount == _placedBuildings) {
                    TimingProbe.ReportTick("重做放置");
                    _log.LogInfo(
                        $"[blueprint benchmark] 重做恢复了平台和建筑数量，用时 {ElapsedMilliseconds()} 毫秒。");
                    Enter(Phase.Redone);
                } else if (_frames >= SettleFrames) {
                    throw new InvalidOperationException("重做或主动拆除后，平台与建筑数量不符合预期。");
                }
                break;
            case Phase.Redone:
                if (_frames < SettleFrames) break;
                // Selects the islands that are not in the snapshot. With 5 initial islands and 9
                // after placement, exactly 4 delete payloads must result, or the check throws.
                var payloads = _map.Islands
                    .Where(island => !_originalIslands.Contains(island.Id))
                    .Select(island => new ActionModifyIsland.DeletePayload(island.Id))
                    .ToArray();
                var player = ReadField<Player>(_actions, "Player");
                if (payloads.Length != _placedIslands - _initialIslands ||
                    !_actions.TryScheduleAction(new ActionModifyIsland(
                        _map, player, new ActionModifyIsland.Payload(payloads, false, false)))) {
                    throw new InvalidOperationException("无法提交平台拆除动作。");
                }
                _previousBatchedPaths = ConveyorPathRemoval.BatchedPaths;
                _previousBatchedBelts = ConveyorPathRemoval.BatchedBuildings;
                Enter(Phase.Delete);
                break;
            case Phase.Delete:
                // Deletion must bring the map back to the original baseline counts.
                if (_map.IslandCount == _initialIslands && _map.BuildingCount == _initialBuildings) {
                    TimingProbe.ReportTick("主动拆除");
                    _log.LogInfo(
                        $"[blueprint benchmark] 主动拆除后平台和建筑数量已恢复，用时 {ElapsedMilliseconds()} 毫秒。");
                    _log.LogInfo(
                        $"[blueprint benchmark] 批量注销了 {ConveyorPathRemoval.BatchedPaths - _previousBatchedPaths} 条传送带路径，共 {ConveyorPathRemoval.BatchedBuildings - _previousBatchedBelts} 格。");
                    Enter(Phase.Removed);
                } else if (_frames >= SettleFrames) {
                    throw new InvalidOperationException("重做或主动拆除后，平台与建筑数量不符合预期。");
                }
                break;
            case Phase.Removed:
                if (_frames < SettleFrames) break;
                TimingProbe.ReportTick("撤销后");
                // Restarted so the next log line measures only the synchronous save and the
                // lookup.
                _timer.Restart();
                if (!session.TrySaveCurrentSync()) {
                    throw new InvalidOperationException("游戏未能保存撤销后的存档。");
                }
                var saveEntry = ReadField<SavegameManager>(session, "SavegamesManager")
                    .FindMostRecentSavegameEntryByUid(uid);
                // Fails when the entry or its FullPath is null.
                if (saveEntry is not { FullPath: { } savePath }) {
                    throw new InvalidOperationException("未找到撤销后的存档文件。");
                }
                _log.LogInfo($"[blueprint benchmark] 撤销后存档写入耗时 {ElapsedMilliseconds()} 毫秒。{savePath}");
                return savePath;
        }
        // Null tells the caller to keep advancing.
        return null;
    }

    /// <summary>
    /// Clears the shared static sample only if this run set one. Clearing _starter makes repeated
    /// calls end placement only once.
    /// </summary>
    internal void Stop() {
        if (_cursor.DetailSample is not null) PlatformDetailPreview.BenchmarkSample = null;
        _starter?.StopBlueprintPlacement();
        _starter = null;
    }

    /// <summary>
    /// A synchronous import either has a placer already or has thrown in StartPreview, so it goes
    /// straight to Preview. Paste and async starts wait unless their placer is already up.
    /// </summary>
    private Phase StartPreviewPhase() => (!_clipboardPreview && !_asyncPreview) ||
                                        _runner.TryGetCurrentPlacer(out _)
        ? Phase.Preview
        : Phase.WaitingForPreview;

    /// <summary>
    /// Fetches the importer, starter and runner by reflection, then starts placement in one of
    /// three ways. Only the synchronous import requires the placer to exist immediately.
    /// </summary>
    private void StartPreview(GameSessionOrchestrator session) {
        var importer = ReadField<IBlueprintImporter>(
            ReadField<BlueprintLibrary>(session, "BlueprintLibrary"), "BlueprintImporter");
        var interactions = ReadField<object>(session, "PlayerInteractionOrchestrator");
        _starter = ReadField<IBlueprintStarter>(interactions, "_BlueprintStarter");
        _runner = ReadField<EntityPlacementRunner>(interactions, "EntityPlacementRunner");
        if (_clipboardPreview) {
            // The file's trimmed text is handed to the HUD's non-public paste handler, as if the
            // player had pasted it.
            var clipboard = File.ReadAllText(_blueprintPath).Trim();
            var history = UnityEngine.Object.FindFirstObjectByType<HUDBlueprintHistory>()
                          ?? throw new InvalidOperationException("游戏未启动蓝图历史 HUD。");
            var paste = AccessTools.MethodDelegate<Action<HUDBlueprintHistory, string>>(
                AccessTools.DeclaredMethod(
                    typeof(HUDBlueprintHistory), "HandleBlueprintPaste", [typeof(string)]));
            // Both timers start just before the paste, so its own cost is included.
            _timer.Restart();
            _pasteTimer.Restart();
            paste(history, clipboard);
            _log.LogInfo($"[blueprint benchmark] 粘贴调用返回耗时 {ElapsedMilliseconds()} 毫秒。");
            TimingProbe.ReportTick("粘贴调用");
            if (_runner.TryGetCurrentPlacer(out var historyPlacer)) {
                SetUpCursor(session.Viewport, historyPlacer);
            }
            return;
        }
        _timer.Restart();
        if (_asyncPreview) {
            // LibraryBlueprintFile wraps the path and importer, and placement starts from its
            // entry's blueprint.
            var file = new LibraryBlueprintFile(_blueprintPath, importer, _log);
            _starter.StartBlueprintPlacement(file.Entry.Blueprint);
            if (_runner.TryGetCurrentPlacer(out var filePlacer)) {
                SetUpCursor(session.Viewport, filePlacer);
            }
            return;
        }
        var json = File.ReadAllText(_blueprintPath);
        // Throws with the importer's error message when the JSON does not import.
        if (!importer.TryImport(json, out IAnnotatedBlueprint blueprint, out _, out var error)) {
            throw new InvalidOperationException("蓝图导入失败。" + error.Message);
        }
        _log.LogInfo(
            $"[blueprint benchmark] 导入 {Path.GetFileName(_blueprintPath)} 耗时 {ElapsedMilliseconds()} 毫秒。");
        _starter.StartBlueprintPlacement(blueprint);
        if (!_runner.TryGetCurrentPlacer(out var placer)) {
            throw new InvalidOperationException("游戏未启动平台蓝图放置。");
        }
        SetUpCursor(session.Viewport, placer);
    }

    /// <summary>
    /// Requires a flat modular placer and an island blueprint. The preview-only path picks a sample
    /// platform and moves the camera to it. In footprint mode with an island at the origin, the
    /// other path sets a conflict anchor and checks that an early click is blocked. Both paths then
    /// replace the mouse and confirmation trackers with the scripted cursor.
    /// </summary>
    private void SetUpCursor(Viewport viewport, IEntityPlacer placer) {
        if (placer is not ModularEntityPlacer<FlatPlacementData> modular ||
            _runner.CurrentBlueprintOrDefault() is not AnnotatedIslandBlueprint annotated) {
            throw new InvalidOperationException("本次采样需要平台蓝图。");
        }
        if (_checkPlatformWarning) CheckPlatformWarning(annotated.IslandBlueprint);
        if (_previewOnly) {
            var island = annotated.IslandBlueprint;
            // A blueprint within both compact limits is treated as one unit whose buildings are
            // all expected to be drawn.
            var singleChunk = island.Entries.Length <= PlatformDetailPreview.CompactPlatforms && island.BuildingCount <= PlatformDetailPreview.CompactBuildings;
            // First throws when no entry has a building blueprint.
            var sample = island.Entries.First(entry => entry.BuildingBlueprint is not null);
            var sampleBuildings = sample.BuildingBlueprint.BuildingCount;
            // Keeps the largest entry that has between 1 and HoverBuildings buildings, and
            // otherwise keeps the first one with buildings. With counts 300, 40, 80 and a limit of
            // 100, it takes 40 (300 is over the limit), then 80 (larger).
            if (_checkDetails && !singleChunk) {
                foreach (var entry in island.Entries) {
                    var count = entry.BuildingBlueprint?.BuildingCount ?? 0;
                    if (count > 0 && count <= PlatformDetailPreview.HoverBuildings &&
                        (sampleBuildings > PlatformDetailPreview.HoverBuildings || count > sampleBuildings)) {
                        sample = entry;
                        sampleBuildings = count;
                    }
                }
            }
            var sampleLocal = sample.Chunk_L;
            if (_checkDetails) {
                // Rotates the sample's first layout chunk into global space and converts it back
                // to an offset from Anchor, so the detail cursor points at a real chunk of that
                // platform.
                var sampleTransform = new GlobalChunkTransform(
                    ScriptedCursor.Anchor + sampleLocal, sample.Rotation);
                sampleLocal = sample.Definition.Layout.GetChunkPositions()[0]
                                  .ToGlobal(ref sampleTransform) - ScriptedCursor.Anchor;
                // Expects all buildings when compact, the sample's count when it is within the
                // hover limit, and none otherwise.
                _expectedDetails = singleChunk ? island.BuildingCount
                    : sampleBuildings <= PlatformDetailPreview.HoverBuildings ? sampleBuildings : 0;
                _cursor.DetailOffset = sampleLocal;
                _cursor.DetailSample = new PlatformDetailPreview.PreviewSample();
                PlatformDetailPreview.BenchmarkSample = _cursor.DetailSample;
            }
            // Centres the camera on the sample chunk at zoom 24 by editing and restoring the
            // viewport's serialized state.
            var world = (ScriptedCursor.Anchor + sampleLocal).ToCenter_W();
            var data = viewport.Serialize();
            data.PositionX = world.x;
            data.PositionY = world.z;
            data.Zoom = 24;
            viewport.Deserialize(data);
            TimingProbe.ReportTick("点选蓝图");
        } else if (PlatformFootprintPreview.Enabled &&
                   _map.TryGetIsland(GlobalChunkCoordinate.Origin, out _)) {
            // outputChunk is where the first entry's first chunk falls with the cursor at the
            // origin. Subtracting that offset from the origin gives a cursor spot that puts this
            // chunk onto the origin, where TryGetIsland found an existing island.
            var sample = annotated.IslandBlueprint.Entries[0];
            var transform = new GlobalChunkTransform(
                GlobalChunkCoordinate.Origin + sample.Chunk_L, sample.Rotation);
            var outputChunk = sample.Definition.Layout.GetChunkPositions()[0]
                .ToGlobal(ref transform);
            _cursor.ConflictAnchor = GlobalChunkCoordinate.Origin -
                                     (outputChunk - GlobalChunkCoordinate.Origin);
            // An empty placement data stands for a preview that is not ready yet, so the click
            // must not be confirmed.
            using (var previewData = new FlatPlacementData(ReadField<Core.Logging.ILogger>(_map, "Logger"))) {
                CheckConfirmation(placer.PlacementInput, previewData, false);
            }
        }
        // Afterwards only the scripted cursor, added last, sets the position and confirmation.
        modular.RemoveTracker<MousePlacementTracker<GlobalChunkCoordinate>>();
        modular.RemoveTracker<CompletePlacementTracker>();
        modular.AddTrackerAtEnd(_cursor);
    }

    /// <summary>
    /// Builds a two-platform blueprint whose first platform holds one building above the top
    /// allowed layer and whose second platform is empty. It places five copies of the platform and
    /// checks that only the copy starts at indexes 0 and 2 are drawn with a warning, while every
    /// island still counts as placeable.
    /// </summary>
    private void CheckPlatformWarning(IslandBlueprint sample) {
        var viewportLayers = ReadField<IViewportLayersController>(_starter, "ViewportLayersController");
        var interactionMode = ReadField<IInteractionMode>(_starter, "InteractionMode");
        var player = ReadField<Player>(_starter, "Player");
        var sampleEntry = sample.Entries.First(entry =>
            entry.BuildingBlueprint is { BuildingCount: > 0 });
        var building = sampleEntry.BuildingBlueprint.Entries[0];
        // One layer above MaxBuildingLayer, so this building is out of range.
        var origin = new TileVector(0, 0, (short)(viewportLayers.MaxBuildingLayer + 1));
        var singleBuilding = new BuildingBlueprint(new[] {
            new BuildingBlueprint.Entry(
                building.Definition, origin, building.Rotation, building.AdditionalConfigData)
        });
        var start = GlobalChunkCoordinate.Origin;
        var outputs = sampleEntry.Definition.Layout.GetChunkPositions();
        // The platform's width along x in chunks, so the second entry sits directly beside the
        // first.
        var width = new ChunkVector(outputs.Max(tile => tile.x) - outputs.Min(tile => tile.x) + 1, 0, 0);
        var pair = new IslandBlueprint(new[] {
            new IslandBlueprint.Entry(sampleEntry.Definition, new ChunkVector(0, 0, 0),
                GridRotation.NoRotate, sampleEntry.Configuration, singleBuilding),
            new IslandBlueprint.Entry(sampleEntry.Definition, width,
                GridRotation.NoRotate, sampleEntry.Configuration, null)
        });
        var size = new ChunkVector(pair.Dimensions.x, 0, 0);
        // The drag runs from start to start plus the pair's x dimension.
        var input = new BlueprintPlacementInput<GlobalChunkCoordinate>(GridRotation.NoRotate, false) {
            StartPosition = start,
            EndPosition = start + size,
        };
        var holder = new PlacementInputHolder(input);
        var cacheComputer = new BlueprintBuildingStaticAllowabilityCacheComputer(
            viewportLayers, interactionMode, player);
        using var data = new FlatPlacementData(ReadField<Core.Logging.ILogger>(_map, "Logger"));
        data.AdditionalData.AttachData<ICachedBlueprintData>(
            cacheComputer.ComputeData(pair));
        var positions = new[] {
            start, start + width, start + size, start + size + width,
            start + size + size,
        };
        for (var index = 0; index < positions.Length; index++) {
            var transform = new GlobalChunkTransform(positions[index], GridRotation.NoRotate);
            var island = new IslandDescriptor(sampleEntry.Definition, ref transform,
                null, null);
            // Every island is added as Free, so any warning must come from the drawer and not from
            // this data.
            data.AddIslandPlacement(new IslandPlacement(island, PlacementAllowability.Free, index));
        }
        var drawer = new PlacementIslandsDrawer(_map.Layout, null);
        drawer.SetNewPlacementData(data, holder);
        // The drawer's private DrawData is keyed by position; ToDictionary would throw if two
        // entries shared a position.
        var drawn = ReadField<List<IslandPreviewRenderData>>(drawer, "DrawData").ToDictionary(
            entry => entry.Transform.Position, entry => entry.PlacementAllowability);
        // Fails if any index has a non-default state other than exactly 0 and 2.
        var duplicateProblem = positions.Where((_, i) =>
            (drawn[positions[i]] == default(PlacementAllowability)) != (i is 0 or 2)).Any();
        if (duplicateProblem || data.Islands.Any(entry =>
                !entry.PlacementAllowability.WillBePlaced())) {
            throw new InvalidOperationException("超层建筑的提示没有只标红蓝图副本中受影响的平台。");
        }
        _log.LogInfo("[blueprint benchmark] 已核对超层建筑会标红两个副本中的对应平台，不改变平台的实际放置判定。");
    }

    /// <summary>
    /// Feeds a synthetic confirm key through the placer's first tracker and a fresh
    /// CompletePlacementTracker. It then checks that the blueprint input became Confirmed exactly
    /// when hasPreview is true.
    /// </summary>
    private void CheckConfirmation(PlacementInputHolder input, IPlacementData data, bool hasPreview) {
        if (!_runner.TryGetCurrentPlacer(out var placer) ||
            placer is not ModularEntityPlacer<FlatPlacementData> modular) {
            throw new InvalidOperationException("找不到蓝图预览输入处理器。");
        }
        var preview = modular.PlacementTrackers[0];
        var confirmation = new CompletePlacementTracker();
        var keys = new KeySet(KeyCode.Mouse0);
        var confirmBinding = new Keybinding("building-placement.confirm-placement", keys);
        var downstream = new InputDownstreamContext(
            new Dictionary<string, Keybinding> {
                ["building-placement.confirm-placement"] = confirmBinding
            });
        var held = new[] { (confirmBinding, keys) };
        // Two updates with the held-key arrays swapped, each followed by a preview Track, give the
        // trackers the key's state change across two frames.
        downstream.Update(Array.Empty<(Keybinding, KeySet)>(), held,
            default, default, 0, null);
        preview.Track(downstream, null, input, null, data, null, out _);
        downstream.Update(held, Array.Empty<(Keybinding, KeySet)>(), default, default, 0, null);
        preview.Track(downstream, null, input, null, data, null, out _);
        confirmation.Track(downstream, null, input, null, data, null, out _);
        var blueprint = input.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
        if (blueprint.Confirmed != hasPreview)
            throw new InvalidOperationException("蓝图确认输入没有按预览就绪状态处理。");
        // Reset so this check never triggers a real placement.
        blueprint.Confirmed = false;
        _log.LogInfo(hasPreview ? "[blueprint benchmark] 预览就绪后的点击已确认。"
            : "[blueprint benchmark] 预览出现前的点击已拦截。");
    }

    /// <summary>
    /// Each phase starts its own frame count and timer, which the SettleFrames limits and the
    /// timing logs depend on.
    /// </summary>
    private void Enter(Phase phase) {
        _phase = phase;
        _frames = 0;
        _timer.Restart();
    }

    /// <summary>
    /// Invariant culture keeps the decimal point the same in every log.
    /// </summary>
    private string ElapsedMilliseconds() => _timer.Elapsed.TotalMilliseconds
        .ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a field by name from the owner's runtime type. A missing field, a null value or a
    /// wrong type all throw with the type and field name.
    /// </summary>
    private static T ReadField<T>(object owner, string name) {
        var value = AccessTools.Field(owner.GetType(), name)?.GetValue(owner);
        return value is T result ? result : throw new InvalidOperationException(
            $"无法读取 {owner.GetType().Name}.{name}。");
    }

    /// <summary>
    /// Replaces mouse input for the placer, deriving its cursor position from how many times Track
    /// has been called.
    /// </summary>
    private sealed class ScriptedCursor : IPlacementTracker {
        internal static readonly GlobalChunkCoordinate Anchor = new(80, 80, 0);
        internal const int PreviewPositions = 3;
        /// <summary>
        /// The cursor holds each preview position for this many Track calls.
        /// </summary>
        private const int FramesPerPosition = 4;
        private int _frames;
        private bool _confirmed;
        internal int PreviewMoves { get; private set; }
        internal GlobalChunkCoordinate? ConflictAnchor { get; set; }
        internal bool AtConflictAnchor { get; private set; }
        internal bool ConfirmRequested { get; set; }
        internal ChunkVector DetailOffset { get; set; }
        internal PlatformDetailPreview.PreviewSample DetailSample { get; set; }
        internal bool ResumeMoving { get; set; }

        public void Track(
            InputDownstreamContext inputContext,
            Viewport viewport,
            PlacementInputHolder placementInput,
            IReadOnlyMapLayoutModel map,
            IPlacementData placementData,
            IPlacementErrors placementErrors,
            out bool inputUpdated
        ) {
            var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
            // Subtracts 1 when a conflict anchor is set, so only the first call is negative.
            // Without it, calls 0 to 3 give position 0, 4 to 7 give 1, and every later call stays
            // clamped at 2.
            var preview = _frames++ - (ConflictAnchor.HasValue ? 1 : 0);
            var position = ResumeMoving
                ? PreviewPositions
                : Math.Min(Math.Max(preview, 0) / FramesPerPosition, PreviewPositions - 1);
            // True only for that first call when a conflict anchor is set.
            AtConflictAnchor = preview < 0;
            var cursor = AtConflictAnchor
                ? ConflictAnchor!.Value : Anchor + new ChunkVector(position, 0, 0);
            // Keeps the detail sample's cursor on the chosen platform chunk as the blueprint
            // moves.
            if (DetailSample is not null) DetailSample.Cursor = cursor + DetailOffset;
            var confirm = ConfirmRequested && !_confirmed;
            // Reports a change on the first call, after any move and on the confirming call.
            inputUpdated = !input.StartedPlacement || !input.StartPosition.Equals(cursor) ||
                !input.EndPosition.Equals(cursor) || confirm;
            // Never decreases, and is not counted on the anchor call. Resuming at position 3
            // raises it to 4.
            if (!AtConflictAnchor) PreviewMoves = Math.Max(PreviewMoves, position + 1);
            input.StartPosition = cursor;
            input.EndPosition = cursor;
            input.StartedPlacement = true;
            input.StartedDragging = false;
            // True on one call only, because _confirmed is latched just below.
            input.Confirmed = confirm;
            input.Cancelled = false;
            input.UseForce = false;
            _confirmed |= confirm;
        }
    }

    /// <summary>
    /// Flow: Start, RemovalChecked, optional WaitingForPreview, Preview, then either the
    /// preview-only detail phases or Place, Placed and Remove. With edit verification, Redo, Redone
    /// and Delete follow. Every placing run ends with Removed.
    /// </summary>
    private enum Phase {
        Start,
        RemovalChecked,
        WaitingForPreview,
        Preview,
        PreviewDetails,
        PreviewResumed,
        PreviewDone,
        Place,
        Placed,
        Remove,
        Redo,
        Redone,
        Delete,
        Removed,
    }
}
