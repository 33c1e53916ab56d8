/*
 * Harmony patches on island modification, per-building renderer cache clearing and chunk cache
 * clearing all share one per-thread set. Begin installs a fresh set for a large transaction. End,
 * run as a finalizer, restores the previous set, so nested transactions unwind and an exception
 * still restores it. While a set is active, ClearNearbyChunks replaces the per-building clear with
 * a clear of the chunk drawers around each building tile. ClearChunkOnce then lets each drawer's
 * ClearCache run only on its first call.
 */
using System.Collections.Generic;
using System.Reflection;
using Core.Collections.Disposables;
using Game.Core.Coordinates;
using Game.Core.Rendering.Islands.Chunks;
using HarmonyLib;

namespace Shapez2Performance;

// 大粘贴会把建筑登记拆成多批，游戏逐批清空相同渲染块。大事务期间
// 每个渲染块只清一次；渲染器、更新次序和建筑数据边界都不改变。
internal static class PlatformRenderInvalidation
{
    internal const string DisableArgument = "--jallelio-perf-original-platform-render-cache";
    /// <summary>
    /// A transaction counts as large with at least 32 placements or at least 32 deletions. For
    /// example, 31 placed and 31 deleted does not.
    /// </summary>
    private const int MinimumPlatforms = 32;
    /// <summary>
    /// Each thread sees its own set; null means no batching is active.
    /// </summary>
    [System.ThreadStatic] private static HashSet<IslandChunkStaticBuildingsDrawer> _cleared;

    internal static void Install(Harmony harmony)
    {
        var patch = typeof(PlatformRenderInvalidation);
        var transaction = Method(typeof(ActionModifyIsland), "ExecuteInternal");
        var entityCache = Method(typeof(IslandStaticBuildingsDrawer), "ClearRendererCache");
        var chunk = Method(typeof(IslandChunkStaticBuildingsDrawer), "ClearCache");
        harmony.Patch(entityCache, prefix: new HarmonyMethod(patch, nameof(ClearNearbyChunks)));
        harmony.Patch(chunk, prefix: new HarmonyMethod(patch, nameof(ClearChunkOnce)));
        harmony.Patch(transaction, prefix: new HarmonyMethod(patch, nameof(Begin)), finalizer: new HarmonyMethod(patch, nameof(End)));
    }

    private static MethodInfo Method(System.Type type, string name) => AccessTools.DeclaredMethod(type, name) ?? throw new System.MissingMethodException(type.FullName, name);

    private static void Begin(ActionModifyIsland.Payload ___Data, out HashSet<IslandChunkStaticBuildingsDrawer> __state)
    {
        // 只有大事务会把建筑批次拆成重复写同一渲染 chunk 的多批。
        // 小事务继续走原版 dirty 标记，避免普通编辑额外保留处理集合。
        __state = _cleared;
        _cleared = ___Data.Place.Count >= MinimumPlatforms || ___Data.Delete.Count >= MinimumPlatforms ? new HashSet<IslandChunkStaticBuildingsDrawer>() : null;
    }

    private static void End(HashSet<IslandChunkStaticBuildingsDrawer> __state) => _cleared = __state;

    /// <summary>
    /// Returning false skips the original ClearCache. With no set active, the original always runs.
    /// </summary>
    private static bool ClearChunkOnce(IslandChunkStaticBuildingsDrawer __instance) => _cleared == null || _cleared.Add(__instance);

    private static bool ClearNearbyChunks(BuildingModel __0, DisposableDictionary<GlobalChunkCoordinate, IslandChunkStaticBuildingsDrawer> ___Cache)
    {
        if (_cleared == null) return true;
        var transform = __0.Transform;
        foreach (var tile in ((IEntityDefinition)__0.Definition).CustomData.Get<IBuildingConnectorData>().Tiles)
        {
            var center = tile.ToGlobal(ref transform);
            // 建筑的玩法引用是一格；世界线宽度不同，相邻投影仍可能跨入同一区块。
            var min = (center + new TileVector(-1, -1)).ToChunkCoordinate();
            var max = (center + new TileVector(1, 1)).ToChunkCoordinate();
            for (int x = min.x; x <= max.x; x++)
            for (int y = min.y; y <= max.y; y++)
            {
                var coordinate = new GlobalChunkCoordinate(x, y, min.z);
                if (___Cache.TryGetValue(coordinate, out var drawer)) drawer.ClearCache();
            }
        }
        // False skips the game's own renderer-cache clear for this building, since the nearby
        // chunks were already handled above.
        return false;
    }
}
