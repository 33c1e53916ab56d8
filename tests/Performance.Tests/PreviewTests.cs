/*
 * Checks the blueprint preview through launcher runs whose options switch each preview path,
 * reading the benchmark lines. One further check runs in process and tests how platform unlock
 * answers are cached. Benchmark writes three blueprints next to a fresh save and adds a blueprint
 * option for each given name, so the remaining options choose the path under test.
 */
using System.IO;
using System.Linq;
using System.Text;
using Game.Core.Blueprint;
using Game.Interaction;
using Game.Interaction.EntitiesPlacement;
using Game.Interaction.EntitiesPlacement.PlacerBuilders.Processors;
using Game.Placement;
using Game.Placement.Data;
using Game.Placement.Processing;
using Shapez2Performance;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 15, 16 and 17: footprint preview, detail preview at rest, light preview.</summary>
public class PreviewTests
{
    /// <summary>130 platforms in a 13 by 10 block, 80 belts each: 10,400 buildings in some 490,000 characters.</summary>
    internal static string LargeBlueprint()
    {
        var text = new StringBuilder("game-version 1\n");
        // Platform i sits at column i mod 13 and row i div 13, so 130 platforms fill 13 by 10; for
        // example, i 27 is at 1, 2.
        for (var i = 0; i < 130; i++) text.Append($"island Foundation_1x1 {i % 13} {i / 13} 0 NoRotate\n");
        for (var i = 0; i < 130; i++)
        for (var belt = 0; belt < 80; belt++)
            text.Append($"building {i} BeltDefaultForward {2 + belt % 16} {2 + belt / 16} 0 NoRotate\n");
        return $"SHAPEZ2-5-{text}icon=platform_13$";
    }

    private static GameRun Benchmark(string[] blueprints, params string[] options)
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        File.WriteAllText(game.PathOf("Large.spz2bp"), LargeBlueprint());
        File.WriteAllText(game.PathOf("P40.spz2bp"), EditPathTests.RowOfPlatforms(40));
        File.WriteAllText(game.PathOf("B.spz2bp"), BlueprintBenchmarkTests.SmallBlueprint);
        // Each blueprint name becomes its own option, placed after the save option and before the
        // extra options.
        game.Start(["--jallelio-perf-save=S.spz2", .. blueprints.Select(name => $"--jallelio-perf-blueprint={name}"), .. options]);
        return game;
    }

    [Fact]
    public void A_large_blueprint_previews_its_platforms_only_takes_a_click_once_shown_and_places_its_buildings_on_confirm()
    {
        // The footprint preview expands 130 platforms and no buildings; the game's own preview,
        // run below, expands all 10,400.
        var game = Benchmark(["Large.spz2bp"], "--frames=2000", "--jallelio-perf-check-platform-warning");
        game.Line("[blueprint benchmark] 预览出现前的点击已拦截。");
        game.Line("[blueprint benchmark] 已核对平台冲突标记。");
        game.Line("[blueprint benchmark] 预览就绪后的点击已确认。");
        game.Line("[blueprint benchmark] 已核对超层建筑会标红两个副本中的对应平台");
        game.Line("[blueprint benchmark] 预览展开了 130 个平台和 0 座建筑。");
        game.Line("[blueprint benchmark] 放置完成，平台 +130，建筑 +10400");
        var original = Benchmark(["Large.spz2bp"], "--frames=2000", "--jallelio-perf-original-platform-preview");
        original.Line("[blueprint benchmark] 预览展开了 130 个平台和 10400 座建筑。");
        original.Line("[blueprint benchmark] 放置完成，平台 +130，建筑 +10400");
    }

    [Fact]
    public void Buildings_are_drawn_only_after_the_cursor_rests_for_each_blueprint()
    {
        var game = Benchmark(["Large.spz2bp", "P40.spz2bp"], "--fps=500", "--frames=3000",
            "--jallelio-perf-preview-only", "--jallelio-perf-preview-details");
        // The large one is drawn at its 80-building platform under the cursor, the row at a 40-building one.
        Assert.Equal(["停稳后绘制了 80 座建筑", "停稳后绘制了 40 座建筑"],
            game.Lines("停稳后绘制了").Select(line => line.Split("] ")[2].TrimEnd('。', '\r')));
        // One line per blueprint must report the move after the cursor rested.
        Assert.Equal(2, game.Lines("再次移动时只显示平台").Length);
        game.Line("[load benchmark] 近景预览采样完成。");
    }

    [Theory]
    [InlineData("Large.spz2bp", "staged 0 times")]
    [InlineData("B.spz2bp", "staged 4 times")]
    public void The_light_preview_leaves_the_staging_layout_alone_for_a_large_blueprint_only(string blueprint, string staged)
    {
        var game = Benchmark([blueprint], "--frames=2000", "--jallelio-perf-light-preview",
            "--jallelio-perf-original-platform-preview");
        game.Line("[light preview] 已启用");
        // The count is read from the end of the stop line: nothing is staged for the large
        // blueprint and four stagings happen for the small one.
        Assert.EndsWith(staged, game.Line("placement stopped").TrimEnd());
    }

    [Fact]
    public void A_research_change_clears_the_cached_platform_unlock_answers_on_the_next_refresh()
    {
        var mode = new GameMode();
        var progress = new ResearchUnlockProgressManager();
        // The rules processor's only requirement checks the research progress to see whether the
        // platform is unlocked.
        var rules = new GeneralIslandPlacementRulesProcessor([new IslandUnlockedPlacementRequirement(progress)]);
        var island = new IslandBlueprint([new IslandBlueprint.Entry(mode.Islands.Foundation1x1, default, default, null, null)]);
        var cached = new Game.Interaction.EntitiesPlacement.BlueprintPlacement.BlueprintCachedDataProcessor(island,
            new(new Game.Core.Rendering.ViewportLayersController(mode), new BaseMapInteractionMode(progress), new Player()));
        var input = new PlacementInputHolder(new BlueprintPlacementInput<GlobalChunkCoordinate>(default, false));
        var placer = new ModularEntityPlacer<FlatPlacementData>(input, new AnnotatedIslandBlueprint(island, EmptyBlueprintMetadata.Instance),
            [], [cached, rules]);
        // Refresh returns false when research has not changed and true after a change, as the
        // assertions below show.
        var research = PlatformPreviewResearch.Attach(new BaseMapInteractionMode(progress), placer);
        var map = new Game.Core.Map.Model.MapModel();

        PlacementAllowability Check()
        {
            // Each check builds fresh placement data with one free 1x1 platform at chunk 5, 5 and
            // returns what the rules make of it.
            using var data = new FlatPlacementData(null);
            var transform = new GlobalChunkTransform(new(5, 5, 0), default);
            data.AddIslandPlacement(new(new IslandDescriptor(mode.Islands.Foundation1x1, ref transform, null, null),
                PlacementAllowability.Free, 0));
            rules.Process(data, input, map, map, null);
            return data.Islands[0].PlacementAllowability;
        }

        Assert.Equal(PlacementAllowability.Free, Check());
        Assert.False(research.Refresh());
        // Locking the platform changes research without the preview being told.
        progress.SetUnlocked(mode.Islands.Foundation1x1, false);
        // The answer stays cached until the preview refreshes.
        Assert.Equal(PlacementAllowability.Free, Check());
        Assert.True(research.Refresh());
        // After the refresh, the rules ask again and find the platform locked.
        Assert.Equal(PlacementAllowability.Blocked, Check());
    }
}
