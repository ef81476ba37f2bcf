/*
 * On pickup, puts JohnnysAxe cards on top of the owner's deck and then adds HeresJohnny curses to
 * it. The counts and both card titles are exposed as dynamic variables for the relic's text. Hover
 * tips for both cards are shown with the relic. Both loops read their counts from DynamicVars, so
 * the constants here drive both the text and the effect.
 */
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
using MegaCrit.Sts2.Core.Nodes.CommonUi;

namespace WelteVik.WelteVikCode.Relics;

[Pool(typeof(SharedRelicPool))]
public sealed class TheShining : WelteVikRelic
{
    private const int _axesToAdd = 1;
    private const int _cursesToAdd = 1;
    private const string _axeCountKey = "Axes";
    private const string _curseCountKey = "Curses";
    private const string _axeNameKey = "AxeName";
    private const string _curseNameKey = "CurseName";

    public override RelicRarity Rarity => RelicRarity.Token;

    public override bool HasUponPickupEffect => true;

    protected override IEnumerable<DynamicVar> CanonicalVars =>
    [
        new IntVar(_axeCountKey, _axesToAdd),
        new IntVar(_curseCountKey, _cursesToAdd),
        new StringVar(_axeNameKey, ModelDb.Card<JohnnysAxe>().Title),
        new StringVar(_curseNameKey, ModelDb.Card<HeresJohnny>().Title)
    ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
    [
        HoverTipFactory.FromCard<JohnnysAxe>(),
        HoverTipFactory.FromCard<HeresJohnny>()
    ];

    public override async Task AfterObtained()
    {
        for (int i = 0; i < DynamicVars[_axeCountKey].IntValue; i++)
        {
            // The card is created through the run state for the owner and placed at the top of the
            // deck pile.
            CardPile? targetPile = await CardPileCmd.Add(
                Owner.RunState.CreateCard<JohnnysAxe>(Owner),
                PileType.Deck,
                CardPilePosition.Top);
            // Uses the pile returned by Add to preview the new card for two seconds in a
            // horizontal layout. The pile is treated as non-null.
            CardCmd.PreviewCardPileAdd(targetPile!, duration: 2f, style: CardPreviewStyle.HorizontalLayout);
        }

        for (int i = 0; i < DynamicVars[_curseCountKey].IntValue; i++)
        {
            // Curses go through the dedicated curse helper rather than a plain pile add, and only
            // after every axe has been added.
            await CardPileCmd.AddCurseToDeck<HeresJohnny>(Owner);
        }
    }
}
