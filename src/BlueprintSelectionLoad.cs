/*
 * Runs one blueprint-library preparation at a time and starts the placement preview when it
 * finishes. RequestPreview replaces any earlier request with the new one. StartQueued calls
 * LibraryBlueprintFile.Prepare only when no task is running, so a newer request waits behind the
 * running one. When polled after the task completes, Update accepts the result for the current
 * request, starts placement and then starts whatever is queued.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Importer;
using Game.Core.Coordinates;
using Game.HUD;

namespace Shapez2Performance {
    internal static class BlueprintSelectionLoad {
        /// <summary>
        /// Becomes false after Cancel even while a task still runs, because that task's result will
        /// be discarded.
        /// </summary>
        internal static bool IsPending => _current != null || _queued != null;
        private static Request _current;
        private static Request _queued;
        private static Task<BlueprintCandidate> _working;
        /// <summary>
        /// Shared by all requests; a new Prepare starts only after Update has taken the previous
        /// result, so these values always belong to the running task.
        /// </summary>
        private static string _metadata = "";
        private static int _version;

        internal static void RequestPreview(
            LibraryBlueprintFile file, IBlueprintStarter starter, GridRotation? rotation, ManualLogSource log) {
            Cancel();
            _queued = new Request(file, starter, rotation, log);
            StartQueued();
        }

        /// <summary>
        /// Leaves _working running; Update then finds no current request and drops the result.
        /// </summary>
        internal static void Cancel() {
            _current = null;
            _queued = null;
        }

        private static void StartQueued() {
            if (_working != null || _queued == null) {
                return;
            }
            var request = _queued;
            _queued = null;
            try {
                _working = request.File.Prepare(out _metadata, out _version);
                _current = request;
            } catch (System.Exception exception) {
                request.Log.LogWarning($"[blueprint library] 无法加载蓝图。{request.File.Entry.Title}。{exception.GetBaseException().Message}");
            }
        }

        internal static void Update() {
            var working = _working;
            if (working == null || !working.IsCompleted) {
                return;
            }
            var request = _current;
            _working = null;
            _current = null;
            try {
                var candidate = working.GetAwaiter().GetResult();
                // Null when the request was cancelled or replaced while the task ran.
                if (request != null) {
                    var blueprint = request.File.AcceptPrepared(candidate, _metadata, _version);
                    request.Starter.StartBlueprintPlacement(blueprint, request.Rotation);
                    request.Log.LogInfo($"[blueprint library] 点选到启动预览 {request.Timer.Elapsed.TotalMilliseconds:F2} 毫秒。{request.File.Entry.Title}");
                }
            } catch (System.Exception exception) {
                request?.Log.LogWarning($"[blueprint library] 无法加载蓝图。{request.File.Entry.Title}。{exception.GetBaseException().Message}");
            } finally {
                // Runs after success, failure or discard alike, so a queued request always gets
                // started.
                StartQueued();
            }
        }

        private sealed class Request {
            internal readonly LibraryBlueprintFile File;
            internal readonly IBlueprintStarter Starter;
            internal readonly GridRotation? Rotation;
            internal readonly ManualLogSource Log;
            /// <summary>
            /// Started at construction, so the logged time includes any wait behind an earlier
            /// task.
            /// </summary>
            internal readonly Stopwatch Timer = Stopwatch.StartNew();

            internal Request(LibraryBlueprintFile file, IBlueprintStarter starter, GridRotation? rotation,
                ManualLogSource log) {
                File = file;
                Starter = starter;
                Rotation = rotation;
                Log = log;
            }
        }
    }
}
