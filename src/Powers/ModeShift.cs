/*
 * A counter buff that turns TheGuardian into its defensive mode after it takes enough unblocked
 * damage. The power keeps a running damage total in its internal data. When that total reaches
 * Amount, the Guardian gains block, the threshold rises, and the Guardian's next move is forced to
 * its defensive move state. While the Guardian is already in defensive mode, no damage is counted.
 */
using BaseLib.Abstracts;
using WelteVik.WelteVikCode.Monsters;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Powers;

public class ModeShift : WelteVikPower
{
    private const int _blockOnShift = 20;
    private const int _thresholdEscalation = 10;

    public override PowerType Type => PowerType.Buff;

    public override PowerStackType StackType => PowerStackType.Counter;

    public override bool ShouldScaleInMultiplayer => true;

    /// <summary>
    /// Shows how much damage is left before the shift, never less than zero. For example, with
    /// Amount 30 and 12 damage taken, it shows 18.
    /// </summary>
    public override int DisplayAmount => (int)Math.Max(decimal.Zero, Amount - GetInternalData<Data>().damageTaken);

    protected override object InitInternalData() => new Data();

    private class Data
    {
        public decimal damageTaken;
    }

    public override async Task AfterDamageReceived(
        PlayerChoiceContext choiceContext,
        Creature target,
        DamageResult result,
        ValueProp props,
        Creature? dealer,
        CardModel? cardSource)
    {
        // Hits that are fully blocked, or that land on another creature, do not count toward the
        // shift.
        if (target != Owner || result.WasFullyBlocked) return;
        if (Owner.Monster is not TheGuardian guardian || guardian.IsDefensiveMode) return;
        if (guardian.DefensiveModeState is not MoveState defensiveMode) return;

        Data data = GetInternalData<Data>();
        data.damageTaken += result.UnblockedDamage;
        InvokeDisplayAmountChanged();

        // Reaching the threshold exactly is enough, because the check is not strict. With Amount
        // 30, a total of 30 triggers the shift.
        if (data.damageTaken < Amount) return;

        Flash();
        // The total is reset before the threshold rises, so the next shift needs the full new
        // Amount. For example, 30 becomes 40.
        data.damageTaken = 0;
        SetAmount(Amount + _thresholdEscalation);
        await CreatureCmd.GainBlock(Owner, _blockOnShift, ValueProp.Unpowered, null, false);
        guardian.IsDefensiveMode = true;
        // The defensive flag is set before the move is swapped, so damage taken from here on
        // returns early at the IsDefensiveMode check.
        guardian.SetMoveImmediate(defensiveMode, true);
    }
}
