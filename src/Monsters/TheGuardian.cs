/*
 * Defines a monster with two move cycles and a mode flag. On entering the room it gets ModeShift
 * with a threshold of 30. Its state machine starts at CHARGING_UP and loops through charge, bash,
 * steam and whirlwind. DEFENSIVE_MODE is the follow-up of no state and is exposed through
 * DefensiveModeState for outside code to switch into. That branch sets the defensive flag and
 * sprite and applies SharpHide, then rolls and twin-slams, clears both, and rejoins the loop at
 * WHIRLWIND. Damage and amounts are picked by ascension level.
 */
using BaseLib.Abstracts;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.MonsterMoves.Intents;
using MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine;
using MegaCrit.Sts2.Core.ValueProps;
using WelteVik.WelteVikCode.Powers;

namespace WelteVik.WelteVikCode.Monsters;

public class TheGuardian : WelteVikMonster
{
    /// <summary>
    /// HP is fixed because the maximum equals the minimum. The ToughEnemies ascension level chooses
    /// between 250 and 240.
    /// </summary>
    public override int MinInitialHp => AscensionHelper.GetValueIfAscension(AscensionLevel.ToughEnemies, 250, 240);
    public override int MaxInitialHp => MinInitialHp;
    protected override string DefaultSpriteState => "attack_mode";
    protected override IEnumerable<string> SpriteStates => ["defensive_mode"];
    protected override float VisualScale => 0.7f;

