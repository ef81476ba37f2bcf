using BaseLib.Abstracts;
using BaseLib.Utils;
using WelteVik.WelteVikCode.Cards;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.RelicPools;

namespace WelteVik.WelteVikCode.Relics;

/// Kappa's relic that hands out Fallen Comrades, the way The Shining hands out its axe.
[Pool(typeof(SharedRelicPool))]
public sealed class FearTheReaper : WelteVikRelic
{
    private const int _cardsToAdd = 1;
    private const string _cardCountKey = "Cards";
    private const string _cardNameKey = "CardName";

    public override RelicRarity Rarity => RelicRarity.Token;

    public override bool HasUponPickupEffect => true;

    protected override IEnumerable<DynamicVar> CanonicalVars =>
    [
        new IntVar(_cardCountKey, _cardsToAdd),
        new StringVar(_cardNameKey, ModelDb.Card<FallenComrades>().Title)
    ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
    [
        HoverTipFactory.FromCard<FallenComrades>()
    ];

    public override async Task AfterObtained()
    {
        // The loop count comes from the Cards var, so the text and the number added always agree.
        for (int i = 0; i < DynamicVars[_cardCountKey].IntValue; i++)
        {
            await CardPileCmd.Add(Owner.RunState.CreateCard<FallenComrades>(Owner), PileType.Deck, CardPilePosition.Bottom);
        }
    }
}
