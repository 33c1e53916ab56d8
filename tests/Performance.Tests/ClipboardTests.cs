/*
 * Checks the clipboard work in two ways. Some tests are launcher runs that paste or select a
 * blueprint and then read the log or the clipboard file. Others run a session in this process,
 * install Harmony patches, drive a paste or a placement by hand and compare the results. InSession
 * installs the patches before the session loads, and it always unpatches, releases the paste state
 * and disposes the session. Paste calls the history's private paste handler and pumps the
 * background load until a blueprint is current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Game.Core.Blueprint;
using Game.HUD.BlueprintPlacement;
using Game.Orchestration;
using HarmonyLib;
using Shapez2Performance;
using UnityEngine;
using Xunit;

namespace Performance.Tests;

/// <summary>Jobs 20 and 21: a large paste parsed in the background, and the selected blueprint copied in the background.</summary>
public class ClipboardTests
{
    [Fact]
    public void A_large_paste_returns_at_once_is_parsed_in_the_background_and_placed()
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        File.WriteAllText(game.PathOf("Large.spz2bp"), PreviewTests.LargeBlueprint());
        game.Start("--frames=2000", "--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=Large.spz2bp",
            "--jallelio-perf-clipboard-preview");
        game.Line("[blueprint benchmark] 粘贴调用返回耗时");
        game.Line("[blueprint clipboard] 粘贴到生成蓝图");
        // At least two updates between the paste and the built blueprint show that parsing ran
        // over later frames, not inside the paste call.
        var updates = int.Parse(Regex.Match(game.Line("粘贴后经过"), @"经过 (\d+) 次").Groups[1].Value);
        Assert.True(updates >= 2, game.Line("粘贴后经过"));
        // 130 platforms and 10,400 buildings are LargeBlueprint's 130 islands with 80 belts each.
        game.Line("[blueprint benchmark] 放置完成，平台 +130，建筑 +10400");
    }

    [Fact]
    public void A_large_paste_that_does_not_build_gives_the_plugins_warning()
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        // The pattern matches every island in column 12 (i mod 13 is 12), so ten platforms become
        // unknown and the background build fails with that name in the log.
        File.WriteAllText(game.PathOf("Broken.spz2bp"), PreviewTests.LargeBlueprint().Replace("island Foundation_1x1 12 ", "island Nowhere 12 "));
        game.Start("--frames=1500", "--jallelio-perf-save=S.spz2", "--jallelio-perf-blueprint=Broken.spz2bp",
            "--jallelio-perf-clipboard-preview");
        game.Line("[blueprint clipboard] 粘贴蓝图失败。unknown platform Nowhere");
    }

    [Fact]
    public void The_selected_blueprint_reaches_the_clipboard_a_large_one_after_its_background_export()
    {
        var game = new GameRun();
        game.NewSave("S.spz2");
        // Both sizes use the same run folder, and each Start overwrites the clipboard file, so
        // each comparison sees only its own run.
        foreach (var (name, text) in new[] { ("Large", PreviewTests.LargeBlueprint()), ("Small", BlueprintBenchmarkTests.SmallBlueprint) })
        {
            File.WriteAllText(game.PathOf(name + ".spz2bp"), text);
            game.Start("--frames=1000", "--jallelio-perf-save=S.spz2", $"--jallelio-perf-blueprint={name}.spz2bp");
            // The clipboard file must equal the blueprint text exactly, character for character.
            Assert.Equal(text, File.ReadAllText(game.PathOf("data/clipboard.txt")));
        }
    }

    [Theory]
    [InlineData("Foundation_1x1")]
    [InlineData("Nowhere")]
    public void The_plugins_platform_writer_builds_what_the_games_writer_builds_and_falls_back_to_it(string platform)
    {
        var importer = new Game.Core.Blueprint.Importer.BlueprintImporter(new GameMode());
        IAnnotatedBlueprint Write(bool plugin)
        {
            // Only the island at column 2 is renamed, so with Nowhere the candidate holds one
            // unknown platform among three.
            importer.Disassembler.TryDisassembleBlueprint(
                EditPathTests.RowOfPlatforms(3).Replace("island Foundation_1x1 2 ", $"island {platform} 2 "),
                out var content, out _, out _, out _);
            var candidate = LibraryBlueprintFile.ReadCandidate(importer.Deserializer, content);
            try
            {
                return plugin ? PlatformBlueprintWriter.Write(importer.Writer, candidate, EmptyBlueprintMetadata.Instance)
                    : importer.Writer.Write(candidate, EmptyBlueprintMetadata.Instance);
            }
            catch (BlueprintException)
            {
                // A BlueprintException from either writer becomes null, so a failed write compares
                // as null rather than ending the test.
                return null;
            }
        }

        var exporter = new Game.Core.Blueprint.Exporter.BlueprintExporter();
        // Both results are exported to text and compared; two nulls also count as equal.
        Assert.Equal(Write(false) is { } game ? exporter.Export(game) : null,
            Write(true) is { } plugin ? exporter.Export(plugin) : null);
        // Together with the equality above, Foundation_1x1 gives both writers a result, and
        // Nowhere leaves both without one.
        Assert.Equal(platform == "Foundation_1x1", Write(true) != null);
    }

    /// <summary>A session in this process, for the rules no launch option reaches.</summary>
    private static void InSession(Action<GameSessionOrchestrator, HUDBlueprintHistory> test, Action<Harmony> install)
    {
        // Each session gets a fresh temporary data folder, set before the navigator and session
        // are created.
        GameEnvironmentManager.DataPath = Directory.CreateTempSubdirectory("session-").FullName;
        var navigator = new GameFlowNavigator();
        var harmony = new Harmony("tests.clipboard");
        try
        {
            // Patches go in before the session loads, so they are active from its first frame.
            install(harmony);
            navigator.LoadSession(new GameStartOptionsNewGame(Guid.NewGuid().ToString(), 1));
            // One frame runs before the blueprint history is looked up in the scene.
            navigator.Frame(0.016f);
            test(navigator.Session, UnityEngine.Object.FindFirstObjectByType<HUDBlueprintHistory>());
        }
        finally
        {
            // Cleanup runs even when an assertion fails, so no patch or cached paste state carries
            // into the next test.
            harmony.UnpatchAll("tests.clipboard");
            ClipboardBlueprintLoad.Release();
            navigator.Session?.Dispose();
        }
    }

    private static IAnnotatedBlueprint Paste(GameSessionOrchestrator session, HUDBlueprintHistory history, string text)
    {
        // HandleBlueprintPaste is private and is reached by reflection, with the text passed in as
        // the pasted content.
        AccessTools.Method(typeof(HUDBlueprintHistory), "HandleBlueprintPaste").Invoke(history, [text]);
        var timer = Stopwatch.StartNew();
        // Update is pumped until a blueprint is current or ten seconds pass; on timeout the method
        // returns null.
        while (session.Interaction.Runner.CurrentBlueprintOrDefault() == null && timer.Elapsed.TotalSeconds < 10)
            ClipboardBlueprintLoad.Update();
        return session.Interaction.Runner.CurrentBlueprintOrDefault();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_repeated_paste_takes_the_cached_blueprint_unless_the_cache_is_off(bool cache)
    {
        var text = PreviewTests.LargeBlueprint();
        InSession((session, history) =>
        {
            var first = Paste(session, history, text);
            // Stopping placement clears the current blueprint, so the second wait sees only the
            // second paste's result.
            session.Interaction.Starter.StopBlueprintPlacement();
            var second = Paste(session, history, text);
            Assert.IsType<AnnotatedIslandBlueprint>(first);
            Assert.Equal(cache, ReferenceEquals(first, second));
        }, harmony =>
        {
            ClipboardBlueprintLoad.Install(harmony);
            // The private cache switch is written after Install. With it off, the second paste of
            // the same text must give a new object.
            AccessTools.StaticFieldRefAccess<bool>(typeof(ClipboardBlueprintLoad), "_cacheEnabled") = cache;
        });
    }

    [Fact]
    public void A_clipboard_changed_during_the_background_export_is_kept()
    {
        InSession((session, history) =>
        {
            // The large blueprint is imported beforehand so that placement starts at once and its
            // export runs in the background.
            new Game.Core.Blueprint.Importer.BlueprintImporter(new GameMode()).TryImport(PreviewTests.LargeBlueprint(), out var blueprint, out _, out _);
            GUIUtility.systemCopyBuffer = "before";
            session.Interaction.Starter.StartBlueprintPlacement(blueprint);
            // The clipboard changes after placement starts, while the export is still working.
            GUIUtility.systemCopyBuffer = "copied meanwhile";
            // Waiting on the private export task and then calling Update applies the finished
            // export; the clipboard must still hold the later text.
            AccessTools.StaticFieldRefAccess<Task<string>>(typeof(BlueprintAutoCopy), "_working").Wait();
            BlueprintAutoCopy.Update();
            Assert.Equal("copied meanwhile", GUIUtility.systemCopyBuffer);
        }, harmony => BlueprintAutoCopy.Install(harmony, new BepInEx.Logging.ManualLogSource("test")));
    }
}
