/*
 * Whenever an attack card is played, this power deals Amount unpowered damage to the creature of
 * the player who played it, with the owner as the source. The power does not check which player
 * played the card.
 */
using BaseLib.Abstracts;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Powers;

public class SharpHide : WelteVikPower
{
    public override PowerType Type => PowerType.Buff;

    public override PowerStackType StackType => PowerStackType.Counter;

    public override async Task AfterCardPlayed(PlayerChoiceContext choiceContext, CardPlay cardPlay)
    {
        if (cardPlay.Card.Type != CardType.Attack) return;

        Flash();
        await CreatureCmd.Damage(choiceContext, cardPlay.Player.Creature, Amount, ValueProp.Unpowered, Owner);
    }
}
