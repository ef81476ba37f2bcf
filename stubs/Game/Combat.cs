// Stand-in for the game's combat: creatures, players, piles, the combat manager, hooks, commands and monster moves.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Combat.History.Entries;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Commands.Builders;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.MonsterMoves.Intents;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.ValueProps
{
    [Flags]
    public enum ValueProp { None = 0, Move = 1, Unpowered = 2, Unblockable = 4 }

    public static class ValuePropExtensions
    {
        /// A move's damage that Strength, Weak and Vulnerable change.
        public static bool IsPoweredAttack(this ValueProp props) => props.HasFlag(ValueProp.Move) && !props.HasFlag(ValueProp.Unpowered);
    }
}

namespace MegaCrit.Sts2.Core.Entities.Cards
{
    public enum CardType { Attack, Skill, Power, Status, Curse }
    public enum CardRarity { Basic, Common, Uncommon, Rare, Ancient, Event, Token, Status, Curse }
    public enum TargetType { None, Self, AnyEnemy, AllEnemies }
    public enum CardKeyword { Unplayable, Exhaust }
    public enum PileType { Deck, Draw, Hand, Discard, Exhaust, Play }
    public enum CardPilePosition { Top, Bottom }
    [Flags] public enum CostModifiers { None = 0, ThisCombat = 1, All = ThisCombat }
    public enum AutoPlayType { None, Default }

    public class CardPlay(CardModel card, Creature? target, Player player)
    {
        public CardModel Card => card;
        public Creature? Target => target;
        public Player Player => player;
    }

    /// A list of cards, top first, that tells its listeners whenever a card enters or leaves it.
    public class CardPile(PileType type)
    {
        private readonly List<CardModel> _cards = [];
        public PileType Type => type;
        public IEnumerable<CardModel> Cards => _cards;
        public int Count => _cards.Count;
        public bool IsCombatPile => type != PileType.Deck;
        public event Action? ContentsChanged;

        public void AddInternal(CardModel card, bool silent = false, CardPilePosition position = CardPilePosition.Bottom)
        {
            card.Pile?.RemoveInternal(card, silent);
            if (position == CardPilePosition.Top) _cards.Insert(0, card);
            else _cards.Add(card);
            card.Pile = this;
            ContentsChanged?.Invoke();
        }

        public void RemoveInternal(CardModel card, bool silent = false)
        {
            if (!_cards.Remove(card)) return;
            card.Pile = null;
            ContentsChanged?.Invoke();
        }

        internal CardModel? Take(CardPilePosition position) =>
            _cards.Count == 0 ? null : _cards[position == CardPilePosition.Top ? 0 : _cards.Count - 1];
    }

    public enum CardCreationSource { Encounter, Shop, Other }
    [Flags] public enum CardCreationFlags { None = 0, NoCost = 1, NoUpgrade = 2, IsHealingOrb = 4, NoRarityModification = 8 }
    public enum CardRarityOdds { RegularEncounter, Uniform }

    public class CardCreationOptions(IEnumerable<CardPoolModel> pools, CardCreationSource source, CardRarityOdds rarityOdds, Func<CardModel, bool>? cardPoolFilter)
    {
        public IEnumerable<CardPoolModel> Pools => pools;
        public CardCreationSource Source => source;
        public CardCreationFlags Flags { get; private init; }
        public CardRarityOdds RarityOdds => rarityOdds;
        public Func<CardModel, bool>? CardPoolFilter => cardPoolFilter;

        public CardCreationOptions WithFlags(CardCreationFlags flags) => new(pools, source, rarityOdds, cardPoolFilter) { Flags = Flags | flags };

        /// The pools' cards that a reward may hold: common to rare, passing the filter.
        public IEnumerable<CardModel> GetPossibleCards(Player player) =>
            pools.SelectMany(p => p.Cards).Distinct()
                .Where(c => c.Rarity is CardRarity.Common or CardRarity.Uncommon or CardRarity.Rare && (cardPoolFilter?.Invoke(c) ?? true));
    }

    public class CardCreationResult(CardModel card)
    {
        public CardModel Card { get; private set; } = card;
        public List<AbstractModel> Modifiers { get; } = [];

        public void ModifyCard(CardModel card, AbstractModel modifier)
        {
            Card = card;
            Modifiers.Add(modifier);
        }
    }
}

