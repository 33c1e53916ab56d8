/*
 * Runs a scripted load benchmark chosen by command-line arguments, advancing one step per game
 * tick through Harmony postfixes on the Tick methods of the main menu and the game session. A
 * single static instance moves through Phase. In the menu it waits MenuSettleFrames ticks, then
 * loads the save at _index under a fresh session uid. In the session it logs the time to the first
 * update and samples SessionFrames ticks. It may then run a library check, blueprint sampling or a
 * save round trip before returning to the menu for the next save. CheckDeadline, called from
 * outside, stops a stalled run, and Dispose detaches the instance from the patches.
 */
using BepInEx.Logging;
using Game.Core.Blueprint.Importer;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Shapez2Performance;

internal sealed class LoadBenchmark : IDisposable
{
    private enum Phase { Menu, Loading, Sampling, Blueprint, Saving, Returning, Complete }
    private const string SaveArgument = "--jallelio-perf-save=";
    private const string BlueprintArgument = "--jallelio-perf-blueprint=";
    private const string LibraryArgument = "--jallelio-perf-blueprint-library=";
    private const string StayArgument = "--jallelio-perf-stay";
    private const string SaveCheckArgument = "--jallelio-perf-save-check";
    private const int MenuSettleFrames = 30;
    private const int SessionFrames = 300;
    /// <summary>
    /// Seconds allowed in any phase except Blueprint and Complete before CheckDeadline stops the
    /// run.
    /// </summary>
    private const int TransitionTimeoutSeconds = 300;
    /// <summary>
    /// Read by the static postfixes. While it is null, every tick is ignored.
    /// </summary>
    private static LoadBenchmark _active;

    private readonly ManualLogSource _log;
    /// <summary>
    /// This is a list because blueprint sampling and the save check append further saves to load
    /// after the initial ones.
    /// </summary>
    private readonly List<string> _savePaths;
    /// <summary>
    /// The first blueprint is taken in the constructor. The rest are taken one at a time, each
    /// after a preview-only run completes.
    /// </summary>
    private readonly Queue<string> _blueprintPaths;
    private BlueprintBenchmark _blueprint;
    private readonly bool _stayInLastSession;
    private readonly bool _saveCheck =
        Environment.GetCommandLineArgs().Contains(SaveCheckArgument, StringComparer.Ordinal);
    /// <summary>
    /// Counts recorded before the first save. Each later reload in the save check is compared
    /// against them.
    /// </summary>
    private int _savedIslands;
    private int _savedBuildings;
    /// <summary>
    /// Once blueprint sampling returns a save, the run stays in the game on the last save instead
    /// of going back to the menu.
    /// </summary>
    private string _removedSave;
    private Phase _phase = Phase.Menu;
    private int _menuFrames;
    private int _sessionFrames;
    /// <summary>
    /// Index into _savePaths. It changes only in ReturnToMenu.
    /// </summary>
    private int _index;
    private string _sessionUid;
    private readonly Stopwatch _timer = Stopwatch.StartNew();

    private LoadBenchmark(ManualLogSource log, string[] savePaths, string[] blueprintPaths,
        bool stayInLastSession)
    {
        _stayInLastSession = stayInLastSession;
        _log = log;
        _savePaths = new List<string>(savePaths);
        _blueprintPaths = new Queue<string>(blueprintPaths);
        if (_blueprintPaths.TryDequeue(out var path)) _blueprint = new(log, path);
    }

