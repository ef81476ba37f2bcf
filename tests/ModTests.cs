/*
 * Checks that loading the mod registers its models and Harmony patches, and that TheBall changes
 * the screen sent through the input synchronizer. The patch test rebuilds each patch class's
 * target from its attributes and checks that Harmony holds a prefix or postfix from that class on
 * it. The screen tests compare the last entry of SentScreens after fights, draws and plays.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Commands.Builders;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Models.RelicPools;
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Relics;

namespace WelteVik.Tests;

public class ModTests
{
    [Fact]
    public void TheLoaderRegistersTheModsModelsAndStartsIt()
    {
        // Forces Game's static constructor so the mod is loaded before ModelDb is read.
        _ = Game.Runs;
        Assert.Contains(ModelDb.Relic<FirstBlood>(), ModelDb.Get<SharedRelicPool>().Models);
        Assert.Contains(ModelDb.Card<JohnnysAxe>(), ModelDb.Get<ColorlessCardPool>().Cards);
        Assert.Equal("WELTEVIK-JOHNNYS_AXE", ModelDb.Card<JohnnysAxe>().Id.Entry);
    }

    [Fact]
    public void EveryPatchClassIsOnItsTarget()
    {
        _ = Game.Runs;
        var patchClasses = typeof(JohnnysAxe).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        // The number of patch classes must match exactly, so adding or removing one means changing
        // this count.
        Assert.Equal(33, patchClasses.Count);
        foreach (var type in patchClasses)
        {
            // Merge combines every HarmonyPatch attribute on the class into one target
            // description.
            var target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
            // Property patches resolve through their getter or setter; any other target resolves
            // as a method by name and argument types.
            var method = target.methodType switch
            {
                MethodType.Getter => AccessTools.PropertyGetter(target.declaringType, target.methodName),
                MethodType.Setter => AccessTools.PropertySetter(target.declaringType, target.methodName),
                _ => AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes),
            };
            var patches = Harmony.GetPatchInfo(method);
            // Only prefixes and postfixes are searched, and the class name is the failure message.
            Assert.True(patches != null && patches.Prefixes.Concat(patches.Postfixes).Any(p => p.PatchMethod.DeclaringType == type), type.Name);
        }
    }

    [Fact]
    public void EveryModModelHasItsTitleAndDescription()
    {
        _ = Game.Runs;
        var models = ModelDb.All.Where(m => m.GetType().Assembly == typeof(JohnnysAxe).Assembly).ToList();
        // Every model type from the mod's assembly, 25 in all, must have both its title and its
        // description text.
        Assert.Equal(25, models.Count);
        Assert.All(models, m => Assert.True(m.Title.Exists && m.Description.Exists, m.Id.Entry));
    }

    [Fact]
    public async Task TheBallsIconFollowsItThroughTheCombat()
    {
        var run = await Game.Run();
        Game.Me.Deck.AddInternal(run.CreateCard<TheBall>(Game.Me));
        var sent = Game.Runs.InputSynchronizer.SentScreens;
        await run.Fight();
        // With the ball in the deck, starting the fight sends NetScreenType.Count, the value the
        // mod gives its own icon.
        Assert.Equal(NetScreenType.Count, sent[^1]);
        Assert.Equal("res://WelteVik/images/ui/multiplayer/have_the_ball_indicator.png", NetScreenType.Count.GetLocationIcon()!.ResourcePath);
        var ball = Game.Find<TheBall>();
        Game.Pcs.DrawPile.AddInternal(ball, position: MegaCrit.Sts2.Core.Entities.Cards.CardPilePosition.Top);
        // The ball goes on top of the draw pile and is drawn, so it is in hand for the plays
        // below.
        await CardPileCmd.Draw(Game.Context, 1, Game.Me);
        var count = sent.Count;
        await (await run.InHand<Strike>()).Play();
        // Playing another card sends no screen.
        Assert.Equal(count, sent.Count);
        await ball.Play();
        // Playing the ball sends one entry, Combat.
        Assert.Equal((count + 1, NetScreenType.Combat), (sent.Count, sent[^1]));

        // A new fight sends Count again, and killing every enemy then sends Combat.
        await run.Fight(run.Map.GetPoint(1, 1));
        Assert.Equal(NetScreenType.Count, sent[^1]);
        foreach (var enemy in Game.Enemies) await enemy.Kill();
        Assert.Equal(NetScreenType.Combat, sent[^1]);
    }

    [Fact]
    public async Task OutsideCombatTheScreensAndIconsAreTheGames()
    {
        var run = await Game.Run();
        Game.Me.Deck.AddInternal(run.CreateCard<TheBall>(Game.Me));
        await run.Enter(0, 3);
        Assert.Equal(NetScreenType.Treasure, Game.Runs.InputSynchronizer.SentScreens[^1]);
        // Every real screen type below Count keeps a game icon path.
        Assert.All(Enum.GetValues<NetScreenType>().Where(t => t < NetScreenType.Count),
            t => Assert.StartsWith("res://images/ui/multiplayer/", t.GetLocationIcon()!.ResourcePath));
    }
}
