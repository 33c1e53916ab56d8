// Stand-in for the game's player actions: platform and building edits that can be scheduled, run,
// undone and redone; each run gives the action that reverses it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Core.Map.Model;

namespace Game.Logic
{
    /// <summary>One building to place: where, what, and the state it had when it was taken.</summary>
    public struct PlaceBuildingPayload(IslandId island, IBuildingDefinition definition, object configuration,
        ref GlobalTileTransform transform, string serializedState, int additionalDataSavegameVersion, bool forceAllowPlace)
    {
        public IslandId IslandId = island;
        public IBuildingDefinition Definition = definition;
        public object Configuration = configuration;
        public GlobalTileTransform Transform_I = transform;
        public string SerializedState = serializedState;
        public int AdditionalDataSavegameVersion = additionalDataSavegameVersion;
        public bool ForceAllowPlace = forceAllowPlace;

        public static PlaceBuildingPayload Of(BuildingModel building)
        {
            var transform = building.Transform;
            return new(building.Island.Id, building.Definition, building.Configuration, ref transform,
                building.State.Serialize(), 1, false);
        }
    }

    public interface IPlayerAction
    {
        bool IsPossible(IInteractionMode mode);
        IPlayerAction Execute(IInteractionMode mode);
    }
}

public sealed class Player
{
    public IInteractionMode InteractionMode { get; set; }
}

/// <summary>Runs scheduled actions once per tick and keeps what undoes and redoes them.</summary>
public sealed class PlayerActionManager(Player player)
{
    private readonly Player Player = player;
    private readonly List<IPlayerAction> _Scheduled = new();
    private readonly Stack<IPlayerAction> _Undo = new();
    private readonly Stack<IPlayerAction> _Redo = new();
    private int _pendingUndo, _pendingRedo;

    public Player Owner => Player;
    /// <summary>Actions run so far, undo and redo included.</summary>
    public int Executed { get; private set; }
    public bool CanUndo() => _Undo.Count > _pendingUndo;
    public bool CanRedo() => _Redo.Count > _pendingRedo;
    public void ScheduleUndo() => _pendingUndo++;
    public void ScheduleRedo() => _pendingRedo++;
    public bool IsActionScheduled(IPlayerAction action) => _Scheduled.Contains(action);

    public bool TryScheduleAction(IPlayerAction action)
    {
        if (!action.IsPossible(Player.InteractionMode)) return false;
        _Scheduled.Add(action);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteScheduledActions()
    {
        foreach (var action in _Scheduled.ToArray())
        {
            _Scheduled.Remove(action);
            if (ExecuteActionImmediately_INTERNAL(action, out var reverse))
            {
                _Undo.Push(reverse);
                _Redo.Clear();
                _pendingRedo = 0;
            }
        }
        for (; _pendingUndo > 0 && _Undo.Count > 0; _pendingUndo--)
            if (ExecuteActionImmediately_INTERNAL(_Undo.Pop(), out var redo)) _Redo.Push(redo);
        for (; _pendingRedo > 0 && _Redo.Count > 0; _pendingRedo--)
            if (ExecuteActionImmediately_INTERNAL(_Redo.Pop(), out var undo)) _Undo.Push(undo);
        _pendingUndo = _pendingRedo = 0;
    }

    public bool ExecuteActionImmediately_INTERNAL(IPlayerAction action, out IPlayerAction reverse)
    {
        reverse = action.IsPossible(Player.InteractionMode) ? action.Execute(Player.InteractionMode) : null;
        if (reverse != null) Executed++;
        return reverse != null;
    }
}

/// <summary>Places and deletes platforms, each with its buildings.</summary>
public sealed class ActionModifyIsland(MapModel map, Player player, ActionModifyIsland.Payload data) : IPlayerAction
{
    public readonly Payload Data = data;
    private readonly Player Player = player;
    public MapModel Map { get; } = map;

    public readonly record struct DeletePayload(IslandId IslandId);

    public sealed class PlacePayload(IIslandDefinition definition, GlobalChunkTransform transform, object configuration,
        IReadOnlyList<PlaceBuildingPayload> buildings)
    {
        public IIslandDefinition Definition { get; } = definition;
        public GlobalChunkTransform Transform { get; } = transform;
        public object Configuration { get; } = configuration;
        public IReadOnlyList<PlaceBuildingPayload> Buildings { get; } = buildings;
    }

    public sealed class Payload
    {
        public Payload(IReadOnlyList<DeletePayload> delete, bool skipUndo, bool force) : this([], delete) { }

        public Payload(IReadOnlyList<PlacePayload> place, IReadOnlyList<DeletePayload> delete)
        {
            Place = place;
            Delete = delete;
        }

        public IReadOnlyList<PlacePayload> Place { get; }
        public IReadOnlyList<DeletePayload> Delete { get; }
    }

