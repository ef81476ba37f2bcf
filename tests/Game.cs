/*
 * Shared test harness. Its static constructor loads the mod through ModManager before any member
 * is used, and its properties read the current run and combat from the RunManager and
 * CombatManager singletons. Run starts a run and resets PlayerChoice.Chooser, while Fight and
 * Enter move into map points. The extension methods put cards in hand, play them and deal damage
 * through the game's own commands. Tests run one at a time because all of this state is static.
 */
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelteVik.Tests;

/// The mod loaded once through the game's loader, and helpers that start a run or a combat the way the game does.
internal static class Game
{
    /// <summary>
    /// One context, shared by every command the helpers issue.
    /// </summary>
    public static readonly PlayerChoiceContext Context = new ThrowingPlayerChoiceContext();

    /// <summary>
    /// The static constructor runs before the first access to any member, so `_ = Game.Runs` in a
    /// test is enough to load WelteVik.dll from the test output folder.
    /// </summary>
    static Game() => ModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "WelteVik.dll"));

    public static RunManager Runs => RunManager.Instance;
    public static Player Me => Runs.State!.Players[0];
    public static PlayerCombatState Pcs => Me.PlayerCombatState!;
    public static CombatState Combat => CombatManager.Instance.State!;
    /// <summary>
    /// Builds a new list on each call, so a caller holding it keeps the enemies as they were when
    /// read.
    /// </summary>
    public static List<Creature> Enemies => [.. Combat.Enemies];

    public static async Task<RunState> Run(int ascension = 0, uint seed = 1, CharacterModel? character = null)
    {
        // Resets the chooser that some tests replace, so one test's picks do not leak into the
        // next run.
        PlayerChoice.Chooser = PlayerChoice.Default;
        return await Runs.StartRun(character ?? ModelDb.Character<Ironclad>(), ascension, seed);
    }

    /// The first run, by seed, that meets the condition.
    public static async Task<RunState> RunWhere(Func<RunState, bool> condition, int ascension = 0)
    {
        // Tries seeds 1 to 299 in order, starting a full run for each, and throws if none passes.
        for (uint seed = 1; seed < 300; seed++)
            if (await Run(ascension, seed) is var run && condition(run)) return run;
        throw new InvalidOperationException("No seed meets the condition");
    }

    public static Task Enter(this RunState run, int col, int row) => Runs.EnterMapPoint(run.Map.GetPoint(col, row)!);

    /// A combat at a map point (three mites on the first row by default), with energy to spare.
    public static async Task<CombatState> Fight(this RunState run, MapPoint? point = null)
    {
        await Runs.EnterMapPoint(point ?? run.Map.GetPoint(0, 1)!);
        // Energy 99 keeps card costs from blocking plays in tests.
        Pcs.Energy = 99;
        return Combat;
    }

    public static async Task<CombatState> Fight(this RunState run, EncounterModel encounter)
    {
        // Starts combat straight from an encounter model, with empty background assets and no map
        // point.
        await CombatManager.Instance.StartCombat(new CombatRoom(encounter.ToMutable(), new BackgroundAssets("", [])), run);
        Pcs.Energy = 99;
        return Combat;
    }

    public static async Task<T> InHand<T>(this RunState run) where T : CardModel
    {
        var card = run.CreateCard<T>(Me);
        // Goes through AddGeneratedCardToCombat so the card is added to combat, at the top of the
        // hand.
        await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, Me, CardPilePosition.Top);
        return card;
    }

    /// <summary>
    /// With no target given, cards aimed at any enemy get the first hittable enemy and all other
    /// cards get null.
    /// </summary>
    public static Task<bool> Play(this CardModel card, Creature? target = null) =>
        CombatManager.Instance.PlayCard(card, target ?? (card.TargetType == TargetType.AnyEnemy ? Combat.HittableEnemies.First() : null));

    /// <summary>
    /// Damage is Unpowered and Unblockable with no dealer; Kill passes the creature's full current
    /// HP as the amount.
    /// </summary>
    public static Task Hit(this Creature creature, decimal amount) =>
        CreatureCmd.Damage(Context, creature, amount, ValueProp.Unpowered | ValueProp.Unblockable, null);

    public static Task Kill(this Creature creature) => creature.Hit(creature.CurrentHp);

    public static Task<RelicModel> Obtain<T>() where T : RelicModel => RelicCmd.Obtain(ModelDb.Relic<T>(), Me);

    public static int Count<T>(this CardPile pile) => pile.Cards.Count(c => c is T);

    /// <summary>
    /// Searches every combat pile; First throws when no card of the type is there.
    /// </summary>
    public static T Find<T>() where T : CardModel => Pcs.AllPiles.SelectMany(p => p.Cards).OfType<T>().First();
}
