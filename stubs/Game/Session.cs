// Stand-in for the game's flow: the main menu, a game session with its map, simulation, player actions,
// predictions, HUD and drawing, the navigator that switches between them, and the input and viewport
// the session reads each tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Model;
using Unity.Mathematics;
using UnityEngine;

namespace Game.Orchestration
{
    /// <summary>Where the game keeps its data; the launcher sets the folder.</summary>
    public static class GameEnvironmentManager
    {
        public static string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "GameData");
        public static string SavegamesPath => Path.Combine(DataPath, "saves");
        public static string BlueprintLibraryPath => Path.Combine(DataPath, "blueprints");
    }
}

namespace Game.Interaction
{
    public readonly record struct KeySet(KeyCode Key);

    public sealed class Keybinding(string id, KeySet keys)
    {
        public string Id { get; } = id;
    }

    /// <summary>The input of one frame: which bindings went down, are held or came up.</summary>
    public sealed class InputDownstreamContext(Dictionary<string, Keybinding> bindings)
    {
        private readonly HashSet<string> _active = new(), _activated = new(), _deactivated = new();

        public float2 CursorPosition { get; private set; }

        public void Update(IReadOnlyCollection<(Keybinding Binding, KeySet Keys)> released,
            IReadOnlyCollection<(Keybinding Binding, KeySet Keys)> held, float2 cursor, float2 scroll, float deltaTime,
            IReadOnlyCollection<string> blocked)
        {
            CursorPosition = cursor;
            _activated.Clear();
            _deactivated.Clear();
            foreach (var (binding, _) in released)
                if (_active.Remove(binding.Id)) _deactivated.Add(binding.Id);
            foreach (var (binding, _) in held)
                if (blocked?.Contains(binding.Id) != true && _active.Add(binding.Id)) _activated.Add(binding.Id);
        }

        public bool IsActivated(string id) => _activated.Contains(id);
        public bool IsActive(string id) => _active.Contains(id);
        public bool IsDeactivated(string id) => _deactivated.Contains(id);
        public bool ConsumeWasDeactivated(string id) => _deactivated.Remove(id);
    }

    public interface IInteractionMode { bool AllowBlueprints(Player player); }

    /// <summary>The map's own mode: blueprints allowed, platform unlocks from research.</summary>
    public sealed class BaseMapInteractionMode(ResearchUnlockProgressManager progress) : IInteractionMode
    {
        private readonly ResearchUnlockProgressManager Progress = progress;
        public bool AllowBlueprints(Player player) => true;
    }

    public sealed class ResearchUnlockProgressManager
    {
        private readonly HashSet<IslandDefinitionId> _locked = new();
        public MultiRegisterEvent OnChanged { get; } = new();
        public bool IsUnlocked(IIslandDefinition definition) => !_locked.Contains(definition.Id);

        public void SetUnlocked(IIslandDefinition definition, bool unlocked)
        {
            if (unlocked ? _locked.Remove(definition.Id) : _locked.Add(definition.Id)) OnChanged.Invoke();
        }
    }
}

namespace Game.Core.Rendering
{
    public sealed class ViewportData
    {
        public float PositionX, PositionY, Zoom;
    }

    public sealed class Viewport
    {
        private ViewportData _data = new() { Zoom = 40 };
        public float2 CursorScreenPosition { get; set; }
        public ViewportData Serialize() => new() { PositionX = _data.PositionX, PositionY = _data.PositionY, Zoom = _data.Zoom };
        public void Deserialize(ViewportData data) => _data = data;
        public float Zoom => _data.Zoom;
        public float2 Center => new(_data.PositionX, _data.PositionY);
    }

    public readonly record struct DrawLOD(int BuildingLOD);

    public sealed class FrameDrawOptions(Viewport viewport)
    {
        public Viewport Viewport { get; } = viewport;
        /// <summary>Buildings draw finer the closer the camera is: LOD 0 up close, up to 5 far away.</summary>
        public DrawLOD LOD => new(Math.Clamp((int)(Viewport.Zoom / 10), 0, 5));
    }

    public interface IViewportLayersController { int MaxBuildingLayer { get; } }

    public sealed class ViewportLayersController(GameMode mode) : IViewportLayersController
    {
        public int MaxBuildingLayer => mode.MaxBuildingLayer;
    }
}

namespace Game.Hud.Cursor
{
    using Game.Core.Rendering;

    public static class ScreenUtils
    {
        /// <summary>The chunk under a screen position: one world unit a pixel, centred on the camera.</summary>
        public static bool TryGetChunkCoordinate(Viewport viewport, ref float2 screen, ref GlobalChunkCoordinate chunk)
        {
            var x = viewport.Center.x + screen.x;
            var y = viewport.Center.y + screen.y;
            chunk = new GlobalChunkCoordinate((int)Math.Floor(x / GlobalChunkCoordinate.Size),
                (int)Math.Floor(y / GlobalChunkCoordinate.Size), 0);
            return true;
        }
    }
}

