// Stand-in for the game's blueprint library and its HUD: the library folder of the game's data read
// into folders and entries, the library window with its folder navigators, the edit dialog, the
// toolbar whose blueprint category holds the shortcut folders, and the blueprint history that pastes
// and copies blueprints through the clipboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Blueprint.Exporter;
using Game.Core.Blueprint.Importer;
using Game.HUD;
using Game.Orchestration;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Core.Blueprints
{
    public interface IBlueprintLibraryEntry : IComparable<IBlueprintLibraryEntry>
    {
        string Title { get; }
        string Filename { get; }
        string SourcePath { get; }
    }

    /// <summary>Folders sort before blueprints, each by title.</summary>
    public abstract class BlueprintLibraryEntryBase(string title, string path) : IBlueprintLibraryEntry
    {
        private readonly MultiRegisterEvent _MetadataChanged = new();

        public string Title { get; } = title;
        public string SourcePath { get; } = path;
        public string Filename => Path.GetFileName(SourcePath);
        public MultiRegisterEvent MetadataChanged => _MetadataChanged;

        public int CompareTo(IBlueprintLibraryEntry other) =>
            (this is BlueprintLibraryFolder ? 0 : 1).CompareTo(other is BlueprintLibraryFolder ? 0 : 1) is var kind && kind != 0
                ? kind : string.Compare(Title, other.Title, StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Title;
    }

    public sealed class BlueprintLibraryFolder(string title, string path, IEnumerable<IBlueprintLibraryEntry> children)
        : BlueprintLibraryEntryBase(title, path)
    {
        private readonly List<IBlueprintLibraryEntry> _Children = children.ToList();
        public IReadOnlyList<IBlueprintLibraryEntry> Children => _Children;
        internal List<IBlueprintLibraryEntry> Editable => _Children;
    }

    public sealed class BlueprintLibraryEntry : BlueprintLibraryEntryBase
    {
        private IAnnotatedBlueprint _Blueprint;
        private BlueprintIcon _BlueprintIcon;

        public BlueprintLibraryEntry(string title, string path, IAnnotatedBlueprint blueprint, int version) : base(title, path)
        {
            _Blueprint = blueprint;
            Version = version;
            _BlueprintIcon = blueprint.GetBlueprintIcon();
        }

        public int Version { get; private set; }
        public IAnnotatedBlueprint Blueprint => _Blueprint;

        public BlueprintIcon BlueprintIcon
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _BlueprintIcon;
            set => _BlueprintIcon = value;
        }

        public AnnotatedVersionedBlueprint AnnotatedVersionedBlueprint
        {
            get => new(_Blueprint, Version);
            set
            {
                _Blueprint = value.Blueprint;
                Version = value.Version;
                MetadataChanged.Invoke();
            }
        }
    }
}

namespace Game.Hud.View.Model
{
    public interface IToolbarElement
    {
        bool IsUnlocked { get; }
        bool TryGetParent(out IParentToolbarElement parent);
    }

    public interface IParentToolbarElement : IToolbarElement
    {
        IReadOnlyList<IToolbarElement> GetChildren();
        void AddChild(IToolbarElement child);
    }

    public interface IToolbar { IParentToolbarElement RootElement { get; } }

    public abstract class ToolbarElement(IParentToolbarElement parent) : IParentToolbarElement
    {
        private readonly List<IToolbarElement> _children = new();
        public virtual bool IsUnlocked => true;
        public bool Selected { get; protected set; }
        public bool TryGetParent(out IParentToolbarElement result) => (result = parent) != null;
        public IReadOnlyList<IToolbarElement> GetChildren() => _children;
        public void AddChild(IToolbarElement child) => _children.Add(child);
    }

    public sealed class ToolbarRootElement() : ToolbarElement(null);

    public sealed class BlueprintCategoryToolbarElement(IParentToolbarElement parent) : ToolbarElement(parent)
    {
        public int StructureChanges { get; private set; }
        public void OnChangeStructure() => StructureChanges++;
    }

    /// <summary>A folder on the toolbar: usable once it holds something.</summary>
    public sealed class GroupToolbarElement(IParentToolbarElement parent, BlueprintLibraryFolder folder) : ToolbarElement(parent)
    {
        public BlueprintLibraryFolder Folder { get; } = folder;

        public override bool IsUnlocked
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => GetChildren().Count > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select() => Selected = true;
    }

    public sealed class BlueprintSlotToolbarElement(IParentToolbarElement parent, BlueprintLibraryEntry entry, int index)
        : ToolbarElement(parent)
    {
        public BlueprintLibraryEntry Entry { get; } = entry;
        public int Index { get; } = index;
    }

