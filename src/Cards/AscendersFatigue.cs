/*
 * Curse with cost -1 that, each time it is drawn, applies AscendersFatigueStrength and
 * AscendersFatigueDexterity to its owner with an amount of 1 each. It is a token in the curse pool
 * that modifiers and in-combat effects never generate. It cannot be upgraded and always glows red.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BaseLib.Utils;
using WelteVik.WelteVikCode.Powers;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Localization.DynamicVars;

namespace WelteVik.WelteVikCode.Cards;

[Pool(typeof(CurseCardPool))]
public sealed class AscendersFatigue() : WelteVikCard(-1, CardType.Curse, CardRarity.Token, TargetType.None)
{
    private const int _statLoss = 1;

    public override bool CanBeGeneratedByModifiers => false;

    public override bool CanBeGeneratedInCombat => false;

    public override int MaxUpgradeLevel => 0;

    protected override bool ShouldGlowRedInternal => true;

    /// <summary>
    /// These vars are read back as DynamicVars.Strength and DynamicVars.Dexterity in
    /// AfterCardDrawn. StrengthPower and DexterityPower only supply names and tooltips; the applied
    /// powers are the AscendersFatigue types.
    /// </summary>
    protected override IEnumerable<DynamicVar> CanonicalVars =>
        [
            new PowerVar<StrengthPower>(_statLoss),
            new PowerVar<DexterityPower>(_statLoss),
        ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
        [
            HoverTipFactory.FromPower<StrengthPower>(),
            HoverTipFactory.FromPower<DexterityPower>(),
        ];

    public override async Task AfterCardDrawn(PlayerChoiceContext choiceContext, CardModel card, bool fromHandDraw)
    {
        // The hook runs for every drawn card, so only this card's own draw goes on. fromHandDraw
        // is not checked, so any kind of draw applies the powers.
        if (card != this)
        {
            return;
        }

        // The owner's creature is both the target and the applier, and this card is the source.
        await PowerCmd.Apply<AscendersFatigueStrength>(choiceContext, Owner.Creature, DynamicVars.Strength.BaseValue, Owner.Creature, this);
        await PowerCmd.Apply<AscendersFatigueDexterity>(choiceContext, Owner.Creature, DynamicVars.Dexterity.BaseValue, Owner.Creature, this);
    }
}
