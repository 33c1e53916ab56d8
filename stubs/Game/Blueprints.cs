// Stand-in for the game's blueprints: platform and building blueprints with their metadata, and the
// import pipeline (disassemble, deserialize, migrate, sanitize, write) and exporter for the .spz2bp
// text whose form stubs/README.md describes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Game.Core.Blueprint
{
    public class BlueprintException(string message, Exception inner = null) : Exception(message, inner);

    public sealed class UnexpectedBlueprintException(Exception inner)
        : BlueprintException("unexpected blueprint error: " + inner.Message, inner);

    public readonly record struct BlueprintIcon(string Name)
    {
        public static readonly BlueprintIcon DefaultBuildingBlueprintIcon = new("building");
        public static readonly BlueprintIcon DefaultIslandBlueprintIcon = new("platform");
    }

    public interface IBlueprintMetadata { CustomDataContainer CustomData { get; } }

    public class BlueprintMetadata : IBlueprintMetadata
    {
        public CustomDataContainer CustomData { get; } = new();
    }

    public sealed class EmptyBlueprintMetadata : BlueprintMetadata
    {
        public static readonly EmptyBlueprintMetadata Instance = new();
    }

    public interface IBlueprint : IEquatable<IBlueprint>;

    public interface IAnnotatedBlueprint
    {
        IBlueprint Blueprint { get; }
        IBlueprintMetadata BlueprintMetadata { get; }
    }

    public static class AnnotatedBlueprintExtensions
    {
        public static BlueprintIcon GetBlueprintIcon(this IAnnotatedBlueprint blueprint) =>
            blueprint.BlueprintMetadata.CustomData.TryGet<BlueprintIcon>(out var icon) ? icon
            : blueprint is AnnotatedIslandBlueprint ? BlueprintIcon.DefaultIslandBlueprintIcon
            : BlueprintIcon.DefaultBuildingBlueprintIcon;
    }

    public sealed class BuildingBlueprint : IBlueprint
    {
        public BuildingBlueprint(IEnumerable<Entry> entries) => Entries = entries.ToArray();

        public Entry[] Entries { get; }
        public int BuildingCount => Entries.Length;
        public bool Equals(IBlueprint other) => ReferenceEquals(this, other);

        public sealed class Entry(IBuildingDefinition definition, TileVector tile, GridRotation rotation, object configuration)
        {
            public readonly IBuildingDefinition Definition = definition;
            public readonly TileVector Tile_L = tile;
            public readonly GridRotation Rotation = rotation;
            public readonly object AdditionalConfigData = configuration;
        }
    }

    public sealed class IslandBlueprint : IBlueprint
    {
        public IslandBlueprint(IEnumerable<Entry> entries)
        {
            Entries = entries.ToArray();
            BuildingCount = Entries.Sum(entry => entry.BuildingBlueprint?.BuildingCount ?? 0);
            var chunks = Entries.SelectMany(entry =>
            {
                var transform = new GlobalChunkTransform(GlobalChunkCoordinate.Origin + entry.Chunk_L, entry.Rotation);
                return entry.Definition.Layout.GetChunkPositions().Select(chunk => chunk.ToGlobal(ref transform));
            }).ToArray();
            Dimensions = chunks.Length == 0 ? new(1, 1, 1) : new(
                chunks.Max(c => c.x) - chunks.Min(c => c.x) + 1,
                chunks.Max(c => c.y) - chunks.Min(c => c.y) + 1,
                chunks.Max(c => c.z) - chunks.Min(c => c.z) + 1);
        }

        public Entry[] Entries { get; }
        public int BuildingCount { get; }
        /// <summary>The chunks the blueprint spans on each axis.</summary>
        public ChunkDimensions Dimensions { get; }
        public bool Equals(IBlueprint other) => ReferenceEquals(this, other);

        public sealed class Entry(IIslandDefinition definition, ChunkVector chunk, GridRotation rotation,
            object configuration, BuildingBlueprint buildings)
        {
            public readonly IIslandDefinition Definition = definition;
            public readonly ChunkVector Chunk_L = chunk;
            public readonly GridRotation Rotation = rotation;
            public readonly object Configuration = configuration;
            public readonly BuildingBlueprint BuildingBlueprint = buildings;
        }
    }

    public sealed class AnnotatedIslandBlueprint(IslandBlueprint blueprint, IBlueprintMetadata metadata) : IAnnotatedBlueprint
    {
        public IslandBlueprint IslandBlueprint { get; } = blueprint;
        public IBlueprint Blueprint => IslandBlueprint;
        public IBlueprintMetadata BlueprintMetadata { get; } = metadata;
    }

    public sealed class AnnotatedBuildingBlueprint(BuildingBlueprint blueprint, IBlueprintMetadata metadata) : IAnnotatedBlueprint
    {
        public BuildingBlueprint BuildingBlueprint { get; } = blueprint;
        public IBlueprint Blueprint => BuildingBlueprint;
        public IBlueprintMetadata BlueprintMetadata { get; } = metadata;
    }

    /// <summary>The text form shared by the deserializer and the exporter.</summary>
    internal static class BlueprintText
    {
        public const string Prefix = "SHAPEZ2-";
        public const int Version = 5;
        public static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
        public static int Parse(string value) => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
}

namespace Game.Core.Blueprint.Importer
{
    public readonly record struct GameVersion(int Value)
    {
        public static readonly GameVersion LATEST = new(1);
    }

    public sealed class IslandCandidateData(IslandDefinitionId definition, LocalChunkTransform transform, object configuration)
    {
        public IslandDefinitionId DefinitionId { get; } = definition;
        public LocalChunkTransform Transform { get; } = transform;
        public object Configuration { get; } = configuration;
    }

    public sealed class BuildingCandidateData(int? island, BuildingDefinitionId definition, LocalTileTransform transform,
        object configuration)
    {
        public int? ParentIslandIndex { get; } = island;
        public BuildingDefinitionId DefinitionId { get; } = definition;
        public LocalTileTransform Transform { get; } = transform;
        public object Configuration { get; } = configuration;
    }

    /// <summary>A blueprint read from text, before its definitions are resolved.</summary>
    public sealed class BlueprintCandidate(List<IslandCandidateData> islands, List<BuildingCandidateData> buildings, GameVersion version)
    {
        public List<IslandCandidateData> Islands { get; } = islands;
        public List<BuildingCandidateData> Buildings { get; } = buildings;
        public IReadOnlyList<IslandCandidateData> CandidateIslands => Islands;
        public IReadOnlyList<BuildingCandidateData> CandidateBuildings => Buildings;
        public GameVersion Version { get; private set; } = version;
        public void UpgradeVersion(GameVersion version) { if (version.Value > Version.Value) Version = version; }
    }

    public interface IBlueprintDisassembler
    {
        bool TryDisassembleBlueprint(string text, out string content, out string metadata, out int version,
            out BlueprintException exception);
    }

    public interface IBlueprintMigrator { bool TryMigrate(BlueprintCandidate candidate, out BlueprintException exception); }

    public interface IBlueprintSanitizer { bool TrySanitize(BlueprintCandidate candidate, ref BlueprintException exception); }

    /// <summary>Splits SHAPEZ2-&lt;version&gt;-&lt;content&gt;&lt;metadata&gt;_&lt;metadata length&gt;$ into its parts.</summary>
    public sealed class BlueprintDisassembler : IBlueprintDisassembler
    {
        public bool TryDisassembleBlueprint(string text, out string content, out string metadata, out int version,
            out BlueprintException exception)
        {
            content = metadata = null;
            version = 0;
            exception = null;
            text = text?.Trim() ?? "";
            int dash = text.StartsWith(BlueprintText.Prefix, StringComparison.Ordinal)
                ? text.IndexOf('-', BlueprintText.Prefix.Length) : -1;
            int separator = text.LastIndexOf('_');
            if (dash < 0 || !text.EndsWith('$') || separator < dash ||
                !int.TryParse(text.AsSpan(BlueprintText.Prefix.Length, dash - BlueprintText.Prefix.Length),
                    NumberStyles.None, CultureInfo.InvariantCulture, out version) ||
                !int.TryParse(text.AsSpan(separator + 1, text.Length - separator - 2), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var length) || separator - length <= dash)
            {
                exception = new BlueprintException("not a blueprint text");
                return false;
            }
            content = text.Substring(dash + 1, separator - length - dash - 1);
            metadata = text.Substring(separator - length, length);
            return true;
        }
    }

    public sealed class BlueprintMigrator : IBlueprintMigrator
    {
        /// <summary>Older candidates need no change in this stand-in; they are marked current.</summary>
        public bool TryMigrate(BlueprintCandidate candidate, out BlueprintException exception)
        {
            exception = null;
            candidate.UpgradeVersion(GameVersion.LATEST);
            return true;
        }
    }

    public sealed class BlueprintSanitizer : IBlueprintSanitizer
    {
        public bool TrySanitize(BlueprintCandidate candidate, ref BlueprintException exception)
        {
            if (candidate.Islands.Count == 0 && candidate.Buildings.Count == 0)
            {
                exception = new BlueprintException("the blueprint is empty");
                return false;
            }
            if (candidate.Buildings.Any(building => building.ParentIslandIndex is { } index &&
                    (index < 0 || index >= candidate.Islands.Count)))
            {
                exception = new BlueprintException("a building names a platform that the blueprint lacks");
                return false;
            }
            return true;
        }
    }

    public interface IBlueprintImporter
    {
        IBlueprintDisassembler Disassembler { get; }
        Game.Core.Blueprint.Importer.Deserialization.IBlueprintDeserializer Deserializer { get; }
        IBlueprintMigrator Migrator { get; }
        IBlueprintSanitizer Sanitizer { get; }
        Game.Core.Blueprint.Importer.Writing.IBlueprintWriter Writer { get; }
        bool TryImport(string text, out IAnnotatedBlueprint blueprint, out int version, out BlueprintException exception);
    }

    public sealed class BlueprintImporter(IEntityResolver resolver) : IBlueprintImporter
    {
        public IBlueprintDisassembler Disassembler { get; } = new BlueprintDisassembler();
        public Game.Core.Blueprint.Importer.Deserialization.IBlueprintDeserializer Deserializer { get; } =
            new Game.Core.Blueprint.Importer.Deserialization.BlueprintDeserializer();
        public IBlueprintMigrator Migrator { get; } = new BlueprintMigrator();
        public IBlueprintSanitizer Sanitizer { get; } = new BlueprintSanitizer();
        public Game.Core.Blueprint.Importer.Writing.IBlueprintWriter Writer { get; } =
            new Game.Core.Blueprint.Importer.Writing.BlueprintWriter(resolver);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryImport(string text, out IAnnotatedBlueprint blueprint, out int version, out BlueprintException exception)
        {
            blueprint = null;
            if (!Disassembler.TryDisassembleBlueprint(text, out var content, out var metadataText, out version, out exception))
                return false;
            var candidate = new BlueprintCandidate(new(), new(), default);
            if (!Deserializer.TryDeserialize(content, candidate, out exception) ||
                !Migrator.TryMigrate(candidate, out exception) || !Sanitizer.TrySanitize(candidate, ref exception))
                return false;
            if (!Deserializer.TryDeserializeMetadata(metadataText, out var metadata, out _))
                metadata = EmptyBlueprintMetadata.Instance;
            try
            {
                blueprint = Writer.Write(candidate, metadata);
                return true;
            }
            catch (BlueprintException error)
            {
                exception = error;
                return false;
            }
        }
    }
}

namespace Game.Core.Blueprint.Importer.Deserialization
{
    public interface IBlueprintDeserializer
    {
        bool TryDeserialize(string content, BlueprintCandidate candidate, out BlueprintException exception);
        bool TryDeserializeMetadata(string metadata, out IBlueprintMetadata result, out BlueprintException exception);
    }

    /// <summary>
    /// Reads the content: lines "game-version N", "island DEFINITION X Y Z ROTATION" and
    /// "building ISLAND DEFINITION X Y Z ROTATION" (ISLAND is the island line's index, or - for none).
    /// Metadata is "key=value" pairs separated by ';', the icon under "icon".
    /// </summary>
    public class BlueprintDeserializer : IBlueprintDeserializer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDeserialize(string content, BlueprintCandidate candidate, out BlueprintException exception)
        {
            exception = null;
            var line = 0;
            try
            {
                foreach (var raw in content.Split('\n'))
                {
                    line++;
                    var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parts.Length == 0) continue;
                    switch (parts[0])
                    {
                        case "game-version" when parts.Length == 2:
                            candidate.UpgradeVersion(new GameVersion(BlueprintText.Parse(parts[1])));
                            break;
                        case "island" when parts.Length == 6:
                            candidate.Islands.Add(new IslandCandidateData(new IslandDefinitionId(parts[1]),
                                new LocalChunkTransform(new ChunkVector(BlueprintText.Parse(parts[2]),
                                    BlueprintText.Parse(parts[3]), BlueprintText.Parse(parts[4])),
                                    Enum.Parse<GridRotation>(parts[5])), null));
                            break;
                        case "building" when parts.Length == 7:
                            candidate.Buildings.Add(new BuildingCandidateData(
                                parts[1] == "-" ? null : BlueprintText.Parse(parts[1]),
                                new BuildingDefinitionId(parts[2]),
                                new LocalTileTransform(new TileVector(BlueprintText.Parse(parts[3]),
                                    BlueprintText.Parse(parts[4]), BlueprintText.Parse(parts[5])),
                                    Enum.Parse<GridRotation>(parts[6])), null));
                            break;
                        default:
                            throw new FormatException("unknown record");
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                // Filters are left out: Harmony cannot patch a method that has one.
                if (error is not (FormatException or ArgumentException or OverflowException)) throw;
                exception = new BlueprintException($"blueprint content, line {line}: {error.Message}", error);
                return false;
            }
        }

        public bool TryDeserializeMetadata(string metadata, out IBlueprintMetadata result, out BlueprintException exception)
        {
            var value = new BlueprintMetadata();
            result = value;
            exception = null;
            foreach (var pair in (metadata ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    exception = new BlueprintException("blueprint metadata is not key=value pairs");
                    return false;
                }
                if (pair[..equals] == "icon") value.CustomData.Attach(new BlueprintIcon(pair[(equals + 1)..]));
            }
            return true;
        }
    }
}

namespace Game.Core.Blueprint.Importer.Writing
{
    public interface IBlueprintWriter
    {
        IAnnotatedBlueprint Write(BlueprintCandidate candidate, IBlueprintMetadata metadata);
    }

    /// <summary>Resolves the candidate's definitions into a platform or a building blueprint.</summary>
    public class BlueprintWriter(IEntityResolver resolver) : IBlueprintWriter
    {
        private readonly IEntityResolver EntityResolver = resolver;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IAnnotatedBlueprint Write(BlueprintCandidate candidate, IBlueprintMetadata metadata)
        {
            BuildingBlueprint.Entry Building(BuildingCandidateData data) =>
                new(EntityResolver.TryGetDefinition(data.DefinitionId, out var definition) ? definition
                        : throw new BlueprintException("unknown building " + data.DefinitionId.Name),
                    data.Transform.Position, data.Transform.Rotation, data.Configuration);

            if (candidate.CandidateIslands.Count == 0)
                return new AnnotatedBuildingBlueprint(new BuildingBlueprint(candidate.CandidateBuildings.Select(Building)), metadata);
            var islands = candidate.CandidateIslands.Select((island, index) =>
            {
                var buildings = candidate.CandidateBuildings.Where(building => building.ParentIslandIndex == index)
                    .Select(Building).ToList();
                return new IslandBlueprint.Entry(
                    EntityResolver.TryGetDefinition(island.DefinitionId, out var definition) ? definition
                        : throw new BlueprintException("unknown platform " + island.DefinitionId.Name),
                    island.Transform.Position, island.Transform.Rotation, island.Configuration,
                    buildings.Count == 0 ? null : new BuildingBlueprint(buildings));
            });
            return new AnnotatedIslandBlueprint(new IslandBlueprint(islands), metadata);
        }
    }
}

namespace Game.Core.Blueprint.Exporter
{
    public interface IBlueprintExporter { string Export(IAnnotatedBlueprint blueprint); }

    /// <summary>Writes the text that the importer reads.</summary>
    public sealed class BlueprintExporter : IBlueprintExporter
    {
        public string Export(IAnnotatedBlueprint blueprint)
        {
            var content = new StringBuilder().Append("game-version ")
                .Append(BlueprintText.Number(Game.Core.Blueprint.Importer.GameVersion.LATEST.Value)).Append('\n');
            void Building(string island, BuildingBlueprint.Entry entry) => content.Append("building ").Append(island)
                .Append(' ').Append(entry.Definition.Id.Name).Append(' ').Append(BlueprintText.Number(entry.Tile_L.x))
                .Append(' ').Append(BlueprintText.Number(entry.Tile_L.y)).Append(' ')
                .Append(BlueprintText.Number(entry.Tile_L.z)).Append(' ').Append(entry.Rotation).Append('\n');
            switch (blueprint.Blueprint)
            {
                case IslandBlueprint islands:
                    foreach (var island in islands.Entries)
                        content.Append("island ").Append(island.Definition.Id.Name).Append(' ')
                            .Append(BlueprintText.Number(island.Chunk_L.x)).Append(' ')
                            .Append(BlueprintText.Number(island.Chunk_L.y)).Append(' ')
                            .Append(BlueprintText.Number(island.Chunk_L.z)).Append(' ').Append(island.Rotation).Append('\n');
                    for (var index = 0; index < islands.Entries.Length; index++)
                        foreach (var entry in islands.Entries[index].BuildingBlueprint?.Entries ?? [])
                            Building(BlueprintText.Number(index), entry);
                    break;
                case BuildingBlueprint buildings:
                    foreach (var entry in buildings.Entries) Building("-", entry);
                    break;
            }
            var metadata = blueprint.BlueprintMetadata.CustomData.TryGet<BlueprintIcon>(out var icon) ? "icon=" + icon.Name : "";
            return $"{BlueprintText.Prefix}{BlueprintText.Version}-{content}{metadata}_{metadata.Length}$";
        }
    }
}

namespace Game.Core.Blueprints
{
    public interface ICachedBlueprintData;

    public interface ICachedBuildingBlueprintData<T> : ICachedBlueprintData { T[] Data { get; } }

    public sealed class CachedBuildingBlueprintData<T>(T[] data) : ICachedBuildingBlueprintData<T>
    {
        public T[] Data { get; } = data;
    }

    public readonly record struct AnnotatedVersionedBlueprint(IAnnotatedBlueprint Blueprint, int Version);
}
