/*
 * Changes how SimulationCluster.RecomputeUpdateOrder empties its visited-node set. The transpiler
 * swaps the method's one HashSet<SimulationNode>.Clear call for Clear. That method removes entries
 * one by one when the set holds at most SparseCount of them, and calls Clear otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using Game.Core.Map.Simulation.Clustering;
using HarmonyLib;

namespace Shapez2Performance {
    internal static class ClearTraversalSet {
        internal const string DisableArgument = "--jallelio-perf-original-graph";
        private const int SparseCount = 32;
        private static readonly Predicate<SimulationNode> RemoveAll = _ => true;

        internal static void Install(Harmony harmony, ManualLogSource log) {
            var type = typeof(SimulationCluster);
            var method = AccessTools.DeclaredMethod(type, "RecomputeUpdateOrder");
            var parameters = method?.GetParameters();
            // Requires a single out parameter before patching, so a changed signature fails at
            // install.
            if (parameters == null || parameters.Length != 1 || !parameters[0].IsOut) {
                throw new MissingMethodException(type.FullName, "RecomputeUpdateOrder");
            }
            harmony.Patch(method, transpiler: new HarmonyMethod(
                typeof(ClearTraversalSet), nameof(ReplaceClear)));
            log.LogInfo("[graph traversal] 已启用。模拟簇排序时逐项清除稀疏的遍历集合。");
        }

        private static IEnumerable<CodeInstruction> ReplaceClear(IEnumerable<CodeInstruction> instructions) {
            var source = instructions.ToList();
            var clear = AccessTools.DeclaredMethod(typeof(HashSet<SimulationNode>), "Clear");
            var index = source.FindIndex(instruction => instruction.Calls(clear));
            if (index < 0 || source.Count(instruction => instruction.Calls(clear)) != 1) {
                throw new InvalidOperationException("无法确认模拟簇排序中的集合清除指令。");
            }
            // The original call is an instance call on the set. The static replacement takes the
            // set as its first argument, so the stack stays as it was and only the opcode and
            // target change.
            source[index].opcode = OpCodes.Call;
            source[index].operand = AccessTools.DeclaredMethod(typeof(ClearTraversalSet), nameof(Clear));
            return source;
        }

        private static void Clear(HashSet<SimulationNode> visited) {
            // Example: a set with 10 entries is emptied by ten removals, while one with 33 is
            // emptied by Clear. An empty set takes the RemoveWhere path and removes nothing.
            if (visited.Count <= SparseCount) {
                visited.RemoveWhere(RemoveAll);
                return;
            }
            visited.Clear();
        }
    }
}