    public sealed class Toolbar : IToolbar
    {
        public IParentToolbarElement RootElement { get; } = new ToolbarRootElement();
    }

    /// <summary>Fills a toolbar element with a slot per blueprint and a group per folder, folders filled in turn.</summary>
    public sealed class BlueprintsToolbarBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildSlotsForBlueprintEntry(IParentToolbarElement parent, IEnumerable<IBlueprintLibraryEntry> entries,
            bool assignIndices, bool ignoreEmpty)
        {
            var index = 0;
            foreach (var entry in entries)
            {
                if (entry is BlueprintLibraryEntry blueprint)
                    parent.AddChild(new BlueprintSlotToolbarElement(parent, blueprint, assignIndices ? index++ : -1));
                else if (entry is BlueprintLibraryFolder folder && (!ignoreEmpty || folder.Children.Count > 0))
                {
                    var group = new GroupToolbarElement(parent, folder);
                    parent.AddChild(group);
                    BuildSlotsForBlueprintEntry(group, folder.Children, assignIndices, ignoreEmpty);
                }
            }
        }
    }
}

public interface IBlueprintLibrary
{
    BlueprintLibraryFolder RootEntry { get; }
    IReadOnlyList<IBlueprintLibraryEntry> Shortcuts { get; }
    void Refresh();
}

/// <summary>
/// The blueprints in the library folder of the game's data, up to three folders deep, and the saved
/// toolbar shortcuts (toolbar.txt beside the folder: one relative path a line).
/// </summary>
public sealed class BlueprintLibrary(IBlueprintImporter importer) : IBlueprintLibrary, IDisposable
{
    private const int MaxDepth = 3;
    private readonly IBlueprintImporter BlueprintImporter = importer;
    private readonly ILogger Logger = new GameLogger("library");
    private readonly List<IBlueprintLibraryEntry> _Shortcuts = new();

