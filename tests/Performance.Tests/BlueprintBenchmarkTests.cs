/*
 * Drives the launcher with the blueprint benchmark options on a fresh one-platform save and the
 * small two-platform blueprint written into the run folder, then reads the log for each stage in
 * benchmark order. The first test follows import, preview, placement, undo, redo, deletion, save
 * and reload, then checks which stages the timing lines measured. The second checks that a second
 * save option, or a second blueprint option without the preview-only mode, stops the benchmark
 * with a refusal line.
 */
using System.IO;
using Xunit;

namespace Performance.Tests;

/// <summary>Job 14: the blueprint benchmark imports, previews, places, undoes, redoes, deletes, saves and reloads.</summary>
public class BlueprintBenchmarkTests
{
    /// <summary>Two platforms, one of two chunks, with belts and a label on a higher layer.</summary>
    internal const string SmallBlueprint = "SHAPEZ2-5-game-version 1\n" +
        "island Foundation_1x1 0 0 0 NoRotate\nisland Foundation_2x1 1 0 0 NoRotate\n" +
        "building 0 BeltDefaultForward 3 6 0 NoRotate\nbuilding 0 BeltDefaultForward 4 6 0 NoRotate\n" +
        "building 1 BeltDefaultForward 18 6 0 NoRotate\nbuilding 1 BeltDefaultForward 19 6 0 NoRotate\n" +
        "building 1 BeltDefaultForward 20 6 0 NoRotate\nbuilding 1 Label 5 5 1 NoRotate\nicon=platform_13$";

    [Fact]
    public void A_platform_blueprint_is_placed_undone_redone_deleted_saved_and_reloaded_with_counts_restored()
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        // The blueprint must exist before Start, and the option names it relative to the run
        // folder, which Start makes the working directory.
        File.WriteAllText(game.PathOf("B.spz2bp"), SmallBlueprint);
        game.Start("--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=B.spz2bp",
            "--jallelio-perf-verify-blueprint-edits", "--jallelio-perf-edit-details");
        // Line throws when no log line holds the text, so each bare call is an assertion that the
        // stage was reached.
        game.Line("[blueprint benchmark] 导入 B.spz2bp 耗时");
        game.Line("[blueprint benchmark] 已移动预览 3 次，开始确认放置。");
        // The +2 and +6 come from SmallBlueprint: two island lines and six building lines, the
        // label included.
        game.Line("[blueprint benchmark] 放置完成，平台 +2，建筑 +6");
        game.Line("[blueprint benchmark] 平台和建筑数量已恢复，撤销耗时");
        game.Line("[blueprint benchmark] 重做恢复了平台和建筑数量");
        game.Line("[blueprint benchmark] 主动拆除后平台和建筑数量已恢复");
        game.Line("[blueprint benchmark] 撤销后存档写入耗时");
        game.Line("[load benchmark] 已重读撤销后的存档，当前停留在游戏内。");
        Assert.Contains("PlacePlatforms", game.Line("[timing] 确认放置。"));
        Assert.Contains("ExecuteActions", game.Line("[timing] 确认放置。"));
        Assert.Contains("DeletePlatforms", game.Line("[timing] 撤销放置。"));
        Assert.Contains("RemoveLayoutBuilding", game.Line("[timing] 主动拆除。"));
    }

    [Theory]
    [InlineData("--jallelio-perf-save=S.spz2", "蓝图采样需要一个 .spz2 存档副本和有效的 .spz2bp 蓝图文件。")]
    [InlineData("--jallelio-perf-blueprint=B.spz2bp", "测多个蓝图时需启用近景预览采样。")]
    public void A_blueprint_with_two_saves_or_two_blueprints_without_preview_only_are_refused(string second, string message)
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        File.WriteAllText(game.PathOf("B.spz2bp"), SmallBlueprint);
        // Each row repeats an option already given, and the expected message is joined to the
        // common refusal prefix.
        game.Start("--frames=20", "--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=B.spz2bp", second);
        game.Line("[load benchmark] 无法启动。" + message);
    }
}
