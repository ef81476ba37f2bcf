/*
 * Tests for the mod's cards and enchantments. Each test starts a fresh run through the Game
 * helpers and usually enters the default fight, where Energy is 99. It then drives plays through
 * CombatManager and checks HP, block, powers, costs and piles. Cards reach play through InHand,
 * through CardPileCmd, or through AddInternal into the hand before each replay. Save and load go
 * through RunManager, so deck-level state is checked after a round trip. The event test swaps
 * PlayerChoice.Chooser, and the next Game.Run resets it.
 */
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Rooms;
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Enchantments;
using WelteVik.WelteVikCode.Events;

namespace WelteVik.Tests;

public class CardTests
{
    [Fact]
    public async Task FallenComradesGrantsIntangibleForEachDeathSeen()
    {
        var run = await Game.Run();
        await run.Fight();
        var card = await run.InHand<FallenComrades>();
        // Before any death the card costs 3; the upgraded copy below costs 2.
        Assert.Equal(3, card.EnergyCost.Current);
        // Two deaths are counted, so the Intangible on the player is expected to be 2.
        await Game.Enemies[0].Kill();
        await Game.Enemies[1].Kill();
        Assert.True(await card.Play());
        Assert.Equal(2m, Game.Me.Creature.GetPower<IntangiblePower>()!.Amount);

        var upgraded = run.CreateCard<FallenComrades>(Game.Me);
        upgraded.Upgrade();
        Assert.Equal(2, upgraded.EnergyCost.Current);
    }

    [Fact]
    public async Task HeresJohnnyGrowsWithEachAxeAndLocksItsOwnersHand()
    {
        var run = await Game.Run();
        await run.Fight();
        var johnny = run.CreateCard<HeresJohnny>(Game.Me);
        // Johnny goes to the bottom of the draw pile, so it is in combat but not in hand while the
        // axe is played.
        await CardPileCmd.AddGeneratedCardToCombat(johnny, PileType.Draw, Game.Me, CardPilePosition.Bottom);
        Assert.True(await (await run.InHand<JohnnysAxe>()).Play());
        // One axe played while Johnny was in combat leaves its cost at 1.
        Assert.Equal(1, johnny.EnergyCost.Current);

        // The card made after the axe play enters combat at cost 1, and the clone of a fresh card
        // enters at 0.
        var late = run.CreateCard<HeresJohnny>(Game.Me);
        var clone = run.CreateCard<HeresJohnny>(Game.Me).CreateClone();
        foreach (var card in new[] { late, clone })
            await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Draw, Game.Me, CardPilePosition.Bottom);
        Assert.Equal((1, 0), (late.EnergyCost.Current, clone.EnergyCost.Current));

