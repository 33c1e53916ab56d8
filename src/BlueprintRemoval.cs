/*
 * Speeds up the emptiness check on simulation clusters while many platforms are deleted in one
 * action. Install rewrites SimulationGraph.ExecuteRemove so that its one IsClusterEmpty call goes
 * to IsEmpty. It also wraps ActionModifyIsland.ExecuteDelete so that a per-thread dictionary of
 * scan positions exists only while a delete of at least MinimumPlatforms platforms runs. IsEmpty
 * uses that dictionary to resume its search for the first live node instead of scanning from the
 * start each time. Unless a command-line switch is given, Map.DeleteIsland is also wrapped to
 * expose the layout being deleted, and MapLayout.RemoveBuilding gets the RemoveFromIsland prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Simulation.Clustering;
using HarmonyLib;
using Game.Core.Map.Layout;

namespace Shapez2Performance {
    internal static partial class BlueprintRemoval {
        internal const string DisableArgument = "--jallelio-perf-original-blueprint-removal";
        private const int MinimumPlatforms = 32;
        private const int MinimumClusterSize = 128;
        /// <summary>
        /// Maps each cluster to the index of the first non-null update-order slot found so far. It
        /// is null outside a bulk delete, and ThreadStatic gives each thread its own value.
        /// </summary>
        [ThreadStatic] private static Dictionary<SimulationCluster, int> _firstLiveNodes;
        [ThreadStatic] private static MapLayout _deletingLayout;

        internal static bool IsBulkRemoval => _firstLiveNodes != null;

        /// <summary>
        /// If any step throws, every patch this method may have added is removed and the exception
        /// is rethrown.
        /// </summary>
        internal static void Install(Harmony harmony) {
            var simulationGraph = typeof(SimulationGraph);
            var type = typeof(BlueprintRemoval);
            _hasValidOrder = AccessTools.MethodDelegate<Func<SimulationCluster, bool>>(
                Method(typeof(SimulationCluster), "get_HasValidUpdateOrder"), null);
            var execute = Method(simulationGraph, "ExecuteRemove");
            var useCursor = Method(type, nameof(UseRemovalCursor));
            var delete = Method(typeof(ActionModifyIsland), "ExecuteDelete");
            var deleteIsland = Method(typeof(Map), "DeleteIsland");
            var layoutDelete = Method(typeof(MapLayout), "RemoveBuilding");
            harmony.Patch(execute, transpiler: new HarmonyMethod(useCursor));

            var begin = Method(type, nameof(Begin));
            var end = Method(type, nameof(End));
            try {
                harmony.Patch(delete, new HarmonyMethod(begin), postfix: new HarmonyMethod(end));
                var arguments = Environment.GetCommandLineArgs();
                // With this switch present, the island and layout patches are skipped, while the
                // cursor patch and the bulk-delete scope stay installed.
                if (arguments.Contains("--jallelio-perf-original-platform-layout-delete", StringComparer.Ordinal)) {
                    return;
                }

                var beginIsland = Method(type, nameof(BeginIsland));
                var endIsland = Method(type, nameof(EndIsland));
                var remove = Method(type, nameof(RemoveFromIsland));
                harmony.Patch(deleteIsland, new HarmonyMethod(beginIsland), postfix: new HarmonyMethod(endIsland));
                harmony.Patch(layoutDelete, new HarmonyMethod(remove));
            } catch {
                harmony.Unpatch(execute, useCursor);
                harmony.Unpatch(delete, Method(type, nameof(Begin)));
                harmony.Unpatch(delete, Method(type, nameof(End)));
                harmony.Unpatch(deleteIsland, Method(type, nameof(BeginIsland)));
                harmony.Unpatch(deleteIsland, Method(type, nameof(EndIsland)));
                harmony.Unpatch(layoutDelete, Method(type, nameof(RemoveFromIsland)));
                throw;
            }
        }

        private static System.Reflection.MethodInfo Method(Type type, string name) {
            return AccessTools.DeclaredMethod(type, name)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, so End restores the outer value
        /// and nested deletes keep their own scope. For example, deleting 40 platforms gets a fresh
        /// dictionary, while deleting 5 gets null and IsEmpty scans normally.
        /// </summary>
        private static void Begin(ActionModifyIsland.Payload ___Data, out Dictionary<SimulationCluster, int> __state) {
            __state = _firstLiveNodes;
            _firstLiveNodes = ___Data.Delete.Count >= MinimumPlatforms ? new Dictionary<SimulationCluster, int>() : null;
        }

        private static void End(Dictionary<SimulationCluster, int> __state) {
            _firstLiveNodes = __state;
        }

        private static void BeginIsland(Map __instance, out MapLayout __state) {
            __state = _deletingLayout;
            // Set only during a bulk delete, and null when the layout is not a MapLayout.
            _deletingLayout = _firstLiveNodes == null ? null : __instance.Layout as MapLayout;
        }

        private static void EndIsland(MapLayout __state) {
            _deletingLayout = __state;
        }

        /// <summary>
        /// Zero or several IsClusterEmpty calls make this throw, which aborts Install instead of
        /// patching an unexpected body.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseRemovalCursor(IEnumerable<CodeInstruction> instructions) {
            var source = instructions.ToList();
            var original = Method(typeof(SimulationGraph), "IsClusterEmpty");
            var index = source.FindIndex(op => op.Calls(original));
            if (index < 0 || source.Count(op => op.Calls(original)) != 1) {
                throw new InvalidOperationException("找不到删除模拟节点后的空簇判断。");
            }
            source[index].operand = Method(typeof(BlueprintRemoval), nameof(IsEmpty));
            return source;
        }

        private static readonly AccessTools.FieldRef<SimulationCluster, List<SimulationNode>> UpdateOrder =
            AccessTools.FieldRefAccess<SimulationCluster, List<SimulationNode>>("UpdateOrder");
        private static Func<SimulationCluster, bool> _hasValidOrder;

        /// <summary>
        /// A cluster with a valid update order answers by list count alone. Otherwise the list may
        /// hold null slots, and the cluster is empty only when every slot is null.
        /// </summary>
        private static bool IsEmpty(SimulationCluster cluster) {
            var nodes = UpdateOrder(cluster);
            if (_hasValidOrder(cluster)) {
                return nodes.Count == 0;
            }

            // Caching applies only to lists of at least MinimumClusterSize slots during a bulk
            // delete, and a missing key leaves index at 0. Example: with 200 slots and the first
            // 150 null, the first call scans to 150 and stores it. After slot 150 is nulled, the
            // next call starts at 150 and stops at 151. Resuming relies on the slots before the
            // stored index staying null.
            var live = nodes.Count >= MinimumClusterSize ? _firstLiveNodes : null;
            var index = 0;
            live?.TryGetValue(cluster, out index);
            while (index < nodes.Count && nodes[index] == null) {
                index++;
            }
            if (index == nodes.Count) {
                // The entry for an emptied cluster is dropped from the dictionary.
                live?.Remove(cluster);
                return true;
            }
            if (live != null) {
                live[cluster] = index;
            }
            return false;
        }
    }
}
