/*
 * Colorless ancient power card costing 3 (2 when upgraded) that grants Intangible equal to a
 * counter starting at 0. While the card sits in a combat pile, each death that is not prevented
 * adds 1 to that counter through the PowerAmount var. So the amount applied grows with the deaths
 * seen during the fight. The card text reads the counter, the step and the Intangible title from
 * its vars.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace WelteVik.WelteVikCode.Cards;

[Pool(typeof(ColorlessCardPool))]
public class FallenComrades() : WelteVikCard(3, CardType.Power, CardRarity.Ancient, TargetType.Self)
{
    /// <summary>
    /// Starts at zero, so playing the card before any death applies Intangible with amount 0.
    /// </summary>
    private const int _powerAmount = 0;
    private const int _powerAmountIncreaseBy = 1;
    private const int _energyUpgrade = 1;
    
    private const string _powerAmountKey = "PowerAmount";
    private const string _powerAmountIncreaseByKey = "PowerAmountIncreaseBy";
    private const string _powerKey = "PowerName";

    protected override IEnumerable<DynamicVar> CanonicalVars =>
        [
            new PowerVar<IntangiblePower>(_powerAmountKey, _powerAmount),
            new IntVar(_powerAmountIncreaseByKey, _powerAmountIncreaseBy),
            new StringVar(_powerKey, ModelDb.Power<IntangiblePower>().Title.GetFormattedText())
        ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
        [HoverTipFactory.FromPower<IntangiblePower>()];

    /// <summary>
    /// This runs for any creature's death; the creature and the source are not inspected.
    /// </summary>
    public override Task AfterDeath(PlayerChoiceContext choiceContext, Creature creature, CardModel? source, bool wasRemovalPrevented, float deathAnimLength)
    {
        if(wasRemovalPrevented)
        {
            return Task.CompletedTask;
        } 

        // The pattern fails when Pile is null or not a combat pile, so deaths then leave the
        // counter unchanged.
        if(Pile is not { IsCombatPile: true })
        {
            return Task.CompletedTask;
        }
        // Each counted death raises the var by 1. For example, after three deaths the next play
        // applies 3 Intangible.
        DynamicVars[_powerAmountKey].UpgradeValueBy(DynamicVars[_powerAmountIncreaseByKey].IntValue);
        return Task.CompletedTask;
    }

    protected override async Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play)
    {
        await PowerCmd.Apply<IntangiblePower>(choiceContext, Owner.Creature, DynamicVars[_powerAmountKey].BaseValue, Owner.Creature, this);
    }

    protected override void OnUpgrade()
    {
        // Lowers the cost from 3 to 2.
        EnergyCost.UpgradeBy(-_energyUpgrade);
    }
}