    public BlueprintLibraryFolder RootEntry { get; private set; }
    public IReadOnlyList<IBlueprintLibraryEntry> Shortcuts => _Shortcuts;
    public IBlueprintImporter Importer => BlueprintImporter;
    public static string ToolbarPath => Path.Combine(GameEnvironmentManager.DataPath, "toolbar.txt");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        var path = GameEnvironmentManager.BlueprintLibraryPath;
        Directory.CreateDirectory(path);
        RootEntry = TryScanDirectory(path, 0, out var root) ? root : new BlueprintLibraryFolder("", path, []);
        DeserializeBlueprintToolbarUnsafe();
        var entries = Flatten(RootEntry).ToArray();
        var blueprints = entries.OfType<BlueprintLibraryEntry>().ToArray();
        Logger.Info($"read {blueprints.Length} blueprints in {entries.Length - blueprints.Length} folders: " +
                    string.Join(", ", blueprints.Select(entry => $"{Path.GetRelativePath(path, entry.SourcePath)} " +
                        $"({entry.Blueprint switch {
                            AnnotatedIslandBlueprint island => island.IslandBlueprint.BuildingCount,
                            AnnotatedBuildingBlueprint building => building.BuildingBlueprint.BuildingCount,
                            _ => 0 }} buildings)")));
    }

    private static IEnumerable<IBlueprintLibraryEntry> Flatten(BlueprintLibraryFolder folder) =>
        folder.Children.SelectMany(child => child is BlueprintLibraryFolder sub ? Flatten(sub).Prepend(sub) : [child]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryScanDirectory(string path, int depth, out BlueprintLibraryFolder folder)
    {
        folder = null;
        var children = new List<IBlueprintLibraryEntry>();
        try
        {
            var directory = new DirectoryInfo(path);
            foreach (var file in directory.EnumerateFiles("*.spz2bp"))
            {
                if (BlueprintImporter.TryImport(File.ReadAllText(file.FullName), out var blueprint, out var version, out var error))
                    children.Add(new BlueprintLibraryEntry(Path.GetFileNameWithoutExtension(file.Name), file.FullName, blueprint, version));
                else Logger.Warning($"skipped blueprint {file.Name}: {error?.Message}");
            }
            if (depth < MaxDepth)
                foreach (var sub in directory.EnumerateDirectories())
                    if (!sub.Name.StartsWith('.') && TryScanDirectory(sub.FullName, depth + 1, out var child)) children.Add(child);
        }
        catch (Exception exception)
        {
            if (exception is not (IOException or UnauthorizedAccessException)) throw;
            Logger.Warning($"cannot read {path}: {exception.Message}");
            return false;
        }
        children.Sort();
        folder = new BlueprintLibraryFolder(Path.GetFileName(path), path, children);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryFindEntryByRelativePath(BlueprintLibraryFolder root, string relativePath, out IBlueprintLibraryEntry entry)
    {
        entry = root;
        foreach (var part in relativePath.Split('/', '\\'))
            entry = (entry as BlueprintLibraryFolder)?.Children.FirstOrDefault(child => child.Filename == part);
        return entry != null;
    }

    /// <summary>Restores the toolbar's shortcuts from the saved list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DeserializeBlueprintToolbarUnsafe()
    {
        _Shortcuts.Clear();
        if (!File.Exists(ToolbarPath)) return;
        foreach (var line in File.ReadAllLines(ToolbarPath).Select(line => line.Trim()).Where(line => line.Length > 0))
            if (TryFindEntryByRelativePath(RootEntry, line, out var entry)) _Shortcuts.Add(entry);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySaveEntry(IAnnotatedBlueprint blueprint, string name, BlueprintLibraryFolder folder)
    {
        var target = folder ?? RootEntry;
        var path = Path.Combine(target.SourcePath, name + ".spz2bp");
        File.WriteAllText(path, new BlueprintExporter().Export(blueprint));
        target.Editable.Add(new BlueprintLibraryEntry(name, path, blueprint, 5));
        target.Editable.Sort();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryMoveEntry(IBlueprintLibraryEntry entry, BlueprintLibraryFolder target)
    {
        if (entry is not BlueprintLibraryEntry blueprint || target == null) return false;
        var path = Path.Combine(target.SourcePath, blueprint.Filename);
        File.Move(blueprint.SourcePath, path);
        RemoveFrom(RootEntry, entry);
        target.Editable.Add(new BlueprintLibraryEntry(blueprint.Title, path, blueprint.Blueprint, blueprint.Version));
        target.Editable.Sort();
        return true;
    }

    internal static bool RemoveFrom(BlueprintLibraryFolder folder, IBlueprintLibraryEntry entry) =>
        folder.Editable.Remove(entry) || folder.Children.OfType<BlueprintLibraryFolder>().Any(child => RemoveFrom(child, entry));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose() => _Shortcuts.Clear();
}

public interface IUISoundPlayer { void PlayError(); }

public sealed class UISoundPlayer : IUISoundPlayer
{
    public int Errors { get; private set; }
    public void PlayError() => Errors++;
}

/// <summary>One column of the library window: the folder it shows.</summary>
public sealed class HUDBlueprintLibraryFolderNavigator
{
    public BlueprintLibraryFolder Folder
    {
        get;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            field = value;
            Entries = value?.Children.Select(child => new HUDBlueprintLibraryNavEntry(child)).ToArray() ?? [];
            foreach (var entry in Entries) entry.RebuildView();
        }
    }

    public HUDBlueprintLibraryNavEntry[] Entries { get; private set; } = [];
}

/// <summary>A row in a navigator: a blueprint with its icon, or a folder, drawn empty when it holds nothing.</summary>
public sealed class HUDBlueprintLibraryNavEntry(IBlueprintLibraryEntry entry)
{
    private static readonly Sprite SpriteFolder = new(), SpriteEmptyFolder = new();
    private readonly IBlueprintLibraryEntry _Entry = entry;
    private readonly Image UIFolderIcon = new();
    private readonly Sprite UISpriteFolder = SpriteFolder;

    public BlueprintIcon? BlueprintIcon { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildView()
    {
        if (_Entry is BlueprintLibraryFolder folder)
            UIFolderIcon.sprite = folder.Children.Count > 0 ? UISpriteFolder : SpriteEmptyFolder;
        else if (_Entry is BlueprintLibraryEntry blueprint)
            BlueprintIcon = blueprint.BlueprintIcon;
    }
}

/// <summary>The library window: opened, rendered folder by folder, and the blueprint a click selects.</summary>
public sealed class HUDBlueprintLibrary : HUDPart
{
    private IBlueprintLibrary BlueprintLibrary;
    private IBlueprintStarter BlueprintStarter;
    private readonly HUDBlueprintLibraryFolderNavigator[] UIFolderNavigators = [new(), new(), new(), new()];
    private readonly IUISoundPlayer UISoundPlayer = new UISoundPlayer();

    public bool Visible { get; private set; }

    protected override void OnSetup()
    {
        BlueprintLibrary = Session.Library;
        BlueprintStarter = Session.Starter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Run() => BlueprintLibrary.Refresh();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Show()
    {
        Visible = true;
        Rerender();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Hide() => Visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Rerender()
    {
        if (Visible) UIFolderNavigators[0].Folder = BlueprintLibrary.RootEntry;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SelectBlueprint(BlueprintLibraryEntry entry) => BlueprintStarter.StartBlueprintPlacement(entry.Blueprint);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RequestDelete(IBlueprintLibraryEntry entry)
    {
        if (entry is BlueprintLibraryFolder folder) Directory.Delete(folder.SourcePath, true);
        else File.Delete(entry.SourcePath);
        global::BlueprintLibrary.RemoveFrom(BlueprintLibrary.RootEntry, entry);
        Rerender();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RequestEdit(IBlueprintLibraryEntry entry)
    {
        if (entry is BlueprintLibraryEntry blueprint) BlueprintStarter.StartBlueprintPlacement(blueprint.Blueprint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBlueprintAddToLibraryRequest(IAnnotatedBlueprint blueprint)
    {
        Visible = true;
        ((global::BlueprintLibrary)BlueprintLibrary).TrySaveEntry(blueprint, "New blueprint", BlueprintLibrary.RootEntry);
        Rerender();
    }
}

/// <summary>The dialog that edits an entry: its folder choice lists every folder of the library.</summary>
public sealed class HUDEditBlueprintLibraryEntryDialog(IBlueprintLibrary library)
{
    private readonly IBlueprintLibrary BlueprintLibrary = library;
    public List<BlueprintLibraryFolder> Folders { get; } = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFolderDropdown()
    {
        Folders.Clear();
        void Add(BlueprintLibraryFolder folder)
        {
            Folders.Add(folder);
            foreach (var child in folder.Children.OfType<BlueprintLibraryFolder>()) Add(child);
        }
        Add(BlueprintLibrary.RootEntry);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleSaveAs(IAnnotatedBlueprint blueprint, string name, BlueprintLibraryFolder folder) =>
        ((global::BlueprintLibrary)BlueprintLibrary).TrySaveEntry(blueprint, name, folder);
}

/// <summary>The toolbar: its blueprint category holds a group per shortcut folder.</summary>
public sealed class HUDToolbarView : HUDPart
{
    private readonly IToolbar Toolbar = new Toolbar();
    private readonly BlueprintsToolbarBuilder Builder = new();

    public override void Run()
    {
        var category = new BlueprintCategoryToolbarElement(Toolbar.RootElement);
        Toolbar.RootElement.AddChild(category);
        foreach (var folder in Session.Library.Shortcuts.OfType<BlueprintLibraryFolder>())
        {
            var group = new GroupToolbarElement(category, folder);
            category.AddChild(group);
            Builder.BuildSlotsForBlueprintEntry(group, folder.Children, true, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Select(IToolbarElement element)
    {
        if (element is GroupToolbarElement group && group.IsUnlocked) group.Select();
    }
}

namespace Game.HUD.BlueprintPlacement
{
    /// <summary>Pastes a blueprint text into placement, and copies the selected blueprint to the clipboard.</summary>
    public sealed class HUDBlueprintHistory : HUDPart
    {
        private IBlueprintImporter BlueprintImporter;
        private IInteractionMode InteractionMode;
        private IBlueprintStarter BlueprintStarter;
        private IBlueprintExporter BlueprintExporter;
        private EntityPlacementRunner PlacementRunner;
        private readonly ILogger Logger = new GameLogger("history");

        protected override void OnSetup()
        {
            BlueprintImporter = Session.Importer;
            InteractionMode = Player.InteractionMode;
            BlueprintStarter = Session.Starter;
            BlueprintExporter = new BlueprintExporter();
            PlacementRunner = Session.Interaction.Runner;
            PlacementRunner.PlacementChanged += OnPlacementChange;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleBlueprintPaste(string text)
        {
            if (!InteractionMode.AllowBlueprints(Player)) return;
            if (!BlueprintImporter.TryImport(text, out var blueprint, out _, out var exception))
            {
                Logger.Warning("cannot paste blueprint: " + exception?.Message);
                return;
            }
            BlueprintStarter.StartBlueprintPlacement(blueprint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlacementChange()
        {
            var blueprint = PlacementRunner.CurrentBlueprintOrDefault();
            if (blueprint == null) return;
            GUIUtility.systemCopyBuffer = BlueprintExporter.Export(blueprint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDispose()
        {
            if (PlacementRunner != null) PlacementRunner.PlacementChanged -= OnPlacementChange;
        }
    }
}
