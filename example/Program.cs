// The host's part: loads the mod the way the game does, starts a run and prints what it shows.
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;

// The mod is loaded before StartRun, so its initializer (the Harmony patches and the location icon
// set-up) has already run when the run and its first act are built.
ModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "WelteVik.dll"));
// With no arguments the run uses ascension 20 and seed 1; an argument that isn't a number makes
// int.Parse or uint.Parse throw before anything starts.
var ascension = args.Length > 0 ? int.Parse(args[0]) : 20;
var seed = args.Length > 1 ? uint.Parse(args[1]) : 1u;

var run = await RunManager.Instance.StartRun(ModelDb.Character<Ironclad>(), ascension, seed);
await RunManager.Instance.EnterMapPoint(run.Map.StartingMapPoint);
var player = run.Players[0];

Console.WriteLine($"Ascension {ascension}, seed {seed}, act 1: {run.Act.Title.GetFormattedText()}");
Console.WriteLine($"Ancients: {string.Join(", ", run.Act.GetUnlockedAncients().Select(a => a.Title.GetFormattedText()))}");
// Boss points are ordered left to right by X. A point that is the map's first or second boss point
// shows the act's matching boss encounter, and any other point shows its own Encounter.
var bosses = NRun.Instance!.MapScreen.GetNode<Godot.Control>("Points").GetChildren().OfType<NBossMapPoint>()
    .OrderBy(n => n.Position.X)
    .Select(n => n.Point == run.Map.BossMapPoint ? run.Act.BossEncounter
        : n.Point == run.Map.SecondBossMapPoint ? run.Act.SecondBossEncounter! : n.Encounter);
Console.WriteLine($"Boss row: {string.Join(" | ", bosses.Select(b => b.Title.GetFormattedText()))}");
// The 0.## format drops trailing zeros from the decimal HP, so 80 prints as "80" and 72.5 as
// "72.5".
Console.WriteLine($"HP: {player.Creature.CurrentHp:0.##}/{player.Creature.MaxHp:0.##}");
Console.WriteLine($"Deck: {string.Join(", ", player.Deck.Cards.Select(c => c.Title))}");