namespace Game.HUD
{
    /// <summary>A part of the session's HUD. The session creates it, runs it each tick and disposes it.</summary>
    public abstract class HUDPart : MonoBehaviour
    {
        protected Player Player { get; private set; }
        protected GameSessionOrchestrator Session { get; private set; }

        public void Setup(GameSessionOrchestrator session, Player player)
        {
            Session = session;
            Player = player;
            OnSetup();
        }

        protected virtual void OnSetup() { }

        public virtual void Run() { }
        public virtual void OnGameUpdate(Game.Interaction.InputDownstreamContext input, float deltaTime) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnDispose() { }

        public void Dispose()
        {
            OnDispose();
            Destroy(this);
        }
    }
}

/// <summary>The pause menu: its quit button saves nothing and asks the application to quit.</summary>
public sealed class HUDPauseMenu : Game.HUD.HUDPart
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartReturnToDesktop() => Application.Quit();
}

/// <summary>Runs the HUD's parts each tick.</summary>
public sealed class HUD(IReadOnlyList<Game.HUD.HUDPart> parts)
{
    public IReadOnlyList<Game.HUD.HUDPart> Parts { get; } = parts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameUpdate(Game.Interaction.InputDownstreamContext input, float deltaTime)
    {
        foreach (var part in Parts) part.OnGameUpdate(input, deltaTime);
    }

    public void Dispose()
    {
        foreach (var part in Parts) part.Dispose();
    }
}

/// <summary>Draws the frame: the platforms' static buildings, then the placement preview.</summary>
public sealed class DrawManager(GameSessionOrchestrator session)
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawMap() => session.Draw();
}

public interface IGameFlowNavigator
{
    void LoadSession(GameStartOptions options);
    void LoadMainMenu();
}

public abstract class GameStartOptions(string uid)
{
    public string Uid { get; } = uid;
}

public sealed class GameStartOptionsContinueExisting(SavegameReader reader, bool isBackground, string uid, bool readOnly)
    : GameStartOptions(uid)
{
    public SavegameReader Reader { get; } = reader;
}

/// <summary>A new sandbox: Platforms platforms in a row from the origin chunk, each with a belt run.</summary>
public sealed class GameStartOptionsNewGame(string uid, int platforms) : GameStartOptions(uid)
{
    public int Platforms { get; } = platforms;
}

/// <summary>Switches between the menu and a session; a switch takes effect at the start of the next frame.</summary>
public sealed class GameFlowNavigator : IGameFlowNavigator
{
    private GameStartOptions _pendingSession;
    private bool _pendingMenu;

    public GameSessionOrchestrator Session { get; private set; }
    public MainMenuOrchestrator Menu { get; }

    public GameFlowNavigator() => Menu = new MainMenuOrchestrator(this);

    public void LoadSession(GameStartOptions options) => _pendingSession = options;
    public void LoadMainMenu() => _pendingMenu = true;

    /// <summary>Runs a pending switch, then one frame of the menu or the session.</summary>
    public void Frame(float deltaTime)
    {
        if (_pendingMenu || _pendingSession != null)
        {
            Session?.Dispose();
            Session = null;
            _pendingMenu = false;
        }
        if (_pendingSession is { } options)
        {
            _pendingSession = null;
            Session = new GameSessionOrchestrator(this);
            Session.Init(options);
        }
        if (Session != null) Session.Tick(deltaTime);
        else Menu.Tick(deltaTime);
    }
}

public sealed class MainMenuOrchestrator
{
    private readonly bool IsInitialized = true;
    private bool IsDisposed;
    private readonly ILogger Logger = new GameLogger("menu");
    private readonly GameSessionOrchestrator BackgroundGameOrchestrator;
    private readonly IGameFlowNavigator FlowNavigator;

    public MainMenuOrchestrator(IGameFlowNavigator navigator)
    {
        FlowNavigator = navigator;
        BackgroundGameOrchestrator = new GameSessionOrchestrator(navigator);
    }

