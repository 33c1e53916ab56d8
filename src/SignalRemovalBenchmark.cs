/*
 * Builds a one-chunk test platform at chunk (256, 256, 0) and lays three forward wires in a row.
 * Through the simulator, it checks that the wires form one network and that deleting the middle
 * wire splits it into two networks, each occupying only the platform chunk. It then checks that
 * re-adding the middle wire joins them again. Finally it deletes the platform and requires the
 * island and building counts to match their starting values, with no simulation left on the three
 * tiles. Any mismatch throws InvalidOperationException; success writes one log line.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using Game.Core.Coordinates;

namespace Shapez2Performance;

// 仅在没有玩家游戏的独立工作副本中合成一个空平台与一条单口线路。
// 不修改存档、人工配置或玩家平台；断开→拆分→作用域请求→重新接成的链路在结束前恢复。
internal static class SignalRemovalBenchmark
{
    internal static void Check(MapModel map, Simulator simulator, GameMode mode, ManualLogSource log)
    {
        int originalIslands = map.IslandCount, originalBuildings = map.BuildingCount;
        var origin = new GlobalChunkCoordinate(256, 256, 0); var transform = new GlobalChunkTransform(origin, GridRotation.NoRotate);
        // Takes the first single-chunk platform that can hold buildings, whose chunk sits at zero
        // offset and whose test tiles pass IsFreshPlatform. First throws if none qualifies.
        var platform = mode.Islands.AllDefinitions.First(definition => definition.CustomData.Has<CanHoldBuildingsIslandTag>() && definition.Layout.GetChunkPositions().Count == 1 && definition.Layout.GetChunkPositions()[0].Equals(ChunkVector.Zero) && IsFreshPlatform(new IslandLayoutQuery(definition, transform, mode.MaxBuildingLayer)));
        var created = map.CreateIsland(platform, transform, null);
        var wire = mode.Buildings.WireForward;
        var junctions = wire.CustomData.Get<IBuildingConnectorData>().BuildingConnectorsOfType<BuildingSignalJunction>();
        // Takes the first clockwise rotation in which some junction of the wire points toward +x,
        // so that the three wires chain from left to right.
        var rotation = GridRotation.RotationsInClockwiseOrder.First(orientation => junctions.Any(junction => junction.Pivot(new GlobalTileTransform(GlobalTileCoordinate.Origin, orientation)).Direction.Equals(new TileVector(1, 0))));
        BuildingModel Add(GlobalTileCoordinate position) => map.CreateBuilding(wire, new GlobalTileTransform(position, rotation), null);
        // Local tiles (3,6), (4,6) and (5,6) of the platform chunk, the same tiles IsFreshPlatform
        // checks.
        GlobalTileCoordinate left = origin.ToOrigin_G() + new TileVector(3, 6), center = left + new TileVector(1, 0), right = center + new TileVector(1, 0);
        void VerifyTopology(bool joined)
        {
            if (!simulator.TryFindTileSimulation(left, out var first) || first is not ConnectableSignalNetwork leftNetwork || !simulator.TryFindTileSimulation(right, out var second) || second is not ConnectableSignalNetwork rightNetwork || ReferenceEquals(first, second) != joined) throw new InvalidOperationException("拆线或接线后的信号线路拓扑不符。");
            // Whether joined or split, each end's network must occupy exactly the one platform
            // chunk.
            if (leftNetwork.NumOccupiedChunks != 1 || leftNetwork.GetOccupiedChunk(0) != origin || rightNetwork.NumOccupiedChunks != 1 || rightNetwork.GetOccupiedChunk(0) != origin) throw new InvalidOperationException("拆线或接线后的信号线路区块不符。");
        }
        Add(left); var removedStub = Add(center); Add(right); VerifyTopology(true);
        map.DeleteBuilding(removedStub.Id);
        if (simulator.TryFindTileSimulation(center, out _)) throw new InvalidOperationException("拆线后仍能找到已删除的信号节点。");
        VerifyTopology(false); Add(center); VerifyTopology(true);
        map.DeleteIsland(created.Id);
        if (map.IslandCount != originalIslands || map.BuildingCount != originalBuildings || simulator.TryFindTileSimulation(left, out _) || simulator.TryFindTileSimulation(center, out _) || simulator.TryFindTileSimulation(right, out _)) throw new InvalidOperationException("整平台删除后仍留有信号节点或世界对象。");
        log.LogInfo("[blueprint benchmark] 已核对信号线路的断开、重新接通与整平台注销。");
    }

    internal static bool IsFreshPlatform(IslandLayoutQuery layout)
    {
        // Checks the three test tiles at x 3 to 5 on row 6. All three must be buildable and carry
        // no notch flag.
        for (short x = 3; x <= 5; x++)
        {
            var local = new IslandTileCoordinate(x, 6);
            // 玩家数据的缺口是普通可建筑方块；只排除平台边界或保留缺口。
            if (!layout.IsValidAndBuildableTile_I(local) || layout.GetNotchFlag_I(local).HasValue) return false;
        }
        return true;
    }
}
