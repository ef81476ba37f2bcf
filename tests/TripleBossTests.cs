/*
 * Tests the third boss that runs at higher ascension add, from the roll in each act through the
 * map layout and the order of fights to the map screen, top bar, hover tip and final win. Each
 * test builds a run through the Game helper and then moves it on with Game.Runs and the run's
 * Fight and Enter helpers. It reads results back through TripleBoss, TripleBossMap and the
 * NRun.Instance node tree. These are shared singletons, so every test creates a new run before it
 * reads any of them.
 */
using Godot;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;
using WelteVik.WelteVikCode.Ascensions;
using WelteVik.WelteVikCode.Encounters;

namespace WelteVik.Tests;

public class TripleBossTests
{
    /// <summary>
    /// The top bar uses this node name for the third boss's small image under the boss badge, and
    /// the last check expects no such child below ascension 18.
    /// </summary>
    private const string _thirdIcon = "LannetorThirdBossIcon";
    /// <summary>
    /// The outline art path comes from this one by swapping ".png" for "_outline.png".
    /// </summary>
    private const string _guardianIcon = "res://WelteVik/images/encounters/the_guardian_boss/map_icon.png";

    /// <summary>
    /// Gets a run from Game.RunWhere, passing 20, whose current act rolled TheGuardianBoss as its
    /// third boss, so the art checks can compare against a known resource path.
    /// </summary>
    private static Task<RunState> RunWithTheGuardianThird() =>
        Game.RunWhere(r => TripleBoss.ThirdBoss(r.Act) is TheGuardianBoss, 20);

    [Fact]
    public async Task ThirdBossesAreRolledFromEighteenAndKept()
    {
        // Each pair is an ascension and the first act index that gets a third boss; at 19, for
        // example, act 0 has none while acts 1 and 2 have one.
        foreach (var (ascension, fromAct) in new[] { (18, 2), (19, 1), (20, 0) })
        {
            var run = await Game.Run(ascension, 3);
            for (var act = 0; act < 3; act++)
            {
                // A new run already starts in act 0, so only the later acts are entered.
                if (act > 0) await Game.Runs.EnterAct(act);
                var third = TripleBoss.ThirdBoss(run.Act);
                Assert.Equal(act >= fromAct, third != null);
                // The third boss must differ from both the first and the second boss of the same
                // act.
                Assert.DoesNotContain(third?.Id, new[] { run.Act.BossEncounter.Id, run.Act.SecondBossEncounter?.Id });
            }
        }
        // An Overgrowth act taken straight from ModelDb belongs to no run, so the feature must
        // report it inactive.
        Assert.False(TripleBoss.IsActive(ModelDb.Act<Overgrowth>()));

        // Two runs built with the same arguments must roll the same third boss, so the roll
        // depends only on what the run is given.
        var rolled = TripleBoss.ThirdBoss((await Game.Run(20, 5)).Act)!.Id;
        Assert.Equal(rolled, TripleBoss.ThirdBoss((await Game.Run(20, 5)).Act)!.Id);
        // The roll is stored in the save under "ThirdBossEntry0", and after a load, entering act 0
        // again must keep it rather than roll a new one.
        var saved = Game.Runs.SaveRun();
        Assert.Contains("ThirdBossEntry0", saved.SavedFields.Keys);
        var loaded = await Game.Runs.LoadRun(saved);
        Assert.Equal(rolled, TripleBoss.ThirdBoss(loaded.Act)!.Id);
        await Game.Runs.EnterAct(0);
        Assert.Equal(rolled, TripleBoss.ThirdBoss(loaded.Act)!.Id);
    }

    [Fact]
    public async Task TheThirdBossPointHangsOneRowAboveTheSecond()
    {
        var run = await Game.Run(20);
        // The third point sits in the second boss's column, one row higher, and it is registered
        // in the grid, so GetPoint and HasPoint both find it.
        var (second, third) = (run.Map.SecondBossMapPoint!, TripleBossMap.Third(run.Map)!);
        Assert.Equal(new MapCoord(second.coord.col, second.coord.row + 1), third.coord);
        Assert.Same(third, run.Map.GetPoint(third.coord.col, third.coord.row));
        Assert.True(run.Map.HasPoint(third.coord));
        // Assigning the map to itself runs its setter again, and the check after it shows the
        // second boss point still has the third as its only child.
        run.Map = run.Map;
        Assert.Same(third, second.Children.Single());
    }

