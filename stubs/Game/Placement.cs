// Stand-in for the game's placement: placement data of platforms and buildings, the blueprint placer
// with its trackers (mouse, completion) and processors, the runner that runs the current placer each
// tick, stages its preview and schedules the confirmed placement, and the preview drawers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Model;
using Game.Core.Rendering;

namespace Game.Placement
{
    /// <summary>Blocked comes first: it is what a drawer shows by default for a warning.</summary>
    public enum PlacementAllowability { Blocked, Allowed, Free }

    public static class PlacementAllowabilityExtensions
    {
        public static bool WillBePlaced(this PlacementAllowability allowability) => allowability != PlacementAllowability.Blocked;
    }

    public sealed class IslandDescriptor(IIslandDefinition definition, ref GlobalChunkTransform transform, object configuration,
        object source)
    {
        public IIslandDefinition Definition { get; } = definition;
        public GlobalChunkTransform Transform { get; } = transform;
        public object Configuration { get; } = configuration;

        public IEnumerable<GlobalChunkCoordinate> Chunks()
        {
            var transform = Transform;
            foreach (var chunk in Definition.Layout.GetChunkPositions()) yield return chunk.ToGlobal(ref transform);
        }
    }

    public sealed record IslandPlacement(IslandDescriptor Descriptor, PlacementAllowability PlacementAllowability, int PlacementIndex);

    public sealed record BuildingPlacement(IBuildingDefinition Definition, GlobalTileTransform Transform,
        PlacementAllowability PlacementAllowability, int PlacementIndex);

    public interface IPlacementErrors { void Add(string error); }

    public sealed class PlacementErrors : IPlacementErrors
    {
        public List<string> Errors { get; } = new();
        public void Add(string error) => Errors.Add(error);
    }

    public sealed class DifficultyGameParameters
    {
        public long BlueprintCostPerBuilding { get; init; } = 1;
    }

    public static class BlueprintCostExtensions
    {
        public static long ComputeCost(this int buildings, DifficultyGameParameters difficulty) =>
            buildings * difficulty.BlueprintCostPerBuilding;
    }

    public sealed class BlueprintCurrencyManager(GameResourcesMap resources)
    {
        public long BlueprintCurrency => resources.BlueprintCurrency;
    }
}

namespace Game.Placement.Data
{
    public enum MultipleAdditionalDataOutcome { ReturnFirstFound, Fail }

    /// <summary>Data that processors attach to placement data for later ones to find.</summary>
    public sealed class PlacementAdditionalData
    {
        private readonly List<object> _data = new();
        public void AttachData<T>(T data) => _data.Add(data);
        public void Clear() => _data.Clear();

        public bool TryGetUniqueDataAttached<T>(MultipleAdditionalDataOutcome outcome, out T data)
        {
            var found = _data.OfType<T>().ToArray();
            data = found.FirstOrDefault();
            return found.Length == 1 || found.Length > 1 && outcome == MultipleAdditionalDataOutcome.ReturnFirstFound;
        }
    }

    public interface IPlacementData
    {
        PlacementAdditionalData AdditionalData { get; }
        bool CanAfford { get; }
        bool CostBlueprintPoints { get; set; }
        long BlueprintCost { get; set; }
        bool CanAffordBlueprintCost { get; set; }
        void GetAllIslands(ICollection<IslandPlacement> islands);
        bool TryGetIslandPlacementsAt(GlobalChunkCoordinate chunk, List<IslandPlacement> islands);
    }

    public interface IFlatPlacementData : IPlacementData
    {
        IReadOnlyList<IslandPlacement> Islands { get; }
        IReadOnlyList<BuildingPlacement> Buildings { get; }
    }

    public sealed class FlatPlacementData(ILogger logger) : IFlatPlacementData, IDisposable
    {
        private readonly ILogger Logger = logger;
        private readonly List<IslandPlacement> _islands = new();
        private readonly List<BuildingPlacement> _buildings = new();