namespace MegaCrit.Sts2.Core.Factories
{
    public static class CardFactory
    {
        /// Draws distinct cards for a reward with the run's reward Rng, then lets every relic change the offer.
        public static IEnumerable<CardCreationResult> CreateForReward(Player player, int count, CardCreationOptions options)
        {
            // Here every common, uncommon and rare card is equally likely, and RarityOdds and
            // Flags are never read. The game rolls each offered card's rarity by odds, so rare
            // cards come up less often there than in this stub.
            var left = options.GetPossibleCards(player).ToList();
            List<CardCreationResult> results = [];
            while (results.Count < count && left.Count > 0)
            {
                var pick = player.RunState.Rng.Rewards.NextItem(left)!;
                left.Remove(pick);
                var card = pick.ToMutable();
                card.Owner = player;
                results.Add(new CardCreationResult(card));
            }
            Hook.TryModifyCardRewardOptions(player, results, options);
            return results;
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class DamageResult
    {
        public Creature Target { get; init; } = null!;
        public decimal UnblockedDamage { get; init; }
        public decimal BlockedDamage { get; init; }
        public bool WasFullyBlocked => BlockedDamage > 0 && UnblockedDamage == 0;
        public bool WasTargetKilled { get; init; }
    }

    public class Creature(decimal maxHp, CombatSide side)
    {
        private readonly List<PowerModel> _powers = [];

        public decimal MaxHp { get; private set; } = maxHp;
        public decimal CurrentHp { get; private set; } = maxHp;
        public decimal Block { get; internal set; }
        public CombatSide Side => side;
        public bool IsEnemy => side == CombatSide.Enemy;
        public Player? Player { get; internal init; }
        public MonsterModel? Monster { get; internal init; }
        public CombatState? CombatState { get; internal set; }
        public bool IsDead => CurrentHp <= 0;
        public bool HasEscaped { get; internal set; }
        public IEnumerable<PowerModel> Powers => _powers;
        public T? GetPower<T>() where T : PowerModel => _powers.OfType<T>().FirstOrDefault();
        public decimal Strength => _powers.Sum(p => p.StrengthChange);
        public decimal Dexterity => _powers.Sum(p => p.DexterityChange);

        public void SetCurrentHpInternal(decimal hp) => CurrentHp = Math.Clamp(hp, 0, MaxHp);

        public void SetMaxHpInternal(decimal hp)
        {
            MaxHp = hp;
            CurrentHp = Math.Min(CurrentHp, hp);
        }

        internal void AddPower(PowerModel power) => _powers.Add(power);
        internal void RemovePower(PowerModel power) => _powers.Remove(power);
        internal void ClearPowers() => _powers.Clear();
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class Player
    {
        public Player(CharacterModel character, IRunState runState)
        {
            Character = character;
            RunState = runState;
            Creature = new Creature(character.StartingHp, Combat.CombatSide.Player) { Player = this };
        }

        public CharacterModel Character { get; }
        public IRunState RunState { get; }
        public Creature Creature { get; }
        public CardPile Deck { get; } = new(PileType.Deck);
        public List<RelicModel> Relics { get; } = [];
        public List<PotionModel> Potions { get; } = [];
        public int MaxPotionCount { get; internal set; } = 3;
        public PlayerCombatState? PlayerCombatState { get; internal set; }
        public T? GetRelic<T>() where T : RelicModel => Relics.OfType<T>().FirstOrDefault();
    }

    public class PlayerCombatState
    {
        public CardPile Hand { get; } = new(PileType.Hand);
        public CardPile DrawPile { get; } = new(PileType.Draw);
        public CardPile DiscardPile { get; } = new(PileType.Discard);
        public CardPile ExhaustPile { get; } = new(PileType.Exhaust);
        public CardPile PlayPile { get; } = new(PileType.Play);
        public IEnumerable<CardPile> AllPiles => [Hand, DrawPile, DiscardPile, ExhaustPile, PlayPile];
        public OrbQueue OrbQueue { get; } = new();
        public int Energy { get; set; }
        /// <summary>
        /// Max energy is fixed at 3 in this stub. In the game it can rise above that, for example
        /// through energy relics.
        /// </summary>
        public int MaxEnergy => 3;

        public CardPile Pile(PileType type) => AllPiles.First(p => p.Type == type);
    }

    public class OrbQueue
    {
        internal readonly List<OrbModel> Slots = [];
        public IReadOnlyList<OrbModel> Orbs => Slots;
        /// <summary>
        /// Orb slots stay at 3 here, while in the game the number of slots can change during a
        /// combat.
        /// </summary>
        public int Capacity => 3;
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    /// Where a player's choices in the middle of an action are asked for.
    public abstract class PlayerChoiceContext;

    /// A context for actions that never ask the player anything.
    public class ThrowingPlayerChoiceContext : PlayerChoiceContext;
}

namespace MegaCrit.Sts2.Core.CardSelection
{
    public class CardSelectorPrefs(LocString prompt, int maxCount)
    {
        public static LocString EnchantSelectionPrompt => new("card_selection", "TO_ENCHANT");
        public LocString Prompt => prompt;
        public int MaxCount => maxCount;
    }

    /// Every choice a player makes (cards to pick, an option to take) goes through Chooser; by default it takes the first that qualify.
    public static class PlayerChoice
    {
        public static Func<IReadOnlyList<object>, int, IEnumerable<object>> Default { get; } = (options, count) => options.Take(count);
        public static Func<IReadOnlyList<object>, int, IEnumerable<object>> Chooser { get; set; } = Default;

        public static List<T> Choose<T>(IEnumerable<T> options, int count) where T : notnull =>
            Chooser([.. options.Cast<object>()], count).Cast<T>().ToList();
    }
}

namespace MegaCrit.Sts2.Core.Combat.History.Entries
{
    public record CardPlayFinishedEntry(CardPlay CardPlay);
}

namespace MegaCrit.Sts2.Core.Combat
{
    public enum CombatSide { Player, Enemy }

    public interface ICombatState
    {
        IEnumerable<Creature> HittableEnemies { get; }
    }

    public class CombatState(EncounterModel? encounter, IRunState runState, IReadOnlyList<Player> players) : ICombatState
    {
        internal readonly List<Creature> EnemyList = [];
        public EncounterModel? Encounter => encounter;
        public IRunState RunState => runState;
        public IReadOnlyList<Player> Players => players;
        public IEnumerable<Creature> Enemies => EnemyList;
        public IEnumerable<Creature> HittableEnemies => EnemyList.Where(e => !e.IsDead && !e.HasEscaped);
        public IEnumerable<Creature> PlayerCreatures => players.Select(p => p.Creature);
        public IEnumerable<Creature> AllCreatures => PlayerCreatures.Concat(EnemyList);
        public bool IsOver { get; internal set; }
        public List<CardModel> GeneratedCards { get; } = [];

        public void AddCard(CardModel card, Player owner)
        {
            card.Owner = owner;
            GeneratedCards.Add(card);
        }
    }

    public class CombatHistory
    {
        public List<CardPlayFinishedEntry> CardPlaysFinished { get; } = [];
    }

    /// Runs a combat: set-up, the player's plays and turns, the enemies' moves and the end.
    public class CombatManager
    {
        public static CombatManager Instance { get; } = new();
        public CombatHistory History { get; private set; } = new();
        public CombatState? State { get; private set; }
        public CombatRoom? Room { get; private set; }
        public event Action<CombatState>? CombatSetUp;
        public event Action<CombatRoom>? CombatEnded;
        internal static readonly PlayerChoiceContext Context = new ThrowingPlayerChoiceContext();

        public async Task StartCombat(CombatRoom room, IRunState run)
        {
            var state = new CombatState(room.Encounter, run, run.Players);
            State = state;
            Room = room;
            History = new CombatHistory();
            foreach (var player in run.Players)
            {
                player.Creature.CombatState = state;
                player.Creature.Block = 0;
                player.Creature.ClearPowers();
                var pcs = new PlayerCombatState();
                player.PlayerCombatState = pcs;
                var copies = player.Deck.Cards.Select(c => c.CopyForCombat()).ToList();
                run.Rng.Shuffle.Shuffle(copies);
                foreach (var card in copies) pcs.DrawPile.AddInternal(card, silent: true);
            }
            foreach (var (monster, _) in room.Encounter.CreateMonsters())
            {
                var rng = run.Rng.MonsterHp;
                var creature = new Creature(rng.NextInt(monster.MinInitialHp, monster.MaxInitialHp + 1), CombatSide.Enemy)
                    { Monster = monster, CombatState = state };
                monster.Creature = creature;
                state.EnemyList.Add(creature);
                Assets.PreloadManager.Cache.Preload(monster.AssetPaths);
            }
            NCombatRoom.Open(state);
            foreach (var enemy in state.EnemyList.ToList())
            {
                enemy.Monster!.SetUpMoves();
                await enemy.Monster.AfterAddedToRoom();
            }
            foreach (var player in run.Players)
            foreach (var card in player.PlayerCombatState!.DrawPile.Cards.ToList())
                await Hook.AfterCardEnteredCombat(card);
            await Hook.BeforeCombatStart(state);
            CombatSetUp?.Invoke(state);
            await StartPlayerTurn();
        }

        /// A new run leaves any unfinished combat of the last one behind.
        internal void Reset()
        {
            State = null;
            NCombatRoom.Close();
        }

        private async Task StartPlayerTurn()
        {
            foreach (var player in State!.Players)
            {
                // Block always drops to 0 at the start of the turn here. In the game some powers
                // let block carry over to the next turn.
                player.Creature.Block = 0;
                player.PlayerCombatState!.Energy = player.PlayerCombatState.MaxEnergy;
                await CardPileCmd.Draw(Context, 5, player);
            }
        }

        /// Plays a card the way the game does; false when the card can't be played now.
        public async Task<bool> PlayCard(CardModel card, Creature? target, AutoPlayType autoPlay = AutoPlayType.None)
        {
            var player = card.Owner;
            var pcs = player.PlayerCombatState;
            var cost = card.EnergyCost.Current;
            if (State is not { IsOver: false } || pcs == null) return false;
            if (autoPlay == AutoPlayType.None && (card.Pile?.Type != PileType.Hand || pcs.Energy < cost)) return false;
            if (card.HasKeyword(CardKeyword.Unplayable) || cost < 0 || !Hook.ShouldPlay(card, autoPlay)) return false;
            if (autoPlay == AutoPlayType.None) pcs.Energy -= cost;
            pcs.PlayPile.AddInternal(card);
            var play = new CardPlay(card, target, player);
            var times = card.Enchantment?.EnchantPlayCount(1) ?? 1;
            for (var i = 0; i < times; i++) await card.Play(Context, play);
            await Hook.AfterCardPlayed(Context, play);
            if (card.Pile == pcs.PlayPile)
            {
                if (card.Type == CardType.Power) pcs.PlayPile.RemoveInternal(card);
                else (card.HasKeyword(CardKeyword.Exhaust) ? pcs.ExhaustPile : pcs.DiscardPile).AddInternal(card);
            }
            History.CardPlaysFinished.Add(new CardPlayFinishedEntry(play));
            return true;
        }

        /// Ends the player's turn: the hand is discarded, turn-long powers end, each enemy moves, and a new turn starts.
        public async Task EndTurn()
        {
            var state = State!;
            foreach (var player in state.Players)
            {
                foreach (var card in player.PlayerCombatState!.Hand.Cards.ToList())
                    player.PlayerCombatState.DiscardPile.AddInternal(card);
                await EndTurnPowers(player.Creature);
            }
            foreach (var enemy in state.HittableEnemies.ToList())
            {
                if (state.IsOver) return;
                enemy.Block = 0;
                await enemy.Monster!.MoveStateMachine!.TakeTurn([.. state.PlayerCreatures]);
                await EndTurnPowers(enemy);
            }
            if (!state.IsOver) await StartPlayerTurn();
        }

        private static async Task EndTurnPowers(Creature creature)
        {
            foreach (var power in creature.Powers.ToList())
            {
                if (power.EndsWithTurn) creature.RemovePower(power);
                else if (power.CountsDownWithTurns) await PowerCmd.Apply(Context, power, creature, -1, null, null, true);
            }
        }

        /// A creature leaves the combat; with no enemy left the combat ends and the rewards open.
        internal async Task Remove(Creature creature)
        {
            if (State is not { IsOver: false } state || !creature.IsEnemy || state.HittableEnemies.Any()) return;
            state.IsOver = true;
            NCombatRoom.Close();
            CombatEnded?.Invoke(Room!);
            await RunManager.Instance.OpenRewards(Room!);
        }
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    /// Calls a hook on every model that listens: relics, cards in combat piles and their enchantments, and powers.
    public static class Hook
    {
        private static List<AbstractModel> Listeners(IEnumerable<Player> players)
        {
            List<AbstractModel> all = [];
            foreach (var player in players)
            {
                all.AddRange(player.Relics);
                if (player.Creature.CombatState is not { IsOver: false } || player.PlayerCombatState is not { } pcs) continue;
                foreach (var card in pcs.AllPiles.SelectMany(p => p.Cards))
                {
                    all.Add(card);
                    if (card.Enchantment != null) all.Add(card.Enchantment);
                }
            }
            if (CombatManager.Instance.State is { IsOver: false } state)
                all.AddRange(state.AllCreatures.SelectMany(c => c.Powers));
            return all;
        }

        private static List<AbstractModel> Listeners() => Listeners(RunManager.Instance.State?.Players ?? []);

        private static async Task Each(Func<AbstractModel, Task> call)
        {
            foreach (var model in Listeners()) await call(model);
        }

        public static Task BeforeCombatStart(CombatState state) => Each(m => m.BeforeCombatStart());
        public static Task AfterCardDrawn(PlayerChoiceContext c, CardModel card, bool fromHandDraw) => Each(m => m.AfterCardDrawn(c, card, fromHandDraw));
        public static Task AfterCardEnteredCombat(CardModel card) => Each(m => m.AfterCardEnteredCombat(card));
        public static Task AfterCardPlayed(PlayerChoiceContext c, CardPlay play) => Each(m => m.AfterCardPlayed(c, play));
        public static bool ShouldPlay(CardModel card, AutoPlayType autoPlay) => Listeners().All(m => m.ShouldPlay(card, autoPlay));

        public static Task BeforeDamageReceived(PlayerChoiceContext c, Creature target, decimal amount, ValueProp props, Creature? dealer, CardModel? source) =>
            Each(m => m.BeforeDamageReceived(c, target, amount, props, dealer, source));

        public static Task AfterDamageReceived(PlayerChoiceContext c, Creature target, DamageResult result, ValueProp props, Creature? dealer, CardModel? source) =>
            Each(m => m.AfterDamageReceived(c, target, result, props, dealer, source));

        public static Task AfterDamageGiven(PlayerChoiceContext c, Creature? dealer, DamageResult result, ValueProp props, Creature target, CardModel? source) =>
            Each(m => m.AfterDamageGiven(c, dealer, result, props, target, source));

        public static Task AfterDeath(PlayerChoiceContext c, Creature creature, CardModel? source) =>
            Each(m => m.AfterDeath(c, creature, source, false, 0f));

        public static void TryModifyRestSiteOptions(Player player, ICollection<RestSiteOption> options)
        {
            foreach (var model in Listeners([player])) model.TryModifyRestSiteOptions(player, options);
        }

        public static void TryModifyCardRewardOptions(Player player, List<CardCreationResult> options, CardCreationOptions creationOptions)
        {
            foreach (var model in Listeners(player.RunState.Players)) model.TryModifyCardRewardOptions(player, options, creationOptions);
        }

        /// Whether a treasure room's chest holds a relic.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ShouldGenerateTreasure(IRunState runState) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AfterActEntered(IRunState runState) { }
    }
}

namespace MegaCrit.Sts2.Core.Commands.Builders
{
    /// An attack being built: its source, targets and hits, dealt on Execute.
    public class AttackCommand(decimal damage)
    {
        private List<Creature>? _targets;
        private ICombatState? _allOpponentsOf;
        private int _hits = 1;

        public AbstractModel? ModelSource { get; private set; }
        public CardPlay? CardPlay { get; private set; }
        public Creature? Attacker { get; private set; }

        public AttackCommand FromCard(CardModel card, CardPlay play)
        {
            ModelSource = card;
            CardPlay = play;
            Attacker = card.Owner.Creature;
            return this;
        }

        public AttackCommand FromMonster(MonsterModel monster)
        {
            ModelSource = monster;
            Attacker = monster.Creature;
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AttackCommand Targeting(Creature target)
        {
            _targets = [target];
            return this;
        }

        public AttackCommand TargetingAllOpponents(ICombatState combat)
        {
            _allOpponentsOf = combat;
            return this;
        }

        /// <summary>
        /// Both of these ignore their arguments and return the builder unchanged in this stub, so
        /// no attacker animation or hit effect is played. The game plays the animation and effect
        /// they name.
        /// </summary>
        public AttackCommand WithAttackerAnim(string anim, float delay) => this;
        public AttackCommand WithHitFx(string path) => this;

        public AttackCommand WithHitCount(int hits)
        {
            _hits = hits;
            return this;
        }

        private IEnumerable<Creature> Targets()
        {
            if (_allOpponentsOf == null && _targets != null) return _targets;
            var combat = (CombatState)(_allOpponentsOf ?? Attacker!.CombatState!);
            return Attacker!.IsEnemy ? combat.PlayerCreatures : combat.HittableEnemies;
        }

        public async Task Execute(PlayerChoiceContext? choiceContext)
        {
            for (var i = 0; i < _hits; i++)
            foreach (var target in Targets().Where(t => !t.IsDead).ToList())
                await CreatureCmd.Damage(choiceContext ?? CombatManager.Context, target, damage, ValueProp.Move, Attacker, ModelSource as CardModel);
        }
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    public static class DamageCmd
    {
        public static AttackCommand Attack(decimal damage) => new(damage);
    }

    public static class CreatureCmd
    {
        /// Deals damage: Strength, Weak and Vulnerable on powered attacks, Intangible, block, then HP; at 0 HP the creature dies.
        public static async Task<DamageResult?> Damage(PlayerChoiceContext choiceContext, Creature target, decimal amount, ValueProp props, Creature? dealer, CardModel? cardSource = null)
        {
            if (target.IsDead || target.HasEscaped) return null;
            if (props.IsPoweredAttack() && dealer != null)
            {
                amount += dealer.Strength;
                if (dealer.GetPower<WeakPower>() != null) amount *= 0.75m;
                if (target.GetPower<VulnerablePower>() != null) amount *= 1.5m;
                amount = Math.Max(0, Math.Floor(amount));
            }
            await Hook.BeforeDamageReceived(choiceContext, target, amount, props, dealer, cardSource);
            if (target.GetPower<IntangiblePower>() != null) amount = Math.Min(amount, 1);
            var blocked = props.HasFlag(ValueProp.Unblockable) ? 0 : Math.Min(target.Block, amount);
            target.Block -= blocked;
            target.SetCurrentHpInternal(target.CurrentHp - (amount - blocked));
            var result = new DamageResult { Target = target, BlockedDamage = blocked, UnblockedDamage = amount - blocked, WasTargetKilled = target.IsDead };
            await Hook.AfterDamageReceived(choiceContext, target, result, props, dealer, cardSource);
            await Hook.AfterDamageGiven(choiceContext, dealer, result, props, target, cardSource);
            if (target.IsDead)
            {
                await Hook.AfterDeath(choiceContext, target, cardSource);
                await CombatManager.Instance.Remove(target);
            }
            return result;
        }

        public static async Task Damage(PlayerChoiceContext choiceContext, IEnumerable<Creature> targets, decimal amount, ValueProp props, Creature? dealer, CardModel? cardSource)
        {
            foreach (var target in targets.ToList()) await Damage(choiceContext, target, amount, props, dealer, cardSource);
        }

        public static Task GainBlock(Creature creature, decimal amount, ValueProp props, CardPlay? cardPlay, bool fast)
        {
            // Only Dexterity changes block in this stub. In the game, debuffs such as Frail also
            // lower the block gained.
            if (props.IsPoweredAttack()) amount += creature.Dexterity;
            creature.Block += Math.Max(0, amount);
            return Task.CompletedTask;
        }

        public static Task Heal(Creature creature, decimal amount, bool playAnim)
        {
            creature.SetCurrentHpInternal(creature.CurrentHp + amount);
            return Task.CompletedTask;
        }

        /// The creature flees: it leaves the combat without dying.
        public static Task Escape(Creature creature, bool playAnim)
        {
            creature.HasEscaped = true;
            return CombatManager.Instance.Remove(creature);
        }
    }

    public static class PowerCmd
    {
        public static Task Apply<T>(PlayerChoiceContext choiceContext, Creature target, decimal amount, Creature? applier, CardModel? source) where T : PowerModel =>
            Apply(choiceContext, ModelDb.Power<T>().ToMutable(), target, amount, applier, source, false);

        public static async Task Apply<T>(PlayerChoiceContext choiceContext, IEnumerable<Creature> targets, decimal amount, Creature? applier, CardModel? source) where T : PowerModel
        {
            foreach (var target in targets.ToList()) await Apply<T>(choiceContext, target, amount, applier, source);
        }

        /// Adds amount to the target's power of that kind, or gives it the power; an amount that falls to 0 (or below, where it may not) removes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task Apply(PlayerChoiceContext choiceContext, PowerModel power, Creature target, decimal amount, Creature? applier, CardModel? cardSource, bool silent)
        {
            // No hook runs in this stub, so no model can change or cancel a power being applied.
            // In the game, Artifact, for one, cancels a debuff.
            if (target.IsDead) return Task.CompletedTask;
            var held = target.Powers.FirstOrDefault(p => p.Id == power.Id);
            if (held == null)
            {
                if (amount <= 0 && !power.AllowsNegative) return Task.CompletedTask;
                held = power;
                held.Owner = target;
                target.AddPower(held);
                held.SetAmount(amount);
            }
            else held.SetAmount(held.Amount + amount);
            if (held.Amount == 0 || held.Amount < 0 && !held.AllowsNegative) target.RemovePower(held);
            return Task.CompletedTask;
        }

        public static Task Remove<T>(Creature target) where T : PowerModel
        {
            if (target.GetPower<T>() is { } power) target.RemovePower(power);
            return Task.CompletedTask;
        }
    }

    public static class CardPileCmd
    {
        public static async Task Draw(PlayerChoiceContext choiceContext, decimal count, Player player)
        {
            var pcs = player.PlayerCombatState!;
            for (var i = 0; i < count && pcs.Hand.Count < 10; i++)
            {
                if (pcs.DrawPile.Count == 0)
                {
                    var discarded = pcs.DiscardPile.Cards.ToList();
                    player.RunState.Rng.Shuffle.Shuffle(discarded);
                    foreach (var card in discarded) pcs.DrawPile.AddInternal(card);
                }
                if (pcs.DrawPile.Take(CardPilePosition.Top) is not { } drawn) return;
                pcs.Hand.AddInternal(drawn);
                await Hook.AfterCardDrawn(choiceContext, drawn, true);
            }
        }

        public static Task AddCurseToDeck<T>(Player player) where T : CardModel
        {
            player.Deck.AddInternal(player.RunState.CreateCard<T>(player));
            return Task.CompletedTask;
        }

        public static Task AddGeneratedCardToCombat(CardModel card, PileType pile, Player player, CardPilePosition position)
        {
            card.Owner = player;
            player.PlayerCombatState!.Pile(pile).AddInternal(card, position: position);
            return Hook.AfterCardEnteredCombat(card);
        }

        /// Plays cards from the draw pile without paying for them, at the first enemy where they need a target.
        public static async Task AutoPlayFromDrawPile(PlayerChoiceContext choiceContext, Player player, int count, CardPilePosition position, bool skipXCapture)
        {
            for (var i = 0; i < count; i++)
            {
                if (player.PlayerCombatState!.DrawPile.Take(position) is not { } card) return;
                var target = card.TargetType == TargetType.AnyEnemy ? player.Creature.CombatState?.HittableEnemies.FirstOrDefault() : null;
                if (!await CombatManager.Instance.PlayCard(card, target, AutoPlayType.Default))
                    player.PlayerCombatState.DiscardPile.AddInternal(card);
            }
        }

        public static Task<CardPile?> Add(CardModel card, PileType pile, CardPilePosition position)
        {
            var target = pile == PileType.Deck ? card.Owner.Deck : card.Owner.PlayerCombatState?.Pile(pile);
            target?.AddInternal(card, position: position);
            return Task.FromResult(target);
        }
    }

    public static class CardCmd
    {
        public static EnchantmentModel Enchant<T>(CardModel card, int amount) where T : EnchantmentModel =>
            Enchant(card, ModelDb.Enchantment<T>(), amount);

        public static EnchantmentModel Enchant(CardModel card, EnchantmentModel enchantment, int amount)
        {
            var mutable = enchantment.ToMutable();
            mutable.Card = card;
            mutable.Amount = amount;
            card.Enchantment = mutable;
            return mutable;
        }

        /// Shows a card to the player; the stand-in has no screen to show it on.
        public static void Preview(CardModel card) { }

        public static void PreviewCardPileAdd(CardPile pile, float duration, Nodes.CommonUi.CardPreviewStyle style) { }
    }

    public static class CardSelectCmd
    {
        public static Task<IEnumerable<CardModel>> FromDeck(Player player, CardSelectorPrefs prefs, Func<CardModel, bool>? filter = null) =>
            Task.FromResult<IEnumerable<CardModel>>(PlayerChoice.Choose(player.Deck.Cards.Where(c => filter?.Invoke(c) ?? true), prefs.MaxCount));

        public static Task<IEnumerable<CardModel>> FromDeckForEnchantment(Player player, EnchantmentModel enchantment, int amount, CardSelectorPrefs prefs) =>
            FromDeck(player, prefs, c => c.Enchantment == null && enchantment.CanEnchantCardType(c.Type));
    }

    public static class OrbCmd
    {
        public static async Task Channel(PlayerChoiceContext choiceContext, OrbModel orb, Player player)
        {
            var queue = player.PlayerCombatState!.OrbQueue;
            if (queue.Slots.Count >= queue.Capacity) await EvokeNext(choiceContext, player, true);
            queue.Slots.Add(orb);
        }

        /// Takes the front orb out and does its evoke effect.
        public static async Task EvokeNext(PlayerChoiceContext choiceContext, Player player, bool dequeue)
        {
            var queue = player.PlayerCombatState!.OrbQueue;
            if (queue.Slots.Count == 0) return;
            var orb = queue.Slots[0];
            if (dequeue) queue.Slots.RemoveAt(0);
            await orb.Evoke(choiceContext, player);
        }
    }

    public static class PlayerCmd
    {
        public static Task GainMaxPotionCount(int count, Player player)
        {
            player.MaxPotionCount += count;
            return Task.CompletedTask;
        }
    }

    public static class PotionCmd
    {
        /// Puts a potion of kind T in a free slot; false when every slot is full.
        public static Task<bool> TryToProcure<T>(Player player) where T : PotionModel
        {
            if (player.Potions.Count >= player.MaxPotionCount) return Task.FromResult(false);
            var potion = ModelDb.Potion<T>().ToMutable();
            potion.Owner = player;
            player.Potions.Add(potion);
            return Task.FromResult(true);
        }
    }

    public static class RelicCmd
    {
        public static async Task<RelicModel> Obtain(RelicModel relic, Player player)
        {
            var mutable = relic.ToMutable();
            mutable.Owner = player;
            player.Relics.Add(mutable);
            await mutable.AfterObtained();
            return mutable;
        }
    }

    public static class VfxCmd
    {
        /// <summary>
        /// This stub only adds an empty Node2D named after the path. The game loads the effect at
        /// that path and plays it on the creature.
        /// </summary>
        public static void PlayOnCreatureCenter(Creature creature, string vfxPath) =>
            NCombatRoom.Instance?.CombatVfxContainer.AddChild(new Godot.Node2D { Name = vfxPath });
    }

    public static class Cmd
    {
        /// Animations aren't played, so there is nothing to wait for.
        public static Task CustomScaledWait(float fastSeconds, float normalSeconds) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core.MonsterMoves.Intents
{
    /// What an enemy shows it will do next, as plain data.
    public abstract class AbstractIntent;
    public class DefendIntent : AbstractIntent;
    public class BuffIntent : AbstractIntent;
    public class DebuffIntent(bool strong) : AbstractIntent { public bool Strong => strong; }
    public class SingleAttackIntent(int damage) : AbstractIntent { public int Damage => damage; }
    public class MultiAttackIntent(int damage, int repeat) : AbstractIntent { public int Damage => damage; public int Repeat => repeat; }
}

namespace MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine
{
    public class MoveState(string id) : MonsterMoveStateMachine.MonsterState(id);

    /// An enemy's moves: each turn it does the current move, then goes on to that move's follow-up.
    public class MonsterMoveStateMachine(List<MonsterMoveStateMachine.MonsterState> states, MonsterMoveStateMachine.MoveState initial)
    {
        private bool _setDuringMove;

        public abstract class MonsterState(string id)
        {
            public string Id => id;
        }

        public class MoveState(string id, Func<IReadOnlyList<Creature>, Task> move, AbstractIntent intent)
            : global::MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine.MoveState(id)
        {
            public AbstractIntent Intent => intent;
            public MoveState? FollowUpState { get; set; }
            internal Task Perform(IReadOnlyList<Creature> targets) => move(targets);
        }

        public IReadOnlyList<MonsterState> States => states;
        public MoveState Current { get; private set; } = initial;

        internal async Task TakeTurn(IReadOnlyList<Creature> targets)
        {
            var move = Current;
            _setDuringMove = false;
            await move.Perform(targets);
            if (!_setDuringMove) Current = move.FollowUpState ?? move;
        }

        internal void SetMoveImmediate(global::MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine.MoveState state)
        {
            Current = (MoveState)state;
            _setDuringMove = true;
        }
    }
}
