/*
 * Replaces the blueprint history's automatic clipboard copy with a version that moves large
 * exports off the main thread. Install patches the placement-change handler so that its
 * Export-then-copy pair calls Copy instead, and patches dispose so that pending requests are
 * cleared. Copy exports small blueprints straight away and hands large ones to a single background
 * task. Update must be polled to collect that task's result and start the next queued request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Exporter;
using Game.HUD.BlueprintPlacement;
using HarmonyLib;
using UnityEngine;

namespace Shapez2Performance
{
	internal static class BlueprintAutoCopy
	{
		// 拿走蓝图时会自动复制，超过这个规模就挪到后台，避免主线程卡住。
		const int BackgroundBuildingCount = 10000;
		static Task<string> _working;
		static Request _current;
		static Request _queued;
		static ManualLogSource _log;

		/// <summary>
		/// Both lookups run before anything is patched, so a missing method fails before any patch
		/// is applied.
		/// </summary>
		internal static void Install(Harmony harmony, ManualLogSource log)
		{
			MethodInfo selected = AccessTools.DeclaredMethod(typeof(HUDBlueprintHistory), "OnPlacementChange")
				?? throw new MissingMethodException(nameof(HUDBlueprintHistory), "OnPlacementChange");
			MethodInfo cleared = AccessTools.DeclaredMethod(typeof(HUDBlueprintHistory), "OnDispose")
				?? throw new MissingMethodException(nameof(HUDBlueprintHistory), "OnDispose");
			_log = log;
			harmony.Patch(selected,
				transpiler: new HarmonyMethod(typeof(BlueprintAutoCopy), nameof(DeferExport)));
			harmony.Patch(cleared,
				prefix: new HarmonyMethod(typeof(BlueprintAutoCopy), nameof(Cancel)));
		}

		// 把原地复制改成小蓝图原地、大蓝图排队。
		static IEnumerable<CodeInstruction> DeferExport(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = instructions.ToList();
			MethodInfo export = AccessTools.DeclaredMethod(typeof(IBlueprintExporter), nameof(IBlueprintExporter.Export));
			MethodInfo copy = AccessTools.PropertySetter(typeof(GUIUtility), nameof(GUIUtility.systemCopyBuffer));
			// The export call must be followed directly by the clipboard setter, or the stack
			// rewrite below would be wrong.
			int call = code.FindIndex(op => op.Calls(export));
			if (call < 0 || call + 1 >= code.Count || !code[call + 1].Calls(copy))
				throw new InvalidOperationException("找不到选择蓝图后自动复制的调用。");
			// Copy takes the same two stack values that the instance Export call consumed, but
			// returns nothing. Turning the setter into Nop leaves the stack balanced, because
			// nothing is pushed for it to pop.
			code[call].opcode = OpCodes.Call;
			code[call].operand = AccessTools.DeclaredMethod(typeof(BlueprintAutoCopy), nameof(Copy));
			code[call + 1].opcode = OpCodes.Nop;
			code[call + 1].operand = null;
			return code;
		}

		// 蓝图新建或取消时旧请求就没用了。
		static void Cancel()
		{
			// Clearing _current makes a running task's result get dropped in Update.
			_queued = null;
			_current = null;
		}

		// 放置状态变化时会进来。小蓝图原地导出，大蓝图后台导出。
		static void Copy(IBlueprintExporter exporter, IAnnotatedBlueprint blueprint)
		{
			Cancel();
			// Other blueprint kinds count as 0 and are always exported in place.
			int count = blueprint switch
			{
				AnnotatedIslandBlueprint island => island.IslandBlueprint.BuildingCount,
				AnnotatedBuildingBlueprint building => building.BuildingBlueprint.Entries.Length,
				_ => 0,
			};
			// 只有原版导出器才放到后台导出。
			if (count < BackgroundBuildingCount || exporter.GetType() != typeof(BlueprintExporter))
			{
				GUIUtility.systemCopyBuffer = exporter.Export(blueprint);
				return;
			}
			// The current clipboard is saved so Update can tell whether the user copied something
			// in the meantime.
			_queued = new Request(exporter, blueprint, GUIUtility.systemCopyBuffer);
			StartQueued();
		}

		// 同一时间只跑一个后台导出，更新的请求覆盖旧的就行。
		static void StartQueued()
		{
			// While a task is running, the request waits in _queued and is started from Update's
			// finally block.
			Request request = _working is null ? _queued : null;
			if (request is null)
				return;
			_queued = null;
			_current = request;
			_working = Task.Run(() => request.Exporter.Export(request.Blueprint));
		}

		// 轮询后台任务并决定是否把结果放进剪贴板。
		internal static void Update()
		{
			Task<string> task = _working;
			if (task is null || !task.IsCompleted)
				return;
			try
			{
				string text = task.GetAwaiter().GetResult();
				Request request = _current;
				// 等待期间用户自己复制了东西就不盖掉了。
				if (request is not null && GUIUtility.systemCopyBuffer == request.PreviousClipboard)
					GUIUtility.systemCopyBuffer = text;
			}
			catch (Exception e)
			{
				_log?.LogWarning("[blueprint preview] 自动复制蓝图失败。" + e.GetBaseException().Message);
			}
			finally
			{
				// This runs on success or failure, so one failed export does not stop later queued
				// requests.
				_working = null;
				_current = null;
				StartQueued();
			}
		}

		sealed class Request
		{
			internal readonly IBlueprintExporter Exporter;
			internal readonly IAnnotatedBlueprint Blueprint;
			internal readonly string PreviousClipboard;

			internal Request(IBlueprintExporter exporter, IAnnotatedBlueprint blueprint, string previousClipboard)
			{
				Exporter = exporter;
				Blueprint = blueprint;
				PreviousClipboard = previousClipboard;
			}
		}
	}
}
