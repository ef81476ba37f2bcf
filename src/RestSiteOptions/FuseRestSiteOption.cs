/*
 * Lets the player pick two cards from the deck at a rest site, takes them out of the deck and adds
 * one Polymerization holding both at the bottom. If fewer than two cards are picked, OnSelect
 * returns false and the deck stays as it was.
 */
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Localization;

namespace WelteVik.WelteVikCode.RestSiteOptions;

/// Fusion Gate's rest-site option: two deck cards become one Polymerization holding both.
public class FuseRestSiteOption(Player player) : RestSiteOption(player)
{
    private const int _cardsToFuse = 2;

    public override string OptionId => "FUSE";

    public override string IconPath => "fuse.png".RestSiteOptionImagePath();

    public override async Task<bool> OnSelect()
    {
        CardSelectorPrefs prefs = new(new LocString("rest_site_ui", "OPTION_FUSE.prompt"), _cardsToFuse);
        var cards = (await CardSelectCmd.FromDeck(Owner, prefs)).ToList();
        // Fewer than two picked cards leave the deck as it is.
        if (cards.Count < _cardsToFuse) return false;

        foreach (var card in cards)
        {
            // The picked cards leave the deck before the fused card is made, so Polymerization
            // takes their place rather than sitting beside them.
            Owner.Deck.RemoveInternal(card);
        }

        var fused = Owner.RunState.CreateCard<Polymerization>(Owner);
        fused.SetContents(cards[0], cards[1]);
        await CardPileCmd.Add(fused, PileType.Deck, CardPilePosition.Bottom);
        return true;
    }
}