    [Fact]
    public async Task TheThirdBossIsFoughtAfterTwoBossRooms()
    {
        var run = await Game.Run(20);
        // The bosses are fought in map order, and each fight must start the encounter rolled for
        // that slot.
        foreach (var (point, boss) in new[]
                 {
                     (run.Map.BossMapPoint, run.Act.BossEncounter), (run.Map.SecondBossMapPoint!, run.Act.SecondBossEncounter!),
                     (TripleBossMap.Third(run.Map)!, TripleBoss.ThirdBoss(run.Act)!),
                 })
        {
            await run.Fight(point);
            Assert.Equal(boss.Id, Game.Combat.Encounter!.Id);
        }
    }

    [Fact]
    public async Task TheMapScreenLaysTheThreeBossesInOneRow()
    {
        var run = await Game.Run(20);
        var screen = NRun.Instance!.MapScreen;
        var coords = new[] { run.Map.BossMapPoint.coord, run.Map.SecondBossMapPoint!.coord, TripleBossMap.Third(run.Map)!.coord };
        var nodes = coords.Select(c => screen.PointNodes[c]).ToList();
        // The three boss nodes sit 350 units apart at X 150, 500 and 850, all on one Y.
        Assert.Equal([150f, 500f, 850f], nodes.Select(n => n.Position.X));
        Assert.All(nodes, n => Assert.Equal(nodes[0].Position.Y, n.Position.Y));
        // Each path dot is a child of "Points" that is not an NMapPoint, so this count leaves no
        // dots outside a recorded path.
        Assert.Equal(screen.Paths.Values.Sum(p => p.Count), screen.GetNode<Control>("Points").GetChildren().Count(c => c is not NMapPoint));
        Assert.True(screen.Paths.ContainsKey((coords[1], coords[2])));
        var toFirst = screen.Paths[(new MapCoord(1, run.Map.GetRowCount() - 1), coords[0])];
        // The third dot on the path into the first boss lies a quarter of the way from the boss
        // toward (1,6); with (1,6) at X 550, that is 150 + 400/4 = 250.
        Assert.Equal(nodes[0].Position.X + (screen.PointNodes[new MapCoord(1, 6)].Position.X - nodes[0].Position.X) / 4, toFirst[2].Position.X);
        // The third node's right neighbour is itself, so focus stops at the end of the row.
        Assert.Equal((nodes[1].GetPath(), nodes[1].GetPath(), nodes[2].GetPath()), (nodes[0].FocusNeighborRight, nodes[2].FocusNeighborLeft, nodes[2].FocusNeighborRight));
        Control Neighbour(Control node, NodePath? path) => node.GetNode<Control>(path!.ToString());
        // The three node paths must be distinct, or the neighbour checks below would pass with one
        // node repeated.
        Assert.Equal(3, nodes.Select(n => n.GetPath()).Distinct().Count());
        Assert.Equal(nodes[1], Neighbour(nodes[0], nodes[0].FocusNeighborRight));
        Assert.Equal(nodes[2], Neighbour(nodes[1], nodes[1].FocusNeighborRight));
        Assert.Equal(nodes[1], Neighbour(nodes[2], nodes[2].FocusNeighborLeft));
        Assert.Equal(nodes[0], Neighbour(nodes[1], nodes[1].FocusNeighborLeft));
    }

    [Fact]
    public async Task TheThirdBossNodeShowsItsPreloadedArt()
    {
        var run = await RunWithTheGuardianThird();
        var node = NRun.Instance!.MapScreen.PointNodes[TripleBossMap.Third(run.Map)!.coord];
        Assert.Equal(_guardianIcon, node.GetNode<TextureRect>("%PlaceholderImage").Texture!.ResourcePath);
        var outline = _guardianIcon.Replace(".png", "_outline.png");
        Assert.Equal(outline, node.GetNode<TextureRect>("%PlaceholderOutline").Texture!.ResourcePath);
        // No "not preloading" warning may name the outline, so it was loaded ahead of use.
        Assert.DoesNotContain(Logger.Lines, l => l.Contains("not preloading") && l.Contains(outline));
    }

