/*
 * Patches the signal network system in three ways. HasJunctions runs before building add and
 * remove; for a BuildingDefinition with no signal junction connectors it returns false, which
 * skips the original handler. SkipEmptySearches rewrites SplitNetwork so that a port with no
 * connected junction jumps straight to the next loop test. KeepOccupiedChunks sets the network's
 * chunk-validity flag after ComputeOccupiedChunks, and ClearOccupiedChunks clears it before
 * Dispose. If any patch fails, Install undoes all five and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace Shapez2Performance;

// 最后一个信号节点消失时，连通线路已经不存在。单连平台不再为空的端口派发
// 会立即终止的邻接搜索；仍有邻接的分叉、两端线路和拆分结果保持原版逻辑。
internal static class SignalBuildingChanges
{
    internal const string DisableArgument = "--jallelio-perf-original-signal-building-changes";

    internal static void Install(Harmony harmony)
    {
        var system = typeof(SignalNetworkSystem);
        var add = AccessTools.DeclaredMethod(system, "BuildingWasAdded");
        var remove = AccessTools.DeclaredMethod(system, "BuildingWillBeRemoved");
        var split = AccessTools.DeclaredMethod(system, "SplitNetwork");
        var patch = typeof(SignalBuildingChanges);
        var hasJunction = AccessTools.DeclaredMethod(patch, nameof(HasJunctions));
        var empty = AccessTools.DeclaredMethod(patch, nameof(SkipEmptySearches));
        var network = typeof(ConnectableSignalNetwork);
        var compute = AccessTools.DeclaredMethod(network, "ComputeOccupiedChunks");
        var disposeNetwork = AccessTools.DeclaredMethod(network, "Dispose");
        var retainChunks = AccessTools.DeclaredMethod(patch, nameof(KeepOccupiedChunks));
        var emptyNetworkCache = AccessTools.DeclaredMethod(patch, nameof(ClearOccupiedChunks));
        try
        {
            harmony.Patch(add, prefix: new HarmonyMethod(hasJunction));
            harmony.Patch(remove, prefix: new HarmonyMethod(hasJunction));
            harmony.Patch(split, transpiler: new HarmonyMethod(empty));
            harmony.Patch(compute, postfix: new HarmonyMethod(retainChunks));
            harmony.Patch(disposeNetwork, prefix: new HarmonyMethod(emptyNetworkCache));
        }
        catch
        {
            // Each Unpatch removes only this class's patch method, which leaves any other patches
            // on the same method in place.
            if (add != null) harmony.Unpatch(add, hasJunction);
            if (remove != null) harmony.Unpatch(remove, hasJunction);
            if (split != null) harmony.Unpatch(split, empty);
            if (compute != null) harmony.Unpatch(compute, retainChunks);
            if (disposeNetwork != null) harmony.Unpatch(disposeNetwork, emptyNetworkCache);
            throw;
        }
    }

    private static IEnumerable<CodeInstruction> SkipEmptySearches(IEnumerable<CodeInstruction> instructions)
    {
        var find = AccessTools.DeclaredMethod(typeof(ConnectableSignalNetwork), nameof(ConnectableSignalNetwork.TryGetConnectedJunction));
        var search = AccessTools.DeclaredMethod(typeof(SignalNetworkSystem), "FindNetworkParts");
        var code = new List<CodeInstruction>(instructions);
        int lookup = code.FindIndex(op => op.Calls(find));
        int spread = code.FindIndex(op => op.Calls(search));
        // Requires exactly one junction lookup and exactly one search call. lookup + 1 must exist
        // because the branch after the lookup is inspected next.
        if (lookup < 0 || lookup + 1 >= code.Count || spread < 0 || code.Count(op => op.Calls(find)) != 1 || code.Count(op => op.Calls(search)) != 1) throw new InvalidOperationException("找不到信号线路拆分中的邻接查找。");
        var branch = code[lookup + 1];
        // The lookup's bool result must be tested by a brfalse right after the call. Its target
        // label marks the path taken for an empty port.
        if (branch.opcode != OpCodes.Brfalse_S && branch.opcode != OpCodes.Brfalse || branch.operand is not Label empty) throw new InvalidOperationException("找不到信号线路拆分中的空端口分支。");
        int enter = code.FindIndex(op => op.labels.Contains(empty));
        // 查找空端口会跳到单个循环步骤的末尾。跳过它时重复原有的下一步跳转，
        // 以便保留 while 循环与上一步假值栈形状的 Backward branch hint。
        if (enter <= lookup + 2 || enter >= spread) throw new InvalidOperationException("空端口分支没有指向原版的搜索步骤。");
        var repeat = code[enter - 1];
        // The instruction just before that target must be the loop's brtrue to the next-port test,
        // and that test's label must lie after the search call. Example: lookup at 10, brfalse at
        // 11, empty path at 20, brtrue at 19 targeting a label placed beyond the search.
        if ((repeat.opcode != OpCodes.Brtrue_S && repeat.opcode != OpCodes.Brtrue) || repeat.operand is not Label nextTest || code.FindIndex(op => op.labels.Contains(nextTest)) <= spread) throw new InvalidOperationException("找不到信号线路拆分的下一端口位置。");
        // Retargeting the brfalse makes a missing junction skip the search step entirely, as if
        // the loop's back branch had just been taken.
        branch.operand = nextTest;
        return code;
    }

    private static bool HasJunctions(in BuildingInstance __0)
    {
        var definition = __0.Definition as BuildingDefinition;
        // Definitions that are not BuildingDefinition fall through to the original handler.
        return definition == null || definition.ConnectorData.BuildingConnectorsOfType<BuildingSignalJunction>().Count != 0;
    }

    /// <summary>
    /// Once the chunks are computed, the flag is forced true. The network then treats its chunk
    /// list as valid until Dispose resets it.
    /// </summary>
    private static void KeepOccupiedChunks(ref bool ___HasValidChunks) => ___HasValidChunks = true;

    private static void ClearOccupiedChunks(ref bool ___HasValidChunks) => ___HasValidChunks = false;
}
