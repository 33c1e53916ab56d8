// Stand-in for the game's smaller assemblies: each forwards the types that the plugin names under that
// assembly to the one game stand-in assembly.
using System.Runtime.CompilerServices;

#if GAME_ORCHESTRATION
[assembly: TypeForwardedTo(typeof(GameSessionOrchestrator))]
#elif GAME_INTERACTION
[assembly: TypeForwardedTo(typeof(EntityPlacementRunner))]
[assembly: TypeForwardedTo(typeof(BuildingBlueprintProcessor))]
[assembly: TypeForwardedTo(typeof(EntityPlacementDrawer))]
[assembly: TypeForwardedTo(typeof(Game.Interaction.EntitiesPlacement.LazyEventMapLayout))]
[assembly: TypeForwardedTo(typeof(Game.Interaction.EntitiesPlacement.BlueprintPlacement.IslandBlueprintProcessor))]
[assembly: TypeForwardedTo(typeof(Game.Interaction.EntitiesPlacement.BlueprintPlacement.BlueprintCachedDataProcessor))]
#elif GAME_CORE_MAP_SIMULATION
[assembly: TypeForwardedTo(typeof(Simulator))]
[assembly: TypeForwardedTo(typeof(SimulationStateContainer))]
[assembly: TypeForwardedTo(typeof(Game.Core.Map.Simulation.Clustering.SimulationGraph))]
[assembly: TypeForwardedTo(typeof(Game.Core.Map.Simulation.Clustering.SimulationCluster))]
#elif GAME_CORE_BLUEPRINT_IMPORTER
[assembly: TypeForwardedTo(typeof(Game.Core.Blueprint.Importer.BlueprintImporter))]
[assembly: TypeForwardedTo(typeof(Game.Core.Blueprint.Importer.Deserialization.BlueprintDeserializer))]
[assembly: TypeForwardedTo(typeof(Game.Core.Blueprint.Importer.Writing.BlueprintWriter))]
#elif GAME_CORE_MAP
[assembly: TypeForwardedTo(typeof(Map))]
[assembly: TypeForwardedTo(typeof(MapLayout))]
#elif GAME_CORE_MAP_MODEL
[assembly: TypeForwardedTo(typeof(Game.Core.Map.Model.MapModel))]
#elif GAME_CONTENT
[assembly: TypeForwardedTo(typeof(SignalNetworkSystem))]
#endif
