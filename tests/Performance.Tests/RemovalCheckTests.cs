/*
 * Runs the blueprint benchmark with one removal check turned on and reads its log. Each theory
 * runs once with the plugin's removal and once with the option that keeps the game's own. Both
 * runs must report the same passed check and differ only in one count.
 */
using System.IO;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 10 and 13: the benchmark's whole-belt and signal-wire removal checks.</summary>
public class RemovalCheckTests
{
    private static GameRun Check(params string[] options)
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        // The blueprint is written into the game folder before Start, under the name the blueprint
        // option points to.
        File.WriteAllText(game.PathOf("B.spz2bp"), BlueprintBenchmarkTests.SmallBlueprint);
        game.Start(["--frames=1000", "--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=B.spz2bp", .. options]);
        // The benchmark goes on to the placement after its checks.
        game.Line("[blueprint benchmark] 放置完成，平台 +2，建筑 +6");
        return game;
    }

    [Theory]
    [InlineData(false, "整条路径批量注销 1 条")]
    [InlineData(true, "整条路径批量注销 0 条")]
    public void A_belt_on_a_removed_platform_goes_as_one_path_a_belt_reaching_another_is_split_and_undo_restores_items(
        bool original, string batched)
    {
        var game = Check(original
            ? ["--jallelio-perf-check-conveyor-delete", "--jallelio-perf-original-conveyor-removal"]
            : ["--jallelio-perf-check-conveyor-delete"]);
        // With the plugin one whole path is unregistered in a batch, and with the original removal
        // none is. The pass message must sit on that same line.
        Assert.Contains("跨平台保留端及其货物、整条拆除撤销后的路径及货物均通过核对", game.Line(batched));
    }

    [Theory]
    [InlineData(false, "empty port: 0")]
    [InlineData(true, "empty port: 4")]
    public void A_wire_split_and_rejoin_pass_with_and_without_the_filter_which_starts_no_search_at_an_empty_port(
        bool original, string searches)
    {
        var game = Check(original
            ? ["--jallelio-perf-check-signal-delete", "--jallelio-perf-original-signal-building-changes"]
            : ["--jallelio-perf-check-signal-delete"]);
        game.Line("[blueprint benchmark] 已核对信号线路的断开、重新接通与整平台注销。");
        // Only the first search-count line is read. The original code starts 4 searches at empty
        // ports and the filter starts none.
        Assert.EndsWith(searches, game.Lines("signal network part searches")[0].TrimEnd());
    }
}
