// Stand-in for the game's blueprint placement: the processors that expand a blueprint into placement
// data and check it, the runner that drives the current placer, the preview drawer, and the starter
// that makes a placer for a blueprint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Model;
using Game.Core.Rendering;

namespace Game.Interaction.EntitiesPlacement.BlueprintPlacement
{
    /// <summary>Checks each building of a blueprint on its own: layer and definition.</summary>
    public sealed class BlueprintBuildingStaticAllowabilityCacheComputer(IViewportLayersController viewportLayers,
        IInteractionMode interactionMode, Player player)
    {
        public sealed class Result(IslandBlueprint blueprint, PlacementAllowability[] data) : ICachedBuildingBlueprintData<PlacementAllowability>
        {
            public IslandBlueprint Blueprint { get; } = blueprint;
            public PlacementAllowability[] Data { get; } = data;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ICachedBlueprintData ComputeData(IBlueprint blueprint)
        {
            if (blueprint is not IslandBlueprint island) return new Result(null, []);
            var results = island.Entries.SelectMany(entry => entry.BuildingBlueprint?.Entries ?? [])
                .Select(CheckBuildingAllowability).ToArray();
            return new Result(island, results);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PlacementAllowability CheckBuildingAllowability(BuildingBlueprint.Entry entry) =>
            entry.Tile_L.z >= 0 && entry.Tile_L.z <= viewportLayers.MaxBuildingLayer && interactionMode.AllowBlueprints(player)
                ? PlacementAllowability.Allowed : PlacementAllowability.Blocked;
    }

    /// <summary>Computes the blueprint's cached data once and attaches it to the placement data on each run.</summary>
    public sealed class BlueprintCachedDataProcessor(IBlueprint blueprint, BlueprintBuildingStaticAllowabilityCacheComputer computer)
        : IPlacementProcessor
    {
        private readonly List<ICachedBlueprintData> CachedData = new();
        private bool Computed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            if (!Computed)
            {
                CachedData.Clear();
                CachedData.Add(computer.ComputeData(blueprint));
                Computed = true;
            }
            foreach (var data in CachedData) placementData.AdditionalData.AttachData(data);
        }
    }

    /// <summary>Expands each copy of the blueprint in the dragged range into platforms and their buildings.</summary>
    public sealed class IslandBlueprintProcessor(IslandBlueprint blueprint) : IPlacementProcessor
    {
        /// <summary>Copies in the dragged range on each axis: whole blueprint lengths, plus one.</summary>
        private static ChunkVector Copies(BlueprintPlacementInput<GlobalChunkCoordinate> input, ChunkDimensions dimensions)
        {
            var span = input.EndPosition - input.StartPosition;
            var rotated = input.Rotation is GridRotation.RotateCW or GridRotation.RotateCCW;
            return new(Math.Abs(span.x) / (rotated ? dimensions.y : dimensions.x) + 1,
                Math.Abs(span.y) / (rotated ? dimensions.x : dimensions.y) + 1, Math.Abs(span.z) / dimensions.z + 1);
        }

        public static int CountCopies(BlueprintPlacementInput<GlobalChunkCoordinate> input, ChunkDimensions dimensions)
        {
            var copies = Copies(input, dimensions);
            return copies.x * copies.y * copies.z;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
            if (!input.StartedPlacement) return;
            var cached = placementData.AdditionalData.TryGetUniqueDataAttached<ICachedBuildingBlueprintData<PlacementAllowability>>(
                MultipleAdditionalDataOutcome.ReturnFirstFound, out var cache) ? cache.Data : null;
            var dimensions = blueprint.Dimensions;
            var span = input.EndPosition - input.StartPosition;
            var rotated = input.Rotation is GridRotation.RotateCW or GridRotation.RotateCCW;
            var step = new ChunkVector(Math.Sign(span.x) * (rotated ? dimensions.y : dimensions.x),
                Math.Sign(span.y) * (rotated ? dimensions.x : dimensions.y), Math.Sign(span.z) * dimensions.z);
            var counts = Copies(input, dimensions);
            var copy = 0;
            for (var z = 0; z < counts.z; z++)
            for (var y = 0; y < counts.y; y++)
            for (var x = 0; x < counts.x; x++, copy++)
            {
                var origin = input.StartPosition + new ChunkVector(x * step.x, y * step.y, z * step.z);
                var offset = 0;
                for (var index = 0; index < blueprint.Entries.Length; index++)
                {
                    var entry = blueprint.Entries[index];
                    AddIslandBlueprintToPlacementData(placementData, entry, origin, input.Rotation,
                        input.MirroredAcrossPrimaryAxis, input.MirroredAcrossSecondaryAxis,
                        copy * blueprint.Entries.Length + index, cached, offset, placementErrors);
                    offset += entry.BuildingBlueprint?.BuildingCount ?? 0;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddIslandBlueprintToPlacementData(IPlacementData placementData, IslandBlueprint.Entry entry,
            GlobalChunkCoordinate origin, GridRotation rotation, bool mirrorPrimary, bool mirrorSecondary, int placementIndex,
            PlacementAllowability[] cached, int buildingOffset, IPlacementErrors errors)
        {
            var flat = (FlatPlacementData)placementData;
            var islandRotation = entry.Rotation.Add(rotation);
            var transform = new GlobalChunkTransform(origin + entry.Chunk_L.Rotate(rotation), islandRotation);
            flat.AddIslandPlacement(new IslandPlacement(new IslandDescriptor(entry.Definition, ref transform, entry.Configuration, null),
                PlacementAllowability.Free, placementIndex));
            if (entry.BuildingBlueprint != null)
            {
                var offset = transform.Position.ToOrigin_G();
                if (islandRotation is GridRotation.RotateCW or GridRotation.Rotate180) offset += new TileVector(19, 0);
                if (islandRotation is GridRotation.RotateCCW or GridRotation.Rotate180) offset += new TileVector(0, 19);
                if (mirrorPrimary) offset += new TileVector(0, 19).Rotate(islandRotation);
                if (mirrorSecondary) offset += new TileVector(19, 0).Rotate(islandRotation);
                var tiles = new GlobalTileTransform(offset, islandRotation);
                var index = buildingOffset;
                foreach (var building in entry.BuildingBlueprint.Entries)
                {
                    var definition = building.Definition;
                    var tile = building.Tile_L;
                    var buildingRotation = building.Rotation;
                    if (mirrorPrimary) BuildingBlueprintProcessor.MirrorBuildingPrimaryAxis(ref definition, ref tile, ref buildingRotation);
                    if (mirrorSecondary) BuildingBlueprintProcessor.MirrorBuildingSecondaryAxis(ref definition, ref tile, ref buildingRotation);
                    var global = new LocalTileTransform(tile, buildingRotation).ToGlobal(ref tiles);
                    flat.AddBuildingPlacement(new BuildingPlacement(definition, global,
                        cached != null && index < cached.Length ? cached[index] : PlacementAllowability.Allowed, placementIndex));
                    index++;
                }
            }
        }
    }
}

namespace Game.Interaction.EntitiesPlacement.PlacerBuilders.Processors
{
    public interface IIslandPlacementRequirement { bool Check(IMapModel map, IslandDescriptor island); }

    public sealed class IslandUnlockedPlacementRequirement(ResearchUnlockProgressManager research) : IIslandPlacementRequirement
    {
        public bool Check(IMapModel map, IslandDescriptor island) => research.IsUnlocked(island.Definition);
    }

    /// <summary>A platform is blocked where a chunk is taken or a requirement fails; so are its buildings.</summary>
    public sealed class GeneralIslandPlacementRulesProcessor(IIslandPlacementRequirement[] requirements) : IPlacementProcessor
    {
        private readonly IIslandPlacementRequirement[] IslandPlacementRequirements = requirements;

        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            var flat = (FlatPlacementData)placementData;
            var taken = new HashSet<GlobalChunkCoordinate>();
            var blocked = new HashSet<int>();
            for (var index = 0; index < flat.Islands.Count; index++)
            {
                var island = flat.Islands[index];
                var chunks = island.Descriptor.Chunks().ToArray();
                var free = chunks.All(chunk => !virtualMap.TryGetIsland(chunk, out _) && !taken.Contains(chunk)) &&
                           IslandPlacementRequirements.All(requirement => requirement.Check(realMap, island.Descriptor));
                taken.UnionWith(chunks);
                if (free) continue;
                blocked.Add(island.PlacementIndex);
                flat.SetIslandPlacement(index, island with { PlacementAllowability = PlacementAllowability.Blocked });
            }
            for (var index = 0; index < flat.Buildings.Count; index++)
                if (blocked.Contains(flat.Buildings[index].PlacementIndex))
                    flat.SetBuildingPlacement(index, flat.Buildings[index] with { PlacementAllowability = PlacementAllowability.Blocked });
        }
    }

    /// <summary>Charges blueprint points for the buildings that will be placed.</summary>
    public sealed class BlueprintCostPlacementProcessor(DifficultyGameParameters difficulty, BlueprintCurrencyManager currency)
        : IPlacementProcessor
    {
        private readonly DifficultyGameParameters GameDifficulty = difficulty;
        private readonly BlueprintCurrencyManager BlueprintCurrencyManager = currency;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            var buildings = ((IFlatPlacementData)placementData).Buildings.Count(building => building.PlacementAllowability.WillBePlaced());
            placementData.CostBlueprintPoints = true;
            placementData.BlueprintCost = buildings.ComputeCost(GameDifficulty);
            placementData.CanAffordBlueprintCost = BlueprintCurrencyManager.BlueprintCurrency >= placementData.BlueprintCost;
        }
    }

    /// <summary>Finds the placed belts that would join a belt already on the map, one worker job for all.</summary>
    public sealed class NeighborPathUpgradeProcessor<TSystem, TPath, TInput, TOutput, TState, TData, TWorker, TContext,
        TList, TSet, TKey, TValue, TResult> : IPlacementProcessor, IPlacementProcessorWorkerGenerator
    {
        private readonly List<BuildingPlacement> _belts = new();
        private readonly IBuildingDefinition _belt;

        public NeighborPathUpgradeProcessor(IBuildingDefinition belt) => _belt = belt;

        public int Upgrades { get; private set; }

        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
        {
            _belts.Clear();
            _belts.AddRange(((IFlatPlacementData)placementData).Buildings.Where(building => building.Definition == _belt));
        }

        public int JobCount(in PlacementContext context, out int expectedJobTimeInMicroseconds)
        {
            expectedJobTimeInMicroseconds = _belts.Count;
            return _belts.Count > 0 ? 1 : 0;
        }

        public void CreateWorkers<TWorkerList>(in PlacementContext context, int workers, TWorkerList outWorkers)
            where TWorkerList : IList<IPlacementProcessingWorker> => outWorkers.Add(new Worker(this, (MapModel)context.RealMap));

        public void Cleanup() => _belts.Clear();

        private sealed class Worker(NeighborPathUpgradeProcessor<TSystem, TPath, TInput, TOutput, TState, TData, TWorker,
            TContext, TList, TSet, TKey, TValue, TResult> owner, MapModel map) : IPlacementProcessingWorker
        {
            public void Execute()
            {
                owner.Upgrades = owner._belts.Count(belt =>
                    map.TryGetBuilding(belt.Transform.Position + new TileVector(1, 0).Rotate(belt.Transform.Rotation), out _) ||
                    map.TryGetBuilding(belt.Transform.Position + new TileVector(-1, 0).Rotate(belt.Transform.Rotation), out _));
            }
        }
    }

    /// <summary>A building placed on a tile that holds one replaces it, unless the tile is off the platforms.</summary>
    public sealed class ReplacementRulesProcessor : IPlacementProcessor, IReplacementRulesProcessor
    {
        public int Replacements { get; private set; }

        public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
            IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors) =>
            Replacements = ((IFlatPlacementData)placementData).Buildings.Count(building =>
                virtualMap.TryGetBuilding(building.Transform.Position, out _));
    }
}

/// <summary>Places the buildings of a building blueprint around the cursor tile.</summary>
public sealed class BuildingBlueprintProcessor(BuildingBlueprint blueprint) : IPlacementProcessor
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Process(IPlacementData placementData, PlacementInputHolder placementInput, IMapModel realMap,
        IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors)
    {
        var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
        var transform = new GlobalTileTransform(input.StartPosition.ToOrigin_G(), input.Rotation);
        foreach (var building in blueprint.Entries)
            ((FlatPlacementData)placementData).AddBuildingPlacement(new BuildingPlacement(building.Definition,
                new LocalTileTransform(building.Tile_L, building.Rotation).ToGlobal(ref transform), PlacementAllowability.Allowed, 0));
    }