        public PlacementAdditionalData AdditionalData { get; } = new();
        public bool CanAfford => !CostBlueprintPoints || CanAffordBlueprintCost;
        public bool CostBlueprintPoints { get; set; }
        public long BlueprintCost { get; set; }
        public bool CanAffordBlueprintCost { get; set; }
        public IReadOnlyList<IslandPlacement> Islands => _islands;
        public IReadOnlyList<BuildingPlacement> Buildings => _buildings;

        public void AddIslandPlacement(IslandPlacement island) => _islands.Add(island);
        public void SetIslandPlacement(int index, IslandPlacement island) => _islands[index] = island;
        public void AddBuildingPlacement(BuildingPlacement building) => _buildings.Add(building);
        public void SetBuildingPlacement(int index, BuildingPlacement building) => _buildings[index] = building;

        public void GetAllIslands(ICollection<IslandPlacement> islands)
        {
            foreach (var island in _islands) islands.Add(island);
        }

        public bool TryGetIslandPlacementsAt(GlobalChunkCoordinate chunk, List<IslandPlacement> islands)
        {
            foreach (var island in _islands)
                if (island.Descriptor.Chunks().Contains(chunk)) islands.Add(island);
            return islands.Count > 0;
        }

        public void Clear()
        {
            _islands.Clear();
            _buildings.Clear();
            AdditionalData.Clear();
            CostBlueprintPoints = CanAffordBlueprintCost = false;
            BlueprintCost = 0;
        }

        public void Dispose() => Clear();
    }
}

namespace Game.Placement.Processing
{
    public interface IPlacementProcessor
    {
        void Process(IPlacementData placementData, Game.Interaction.EntitiesPlacement.PlacementInputHolder placementInput,
            IMapModel realMap, IReadOnlyMapLayoutModel virtualMap, IPlacementErrors placementErrors);
    }

    public readonly struct PlacementContext(IPlacementData data, Game.Interaction.EntitiesPlacement.PlacementInputHolder input,
        IMapModel realMap)
    {
        public IPlacementData PlacementData { get; } = data;
        public Game.Interaction.EntitiesPlacement.PlacementInputHolder PlacementInput { get; } = input;
        public IMapModel RealMap { get; } = realMap;
    }

    public interface IPlacementProcessingWorker { void Execute(); }

    /// <summary>A processor whose work is split into jobs that workers run after its Process.</summary>
    public interface IPlacementProcessorWorkerGenerator
    {
        int JobCount(in PlacementContext context, out int expectedJobTimeInMicroseconds);
        void CreateWorkers<TWorkerList>(in PlacementContext context, int workers, TWorkerList outWorkers)
            where TWorkerList : IList<IPlacementProcessingWorker>;
        void Cleanup();
    }

    public interface IReplacementRulesProcessor;
}

namespace Game.Interaction.EntitiesPlacement
{
    public sealed class PlacementInputHolder(object input)
    {
        public T As<T>() => (T)input;

        public bool TryAs<T>(out T value)
        {
            var matches = input is T;
            value = matches ? (T)input : default;
            return matches;
        }
    }

    public sealed class BlueprintPlacementInput<T>(GridRotation rotation, bool mirrored) where T : struct
    {
        public T StartPosition { get; set; }
        public T EndPosition { get; set; }
        public GridRotation Rotation { get; set; } = rotation;
        public bool MirroredAcrossPrimaryAxis { get; set; } = mirrored;
        public bool MirroredAcrossSecondaryAxis { get; set; }
        public bool StartedPlacement { get; set; }
        public bool StartedDragging { get; set; }
        public bool Confirmed { get; set; }
        public bool Cancelled { get; set; }
        public bool UseForce { get; set; }
    }

    public interface IPlacementTracker
    {
        void Track(Game.Interaction.InputDownstreamContext inputContext, Viewport viewport, PlacementInputHolder placementInput,
            IReadOnlyMapLayoutModel map, IPlacementData placementData, IPlacementErrors placementErrors, out bool inputUpdated);
    }