    public int Frames { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tick(float deltaTime) => Frames++;
}

/// <summary>The player's tools in a session: the placement runner and the blueprint starter.</summary>
public sealed class PlayerInteractionOrchestrator(EntityPlacementRunner runner, BlueprintStarter starter)
{
    private readonly EntityPlacementRunner EntityPlacementRunner = runner;
    private readonly BlueprintStarter _BlueprintStarter = starter;
    public EntityPlacementRunner Runner => EntityPlacementRunner;
    public BlueprintStarter Starter => _BlueprintStarter;
}

public sealed class GameSessionOrchestrator(IGameFlowNavigator navigator)
{
    private bool IsInitialized;
    private bool IsDisposed;
    private readonly IGameFlowNavigator GameFlowNavigator = navigator;
    private readonly ILogger Logger = new GameLogger("session");
    private SavegameOptionsManager SavegameOptionsManager;
    private SavegameManager SavegamesManager;
    private GameMode Mode;
    private MapModel MapModel;
    private Simulator Simulator;
    private GameResourcesMap Resources;
    private Player Player;
    private PlayerActionManager PlayerActions;
    private ShapeRegistry ShapeRegistry;
    private ShapeIdManager ShapeIdManager;
    private ResearchUnlockProgressManager Research;
    private BlueprintLibrary BlueprintLibrary;
    private PlayerInteractionOrchestrator PlayerInteractionOrchestrator;
    private LazyEventMapLayout PredictionLayout;
    private HUD HUD;
    private DrawManager DrawManager;
    private Game.Core.Rendering.Islands.Chunks.StaticMapRenderer StaticRenderer;
    private readonly Game.Interaction.InputDownstreamContext Input = new(new());

    public DataSerializers DataSerializers { get; } = new();
    public Game.Core.Rendering.Viewport Viewport { get; } = new();
    public PlayerInteractionOrchestrator Interaction => PlayerInteractionOrchestrator;
    public string Uid => SavegameOptionsManager?.Uid;
    public long Ticks { get; private set; }
    private bool _checkGraph;

    public void Init(GameStartOptions options)
    {
        Mode = new GameMode();
        Init_3_SavegameAndMode(options, Mode, DataSerializers);
        Init_8_HUD();
        IsInitialized = true;
        Logger.Info($"session {Uid} started: {MapModel.IslandCount} platforms, {MapModel.BuildingCount} buildings");
    }

