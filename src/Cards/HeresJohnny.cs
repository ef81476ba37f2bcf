/*
 * Unplayable curse tied to JohnnysAxe. Each JohnnysAxe its owner finishes playing raises this
 * card's cost by 1 for the combat. On entering combat, it also catches up on axe plays already in
 * the combat history. While it is in the owner's hand, ShouldPlay refuses that owner's other cards
 * unless they are auto-played.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Combat.History.Entries;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Localization.DynamicVars;

namespace WelteVik.WelteVikCode.Cards;

[Pool(typeof(CurseCardPool))]
public class HeresJohnny() : WelteVikCard(0, CardType.Curse, CardRarity.Token, TargetType.None)
{
    private const int _energyCostIncrease = 1;
    
    private const string _axeNameKey = "AxeName";

    public override IEnumerable<CardKeyword> CanonicalKeywords => [CardKeyword.Unplayable];

    protected override IEnumerable<DynamicVar> CanonicalVars =>
        [
            new EnergyVar(_energyCostIncrease),
            new StringVar(_axeNameKey, ModelDb.Card<JohnnysAxe>().Title)
        ];

        protected override IEnumerable<IHoverTip> ExtraHoverTips =>
        [
            HoverTipFactory.FromCard<JohnnysAxe>()
        ];

    public override int MaxUpgradeLevel => 0;

    protected override bool ShouldGlowRedInternal => true;

    public override Task AfterCardEnteredCombat(CardModel card)
    {
        // Only this card's own entry counts, and clones skip the catch-up.
        if(card != this || IsClone)
        {
            return Task.CompletedTask;
        }

        // Counts this owner's finished JohnnysAxe plays so far. For example, two earlier axe plays
        // give count 2, so the cost rises by 2 × 1 = 2.
        var count = CombatManager.Instance.History.CardPlaysFinished.Count(e =>
            e.CardPlay.Card.Owner == Owner && e.CardPlay.Card is JohnnysAxe);

        EnergyCost.AddThisCombat(count * DynamicVars.Energy.IntValue);
        return Task.CompletedTask;
    }

    public override Task AfterCardPlayed(PlayerChoiceContext choiceContext, CardPlay cardPlay)
    {
        // Only the owner's axe plays raise the cost; each one adds the Energy var's 1 for this
        // combat.
        if (cardPlay.Card.Owner != Owner || cardPlay.Card is not JohnnysAxe)
        {
            return Task.CompletedTask;
        }
        
        EnergyCost.AddThisCombat(DynamicVars.Energy.IntValue);

        return Task.CompletedTask;
    }

    /// <summary>
    /// This is checked for every card play. Other players' cards always pass, and so does
    /// everything while this curse is not in hand. HeresJohnny cards pass too. Otherwise only
    /// auto-plays (any type other than None) return true, so the owner's manual plays are refused.
    /// </summary>
    public override bool ShouldPlay(CardModel card, AutoPlayType autoPlayType)
    {
        if (card.Owner != Owner)
        {
            return true;
        }

        if (Pile is not { Type: PileType.Hand })
        {
            return true;
        }

        if (card is HeresJohnny)
        {
            return true;
        }

        return autoPlayType != AutoPlayType.None;
    }
}
