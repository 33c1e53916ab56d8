/*
 * Parses blueprint files in a library directory ahead of time on worker threads, then feeds the
 * results into the game's own single-threaded scan. Install hooks the directory scan with Prepare
 * before it and Restore after it, and hooks the deserializer with UsePreparedContent. Prepare
 * stores finished candidates, keyed by their serialized content, in a per-thread
 * PreparedDirectory. During the scan, each deserialize call on that thread takes a matching result
 * instead of parsing again. Any call that finds no match runs the original code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Importer;
using Game.Core.Blueprint.Importer.Deserialization;
using HarmonyLib;

namespace Shapez2Performance
{
    internal static class ParallelBlueprintParsing
    {
        internal const string Argument = "--jallelio-perf-parallel-blueprint-parsing";

        /// <summary>
        /// Total bytes read per directory. Files are taken largest first, and a file that no longer
        /// fits is skipped while smaller ones can still use the rest: with 6, 3 and 1 MiB files, 6
        /// is taken (2 left), 3 is skipped, and 1 is taken.
        /// </summary>
        private const long MaxInputBytes = 8L * 1024 * 1024;
        private const long MinFileBytes = 16L * 1024;
        private const int MaxWorkers = 4;

        /// <summary>
        /// Per-thread, so a scan only sees results prepared on its own thread.
        /// </summary>
        [ThreadStatic] private static PreparedDirectory _prepared;
        private static ManualLogSource _log;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            var scan = AccessTools.DeclaredMethod(typeof(BlueprintLibrary), "TryScanDirectory",
                new[] { typeof(string), typeof(int), typeof(BlueprintLibraryFolder).MakeByRefType() })
                ?? throw new MissingMethodException(nameof(BlueprintLibrary), "TryScanDirectory");
            var deserialize = AccessTools.DeclaredMethod(typeof(BlueprintDeserializer), "TryDeserialize",
                new[] { typeof(string), typeof(BlueprintCandidate), typeof(BlueprintException).MakeByRefType() })
                ?? throw new MissingMethodException(nameof(BlueprintDeserializer), "TryDeserialize");

            _log = log;
            harmony.Patch(deserialize, prefix: new HarmonyMethod(typeof(ParallelBlueprintParsing),
                nameof(UsePreparedContent)));
            harmony.Patch(scan, prefix: new HarmonyMethod(typeof(ParallelBlueprintParsing), nameof(Prepare)),
                finalizer: new HarmonyMethod(typeof(ParallelBlueprintParsing), nameof(Restore)));
            log.LogInfo($"[library parsing] 已启用。每个目录最多用 {MaxWorkers} 个线程解析蓝图内容。");
        }

        private static void Prepare(string __0, int __1, IBlueprintImporter ___BlueprintImporter,
            out PreparedDirectory __state)
        {
            // Keeps the caller's prepared set for Restore and clears it, so a nested scan never
            // uses a parent directory's results.
            __state = _prepared;
            _prepared = null;
            // Skips directories deeper than level 3 and any deserializer that is not exactly
            // BlueprintDeserializer.
            if (__1 > 3 || ___BlueprintImporter.Deserializer.GetType() != typeof(BlueprintDeserializer)) return;

            try
            {
                var serializedContent = new HashSet<string>(StringComparer.Ordinal);
                var remainingBytes = MaxInputBytes;
                foreach (var file in new DirectoryInfo(__0).EnumerateFiles()
                    .Where(f => f.Name.EndsWith(".spz2bp", StringComparison.Ordinal) && f.Length >= MinFileBytes)
                    .OrderByDescending(f => f.Length))
                {
                    if (file.Length > remainingBytes) continue;
                    remainingBytes -= file.Length;
                    // The HashSet drops duplicate content, so identical files are parsed only
                    // once.
                    if (___BlueprintImporter.Disassembler.TryDisassembleBlueprint(File.ReadAllText(file.FullName),
                        out var content, out _, out _, out _))
                        serializedContent.Add(content);
                }
                // With fewer than two distinct entries there is nothing to run in parallel.
                if (serializedContent.Count < 2) return;

                var prepared = new PreparedDirectory((BlueprintDeserializer)___BlueprintImporter.Deserializer);
                Parallel.ForEach(serializedContent, new ParallelOptions { MaxDegreeOfParallelism = MaxWorkers },
                    content =>
                    {
                        // Each content gets a fresh, empty candidate, so workers never share
                        // mutable state.
                        var candidate = new BlueprintCandidate(new List<IslandCandidateData>(),
                            new List<BuildingCandidateData>(), GameVersion.LATEST);
                        if (prepared.Deserializer.TryDeserialize(content, candidate, out _))
                            prepared.Candidates.TryAdd(content, candidate);
                    });
                // Assigned only after every worker has finished. If anything throws, the field
                // stays null and the whole directory uses normal parsing.
                _prepared = prepared;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[library parsing] 此目录改用原版解析。" + ex.GetBaseException().Message);
            }
        }

        private static bool UsePreparedContent(BlueprintDeserializer __instance, string __0,
            BlueprintCandidate __1, ref BlueprintException __2, ref bool __result)
        {
            // Uses a prepared result only for the same deserializer instance, an empty target
            // candidate, and unused content. TryRemove hands out each result once, so a second
            // file with identical content falls back to the original parser.
            if (_prepared is not { } prepared || !ReferenceEquals(prepared.Deserializer, __instance) ||
                __1.Islands.Count != 0 || __1.Buildings.Count != 0 ||
                !prepared.Candidates.TryRemove(__0, out var candidate)) return true;

            // Copies the version and the parsed lists into the caller's candidate. Returning false
            // skips the original method.
            __1.UpgradeVersion(candidate.Version);
            __1.Islands.AddRange(candidate.Islands);
            __1.Buildings.AddRange(candidate.Buildings);
            __2 = null;
            __result = true;
            return false;
        }

        /// <summary>
        /// Runs as a finalizer, even when the scan throws, and restores the outer directory's set.
        /// </summary>
        private static void Restore(PreparedDirectory __state) => _prepared = __state;

        private sealed class PreparedDirectory
        {
            internal readonly BlueprintDeserializer Deserializer;
            internal readonly ConcurrentDictionary<string, BlueprintCandidate> Candidates = new(StringComparer.Ordinal);
            internal PreparedDirectory(BlueprintDeserializer deserializer) => Deserializer = deserializer;
        }
    }
}
