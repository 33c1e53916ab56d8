// Stand-in for the game's savegames: a .spz2 file is a zip (SharpZipLib) of plain text entries, whose
// form stubs/README.md describes. Writing may run on a pool task; reading restores the map platform by
// platform.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>The serializers a save is read and written with.</summary>
public sealed class DataSerializers
{
    public SavegameSerializer Savegame { get; } = new();
    public MapSerializer Map { get; } = new();
    public MapSimulationSerializer Simulation { get; } = new();
}

/// <summary>A save read from disk: its entries by name.</summary>
public sealed class SavegameReader(string path, IReadOnlyDictionary<string, string> blobs)
{
    public string Path { get; } = path;
    public IReadOnlyDictionary<string, string> Blobs { get; } = blobs;
}

public sealed class SaveFileAccessor(ILogger logger)
{
    private static Task AsynchronousOperationTask;
    private readonly ILogger _logger = logger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SavegameReader Read(string path, DataSerializers serializers)
    {
        using var file = File.OpenRead(path);
        return new SavegameReader(path, ReadBlobsFromZipStream(file, path));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Dictionary<string, string> ReadBlobsFromZipStream(Stream stream, string name)
    {
        var blobs = new Dictionary<string, string>(StringComparer.Ordinal);
        using var zip = new ZipInputStream(stream);
        while (zip.GetNextEntry() is { } entry)
        {
            using var reader = new StreamReader(zip, Encoding.UTF8, false, 4096, true);
            blobs[entry.Name] = reader.ReadToEnd();
        }
        if (blobs.Count == 0) throw new InvalidDataException("empty or broken savegame " + name);
        return blobs;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WriteToStream(Stream stream, IReadOnlyDictionary<string, string> blobs)
    {
        using var zip = new ZipOutputStream(stream) { IsStreamOwner = false };
        foreach (var (name, text) in blobs)
        {
            zip.PutNextEntry(new ZipEntry(name));
            var bytes = Encoding.UTF8.GetBytes(text);
            zip.Write(bytes, 0, bytes.Length);
        }
        zip.Finish();
    }

    /// <summary>Writes beside the target and moves it in place, so a save is found only once whole.</summary>
    public void WriteSynchronously(string path, IReadOnlyDictionary<string, string> blobs)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var partial = path + ".partial";
        using (var file = File.Create(partial))
        {
            WriteToStream(file, blobs);
            file.Flush(true);
        }
        File.Move(partial, path, true);
        _logger.Info($"saved {path}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteAsynchronously(string path, IReadOnlyDictionary<string, string> blobs)
    {
        WaitForAsynchronousOperationToFinish();
        AsynchronousOperationTask = Task.Run(() => WriteSynchronously(path, blobs));
    }

    public void WaitForAsynchronousOperationToFinish() => AsynchronousOperationTask?.Wait();
}

/// <summary>Writes the session into the save's entries.</summary>
public sealed class SavegameSerializer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<string, string> SerializeSavegame(SavegameOptionsManager options, Game.Core.Map.Model.MapModel map,
        Simulator simulator, GameResourcesMap resources, DataSerializers serializers)
    {
        var blobs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["savegame.txt"] = $"uid {options.Uid}\nmode {options.Mode}\n",
            ["resources.txt"] = resources.Serialize(),
            ["simulation.txt"] = serializers.Simulation.Serialize(simulator),
        };
        var text = new StringBuilder();
        serializers.Map.Serialize(map, text);
        blobs["map.txt"] = text.ToString();
        return blobs;
    }

    public static string Value(IReadOnlyDictionary<string, string> blobs, string entry, string key) =>
        blobs.TryGetValue(entry, out var text)
            ? text.Split('\n').Select(line => line.Split(' ', 2)).FirstOrDefault(parts => parts[0] == key)?.ElementAtOrDefault(1)?.Trim()
            : null;
}

/// <summary>
/// map.txt: "island DEFINITION X Y Z ROTATION" lines, each followed by its platform's
/// "building DEFINITION X Y Z ROTATION STATE" lines (tile positions global, STATE "-" for none).
/// </summary>
public sealed class MapSerializer
{
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(Game.Core.Map.Model.MapModel map, StringBuilder text)
    {
        foreach (var island in map.Islands.OrderBy(island => island.Id.Value))
        {
            var position = island.Transform.Position;
            text.Append($"island {island.Definition.Id.Name} {N(position.x)} {N(position.y)} {N(position.z)} {island.Transform.Rotation}\n");
            foreach (var building in island.Buildings.OrderBy(building => building.Id.Value))
            {
                var tile = building.Transform.Position;
                text.Append($"building {building.Definition.Id.Name} {N(tile.x)} {N(tile.y)} {N(tile.z)} " +
                            $"{building.Transform.Rotation} {building.State.Serialize() ?? "-"}\n");
            }
        }
    }

