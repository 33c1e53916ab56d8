/*
 * Replaces the game's eager blueprint-library scan with per-folder directory listing on demand,
 * installed through Harmony patches. Install captures delegates to private game methods and
 * prefixes HUD, library, placement and toolbar methods, so that a folder is read from disk only
 * when it is shown, navigated to, resolved by path, saved or moved into, deleted, or expanded on
 * the toolbar. The lazy state lives in Folder objects attached to the game's
 * BlueprintLibraryFolder entries through weak tables, so any patch can recover it from the entry
 * the game passes in. Blueprint files enter the tree as LibraryBlueprintFile objects whose headers
 * and contents are read only when needed; large ones are handed to BlueprintSelectionLoad for
 * background import. CheckInGame drives the HUD and toolbar in a running game and throws if any
 * stage was read earlier than expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Game.Core.Blueprint;
using Game.Core.Blueprint.Importer;
using Game.Core.Coordinates;
using Game.Interaction;
using Game.Logic;
using Game.Orchestration;
using Game.Hud.View.Model;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Shapez2Performance {
    /// <summary>
    /// Patch methods use Harmony's injected parameter names: __instance is the patched object, __0,
    /// __1 and so on are arguments by position, ___Name is a private field of the instance, and
    /// __result is the return value; a prefix returning false skips the game's method.
    /// </summary>
    internal static class OnDemandBlueprintLibrary {
        /// <summary>
        /// Maps each game folder entry created here back to its lazy Folder; ConditionalWeakTable
        /// matches by reference and does not keep the entry alive.
        /// </summary>
        private static readonly ConditionalWeakTable<BlueprintLibraryFolder, Folder> Folders = new ConditionalWeakTable<BlueprintLibraryFolder, Folder>();
        /// <summary>
        /// Keyed by the identity of a folder's private child list, so DeferToolbarFolder can tell
        /// which Folder a bare enumerable of entries belongs to.
        /// </summary>
        private static readonly ConditionalWeakTable<IEnumerable<IBlueprintLibraryEntry>, Folder> ChildLists = new ConditionalWeakTable<IEnumerable<IBlueprintLibraryEntry>, Folder>();
        /// <summary>
        /// Toolbar groups whose slots have not yet been built; an entry is present from
        /// DeferToolbarFolder until OpenToolbarFolder removes it.
        /// </summary>
        private static readonly ConditionalWeakTable<GroupToolbarElement, ToolbarFolder> ToolbarFolders = new ConditionalWeakTable<GroupToolbarElement, ToolbarFolder>();
        /// <summary>
        /// Direct accessors to private game fields, used to fill child lists in place, raise the
        /// folder's metadata event, reach the library's importer and write an entry's version
        /// behind its read-only property.
        /// </summary>
        private static readonly AccessTools.FieldRef<BlueprintLibraryFolder, List<IBlueprintLibraryEntry>> Children = AccessTools.FieldRefAccess<BlueprintLibraryFolder, List<IBlueprintLibraryEntry>>("_Children");
        private static readonly AccessTools.FieldRef<BlueprintLibraryEntryBase, Core.Events.MultiRegisterEvent> FolderMetadataChanged = AccessTools.FieldRefAccess<BlueprintLibraryEntryBase, Core.Events.MultiRegisterEvent>("_MetadataChanged");
        private static readonly AccessTools.FieldRef<BlueprintLibrary, IBlueprintImporter> Importer = AccessTools.FieldRefAccess<BlueprintLibrary, IBlueprintImporter>("BlueprintImporter");
        private static readonly AccessTools.FieldRef<BlueprintLibraryEntry, int> EntryVersion = AccessTools.FieldRefAccess<BlueprintLibraryEntry, int>("<Version>k__BackingField");
        internal const string DisableArgument = "--jallelio-perf-original-blueprint-library";
        /// <summary>
        /// Root is depth 0, so folders at depth 3 list only their blueprint files and no Folder is
        /// ever created below that depth.
        /// </summary>
        private const int MaxDepth = 3;
        /// <summary>
        /// Delegates to private game methods, bound once in Install; calling them still runs any
        /// Harmony patches on those methods.
        /// </summary>
        private static Action<BlueprintLibrary, BlueprintLibraryFolder> _setRoot;
        private static Action<BlueprintLibrary> _restoreToolbar;
        private static Action<HUDBlueprintLibrary> _rerender;
        private static Action<BlueprintsToolbarBuilder, IParentToolbarElement, IEnumerable<IBlueprintLibraryEntry>, bool, bool> _buildToolbar;
        private static ManualLogSource _log;

        /// <summary>
        /// Arguments of a skipped BuildSlotsForBlueprintEntry call, kept so OpenToolbarFolder can
        /// repeat the build with the same builder and flags.
        /// </summary>
        private sealed class ToolbarFolder {
            internal readonly BlueprintsToolbarBuilder Builder;
            internal readonly Folder Folder;
            internal readonly bool AssignIndices;
            internal readonly bool IgnoreEmpty;
            internal ToolbarFolder(BlueprintsToolbarBuilder builder, Folder folder, bool assignIndices, bool ignoreEmpty) { Builder = builder; Folder = folder; AssignIndices = assignIndices; IgnoreEmpty = ignoreEmpty; }
        }

        /// <summary>
        /// Lazy wrapper around one game folder entry: Entry starts with no children and is filled
        /// by List, or piecemeal by Find before any listing has happened.
        /// </summary>
        private sealed class Folder {
            private readonly int _depth;
            private readonly IBlueprintImporter _importer;
            internal BlueprintLibraryFolder Entry { get; }
            internal bool Listed { get; private set; }
            /// <summary>
            /// Set by MarkRendered for the root only; Open uses it to force one Rerender the first
            /// time the library is shown.
            /// </summary>
            internal bool Rendered { get; set; }
            /// <summary>
            /// Registering in both tables here means every folder created by this class, at any
            /// depth, can be found again from its entry or its child list.
            /// </summary>
            internal Folder(string path, int depth, IBlueprintImporter importer) {
                _depth = depth;
                _importer = importer;
                Entry = new BlueprintLibraryFolder(Path.GetFileName(path), path, Array.Empty<IBlueprintLibraryEntry>());
                Folders.Add(Entry, this);
                ChildLists.Add(Children(Entry), this);
            }

            /// <summary>
            /// Returns true if the folder is now listed; on failure Listed stays false, so the next
            /// call retries.
            /// </summary>
            internal bool List() {
                if (Listed) {
                    return true;
                }
                Stopwatch timer = Stopwatch.StartNew();
                List<IBlueprintLibraryEntry> target = Children(Entry);
                // Entries already present, whether added by Find or by an earlier listing, are
                // reused by file name so that references held elsewhere stay valid; entries no
                // longer found on disk are dropped.
                Dictionary<string, IBlueprintLibraryEntry> retained = target.ToDictionary(entry => entry.Filename, StringComparer.Ordinal);
                try {
                    DirectoryInfo directory = new DirectoryInfo(Entry.SourcePath);
                    List<IBlueprintLibraryEntry> children = new List<IBlueprintLibraryEntry>();
                    // Matching on ".spz2bp" is ordinal, so the extension is case-sensitive; other
                    // files are ignored.
                    foreach (FileInfo file in directory.EnumerateFiles()) {
                        if (file.Name.EndsWith(".spz2bp", StringComparison.Ordinal)) {
                            children.Add(retained.TryGetValue(file.Name, out IBlueprintLibraryEntry old) ? old : new LibraryBlueprintFile(file.FullName, _importer, _log).Entry);
                        }
                    }
                    // Directories whose names start with "." are skipped, the same rule Find
                    // applies to path segments.
                    if (_depth < MaxDepth) {
                        foreach (DirectoryInfo childDirectory in directory.EnumerateDirectories()) {
                            if (!childDirectory.Name.StartsWith(".", StringComparison.Ordinal)) {
                                children.Add(retained.TryGetValue(childDirectory.Name, out IBlueprintLibraryEntry old) ? old : new Folder(childDirectory.FullName, _depth + 1, _importer).Entry);
                            }
                        }
                    }
                    // The list is only replaced after enumeration finishes, so a failure part-way
                    // through leaves the previous children in place.
                    target.Clear();
                    target.AddRange(children);
                    target.Sort();
                    Listed = true;
                    _log.LogInfo($"[blueprint library] 列出 {target.Count} 项，用时 {timer.Elapsed.TotalMilliseconds:F2} 毫秒。{Entry.Title}");
                } catch (Exception error) {
                    _log.LogWarning("[blueprint library] 无法列出目录。" + Entry.Title + "。" + error.GetBaseException().Message);
                    // Returning here also skips the metadata event, so the UI is only told about
                    // successful listings.
                    return false;
                }
                FolderMetadataChanged(Entry).Invoke();
                return true;
            }

            /// <summary>
            /// Lists this folder and then each registered subfolder recursively; recursion ends at
            /// MaxDepth because no deeper Folder exists, and a failed listing still descends into
            /// whatever children were already known.
            /// </summary>
            internal void ListTree() {
                List();
                foreach (IBlueprintLibraryEntry child in Entry.Children) {
                    if (child is BlueprintLibraryFolder folder && Folders.TryGetValue(folder, out Folder nested)) {
                        nested.ListTree();
                    }
                }
            }

            /// <summary>
            /// Resolves parts[index..] below this folder, walking one segment per recursion, and
            /// returns null if any segment is empty, hidden, contains invalid file-name characters
            /// or does not exist.
            /// </summary>
            internal IBlueprintLibraryEntry? Find(string[] parts, int index) {
                string name = parts[index];
                if (string.IsNullOrEmpty(name) || name[0] == '.' || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                    return null;
                }
                // Only the last segment may resolve to a blueprint file; a middle segment is only
                // looked up as a directory.
                bool file = index == parts.Length - 1;
                List<IBlueprintLibraryEntry> children = Children(Entry);
                IBlueprintLibraryEntry? result = children.Find(child => child.Filename.Equals(name, StringComparison.Ordinal));
                // Disk is probed only for folders not yet listed; once listed, the child list is
                // taken as complete and a missing name resolves to null without touching disk.
                if (result == null && !Listed) {
                    string path = Path.Join(Entry.SourcePath, name);
                    if (file && name.EndsWith(".spz2bp", StringComparison.Ordinal) && File.Exists(path)) {
                        result = new LibraryBlueprintFile(path, _importer, _log).Entry;
                    } else if (_depth < MaxDepth && Directory.Exists(path)) {
                        result = new Folder(path, _depth + 1, _importer).Entry;
                    }
                    // The probed entry is added and kept sorted, and a later List reuses it by
                    // name instead of creating a second object.
                    if (result != null) {
                        children.Add(result);
                        children.Sort();
                    }
                }
                // Descending needs the child to be a folder created here; a game-created folder
                // entry or a file in the middle of the path ends the search with null.
                if (!file) {
                    return result is BlueprintLibraryFolder child && Folders.TryGetValue(child, out Folder nested) ? nested.Find(parts, index + 1) : null;
                }
                return result;
            }
        }

        /// <summary>
        /// Binds the private-method delegates, then patches every prefix and finally the
        /// RebuildView postfix; any missing method throws before anything is patched.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log) {
            _log = log;
            Type library = typeof(BlueprintLibrary);
            Type hud = typeof(HUDBlueprintLibrary);
            MethodInfo buildSlots = Method(typeof(BlueprintsToolbarBuilder), "BuildSlotsForBlueprintEntry");
            _setRoot = AccessTools.MethodDelegate<Action<BlueprintLibrary, BlueprintLibraryFolder>>(Method(library, "set_RootEntry"), null, true);
            _restoreToolbar = AccessTools.MethodDelegate<Action<BlueprintLibrary>>(Method(library, "DeserializeBlueprintToolbarUnsafe"), null, true);
            _rerender = AccessTools.MethodDelegate<Action<HUDBlueprintLibrary>>(Method(hud, "Rerender"), null, true);
            _buildToolbar = AccessTools.MethodDelegate<Action<BlueprintsToolbarBuilder, IParentToolbarElement, IEnumerable<IBlueprintLibraryEntry>, bool, bool>>(buildSlots, null, true);
            (MethodInfo Target, string Patch)[] prefixes = [
                (Method(hud, "Run"), nameof(Initialize)),
                (Method(hud, "Show"), nameof(Open)),
                (Method(hud, "Hide"), nameof(CancelPendingPlacement)),
                (Method(library, "Dispose"), nameof(CancelPendingPlacement)),
                (Method(typeof(EntityPlacementRunner), "StopCurrentPlacement"), nameof(CancelPendingPlacement)),
                (AccessTools.DeclaredMethod(typeof(EntityPlacementRunner), "StartPlacement", new[] { typeof(IEntityPlacer), typeof(bool), typeof(GridRotation) }) ?? throw new MissingMethodException("StartPlacement"), nameof(CancelPendingPlacement)),
                (Method(typeof(EntityPlacementRunner), "Update"), nameof(CancelOnEscape)),
                (Method(hud, "Rerender"), nameof(MarkRendered)),
                (Method(hud, "OnBlueprintAddToLibraryRequest"), nameof(Open)),
                (Method(hud, "RequestDelete"), nameof(PrepareDelete)),
                (Method(hud, "RequestEdit"), nameof(PrepareEdit)),
                (Method(library, "TryScanDirectory"), nameof(ScanRoot)),
                (Method(library, "TryFindEntryByRelativePath"), nameof(FindShortcut)),
                (Method(library, "TrySaveEntry"), nameof(PrepareSave)),
                (Method(library, "TryMoveEntry"), nameof(PrepareMove)),
                (Method(typeof(HUDBlueprintLibraryFolderNavigator), "set_Folder"), nameof(OpenFolder)),
                (Method(typeof(HUDEditBlueprintLibraryEntryDialog), "UpdateFolderDropdown"), nameof(IndexForEditDialog)),
                (Method(typeof(HUDEditBlueprintLibraryEntryDialog), "HandleSaveAs"), nameof(IndexForEditDialog)),
                (Method(typeof(BlueprintLibraryEntry), "get_BlueprintIcon"), nameof(ReadIcon)),
                (buildSlots, nameof(DeferToolbarFolder)),
                (Method(typeof(GroupToolbarElement), "get_IsUnlocked"), nameof(AllowToolbarFolderSelection)),
                (Method(typeof(GroupToolbarElement), "Select"), nameof(OpenToolbarFolder)),
                (Method(AccessTools.TypeByName("BlueprintStarter") ?? throw new TypeLoadException("BlueprintStarter"), "StartBlueprintPlacement"), nameof(SelectBlueprint))
            ];
            MethodInfo rebuildView = Method(typeof(HUDBlueprintLibraryNavEntry), "RebuildView");
            MethodInfo showUnlistedFolder = Method(typeof(OnDemandBlueprintLibrary), nameof(ShowUnlistedFolderIcon));
            // Counts prefixes already applied so that, if any patch call throws, exactly those are
            // removed again before the exception propagates.
            int patched = 0;
            try {
                foreach ((MethodInfo target, string patch) in prefixes) {
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(OnDemandBlueprintLibrary), patch));
                    patched++;
                }
                harmony.Patch(rebuildView, postfix: new HarmonyMethod(showUnlistedFolder));
            } catch {
                for (int i = 0; i < patched; i++) {
                    harmony.Unpatch(prefixes[i].Target, Method(typeof(OnDemandBlueprintLibrary), prefixes[i].Patch));
                }
                throw;
            }
            log.LogInfo("[blueprint library] 已启用按需读取。");
        }

        /// <summary>
        /// Looks only at methods declared on the type itself and throws MissingMethodException
        /// instead of returning null.
        /// </summary>
        private static MethodInfo Method(Type type, string name) => AccessTools.DeclaredMethod(type, name) ?? throw new MissingMethodException(type.FullName, name);

        /// <summary>
        /// Runs the full lazy path against the live HUD: root unlisted after load, root listed on
        /// Show, folders listed as navigators move along relativePath, the entry imported only on
        /// selection, and, if the first segment is a toolbar shortcut, slots built only on click.
        /// </summary>
        internal static void CheckInGame(string relativePath) {
            HUDBlueprintLibrary ui = UnityEngine.Object.FindFirstObjectByType<HUDBlueprintLibrary>(FindObjectsInactive.Include);
            IBlueprintLibrary library = Traverse.Create(ui).Field("BlueprintLibrary").GetValue<IBlueprintLibrary>();
            BlueprintLibraryFolder? root = library.RootEntry;
            // The root must be a Folder created by Initialize and still unlisted at this point.
            if (root == null || !Folders.TryGetValue(root, out Folder rootFolder) || rootFolder.Listed) {
                throw new InvalidOperationException("进入世界时蓝图库目录应当尚未读取。");
            }
            Stopwatch timer = Stopwatch.StartNew();
            Method(typeof(HUDBlueprintLibrary), "Show").Invoke(ui, null);
            _log.LogInfo($"[blueprint library] 打开库并生成根目录界面，用时 {timer.Elapsed.TotalMilliseconds:F2} 毫秒。");
            if (!rootFolder.Listed || root.Children.Count == 0) {
                throw new InvalidOperationException("打开蓝图库后应列出根目录中的条目。");
            }
            HUDBlueprintLibraryFolderNavigator[] navs = Traverse.Create(ui).Field("UIFolderNavigators").GetValue<HUDBlueprintLibraryFolderNavigator[]>();
            BlueprintLibraryFolder folder = root;
            // Each segment but the last selects a folder; segment i is shown in navigator i + 1,
            // since navigator 0 shows the root.
            string[] parts = relativePath.Split('/', '\\');
            for (int i = 0; i < parts.Length - 1; i++) {
                folder = folder.Children.OfType<BlueprintLibraryFolder>().First(item => item.Filename == parts[i]);
                navs[i + 1].Folder = folder;
            }
            BlueprintLibraryEntry entry = folder.Children.OfType<BlueprintLibraryEntry>().First(item => item.Filename == parts[parts.Length - 1]);
            if (entry.Blueprint is not LibraryBlueprintFile) {
                throw new InvalidOperationException("打开目录后应当尚未解析蓝图。");
            }
            BlueprintIcon icon = entry.BlueprintIcon;
            // Only for entries whose header reports version 5 or above is the icon read before
            // selection required to equal the icon after import.
            bool staleHeader = entry.Version >= 5;
            // 清单只能打开目录；选择蓝图时才读取这一项。
            AccessTools.DeclaredMethod(typeof(HUDBlueprintLibrary), "SelectBlueprint", new[] { typeof(BlueprintLibraryEntry) }).Invoke(ui, new object[] { entry });
            // After SelectBlueprint the entry must hold an imported blueprint instead of the
            // LibraryBlueprintFile.
            if (entry.Blueprint is LibraryBlueprintFile || (staleHeader && !icon.Equals(entry.BlueprintIcon))) {
                throw new InvalidOperationException("选中蓝图后应导入内容并保留列表图标。");
            }
            _log.LogInfo($"[blueprint library] 游戏内验证通过。进档未扫描，点选后导入一项。文件版本 {entry.Version}。");
            // The toolbar stage runs only when the first segment is a folder among the library's
            // shortcuts.
            if (!library.Shortcuts.OfType<BlueprintLibraryFolder>().Any(item => item.Filename == parts[0])) {
                return;
            }
            Type toolbarView = AccessTools.TypeByName("HUDToolbarView") ?? throw new TypeLoadException("HUDToolbarView");
            UnityEngine.Object view = UnityEngine.Object.FindFirstObjectByType(toolbarView, FindObjectsInactive.Include);
            BlueprintCategoryToolbarElement category = Traverse.Create(view).Field("Toolbar").GetValue<IToolbar>().RootElement.GetChildren()
                .OfType<BlueprintCategoryToolbarElement>().Single();
            GroupToolbarElement group = category.GetChildren().OfType<GroupToolbarElement>()
                .First(item => ToolbarFolders.TryGetValue(item, out ToolbarFolder value) && value.Folder.Entry.Filename == parts[0]);
            // 先选蓝图分类，再点选其中的文件夹。
            Method(toolbarView, "Select").Invoke(view, new object[] { category });
            Method(toolbarView, "Select").Invoke(view, new object[] { group });
            // After selection the group must have slots and must no longer be waiting in
            // ToolbarFolders.
            if (group.GetChildren().Count == 0 || ToolbarFolders.TryGetValue(group, out _)) {
                throw new InvalidOperationException("点选快捷栏文件夹后应当列出其中的蓝图。");
            }
            _log.LogInfo("[blueprint library] 快捷栏按需展开验证通过。");
        }

        /// <summary>
        /// Replaces HUDBlueprintLibrary.Run for the concrete BlueprintLibrary: the root becomes an
        /// unlisted Folder and no directory is scanned; any other library type runs the game's
        /// method.
        /// </summary>
        private static bool Initialize(IBlueprintLibrary ___BlueprintLibrary) {
            if (___BlueprintLibrary is not BlueprintLibrary library) {
                return true;
            }
            // 启动时仍恢复保存的蓝图快捷栏；只延后磁盘目录的读取。
            string root = GameEnvironmentManager.BlueprintLibraryPath;
            // CreateDirectory comes first so later listings of the root have a directory to
            // enumerate even on first launch.
            try {
                Directory.CreateDirectory(root);
                _setRoot(library, new Folder(root, 0, Importer(library)).Entry);
                _restoreToolbar(library);
            } catch (Exception error) {
                _log.LogWarning("[blueprint library] 无法初始化蓝图库或快捷栏。" + error.GetBaseException().Message);
                // If setting the root itself failed, a plain empty folder is set so RootEntry is
                // not left null; a toolbar failure after the root was set keeps the lazy root.
                if (library.RootEntry == null) {
                    _setRoot(library, new BlueprintLibraryFolder("", root, Array.Empty<IBlueprintLibraryEntry>()));
                }
            }
            // The game's Run is skipped whether initialization succeeded or not.
            return false;
        }

        /// <summary>
        /// Runs before Show and before an add-to-library request; until the root has been rendered
        /// once, it calls Rerender, whose MarkRendered prefix lists the root.
        /// </summary>
        private static void Open(HUDBlueprintLibrary __instance, IBlueprintLibrary ___BlueprintLibrary) {
            if (___BlueprintLibrary.RootEntry is BlueprintLibraryFolder root && Folders.TryGetValue(root, out Folder folder) && !folder.Rendered) {
                _rerender(__instance);
            }
        }

        /// <summary>
        /// Prefix on Rerender: every rerender makes sure the root is listed before the game draws
        /// it, then records that it has been rendered.
        /// </summary>
        private static void MarkRendered(IBlueprintLibrary ___BlueprintLibrary) {
            if (___BlueprintLibrary.RootEntry is BlueprintLibraryFolder root && Folders.TryGetValue(root, out Folder folder)) {
                folder.List();
                folder.Rendered = true;
            }
        }

        /// <summary>
        /// Replaces TryScanDirectory: the given path becomes a Folder at the given depth and only
        /// its first level is listed; __result is true even if listing failed.
        /// </summary>
        private static bool ScanRoot(string __0, int __1, BlueprintLibrary __instance, ref BlueprintLibraryFolder? __2, ref bool __result) {
            Folder folder = new Folder(__0, __1, Importer(__instance));
            folder.List();
            __2 = folder.Entry;
            // Reports success so the caller uses the returned folder; deeper folders stay
            // unlisted.
            __result = true;
            return false;
        }

        /// <summary>
        /// Replaces TryFindEntryByRelativePath for folders created here, resolving the path through
        /// Find instead of searching a fully scanned tree; other folders use the game's method.
        /// </summary>
        private static bool FindShortcut(BlueprintLibraryFolder __0, string __1, ref IBlueprintLibraryEntry? __2, ref bool __result) {
            if (!Folders.TryGetValue(__0, out Folder folder)) {
                return true;
            }
            // Both separators are accepted, so "a/b.spz2bp" and "a\b.spz2bp" resolve the same on
            // Windows.
            string[] parts = __1.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            __2 = folder.Find(parts, 0);
            __result = __2 != null;
            return false;
        }

        /// <summary>
        /// Lists a folder when a navigator is pointed at it, before the navigator reads its
        /// children.
        /// </summary>
        private static void OpenFolder(BlueprintLibraryFolder? __0) {
            if (__0 != null && Folders.TryGetValue(__0, out Folder folder)) {
                folder.List();
            }
        }

        /// <summary>
        /// Postfix on RebuildView: an unlisted folder's child list is still empty, so the generic
        /// folder sprite overrides whatever icon RebuildView chose for it.
        /// </summary>
        private static void ShowUnlistedFolderIcon(IBlueprintLibraryEntry ____Entry, Image ___UIFolderIcon, Sprite ___UISpriteFolder) {
            if (____Entry is BlueprintLibraryFolder folder && Folders.TryGetValue(folder, out Folder value) && !value.Listed) {
                ___UIFolderIcon.sprite = ___UISpriteFolder;
            }
        }

        /// <summary>
        /// Lists a folder before the game deletes it so the delete sees its actual contents; if
        /// listing fails, an error sound plays and the delete is skipped.
        /// </summary>
        private static bool PrepareDelete(IBlueprintLibraryEntry __0, IUISoundPlayer ___UISoundPlayer) {
            if (__0 is BlueprintLibraryFolder folder && Folders.TryGetValue(folder, out Folder value) && !value.List()) {
                ___UISoundPlayer.PlayError();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The edit dialog's folder dropdown and save-as need every folder, so the whole tree up to
        /// MaxDepth is listed first.
        /// </summary>
        private static void IndexForEditDialog(IBlueprintLibrary ___BlueprintLibrary) {
            if (Folders.TryGetValue(___BlueprintLibrary.RootEntry, out Folder value)) {
                value.ListTree();
            }
        }

        /// <summary>
        /// An entry still holding a LibraryBlueprintFile is loaded before editing; a failed load
        /// plays an error sound and skips the edit.
        /// </summary>
        private static bool PrepareEdit(IBlueprintLibraryEntry __0, IUISoundPlayer ___UISoundPlayer) {
            if (__0 is BlueprintLibraryEntry entry && entry.Blueprint is LibraryBlueprintFile file && file.Load() == null) {
                ___UISoundPlayer.PlayError();
                return false;
            }
            return true;
        }

        private static void PrepareSave(BlueprintLibraryFolder? __2) => OpenFolder(__2);

        /// <summary>
        /// Lists the destination folder, then loads the entry's blueprint if it is not yet
        /// imported; the move runs only when no load was needed or the load returned a value.
        /// </summary>
        private static bool PrepareMove(IBlueprintLibraryEntry __0, BlueprintLibraryFolder? __1) {
            OpenFolder(__1);
            return __0 is not BlueprintLibraryEntry entry || entry.Blueprint is not LibraryBlueprintFile file || file.Load() != null;
        }

        /// <summary>
        /// Prefix on the BlueprintIcon getter: while the blueprint is still a file placeholder,
        /// ReadHeader writes the icon field and the entry's version through the refs, and the
        /// game's getter then returns that field.
        /// </summary>
        private static void ReadIcon(BlueprintLibraryEntry __instance, IAnnotatedBlueprint ____Blueprint, ref BlueprintIcon ____BlueprintIcon) {
            if (____Blueprint is LibraryBlueprintFile file) {
                file.ReadHeader(ref ____BlueprintIcon, ref EntryVersion(__instance));
            }
        }

        // 放置开始、停止或界面关闭时，取消仍在后台进行的蓝图导入。
        private static void CancelPendingPlacement() => BlueprintSelectionLoad.Cancel();

        /// <summary>
        /// Prefix on the placement runner's Update: a pending background import is cancelled when
        /// either cancel action is active this frame.
        /// </summary>
        private static void CancelOnEscape(InputDownstreamContext __0) {
            if (BlueprintSelectionLoad.IsPending && (__0.IsActivated("global.cancel") || __0.IsActivated("building-placement.cancel-placement"))) {
                BlueprintSelectionLoad.Cancel();
            }
        }

        // 普通蓝图保持原样直接导入；大蓝图交给后台准备，期间主输入循环继续运行。
        private static bool SelectBlueprint(IBlueprintStarter __instance, ref IAnnotatedBlueprint __0, GridRotation? __1) {
            // Any earlier background import is cancelled first, so at most one selection is
            // pending.
            BlueprintSelectionLoad.Cancel();
            if (__0 is not LibraryBlueprintFile file) {
                return true;
            }
            // In the background path the current placement is stopped and the game's start is
            // skipped; BlueprintSelectionLoad continues placement with the starter and rotation
            // passed here.
            if (file.ShouldPrepareInBackground()) {
                __instance.StopBlueprintPlacement();
                BlueprintSelectionLoad.RequestPreview(file, __instance, __1, _log);
                return false;
            }
            IAnnotatedBlueprint? value = file.Load();
            if (value == null) {
                return false;
            }
            // Replacing the argument makes the game's method place the imported blueprint rather
            // than the file placeholder; a null load skips placement.
            __0 = value;
            return true;
        }

        // 目录注册先完成；第一次点选时才创建目录下的槽位视图。
        private static bool DeferToolbarFolder(BlueprintsToolbarBuilder __instance, IParentToolbarElement __0, IEnumerable<IBlueprintLibraryEntry> __1, bool __2, bool __3) {
            // Only builds whose parent is a group and whose entry list is the child list of an
            // unlisted Folder are deferred; all other builds run normally.
            if (__0 is not GroupToolbarElement group || !ChildLists.TryGetValue(__1, out Folder folder) || folder.Listed) {
                return true;
            }
            // Remembers the builder and both flags so the skipped build can be repeated unchanged
            // when the group is first selected.
            ToolbarFolders.Add(group, new ToolbarFolder(__instance, folder, __2, __3));
            return false;
        }

        // 未展开的文件夹仍是可点组。
        private static bool AllowToolbarFolderSelection(GroupToolbarElement __instance, ref bool __result) {
            // Deferred groups have no slots yet, so IsUnlocked is forced to true for them; other
            // groups keep the game's result.
            if (!ToolbarFolders.TryGetValue(__instance, out _)) {
                return true;
            }
            __result = true;
            return false;
        }

        // 点选时再列出同一个目录并生成快捷栏项；清单失败或为空时完全沿用
        // 原版展开流程，保证磁盘或存档出现异常时仍保持可用性。
        private static bool OpenToolbarFolder(GroupToolbarElement __instance) {
            // Removing the group first restores the game's IsUnlocked and lets the build below
            // run; if the folder is still unlisted after a failed List, the build reaches
            // DeferToolbarFolder again and the group is re-deferred for the next click.
            if (!ToolbarFolders.TryGetValue(__instance, out ToolbarFolder value)) {
                return true;
            }
            ToolbarFolders.Remove(__instance);
            value.Folder.List();
            _buildToolbar(value.Builder, __instance, value.Folder.Entry.Children, value.AssignIndices, value.IgnoreEmpty);
            IToolbarElement? current = __instance;
            // Walks up to the nearest blueprint category and calls OnChangeStructure so it picks
            // up the newly built slots.
            while (current?.TryGetParent(out IParentToolbarElement? parent) == true) {
                if (parent is BlueprintCategoryToolbarElement category) {
                    category.OnChangeStructure();
                    break;
                }
                current = parent;
            }
            // The game's Select runs only when the group now has slots; an empty group leaves the
            // selection unchanged.
            return __instance.GetChildren().Count != 0;
        }
    }
}
