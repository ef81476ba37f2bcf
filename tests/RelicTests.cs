/*
 * Tests for the mod's relics, potions and rest site option. Each test starts a run and obtains the
 * relic or potion through RelicCmd or PotionCmd. It then enters a fight, a rest site or a reward
 * and checks HP, the deck, potion slots or the cards offered. Fights use Game's default point or
 * other first-row points so that a relic's state can be followed across combats. The rest site
 * test swaps PlayerChoice.Chooser, and the next Game.Run resets it.
 */
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.ValueProps;
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Potions;
using WelteVik.WelteVikCode.Relics;
using WelteVik.WelteVikCode.RestSiteOptions;

namespace WelteVik.Tests;

public class RelicTests
{
    [Fact]
    public async Task FirstBloodSpreadsSingleTargetCardsUntilTheFirstEnemyDies()
    {
        var run = await Game.Run();
        await run.Fight();
        var hp = Game.Enemies[1].CurrentHp;
        // Baseline without the relic: a Strike on the first enemy leaves the second untouched.
        await (await run.InHand<Strike>()).Play(Game.Enemies[0]);
        Assert.Equal(hp, Game.Enemies[1].CurrentHp);

        // The relic is obtained before the next fight, so it is active from that fight's start.
        var relic = (FirstBlood)await Game.Obtain<FirstBlood>();
        await run.Fight(run.Map.GetPoint(1, 1));
        // Game.Enemies returns a copy, so enemies keeps every creature even after one dies.
        var enemies = Game.Enemies;
        var hps = enemies.Select(e => e.CurrentHp).ToList();
        await (await run.InHand<Strike>()).Play(enemies[0]);
        await (await run.InHand<Bash>()).Play(enemies[0]);
        Assert.All(enemies, e => Assert.NotNull(e.GetPower<VulnerablePower>()));
        // Each enemy loses 14 in total from two plays aimed only at the first.
        Assert.Equal(hps.Select(h => h - 14), enemies.Select(e => e.CurrentHp));

        // Killing the third enemy, not the targeted one, is enough to end the spreading.
        await enemies[2].Kill();
        Assert.False(relic.Redirecting);
        hp = enemies[1].CurrentHp;
        await (await run.InHand<Strike>()).Play(enemies[0]);
        // After that, a Strike on the first enemy leaves the second unchanged.
        Assert.Equal(hp, enemies[1].CurrentHp);
        await run.Fight(run.Map.GetPoint(2, 1));
        // Entering a new fight turns Redirecting back on.
        Assert.True(relic.Redirecting);
    }

    [Fact]
    public async Task FearTheReaperAddsOneFallenComrades()
    {
        await Game.Run();
        await Game.Obtain<FearTheReaper>();
        Assert.Equal(1, Game.Me.Deck.Count<FallenComrades>());
    }

    [Fact]
    public async Task FusionGateFusesTwoDeckCardsAtARestSite()
    {
        var run = await Game.Run();
        var gate = await Game.Obtain<FusionGate>();
        // At the rest site the fuse option is picked; in the card choice Bash comes before Defend
        // whatever the deck order, taking count of them.
        PlayerChoice.Chooser = (options, count) => options[0] is RestSiteOption
            ? options.OfType<FuseRestSiteOption>().Take(count)
            : options.Where(o => o is Bash).Concat(options.Where(o => o is Defend)).Take(count);
        await run.Enter(0, 6);
        // The relic adds FUSE after the game's HEAL and SMITH.
        Assert.Equal(["HEAL", "SMITH", "FUSE"], ((RestSiteRoom)run.CurrentRoom!).Options.Select(o => o.OptionId));
        // After fusing, the deck holds 9 cards with one Polymerization, which costs 2.
        Assert.Equal(9, Game.Me.Deck.Cards.Count());
        var fused = Game.Me.Deck.Cards.OfType<Polymerization>().Single();
        Assert.Equal(2, fused.EnergyCost.Current);
        Assert.Equal("Play Bash and Defend. Exhaust.", fused.Description.GetFormattedText());

        await run.Fight();
        var copy = Game.Find<Polymerization>();
        Game.Pcs.Hand.AddInternal(copy);
        await copy.Play();
        // Playing the fused card finishes a Bash and a Defend.
        Assert.Equal(["Bash", "Defend"], CombatManager.Instance.History.CardPlaysFinished.Take(2).Select(e => e.CardPlay.Card.Title).Order());

        Assert.True(gate.IsAllowed(run));
        // After entering act 2 and its (0, 4) point, the relic no longer allows the option.
        await Game.Runs.EnterAct(2);
        await run.Enter(0, 4);
        Assert.False(gate.IsAllowed(run));
    }