    /// <summary>Mirrors across the x axis: y turns over, and so does a rotation that points along y.</summary>
    public static void MirrorBuildingPrimaryAxis(ref IBuildingDefinition definition, ref TileVector origin, ref GridRotation rotation)
    {
        origin = new TileVector(origin.x, -origin.y, origin.z);
        rotation = rotation switch { GridRotation.RotateCW => GridRotation.RotateCCW, GridRotation.RotateCCW => GridRotation.RotateCW, _ => rotation };
    }

    /// <summary>Mirrors across the y axis: x turns over, and so does a rotation that points along x.</summary>
    public static void MirrorBuildingSecondaryAxis(ref IBuildingDefinition definition, ref TileVector origin, ref GridRotation rotation)
    {
        origin = new TileVector(-origin.x, origin.y, origin.z);
        rotation = rotation switch { GridRotation.NoRotate => GridRotation.Rotate180, GridRotation.Rotate180 => GridRotation.NoRotate, _ => rotation };
    }
}

/// <summary>Feeds the placement data to the preview drawers and draws them.</summary>
public sealed class EntityPlacementDrawer(ILogger logger, MapLayout map)
{
    private readonly ILogger Logger = logger;
    private readonly IPlacementDrawer[] PlacementDrawers = [new PlacementIslandsDrawer(map, null), new PlacementBuildingsDrawer()];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementDataForAllDrawers(IPlacementData data, PlacementInputHolder input)
    {
        foreach (var drawer in PlacementDrawers) drawer.SetNewPlacementData(data, input);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(FrameDrawOptions options, bool active)
    {
        if (!active) return;
        foreach (var drawer in PlacementDrawers) drawer.Draw(options);
    }
}

public interface IBlueprintStarter
{
    void StartBlueprintPlacement(IAnnotatedBlueprint blueprint, GridRotation? rotation = null);
    void StopBlueprintPlacement();
}

/// <summary>Makes the placer for a blueprint and hands it to the runner.</summary>
public sealed class BlueprintStarter(EntityPlacementRunner runner, Player player, GameMode mode, GameResourcesMap resources,
    ResearchUnlockProgressManager research) : IBlueprintStarter
{
    private readonly EntityPlacementRunner PlacementRunner = runner;
    private readonly IInteractionMode InteractionMode = player.InteractionMode;
    private readonly IViewportLayersController ViewportLayersController = new ViewportLayersController(mode);
    private readonly Player Player = player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartBlueprintPlacement(IAnnotatedBlueprint blueprint, GridRotation? rotation = null)
    {
        var placer = CreateBlueprintPlacer(blueprint);
        if (placer != null) PlacementRunner.StartPlacement(placer, true, rotation ?? GridRotation.NoRotate);
    }

    public void StopBlueprintPlacement() => PlacementRunner.StopCurrentPlacement();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEntityPlacer CreateBlueprintPlacer(IAnnotatedBlueprint blueprint)
    {
        var input = new PlacementInputHolder(new BlueprintPlacementInput<GlobalChunkCoordinate>(GridRotation.NoRotate, false));
        IPlacementTracker[] trackers = [new MousePlacementTracker<GlobalChunkCoordinate>(), new CompletePlacementTracker()];
        var computer = new BlueprintBuildingStaticAllowabilityCacheComputer(ViewportLayersController, InteractionMode, Player);
        return blueprint switch
        {
            AnnotatedIslandBlueprint island => new ModularEntityPlacer<FlatPlacementData>(input, blueprint, trackers,
            [
                new BlueprintCachedDataProcessor(island.IslandBlueprint, computer),
                new IslandBlueprintProcessor(island.IslandBlueprint),
                new GeneralIslandPlacementRulesProcessor([new IslandUnlockedPlacementRequirement(research)]),
                new BlueprintCostPlacementProcessor(new DifficultyGameParameters(), new BlueprintCurrencyManager(resources)),
                new NeighborPathUpgradeProcessor<ConveyorSimulationSystem, ConnectableConveyorSimulation, BuildingItemInput,
                    BuildingItemOutput, ConveyorSimulationState, FlatPlacementData, IPlacementProcessingWorker, PlacementContext,
                    List<BuildingPlacement>, HashSet<GlobalTileCoordinate>, GlobalTileCoordinate, BuildingPlacement, int>(
                    mode.Buildings.ForwardBelt),
                new ReplacementRulesProcessor(),
            ]),
            AnnotatedBuildingBlueprint building => new ModularEntityPlacer<FlatPlacementData>(input, blueprint, trackers,
                [new BuildingBlueprintProcessor(building.BuildingBlueprint), new ReplacementRulesProcessor()]),
            _ => null,
        };
    }
}

/// <summary>Runs the current placer each tick: input, processing, the confirmed placement, staging and drawing.</summary>
public sealed class EntityPlacementRunner(MapModel map, PlayerActionManager actions, ILogger logger)
{
    private readonly MapModel Map = map;
    private readonly PlayerActionManager PlayerActions = actions;
    private readonly ILogger Logger = logger;
    private readonly StagingPlacementMapExtender LazyStagingPlacementMap = new();
    private readonly EntityPlacementDrawer Drawer = new(logger, map.Layout);
    private readonly PlacementErrors Errors = new();
    private IEntityPlacer CurrentPlacer;
    private FlatPlacementData CurrentPlacementData;
    private bool _processed;

