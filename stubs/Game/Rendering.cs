// Stand-in for the game's static building renderer: each platform's drawer keeps a drawer per chunk,
// a building change clears the chunk drawers under it, and a cleared drawer rebuilds when next drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core.Collections.Disposables;

namespace Game.Core.Rendering.Islands.Chunks
{
    public sealed class IslandChunkStaticBuildingsDrawer : IDisposable
    {
        private bool _valid;
        /// <summary>Clears since the counts were reset, and the drawers they hit.</summary>
        public static long Clears { get; private set; }
        public static HashSet<IslandChunkStaticBuildingsDrawer> Cleared { get; } = new();
        public static long Rebuilds { get; private set; }

        public static void ResetCounts()
        {
            Clears = 0;
            Cleared.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearCache()
        {
            Clears++;
            Cleared.Add(this);
            _valid = false;
        }

        public void Draw()
        {
            if (_valid) return;
            Rebuilds++;
            _valid = true;
        }

        public void Dispose() => _valid = false;
    }

    /// <summary>A platform's buildings, drawn chunk by chunk.</summary>
    public sealed class IslandStaticBuildingsDrawer : IDisposable
    {
        private readonly DisposableDictionary<GlobalChunkCoordinate, IslandChunkStaticBuildingsDrawer> Cache = new();

        public IslandStaticBuildingsDrawer(IslandModel island)
        {
            foreach (var chunk in island.Chunks()) Cache.Add(chunk, new IslandChunkStaticBuildingsDrawer());
        }

        /// <summary>Clears every chunk drawer within a tile of the building's tiles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearRendererCache(BuildingModel building)
        {
            var transform = building.Transform;
            foreach (var tile in building.Definition.CustomData.Get<IBuildingConnectorData>().Tiles)
            {
                var center = tile.ToGlobal(ref transform);
                var min = (center + new TileVector(-1, -1)).ToChunkCoordinate();
                var max = (center + new TileVector(1, 1)).ToChunkCoordinate();
                for (var x = min.x; x <= max.x; x++)
                for (var y = min.y; y <= max.y; y++)
                    if (Cache.TryGetValue(new GlobalChunkCoordinate(x, y, min.z), out var drawer)) drawer.ClearCache();
            }
        }

        public void Draw()
        {
            foreach (var drawer in Cache.Values) drawer.Draw();
        }

        public void Dispose() => Cache.Dispose();
    }

    /// <summary>The map's static buildings: a drawer per platform, cleared as buildings change.</summary>
    public sealed class StaticMapRenderer
    {
        private readonly Dictionary<IslandModel, IslandStaticBuildingsDrawer> _drawers = new();

        public StaticMapRenderer(global::Map map)
        {
            map.OnIslandCreated += island => _drawers[island] = new IslandStaticBuildingsDrawer(island);
            map.OnBeforeIslandRemoved += island =>
            {
                if (_drawers.Remove(island, out var drawer)) drawer.Dispose();
            };
            map.OnBuildingChanged += (building, _) =>
            {
                if (_drawers.TryGetValue(building.Island, out var drawer)) drawer.ClearRendererCache(building);
            };
        }

        public void Draw()
        {
            foreach (var drawer in _drawers.Values) drawer.Draw();
        }
    }
}
