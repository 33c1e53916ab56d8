/*
 * Draws detailed building previews for platform blueprints being placed, on top of the regular
 * placement drawer. SetPlacement attaches a Detail to a drawer, ClearPlacement detaches it, and
 * the Draw postfix asks that Detail to render. A Detail waits until the cursor has been still for
 * 150 ms and no drag, confirm or cancel is in progress. It then builds a cached list of building
 * draw data, either for every platform of a small single-copy blueprint or only for the single
 * platform under the cursor. BenchmarkSample, when set, replaces the cursor and records how many
 * buildings were drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Game.Core.Blueprint;
using Game.Core.Coordinates;
using Game.Core.Rendering;
using Game.Hud.Cursor;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace Shapez2Performance;

internal static class PlatformDetailPreview
{
    /// <summary>
    /// Weak keys let an entry disappear together with its drawer even if ClearPlacement is never
    /// called.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityPlacementDrawer, Detail> Active = [];
    /// <summary>
    /// This is 150 ms in Stopwatch ticks; multiplying before dividing keeps precision. With a
    /// frequency of 10,000,000, it comes to 1,500,000 ticks.
    /// </summary>
    private static readonly long QuietTicks = Stopwatch.Frequency * 150L / 1000L;
    internal const int CompactPlatforms = 16;
    internal const int CompactBuildings = 2504;
    internal const int HoverBuildings = 1000;
    private const int MaximumBuildingLod = 3;
    private const float CursorToleranceSquared = 4f;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(EntityPlacementDrawer), nameof(EntityPlacementDrawer.Draw)),
            postfix: new HarmonyMethod(typeof(PlatformDetailPreview), nameof(Draw)));
    }

    /// <summary>
    /// GetValue reuses the drawer's existing Detail or creates one, so repeated calls update it in
    /// place.
    /// </summary>
    internal static void SetPlacement(
        EntityPlacementDrawer drawer,
        Game.Placement.Data.IFlatPlacementData layout,
        BlueprintPlacementInput<GlobalChunkCoordinate> input,
        PlatformFootprintPreview.PlatformBlueprintData blueprint,
        int copies)
        => Active.GetValue(drawer, _ => new()).SetPlacement(layout, input, blueprint, copies);

    internal static void ClearPlacement(EntityPlacementDrawer drawer)
        => Active.Remove(drawer);

    internal static PreviewSample? BenchmarkSample { get; set; }

    internal sealed class PreviewSample
    {
        internal GlobalChunkCoordinate Cursor;
        internal int DrawnBuildings;
    }

    private static void Draw(
        EntityPlacementDrawer __instance,
        FrameDrawOptions __0,
        Core.Logging.ILogger ___Logger)
    {
        if (!Active.TryGetValue(__instance, out var detail))
        {
            return;
        }

        try
        {
            detail.Draw(__0);
        }
        catch (Exception error)
        {
            // A failing preview is detached so it is not retried every frame, and the error goes
            // to the drawer's logger when that logger has an exception channel.
            Active.Remove(__instance);
            ___Logger.Exception?.LogException(error);
        }
    }

    private sealed class Detail
    {
        private readonly List<SmartBuildingBlueprintRenderer.DrawData> _drawData = [];
        private readonly List<IslandPlacement> _hovered = new(1);
        private Game.Placement.Data.IFlatPlacementData _layout = null!;
        private BlueprintPlacementInput<GlobalChunkCoordinate> _input;
        private PlatformFootprintPreview.PlatformBlueprintData _blueprint = null!;
        private long _placementCount;
        private bool _compact;
        private bool _ready;
        private GlobalChunkCoordinate _lastChunk;
        private float2 _quietCursor;
        private long _quietSince;

        internal void SetPlacement(
            Game.Placement.Data.IFlatPlacementData layout,
            BlueprintPlacementInput<GlobalChunkCoordinate> input,
            PlatformFootprintPreview.PlatformBlueprintData blueprint,
            int copies)
        {
            _layout = layout;
            _input = input;
            _blueprint = blueprint;
            // The product is computed as long so that entries times copies cannot overflow int.
            _placementCount = (long)blueprint.Blueprint.Entries.Length * copies;
            // Compact mode needs one copy, at most 16 placements and at most 2504 buildings. For
            // example, 10 entries with 1 copy and 2000 buildings is compact, but the same
            // blueprint with 2 copies is not.
            _compact = copies == 1
                && _placementCount <= CompactPlatforms
                && blueprint.Blueprint.BuildingCount <= CompactBuildings;
            // Clearing _ready forces the draw list to be rebuilt for the new placement.
            _ready = false;
            _quietSince = Stopwatch.GetTimestamp();
        }

        internal void Draw(FrameDrawOptions options)
        {
            var sample = BenchmarkSample;
            if (sample != null)
            {
                // The count is zeroed first so that any early return reports no buildings drawn.
                sample.DrawnBuildings = 0;
            }

            var now = Stopwatch.GetTimestamp();
            // A coarse building LOD, or any drag, confirm or cancel, restarts the quiet timer and
            // hides the details.
            if (options.LOD.BuildingLOD > MaximumBuildingLod
                || _input.StartedDragging
                || _input.Confirmed
                || _input.Cancelled)
            {
                _quietSince = now;
                return;
            }

            var viewport = options.Viewport;
            // The benchmark pins the cursor at the origin, so it never counts as moving.
            float2 cursor = sample != null
                ? default
                : viewport.CursorScreenPosition;
            // Moving more than 2 pixels (the square root of 4) restarts the wait.
            if (math.distancesq(cursor, _quietCursor) > CursorToleranceSquared)
            {
                _quietCursor = cursor;
                _quietSince = now;
            }
            if (now - _quietSince < QuietTicks)
            {
                return;
            }

            // Compact mode keeps the default chunk, so after the first build the list is reused
            // wherever the cursor goes.
            var chunk = default(GlobalChunkCoordinate);
            if (!_compact)
            {
                if (sample != null)
                {
                    chunk = sample.Cursor;
                }
                else if (!ScreenUtils.TryGetChunkCoordinate(viewport, ref cursor, ref chunk))
                {
                    return;
                }
            }

            // The list is rebuilt only for a new placement or when the hovered chunk changes;
            // otherwise the cached data is drawn again.
            if (!_ready || !_lastChunk.Equals(chunk))
            {
                _lastChunk = chunk;
                _drawData.Clear();
                if (_compact)
                {
                    foreach (var island in _layout.Islands)
                    {
                        AddBuildings(island, CompactBuildings);
                    }
                }
                else
                {
                    _hovered.Clear();
                    // Details are shown only when exactly one platform lies at the chunk.
                    if (_layout.TryGetIslandPlacementsAt(chunk, _hovered) && _hovered.Count == 1)
                    {
                        AddBuildings(_hovered[0], HoverBuildings);
                    }
                }

                _ready = true;
            }

            if (_drawData.Count == 0)
            {
                return;
            }

            SmartBuildingBlueprintRenderer.Draw(options, _drawData, null);
            if (sample != null)
            {
                sample.DrawnBuildings = _drawData.Count;
            }
        }

        private void AddBuildings(IslandPlacement island, int limit)
        {
            var placementIndex = island.PlacementIndex;
            // Indices outside the placed range are ignored, and the modulo then maps each copy
            // back to its blueprint entry. Example: 4 entries and 3 copies give indices 0–11, and
            // index 9 uses entry 1.
            if (placementIndex < 0 || placementIndex >= _placementCount)
            {
                return;
            }

            var entries = _blueprint.Blueprint.Entries;
            placementIndex %= entries.Length;
            var buildings = entries[placementIndex].BuildingBlueprint;
            // Platforms with no buildings, or with more buildings than the caller's limit, are
            // skipped.
            if (buildings == null || buildings.BuildingCount > limit)
            {
                return;
            }

            var rotation = _input.Rotation;
            var mirrorPrimary = _input.MirroredAcrossPrimaryAxis;
            var mirrorSecondary = _input.MirroredAcrossSecondaryAxis;
            var offset = island.Descriptor.Transform.Position.ToOrigin_G();
            // The platform origin is shifted for rotation and mirroring before buildings are
            // placed relative to it; Rotate180 receives both shifts.
            if (rotation == GridRotation.RotateCW || rotation == GridRotation.Rotate180)
            {
                offset += new TileVector(19, 0);
            }
            if (rotation == GridRotation.RotateCCW || rotation == GridRotation.Rotate180)
            {
                offset += new TileVector(0, 19);
            }

            if (mirrorPrimary)
            {
                offset += new TileVector(0, 19).Rotate(rotation);
            }
            if (mirrorSecondary)
            {
                offset += new TileVector(19, 0).Rotate(rotation);
            }
            var transform = new GlobalTileTransform(offset, rotation);

            // Per-building allowability is shown only if the layout is affordable and this
            // platform will be placed; otherwise every building draws as Allowed.
            var feedback = _layout.CanAfford
                && island.PlacementAllowability.WillBePlaced();
            var allowability = _blueprint.BuildingAllowability;
            // BuildingAllowability is read as a flat array in which this entry's buildings start
            // at BuildingOffsets[placementIndex], one slot per building in Entries order.
            var index = _blueprint.BuildingOffsets[placementIndex];
            foreach (var entry in buildings.Entries)
            {
                var definition = entry.Definition;
                var origin = entry.Tile_L;
                var buildingRotation = entry.Rotation;
                // Each building is mirrored the same way as the platform before its local
                // transform is moved into global space.
                if (mirrorPrimary)
                {
                    BuildingBlueprintProcessor.MirrorBuildingPrimaryAxis(
                        ref definition, ref origin, ref buildingRotation);
                }
                if (mirrorSecondary)
                {
                    BuildingBlueprintProcessor.MirrorBuildingSecondaryAxis(
                        ref definition, ref origin, ref buildingRotation);
                }
                var buildingTransform = new LocalTileTransform(origin, buildingRotation)
                    .ToGlobal(ref transform);
                var status = feedback
                    ? allowability[index]
                    : PlacementAllowability.Allowed;
                _drawData.Add(new(definition, ref buildingTransform, status));
                index++;
            }
        }
    }

}
