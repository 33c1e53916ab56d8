/*
 * Moves the parsing of large pasted blueprint text off the main thread and caches the last result.
 * The prefix on HUDBlueprintHistory.HandleBlueprintPaste turns a qualifying paste into a Request,
 * and its Read runs on the thread pool. When polled, Update waits for the read, then calls the
 * paste handler again with _replay set. On that replay the handler runs, and its rewritten
 * TryImport call reaches Import, which migrates, sanitizes and writes the prepared candidate on
 * the main thread. Only one Request reads at a time, and a newer paste waits in _pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Threading.Tasks;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Importer;
using Game.Core.Blueprint.Importer.Deserialization;
using Game.Core.Coordinates;
using Game.HUD;
using Game.HUD.BlueprintPlacement;
using HarmonyLib;
using UnityEngine;

namespace Shapez2Performance {
    internal static class ClipboardBlueprintLoad {
        internal const string DisableArgument = "--jallelio-perf-original-clipboard-paste";
        private const string DisableCacheArgument = "--jallelio-perf-no-clipboard-cache";
        /// <summary>
        /// Last island blueprint built from a replayed paste, keyed by owner, importer and exact
        /// text; Release clears it.
        /// </summary>
        private static (HUDBlueprintHistory Owner, IBlueprintImporter Importer, string Text, AnnotatedIslandBlueprint
            Blueprint, int Version)? _lastPaste;
        private static bool _cacheEnabled;
        private static Request _pending;
        private static Request _working;
        private static Request _replay;
        /// <summary>
        /// Bound after HandleBlueprintPaste is patched, so each call runs the prefix and the
        /// transpiled body again.
        /// </summary>
        private static Action<HUDBlueprintHistory, string> _paste;
        private static Func<HUDPart,Player> _player;
        
        internal static void Install(Harmony harmony) {
            _cacheEnabled = !Environment.GetCommandLineArgs().Contains(DisableCacheArgument, StringComparer.Ordinal);
            var method = AccessTools.DeclaredMethod(typeof(HUDBlueprintHistory), "HandleBlueprintPaste",
                new[] { typeof(string) }) ?? throw new MissingMethodException("HUDBlueprintHistory", "HandleBlueprintPaste(string)");
            _player = AccessTools.MethodDelegate<Func<HUDPart,Player>>(AccessTools.PropertyGetter(typeof(HUDPart), "Player"), null);
            var type = typeof(ClipboardBlueprintLoad);
            var entityRunner = typeof(EntityPlacementRunner);
            harmony.Patch(method, prefix: new HarmonyMethod(type, nameof(QueuePaste)), transpiler: new HarmonyMethod(type, nameof(UsePreparedImport)));
            _paste = AccessTools.MethodDelegate<Action<HUDBlueprintHistory, string>>(method);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(HUDBlueprintHistory), "OnDispose"), new HarmonyMethod(type, nameof(Release)));
            harmony.Patch(AccessTools.DeclaredMethod(entityRunner, "StartPlacement", new[] { typeof(IEntityPlacer), typeof(bool), typeof(GridRotation) }), new HarmonyMethod(type, nameof(Cancel)));
            harmony.Patch(AccessTools.DeclaredMethod(entityRunner, "StopCurrentPlacement"), new HarmonyMethod(type, nameof(Cancel)));
            harmony.Patch(AccessTools.DeclaredMethod(entityRunner, "Update"), new HarmonyMethod(type, nameof(CancelOnEscape)));
        }

        private static bool QueuePaste(HUDBlueprintHistory __instance, string __0,
            IBlueprintImporter ___BlueprintImporter, IInteractionMode ___InteractionMode,
            IBlueprintStarter ___BlueprintStarter) {
            // During a replay the handler must run as normal so that its TryImport call reaches
            // Import.
            if (_replay != null) {
                return true;
            }
            Cancel();
            // The game's own synchronous import handles text shorter than 262144 characters, text
            // without the SHAPEZ2- prefix, any importer or deserializer other than the stock
            // types, and any mode that forbids blueprints.
            if (__0.Length < 262144 || !__0.StartsWith("SHAPEZ2-", StringComparison.Ordinal)
                    || ___BlueprintImporter.GetType() != typeof(BlueprintImporter)
                    || ___BlueprintImporter.Deserializer.GetType() != typeof(BlueprintDeserializer)
                    || !___InteractionMode.AllowBlueprints(_player(__instance))) {
                return true;
            }
            // Text identical to the cached paste for the same history and importer is served from
            // the cache by Import, so the handler runs at once.
            if (_lastPaste is var cached && cached.HasValue && ReferenceEquals(cached.Value.Owner, __instance)
                    && ReferenceEquals(cached.Value.Importer, ___BlueprintImporter) && string.Equals(cached.Value.Text, __0, StringComparison.Ordinal)) {
                BlueprintSelectionLoad.Cancel();
                return true;
            }

            BlueprintSelectionLoad.Cancel();
            ___BlueprintStarter.StopBlueprintPlacement();
            _pending = new(__instance, ___BlueprintImporter, __0);
            StartPending();
            return false;
        }

        /// <summary>
        /// A running read cannot be stopped; it is only flagged, so that Update discards its
        /// result.
        /// </summary>
        internal static void Cancel() {
            _pending = null;
            if (_working != null) {
                _working.Cancelled = true;
            }
        }

        internal static void Release() {
            Cancel();
            _lastPaste = null;
        }

        private static void CancelOnEscape(InputDownstreamContext __0) {
            // Checks the cancel inputs only while a paste is pending or an uncancelled read is
            // running; the original Update still runs afterwards.
            if ((_pending != null || _working?.Cancelled == false) && (__0.IsActivated("global.cancel")
                    || __0.IsActivated("building-placement.cancel-placement"))) {
                Cancel();
            }
        }

        private static void StartPending() {
            if (_working != null || _pending == null) {
                return;
            }
            var request = _pending;
            _pending = null;
            _working = request;
            // Read fills the request's fields on a worker thread, and the main thread reads them
            // only after Update sees the task completed.
            request.Parse = Task.Run(request.Read);
        }

        internal static void Update() {
            if (_working?.Parse is not {IsCompleted: true}) {
                return;
            }
            var request = _working;
            _working = null;
            try {
                request.Parse.GetAwaiter().GetResult();
                // Cancelled requests and those without an owner end here; the finally block still
                // clears _replay and starts the next pending paste.
                if (request.Cancelled || request.Owner == null) {
                    return;
                }
                // Marks this one synchronous call so that QueuePaste and Import recognize it;
                // finally clears the mark even if the call throws.
                _replay = request;
                _paste(request.Owner, request.Text);
            } catch (Exception exception) {
                TimingProbe.Log?.LogWarning("[blueprint clipboard] 粘贴蓝图失败。" + exception.GetBaseException().Message);
            } finally {
                _replay = null;
                StartPending();
            }
        }

        private static IEnumerable<CodeInstruction> UsePreparedImport(IEnumerable<CodeInstruction> instructions) {
            var source = instructions.ToList();
            var import = AccessTools.DeclaredMethod(typeof(IBlueprintImporter), "TryImport");
            var index = source.FindIndex(op => op.Calls(import));
            if (index < 0 || source.Count(op => op.Calls(import)) != 1) {
                throw new InvalidOperationException("找不到游戏内粘贴蓝图的导入调用。");
            }

            // The interface call becomes a static call to Import, whose first parameter receives
            // the importer already on the stack.
            source[index].opcode = OpCodes.Call;
            source[index].operand = AccessTools.DeclaredMethod(typeof(ClipboardBlueprintLoad), nameof(Import));
            return source;
        }

        private static bool Import(IBlueprintImporter importer, string text, out IAnnotatedBlueprint blueprint,
            out int version, out BlueprintException exception) {
            // A cache hit matches only importer and text, not owner.
            if (_lastPaste is var cached && cached.HasValue && ReferenceEquals(cached.Value.Importer, importer)
                    && string.Equals(cached.Value.Text, text, StringComparison.Ordinal)) {
                blueprint = cached.Value.Blueprint;
                version = cached.Value.Version;
                exception = null;
                return true;
            }
            var request = _replay;
            // ReferenceEquals matches only the very string that Update passed through _paste. Any
            // other call, even with an equal copy of the text, uses the game's TryImport.
            if (request == null || !ReferenceEquals(importer, request.Importer) || !ReferenceEquals(text, request.Text)) {
                return importer.TryImport(text, out blueprint, out version, out exception);
            }

            var timer = Stopwatch.StartNew();
            blueprint = null;
            version = request.Version;
            exception = request.Error;
            var candidate = request.Candidate;
            // No candidate means disassembly failed or Read threw, and the error recorded by Read
            // is returned.
            if (candidate == null || !importer.Migrator.TryMigrate(candidate, out exception)
                || !importer.Sanitizer.TrySanitize(candidate, ref exception)) {
                return false;
            }
            // A metadata failure falls back to empty metadata but leaves exception set. The
            // blueprint is still returned with true, but it stays out of the cache.
            if (!importer.Deserializer.TryDeserializeMetadata(request.Metadata, out var metadata, out exception)) {
                metadata = EmptyBlueprintMetadata.Instance;
            }
            blueprint = PlatformBlueprintWriter.Write(importer.Writer, candidate, metadata);
            if (_cacheEnabled && exception == null && blueprint is AnnotatedIslandBlueprint island) {
                _lastPaste = (request.Owner, importer, text, island, version);
            }
            // Reports the total time since the paste, the background read time and the main-thread
            // build time.
            TimingProbe.Log?.LogInfo(
                $"[blueprint clipboard] 粘贴到生成蓝图 {request.Timer.Elapsed.TotalMilliseconds:F2} 毫秒，后台解析 {request.ReadMilliseconds:F2} 毫秒，主线程生成 {timer.Elapsed.TotalMilliseconds:F2} 毫秒。");
            return true;
        }

        private sealed class Request {
            internal readonly HUDBlueprintHistory Owner;
            internal readonly IBlueprintImporter Importer;
            internal readonly string Text;
            internal readonly Stopwatch Timer = Stopwatch.StartNew();
            internal Task Parse;
            internal bool Cancelled;
            internal string Metadata = "";
            internal int Version;
            internal BlueprintCandidate Candidate;
            internal BlueprintException Error;
            internal double ReadMilliseconds;

            internal Request(HUDBlueprintHistory owner, IBlueprintImporter importer, string text) {
                Owner = owner;
                Importer = importer;
                Text = text;
            }

            /// <summary>
            /// Runs on the thread pool and stores every exception in Error, wrapping it in
            /// UnexpectedBlueprintException unless it is already a BlueprintException, so the task
            /// does not fault.
            /// </summary>
            internal void Read() {
                var timer = Stopwatch.StartNew();
                try {
                    if (Importer.Disassembler.TryDisassembleBlueprint(Text, out var payload, out Metadata, out Version, out Error)) {
                        Candidate = LibraryBlueprintFile.ReadCandidate(Importer.Deserializer, payload);
                    }
                } catch (Exception exception) {
                    Error = exception as BlueprintException ?? new UnexpectedBlueprintException(exception);
                } finally {
                    // Recorded in finally, so failed reads are timed as well.
                    ReadMilliseconds = timer.Elapsed.TotalMilliseconds;
                }
            }
        }
    }
}
