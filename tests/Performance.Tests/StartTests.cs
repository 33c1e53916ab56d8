/*
 * Checks the plugin's start-up through the launcher log: which replacements and probes report as
 * enabled, and that nothing fails. It also checks which timing stages are hooked by default and
 * with --jallelio-perf-edit-details, and that every patch is gone at quit.
 */
using System.Linq;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 1 and 2: the plugin starts with the game, installs its replacements and probes, and times stages.</summary>
public class StartTests
{
    [Fact]
    public void The_launcher_loads_the_plugin_which_enables_every_replacement_and_unpatches_at_quit()
    {
        var game = new GameRun();
        game.NewSave("new.spz2");
        // These lines are read after NewSave alone, with no Start call.
        game.Line("开始接入性能测点");
        Assert.Equal(10, game.Lines("[performance] 已启用").Length);
        game.Line("[graph traversal] 已启用");
        game.Line("[blueprint library] 已启用按需读取");
        Assert.Empty(game.Lines("未能启用"));
        // Any line with the failure marker fails the test, not just an enable failure.
        Assert.Empty(game.Lines("失败"));
        OnlyTheGameModeLoadIsSkipped(game);
        game.Line("0 methods still patched");
    }

    [Fact]
    public void A_session_start_from_the_menu_is_timed_with_the_stages_inside_it()
    {
        var game = new GameRun();
        game.NewSave("new.spz2", platforms: 2);
        var start = game.Line("[timing] InitWorld 在游戏更新之外");
        Assert.Contains("FinishSimulatorBatch", start);
        Assert.Contains("PrepareNeighborClusters", start);
        // Without edit details the ExecuteActions hook is not installed.
        Assert.DoesNotContain("ExecuteActions 已接入", game.Log);
    }

    [Fact]
    public void Edit_details_patches_ExecuteActions_and_every_later_stage()
    {
        var game = new GameRun();
        game.NewSave("new.spz2");
        game.Start("--frames=5", "--jallelio-perf-edit-details");
        game.Line("ExecuteActions 已接入");
        game.Line("UnregisterSignalBuilding 已接入");
        game.Line("QueuePlacement 已接入");
        game.Line("NotifyRemovedBuilding 已接入");
        OnlyTheGameModeLoadIsSkipped(game);
    }

    /// <summary>The stand-in has no step for the game-mode load (stubs/README.md); no other target is skipped.</summary>
    private static void OnlyTheGameModeLoadIsSkipped(GameRun game) =>
        Assert.Equal(["LoadGameMode"], game.Lines("跳过").Select(line => line.Split("跳过 ")[1].Split('。')[0]));
}
