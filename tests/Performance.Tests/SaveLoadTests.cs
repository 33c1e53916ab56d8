/*
 * Drives the load benchmark, the save check and the save and load options through full game runs,
 * checking totals and timing lines in the log. Each pair of runs differs in one original-behaviour
 * option. Equal platform and building totals show that both load the same world, while the counts
 * of batch calls show what changed. The last test instead builds a small map in memory and runs
 * the prediction layout with and without the WorldLoadBatches patch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Game.Core.Map.Model;
using Game.Interaction.EntitiesPlacement;
using HarmonyLib;
using Shapez2Performance;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 3 to 7: the load benchmark, the save check, save compression, the wait at quit, load batches.</summary>
public class SaveLoadTests
{
    [Fact]
    public void Two_saves_are_loaded_and_counted_then_the_benchmark_returns_to_the_menu()
    {
        var game = new GameRun();
        game.NewSave("A.spz2", platforms: 2);
        game.NewSave("B.spz2", platforms: 4);
        // Both saves are given in one launch. They are sampled in order as 1 and 2, and then the
        // benchmark goes back to the menu.
        game.Start("--frames=1000", "--jallelio-perf-save=A.spz2", "--jallelio-perf-save=B.spz2");
        Assert.Matches(@"\[load benchmark 1\] 首次游戏更新 [\d.]+ 秒。平台 2，建筑 5。", game.Log);
        Assert.Matches(@"\[load benchmark 2\] 首次游戏更新 [\d.]+ 秒。平台 4，建筑 14。", game.Log);
        game.Line("[load benchmark] 完成 2 次采样，已返回主菜单。");
    }

    [Fact]
    public void With_stay_the_benchmark_ends_in_the_last_save()
    {
        var game = new GameRun();
        game.NewSave("A.spz2");
        game.Start("--frames=500", "--jallelio-perf-save=A.spz2", "--jallelio-perf-stay");
        game.Line("[load benchmark] 采样完成，当前停留在最后一个存档。");
        Assert.Empty(game.Lines("完成 1 次采样"));
    }

    [Theory]
    [InlineData("missing.spz2")]
    [InlineData("A.zip")]
    public void A_missing_save_or_one_of_another_extension_is_refused_and_the_game_runs_on(string save)
    {
        var game = new GameRun();
        // An empty A.zip exists so that the zip case is refused for its extension, not for being
        // absent. missing.spz2 is never created.
        File.WriteAllText(game.PathOf("A.zip"), "");
        game.Start("--frames=50", $"--jallelio-perf-save={save}");
        game.Line("[load benchmark] 无法启动。存档副本不存在或扩展名不是 .spz2。");
        game.Line("[launcher] frame limit 50 reached");
    }

    [Fact]
    public void The_save_check_saves_twice_reloads_both_and_quits_through_the_pause_menu_after_the_pending_save()
    {
        var game = new GameRun();
        game.NewSave("big.spz2", platforms: 300);
        // No frame limit is given, so the run is expected to end through the quit that follows the
        // pending save.
        game.Start("--jallelio-perf-save=big.spz2", "--jallelio-perf-save-check");
        foreach (var label in new[] { "手动保存", "同步保存", "退出前保存" })
            Assert.Contains("SaveCurrent", game.Line($"[timing] {label}。"));
        // Three lines carry the 300-platform totals: one for the first load and one for each
        // reload.
        Assert.Equal(3, game.Lines("平台 300，建筑 44415。").Length);
        game.Line("[save] 退出前等待进行中的保存");
        game.Line("[launcher] quit after");
        // The session id of the quit-time save is taken from its commit line and must match
        // exactly one file in data/saves. Loading that file again must give the same totals, which
        // shows the save written while quitting is complete.
        var uid = Regex.Match(game.Line("退出前保存提交"), "会话 ([0-9a-f-]+)").Groups[1].Value;
        var last = Assert.Single(Directory.GetFiles(game.PathOf("data/saves"), uid + "_*.spz2"));
        game.Start("--frames=400", $"--jallelio-perf-save={last}");
        game.Line("平台 300，建筑 44415。");
    }

    [Fact]
    public void Saves_are_written_at_the_fast_deflate_level_and_load_like_the_original_ones()
    {
        var game = new GameRun();
        game.NewSave("fast.spz2", platforms: 40);
        game.Start("--new-sandbox=default.spz2", "--sandbox-platforms=40", "--jallelio-perf-original-save-compression");
        // Only a size difference is asserted, which is enough to show the two compression levels
        // produced different files.
        Assert.NotEqual(new FileInfo(game.PathOf("fast.spz2")).Length, new FileInfo(game.PathOf("default.spz2")).Length);
        game.Start("--frames=1000", "--jallelio-perf-save=fast.spz2", "--jallelio-perf-save=default.spz2");
        Assert.Equal(2, game.Lines("平台 40，建筑 860。").Length);
    }

    [Fact]
    public void Loading_a_save_closes_the_simulation_batch_once_and_each_platform_without_the_plugin()
    {
        var game = new GameRun();
        game.NewSave("A.spz2", platforms: 6);
        game.Start("--frames=400", "--jallelio-perf-save=A.spz2");
        var batched = game.Line("[timing] InitWorld");
        game.Start("--frames=400", "--jallelio-perf-save=A.spz2", "--jallelio-perf-original-load-batches");
        var original = game.Line("[timing] InitWorld");
        // With the plugin, both batches close once for all six platforms. Without it, the
        // simulator batch closes once per platform, 6 times.
        Assert.Equal(1, GameRun.Calls(batched, "FinishSimulatorBatch"));
        Assert.Equal(1, GameRun.Calls(batched, "FinishGraphBatch"));
        Assert.Equal(6, GameRun.Calls(original, "FinishSimulatorBatch"));
        game.Line("平台 6，建筑 27。");
    }

    [Fact]
    public void The_prediction_layout_applies_queued_changes_in_one_batch_with_the_same_map()
    {
        (int Batches, int Clusters, int Buildings) Predict(bool batched)
        {
            // Builds three 1x1 foundations at x 0, 1 and 2 with four forward belts each, 12
            // buildings in all. The patch is installed only for the batched case and is removed in
            // finally, so later tests see the unpatched game.
            var harmony = new Harmony("tests.load-batches");
            try
            {
                if (batched) WorldLoadBatches.Install(harmony);
                var map = new MapModel();
                var mode = new GameMode();
                map.Simulator = new Simulator(map.Layout, mode);
                var predictions = new LazyEventMapLayout(map, mode);
                for (var x = 0; x < 3; x++)
                {
                    var island = map.CreateIsland(mode.Islands.Foundation1x1,
                        new(new(x, 0, 0), GridRotation.NoRotate), null);
                    for (var belt = 0; belt < 4; belt++)
                        map.CreateBuilding(mode.Buildings.ForwardBelt,
                            new(island.Position.ToOrigin_G() + new TileVector(2 + belt, 5), GridRotation.NoRotate), null);
                }
                // int.MaxValue lets one call work through the whole queue.
                predictions.ExecuteLazily(int.MaxValue);
                var graph = predictions.Simulator.Graph;
                return (graph.Batches, graph.Clusters.Count, predictions.Map.BuildingCount);
            }
            finally
            {
                harmony.UnpatchAll("tests.load-batches");
            }
        }

        var batched = Predict(true);
        var original = Predict(false);
        // Batching turns 12 graph batches, one per building, into 1, while the cluster and
        // building counts stay 3 and 12.
        Assert.Equal((1, 3, 12), batched);
        Assert.Equal((12, 3, 12), original);
    }
}
