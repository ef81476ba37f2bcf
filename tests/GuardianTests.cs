/*
 * Tests for the Guardian boss. FightTheGuardian starts its encounter directly at a chosen
 * ascension. Tests then end turns to step its move state machine, or damage it to drive the
 * ModeShift counter into defensive mode and back. Move reads the current state id, and Sprite
 * reads the texture path of the body on its combat node. Wound deals damage from the player that
 * block can absorb.
 */
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;
using WelteVik.WelteVikCode.Encounters;
using WelteVik.WelteVikCode.Monsters;
using WelteVik.WelteVikCode.Powers;

namespace WelteVik.Tests;

public class GuardianTests
{
    private static async Task<(RunState run, Creature creature, TheGuardian guardian)> FightTheGuardian(int ascension = 0)
    {
        var run = await Game.Run(ascension);
        await run.Fight(ModelDb.Encounter<TheGuardianBoss>());
        var creature = Game.Enemies.Single();
        // The monster is cast to TheGuardian so that tests can read its moves and mode.
        return (run, creature, (TheGuardian)creature.Monster!);
    }

    private static string Move(TheGuardian guardian) => guardian.MoveStateMachine!.Current.Id;

    /// <summary>
    /// The creature's node is found in NCombatRoom by entity, so a change of mode shows in the
    /// texture path.
    /// </summary>
    private static string Sprite(Creature creature) =>
        ((Sprite2D)NCombatRoom.Instance!.CreatureNodes.Single(n => n.Entity == creature).Visuals.GetCurrentBody()!).Texture!.ResourcePath;

    /// <summary>
    /// Unlike Game.Hit this is not Unblockable, so block absorbs part of it, and the player is the
    /// dealer.
    /// </summary>
    private static Task Wound(Creature creature, decimal amount) =>
        CreatureCmd.Damage(Game.Context, creature, amount, ValueProp.Unpowered, Game.Me.Creature);

    [Fact]
    public async Task TheGuardianBossIsAFirstActBossWithItsOwnGuardian()
    {
        // RunWhere finds a seed whose act boss is this encounter, so the boss map point holds it.
        var run = await Game.RunWhere(r => r.Act.BossEncounter is TheGuardianBoss);
        var boss = ModelDb.Encounter<TheGuardianBoss>();
        Assert.Contains(boss, ModelDb.Act<Overgrowth>().AllBossEncounters);
        Assert.Contains(boss, ModelDb.Act<Underdocks>().AllBossEncounters);
        Assert.DoesNotContain(boss, ModelDb.Act<Hive>().AllBossEncounters);
        Assert.DoesNotContain(boss, ModelDb.Act<Summit>().AllBossEncounters);
        Assert.Equal("event:/music/act1_boss_ceremonial_beast", boss.CustomBgm);
        // A null custom background leaves the room on the act's scene, which is checked after
        // entering below.
        Assert.Null(boss.CustomEncounterBackground(run.Act, new Rng(1, "background")));

        await run.Fight(run.Map.BossMapPoint);
        var guardian = Assert.IsType<TheGuardian>(Game.Enemies.Single().Monster);
        Assert.True(guardian.IsMutable);
        Assert.Equal(run.Act.BackgroundScene, ((CombatRoom)run.CurrentRoom!).Background.ScenePath);
    }

    [Fact]
    public async Task TheGuardianRunsItsAttackCycle()
    {
        // Each tuple holds the ascension, the max HP, the block after turn 0, and the HP the
        // player loses to turn 1's bash.
        foreach (var (ascension, hp, block, bash) in new[] { (0, 240, 9, 32), (3, 250, 15, 36) })
        {
            var (_, creature, guardian) = await FightTheGuardian(ascension);
            Assert.Equal(hp, creature.MaxHp);
            Assert.Equal(30m, creature.GetPower<ModeShift>()!.Amount);
            List<string> moves = [];
            // Each turn the move is read before EndTurn, which runs that move and advances to the
            // next.
            for (var turn = 0; turn < 5; turn++)
            {
                moves.Add(Move(guardian));
                var playerHp = Game.Me.Creature.CurrentHp;
                await CombatManager.Instance.EndTurn();
                if (turn == 0) Assert.Equal(block, creature.Block);
                if (turn == 1) Assert.Equal(bash, playerHp - Game.Me.Creature.CurrentHp);
                // The third move leaves 2 Weak and 2 Vulnerable on the player.
                if (turn == 2) Assert.Equal((2m, 2m), (Game.Me.Creature.GetPower<WeakPower>()!.Amount, Game.Me.Creature.GetPower<VulnerablePower>()!.Amount));
            }
            // After five turns the cycle is back at CHARGING_UP.
            Assert.Equal(["CHARGING_UP", "FIERCE_BASH", "VENT_STEAM", "WHIRLWIND", "CHARGING_UP"], moves);
        }
    }

