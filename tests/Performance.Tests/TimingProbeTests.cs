/*
 * Patches three of its own methods with TimingProbe's prefixes and finalizer, runs them and reads
 * what the probe writes to the console. Outer maps to RestoreMap, Inner to RestorePlatform and
 * Tick to the tick stage. Outer calls Inner twice, and Tick calls Inner once, then Outer, then
 * ReportTick, so the expected counts follow from these call paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Shapez2Performance;
using Xunit;

namespace Performance.Tests;

/// <summary>The rules of TimingProbe, on methods of the test's own patched with the probe's prefix and finalizer.</summary>
public class TimingProbeTests
{
    public static class Sample
    {
        /// <summary>
        /// NoInlining keeps each call a real call, so the Harmony patches run on every one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Outer(bool fail)
        {
            for (var i = 0; i < 2; i++)
            {
                // The exception is caught here, so only the finalizer, not a normal return, can
                // record the failed Inner call.
                try { Inner(fail); }
                catch (InvalidOperationException) { }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Inner(bool fail)
        {
            if (fail) throw new InvalidOperationException("inner");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(string label)
        {
            Inner(false);
            Outer(false);
            TimingProbe.ReportTick(label);
        }
    }

    private static string Run(Action action)
    {
        var harmony = new Harmony("tests.timing");
        var output = new StringWriter();
        var console = Console.Out;
        (string Name, Stage Stage, string Prefix)[] targets =
            [("Outer", Stage.RestoreMap, "Start"), ("Inner", Stage.RestorePlatform, "Start"), ("Tick", Stage.Tick, "StartTick")];
        try
        {
            // Console output is redirected before any method is patched. It is restored last in
            // finally, along with the patches, the stage entries and the log source, so no probe
            // state outlives the run.
            Console.SetOut(output);
            TimingProbe.Log = new ManualLogSource("test");
            foreach (var (name, stage, prefix) in targets)
            {
                var method = typeof(Sample).GetMethod(name)!;
                // Outer and Inner open with Start and Tick with StartTick. All three close with
                // Finish, which as a finalizer also runs when the method throws.
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(TimingProbe), prefix),
                    finalizer: new HarmonyMethod(typeof(TimingProbe), "Finish"));
                TimingProbe.Stages[method] = stage;
            }
            action();
        }
        finally
        {
            harmony.UnpatchAll("tests.timing");
            foreach (var (name, _, _) in targets) TimingProbe.Stages.Remove(typeof(Sample).GetMethod(name)!);
            TimingProbe.Log = null;
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void A_stage_outside_a_tick_is_logged_once_at_its_end_with_the_calls_inside_it_also_when_they_throw()
    {
        var log = Run(() => Sample.Outer(true)).Trim().Split('\n');
        var line = Assert.Single(log);
        Assert.Contains("[timing] RestoreMap 在游戏更新之外", line);
        Assert.Contains("RestorePlatform", line);
        // The line carries Inner's two failed calls inside Outer.
        Assert.Contains("2 次", line);
    }

    [Fact]
    public void ReportTick_lists_the_stages_of_the_current_tick_in_stage_order_and_a_new_tick_starts_from_zero()
    {
        var log = Run(() =>
        {
            Sample.Tick("first");
            Sample.Tick("second");
        }).Trim().Split('\n');
        Assert.Equal(2, log.Length);
        Assert.Contains("[timing] second。", log[1]);
        // Inner ran once before Outer and twice inside it, but RestoreMap is declared first.
        var map = log[1].IndexOf("RestoreMap", StringComparison.Ordinal);
        var platform = log[1].IndexOf("RestorePlatform", StringComparison.Ordinal);
        Assert.True(map >= 0 && map < platform, log[1]);
        Assert.Contains("RestorePlatform", log[1]);
        // Inner ran three times in the second tick; six would mean the first tick's counts had
        // carried over.
        Assert.Contains(" 3 次", log[1].Substring(platform));
        Assert.DoesNotContain("在游戏更新之外", string.Join("\n", log));
    }
}
