// Stand-in for the game's executable: boots the main menu, loads the plugins through BepInEx's
// chainloader, runs frames (the menu's or the session's Tick, then each component's Update) until the
// game quits or the frame limit, then destroys every object, as Unity does at shutdown.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Game.Orchestration;
using UnityEngine;

var arguments = Environment.GetCommandLineArgs();
string Option(string name) => arguments.LastOrDefault(arg => arg.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..];

GameEnvironmentManager.DataPath = Path.GetFullPath(Option("--game-data") ?? GameEnvironmentManager.DataPath);
var frames = int.Parse(Option("--frames") ?? "20000");
var frameTicks = Option("--fps") is { } fps ? System.Diagnostics.Stopwatch.Frequency / int.Parse(fps) : 0;
var clock = System.Diagnostics.Stopwatch.StartNew();
var sandboxPath = Option("--new-sandbox");
// The system clipboard outlives the game: it is kept in a file of the game's data between runs.
var clipboard = Path.Combine(GameEnvironmentManager.DataPath, "clipboard.txt");
if (File.Exists(clipboard)) GUIUtility.systemCopyBuffer = File.ReadAllText(clipboard);
var navigator = new GameFlowNavigator();
Console.Out.WriteLine($"[launcher] game {Application.version}, data in {GameEnvironmentManager.DataPath}");
Chainloader.Start(AppContext.BaseDirectory, new GameObject("BepInEx_Manager"));
if (sandboxPath != null)
    navigator.LoadSession(new GameStartOptionsNewGame(Guid.NewGuid().ToString("D"), int.Parse(Option("--sandbox-platforms") ?? "1")));

var frame = 0;
for (; frame < frames && !Application.IsQuitting; frame++)
{
    navigator.Frame(1 / 60f);
    if (sandboxPath != null && navigator.Session is { Ticks: 1 } session)
    {
        session.TrySaveTo(Path.GetFullPath(sandboxPath), false);
        Console.Out.WriteLine($"[launcher] new sandbox saved to {Path.GetFullPath(sandboxPath)}");
        sandboxPath = null;
        Application.Quit();
    }
    GameObject.UpdateAll();
    // With a frame rate cap, each frame waits out the rest of its share of the second.
    var wait = (frame + 1) * frameTicks - clock.ElapsedTicks;
    if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds((double)wait / System.Diagnostics.Stopwatch.Frequency));
}
Console.Out.WriteLine(Application.IsQuitting ? $"[launcher] quit after {frame} frames" : $"[launcher] frame limit {frames} reached");
navigator.Session?.Dispose();
GameObject.DestroyAll();
Directory.CreateDirectory(GameEnvironmentManager.DataPath);
File.WriteAllText(clipboard, GUIUtility.systemCopyBuffer);
Console.Out.WriteLine($"[launcher] objects destroyed; {HarmonyLib.Harmony.GetAllPatchedMethods()
    .Count(method => HarmonyLib.Harmony.GetPatchInfo(method)?.Owners.Count > 0)} methods still patched");