    [Fact]
    public async Task ModeShiftCountsUnblockedDamageAndShiftsAtItsThreshold()
    {
        var (_, creature, guardian) = await FightTheGuardian();
        var shift = creature.GetPower<ModeShift>()!;
        // Trace: the 5 block absorbs the first 5, so the counter falls only by the 20 that gets
        // through, leaving 30 - 20 = 10.
        await CreatureCmd.GainBlock(creature, 5, ValueProp.None, null, false);
        await Wound(creature, 5);
        await Wound(creature, 20);
        Assert.Equal(10, shift.DisplayAmount);

        // 15 more passes the remaining 10, so the Guardian shifts: block becomes 20, the threshold
        // rises from 30 to 40, and the counter resets to 40.
        await Wound(creature, 15);
        Assert.Equal((20m, 40m, 40), (creature.Block, shift.Amount, shift.DisplayAmount));
        Assert.True(guardian.IsDefensiveMode);
        Assert.Equal("DEFENSIVE_MODE", Move(guardian));
        Assert.EndsWith("the_guardian/defensive_mode.png", Sprite(creature));
        // A hit taken in defensive mode leaves the counter at 40.
        await creature.Hit(25);
        Assert.Equal(40, shift.DisplayAmount);
    }

    [Fact]
    public async Task TheDefensiveCycleEndsBackInAttackModeAtWhirlwind()
    {
        var (_, creature, guardian) = await FightTheGuardian(2);
        // Exactly 30 reaches the threshold and shifts at once.
        await Wound(creature, 30);
        List<string> moves = [];
        for (var turn = 0; turn < 3; turn++)
        {
            moves.Add(Move(guardian));
            await CombatManager.Instance.EndTurn();
            // At ascension 2, SharpHide stays at 4 for the first two turns.
            if (turn < 2) Assert.Equal(4m, creature.GetPower<SharpHide>()!.Amount);
        }
        Assert.Equal(["DEFENSIVE_MODE", "ROLL_ATTACK", "TWIN_SLAM"], moves);
        Assert.Null(creature.GetPower<SharpHide>());
        Assert.False(guardian.IsDefensiveMode);
        Assert.EndsWith("the_guardian/attack_mode.png", Sprite(creature));
        // After TWIN_SLAM the Guardian is back in attack mode, and its next move is WHIRLWIND, not
        // CHARGING_UP.
        Assert.Equal("WHIRLWIND", Move(guardian));
        await Wound(creature, 10);
        // The threshold stays at 40 after the cycle, so 10 damage leaves 30.
        Assert.Equal(30, creature.GetPower<ModeShift>()!.DisplayAmount);
    }

    [Fact]
    public async Task SharpHideHurtsThePlayerOncePerAttackCard()
    {
        var (run, creature, _) = await FightTheGuardian();
        // Thirty damage shifts it, and ending the turn runs its DEFENSIVE_MODE move, after which
        // it carries SharpHide.
        await Wound(creature, 30);
        await CombatManager.Instance.EndTurn();
        // Energy is set back to 99 after the turn change so that costs cannot block the plays.
        Game.Pcs.Energy = 99;
        var hp = Game.Me.Creature.CurrentHp;
        await (await run.InHand<Strike>()).Play(creature);
        Assert.Equal(hp - 3, Game.Me.Creature.CurrentHp);
        await (await run.InHand<Defend>()).Play();
        // Defend is not an Attack, so HP stays where the Strike left it.
        Assert.Equal(hp - 3, Game.Me.Creature.CurrentHp);
    }
}
