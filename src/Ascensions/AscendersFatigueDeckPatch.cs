/*
 * After the game applies ascension effects to a player, swaps every Ascenders Bane in the deck for
 * a single Ascenders Fatigue card when that ascension level is active.
 */
using System.Linq;

namespace WelteVik.WelteVikCode.Ascensions;

[HarmonyLib.HarmonyPatch(typeof(MegaCrit.Sts2.Core.Entities.Ascension.AscensionManager), nameof(MegaCrit.Sts2.Core.Entities.Ascension.AscensionManager.ApplyEffectsTo))]
static class AscendersFatigueDeckPatch
{
    [HarmonyLib.HarmonyPostfix]
    static void ReplaceAscendersBane(
        MegaCrit.Sts2.Core.Entities.Ascension.AscensionManager __instance,
        MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        if (!__instance.HasLevel(AscendersFatigue.Ascension)) return;

        // ToList copies the matches first, so removing them does not change the deck while it is
        // being enumerated.
        foreach (var card in player.Deck.Cards
                     .Where(c => c is MegaCrit.Sts2.Core.Models.Cards.AscendersBane)
                     .ToList())
        {
            player.Deck.RemoveInternal(card, silent: true);
        }

        var fatigue = player.RunState.CreateCard<Cards.AscendersFatigue>(player);
        fatigue.FloorAddedToDeck = 1;
        player.Deck.AddInternal(fatigue, silent: true);
    }
}
