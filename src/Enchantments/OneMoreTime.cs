/*
 * An attack-only enchantment that counts kills made by its card and adds one play for every five
 * counted. The count is marked as a saved property. Each kill also increments the enchantment on
 * the card's deck version, so kills made by a combat copy carry over to the deck card.
 * EnchantPlayCount reads the count whenever the play count is asked for.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelteVik.WelteVikCode.Cards;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Enchantments;

public sealed class OneMoreTime : WelteVikEnchantment
{
    private const int _fatalsRequired = 5;
    private const int _replayAddCount = 1;

    private const string _fatalsKey = "Fatals";
    private const string _replayAddKey = "ReplayAdd";

    /// <summary>
    /// Backing field for Fatals; it is written only through the setter, which asserts that the
    /// instance is mutable.
    /// </summary>
    private int _fatals;

    protected override IEnumerable<DynamicVar> CanonicalVars =>
        [
            new IntVar(_fatalsKey, _fatalsRequired),
            new IntVar(_replayAddKey, _replayAddCount),
        ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
        [
            HoverTipFactory.Static(StaticHoverTip.ChangePlay),
            HoverTipFactory.Static(StaticHoverTip.Retain),
        ];

    private int FatalsRequired => DynamicVars[_fatalsKey].IntValue;

    private int ReplayAdd => DynamicVars[_replayAddKey].IntValue;

    public override bool CanEnchantCardType(CardType cardType)
        => cardType == CardType.Attack;
    public override bool ShowAmount => true;

    public override int DisplayAmount => Fatals;

    [SavedProperty]
    public int Fatals
    {
        get => _fatals;
        set
        {
            AssertMutable();
            _fatals = value;
        }
    }
    
    public override int EnchantPlayCount(int originalPlayCount)
    {
        // Integer division counts only whole milestones. For example, with 12 fatals and 5
        // required, 12 / 5 = 2, so a base of 1 play becomes 1 + 2 × 1 = 3. The divisor comes from
        // the Fatals var and must not be zero.
        return originalPlayCount + (Fatals / FatalsRequired) * ReplayAdd;
    }

    public override Task AfterDamageGiven(
        PlayerChoiceContext choiceContext,
        Creature? dealer,
        DamageResult result,
        ValueProp props,
        Creature? target,
        CardModel? cardSource)
    {
        // Only kills caused by this enchantment's own card count. Other damage, and hits that
        // leave the target alive, are ignored.
        if (cardSource != Card || !result.WasTargetKilled)
        {
            return Task.CompletedTask;
        }

        // target is assumed non-null once a kill is reported. The kill counts only if every power
        // on the target allows the death to trigger fatal effects; a target with no powers passes,
        // because All is true on an empty set.
        if (!target!.Powers.All(p => p.ShouldOwnerDeathTriggerFatal()))
        {
            return Task.CompletedTask;
        }

        RecordFatal();
        return Task.CompletedTask;
    }

    private void RecordFatal()
    {
        Fatals++;

        // A combat copy's deck version holds a separate OneMoreTime instance, so both are
        // incremented. The reference check stops an instance that is its own deck version from
        // being counted twice.
        if (Card.DeckVersion?.Enchantment is OneMoreTime deckVersion && deckVersion != this)
        {
            deckVersion.Fatals++;
        }
    }
}