    /// <summary>Puts the blueprint where the cursor is.</summary>
    public sealed class MousePlacementTracker<T> : IPlacementTracker
    {
        public void Track(Game.Interaction.InputDownstreamContext inputContext, Viewport viewport, PlacementInputHolder placementInput,
            IReadOnlyMapLayoutModel map, IPlacementData placementData, IPlacementErrors placementErrors, out bool inputUpdated)
        {
            var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
            var cursor = inputContext.CursorPosition;
            var chunk = default(GlobalChunkCoordinate);
            Game.Hud.Cursor.ScreenUtils.TryGetChunkCoordinate(viewport, ref cursor, ref chunk);
            inputUpdated = !input.StartedPlacement || input.StartPosition != chunk;
            input.StartPosition = input.EndPosition = chunk;
            input.StartedPlacement = true;
        }
    }

    /// <summary>Confirms the placement when the confirm binding is released.</summary>
    public sealed class CompletePlacementTracker : IPlacementTracker
    {
        public const string Confirm = "building-placement.confirm-placement";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Track(Game.Interaction.InputDownstreamContext inputContext, Viewport viewport, PlacementInputHolder placementInput,
            IReadOnlyMapLayoutModel map, IPlacementData placementData, IPlacementErrors placementErrors, out bool inputUpdated)
        {
            var input = placementInput.As<BlueprintPlacementInput<GlobalChunkCoordinate>>();
            inputUpdated = inputContext.ConsumeWasDeactivated(Confirm) && !input.Confirmed;
            if (inputUpdated) input.Confirmed = true;
        }
    }

    public interface IEntityPlacer
    {
        PlacementInputHolder PlacementInput { get; }
        IAnnotatedBlueprint Blueprint { get; }
        bool UpdateInput(Game.Interaction.InputDownstreamContext input, Viewport viewport, IReadOnlyMapLayoutModel map,
            IPlacementData data, IPlacementErrors errors);
        void Process(IPlacementData data, IMapModel realMap, IReadOnlyMapLayoutModel virtualMap, IPlacementErrors errors);
    }

    /// <summary>A placer made of trackers, which update the input, and processors, which fill the data.</summary>
    public sealed class ModularEntityPlacer<TData>(PlacementInputHolder input, IAnnotatedBlueprint blueprint,
        IEnumerable<IPlacementTracker> trackers, IEnumerable<IPlacementProcessor> processors) : IEntityPlacer
        where TData : IPlacementData
    {
        private readonly List<IPlacementTracker> _PlacementTrackers = trackers.ToList();
        private readonly List<IPlacementProcessor> _PlacementProcessors = processors.ToList();

        public PlacementInputHolder PlacementInput { get; } = input;
        public IAnnotatedBlueprint Blueprint { get; } = blueprint;
        public IReadOnlyList<IPlacementTracker> PlacementTrackers => _PlacementTrackers;
        public IReadOnlyList<IPlacementProcessor> PlacementProcessors => _PlacementProcessors;

        public void InsertTracker(IPlacementTracker tracker, int index) => _PlacementTrackers.Insert(index, tracker);
        public void AddTrackerAtEnd(IPlacementTracker tracker) => _PlacementTrackers.Add(tracker);
        public void RemoveTracker<T>() where T : IPlacementTracker => _PlacementTrackers.RemoveAll(tracker => tracker is T);

        public void ReplaceProcessor<T>(IPlacementProcessor processor) where T : class
        {
            var index = _PlacementProcessors.FindIndex(item => item is T);
            if (index >= 0) _PlacementProcessors[index] = processor;
        }

        public bool UpdateInput(Game.Interaction.InputDownstreamContext input, Viewport viewport, IReadOnlyMapLayoutModel map,
            IPlacementData data, IPlacementErrors errors)
        {
            var updated = false;
            foreach (var tracker in _PlacementTrackers.ToArray())
            {
                tracker.Track(input, viewport, PlacementInput, map, data, errors, out var changed);
                updated |= changed;
            }
            return updated;
        }

        public void Process(IPlacementData data, IMapModel realMap, IReadOnlyMapLayoutModel virtualMap, IPlacementErrors errors)
        {
            var context = new PlacementContext(data, PlacementInput, realMap);
            foreach (var processor in _PlacementProcessors)
            {
                processor.Process(data, PlacementInput, realMap, virtualMap, errors);
                if (processor is not IPlacementProcessorWorkerGenerator generator) continue;
                var jobs = generator.JobCount(in context, out _);
                if (jobs > 0)
                {
                    var workers = new List<IPlacementProcessingWorker>();
                    generator.CreateWorkers(in context, jobs, workers);
                    foreach (var worker in workers) worker.Execute();
                }
                generator.Cleanup();
            }
        }
    }