    /// <summary>
    /// Returns null without patching when no save argument is given. Each save must exist and end
    /// in .spz2. Blueprints need exactly one save and existing .spz2bp files, several blueprints
    /// need the preview-only flag, and the save check needs one save and no blueprints. Any
    /// violation is logged and yields null.
    /// </summary>
    internal static LoadBenchmark TryStart(Harmony harmony, ManualLogSource log)
    {
        var savePaths = Environment.GetCommandLineArgs()
            .Where(arg => arg.StartsWith(SaveArgument, StringComparison.Ordinal))
            .Select(arg => arg.Substring(SaveArgument.Length)).ToArray();
        if (savePaths.Length == 0) return null;
        try
        {
            var paths = savePaths.Select(Path.GetFullPath).ToArray();
            foreach (var path in paths)
                if (!string.Equals(Path.GetExtension(path), ".spz2", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(path))
                    throw new ArgumentException($"存档副本不存在或扩展名不是 .spz2。{path}");
            var blueprintPaths = Environment.GetCommandLineArgs()
                .Where(arg => arg.StartsWith(BlueprintArgument, StringComparison.Ordinal))
                .Select(arg => Path.GetFullPath(arg.Substring(BlueprintArgument.Length))).ToArray();
            if (blueprintPaths.Length != 0 && (paths.Length != 1 || blueprintPaths.Any(path =>
                    !File.Exists(path) || !string.Equals(Path.GetExtension(path), ".spz2bp",
                        StringComparison.OrdinalIgnoreCase))))
                throw new ArgumentException("蓝图采样需要一个 .spz2 存档副本和有效的 .spz2bp 蓝图文件。");
            if (blueprintPaths.Length > 1 &&
                !Environment.GetCommandLineArgs()
                    .Contains(BlueprintBenchmark.PreviewOnlyArgument, StringComparer.Ordinal))
                throw new ArgumentException("测多个蓝图时需启用近景预览采样。");
            if (Environment.GetCommandLineArgs().Contains(SaveCheckArgument, StringComparer.Ordinal) &&
                (paths.Length != 1 || blueprintPaths.Length != 0))
                throw new ArgumentException("保存采样只接受一个 .spz2 存档副本。");
            var orchestratorType = typeof(MainMenuOrchestrator);
            var sessionType = typeof(GameSessionOrchestrator);
            // Both lookups run before either patch is applied, so a missing Tick method leaves the
            // game unpatched.
            var orchestratorTick = AccessTools.DeclaredMethod(orchestratorType, "Tick", [typeof(float)]) ??
                throw new MissingMethodException(orchestratorType.FullName, "Tick");
            var sessionTick = AccessTools.DeclaredMethod(sessionType, "Tick", [typeof(float)]) ??
                throw new MissingMethodException(sessionType.FullName, "Tick");
            harmony.Patch(orchestratorTick, postfix: new(typeof(LoadBenchmark), nameof(ObserveMenu)));
            harmony.Patch(sessionTick, postfix: new(typeof(LoadBenchmark), nameof(ObserveSession)));
            var stay = Environment.GetCommandLineArgs().Contains(StayArgument, StringComparer.Ordinal);
            _active = new(log, paths, blueprintPaths, stay);
            log.LogInfo($"[load benchmark] 已安排 {paths.Length} 次读档。");
            return _active;
        }
        catch (Exception exception)
        {
            log.LogError($"[load benchmark] 无法启动。{exception.GetBaseException().Message}");
            return null;
        }
    }

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the orchestrator's private fields of the
    /// same names.
    /// </summary>
    private static void ObserveMenu(bool ___IsInitialized, bool ___IsDisposed, Core.Logging.ILogger ___Logger,
        GameSessionOrchestrator ___BackgroundGameOrchestrator, IGameFlowNavigator ___FlowNavigator)
    {
        if (___IsInitialized && !___IsDisposed)
            _active?.AdvanceMenu(___Logger, ___BackgroundGameOrchestrator, ___FlowNavigator);
    }

    private static void ObserveSession(GameSessionOrchestrator __instance, bool ___IsInitialized,
        bool ___IsDisposed, SavegameOptionsManager ___SavegameOptionsManager,
        IGameFlowNavigator ___GameFlowNavigator)
    {
        if (___IsInitialized && !___IsDisposed && ___SavegameOptionsManager != null)
        {
            var active = _active;
            // Ticks from any session whose uid differs from the one this benchmark started are
            // ignored.
            if (active != null && ___SavegameOptionsManager.Uid == active._sessionUid)
                active.AdvanceSession(__instance, ___GameFlowNavigator, ___SavegameOptionsManager.Uid);
        }
    }

    private void AdvanceMenu(Core.Logging.ILogger logger, GameSessionOrchestrator backgroundGame,
        IGameFlowNavigator navigator)
    {
        // The first menu tick after ReturnToMenu turns Returning back into Menu and restarts both
        // the settle count and the timer.
        if (_phase == Phase.Returning) { _phase = Phase.Menu; _menuFrames = 0; _timer.Restart(); }
        if (_phase != Phase.Menu || ++_menuFrames < MenuSettleFrames) return;
        if (_index == _savePaths.Count)
        {
            _phase = Phase.Complete;
            _log.LogInfo($"[load benchmark] 完成 {_index} 次采样，已返回主菜单。");
            return;
        }

        var path = _savePaths[_index];
        // A new uid for each load lets ObserveSession recognise the session that was started here.
        _sessionUid = Guid.NewGuid().ToString("D");
        _phase = Phase.Loading;
        _log.LogInfo($"[load benchmark {_index + 1}] 开始 {Path.GetFileName(path)}，会话 {_sessionUid}。");
        _timer.Restart();
        try
        {
            var reader = new SaveFileAccessor(logger).Read(path, backgroundGame.DataSerializers);
            navigator.LoadSession(new GameStartOptionsContinueExisting(reader, false, _sessionUid, false));
        }
        catch (Exception exception)
        {
            Stop(exception.GetBaseException().Message);
        }
    }

    private void AdvanceSession(GameSessionOrchestrator session, IGameFlowNavigator navigator, string uid)
    {
        // Loading ends on the session's first tick, so the time since the load request is the
        // reported load time.
        if (_phase == Phase.Loading)
        {
            var seconds = _timer.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture);
            var map = Traverse.Create(session).Field("MapModel").GetValue<Game.Core.Map.Model.MapModel>();
            // In the save check, every reload after the first must match the counts recorded
            // before saving.
            if (_saveCheck && _index > 0 &&
                (map.IslandCount != _savedIslands || map.BuildingCount != _savedBuildings))
            {
                Stop("重读后的平台或建筑数量与保存前不符。");
                return;
            }
            _log.LogInfo(
                $"[load benchmark {_index + 1}] 首次游戏更新 {seconds} 秒。平台 {map.IslandCount}，建筑 {map.BuildingCount}。");
            _sessionFrames = 0;
            _phase = Phase.Sampling;
            _timer.Restart();
        }
        if (_phase == Phase.Blueprint)
        {
            try
            {
                // A returned save path is appended to the list and loaded next through the menu.
                _removedSave = _blueprint.Advance(session, uid);
                if (_removedSave != null)
                {
                    _savePaths.Add(_removedSave);
                    ReturnToMenu(navigator);
                }
                else if (_blueprint.PreviewOnlyCompleted)
                {
                    // The next queued blueprint restarts sampling in the same session. _index
                    // stays 0, so that sampling enters the Blueprint phase again.
                    if (_blueprintPaths.TryDequeue(out var next))
                    {
                        _blueprint = new(_log, next);
                        _sessionFrames = 0;
                        _phase = Phase.Sampling;
                        _timer.Restart();
                    }
                    else
                    {
                        _phase = Phase.Complete;
                        _log.LogInfo("[load benchmark] 近景预览采样完成。");
                    }
                }
            }
            catch (Exception exception)
            {
                Stop(exception.GetBaseException().Message);
            }
            return;
        }
        if (_phase == Phase.Saving)
        {
            CheckSavedFiles(session, navigator, uid);
            return;
        }
        if (_phase != Phase.Sampling || ++_sessionFrames < SessionFrames) return;
        // The library check runs only during the first save's session.
        var libraryArgument = _index == 0
            ? Environment.GetCommandLineArgs().FirstOrDefault(
                arg => arg.StartsWith(LibraryArgument, StringComparison.Ordinal))
            : null;
        if (libraryArgument != null)
            try
            {
                OnDemandBlueprintLibrary.CheckInGame(libraryArgument.Substring(LibraryArgument.Length));
            }
            catch (Exception exception)
            {
                Stop(exception.GetBaseException().Message);
                return;
            }

        // First pass of the save check: record the counts, submit an asynchronous save, then wait
        // in Saving until its file appears.
        if (_saveCheck && _index == 0)
        {
            var map = Traverse.Create(session).Field("MapModel")
                .GetValue<Game.Core.Map.Model.MapModel>();
            _savedIslands = map.IslandCount;
            _savedBuildings = map.BuildingCount;
            _timer.Restart();
            if (!session.TrySaveCurrentAsync())
            {
                Stop("手动保存失败。");
                return;
            }
            _log.LogInfo($"[save benchmark] 手动保存提交 {_timer.Elapsed.TotalMilliseconds:F2} 毫秒。");
            TimingProbe.ReportTick("手动保存");
            _phase = Phase.Saving;
            return;
        }
        // One initial save plus the two snapshots appended by CheckSavedFiles puts this last
        // reload at index 2. It submits a final save and asks the pause menu to return to the
        // desktop.
        if (_saveCheck && _index == _savePaths.Count - 1)
        {
            _phase = Phase.Complete;
            _timer.Restart();
            if (!session.TrySaveCurrentAsync()) { Stop("退出前保存提交失败。"); return; }
            TimingProbe.ReportTick("退出前保存");
            _log.LogInfo($"[save benchmark] 两个存档均已重读，退出前保存提交 {_timer.Elapsed.TotalMilliseconds:F2} 毫秒，会话 {uid}。");
            var pauseMenu = UnityEngine.Object
                .FindFirstObjectByType<HUDPauseMenu>(UnityEngine.FindObjectsInactive.Include);
            if (pauseMenu != null)
                AccessTools.MethodDelegate<Action<HUDPauseMenu>>(
                    AccessTools.DeclaredMethod(typeof(HUDPauseMenu), "StartReturnToDesktop"))(pauseMenu);
            else
                Stop("找不到退出游戏的暂停菜单。");
            return;
        }
        // Blueprint sampling follows only the first save's sampling.
        if (_blueprint != null && _index == 0) { _phase = Phase.Blueprint; _timer.Restart(); return; }
        // Staying in the game applies only on the last save. Earlier saves still return to the
        // menu.
        if (_removedSave != null || _stayInLastSession)
        {
            if (_index == _savePaths.Count - 1)
            {
                _phase = Phase.Complete;
                _log.LogInfo(_removedSave != null
                    ? "[load benchmark] 已重读撤销后的存档，当前停留在游戏内。"
                    : "[load benchmark] 采样完成，当前停留在最后一个存档。");
                return;
            }
        }
        ReturnToMenu(navigator);
    }

