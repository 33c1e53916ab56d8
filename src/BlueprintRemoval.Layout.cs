using System.Collections.Generic;
using Game.Core.Coordinates;
using Game.Core.Map;
using HarmonyLib;

namespace Shapez2Performance {
    internal static partial class BlueprintRemoval {
        private static readonly AccessTools.FieldRef<MapLayout, Dictionary<GlobalTileCoordinate, BuildingModel>> Tiles =
            AccessTools.FieldRefAccess<MapLayout, Dictionary<GlobalTileCoordinate, BuildingModel>>("Tiles");

        /// <summary>
        /// Prefix on MapLayout.RemoveBuilding. While a bulk removal deletes a platform, every building
        /// removed from that layout belongs to the platform going away, so the building leaves the tile
        /// index and its platform as the original removal does, but the platform's layers are not
        /// recounted after each one. Any other removal runs the original.
        /// </summary>
        private static bool RemoveFromIsland(MapLayout __instance, BuildingModel __0) {
            if (_deletingLayout == null || !ReferenceEquals(__instance, _deletingLayout)) {
                return true;
            }
            Tiles(__instance).Remove(__0.Transform.Position);
            __0.Island.Buildings.Remove(__0);
            return false;
        }
    }
}
