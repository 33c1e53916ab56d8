/*
 * Builds an annotated island blueprint straight from an import candidate, as a replacement for the
 * writer's own Write. Buildings are grouped by their parent island index, and their definitions
 * are resolved through the writer's private EntityResolver, with each definition id looked up
 * once. Whenever a case cannot be handled, the whole candidate goes back to writer.Write. Those
 * cases are: no islands, a writer that is not exactly BlueprintWriter, a null resolver, a building
 * without a valid island index, or a definition that cannot be resolved.
 */
using System.Collections.Generic;
using Game.Core.Logic;
using HarmonyLib;

namespace Shapez2Performance;

internal static class PlatformBlueprintWriter
{
    /// <summary>
    /// Reads the writer's private field by name through a field reference created once for the
    /// class.
    /// </summary>
    private static readonly AccessTools.FieldRef<
        Game.Core.Blueprint.Importer.Writing.BlueprintWriter, IEntityResolver>
        EntityResolver = AccessTools.FieldRefAccess<
            Game.Core.Blueprint.Importer.Writing.BlueprintWriter,
            IEntityResolver>("EntityResolver");

    internal static Game.Core.Blueprint.IAnnotatedBlueprint Write(
        Game.Core.Blueprint.Importer.Writing.IBlueprintWriter writer,
        Game.Core.Blueprint.Importer.BlueprintCandidate candidate,
        Game.Core.Blueprint.IBlueprintMetadata metadata)
    {
        // The exact type comparison sends subclasses through their own Write, and it also makes
        // the cast below valid.
        if (candidate.CandidateIslands.Count == 0 ||
            writer.GetType() != typeof(
                Game.Core.Blueprint.Importer.Writing.BlueprintWriter))
        {
            return writer.Write(candidate, metadata);
        }

        IEntityResolver resolver = EntityResolver(
            (Game.Core.Blueprint.Importer.Writing.BlueprintWriter)writer);
        if (resolver == null)
        {
            return writer.Write(candidate, metadata);
        }

        // Cache keyed by definition id. For example, 500 buildings sharing one id cost a single
        // TryGetDefinition call.
        var buildingDefinitions =
            new Dictionary<BuildingDefinitionId, IBuildingDefinition>();
        // One list per candidate island, created lazily; a slot left null means that island has no
        // buildings.
        var buildingsByIsland = new List<Game.Core.Blueprint.BuildingBlueprint.Entry>[
            candidate.CandidateIslands.Count];
        foreach (Game.Core.Blueprint.Importer.BuildingCandidateData
            building in candidate.CandidateBuildings)
        {
            // The uint cast turns a negative index into a huge value, so one comparison rejects
            // both ends. For example, -1 becomes 4294967295, which is not below Length.
            if (!building.ParentIslandIndex.HasValue ||
                (uint)building.ParentIslandIndex.Value >=
                (uint)buildingsByIsland.Length)
            {
                // Any partly built groups are dropped and the writer redoes the whole candidate.
                return writer.Write(candidate, metadata);
            }

            if (!buildingDefinitions.TryGetValue(
                    building.DefinitionId, out IBuildingDefinition? definition))
            {
                if (!resolver.TryGetDefinition(building.DefinitionId,
                        out definition))
                {
                    return writer.Write(candidate, metadata);
                }

                buildingDefinitions.Add(building.DefinitionId, definition);
            }

            var entry = new Game.Core.Blueprint.BuildingBlueprint.Entry(
                definition,
                building.Transform.Position,
                building.Transform.Rotation,
                building.Configuration);
            (buildingsByIsland[building.ParentIslandIndex.Value] ??= [])
                .Add(entry);
        }

        // Islands keep the same indexes as CandidateIslands, which the buildings' parent indexes
        // refer to.
        var islands = new Game.Core.Blueprint.IslandBlueprint.Entry[
            buildingsByIsland.Length];
        for (int i = 0; i < islands.Length; i++)
        {
            Game.Core.Blueprint.Importer.IslandCandidateData candidateIsland =
                candidate.CandidateIslands[i];
            if (!resolver.TryGetDefinition(
                    candidateIsland.DefinitionId, out IIslandDefinition? definition))
            {
                return writer.Write(candidate, metadata);
            }

            List<Game.Core.Blueprint.BuildingBlueprint.Entry>? buildingEntries =
                buildingsByIsland[i];
            // An island without buildings gets a null BuildingBlueprint rather than an empty one.
            Game.Core.Blueprint.BuildingBlueprint? buildings = buildingEntries == null
                ? null
                : new Game.Core.Blueprint.BuildingBlueprint(buildingEntries);
            islands[i] = new Game.Core.Blueprint.IslandBlueprint.Entry(
                definition,
                candidateIsland.Transform.Position,
                candidateIsland.Transform.Rotation,
                candidateIsland.Configuration,
                buildings);
        }

        // The metadata is passed through unchanged.
        return new Game.Core.Blueprint.AnnotatedIslandBlueprint(
            new Game.Core.Blueprint.IslandBlueprint(islands), metadata);
    }
}