        // With Johnny in its owner's hand, a manual play of Strike is refused (false), but the
        // same card played through PlayCard with AutoPlayType.Default goes through.
        await CardPileCmd.Add(johnny, PileType.Hand, CardPilePosition.Top);
        var strike = await run.InHand<Strike>();
        Assert.False(await strike.Play());
        Assert.True(await CombatManager.Instance.PlayCard(strike, Game.Enemies[0], AutoPlayType.Default));
        // A second player built on the same run gives a card with another owner; Johnny's
        // ShouldPlay lets that card and another HeresJohnny through.
        var other = new Player(ModelDb.Character<Silent>(), run);
        Assert.True(johnny.ShouldPlay(run.CreateCard<Strike>(other), AutoPlayType.None));
        Assert.True(johnny.ShouldPlay(late, AutoPlayType.None));
    }

    [Fact]
    public async Task JohnnysAxeHitsDrawsAndOnHighRollsCursesTheDeck()
    {
        // Holds the distinct counts of HeresJohnny added per play. Seeds run until both 0 and 1
        // have been seen, stopping after seed 39 and leaving the final assertion to fail.
        HashSet<int> added = [];
        for (uint seed = 1; added.Count < 2 && seed < 40; seed++)
        {
            var run = await Game.Run(seed: seed);
            // The boss point holds a single enemy, read by Single below.
            await run.Fight(run.Map.BossMapPoint);
            var (boss, johnnies, hand) = (Game.Enemies.Single(), Game.Me.Deck.Count<HeresJohnny>(), Game.Pcs.Hand.Count);
            var hp = boss.CurrentHp;
            var axe = await run.InHand<JohnnysAxe>();
            // Even seeds upgrade the axe, so seed 2 expects 30 damage and seed 1 expects 20.
            if (seed % 2 == 0) axe.Upgrade();
            await axe.Play(boss);
            Assert.Equal(hp - (seed % 2 == 0 ? 30 : 20), boss.CurrentHp);
            // hand was counted before the axe was added: the axe goes in (+1) and leaves when
            // played (-1), so hand + 1 means exactly one card was drawn.
            Assert.Equal(hand + 1, Game.Pcs.Hand.Count);
            added.Add(Game.Me.Deck.Count<HeresJohnny>() - johnnies);
        }
        Assert.Equal([0, 1], added.Order());
    }

    [Fact]
    public async Task JohnnysAxeWithoutATargetThrows()
    {
        var run = await Game.Run();
        await run.Fight();
        var axe = await run.InHand<JohnnysAxe>();
        // PlayCard is called directly, so the Play helper cannot pick the first hittable enemy; a
        // null target raises ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => CombatManager.Instance.PlayCard(axe, null));
    }

    [Fact]
    public async Task PolymerizationHoldsTwoCardsThroughSaveAndLoadAndPlaysBoth()
    {
        var run = await Game.Run();
        var poly = run.CreateCard<Polymerization>(Game.Me);
        // With no contents set, the description names Void twice.
        Assert.Equal("Play Void and Void. Exhaust.", poly.Description.GetFormattedText());
        var strike = run.CreateCard<Strike>(Game.Me);
        strike.Upgrade();
        // The Strike is upgraded and enchanted before it goes in, so the loaded description must
        // show both, as Strike+ (One More Time).
        CardCmd.Enchant<OneMoreTime>(strike, 1);
        poly.SetContents(strike, run.CreateCard<Bash>(Game.Me));
        // With Strike and Bash inside it costs 2; after Upgrade and the save and load round trip,
        // the loaded copy costs 1.
        Assert.Equal(2, poly.EnergyCost.Current);
        poly.Upgrade();
        // AddInternal puts the card in the deck so that SaveRun includes it.
        Game.Me.Deck.AddInternal(poly);

        // run is replaced by the loaded run, and Game.Me then reads the loaded player's deck.
        run = await Game.Runs.LoadRun(Game.Runs.SaveRun());
        var loaded = Game.Me.Deck.Cards.OfType<Polymerization>().Single();
        Assert.Equal(1, loaded.EnergyCost.Current);
        Assert.Equal("Play Strike+ (One More Time) and Bash. Exhaust.", loaded.Description.GetFormattedText());

        await run.Fight();
        // Find returns the combat copy from whatever pile it is in, and AddInternal moves it to
        // the hand for the play.
        var copy = Game.Find<Polymerization>();
        Game.Pcs.Hand.AddInternal(copy);
        Assert.True(await copy.Play());
        // The first two finished plays are the two held cards; Order sorts the titles so the test
        // does not depend on which was played first.
        Assert.Equal(["Bash", "Strike"], CombatManager.Instance.History.CardPlaysFinished.Take(2).Select(e => e.CardPlay.Card.Title).Order());
        Assert.Equal(copy.Pile, Game.Pcs.ExhaustPile);
    }

    [Fact]
    public async Task RecursionEvokesTheFrontOrbAndChannelsItAgain()
    {
        var run = await Game.Run(character: ModelDb.Character<Defect>());
        // Recursion must be in the Defect pool.
        Assert.Contains(ModelDb.Card<Recursion>(), ModelDb.Get<DefectCardPool>().Cards);
        await run.Fight();
        var energy = Game.Pcs.Energy;
        Assert.True(await (await run.InHand<Recursion>()).Play());
        // With no orbs it still spends 1 energy and channels nothing.
        Assert.Equal(energy - 1, Game.Pcs.Energy);
        Assert.Empty(Game.Pcs.OrbQueue.Orbs);

        // Zap leaves exactly one orb, kept as orb to check its identity after the replay.
        await (await run.InHand<Zap>()).Play();
        var (orb, enemy) = (Game.Pcs.OrbQueue.Orbs.Single(), Game.Enemies[0]);
        var hp = enemy.CurrentHp;
        await (await run.InHand<Recursion>()).Play();
        Assert.Equal(hp - 8, enemy.CurrentHp);
        // Assert.Same checks that the same orb instance is back, not a new one of its kind.
        Assert.Same(orb, Game.Pcs.OrbQueue.Orbs.Single());
    }

    [Fact]
    public async Task OneMoreTimeCountsKillsOnBothCopiesAndReplaysEveryFifth()
    {
        var run = await Game.Run();
        var strike = Game.Me.Deck.Cards.OfType<Strike>().First();
        // Enchanting the deck card before the fight gives the combat copy the enchantment; onDeck
        // keeps the deck card's enchantment for the count checks.
        var onDeck = (OneMoreTime)CardCmd.Enchant<OneMoreTime>(strike, 1);
        await run.Fight();
        // The combat copy is found through DeckVersion, which points back to the deck Strike.
        var copy = Game.Pcs.AllPiles.SelectMany(p => p.Cards).First(c => c.DeckVersion == strike);
        var (minion, victim) = (Game.Enemies[0], Game.Enemies[1]);
        // The first enemy becomes a minion so that its kill can be told apart from the second.
        await PowerCmd.Apply<MinionPower>(Game.Context, minion, 1, null, null);
        foreach (var target in new[] { minion, victim })
        {
            // Each target is left at 1 HP so that the Strike is fatal, and the card is put back in
            // hand before each play.
            await target.Hit(target.CurrentHp - 1);
            Game.Pcs.Hand.AddInternal(copy);
            await copy.Play(target);
        }
        // Two fatal plays give a count of 1 on both copies, so the minion's kill is not counted.
        Assert.Equal((1, 1, 1), (((OneMoreTime)copy.Enchantment!).Fatals, onDeck.Fatals, onDeck.DisplayAmount));

        // Setting the count to 5 on the deck card and reloading checks that it is saved; the next
        // fight's copy then starts from 5.
        onDeck.Fatals = 5;
        run = await Game.Runs.LoadRun(Game.Runs.SaveRun());
        Assert.Equal(5, ((OneMoreTime)Game.Me.Deck.Cards.First(c => c.Enchantment != null).Enchantment!).Fatals);
        await run.Fight();
        copy = Game.Pcs.AllPiles.SelectMany(p => p.Cards).First(c => c.Enchantment != null);
        Game.Pcs.Hand.AddInternal(copy);
        var hp = Game.Enemies[0].CurrentHp;
        await copy.Play(Game.Enemies[0]);
        // The play at that count takes 12 HP off the first enemy.
        Assert.Equal(hp - 12, Game.Enemies[0].CurrentHp);
    }

    [Fact]
    public async Task WannaSeeMeDoItAgainReplaysFiveTimesFromTheSixthPlay()
    {
        var run = await Game.Run();
        await run.Fight();
        var defend = await run.InHand<Defend>();
        var enchantment = CardCmd.Enchant<WannaSeeMeDoItAgain>(defend, 1);
        for (var i = 0; i < 5; i++)
        {
            // Each pass returns the played Defend to the hand, so the same instance is played
            // again.
            Game.Pcs.Hand.AddInternal(defend);
            await defend.Play();
        }
        // After five plays the counter shows 5.
        Assert.Equal(5, enchantment.DisplayAmount);
        var block = Game.Me.Creature.Block;
        Game.Pcs.Hand.AddInternal(defend);
        await defend.Play();
        // The sixth play adds 30 block, and the counter stays at 5.
        Assert.Equal(block + 30, Game.Me.Creature.Block);
        Assert.Equal(5, enchantment.DisplayAmount);
    }

    [Fact]
    public async Task TheHoodedMerchantEnchantsACardOrHeals()
    {
        // Reading Game.Runs runs Game's static constructor, so the mod is loaded before ModelDb is
        // queried.
        _ = Game.Runs;
        Assert.Equal(["OVERGROWTH", "UNDERDOCKS", "HIVE"], ModelDb.Event<TheHoodedMerchant>().Acts.Select(a => a.Id.Entry));
        // Each tuple holds the option index picked at the event, the page whose description key is
        // expected at the end, and whether the card choice that follows takes cards or none.
        foreach (var (option, page, pick) in new[] { (0, "ENCHANT", true), (1, "ENCORE", true), (2, "HEAL", true), (0, "ENCHANT", false) })
        {
            var run = await Game.Run();
            // For event option lists the chooser picks the indexed option; other selections take
            // count options when pick is true and none otherwise.
            PlayerChoice.Chooser = (options, count) => options[0] is EventOption ? [options[option]] : options.Take(pick ? count : 0);
            // HP is set to 50 so that the heal option can be checked as 60.
            Game.Me.Creature.SetCurrentHpInternal(50);
            // Column 0, row 2 is the event room in these runs.
            await run.Enter(0, 2);
            var ev = (TheHoodedMerchant)((EventRoom)run.CurrentRoom!).Event!;
            Assert.Equal($"WELTEVIK-THE_HOODED_MERCHANT.pages.{page}.description", ev.FinishedDescription!.Key);
            var enchanted = Game.Me.Deck.Cards.FirstOrDefault(c => c.Enchantment != null);
            switch (option)
            {
                // Option 0 enchants with WannaSeeMeDoItAgain only when a card is picked; option 1
                // puts OneMoreTime on an Attack; option 2 raises HP to 60.
                case 0: Assert.Equal(pick, enchanted?.Enchantment is WannaSeeMeDoItAgain); break;
                case 1: Assert.IsType<OneMoreTime>(enchanted?.Enchantment); Assert.Equal(CardType.Attack, enchanted.Type); break;
                default: Assert.Equal(60m, Game.Me.Creature.CurrentHp); break;
            }
        }
    }
}