    private int ModeShiftThreshold => 30;
    /// <summary>
    /// Each DeadlyEnemies pair is chosen by whether that ascension applies, e.g. 15 or 9 block for
    /// charging up.
    /// </summary>
    private int ChargingUpAmount => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 15, 9);
    private int FierceBashDamage => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 36, 32);
    private int VentSteamAmount => 2;
    private int WhirlwindDamage => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 6, 5);
    /// <summary>
    /// Whirlwind deals its damage four times, so 5 per hit comes to 20 in total and 6 per hit to
    /// 24.
    /// </summary>
    private int WhirlwindRepeat => 4;
    private int DefensiveModeAmount => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 4, 3);
    private int RollAttackDamage => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 10, 9);
    private int TwinSlamDamage => AscensionHelper.GetValueIfAscension(AscensionLevel.DeadlyEnemies, 9, 8);
    private int TwinSlamRepeat => 2;

    private bool _isDefensiveMode;
    public bool IsDefensiveMode
    {
        get => _isDefensiveMode;
        // Keeps the sprite in step with the flag: true shows defensive_mode, and false clears the
        // override with null.
        set
        {
            AssertMutable();
            _isDefensiveMode = value;
            SpriteState = value ? "defensive_mode" : null;
        }
    }

    /// <summary>
    /// Holds the defensive-mode state built in GenerateMoveStateMachine. No other state's follow-up
    /// points to it, so this is the only handle to it.
    /// </summary>
    private MonsterMoveStateMachine.MoveState _defensiveModeState;
    public MonsterMoveStateMachine.MoveState DefensiveModeState
    {
        get => _defensiveModeState;
        private set
        {
            AssertMutable();
            _defensiveModeState = value;
        }
    }

    public override async Task AfterAddedToRoom()
    {
        // Base setup runs first, then the creature applies ModeShift to itself.
        await base.AfterAddedToRoom();
        await PowerCmd.Apply<ModeShift>(new ThrowingPlayerChoiceContext(), Creature, ModeShiftThreshold, Creature, null);
    }

    protected override MonsterMoveStateMachine GenerateMoveStateMachine()
    {
        var chargingUp = new MonsterMoveStateMachine.MoveState("CHARGING_UP", ChargingUpMove, new DefendIntent());
        var fierceBash = new MonsterMoveStateMachine.MoveState("FIERCE_BASH", FierceBashMove, new SingleAttackIntent(FierceBashDamage));
        var ventSteam = new MonsterMoveStateMachine.MoveState("VENT_STEAM", VentSteamMove, new DebuffIntent(true));
        var whirlwind = new MonsterMoveStateMachine.MoveState("WHIRLWIND", WhirlwindMove, new MultiAttackIntent(WhirlwindDamage, WhirlwindRepeat));
        var defensiveMode = new MonsterMoveStateMachine.MoveState("DEFENSIVE_MODE", DefensiveModeMove, new BuffIntent());
        var rollAttack = new MonsterMoveStateMachine.MoveState("ROLL_ATTACK", RollAttackMove, new SingleAttackIntent(RollAttackDamage));
        var twinSlam = new MonsterMoveStateMachine.MoveState("TWIN_SLAM", TwinSlamMove, new MultiAttackIntent(TwinSlamDamage, TwinSlamRepeat));

        chargingUp.FollowUpState = fierceBash;
        fierceBash.FollowUpState = ventSteam;
        ventSteam.FollowUpState = whirlwind;
        whirlwind.FollowUpState = chargingUp;
        defensiveMode.FollowUpState = rollAttack;
        rollAttack.FollowUpState = twinSlam;
        twinSlam.FollowUpState = whirlwind;
        DefensiveModeState = defensiveMode;

        // Every state must be listed here, including the otherwise unreachable defensive one.
        // chargingUp is the start state.
        List<MonsterMoveStateMachine.MonsterState> states = [chargingUp, fierceBash, ventSteam, whirlwind, defensiveMode, rollAttack, twinSlam];

        return new MonsterMoveStateMachine(states, chargingUp);
    }

    private async Task ChargingUpMove(IReadOnlyList<Creature> targets)
    {
        await CreatureCmd.GainBlock(Creature, ChargingUpAmount, ValueProp.Move, null, false);
    }

    private async Task FierceBashMove(IReadOnlyList<Creature> targets)
    {
        await DamageCmd.Attack(FierceBashDamage)
            .FromMonster(this)
            .WithHitFx("vfx/vfx_attack_slash")
            .Execute(null);
    }

    private async Task VentSteamMove(IReadOnlyList<Creature> targets)
    {
        // Weak and Vulnerable are applied in turn, 2 stacks each, to all of the move's targets.
        await PowerCmd.Apply<WeakPower>(new ThrowingPlayerChoiceContext(), targets, VentSteamAmount, Creature, null);
        await PowerCmd.Apply<VulnerablePower>(new ThrowingPlayerChoiceContext(), targets, VentSteamAmount, Creature, null);
    }

    private async Task WhirlwindMove(IReadOnlyList<Creature> targets)
    {
        await DamageCmd.Attack(WhirlwindDamage)
            .WithHitCount(WhirlwindRepeat)
            .FromMonster(this)
            .WithHitFx("vfx/vfx_attack_slash")
            .Execute(null);
    }

    private async Task DefensiveModeMove(IReadOnlyList<Creature> targets)
    {
        IsDefensiveMode = true;
        await PowerCmd.Apply<SharpHide>(new ThrowingPlayerChoiceContext(), Creature, DefensiveModeAmount, Creature, null);
    }

    private async Task RollAttackMove(IReadOnlyList<Creature> targets)
    {
        await DamageCmd.Attack(RollAttackDamage)
            .FromMonster(this)
            .WithHitFx("vfx/vfx_attack_slash")
            .Execute(null);
    }

    private async Task TwinSlamMove(IReadOnlyList<Creature> targets)
    {
        // Two hits of 8, or 9 under DeadlyEnemies, for 16 or 18 in total.
        await DamageCmd.Attack(TwinSlamDamage)
            .WithHitCount(TwinSlamRepeat)
            .FromMonster(this)
            .WithHitFx("vfx/vfx_attack_slash")
            .Execute(null);
        // After both hits, SharpHide is removed and the mode flag is cleared, closing the branch
        // that DefensiveModeMove started. The follow-up then returns to WHIRLWIND.
        await PowerCmd.Remove<SharpHide>(Creature);
        IsDefensiveMode = false;
    }
}
