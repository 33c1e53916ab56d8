/*
 * Makes quitting wait for a save that is still being written. A postfix on WriteAsynchronously
 * records the accessor. When a quit is requested, the handler checks the static write task and, if
 * it is still running, blocks until it finishes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace Shapez2Performance
{
    internal static class PendingSaveOnExit
    {
        private static SaveFileAccessor _accessor;
        /// <summary>
        /// Reads the static task field shared by all accessors.
        /// </summary>
        private static AccessTools.FieldRef<Task> _currentWrite;
        private static Action<SaveFileAccessor> _finishWrite;

        internal static void Install(Harmony harmony)
        {
            var type = typeof(SaveFileAccessor);
            _currentWrite = AccessTools.StaticFieldRefAccess<Task>(
                AccessTools.DeclaredField(type, "AsynchronousOperationTask"));
            _finishWrite = AccessTools.MethodDelegate<Action<SaveFileAccessor>>(
                AccessTools.DeclaredMethod(type, "WaitForAsynchronousOperationToFinish"));
            var write = AccessTools.DeclaredMethod(type, "WriteAsynchronously")
                ?? throw new MissingMethodException(type.FullName, "WriteAsynchronously");
            harmony.Patch(write, postfix: new HarmonyMethod(typeof(PendingSaveOnExit), nameof(TrackWrite)));
            Application.wantsToQuit += FinishPendingWrite;
        }

        internal static void Uninstall()
        {
            Application.wantsToQuit -= FinishPendingWrite;
            _accessor = null;
        }

        /// <summary>
        /// Only the latest accessor is kept.
        /// </summary>
        private static void TrackWrite(SaveFileAccessor __instance) => _accessor = __instance;

        private static bool FinishPendingWrite()
        {
            // Waits only when a write has started and its task exists but is not yet completed.
            if (_accessor is null || _currentWrite() is not { IsCompleted: false }) return true;
            var stopwatch = Stopwatch.StartNew();
            _finishWrite(_accessor);
            TimingProbe.Log?.LogInfo($"[save] 退出前等待进行中的保存 {stopwatch.Elapsed.TotalMilliseconds:F2} 毫秒。");
            // Always allows the quit; the handler only delays it.
            return true;
        }
    }
}
