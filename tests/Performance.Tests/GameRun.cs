/*
 * Runs the launcher under dotnet in a temporary folder for each GameRun, passing the data folder
 * and the given options, and keeps the whole standard output as Log. NewSave is a Start with
 * sandbox options, and Line, Lines and Calls search the latest Log, so a test calls Start before
 * reading it. Tests in this assembly run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Performance.Tests;

/// <summary>Starts the game's launcher in a folder of its own, as a user would, and keeps its log.</summary>
internal sealed class GameRun
{
    /// <summary>
    /// The launcher path comes from the assembly metadata entry keyed Launcher; Single throws
    /// unless exactly one such entry exists.
    /// </summary>
    private static readonly string Launcher = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "Launcher").Value!;

    internal GameRun(string folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("game-").FullName;
    }

    internal string Folder { get; }
    internal string Log { get; private set; } = "";

    internal string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>Makes a save of a new sandbox with the given number of platforms.</summary>
    internal string NewSave(string name, int platforms = 1)
    {
        Start($"--new-sandbox={name}", $"--sandbox-platforms={platforms}");
        Assert.True(File.Exists(PathOf(name)), Log);
        return PathOf(name);
    }

    internal GameRun Start(params string[] options)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Launcher);
        start.ArgumentList.Add($"--game-data={PathOf("data")}");
        foreach (var option in options) start.ArgumentList.Add(option);
        using var process = Process.Start(start)!;
        // Output is read while the process runs, so a full pipe cannot stall it; after three
        // minutes the assertion fails.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(3)), "the launcher did not end");
        // Each Start replaces Log, so later searches see only the latest run.
        Log = output.Result;
        Assert.Equal(0, process.ExitCode);
        return this;
    }

    /// <summary>The calls that a timing line gives for a stage.</summary>
    internal static int Calls(string line, string stage) =>
        int.Parse(System.Text.RegularExpressions.Regex.Match(line, stage + @" [\d.]+ 毫秒 (\d+) 次").Groups[1].Value);

    internal string[] Lines(string part) => Log.Split('\n').Where(line => line.Contains(part)).ToArray();

    internal string Line(string part) => Lines(part).FirstOrDefault() ?? throw new Xunit.Sdk.XunitException(
        $"no line with '{part}' in the log:\n{Log}");
}
