/*
 * Stands in for a library blueprint file so that listing it costs only a small header read.
 * ReadHeader takes the version from the leading prefix and, for version 5, an embedded icon from
 * the metadata at the end of the file. Load builds the full content synchronously. Prepare
 * followed by AcceptPrepared does the same work but moves deserialization to the thread pool and
 * finishes migration, writing and publishing on the calling thread. Publish stores the result on
 * Entry and in _loaded, and equality defers to _loaded once it is set.
 */
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Importer;
using Game.Core.Blueprints;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;


namespace Shapez2Performance;

internal sealed class LibraryBlueprintFile : IAnnotatedBlueprint, IBlueprint, IEquatable<IBlueprint>
{
    private const string Prefix = "SHAPEZ2-";
    /// <summary>
    /// Cap on the tail window ReadHeader scans. The window starts at 512 bytes and doubles until it
    /// reaches this cap of 65536 or the file length.
    /// </summary>
    private const int MaxMetadataBytes = 64 * 1024;
    private static readonly BlueprintIcon GenericIcon = BlueprintIcon.DefaultBuildingBlueprintIcon;
    private readonly IBlueprintImporter _importer;
    private readonly ManualLogSource _log;
    private readonly IBlueprintMetadata _metadata;
    private IAnnotatedBlueprint _loaded;
    /// <summary>
    /// This is set before anything is read, so the header is examined at most once per instance,
    /// even when that attempt fails.
    /// </summary>
    private bool _readHeader;
    internal const long BackgroundLoadBytes = 256 * 1024;

    internal BlueprintLibraryEntry Entry { get; }
    IBlueprint IAnnotatedBlueprint.Blueprint => this;
    IBlueprintMetadata IAnnotatedBlueprint.BlueprintMetadata => _metadata;

    internal LibraryBlueprintFile(string path, IBlueprintImporter importer, ManualLogSource log)
    {
        _importer = importer;
        _log = log;
        var metadata = new BlueprintMetadata();
        metadata.CustomData.Attach(GenericIcon);
        _metadata = metadata;
        // The entry starts with this placeholder as its blueprint and version 5.
        Entry = new BlueprintLibraryEntry(Path.GetFileNameWithoutExtension(path), path, this, 5);
    }

    /// <summary>
    /// Before Publish runs, only this same instance compares equal. After it, comparison is
    /// delegated to the loaded blueprint.
    /// </summary>
    bool IEquatable<IBlueprint>.Equals(IBlueprint other) => ReferenceEquals(this, other) ||
                                                            _loaded != null && ((IEquatable<IBlueprint>)_loaded.Blueprint).Equals(other);