    public bool IsPossible(IInteractionMode mode) =>
        Data.Delete.All(delete => Map.TryGetIsland(delete.IslandId, out _)) &&
        Data.Place.All(place => place.Definition.Layout.GetChunkPositions().All(chunk =>
        {
            var transform = place.Transform;
            return !Map.TryGetIsland(chunk.ToGlobal(ref transform), out IslandModel _);
        }));

    public IPlayerAction Execute(IInteractionMode mode) => ExecuteInternal(mode, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IPlayerAction ExecuteInternal(IInteractionMode mode, bool recordReverse)
    {
        var restore = new List<PlacePayload>();
        var remove = new List<DeletePayload>();
        if (Data.Delete.Count > 0) ExecuteDelete(mode, restore);
        if (Data.Place.Count > 0) ExecutePlace(mode, remove);
        return recordReverse ? new ActionModifyIsland(Map, Player, new Payload(restore, remove)) : this;
    }

    /// <summary>Deletes the platforms, keeping what places them again with their buildings' states.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExecuteDelete(IInteractionMode mode, List<PlacePayload> restore)
    {
        foreach (var delete in Data.Delete)
        {
            if (!Map.TryGetIsland(delete.IslandId, out IslandInstance instance)) continue;
            var island = instance.Model;
            restore.Add(new PlacePayload(island.Definition, island.Transform, island.Configuration,
                island.Buildings.Select(PlaceBuildingPayload.Of).ToArray()));
            Map.DeleteIsland(delete.IslandId);
        }
    }

    /// <summary>Creates each platform and its buildings, then restores the buildings' states at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecutePlace(IInteractionMode mode, List<DeletePayload> remove)
    {
        var states = new List<PlaceBuildingPayload>();
        foreach (var place in Data.Place)
        {
            var island = Map.CreateIsland(place.Definition, place.Transform, place.Configuration);
            remove.Add(new DeletePayload(island.Id));
            var placed = 0;
            TryPlaceBuildings(mode, place.Buildings, ref placed);
            states.AddRange(PreparePlacePayloadWithIslandId(place.Buildings, island.Id));
        }
        ActionModifyBuildings.ApplySerializedState(Map, states);
    }

    /// <summary>One platform's buildings, in a bunch edit of their own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlaceBuildings(IInteractionMode mode, IReadOnlyList<PlaceBuildingPayload> buildings, ref int placed)
    {
        using (Map.StartBunchEdit())
        {
            foreach (var building in buildings)
            {
                if (Map.TryGetBuilding(building.Transform_I.Position, out _)) continue;
                Map.CreateBuilding(building.Definition, building.Transform_I, building.Configuration, null);
                placed++;
            }
        }
        return placed == buildings.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<PlaceBuildingPayload> PreparePlacePayloadWithIslandId(IEnumerable<PlaceBuildingPayload> buildings, IslandId island) =>
        buildings.Select(building => new PlaceBuildingPayload(island, building.Definition, building.Configuration,
            ref building.Transform_I, building.SerializedState, building.AdditionalDataSavegameVersion,
            building.ForceAllowPlace)).ToList();
}

/// <summary>Places and removes single buildings.</summary>
public sealed class ActionModifyBuildings(MapModel map, IReadOnlyList<PlaceBuildingPayload> place, IReadOnlyList<BuildingId> delete)
    : IPlayerAction
{
    private readonly MapModel Map = map;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPossible(IInteractionMode mode) =>
        delete.All(id => Map.Buildings.Any(building => building.Id == id)) &&
        place.All(building => !Map.TryGetBuilding(building.Transform_I.Position, out _) &&
                              Map.TryGetIsland(building.Transform_I.Position.ToChunkCoordinate(), out IslandModel _));

    public IPlayerAction Execute(IInteractionMode mode) => ExecuteInternal(mode, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IPlayerAction ExecuteInternal(IInteractionMode mode, bool recordReverse)
    {
        var removed = Map.Buildings.Where(building => delete.Contains(building.Id)).Select(PlaceBuildingPayload.Of).ToArray();
        foreach (var id in delete) Map.DeleteBuilding(id);
        var added = new List<BuildingId>();
        using (Map.StartBunchEdit())
        {
            foreach (var building in place)
                added.Add(Map.CreateBuilding(building.Definition, building.Transform_I, building.Configuration, null).Id);
        }
        ApplySerializedState(Map, place);
        return recordReverse ? new ActionModifyBuildings(Map, removed, added) : this;
    }

    /// <summary>Gives each placed building the state its payload carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplySerializedState(IMapModel map, IReadOnlyCollection<PlaceBuildingPayload> payload)
    {
        var model = (MapModel)map;
        foreach (var building in payload)
            if (building.SerializedState != null && model.TryGetBuilding(building.Transform_I.Position, out var placed))
                placed.State.Deserialize(building.SerializedState);
    }
}