    public bool TryGetCurrentPlacer(out IEntityPlacer placer) => (placer = CurrentPlacer) != null;

    public bool TryGetCurrentPlacer(out IEntityPlacer placer, out IPlacementData data)
    {
        data = CurrentPlacementData;
        return (placer = CurrentPlacer) != null;
    }

    public IAnnotatedBlueprint CurrentBlueprintOrDefault() => CurrentPlacer?.Blueprint;
    /// <summary>Raised when a placement starts or stops.</summary>
    public event Action PlacementChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPlacement(IEntityPlacer placer, bool keepRotation, GridRotation rotation)
    {
        StopCurrentPlacement();
        if (placer.PlacementInput.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> input)) input.Rotation = rotation;
        CurrentPlacer = placer;
        CurrentPlacementData = new FlatPlacementData(Logger);
        LazyStagingPlacementMap.Reset();
        _processed = false;
        PlacementChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCurrentPlacement()
    {
        if (CurrentPlacer != null) StopPlacement(CurrentPlacer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopPlacement(IEntityPlacer placer)
    {
        if (placer != CurrentPlacer) return;
        Logger.Info($"placement stopped; the preview was staged {LazyStagingPlacementMap.Modifications} times");
        CurrentPlacer = null;
        CurrentPlacementData?.Dispose();
        CurrentPlacementData = null;
        LazyStagingPlacementMap.Clear();
        using (var empty = new FlatPlacementData(Logger)) Drawer.UpdatePlacementDataForAllDrawers(empty, placer.PlacementInput);
        PlacementChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(Game.Interaction.InputDownstreamContext input, Viewport viewport)
    {
        var placer = CurrentPlacer;
        if (placer == null) return;
        if (placer.UpdateInput(input, viewport, Map, CurrentPlacementData, Errors) || !_processed)
        {
            _processed = true;
            CurrentPlacementData.Clear();
            placer.Process(CurrentPlacementData, Map, Map, Errors);
            if (placer.PlacementInput.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> blueprint) && blueprint.Confirmed)
                ExecutePlacementAction();
            if (CurrentPlacer != placer) return;
            ModifyLayoutWithPlacementData(CurrentPlacementData);
            Drawer.UpdatePlacementDataForAllDrawers(CurrentPlacementData, placer.PlacementInput);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyLayoutWithPlacementData(IPlacementData data)
    {
        if (data is IFlatPlacementData flat) LazyStagingPlacementMap.Stage(flat);
    }

    /// <summary>Schedules the platforms and buildings that will be placed, if the blueprint points suffice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IPlayerAction ExecutePlacementAction()
    {
        var data = CurrentPlacementData;
        if (data == null || !data.CanAfford) return null;
        var buildings = data.Buildings.Where(building => building.PlacementAllowability.WillBePlaced())
            .ToLookup(building => building.PlacementIndex);
        var places = data.Islands.Where(island => island.PlacementAllowability.WillBePlaced()).Select(island =>
            new ActionModifyIsland.PlacePayload(island.Descriptor.Definition, island.Descriptor.Transform,
                island.Descriptor.Configuration, buildings[island.PlacementIndex].Select(building =>
                {
                    var transform = building.Transform;
                    return new PlaceBuildingPayload(default, building.Definition, null, ref transform, null, 1, false);
                }).ToArray())).ToArray();
        if (places.Length == 0) return null;
        var action = new ActionModifyIsland(Map, PlayerActions.Owner, new ActionModifyIsland.Payload(places, []));
        return PlayerActions.TryScheduleAction(action) ? action : null;
    }

    public void Draw(FrameDrawOptions options) => Drawer.Draw(options, CurrentPlacer != null);
}