    private void CheckSavedFiles(GameSessionOrchestrator session, IGameFlowNavigator navigator, string uid)
    {
        try
        {
            var manager = Traverse.Create(session).Field("SavegamesManager").GetValue<SavegameManager>();
            // While the asynchronous save has no entry yet, this returns, so the check repeats
            // each tick until the entry appears or CheckDeadline stops the run.
            var path = manager.FindMostRecentSavegameEntryByUid(uid)?.FullPath;
            if (path == null)
                return;

            _log.LogInfo(
                $"[save benchmark] 手动保存落盘 {_timer.Elapsed.TotalMilliseconds:F2} 毫秒，{new FileInfo(path).Length} 字节。{path}");
            _timer.Restart();
            if (!session.TrySaveCurrentSync())
                throw new IOException("同步保存失败。");

            var second = manager.FindMostRecentSavegameEntryByUid(uid)?.FullPath;
            // The synchronous save must produce a snapshot distinct from the asynchronous one.
            if (second == null || second == path)
                throw new IOException("未找到同步保存所写的快照。");

            _log.LogInfo(
                $"[save benchmark] 同步保存完成 {_timer.Elapsed.TotalMilliseconds:F2} 毫秒，{new FileInfo(second).Length} 字节。{second}");
            TimingProbe.ReportTick("同步保存");

            // Both snapshots become the next loads, where their counts are checked.
            _savePaths.Add(path);
            _savePaths.Add(second);
            ReturnToMenu(navigator);
        }
        catch (Exception exception)
        {
            Stop(exception.GetBaseException().Message);
        }
    }

    private void ReturnToMenu(IGameFlowNavigator navigator)
    {
        // Advancing the index here means the next menu load takes the following save.
        _index++;
        _sessionUid = null;
        _phase = Phase.Returning;
        _timer.Restart();
        navigator.LoadMainMenu();
    }

    internal void CheckDeadline()
    {
        // During blueprint sampling, the blueprint's own deadline replaces the phase timeout.
        if (_phase == Phase.Blueprint)
        {
            if (_blueprint.IsOverdue) Stop($"第 {_index + 1} 次采样的蓝图操作超时。");
            return;
        }
        if (_phase == Phase.Complete) return;
        if (_timer.Elapsed.TotalSeconds >= TransitionTimeoutSeconds)
            Stop($"第 {_index + 1} 次采样在 {_phase} 阶段超时。");
    }

    private void Stop(string message)
    {
        // In Complete, both observers stop advancing, so the run ends where it is.
        _phase = Phase.Complete;
        _blueprint?.Stop();
        _log.LogError($"[load benchmark] {message}");
    }

    public void Dispose() => _active = null;
}