    /// <summary>Restores every platform, then each platform's buildings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(MapRestore restore)
    {
        var platforms = new List<(IslandModel Island, List<string[]> Buildings)>();
        foreach (var line in restore.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ');
            if (parts[0] == "island") platforms.Add((IslandLayoutSerializer.Deserialize(restore, parts), new()));
            else if (parts[0] == "building" && platforms.Count > 0) platforms[^1].Buildings.Add(parts);
            else throw new InvalidDataException("map entry: " + line);
        }
        foreach (var (island, buildings) in platforms) IslandLayoutSerializer.DeserializeBuildings(restore, island, buildings);
    }
}

/// <summary>What restoring a map needs: the text, the map and the game's definitions.</summary>
public sealed class MapRestore(string text, Game.Core.Map.Model.MapModel map, GameMode mode)
{
    public string Text { get; } = text;
    public Game.Core.Map.Model.MapModel Map { get; } = map;
    public GameMode Mode { get; } = mode;
}

public static class IslandLayoutSerializer
{
    private static int I(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IslandModel Deserialize(MapRestore restore, string[] parts) =>
        restore.Map.CreateIsland(
            restore.Mode.TryGetDefinition(new IslandDefinitionId(parts[1]), out var definition) ? definition
                : throw new InvalidDataException("unknown platform " + parts[1]),
            new GlobalChunkTransform(new GlobalChunkCoordinate(I(parts[2]), I(parts[3]), I(parts[4])),
                Enum.Parse<GridRotation>(parts[5])), null);

    /// <summary>One platform's buildings, in a bunch edit of their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeserializeBuildings(MapRestore restore, IslandModel island, List<string[]> buildings)
    {
        using var scope = restore.Map.StartBunchEdit();
        foreach (var parts in buildings)
        {
            var definition = restore.Mode.TryGetDefinition(new BuildingDefinitionId(parts[1]), out var found) ? found
                : throw new InvalidDataException("unknown building " + parts[1]);
            var state = restore.Map.Simulator.CreateState(definition);
            if (parts[6] != "-") state.Deserialize(parts[6]);
            restore.Map.CreateBuilding(definition, new GlobalTileTransform(
                new GlobalTileCoordinate(I(parts[2]), I(parts[3]), I(parts[4])), Enum.Parse<GridRotation>(parts[5])), null, state);
        }
    }
}

/// <summary>simulation.txt: "ticks N", the simulation time.</summary>
public sealed class MapSimulationSerializer
{
    public string Serialize(Simulator simulator) =>
        $"ticks {simulator.Graph.SimulationTime.Value.ToString(CultureInfo.InvariantCulture)}\n";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(SimulationRestore restore)
    {
        if (long.TryParse(SavegameSerializer.Value(restore.Blobs, "simulation.txt", "ticks"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var ticks))
            restore.Simulator.SynchronousUpdate(new Game.Core.Simulation.Ticks(ticks), false, null);
    }
}

public sealed class SimulationRestore(IReadOnlyDictionary<string, string> blobs, Simulator simulator)
{
    public IReadOnlyDictionary<string, string> Blobs { get; } = blobs;
    public Simulator Simulator { get; } = simulator;
}

/// <summary>resources.txt: "blueprint-currency N", the points blueprints cost.</summary>
public sealed class GameResourcesMap
{
    public long BlueprintCurrency { get; set; } = 1_000_000;

    public string Serialize() => $"blueprint-currency {BlueprintCurrency.ToString(CultureInfo.InvariantCulture)}\n";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(IReadOnlyDictionary<string, string> blobs)
    {
        if (long.TryParse(SavegameSerializer.Value(blobs, "resources.txt", "blueprint-currency"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value))
            BlueprintCurrency = value;
    }
}

/// <summary>The session's savegame options: its uid and mode.</summary>
public sealed class SavegameOptionsManager(string uid, string mode)
{
    public string Uid { get; } = uid;
    public string Mode { get; } = mode;
}

public sealed class SavegameEntry(string fullPath)
{
    public string FullPath { get; } = fullPath;
}

/// <summary>The game's saves folder: each save is named by its session's uid and a sequence number.</summary>
public sealed class SavegameManager(string folder)
{
    private static int _sequence;
    public string Folder { get; } = folder;

    public string NewPath(string uid) => System.IO.Path.Combine(Folder,
        $"{uid}_{DateTime.UtcNow:yyyyMMdd-HHmmss}_{System.Threading.Interlocked.Increment(ref _sequence):D4}.spz2");

    public SavegameEntry FindMostRecentSavegameEntryByUid(string uid) =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, uid + "_*.spz2").Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc).ThenByDescending(file => file.Name, StringComparer.Ordinal)
                .Select(file => new SavegameEntry(file.FullName)).FirstOrDefault()
            : null;
}