    /// <summary>
    /// The prediction's copy of the map: changes of the real map are queued and applied when the
    /// prediction update asks for them.
    /// </summary>
    public sealed class LazyEventMapLayout
    {
        private readonly Queue<Action> _Pending = new();
        private readonly Dictionary<IslandModel, IslandModel> _islands = new();
        private readonly Dictionary<BuildingModel, BuildingModel> _buildings = new();

        public LazyEventMapLayout(MapModel source, GameMode mode)
        {
            Map = new MapModel();
            Simulator = new Simulator(Map.Layout, mode);
            Map.Simulator = Simulator;
            source.OnIslandCreated += island => _Pending.Enqueue(() =>
                _islands[island] = Map.CreateIsland(island.Definition, island.Transform, island.Configuration));
            source.OnBeforeIslandRemoved += island => _Pending.Enqueue(() =>
            {
                if (_islands.Remove(island, out var copy)) Map.DeleteIsland(copy.Id);
            });
            source.OnBuildingChanged += (building, added) => _Pending.Enqueue(added
                ? () => _buildings[building] = Map.CreateBuilding(building.Definition, building.Transform, building.Configuration)
                : () =>
                {
                    if (_buildings.Remove(building, out var copy)) Map.DeleteBuilding(copy.Id);
                });
        }

        public MapModel Map { get; }
        public Simulator Simulator { get; }

        /// <summary>Applies up to the given number of queued changes, each as it would happen on the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ExecuteLazily(int maxChanges)
        {
            var applied = 0;
            for (; applied < maxChanges && _Pending.TryDequeue(out var change); applied++) change();
            return applied;
        }
    }

    /// <summary>The map as the preview shows it: the real map with the staged placement on top.</summary>
    public sealed class StagingPlacementMapExtender
    {
        private readonly Dictionary<GlobalTileCoordinate, BuildingPlacement> _staged = new();
        /// <summary>How often the staged layout was written since placement began.</summary>
        public int Modifications { get; private set; }

        public void Stage(IFlatPlacementData data)
        {
            _staged.Clear();
            foreach (var building in data.Buildings) _staged[building.Transform.Position] = building;
            Modifications++;
        }

        public void Clear() => _staged.Clear();
        public void Reset() { _staged.Clear(); Modifications = 0; }
    }

    public interface IPlacementDrawer
    {
        void SetNewPlacementData(IPlacementData data, PlacementInputHolder input);
        void Draw(FrameDrawOptions options);
    }
}

namespace Game.Core.Rendering
{
    /// <summary>Draws blueprint buildings; counts what it drew, as a renderer's statistics do.</summary>
    public static class SmartBuildingBlueprintRenderer
    {
        public static long DrawnBuildings { get; private set; }

        public readonly struct DrawData(IBuildingDefinition definition, ref GlobalTileTransform transform, PlacementAllowability status)
        {
            public IBuildingDefinition Definition { get; } = definition;
            public GlobalTileTransform Transform { get; } = transform;
        }

        public static void Draw(FrameDrawOptions options, List<DrawData> buildings, object material) =>
            DrawnBuildings += buildings.Count;
    }
}