    /// <summary>
    /// Every early return leaves the ref arguments untouched, so callers keep their defaults when
    /// the header is missing or malformed.
    /// </summary>
    internal void ReadHeader(ref BlueprintIcon icon, ref int version)
    {
        if (_readHeader) return;
        _readHeader = true;
        try
        {
            using var stream = File.OpenRead(Entry.SourcePath);
            Span<byte> first = stackalloc byte[32];
            // At most 32 bytes are decoded. A leading BOM and whitespace are trimmed so that the
            // prefix check sees the first real character.
            var text = Encoding.UTF8.GetString(first[..stream.Read(first)])
                .TrimStart('\uFEFF', '\r', '\n', ' ', '\t');
            if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;
            int dash = text.IndexOf('-', Prefix.Length);
            // The digits between the prefix and the next dash are the version. NumberStyles.None
            // rejects signs and spaces.
            if (dash < 0 || !int.TryParse(text.AsSpan(Prefix.Length, dash - Prefix.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int blueprintVersion)) return;
            version = blueprintVersion;
            if (version != 5) return;
            var length = (int)Math.Min(512, stream.Length);
            while (length > 0)
            {
                stream.Seek(-length, SeekOrigin.End);
                // leaveOpen is true so the stream outlives this reader and can be seeked again for
                // the next, larger window.
                using var tail = new StreamReader(stream, Encoding.UTF8, false, 512, true);
                var footer = tail.ReadToEnd().TrimEnd();
                if (!footer.EndsWith("$", StringComparison.Ordinal)) return;
                int separator = footer.LastIndexOf('_');
                // The footer must end in '$', with a decimal length after the last '_'. The minus
                // two leaves out both the underscore and the '$'.
                if (separator < 0 || !int.TryParse(footer.AsSpan(separator + 1, footer.Length - separator - 2),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int metadataLength) ||
                    metadataLength == 0) return;
                // The metadata is the metadataLength characters just before the underscore. A
                // negative start means the window was too short. For example, with a 2000-byte
                // file and 800 characters of metadata, the 512-byte pass fails and the next pass
                // reads 1024.
                int metadataStart = separator - metadataLength;
                if (metadataStart >= 0)
                {
                    if (_importer.Deserializer.TryDeserializeMetadata(
                        footer.Substring(metadataStart, metadataLength), out var metadata, out _) &&
                        metadata.CustomData.TryGet<BlueprintIcon>(out var embedded)) icon = embedded;
                    // This returns whether or not the block parsed or held an icon, so a bad block
                    // is never retried with a larger window.
                    return;
                }

                // Once the window covers the cap or the whole file, doubling cannot reveal any
                // more, so the search stops.
                if (length == MaxMetadataBytes || length == stream.Length) return;
                length = (int)Math.Min(Math.Min(length * 2, MaxMetadataBytes), stream.Length);
            }
        }
        catch (Exception exception)
        {
            _log.LogDebug($"[blueprint library] 无法读取图标。{Entry.Title}。{exception.Message}");
        }
    }

    internal bool ShouldPrepareInBackground()
    {
        try
        {
            // Background preparation requires that the entry still holds this placeholder, that
            // the importer and deserializer are exactly the stock types, and that the file is at
            // least 262144 bytes. A file access error yields false.
            return Entry.Blueprint is LibraryBlueprintFile &&
                _importer.GetType() == typeof(BlueprintImporter) &&
                _importer.Deserializer.GetType() ==
                    typeof(Game.Core.Blueprint.Importer.Deserialization.BlueprintDeserializer) &&
                new FileInfo(Entry.SourcePath).Length >= BackgroundLoadBytes;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reading and disassembly run on the calling thread and throw the importer's exception on
    /// failure. Only deserialization goes to the thread pool, and the metadata and version are
    /// handed back for AcceptPrepared.
    /// </summary>
    internal Task<BlueprintCandidate> Prepare(out string metadata, out int version)
    {
        var source = File.ReadAllText(Entry.SourcePath);
        if (!_importer.Disassembler.TryDisassembleBlueprint(source, out var content, out metadata, out version,
                out var exception))
            throw exception;
        var deserializer = _importer.Deserializer;
        return Task.Run(() => ReadCandidate(deserializer, content));
    }

    internal static BlueprintCandidate ReadCandidate(
        Game.Core.Blueprint.Importer.Deserialization.IBlueprintDeserializer deserializer, string content)
    {
        var candidate = new BlueprintCandidate(new(), new(), default);
        if (!deserializer.TryDeserialize(content, candidate, out var exception))
            throw exception;
        return candidate;
    }

    internal IAnnotatedBlueprint AcceptPrepared(BlueprintCandidate candidate, string metadata, int version)
    {
        // When the entry no longer holds a LibraryBlueprintFile, that blueprint is returned and
        // the candidate is ignored.
        if (!(Entry.Blueprint is LibraryBlueprintFile)) return Entry.Blueprint;
        var total = Stopwatch.StartNew();
        if (!_importer.Migrator.TryMigrate(candidate, out var exception) ||
            !_importer.Sanitizer.TrySanitize(candidate, ref exception)) throw exception;
        // migrationMs covers only migration and sanitizing. The logged total also includes writing
        // and publishing.
        var migrationMs = total.Elapsed.TotalMilliseconds;
        // Metadata that fails to parse falls back to the empty instance instead of failing the
        // load.
        if (!_importer.Deserializer.TryDeserializeMetadata(metadata, out var importedMetadata, out var metadataException))
            importedMetadata = EmptyBlueprintMetadata.Instance;
        var loaded = PlatformBlueprintWriter.Write(_importer.Writer, candidate, importedMetadata);
        Publish(loaded, version);
        _log.LogInfo($"[blueprint library] 主线程生成蓝图用时 {total.Elapsed.TotalMilliseconds:F2} 毫秒，其中迁移与校验 {migrationMs:F2} 毫秒。{Entry.Title}");
        return loaded;
    }

    internal IAnnotatedBlueprint Load()
    {
        // Same guard as in AcceptPrepared. Unlike that path, a failure here is logged as a warning
        // and yields null instead of throwing.
        if (!(Entry.Blueprint is LibraryBlueprintFile)) return Entry.Blueprint;
        var timer = Stopwatch.StartNew();
        try
        {
            var source = File.ReadAllText(Entry.SourcePath);
            if (!_importer.TryImport(source, out var blueprint, out var version, out var exception))
                throw exception;
            Publish(blueprint, version);
            _log.LogInfo($"[blueprint library] 导入 1 项，用时 {timer.Elapsed.TotalMilliseconds:F2} 毫秒。{Entry.Title}");
            return blueprint;
        }
        catch (Exception exception)
        {
            _log.LogWarning($"[blueprint library] 无法打开蓝图。{Entry.Title}。{exception.GetBaseException().Message}");
            return null;
        }
    }

    private void Publish(IAnnotatedBlueprint blueprint, int version)
    {
        // _loaded is set here, and from then on equality compares against the real blueprint.
        Entry.BlueprintIcon = blueprint.GetBlueprintIcon();
        Entry.AnnotatedVersionedBlueprint = new(blueprint, version);
        _loaded = blueprint;
    }
}