    /// <summary>Creates the map and its simulation, then fills it from the save or as a new sandbox.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init_3_SavegameAndMode(GameStartOptions options, GameMode mode, DataSerializers serializers)
    {
        SavegameOptionsManager = new SavegameOptionsManager(options.Uid, "sandbox");
        SavegamesManager = new SavegameManager(Game.Orchestration.GameEnvironmentManager.SavegamesPath);
        MapModel = new MapModel();
        Simulator = new Simulator(MapModel.Layout, mode);
        MapModel.Simulator = Simulator;
        StaticRenderer = new Game.Core.Rendering.Islands.Chunks.StaticMapRenderer(MapModel);
        Resources = new GameResourcesMap();
        ShapeRegistry = new ShapeRegistry();
        ShapeIdManager = new ShapeIdManager();
        Research = new ResearchUnlockProgressManager();
        Player = new Player { InteractionMode = new Game.Interaction.BaseMapInteractionMode(Research) };
        PlayerActions = new PlayerActionManager(Player);
        PredictionLayout = new LazyEventMapLayout(MapModel, mode);
        if (options is GameStartOptionsContinueExisting existing)
            Init_3_1_ExistingSavegame(existing.Reader, mode, serializers);
        else if (options is GameStartOptionsNewGame newGame)
            CreateSandbox(newGame.Platforms);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init_3_1_ExistingSavegame(SavegameReader reader, GameMode mode, DataSerializers serializers)
    {
        Resources.Deserialize(reader.Blobs);
        if (!reader.Blobs.TryGetValue("map.txt", out var map)) throw new InvalidDataException("save has no map");
        serializers.Map.Deserialize(new MapRestore(map, MapModel, mode));
        serializers.Simulation.Deserialize(new SimulationRestore(reader.Blobs, Simulator));
    }

    /// <summary>Platforms in a row along x from the origin chunk; platform i holds i + 2 belts in rows of 16.</summary>
    private void CreateSandbox(int platforms)
    {
        for (var i = 0; i < platforms; i++)
        {
            var island = MapModel.CreateIsland(Mode.Islands.Foundation1x1,
                new GlobalChunkTransform(new GlobalChunkCoordinate(i, 0, 0), GridRotation.NoRotate), null);
            using (MapModel.StartBunchEdit())
            {
                for (var belt = 0; belt < Math.Min(i + 2, 16 * 16); belt++)
                    MapModel.CreateBuilding(Mode.Buildings.ForwardBelt, new GlobalTileTransform(
                        island.Position.ToOrigin_G() + new TileVector(2 + belt % 16, 2 + belt / 16), GridRotation.NoRotate), null);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Init_8_HUD()
    {
        var importer = new Game.Core.Blueprint.Importer.BlueprintImporter(Mode);
        BlueprintLibrary = new BlueprintLibrary(importer);
        var runner = new EntityPlacementRunner(MapModel, PlayerActions, Logger);
        var starter = new BlueprintStarter(runner, Player, Mode, Resources, Research);
        PlayerInteractionOrchestrator = new PlayerInteractionOrchestrator(runner, starter);
        DrawManager = new DrawManager(this);
        var host = new GameObject("HUD");
        Game.HUD.HUDPart[] parts =
        [
            host.AddComponent<HUDPauseMenu>(),
            host.AddComponent<HUDBlueprintHistory>(),
            host.AddComponent<HUDBlueprintLibrary>(),
            host.AddComponent<HUDToolbarView>(),
        ];
        foreach (var part in parts) part.Setup(this, Player);
        HUD = new HUD(parts);
        foreach (var part in parts) part.Run();
    }

    internal IBlueprintLibrary Library => BlueprintLibrary;
    internal Game.Core.Blueprint.Importer.IBlueprintImporter Importer => BlueprintLibrary.Importer;
    internal BlueprintStarter Starter => PlayerInteractionOrchestrator.Starter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tick(float deltaTime)
    {
        Ticks++;
        Input.Update([], [], default, default, deltaTime, null);
        Simulator.Update();
        if (_checkGraph)
        {
            _checkGraph = false;
            var problems = Simulator.Graph.Check();
            Logger.Info(problems.Count == 0
                ? $"graph after the edit: {Simulator.Graph.Clusters.Count} clusters, each ordered as a fresh recompute, none empty"
                : "graph after the edit: " + string.Join("; ", problems));
        }
        SetupPredictions(Simulator, PredictionLayout, deltaTime);
        StartPredictionUpdate(PredictionLayout, deltaTime);
        var (executed, islands, buildings) = (PlayerActions.Executed, MapModel.IslandCount, MapModel.BuildingCount);
        Game.Core.Rendering.Islands.Chunks.IslandChunkStaticBuildingsDrawer.ResetCounts();
        FinalizeLogicUpdate();
        if (PlayerActions.Executed != executed)
        {
            _checkGraph = true;
            Logger.Info($"edit: platforms {islands} to {MapModel.IslandCount}, buildings {buildings} to {MapModel.BuildingCount}; " +
                        $"chunk drawers cleared {Game.Core.Rendering.Islands.Chunks.IslandChunkStaticBuildingsDrawer.Clears} times " +
                        $"over {Game.Core.Rendering.Islands.Chunks.IslandChunkStaticBuildingsDrawer.Cleared.Count} drawers");
        }
        PlayerInteractionOrchestrator.Runner.Update(Input, Viewport);
        HUD.OnGameUpdate(Input, deltaTime);
        DrawManager.DrawMap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FinalizeLogicUpdate() => PlayerActions.ExecuteScheduledActions();

    /// <summary>The prediction runs on its own copy of the map, one simulation step ahead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPredictions(Simulator simulator, LazyEventMapLayout predictions, float deltaTime) =>
        predictions.Simulator.SynchronousUpdate(simulator.Graph.SimulationTime + 1, false, Logger);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartPredictionUpdate(LazyEventMapLayout predictions, float deltaTime) => predictions.ExecuteLazily(int.MaxValue);

    internal void Draw()
    {
        StaticRenderer.Draw();
        PlayerInteractionOrchestrator.Runner.Draw(new Game.Core.Rendering.FrameDrawOptions(Viewport));
    }

    public bool TrySaveCurrentAsync() => TrySaveCurrent(true);
    public bool TrySaveCurrentSync() => TrySaveCurrent(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySaveCurrent(bool asynchronous) => TrySaveTo(SavegamesManager.NewPath(Uid), asynchronous);

    /// <summary>Brings the simulation to now, serializes the session and writes it.</summary>
    public bool TrySaveTo(string path, bool asynchronous)
    {
        try
        {
            Simulator.SynchronousUpdate(Simulator.Graph.SimulationTime, true, Logger);
            var blobs = DataSerializers.Savegame.SerializeSavegame(SavegameOptionsManager, MapModel, Simulator, Resources,
                DataSerializers);
            var accessor = new SaveFileAccessor(Logger);
            if (asynchronous) accessor.WriteAsynchronously(path, blobs);
            else accessor.WriteSynchronously(path, blobs);
            return true;
        }
        catch (Exception exception)
        {
            if (exception is not (IOException or UnauthorizedAccessException)) throw;
            Logger.Warning("save failed: " + exception.Message);
            return false;
        }
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        if (IsInitialized)
            Logger.Info($"session {Uid} ended; signal network part searches that began at an empty port: {Simulator.Signals.EmptyPortSearches}");
        HUD?.Dispose();
        BlueprintLibrary?.Dispose();
    }
}
