/*
 * Runs an in-game check of the conveyor removal patch on scratch platforms. It lays an 8-belt path
 * inside one platform and a 6-belt path continuing onto a neighbouring spare platform, each
 * carrying an item. Deleting the first platform must batch exactly one path, or none when the
 * disable argument is on the command line, and undoing that deletion must restore the path and its
 * item. Deleting the second platform must batch nothing and leave the spare's three belts with
 * their item. Finally it removes what it created and requires the original island and building
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game.Content.BuildingPath.Simulation;
using Game.Core.BunchEditing;
using Game.Core.Map.Simulation;
using Game.Core.Coordinates;

namespace Shapez2Performance;

internal static class ConveyorRemovalBenchmark
{
    internal static void Check(MapModel map, PlayerActionManager actions, Player player, Simulator simulator, GameMode mode,
        ShapeItem item, ManualLogSource log)
    {
        var before = map.IslandCount;
        var buildings = map.BuildingCount;
        var origin = new GlobalChunkCoordinate(256, 256, 0);
        var transform = new GlobalChunkTransform(origin, GridRotation.NoRotate);
        // The definition must hold buildings, cover one chunk at its local origin and leave free
        // the eight tiles the first belt run uses. First throws if no definition qualifies.
        var platform = mode.Islands.AllDefinitions.First(definition =>
            definition.CustomData.Has<CanHoldBuildingsIslandTag>()
            && definition.Layout.GetChunkPositions().Count == 1
            && definition.Layout.GetChunkPositions()[0].Equals(ChunkVector.Zero)
            && HasBufferedBeltZone(new IslandLayoutQuery(definition, transform, mode.MaxBuildingLayer)));
        var first = CreatePlatform(origin);
        var second = CreatePlatform(origin + new ChunkVector(2, 0, 0));
        var spare = CreatePlatform(origin + new ChunkVector(3, 0, 0));
        var deletions = DeletesFor(first.Id);
        var belt = mode.Buildings.ForwardBelt;
        var outlet = belt.CustomData.Get<IBuildingConnectorData>().BuildingConnectorsOfType<BuildingItemOutput>()[0];
        // Chooses the rotation whose output faces +x, so belts placed at increasing x feed into
        // each other.
        var rotation = GridRotation.RotationsInClockwiseOrder.First(orientation =>
        {
            var transform = new GlobalTileTransform(GlobalTileCoordinate.Origin, orientation);
            return ((TileVector)outlet.Pivot(in transform).Direction).Equals(new TileVector(1, 0, 0));
        });
        // Columns 3 to 10 of row 6, the span HasBufferedBeltZone checked.
        var firstEnd = origin.ToOrigin_G() + new TileVector(3, 6, 0);
        // Six belts start at column 17 of the second platform. The later VerifyPath(destination,
        // 3) shows the last three lie on the spare platform.
        var secondEnd = second.Position.ToOrigin_G() + new TileVector(17, 3, 0);
        var destination = secondEnd + new TileVector(4, 0, 0);
        using (map.StartBunchEdit())
        {
            for (var i = 0; i < 8; i++) PlaceBelt(firstEnd + new TileVector(i, 0, 0), rotation);
            for (var i = 0; i < 6; i++) PlaceBelt(secondEnd + new TileVector(i, 0, 0), rotation);
        }
        VerifyPath(firstEnd, 8);
        VerifyPath(destination, 6);
        ShapeSlot(firstEnd).Item = item;
        ShapeSlot(secondEnd).Item = item;
        ShapeSlot(destination).Item = item;
        var deletion = new ActionModifyIsland(map, player, new ActionModifyIsland.Payload(deletions, false, false));
        // BatchedPaths is a running total, so only its change across the deletion is checked.
        var paths = ConveyorPathRemoval.BatchedPaths;
        Execute(deletion, out var restoration);
        var batched = ConveyorPathRemoval.BatchedPaths - paths;
        var original = Environment.GetCommandLineArgs().Contains(ConveyorPathRemoval.DisableArgument, StringComparer.Ordinal);
        if (batched != (original ? 0 : 1) || simulator.TryFindTileSimulation(in firstEnd, out _))
            throw new InvalidOperationException($"整拆传送带的路径注销记录不符。批量注销 {batched} 条路径。");
        // Undoing the deletion must bring back the 8-belt path with its item, and the redo then
        // clears it again.
        Execute(restoration, out var redeletion);
        VerifyPath(firstEnd, 8);
        VerifySlot(firstEnd, item);
        Execute(redeletion, out _);
        var removalBatched = ConveyorPathRemoval.BatchedPaths;
        Execute(new ActionModifyIsland(map, player,
            new ActionModifyIsland.Payload(DeletesFor(second.Id), false, false)), out _);
        // The second run crosses to the spare platform, so its deletion must not batch a path, yet
        // the deleted end must still disappear.
        if (ConveyorPathRemoval.BatchedPaths != removalBatched || simulator.TryFindTileSimulation(in secondEnd, out _))
            throw new InvalidOperationException("跨平台传送带的被拆除端未走正常的部分拆除。");
        VerifyPath(destination, 3);
        VerifySlot(destination, item);
        map.DeleteIsland(spare.Id);
        if (map.IslandCount != before || map.BuildingCount != buildings) throw new InvalidOperationException("传送带拆除样本没有恢复地图的原有数量。");
        log.LogInfo($"[blueprint benchmark] 整条路径批量注销 {batched} 条，跨平台保留端及其货物、整条拆除撤销后的路径及货物均通过核对。");

        IslandModel CreatePlatform(GlobalChunkCoordinate position) =>
            map.CreateIsland(platform, new GlobalChunkTransform(position, GridRotation.NoRotate), null);

        // Each call creates 31 more platforms two chunks away and lists them with the target, so
        // every deletion action removes 32 platforms.
        List<ActionModifyIsland.DeletePayload> DeletesFor(IslandId island)
        {
            var result = new List<ActionModifyIsland.DeletePayload> { new(island) };
            for (var column = 0; column < 31; column++)
                result.Add(new ActionModifyIsland.DeletePayload(CreatePlatform(origin + new ChunkVector(column, 2, 0)).Id));
            return result;
        }

        void PlaceBelt(GlobalTileCoordinate position, GridRotation beltRotation) =>
            map.CreateBuilding(belt, new GlobalTileTransform(position, beltRotation), null);

        void VerifyPath(GlobalTileCoordinate position, int count)
        {
            if (!simulator.TryFindTileSimulation(in position, out var tile) || tile is not ConnectableConveyorSimulation path
                || path.Buildings.Count != count)
                throw new InvalidOperationException($"传送带位置 {position} 应属于一条 {count} 格长的路径。");
        }

        BeltSlotState ShapeSlot(GlobalTileCoordinate position)
        {
            if (!map.TryGetBuilding(position, out var building)) throw new InvalidOperationException($"找不到传送带 {position}。");
            return building.State.Cast<ConveyorSimulationState>().Slot0;
        }

        void VerifySlot(GlobalTileCoordinate position, ShapeItem expected)
        {
            if (!expected.Equals(ShapeSlot(position).Item))
                throw new InvalidOperationException($"传送带 {position} 的货物不一致。");
        }

        // Runs an action immediately and returns its reverse, throwing if the action manager
        // reports failure.
        void Execute(IPlayerAction current, out IPlayerAction reverse)
        {
            if (!actions.ExecuteActionImmediately_INTERNAL(current, out reverse))
                throw new InvalidOperationException("传送带拆除样本的操作失败。");
        }
    }

    /// <summary>
    /// True only if tiles 3 to 10 of row 6 on layer 0 are all valid, buildable and without a notch
    /// flag.
    /// </summary>
    internal static bool HasBufferedBeltZone(IslandLayoutQuery layout)
    {
        for (short column = 3; column < 11; column++)
        {
            var tile = new IslandTileCoordinate(column, 6, 0);
            if (!layout.IsValidAndBuildableTile_I(in tile) || layout.GetNotchFlag_I(in tile) is not null)
                return false;
        }
        return true;
    }
}
