/*
 * Tests of an ascension scheme that runs to level 20. They cover how progress saves raise and
 * clamp levels, how the unlock console command works, and the in-run effects that begin at levels
 * 11 through 17: Ascender's Fatigue, trimmed max HP, empty first chests and second bosses. They
 * also check where the Kappa ancient appears, what it offers and how it handles HP. Most tests
 * start a run at a chosen ascension through the shared Game helper and drive it with that helper's
 * act, map point and event calls. One test records the player's HP through a Harmony prefix and
 * removes the patch when it ends.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.DevConsole.ConsoleCommands;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Models.Ancients;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;
using WelteVik.WelteVikCode.Ancients;
using WelteVik.WelteVikCode.Ascensions;
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Relics;
using AscendersFatigue = WelteVik.WelteVikCode.Cards.AscendersFatigue;

namespace WelteVik.Tests;

public class AscensionTests
{
    [Fact]
    public void WinsAtTheMaxUnlockTheNextLevelUpToTwenty()
    {
        // Game.Runs is read only for what its getter sets up; no run is started here.
        _ = Game.Runs;
        Assert.Equal(20, WelteVikAscension.MaxLevel);
        var manager = new ProgressSaveManager(new ProgressState { MaxMultiplayerAscension = 10 });
        var stats = new CharacterStats { MaxAscension = 10, PreferredAscension = 3 };

        // A win at the current max (10) raises both max and preferred to 11. A win at 5, below the
        // max, changes nothing. A win at 20 leaves the max at 20, the cap.
        manager.IncrementSingleplayerAscension(new SerializableRun { Ascension = 10 }, stats);
        Assert.Equal((11, 11), (stats.MaxAscension, stats.PreferredAscension));
        manager.IncrementSingleplayerAscension(new SerializableRun { Ascension = 5 }, stats);
        Assert.Equal(11, stats.MaxAscension);
        stats.MaxAscension = 20;
        manager.IncrementSingleplayerAscension(new SerializableRun { Ascension = 20 }, stats);
        Assert.Equal(20, stats.MaxAscension);

        // Multiplayer levels live on the progress itself rather than on a character's stats, but
        // they follow the same rule: win at the max to go one higher.
        manager.IncrementMultiplayerAscension(new SerializableRun { Ascension = 10 });
        Assert.Equal((11, 11), (manager.Progress.MaxMultiplayerAscension, manager.Progress.PreferredMultiplayerAscension));
        manager.IncrementMultiplayerAscension(new SerializableRun { Ascension = 4 });
        Assert.Equal(11, manager.Progress.MaxMultiplayerAscension);
    }

    [Fact]
    public void StoredLevelsKeepUpToTwentyThroughTheClampsAndTheUnlockCommand()
    {
        _ = Game.Runs;
        // Loading clamps each stored level to 0..20 on its own, not to its max. Preferred 25
        // becomes 20 even though the multiplayer max is 15, 25 becomes 20, and -2 becomes 0.
        SaveManager.Instance.LoadProgress("""
            {"MaxMultiplayerAscension": 15, "PreferredMultiplayerAscension": 25,
             "CharacterStats": {"IRONCLAD": {"MaxAscension": 25, "PreferredAscension": 15},
                                "SILENT": {"MaxAscension": 4, "PreferredAscension": -2}}}
            """);
        var progress = SaveManager.Instance.Progress;
        var (ironclad, silent) = (progress.CharacterStats["IRONCLAD"], progress.CharacterStats["SILENT"]);
        Assert.Equal((15, 20), (progress.MaxMultiplayerAscension, progress.PreferredMultiplayerAscension));
        Assert.Equal((20, 15), (ironclad.MaxAscension, ironclad.PreferredAscension));
        Assert.Equal((4, 0), (silent.MaxAscension, silent.PreferredAscension));

        // The unlock command raises the multiplayer max and every character's max to 20. The
        // preferred levels stay where they were (15 and 0).
        new UnlockConsoleCmd().Process("ascensions");
        Assert.Equal(20, progress.MaxMultiplayerAscension);
        Assert.All(ModelDb.AllCharacters, c => Assert.Equal(20, progress.GetOrCreateCharacterStats(c.Id).MaxAscension));
        Assert.Equal((15, 0), (ironclad.PreferredAscension, silent.PreferredAscension));
    }

    [Fact]
    public async Task FromElevenAscendersFatigueReplacesTheBaneAndSapsStatsWhenDrawn()
    {
        await Game.Run(10);
        Assert.Equal((1, 0), (Game.Me.Deck.Count<AscendersBane>(), Game.Me.Deck.Count<AscendersFatigue>()));

        var run = await Game.Run(11);
        Assert.Equal((0, 1), (Game.Me.Deck.Count<AscendersBane>(), Game.Me.Deck.Count<AscendersFatigue>()));
        Assert.Equal(1, Game.Me.Deck.Cards.OfType<AscendersFatigue>().Single().FloorAddedToDeck);
        await run.Fight();
        var fatigue = Game.Find<AscendersFatigue>();
        // Fatigue may not be in the opening hand. In that case it is put on top of the draw pile
        // and drawn, because its -1 Strength and -1 Dexterity only apply when it is drawn.
        if (fatigue.Pile != Game.Pcs.Hand)
        {
            Game.Pcs.DrawPile.AddInternal(fatigue, position: MegaCrit.Sts2.Core.Entities.Cards.CardPilePosition.Top);
            await CardPileCmd.Draw(Game.Context, 1, Game.Me);
        }
        Assert.Equal((-1m, -1m), (Game.Me.Creature.Strength, Game.Me.Creature.Dexterity));
        // Play returning false shows that Fatigue cannot be played.
        Assert.False(await fatigue.Play());

        var mite = Game.Enemies[0];
        var hp = mite.CurrentHp;
        // With -1 Strength active, the Strike is expected to take exactly 5 HP off the first
        // enemy.
        await (await run.InHand<Strike>()).Play(mite);
        Assert.Equal(hp - 5, mite.CurrentHp);

        await CombatManager.Instance.EndTurn();
        // After the turn ends, Strength is -1 only if Fatigue was drawn into the new hand, and 0
        // otherwise. So the loss lasts only while the card is drawn.
        Assert.Equal(Game.Pcs.Hand.Count<AscendersFatigue>() == 1 ? -1m : 0m, Game.Me.Creature.Strength);
    }

    [Fact]
    public async Task MaxHpIsTrimmedOnceOnTheStartingPointOfEachLoweredAct()
    {
        // At 12, the first act's starting point trims max HP from 80 to 72 (80 × 0.9). Ancients,
        // rooms and the second act's start leave it at 72.
        var run = await Game.Run(12);
        await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
        Assert.Equal((72m, 72m), (Game.Me.Creature.MaxHp, Game.Me.Creature.CurrentHp));
        await Game.Runs.RunEvent(ModelDb.AncientEvent<KappaTheAncient>(), isPreFinished: true);
        await run.Enter(0, 3);
        await Game.Runs.RunEvent(ModelDb.AncientEvent<Elder>());
        await Game.Runs.EnterAct(1);
        await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
        Assert.Equal(72m, Game.Me.Creature.MaxHp);

        // At 14, all three acts are lowered, one trim each: 80 × 0.9³ = 58.32.
        run = await Game.Run(14);
        foreach (var act in new[] { 0, 1, 2 })
        {
            if (act > 0) await Game.Runs.EnterAct(act);
            await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
        }
        Assert.Equal(80m * 0.9m * 0.9m * 0.9m, Game.Me.Creature.MaxHp);
    }

    [Fact]
    public async Task FromFifteenTheFirstChestOfEachActIsEmpty()
    {
        // Each act's treasure rooms at Enter(0, 3) and Enter(0, 5) are compared. The first chest
        // is empty only at 15, and the later chest always holds a relic.
        foreach (var (ascension, firstEmpty) in new[] { (14, false), (15, true) })
        {
            var run = await Game.Run(ascension);
            foreach (var act in new[] { 0, 1 })
            {
                if (act > 0) await Game.Runs.EnterAct(act);
                await run.Enter(0, 3);
                var first = (TreasureRoom)run.CurrentRoom!;
                await run.Enter(0, 5);
                Assert.Equal(firstEmpty, first.Relic == null);
                Assert.NotNull(((TreasureRoom)run.CurrentRoom!).Relic);
            }
        }
    }

    [Fact]
    public async Task SecondBossesComeFromSixteenInActTwoAndFromSeventeenInActOne()
    {
        // At 16 only the second act gains a second boss. Both boss map points must start that
        // act's matching encounter.
        var run = await Game.Run(16);
        Assert.False(run.Act.HasSecondBoss);
        await Game.Runs.EnterAct(1);
        Assert.NotNull(run.Map.SecondBossMapPoint);
        foreach (var (point, boss) in new[] { (run.Map.BossMapPoint, run.Act.BossEncounter), (run.Map.SecondBossMapPoint!, run.Act.SecondBossEncounter!) })
        {
            await run.Fight(point);
            Assert.Equal(boss.Id, Game.Combat.Encounter!.Id);
        }

        // At 17 the first act gets a second boss too. For seeds 1 to 19, it must differ from the
        // first boss.
        for (uint seed = 1; seed < 20; seed++)
        {
            run = await Game.Run(17, seed);
            Assert.NotEqual(run.Act.BossEncounter.Id, run.Act.SecondBossEncounter!.Id);
        }
    }

    [Fact]
    public async Task KappaEndsTheFirstActsAncientsAndOffersThreeOfItsFiveRelics()
    {
        _ = Game.Runs;
        var kappa = ModelDb.AncientEvent<KappaTheAncient>();
        // Kappa must close the ancient lists of Overgrowth and Underdocks and be absent from
        // Hive's list. IsValidForAct must be false for every act model.
        Assert.Same(kappa, ModelDb.Act<Overgrowth>().GetUnlockedAncients().Last());
        Assert.Same(kappa, ModelDb.Act<Underdocks>().GetUnlockedAncients().Last());
        Assert.DoesNotContain(kappa, ModelDb.Act<Hive>().GetUnlockedAncients());
        Assert.All(ModelDb.All.OfType<ActModel>(), act => Assert.False(kappa.IsValidForAct(act)));

        // The chooser picks The Shining whenever it is offered. A run is accepted once the
        // starting point has left the player holding that relic.
        var run = await Game.RunWhere(r =>
        {
            PlayerChoice.Chooser = (options, count) => options.Where(o => o is TheShining).Take(count);
            Game.Runs.EnterMapPoint(r.Map.StartingMapPoint).Wait();
            return Game.Me.GetRelic<TheShining>() != null;
        });
        var met = (KappaTheAncient)((EventRoom)run.CurrentRoom!).Event!;
        string[] five = ["GOTTA_CATCH_EM_ALL", "HAHA_BOMBA", "THE_SHINING", "FEAR_THE_REAPER", "FIRST_BLOOD"];
        // The offer must hold three distinct relics, each from the five listed ids with the
        // WELTEVIK- prefix.
        Assert.Equal(3, met.Offer.Select(r => r.Id).Distinct().Count());
        Assert.All(met.Offer, r => Assert.Contains(r.Id.Entry, five.Select(e => "WELTEVIK-" + e)));
        Assert.IsType<JohnnysAxe>(Game.Me.Deck.Cards.First());
    }

    /// <summary>
    /// This field is filled by the Harmony prefix below. It is static because Harmony calls a
    /// static method, and it is null when the event has no owner.
    /// </summary>
    private static decimal? _hpBeforeEvent;
    private static void SeeHp(AncientEventModel __instance) => _hpBeforeEvent = __instance.Owner?.Creature.CurrentHp;

    [Fact]
    public async Task KappaOnTheRunsStartingPointEmptiesHpBeforeRestoringIt()
    {
        var harmony = new Harmony("tests.ritual");
        // Priority.Last runs this prefix after any other prefixes on BeforeEventStarted, so it
        // records HP as the event finally sees it.
        harmony.Patch(AccessTools.Method(typeof(AncientEventModel), nameof(AncientEventModel.BeforeEventStarted)),
            prefix: new HarmonyMethod(typeof(AscensionTests), nameof(SeeHp)) { priority = Priority.Last });
        try
        {
            var run = await Game.Run();
            await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
            // Cases are (ancient, pre-finished, HP seen). Elder and a pre-finished Kappa see the
            // 50 that was set. A Kappa that is not pre-finished sees 0, because it empties HP
            // first. Every case must end back at 80.
            foreach (var (ancient, preFinished, seen) in new (AncientEventModel, bool, decimal)[]
                     {
                         (ModelDb.AncientEvent<Elder>(), false, 50), (ModelDb.AncientEvent<KappaTheAncient>(), true, 50),
                         (ModelDb.AncientEvent<KappaTheAncient>(), false, 0),
                     })
            {
                Game.Me.Creature.SetCurrentHpInternal(50);
                await Game.Runs.RunEvent(ancient, preFinished);
                Assert.Equal(seen, _hpBeforeEvent);
                Assert.Equal(80m, Game.Me.Creature.CurrentHp);
            }
            // On the second act's starting point, Kappa sees the 50 that was set, so it only
            // empties HP on the run's own starting point.
            await Game.Runs.EnterAct(1);
            await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
            Game.Me.Creature.SetCurrentHpInternal(50);
            await Game.Runs.RunEvent(ModelDb.AncientEvent<KappaTheAncient>());
            Assert.Equal(50m, _hpBeforeEvent);
        }
        finally
        {
            // Unpatching by this id removes only this test's prefix, so later tests run
            // BeforeEventStarted unchanged.
            harmony.UnpatchAll("tests.ritual");
        }
    }
}
