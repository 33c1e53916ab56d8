/*
 * Keeps placement-preview caches in step with research progress. Attach wraps the island-unlock
 * placement rule in a cache keyed by island definition, and it hooks a change counter onto the
 * mode's research progress manager. Refresh, called later, compares that counter with the value it
 * last handled. When research has changed, it empties the wrapper's cache and the blueprint
 * processor's cached data list, and marks the processor as not computed so it rebuilds. The
 * counter lives in a weak table keyed by the progress manager, so every instance attached to the
 * same manager shares one registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Interaction.EntitiesPlacement;
using Game.Interaction.EntitiesPlacement.BlueprintPlacement;
using HarmonyLib;

namespace Shapez2Performance;

internal sealed class PlatformPreviewResearch
{
    /// <summary>
    /// One counter per progress manager. The weak table drops an entry once its manager is
    /// collected, and GetValue in Attach creates and registers the counter only on the first
    /// request.
    /// </summary>
    private static readonly ConditionalWeakTable<ResearchUnlockProgressManager, ResearchRevision> Revisions = new();
    private static readonly AccessTools.FieldRef<BaseMapInteractionMode, ResearchUnlockProgressManager> Progress = AccessTools.FieldRefAccess<BaseMapInteractionMode, ResearchUnlockProgressManager>("Progress");
    private static readonly AccessTools.FieldRef<GeneralIslandPlacementRulesProcessor, IIslandPlacementRequirement[]> Requirements = AccessTools.FieldRefAccess<GeneralIslandPlacementRulesProcessor, IIslandPlacementRequirement[]>("IslandPlacementRequirements");
    /// <summary>
    /// Refresh writes through this ref and Computed together, so the processor sees an empty cache
    /// that is also not yet computed.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlueprintCachedDataProcessor, List<ICachedBlueprintData>> CachedData = AccessTools.FieldRefAccess<BlueprintCachedDataProcessor, List<ICachedBlueprintData>>("CachedData");
    private static readonly AccessTools.FieldRef<BlueprintCachedDataProcessor, bool> Computed = AccessTools.FieldRefAccess<BlueprintCachedDataProcessor, bool>("Computed");
    private readonly BlueprintCachedDataProcessor _buildings;
    private readonly ResearchRevision _revision;
    private readonly CachedPlatformUnlock _platforms;
    /// <summary>
    /// The counter value already handled. It starts at the value seen in the constructor, so the
    /// first Refresh does nothing unless research changed after Attach.
    /// </summary>
    private int _lastRevision;

    internal static PlatformPreviewResearch Attach(IInteractionMode mode, ModularEntityPlacer<Game.Placement.Data.FlatPlacementData> placer)
    {
        // This is an exact type match, so subclasses of BaseMapInteractionMode get null, as does a
        // placer without a blueprint cache processor.
        if (mode.GetType() != typeof(BaseMapInteractionMode)) return null;
        var buildings = placer.PlacementProcessors.OfType<BlueprintCachedDataProcessor>().FirstOrDefault();
        if (buildings == null) return null;
        CachedPlatformUnlock platforms = null;
        var islands = placer.PlacementProcessors.OfType<GeneralIslandPlacementRulesProcessor>().FirstOrDefault();
        if (islands != null)
        {
            var rules = Requirements(islands);
            // Only the first rule of exactly this type is replaced, in place inside the
            // processor's own array, so the processor calls the wrapper from then on. Without such
            // a rule, _platforms stays null and Refresh skips it.
            int index = Array.FindIndex(rules, rule => rule.GetType() == typeof(IslandUnlockedPlacementRequirement));
            if (index >= 0)
            {
                platforms = new CachedPlatformUnlock(rules[index]);
                rules[index] = platforms;
            }
        }
        var revision = Revisions.GetValue(Progress((BaseMapInteractionMode)mode), progress => new ResearchRevision(progress));
        return new PlatformPreviewResearch(buildings, revision, platforms);
    }

    private PlatformPreviewResearch(BlueprintCachedDataProcessor buildings, ResearchRevision revision, CachedPlatformUnlock platforms)
    {
        _buildings = buildings;
        _revision = revision;
        _lastRevision = revision.Value;
        _platforms = platforms;
    }

    internal bool Refresh()
    {
        // Example: two research events move the counter from 4 to 6. One Refresh catches up to 6
        // and clears once; later calls return false until the counter moves again.
        if (_lastRevision == _revision.Value) return false;
        _lastRevision = _revision.Value;
        // 清本项目的缓存，而不调用游戏的建筑刷新，确保预览演练时缓存键没有变化。
        _platforms?.Clear();
        CachedData(_buildings).Clear();
        Computed(_buildings) = false;
        return true;
    }

    private sealed class ResearchRevision
    {
        internal int Value { get; private set; }
        /// <summary>
        /// Every OnChanged notification bumps the counter. Nothing here unregisters the lambda.
        /// </summary>
        internal ResearchRevision(ResearchUnlockProgressManager progress) => progress.OnChanged.Register(() => Value++);
    }

    private sealed class CachedPlatformUnlock : IIslandPlacementRequirement
    {
        private readonly IIslandPlacementRequirement _original;
        /// <summary>
        /// Keyed only by definition, so two islands with the same definition share one answer. For
        /// a key already cached, the map and position of later calls are ignored.
        /// </summary>
        private readonly Dictionary<IIslandDefinition, bool> _byDefinition = new();
        internal CachedPlatformUnlock(IIslandPlacementRequirement original) => _original = original;
        public bool Check(IMapModel map, IslandDescriptor island)
        {
            if (!_byDefinition.TryGetValue(island.Definition, out var unlocked))
            {
            // 这是游戏返回的解锁状态；这里只把同一个只读答案转换为同类定义无法分辨时的缓存查询。
                unlocked = _original.Check(map, island);
                _byDefinition.Add(island.Definition, unlocked);
            }
            return unlocked;
        }
        internal void Clear() => _byDefinition.Clear();
    }
}
