using BaseLib.Abstracts;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.ValueProps;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.Models.RelicPools;

namespace WelteVik.WelteVikCode.Relics;

[Pool(typeof(SharedRelicPool))]
public sealed class PerfectCounter : WelteVikRelic
{
    public override RelicRarity Rarity => RelicRarity.Shop;

    public override async Task BeforeDamageReceived(
        PlayerChoiceContext choiceContext,
        Creature target,
        decimal amount,
        ValueProp props,
        Creature? dealer,
        MegaCrit.Sts2.Core.Models.CardModel? cardSource)
    {
        // Only hits on the owner with a dealer trigger, and only powered attacks or Omnislice.
        if (dealer == null || target != Owner.Creature || (!props.IsPoweredAttack() && cardSource is not Omnislice)) return;
        // An enemy hit on the owner triggers only when the owner's block equals the incoming amount
        // exactly; non-enemy dealers skip this check. Block is read before the hit lands.
        if (Owner.Creature.Block != amount && dealer.IsEnemy) return;

        Flash();
        // Returns the same amount as unblockable damage, for example 12 incoming against 12 block
        // sends 12 back.
        await CreatureCmd.Damage(choiceContext, dealer, amount, ValueProp.Unblockable | ValueProp.Unpowered, target);
    }
}
