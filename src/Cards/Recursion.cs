/*
 * Defines a Defect common skill costing 1, or 0 once upgraded, that evokes the front orb and then
 * channels that same orb back. It shows the Evoke and Channel hover tips and has no dynamic
 * variables.
 */
namespace WelteVik.WelteVikCode.Cards;

[BaseLib.Utils.Pool(typeof(MegaCrit.Sts2.Core.Models.CardPools.DefectCardPool))]
public class Recursion : WelteVikCard
{
    private const int _energyUpgrade = 1;

    public Recursion() : base(
        cost: 1,
        type: MegaCrit.Sts2.Core.Entities.Cards.CardType.Skill,
        rarity: MegaCrit.Sts2.Core.Entities.Cards.CardRarity.Common,
        target: MegaCrit.Sts2.Core.Entities.Cards.TargetType.Self
        )
    { }

    protected override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.Localization.DynamicVars.DynamicVar> CanonicalVars =>
        [];

    protected override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.HoverTips.IHoverTip> ExtraHoverTips =>
    [
        MegaCrit.Sts2.Core.HoverTips.HoverTipFactory.Static(MegaCrit.Sts2.Core.HoverTips.StaticHoverTip.Evoke),
        MegaCrit.Sts2.Core.HoverTips.HoverTipFactory.Static(MegaCrit.Sts2.Core.HoverTips.StaticHoverTip.Channel)
    ];

    protected override async System.Threading.Tasks.Task OnPlay(MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext, MegaCrit.Sts2.Core.Entities.Cards.CardPlay play)
    {
        // With no orbs there is nothing to evoke or rechannel, so the play does nothing.
        if (Owner.PlayerCombatState.OrbQueue.Orbs.Count == 0) return;

        // The orb is read from the front of the queue before EvokeNext runs, so the channel step
        // reuses the same orb instance that was evoked.
        MegaCrit.Sts2.Core.Models.OrbModel orbToChannel = Owner.PlayerCombatState.OrbQueue.Orbs[0];
        await MegaCrit.Sts2.Core.Commands.OrbCmd.EvokeNext(choiceContext, Owner, true);
        await MegaCrit.Sts2.Core.Commands.OrbCmd.Channel(choiceContext, orbToChannel, Owner);
    }

    protected override void OnUpgrade() => EnergyCost.UpgradeBy(-_energyUpgrade);
}