    [Fact]
    public async Task TheTopBarShowsTheThirdBossBesideTheSecondBadge()
    {
        var run = await RunWithTheGuardianThird();
        var bar = NRun.Instance!.BossIcon;
        var icon = bar.GetNode<TextureRect>("Icon");
        await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
        await run.Enter(0, 2);
        // The badge is the only TextureRect child of the icon not named "Outline", and the third
        // boss image hangs under it.
        var badge = icon.GetChildren().OfType<TextureRect>().Single(c => c.Name != "Outline");
        var third = badge.GetChildren().OfType<TextureRect>().Single(c => c.Name == _thirdIcon);
        Assert.True(third.Visible);
        Assert.Equal(_guardianIcon, third.Texture!.ResourcePath);

        // Once the second boss falls, the main icon shows the third boss's art and the small image
        // is hidden.
        await run.Fight(run.Map.SecondBossMapPoint);
        Assert.Equal(_guardianIcon, icon.Texture!.ResourcePath);
        Assert.True(bar.Visible);
        Assert.False(third.Visible);

        // With TripleBoss.Run cleared, the image stays hidden; a run at ascension 17 never creates
        // it at all.
        TripleBoss.Run = null;
        await run.Enter(0, 3);
        Assert.False(third.Visible);
        var lower = await Game.Run(17);
        await Game.Runs.EnterMapPoint(lower.Map.StartingMapPoint);
        Assert.Null(NRun.Instance.BossIcon.GetNode<TextureRect>("Icon").GetChildren().Single(c => c.Name != "Outline").GetNodeOrNull<TextureRect>(_thirdIcon));
    }

    [Fact]
    public async Task FocusingTheBossIconNamesAllThreeBosses()
    {
        var run = await Game.Run(20);
        await Game.Runs.EnterMapPoint(run.Map.StartingMapPoint);
        var bar = NRun.Instance!.BossIcon;
        bar.GrabFocus();
        var tip = bar.GetChildren().OfType<NHoverTipSet>().Single().Tip!;
        Assert.Equal("Three Bosses", tip.Title.GetFormattedText());
        var names = new[] { run.Act.BossEncounter, run.Act.SecondBossEncounter!, TripleBoss.ThirdBoss(run.Act)! }.Select(e => e.Title.GetFormattedText());
        // The description lists the bosses in fight order, as "A, then B, then C.".
        Assert.Equal(string.Join(", then ", names) + ".", tip.Description.GetFormattedText());

        await run.Fight(run.Map.BossMapPoint);
        bar.GrabFocus();
        // After the first boss fight, the newest tip set names only the second boss.
        Assert.Equal(run.Act.SecondBossEncounter!.Title.GetFormattedText(), bar.GetChildren().OfType<NHoverTipSet>().Last().Tip!.Title.GetFormattedText());
    }

    [Fact]
    public async Task InTheLastActTheSecondBossLeadsOnToTheThirdBeforeTheWin()
    {
        var run = await Game.Run(18);
        await Game.Runs.EnterAct(2);
        foreach (var point in new[] { run.Map.BossMapPoint, run.Map.SecondBossMapPoint! })
        {
            await run.Fight(point);
            await Game.Enemies.Single().Kill();
            Game.Runs.RewardsScreen!.OnProceedButtonPressed();
        }
        // In the last act, beating two bosses neither sets a win time nor leaves the act, and no
        // rewards screen stays open.
        Assert.Equal((0L, 2), (Game.Runs.WinTime, run.CurrentActIndex));
        Assert.Null(Game.Runs.RewardsScreen);

        await run.Fight(TripleBossMap.Third(run.Map));
        await Game.Enemies.Single().Kill();
        // Only the third boss's rewards screen is terminal, and pressing proceed on it records the
        // win.
        Assert.True(Game.Runs.RewardsScreen!.IsTerminal);
        Game.Runs.RewardsScreen.OnProceedButtonPressed();
        Assert.True(Game.Runs.WinTime > 0);
    }
}