    [Fact]
    public async Task GottaCatchEmAllTurnsAFreeOfferIntoOneCardPerCharacterPool()
    {
        var run = await Game.Run();
        var other = new Player(ModelDb.Character<Silent>(), run);
        // Offer builds options from the Ironclad pool only, with uniform rarity and the given
        // flags.
        CardCreationOptions Offer(CardCreationSource source, CardCreationFlags flags) =>
            new CardCreationOptions([ModelDb.Get<IroncladCardPool>()], source, CardRarityOdds.Uniform, null).WithFlags(flags);
        // A free offer has both NoCost and NoUpgrade.
        var free = CardCreationFlags.NoCost | CardCreationFlags.NoUpgrade;
        await Game.Obtain<GottaCatchEmAll>();

        var picks = CardFactory.CreateForReward(Game.Me, 3, Offer(CardCreationSource.Other, free)).Select(r => r.Card).ToList();
        Assert.Equal(3, picks.Count);
        // A free offer from the Other source gives three cards, and each character pool matches
        // exactly one of them.
        Assert.All(ModelDb.AllCharacterCardPools, pool => Assert.Single(picks, c => pool.Cards.Any(p => p.Id == c.Id)));

        // Any change from that case (an Encounter source, missing NoUpgrade, an added IsHealingOrb
        // flag, or another player) leaves the Ironclad-only offer, which yields only Bash here.
        foreach (var (player, source, flags) in new[]
                 {
                     (Game.Me, CardCreationSource.Encounter, free), (Game.Me, CardCreationSource.Other, CardCreationFlags.NoCost),
                     (Game.Me, CardCreationSource.Other, free | CardCreationFlags.IsHealingOrb), (other, CardCreationSource.Other, free),
                 })
            Assert.All(CardFactory.CreateForReward(player, 3, Offer(source, flags)), r => Assert.IsType<Bash>(r.Card));
    }

    [Fact]
    public async Task HahaBombaAddsSlotsAndFillsThemWithBrokenNukes()
    {
        await Game.Run();
        await Game.Obtain<HahaBomba>();
        // From an empty belt the relic gives 5 slots, 4 of them filled with BrokenNuke.
        Assert.Equal((5, 4), (Game.Me.MaxPotionCount, Game.Me.Potions.Count(p => p is BrokenNuke)));

        await Game.Run();
        await PotionCmd.TryToProcure<SmokeBomb>(Game.Me);
        await PotionCmd.TryToProcure<SmokeBomb>(Game.Me);
        // With two SmokeBombs already held, 3 nukes are added.
        await Game.Obtain<HahaBomba>();
        Assert.Equal(3, Game.Me.Potions.Count(p => p is BrokenNuke));
    }

    [Fact]
    public async Task PerfectCounterReturnsAnEnemyHitThatExactlyMatchesBlock()
    {
        var run = await Game.Run();
        await Game.Obtain<PerfectCounter>();
        await run.Fight();
        var hp = Game.Me.Creature.CurrentHp;
        await (await run.InHand<Strike>()).Play(Game.Enemies[0]);
        // Damaging an enemy does not hurt the player.
        Assert.Equal(hp, Game.Me.Creature.CurrentHp);

        var hps = Game.Enemies.Select(e => e.CurrentHp).ToList();
        // With 3 block before the turn ends, only the first enemy loses 3 HP.
        await CreatureCmd.GainBlock(Game.Me.Creature, 3, ValueProp.None, null, false);
        await CombatManager.Instance.EndTurn();
        Assert.Equal([hps[0] - 3, hps[1], hps[2]], Game.Enemies.Select(e => e.CurrentHp));
    }

    [Fact]
    public async Task TheShiningPutsAnAxeOnTopAndAJohnnyInTheDeck()
    {
        await Game.Run();
        await Game.Obtain<TheShining>();
        // The first card in the deck is the axe, so it sits on top.
        Assert.IsType<JohnnysAxe>(Game.Me.Deck.Cards.First());
        Assert.Equal(1, Game.Me.Deck.Count<HeresJohnny>());
    }

    [Fact]
    public async Task BrokenNukeHitsEveryEnemyForFiveHundredOrMisses()
    {
        HashSet<bool> outcomes = [];
        // Seeds run until both outcomes have been seen or seed 39 has passed.
        for (uint seed = 1; outcomes.Count < 2 && seed < 40; seed++)
        {
            var run = await Game.Run(seed: seed);
            await run.Fight();
            await PotionCmd.TryToProcure<BrokenNuke>(Game.Me);
            var hps = Game.Enemies.Select(e => e.CurrentHp).ToList();
            await Game.Me.Potions.Single().Use();
            Assert.Empty(Game.Me.Potions);
            var hit = Game.Enemies.All(e => e.IsDead);
            // Either every enemy died or no enemy's HP changed.
            Assert.True(hit || hps.SequenceEqual(Game.Enemies.Select(e => e.CurrentHp)));
            outcomes.Add(hit);
        }
        Assert.Equal(2, outcomes.Count);
    }

    [Fact]
    public async Task SmokeBombEndsANonBossFightWithoutRewards()
    {
        var run = await Game.Run();
        await run.Fight();
        await PotionCmd.TryToProcure<SmokeBomb>(Game.Me);
        await Game.Me.Potions.Single().Use();
        // Every enemy has escaped alive, the combat is over, and the rewards screen is empty.
        Assert.All(Game.Enemies, e => Assert.True(e.HasEscaped && !e.IsDead));
        Assert.True(Game.Combat.IsOver);
        Assert.Empty(Game.Runs.RewardsScreen!.Rewards);

        // At the boss the bomb does nothing: the boss does not escape and the combat goes on.
        await run.Fight(run.Map.BossMapPoint);
        await PotionCmd.TryToProcure<SmokeBomb>(Game.Me);
        await Game.Me.Potions.Single().Use();
        Assert.False(Game.Enemies.Single().HasEscaped);
        Assert.False(Game.Combat.IsOver);
    }
}