namespace Game.Interaction.EntitiesPlacement.PlacerBuilders
{
    public sealed class IslandPreviewRenderData(IslandDescriptor descriptor, PlacementAllowability allowability)
    {
        public IslandDescriptor Descriptor { get; } = descriptor;
        public GlobalChunkTransform Transform => Descriptor.Transform;
        public PlacementAllowability PlacementAllowability { get; } = allowability;
    }

    /// <summary>Draws the previewed platforms with their notches, overlaps and grid.</summary>
    public static class IslandsPreviewDrawer
    {
        public static long Decorations { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Draw(FrameDrawOptions options, MapLayout map, IReadOnlyList<IslandPreviewRenderData> islands,
            bool drawNotches, bool drawOverlaps, bool drawGrid)
        {
            if (drawNotches) Decorations += islands.Count;
            if (drawOverlaps) Decorations += islands.Count(island => island.Descriptor.Chunks().Any(chunk => map.TryGetIsland(chunk, out _)));
            if (drawGrid) Decorations += islands.Count;
        }
    }

    /// <summary>
    /// The platforms of the placement. A platform with a building that cannot be placed is drawn as
    /// blocked, for each copy of the blueprint in the dragged range.
    /// </summary>
    public sealed class PlacementIslandsDrawer(MapLayout layout, object material) : IPlacementDrawer
    {
        private readonly List<IslandPreviewRenderData> DrawData = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNewPlacementData(IPlacementData data, PlacementInputHolder input)
        {
            DrawData.Clear();
            if (data == null) return;
            var islands = new List<IslandPlacement>();
            data.GetAllIslands(islands);
            var blocked = BlockedEntries(data, input, out var total);
            foreach (var island in islands)
            {
                var warn = blocked != null && island.PlacementIndex >= 0 && island.PlacementIndex < total &&
                           blocked[island.PlacementIndex % blocked.Length];
                DrawData.Add(new IslandPreviewRenderData(island.Descriptor, warn ? default : island.PlacementAllowability));
            }
        }

        /// <summary>For each blueprint platform, whether one of its buildings cannot be placed.</summary>
        private static bool[] BlockedEntries(IPlacementData data, PlacementInputHolder input, out long total)
        {
            total = 0;
            if (input == null || !input.TryAs(out BlueprintPlacementInput<GlobalChunkCoordinate> blueprintInput) ||
                !data.AdditionalData.TryGetUniqueDataAttached<BlueprintBuildingStaticAllowabilityCacheComputer.Result>(
                    MultipleAdditionalDataOutcome.ReturnFirstFound, out var cache))
                return null;
            var entries = cache.Blueprint.Entries;
            var blocked = new bool[entries.Length];
            var index = 0;
            for (var entry = 0; entry < entries.Length; entry++)
                foreach (var _ in entries[entry].BuildingBlueprint?.Entries ?? [])
                    blocked[entry] |= !cache.Data[index++].WillBePlaced();
            total = (long)entries.Length * Game.Interaction.EntitiesPlacement.BlueprintPlacement.IslandBlueprintProcessor
                .CountCopies(blueprintInput, cache.Blueprint.Dimensions);
            return blocked;
        }

        public void Draw(FrameDrawOptions options) => IslandsPreviewDrawer.Draw(options, layout, DrawData, true, true, true);
    }

    /// <summary>Every building of every copy, drawn each frame.</summary>
    public sealed class PlacementBuildingsDrawer : IPlacementDrawer
    {
        private readonly List<SmartBuildingBlueprintRenderer.DrawData> _drawData = new();

        public void SetNewPlacementData(IPlacementData data, PlacementInputHolder input)
        {
            _drawData.Clear();
            if (data is not IFlatPlacementData flat) return;
            foreach (var building in flat.Buildings)
            {
                var transform = building.Transform;
                _drawData.Add(new(building.Definition, ref transform, building.PlacementAllowability));
            }
        }

        public void Draw(FrameDrawOptions options)
        {
            if (_drawData.Count > 0) SmartBuildingBlueprintRenderer.Draw(options, _drawData, null);
        }
    }
}
