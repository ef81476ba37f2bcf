/*
 * Replaces one specific kind of card reward with one offer from each character card pool. The
 * reward must be for the owner, come from source Other, carry NoCost and NoUpgrade, and lack
 * IsHealingOrb. For each matching reward, every pool that can offer a card is asked for a single
 * card, and the collected picks replace the original options.
 */
using BaseLib.Abstracts;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.RelicPools;
using MegaCrit.Sts2.Core.Runs;

namespace WelteVik.WelteVikCode.Relics;

[Pool(typeof(SharedRelicPool))]
public sealed class GottaCatchEmAll : WelteVikRelic
{
    public override RelicRarity Rarity => RelicRarity.Token;

    public override bool TryModifyCardRewardOptions(
        Player player,
        List<CardCreationResult> cardRewardOptions,
        CardCreationOptions creationOptions)
    {
        if (Owner != player) return false;
        if (creationOptions.Source != CardCreationSource.Other) return false;
        if (!creationOptions.Flags.HasFlag(CardCreationFlags.NoCost)) return false;
        if (!creationOptions.Flags.HasFlag(CardCreationFlags.NoUpgrade)) return false;
        // If options carrying IsHealingOrb, like the ones built below, reach this hook again, this
        // test rejects them.
        if (creationOptions.Flags.HasFlag(CardCreationFlags.IsHealingOrb)) return false;

        List<CardCreationResult> picks = new();
        foreach (CardPoolModel pool in ModelDb.AllCharacterCardPools)
        {
            CardCreationResult? pick = CreateOfferFrom(player, pool, creationOptions);
            if (pick != null) picks.Add(pick);
        }

        // If no pool yields a card, the original options are left untouched and false is returned.
        if (picks.Count == 0) return false;

        // Clearing and refilling the same list changes the rewards the caller sees.
        cardRewardOptions.Clear();
        cardRewardOptions.AddRange(picks);
        return true;
    }

    private CardCreationResult? CreateOfferFrom(Player player, CardPoolModel pool, CardCreationOptions creationOptions)
    {
        // Each offer is limited to one pool but keeps the original source, rarity odds and pool
        // filter.
        CardCreationOptions options = new CardCreationOptions([pool], creationOptions.Source, creationOptions.RarityOdds, creationOptions.CardPoolFilter)
            .WithFlags(CardCreationFlags.NoRarityModification | CardCreationFlags.IsHealingOrb);

        // Pools with no possible card for this player are skipped before the factory is called.
        if (!options.GetPossibleCards(player).Any()) return null;

        CardModel? card = CardFactory.CreateForReward(player, 1, options).FirstOrDefault()?.Card;
        if (card == null) return null;

        CardCreationResult result = new(card);
        // Marks the card as modified by this relic.
        result.ModifyCard(card, this);

        return result;
    }
}
