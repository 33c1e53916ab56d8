/*
 * Builds a blueprint library under the run's data folder, with a toolbar shortcut to folder F,
 * runs the launcher over it and reads the library log lines. The tests cover when folders are
 * listed, the background read of a large blueprint against the direct start of a small one, the
 * warning for a blueprint that cannot be read, and whether parallel parsing reports the same
 * library as the game alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 18 and 19: the blueprint library read on demand, loading in the background, parallel parsing.</summary>
public class LibraryTests
{
    /// <summary>
    /// A save and a library: a blueprint at the top, folder F (a toolbar shortcut) with a small, a
    /// large and a mid-sized blueprint and a broken one, and folder G.
    /// </summary>
    private static GameRun WithLibrary()
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        var library = game.PathOf("data/blueprints");
        Directory.CreateDirectory(Path.Combine(library, "F"));
        Directory.CreateDirectory(Path.Combine(library, "G"));
        File.WriteAllText(Path.Combine(library, "Top.spz2bp"), BlueprintBenchmarkTests.SmallBlueprint);
        File.WriteAllText(Path.Combine(library, "F/Small.spz2bp"), BlueprintBenchmarkTests.SmallBlueprint);
        File.WriteAllText(Path.Combine(library, "F/Large.spz2bp"), PreviewTests.LargeBlueprint());
        File.WriteAllText(Path.Combine(library, "F/Row.spz2bp"), EditPathTests.RowOfPlatforms(40));
        // The broken entry names an unknown platform, which produces the warning checked below.
        File.WriteAllText(Path.Combine(library, "F/Broken.spz2bp"), "SHAPEZ2-5-island Nowhere 0 0 0 NoRotate\n_0$");
        File.WriteAllText(Path.Combine(library, "G/Row.spz2bp"), EditPathTests.RowOfPlatforms(2));
        // The toolbar file names F, so F is the shortcut folder that is expanded on demand.
        File.WriteAllText(game.PathOf("data/toolbar.txt"), "F\n");
        return game;
    }

    [Fact]
    public void The_library_is_not_read_at_load_and_each_folder_is_listed_only_when_opened()
    {
        var game = WithLibrary();
        game.Start("--frames=1000", "--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint-library=F/Small.spz2bp");
        game.Line("[blueprint library] 游戏内验证通过。进档未扫描，点选后导入一项。文件版本 5。");
        game.Line("[blueprint library] 快捷栏按需展开验证通过。");
        // The folder name is the text after the last full-width full stop of each listing line;
        // only the root and F may be listed, in that order.
        var listed = game.Lines("[blueprint library] 列出").Select(line => line.Split("。")[^1].Trim()).ToArray();
        Assert.Equal(["blueprints", "F"], listed);
        // With ordinal search, the first game update must come before any listing; a missing
        // listing gives -1 and fails the check.
        Assert.True(game.Log.IndexOf("首次游戏更新", StringComparison.Ordinal) < game.Log.IndexOf("列出", StringComparison.Ordinal));
        // No line from the game's own library read may appear.
        Assert.Empty(game.Lines("[game:library] read"));
    }

    [Fact]
    public void A_large_blueprint_is_read_in_the_background_and_placed_after_its_preview_appears_a_small_one_at_once()
    {
        var game = WithLibrary();
        game.Start("--frames=2000", "--jallelio-perf-save=S.spz2", "--jallelio-perf-async-blueprint-preview",
            "--jallelio-perf-blueprint=data/blueprints/F/Large.spz2bp");
        game.Line("[blueprint library] 点选到启动预览");
        // At least two updates between the pick and the preview show that the read ran over later
        // frames.
        var updates = int.Parse(Regex.Match(game.Line("点选后经过"), @"经过 (\d+) 次").Groups[1].Value);
        Assert.True(updates >= 2, game.Line("点选后经过"));
        game.Line("[blueprint benchmark] 放置完成，平台 +130，建筑 +10400");
        // A blueprint under the background size starts its placement at once.
        game.Start("--frames=2000", "--jallelio-perf-save=S.spz2", "--jallelio-perf-async-blueprint-preview",
            "--jallelio-perf-blueprint=data/blueprints/F/Small.spz2bp");
        // The folder is reused, but Log holds only the second run, so this absence applies to the
        // small blueprint.
        Assert.Empty(game.Lines("点选后经过"));
        game.Line("[blueprint benchmark] 放置完成，平台 +2，建筑 +6");
    }

    [Fact]
    public void A_broken_blueprint_is_refused_with_a_warning_and_the_game_runs_on()
    {
        var game = WithLibrary();
        game.Start("--frames=1500", "--jallelio-perf-save=S.spz2", "--jallelio-perf-async-blueprint-preview",
            "--jallelio-perf-blueprint=data/blueprints/F/Broken.spz2bp");
        game.Line("[blueprint library] 无法打开蓝图。Broken。unknown platform Nowhere");
        // The frame limit line shows the game ran on to its cap after the warning.
        game.Line("[launcher] frame limit 1500 reached");
    }

    [Fact]
    public void Parallel_parsing_reads_the_same_library_as_the_game_alone()
    {
        var game = WithLibrary();
        game.Start("--frames=20", "--new-sandbox=T.spz2", "--jallelio-perf-original-blueprint-library");
        var alone = game.Line("[game:library] read");
        game.Start("--frames=20", "--new-sandbox=T.spz2", "--jallelio-perf-original-blueprint-library",
            "--jallelio-perf-parallel-blueprint-parsing");
        game.Line("[library parsing] 已启用。");
        // The whole read line, counts included, must match the one from the run without parallel
        // parsing.
        Assert.Equal(alone, game.Line("[game:library] read"));
        // LargeBlueprint's 10,400 buildings identify that entry in the read line.
        Assert.Contains("F/Large.spz2bp (10400 buildings)", alone);
    }
}
