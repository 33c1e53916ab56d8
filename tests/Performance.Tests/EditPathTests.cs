/*
 * Checks the edit path on two levels. Launcher runs place, undo, redo and delete a row of forty
 * platforms and read stage counts from the timing lines. In-process maps install one Harmony patch
 * around a single call and compare the result with the game's. PlaceForty performs the shared run
 * and its checks, and each test of the options that restore a game path reuses it. Sandbox builds
 * a map with a simulator so that belts form the clusters the graph tests inspect.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Game.Core.Map.Model;
using Game.Core.Map.Simulation.Clustering;
using HarmonyLib;
using Shapez2Performance;
using Xunit;

namespace Performance.Tests;

/// <summary>
/// Jobs 8, 9, 11 and 12 on the edit path: traversal-set clearing, bulk platform removal, render caches
/// cleared once per chunk, and platform building batches with cluster splits.
/// </summary>
public class EditPathTests
{
    /// <summary>
    /// Forty platforms in a row, each with a belt run of its own, a belt row that runs on into the next
    /// platform, three wires and a label.
    /// </summary>
    internal static string RowOfPlatforms(int platforms)
    {
        // Each platform i gets 16 belts on row 6, 20 on row 12, 3 wires and a label: 40 buildings,
        // so forty platforms give 1,600.
        var text = new StringBuilder("game-version 1\n");
        for (var i = 0; i < platforms; i++) text.Append($"island Foundation_1x1 {i} 0 0 NoRotate\n");
        for (var i = 0; i < platforms; i++)
        {
            for (var x = 2; x < 18; x++) text.Append($"building {i} BeltDefaultForward {x} 6 0 NoRotate\n");
            for (var x = 0; x < 20; x++) text.Append($"building {i} BeltDefaultForward {x} 12 0 NoRotate\n");
            for (var x = 3; x < 6; x++) text.Append($"building {i} WireDefaultForward {x} 15 0 NoRotate\n");
            text.Append($"building {i} Label 9 9 1 NoRotate\n");
        }
        return $"SHAPEZ2-5-{text}icon=platform_13$";
    }

    private static GameRun PlaceForty(params string[] options)
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        File.WriteAllText(game.PathOf("P40.spz2bp"), RowOfPlatforms(40));
        game.Start(["--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=P40.spz2bp",
            "--jallelio-perf-verify-blueprint-edits", "--jallelio-perf-edit-details", .. options]);
        game.Line("[blueprint benchmark] 放置完成，平台 +40，建筑 +1600");
        game.Line("[blueprint benchmark] 重做恢复了平台和建筑数量");
        game.Line("[blueprint benchmark] 主动拆除后平台和建筑数量已恢复");
        Assert.Equal(4, game.Lines("graph after the edit").Length);
        Assert.All(game.Lines("graph after the edit"), line => Assert.Contains("none empty", line));
        return game;
    }

    [Fact]
    public void Forty_platforms_are_placed_in_three_batches_and_removed_in_one_action_each_chunk_drawer_cleared_once()
    {
        var game = PlaceForty();
        // One batch each tick is the prediction layout's; the placement adds its 16, 16 and 8.
        var batches = GameRun.Calls(game.Line("[timing] 确认放置。"), "FinishSimulatorBatch") -
                      GameRun.Calls(game.Line("[timing] 放置前。"), "FinishSimulatorBatch");
        Assert.Equal(3, batches);
        foreach (var label in new[] { "撤销放置", "主动拆除" })
        {
            var line = game.Line($"[timing] {label}。");
            // Undo and deletion each remove all forty platforms through one DeletePlatforms call,
            // which removes every island once.
            Assert.Equal(1, GameRun.Calls(line, "DeletePlatforms"));
            Assert.Equal(40, GameRun.Calls(line, "RemoveMapIsland"));
        }
        // Each of the 40 chunk drawers is cleared once per edit; the game's own render path,
        // checked below, clears once per building.
        Assert.All(game.Lines("edit: platforms"), line => Assert.Contains("cleared 40 times over 40 drawers", line));
        // The pattern rejects a count of zero, so at least one belt path must be unregistered in
        // bulk.
        Assert.Matches(@"批量注销了 [1-9]\d* 条传送带路径，共 \d+ 格", game.Log);
    }

    [Theory]
    [InlineData("graph")]
    [InlineData("blueprint-removal")]
    [InlineData("platform-batches")]
    [InlineData("platform-render-cache")]
    public void Each_original_path_gives_the_same_counts_and_a_sound_graph(string original)
    {
        // Each option restores one game path, and the counts and graph checks inside PlaceForty
        // must still hold with it.
        var game = PlaceForty($"--jallelio-perf-original-{original}");
        // With the game's graph path, the traversal patch must not announce itself.
        if (original == "graph") Assert.Empty(game.Lines("[graph traversal] 已启用"));
        // The whole-belt removal rides on the bulk removal's cursor.
        if (original == "blueprint-removal") game.Line("[blueprint benchmark] 批量注销了 0 条传送带路径");
        if (original == "platform-batches")
            Assert.Equal(41, GameRun.Calls(game.Line("[timing] 确认放置。"), "FinishSimulatorBatch"));
        if (original == "platform-render-cache")
            Assert.All(game.Lines("edit: platforms"), line => Assert.Contains("cleared 1600 times over 40 drawers", line));
    }

    private sealed class Sandbox
    {
        internal readonly GameMode Mode = new();
        internal readonly MapModel Map = new();

        /// <summary>
        /// The simulator is attached to the layout so that the buildings added later form clusters
        /// that ClusterAt can read.
        /// </summary>
        internal Sandbox() => Map.Simulator = new Simulator(Map.Layout, Mode);

        internal Game.Core.Map.IslandModel Platform(int x) =>
            Map.CreateIsland(Mode.Islands.Foundation1x1, new(new(x, 0, 0), GridRotation.NoRotate), null);

        internal void Belt(int x, int y) =>
            Map.CreateBuilding(Mode.Buildings.ForwardBelt, new(new(x, y, 0), GridRotation.NoRotate), null);

        /// <summary>
        /// Single throws unless exactly one cluster holds a node at the tile; nodes can be null,
        /// which is why the conditional access is used.
        /// </summary>
        internal SimulationCluster ClusterAt(int x, int y) =>
            Map.Simulator.Graph.Clusters.Single(cluster => cluster.Nodes.Any(node => node?.Position == new GlobalTileCoordinate(x, y, 0)));
    }

    [Fact]
    public void Sparse_and_full_clearing_of_the_traversal_set_order_clusters_as_the_game_does()
    {
        var sandbox = new Sandbox();
        sandbox.Platform(0);
        sandbox.Platform(1);
        // Two belt rows of 10 and 40 form two clusters, and their update orders are recorded
        // before the patch is installed.
        for (var x = 0; x < 10; x++) sandbox.Belt(x, 2);
        for (var x = 0; x < 40; x++) sandbox.Belt(x, 5);
        var clusters = sandbox.Map.Simulator.Graph.Clusters.ToArray();
        var original = clusters.Select(cluster => { cluster.RecomputeUpdateOrder(out var order); return order; }).ToArray();
        var harmony = new Harmony("tests.traversal");
        try
        {
            ClearTraversalSet.Install(harmony, new BepInEx.Logging.ManualLogSource("test"));
            // With the patch installed, every cluster must recompute exactly the order recorded
            // without it.
            for (var i = 0; i < clusters.Length; i++)
            {
                clusters[i].RecomputeUpdateOrder(out var order);
                Assert.Equal(original[i], order);
            }
        }
        finally
        {
            harmony.UnpatchAll("tests.traversal");
        }
        // The sorted order sizes confirm one cluster per row.
        Assert.Equal([10, 40], original.Select(order => order.Count).Order());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_stale_cluster_of_unlinked_parts_next_to_a_batch_is_split_into_one_cluster_per_part(bool split)
    {
        var sandbox = new Sandbox();
        // A belt row over seven platforms, cut in the middle: the game keeps both parts in one cluster.
        for (var x = 0; x < 7; x++) sandbox.Platform(x);
        // 140 belts at y 5 cross seven 20-wide platforms; deleting the belt at x 70 cuts the row.
        for (var x = 0; x < 140; x++) sandbox.Belt(x, 5);
        sandbox.Map.TryGetBuilding(new(70, 5, 0), out var cut);
        sandbox.Map.DeleteBuilding(cut.Id);
        // The update applies the deletion before the two ends are compared.
        sandbox.Map.Simulator.Update();
        Assert.Same(sandbox.ClusterAt(0, 5), sandbox.ClusterAt(139, 5));
        // Twenty platforms that carry the row on, placed in one action: batches of 16 and 4.
        var places = Enumerable.Range(7, 20).Select(x =>
        {
            var belts = Enumerable.Range(0, 20).Select(tile =>
            {
                // The belts of platform x run from x*20 to x*20+19, so the twenty new platforms
                // carry the row on from 140 to 539.
                var transform = new GlobalTileTransform(new(x * 20 + tile, 5, 0), GridRotation.NoRotate);
                return new Game.Logic.PlaceBuildingPayload(default, sandbox.Mode.Buildings.ForwardBelt, null, ref transform, null, 1, false);
            }).ToArray();
            return new ActionModifyIsland.PlacePayload(sandbox.Mode.Islands.Foundation1x1, new(new(x, 0, 0), GridRotation.NoRotate), null, belts);
        }).ToArray();
        // One action carries all twenty placements and no removals.
        var action = new ActionModifyIsland(sandbox.Map, new Player(), new ActionModifyIsland.Payload(places, []));
        var harmony = new Harmony("tests.cluster-split");
        try
        {
            // The patch is active only around Execute; without it, the game's path runs.
            if (split) PlatformBuildingBatches.Install(harmony);
            action.Execute(null);
        }
        finally
        {
            harmony.UnpatchAll("tests.cluster-split");
        }
        sandbox.Map.Simulator.Update();
        // 140 belts plus 20 times 20 gives 540, less the one that was deleted.
        Assert.Equal(540 - 1, sandbox.Map.BuildingCount);
        // With the split, the left part is its own cluster: x 0 to 69, which is 70 belts. Without
        // it, both ends stay in one cluster.
        Assert.Equal(split, sandbox.ClusterAt(0, 5) != sandbox.ClusterAt(139, 5));
        if (split) Assert.Equal(70, sandbox.ClusterAt(0, 5).Nodes.Count);
        // Graph.Check must return nothing in both cases.
        Assert.Empty(sandbox.Map.Simulator.Graph.Check());
    }
}
