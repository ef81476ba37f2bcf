/*
 * Appends the Kappa ancient to the ancient list that two acts, Underdocks and Overgrowth, return
 * from GetUnlockedAncients, using Harmony postfixes that wrap the game's result. A prefix on
 * BeforeEventStarted sets the owner's current HP to zero before any WelteVikAncient event starts,
 * but only in the first act while the player stands on the map's starting point.
 */
using HarmonyLib;
using WelteVik.WelteVikCode.Relics;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using System.Linq;

namespace WelteVik.WelteVikCode.Ancients;

/// Offers the custom ancient alongside the vanilla ones in the acts patched here.
internal static class Act1AncientPatch
{
    /// <summary>
    /// Append is lazy, so Kappa is added after the vanilla entries each time the returned sequence
    /// is enumerated.
    /// </summary>
    private static IEnumerable<AncientEventModel> WithKappa(IEnumerable<AncientEventModel> ancients) =>
        ancients.Append(ModelDb.AncientEvent<KappaTheAncient>());

    [HarmonyPatch(typeof(Underdocks), nameof(Underdocks.GetUnlockedAncients))]
    internal static class UnderdocksPatch
    {
        [HarmonyPostfix]
        private static IEnumerable<AncientEventModel> AddKappa(IEnumerable<AncientEventModel> __result) => WithKappa(__result);
    }

    [HarmonyPatch(typeof(Overgrowth), nameof(Overgrowth.GetUnlockedAncients))]
    internal static class OvergrowthPatch
    {
        [HarmonyPostfix]
        private static IEnumerable<AncientEventModel> AddKappa(IEnumerable<AncientEventModel> __result) => WithKappa(__result);
    }

    /// Empties the player's HP before one of this mod's ancient events starts on the first act's starting point.
    [HarmonyPatch(typeof(AncientEventModel), nameof(AncientEventModel.BeforeEventStarted))]
    internal static class RunStartRitualPatch
    {
        [HarmonyPrefix]
        private static void EmptyHpFirst(AncientEventModel __instance, bool isPreFinished)
        {
            // Pre-finished events, ancients not derived from WelteVikAncient and events with no
            // owner are left unchanged.
            if (isPreFinished || __instance is not WelteVikAncient || __instance.Owner is not { } player)
                return;

            var runState = player.RunState;
            // Only act index 0 at the starting map point qualifies, so ancients met later in the
            // run leave HP alone.
            if (runState.CurrentActIndex != 0 || runState.CurrentMapCoord != runState.Map.StartingMapPoint.coord)
                return;

            player.Creature.SetCurrentHpInternal(0m);
        }
    }
}
