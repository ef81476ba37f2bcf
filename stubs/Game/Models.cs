// Stand-in for the game's model layer: ids, ModelDb, the model kinds, localization, dynamic vars, hover tips and the mod loader.
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models.CardPools;
using MegaCrit.Sts2.Core.MonsterMoves.Intents;
using MegaCrit.Sts2.Core.MonsterMoves.MonsterMoveStateMachine;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace MegaCrit.Sts2.Core.Models
{
    /// A model's id: the game's own models by class name in upper snake case, a mod's with its assembly as prefix.
    public sealed class ModelId(string entry)
    {
        public string Entry { get; } = entry;

        public static ModelId For(Type type)
        {
            var name = type.Name.ToSnakeCase().ToUpperInvariant();
            return type.Assembly == typeof(ModelId).Assembly
                ? new(name)
                : new($"{type.Assembly.GetName().Name!.ToUpperInvariant()}-{name}");
        }

        public override bool Equals(object? obj) => obj is ModelId other && other.Entry == Entry;
        public override int GetHashCode() => Entry.GetHashCode();
        public override string ToString() => Entry;
        public static bool operator ==(ModelId? a, ModelId? b) => a?.Entry == b?.Entry;
        public static bool operator !=(ModelId? a, ModelId? b) => !(a == b);
    }

    public abstract class AbstractModel
    {
        private ModelId? _id;
        private DynamicVarSet? _vars;

        protected AbstractModel() { }

        /// For the game's data-driven models, whose id doesn't come from a class.
        protected AbstractModel(string entry) => _id = new ModelId(entry);

        public ModelId Id => _id ??= ModelId.For(GetType());
        public bool IsMutable { get; private set; }

        public virtual string LocTable => "";
        public LocString Title => Loc("title");
        public LocString Description => Loc("description");
        protected LocString Loc(string field) => new(LocTable, $"{Id.Entry}.{field}") { Model = this };

        protected internal virtual IEnumerable<DynamicVar> CanonicalVars => [];
        protected virtual IEnumerable<IHoverTip> ExtraHoverTips => [];
        public IEnumerable<IHoverTip> HoverTips => ExtraHoverTips;
        public DynamicVarSet DynamicVars => _vars ??= new DynamicVarSet(CanonicalVars);

        public AbstractModel MutableCopy()
        {
            var copy = (AbstractModel)MemberwiseClone();
            copy.IsMutable = true;
            copy._vars = _vars?.Clone();
            copy.AfterCopied();
            return copy;
        }

        protected virtual void AfterCopied() { }

        protected void AssertMutable()
        {
            if (!IsMutable) throw new InvalidOperationException($"{Id.Entry} is canonical and can't be changed");
        }

        public int FlashCount { get; private set; }
        protected void Flash() => FlashCount++;

        // Hooks: every listening model hears these (see Hook).
        public virtual Task BeforeCombatStart() => Task.CompletedTask;
        public virtual Task AfterCardDrawn(PlayerChoiceContext choiceContext, CardModel card, bool fromHandDraw) => Task.CompletedTask;
        public virtual Task AfterCardEnteredCombat(CardModel card) => Task.CompletedTask;
        public virtual Task AfterCardPlayed(PlayerChoiceContext choiceContext, CardPlay cardPlay) => Task.CompletedTask;
        public virtual bool ShouldPlay(CardModel card, AutoPlayType autoPlayType) => true;
        public virtual Task BeforeDamageReceived(PlayerChoiceContext choiceContext, Creature target, decimal amount, ValueProp props, Creature? dealer, CardModel? cardSource) => Task.CompletedTask;
        public virtual Task AfterDamageReceived(PlayerChoiceContext choiceContext, Creature target, DamageResult result, ValueProp props, Creature? dealer, CardModel? cardSource) => Task.CompletedTask;
        public virtual Task AfterDamageGiven(PlayerChoiceContext choiceContext, Creature? dealer, DamageResult result, ValueProp props, Creature? target, CardModel? cardSource) => Task.CompletedTask;
        public virtual Task AfterDeath(PlayerChoiceContext choiceContext, Creature creature, CardModel? source, bool wasRemovalPrevented, float deathAnimLength) => Task.CompletedTask;
        public virtual bool TryModifyRestSiteOptions(Player player, ICollection<RestSiteOption> options) => false;
        public virtual bool TryModifyCardRewardOptions(Player player, List<CardCreationResult> cardRewardOptions, CardCreationOptions creationOptions) => false;
    }

    public static class ModelExtensions
    {
        public static T ToMutable<T>(this T model) where T : AbstractModel => (T)model.MutableCopy();
    }

    public static class ModelDb
    {
        private static readonly Dictionary<Type, AbstractModel> _byType = [];
        private static readonly Dictionary<ModelId, AbstractModel> _byId = [];

        public static IEnumerable<AbstractModel> All => _byId.Values;
        public static IEnumerable<CharacterModel> AllCharacters => All.OfType<CharacterModel>();
        public static IEnumerable<CardPoolModel> AllCharacterCardPools => AllCharacters.Select(c => c.CardPool);
        public static IEnumerable<EncounterModel> AllEncounters => All.OfType<EncounterModel>();

        public static void Register(AbstractModel model)
        {
            _byId[model.Id] = model;
            if (model.GetType().GetConstructor(Type.EmptyTypes) != null) _byType[model.GetType()] = model;
        }

        public static T Get<T>() where T : AbstractModel => (T)Get(typeof(T));

        public static AbstractModel Get(Type type) =>
            _byType.TryGetValue(type, out var m) ? m : throw new KeyNotFoundException($"{type.Name} is not registered");

        public static T Card<T>() where T : CardModel => Get<T>();
        public static T Power<T>() where T : PowerModel => Get<T>();
        public static T Enchantment<T>() where T : EnchantmentModel => Get<T>();
        public static T Potion<T>() where T : PotionModel => Get<T>();
        public static T Relic<T>() where T : RelicModel => Get<T>();
        public static T Monster<T>() where T : MonsterModel => Get<T>();
        public static T Act<T>() where T : ActModel => Get<T>();
        public static T Encounter<T>() where T : EncounterModel => Get<T>();
        public static T Event<T>() where T : EventModel => Get<T>();
        public static T AncientEvent<T>() where T : AncientEventModel => Get<T>();
        public static T Character<T>() where T : CharacterModel => Get<T>();

        public static T? GetByIdOrNull<T>(ModelId id) where T : AbstractModel =>
            _byId.TryGetValue(id, out var m) ? m as T : null;

        /// Registers the game's own models once: every concrete model class of the game, then its data-driven bosses.
        public static void Init()
        {
            if (_byId.Count > 0) return;
            foreach (var type in typeof(ModelDb).Assembly.GetTypes()
                         .Where(t => t.Namespace?.StartsWith("MegaCrit") == true && !t.IsAbstract
                                     && typeof(AbstractModel).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                Register((AbstractModel)Activator.CreateInstance(type)!);
            foreach (var act in All.OfType<ActModel>().ToList())
            foreach (var entry in act.BossEntries)
                Register(new MegaCrit.Sts2.Core.Models.Encounters.GameBoss(entry));
            foreach (var pool in All.OfType<PoolModel>())
            foreach (var type in pool.GameModels)
                pool.Add(Get(type));
            LocManager.LoadTables(Path.Combine(AppContext.BaseDirectory, "localization", "eng"));
            Nodes.GameScenes.Register();
        }
    }

    /// A pool of models (cards, relics or potions) that the game draws from.
    public abstract class PoolModel : AbstractModel
    {
        private readonly List<AbstractModel> _models = [];
        public IEnumerable<AbstractModel> Models => _models;
        protected internal virtual IEnumerable<Type> GameModels => [];
        public void Add(AbstractModel model) => _models.Add(model);
    }

    public abstract class CardPoolModel : PoolModel
    {
        public IEnumerable<CardModel> Cards => Models.OfType<CardModel>();
    }

    public abstract class RelicPoolModel : PoolModel;

    public abstract class PotionPoolModel : PoolModel;

    public abstract class CharacterModel : AbstractModel
    {
        public override string LocTable => "characters";
        public abstract int StartingHp { get; }
        public abstract CardPoolModel CardPool { get; }
        public abstract IEnumerable<Type> StartingDeck { get; }
        public virtual float AttackAnimDelay => 0.15f;
    }

    public abstract class CardModel : AbstractModel
    {
        private readonly int _canonicalCost;
        private CardEnergyCost? _energyCost;

        protected CardModel(int cost, CardType type, CardRarity rarity, TargetType target)
        {
            _canonicalCost = cost;
            Type = type;
            Rarity = rarity;
            TargetType = target;
        }

        public override string LocTable => "cards";
        public new string Title => TitleLocString.GetFormattedText();
        public LocString TitleLocString => Loc("title");
        public CardType Type { get; }
        public CardRarity Rarity { get; }
        public TargetType TargetType { get; }
        public Player Owner { get; set; } = null!;
        public CardPile? Pile { get; internal set; }
        public bool IsClone { get; private set; }
        public CardModel? DeckVersion { get; private set; }
        public EnchantmentModel? Enchantment { get; internal set; }
        public int FloorAddedToDeck { get; set; }
        public int CurrentUpgradeLevel { get; private set; }

        public virtual int MaxUpgradeLevel => 1;
        public virtual bool CanBeGeneratedByModifiers => true;
        public virtual bool CanBeGeneratedInCombat => true;
        public virtual IEnumerable<CardKeyword> CanonicalKeywords => [];
        public bool HasKeyword(CardKeyword keyword) => CanonicalKeywords.Contains(keyword);
        protected virtual bool ShouldGlowRedInternal => false;
        public bool ShouldGlowRed => ShouldGlowRedInternal;

        protected virtual int CanonicalEnergyCost => _canonicalCost;
        internal int CanonicalCost => CanonicalEnergyCost;
        public CardEnergyCost EnergyCost => _energyCost ??= new CardEnergyCost(this);

        public CombatState? CombatState => Owner?.Creature.CombatState;
        public CombatState? CardScope => CombatState;

        protected virtual Task OnPlay(PlayerChoiceContext choiceContext, CardPlay play) => Task.CompletedTask;
        internal Task Play(PlayerChoiceContext choiceContext, CardPlay play) => OnPlay(choiceContext, play);
        protected virtual void OnUpgrade() { }
        protected virtual void AfterDeserialized() { }

        public void Upgrade()
        {
            AssertMutable();
            if (CurrentUpgradeLevel >= MaxUpgradeLevel) return;
            CurrentUpgradeLevel++;
            OnUpgrade();
        }

        protected override void AfterCopied()
        {
            _energyCost = _energyCost?.CopyFor(this);
            if (Enchantment != null)
            {
                Enchantment = Enchantment.ToMutable();
                Enchantment.Card = this;
            }
        }

        /// The copy of a deck card that lives in one combat.
        public CardModel CopyForCombat()
        {
            var copy = this.ToMutable();
            copy.DeckVersion = this;
            copy.Pile = null;
            return copy;
        }

        public CardModel CreateClone()
        {
            var copy = CopyForCombat();
            copy.IsClone = true;
            return copy;
        }

        public SerializableCard ToSerializable() => new()
        {
            Id = Id,
            CurrentUpgradeLevel = CurrentUpgradeLevel,
            FloorAddedToDeck = FloorAddedToDeck,
            Props = SavedProperties.Write(this),
            Enchantment = Enchantment == null ? null : new SerializableEnchantment
            {
                Id = Enchantment.Id, Amount = Enchantment.Amount, Props = SavedProperties.Write(Enchantment),
            },
        };

        public static CardModel FromSerializable(SerializableCard card)
        {
            var model = (ModelDb.GetByIdOrNull<CardModel>(card.Id!) ?? throw new KeyNotFoundException(card.Id?.Entry)).ToMutable();
            for (var i = 0; i < card.CurrentUpgradeLevel; i++) model.Upgrade();
            model.FloorAddedToDeck = card.FloorAddedToDeck;
            SavedProperties.Read(model, card.Props);
            if (card.Enchantment is { Id: { } id } e && ModelDb.GetByIdOrNull<EnchantmentModel>(id) is { } enchantment)
            {
                CardCmd.Enchant(model, enchantment, e.Amount);
                SavedProperties.Read(model.Enchantment!, e.Props);
            }
            model.AfterDeserialized();
            return model;
        }
    }

    /// A card's cost: its canonical cost or a custom base, upgrade changes, and changes for this combat.
    public sealed class CardEnergyCost(CardModel card)
    {
        private int? _customBase;
        private int _upgrade;
        private int _thisCombat;

        internal CardEnergyCost CopyFor(CardModel copy) =>
            new(copy) { _customBase = _customBase, _upgrade = _upgrade, _thisCombat = _thisCombat };

        private int Base => (_customBase ?? card.CanonicalCost) + _upgrade;
        public void UpgradeBy(int amount) => _upgrade += amount;
        public void AddThisCombat(int amount) => _thisCombat += amount;
        public void SetCustomBaseCost(int cost) => _customBase = cost;

        public int GetWithModifiers(CostModifiers modifiers) =>
            Base < 0 ? Base : Math.Max(0, Base + (modifiers.HasFlag(CostModifiers.ThisCombat) ? _thisCombat : 0));

        public int Current => GetWithModifiers(CostModifiers.All);
    }

    internal static class SavedProperties
    {
        private static IEnumerable<PropertyInfo> Of(object model) =>
            model.GetType().GetProperties().Where(p => p.GetCustomAttribute<SavedPropertyAttribute>() != null);

        public static Dictionary<string, JsonElement> Write(object model) =>
            Of(model).ToDictionary(p => p.Name, p => JsonSerializer.SerializeToElement(p.GetValue(model), p.PropertyType));

        public static void Read(object model, Dictionary<string, JsonElement>? props)
        {
            foreach (var p in Of(model))
                if (props != null && props.TryGetValue(p.Name, out var value))
                    p.SetValue(model, value.Deserialize(p.PropertyType));
        }
    }

    public abstract class EnchantmentModel : AbstractModel
    {
        public override string LocTable => "enchantments";
        public CardModel Card { get; internal set; } = null!;
        public int Amount { get; internal set; }
        public virtual bool CanEnchantCardType(CardType cardType) => true;
        public virtual bool ShowAmount => false;
        public virtual int DisplayAmount => Amount;
        public virtual int EnchantPlayCount(int originalPlayCount) => originalPlayCount;
    }

    public abstract class PowerModel : AbstractModel
    {
        private object? _internalData;

        public override string LocTable => "powers";
        public Creature Owner { get; internal set; } = null!;
        public decimal Amount { get; private set; }
        public virtual PowerType Type => PowerType.Buff;
        public virtual PowerStackType StackType => PowerStackType.Counter;
        public virtual bool ShouldScaleInMultiplayer => false;
        public virtual int DisplayAmount => (int)Amount;
        public virtual AbstractModel? OriginModel => null;
        public virtual bool ShouldOwnerDeathTriggerFatal() => true;

        /// May the amount go below zero (Strength may, a debuff's duration may not).
        protected internal virtual bool AllowsNegative => false;
        protected internal virtual decimal StrengthChange => 0;
        protected internal virtual decimal DexterityChange => 0;
        /// Removed when its owner's turn ends.
        protected internal virtual bool EndsWithTurn => false;
        /// Loses one each time its owner's turn ends.
        protected internal virtual bool CountsDownWithTurns => false;

        public event Action? DisplayAmountChanged;
        public void InvokeDisplayAmountChanged() => DisplayAmountChanged?.Invoke();

        public void SetAmount(decimal amount)
        {
            Amount = amount;
            InvokeDisplayAmountChanged();
        }

        protected virtual object InitInternalData() => new();
        public T GetInternalData<T>() where T : class => (T)(_internalData ??= InitInternalData());
    }

    public abstract class RelicModel : AbstractModel
    {
        public override string LocTable => "relics";
        public Player Owner { get; internal set; } = null!;
        public abstract RelicRarity Rarity { get; }
        public virtual bool HasUponPickupEffect => false;
        public virtual string PackedIconPath => $"res://images/relics/{Id.Entry.ToLowerInvariant()}.png";
        protected virtual string PackedIconOutlinePath => $"res://images/relics/{Id.Entry.ToLowerInvariant()}_outline.png";
        protected virtual string BigIconPath => $"res://images/relics/big/{Id.Entry.ToLowerInvariant()}.png";
        public virtual Task AfterObtained() => Task.CompletedTask;
        protected virtual bool IsAllowedInternal(IRunState runState) => true;
        public bool IsAllowed(IRunState runState) => IsAllowedInternal(runState);

        /// The second half of the third act's rows.
        public bool IsLateInAct3(IRunState runState) =>
            runState.CurrentActIndex >= 2 && runState.CurrentMapCoord.row >= runState.Map.GetRowCount() / 2;
    }

    public abstract class PotionModel : AbstractModel
    {
        public override string LocTable => "potions";
        public Player Owner { get; internal set; } = null!;
        public abstract PotionRarity Rarity { get; }
        public abstract PotionUsage Usage { get; }
        public virtual TargetType TargetType => TargetType.Self;
        protected virtual Task OnUse(PlayerChoiceContext choiceContext, Creature target) => Task.CompletedTask;

        /// Drinks the potion: its effect, then it leaves its slot.
        public async Task Use(Creature? target = null)
        {
            Owner.Potions.Remove(this);
            await OnUse(new ThrowingPlayerChoiceContext(), target ?? Owner.Creature);
        }
    }

    public abstract class OrbModel : AbstractModel
    {
        public override string LocTable => "orbs";
        public virtual Task Evoke(PlayerChoiceContext choiceContext, Player owner) => Task.CompletedTask;
    }

    public abstract class MonsterModel : AbstractModel
    {
        public override string LocTable => "monsters";
        public Creature Creature { get; internal set; } = null!;
        public virtual int MinInitialHp => 10;
        public virtual int MaxInitialHp => MinInitialHp;
        /// The damage of the plain attack the game's simple monsters repeat.
        protected virtual int AttackDamage => 5;
        public MonsterMoveStateMachine? MoveStateMachine { get; private set; }
        public virtual IEnumerable<string> AssetPaths => [];
        public virtual NCreatureVisuals? CreateCustomVisuals() => null;
        public virtual Task AfterAddedToRoom() => Task.CompletedTask;

        /// <summary>
        /// A monster that doesn't override this repeats one plain attack every turn, while the
        /// game's monsters each build their own set of moves.
        /// </summary>
        protected virtual MonsterMoveStateMachine GenerateMoveStateMachine()
        {
            var attack = new MonsterMoveStateMachine.MoveState("ATTACK",
                _ => DamageCmd.Attack(AttackDamage).FromMonster(this).Execute(null), new SingleAttackIntent(AttackDamage));
            attack.FollowUpState = attack;
            return new MonsterMoveStateMachine([attack], attack);
        }

        internal void SetUpMoves() => MoveStateMachine = GenerateMoveStateMachine();
        public void SetMoveImmediate(MoveState state, bool forceTransition) => MoveStateMachine?.SetMoveImmediate(state);
    }

    public abstract class EncounterModel : AbstractModel
    {
        protected EncounterModel(RoomType roomType) => RoomType = roomType;
        protected EncounterModel(string entry, RoomType roomType) : base(entry) => RoomType = roomType;

        public override string LocTable => "encounters";
        public RoomType RoomType { get; }
        public virtual IEnumerable<MonsterModel> AllPossibleMonsters => [];
        public virtual bool IsValidForAct(ActModel act) => false;
        protected virtual IReadOnlyList<(MonsterModel, string?)> GenerateMonsters() => [];
        internal IReadOnlyList<(MonsterModel, string?)> CreateMonsters() => GenerateMonsters();

        public bool ShouldGiveRewards
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => true;
        }

        public virtual string BossNodePath => $"res://images/map/bosses/{Id.Entry.ToLowerInvariant()}";

        public MegaCrit.Sts2.Core.Bindings.MegaSpine.MegaSpineResource? BossNodeSpineResource =>
            ResourceLoader.Exists(BossNodePath) ? ResourceLoader.Load<MegaCrit.Sts2.Core.Bindings.MegaSpine.MegaSpineResource>(BossNodePath) : null;

        public IEnumerable<string> MapNodeAssetPaths
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => ResourceLoader.Exists(BossNodePath) ? [BossNodePath] : [BossNodePath + ".png", BossNodePath + "_outline.png"];
        }

        public virtual string? CustomRunHistoryIconPath => null;
        public virtual string? CustomRunHistoryIconOutlinePath => null;
        public virtual BackgroundAssets? CustomEncounterBackground(ActModel parentAct, Rng rng) => null;
    }

    public abstract class EventModel : AbstractModel
    {
        private IReadOnlyList<EventOption>? _options;

        public override string LocTable => "events";
        public Player? Owner { get; internal set; }
        public virtual ActModel[] Acts => [];
        public bool IsFinished { get; private set; }
        public LocString? FinishedDescription { get; private set; }
        public IReadOnlyList<EventOption> Options => _options ??= GenerateInitialOptions();

        protected virtual IReadOnlyList<EventOption> GenerateInitialOptions() => [];

        public EventOption Option(Func<Task> onChosen, IHoverTip tip, string key) => Option(onChosen, key) with { HoverTip = tip };

        public EventOption Option(Func<Task> onChosen, string key)
        {
            var prefix = $"{Id.Entry}.pages.{key}.options.{onChosen.Method.Name.ToSnakeCase().ToUpperInvariant()}";
            return new EventOption(onChosen, new LocString(LocTable, prefix + ".title") { Model = this },
                new LocString(LocTable, prefix + ".description") { Model = this });
        }

        public LocString PageDescription(string key) => new(LocTable, $"{Id.Entry}.pages.{key}.description") { Model = this };

        public void SetEventFinished(LocString description)
        {
            IsFinished = true;
            FinishedDescription = description;
        }
    }

    public abstract class AncientEventModel : EventModel
    {
        public virtual bool IsValidForAct(ActModel act) => false;
        public IReadOnlyList<RelicModel> Offer { get; private set; } = [];

        /// The relics the ancient may offer; three distinct ones are drawn.
        protected internal virtual IEnumerable<RelicModel> OfferPool => [];

        protected internal virtual IReadOnlyList<RelicModel> DrawOffer(Rng rng)
        {
            var left = OfferPool.ToList();
            List<RelicModel> offer = [];
            while (offer.Count < 3 && left.Count > 0)
            {
                var pick = rng.NextItem(left)!;
                offer.Add(pick);
                left.Remove(pick);
            }
            return offer;
        }

        /// An ancient restores its visitor to full HP before it speaks.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void BeforeEventStarted(bool isPreFinished)
        {
            if (Owner is not { } player) return;
            player.Creature.SetCurrentHpInternal(player.Creature.MaxHp);
            if (!isPreFinished) Offer = DrawOffer(player.RunState.Rng.Ancients);
        }
    }

    public abstract class ActModel : AbstractModel
    {
        private int _bossesPulled;

        public override string LocTable => "acts";
        public abstract int Index { get; }
        protected internal abstract IEnumerable<string> BossEntries { get; }
        protected virtual IEnumerable<Type> Ancients => [];
        public Color MapTraveledColor => new(0.3f, 0.25f, 0.2f);
        public Color MapBgColor => new(0.8f, 0.75f, 0.6f);
        public string BackgroundScene => $"res://scenes/backgrounds/{Id.Entry.ToLowerInvariant()}.tscn";

        public EncounterModel BossEncounter { get; private set; } = null!;
        public EncounterModel? SecondBossEncounter { get; private set; }
        public bool HasSecondBoss => SecondBossEncounter != null;
        public void SetSecondBossEncounter(EncounterModel encounter) => SecondBossEncounter = encounter;

        /// The act's own bosses, then every registered mod boss valid for it.
        public IEnumerable<EncounterModel> AllBossEncounters =>
            BossEntries.Select(e => ModelDb.GetByIdOrNull<EncounterModel>(new ModelId(e))!)
                .Concat(ModelDb.AllEncounters.Where(e => e.RoomType == RoomType.Boss
                    && e.GetType().Assembly != typeof(ActModel).Assembly && e.IsValidForAct(this)));

        public IEnumerable<string> AssetPaths
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => AllBossEncounters
                .SelectMany(e => new[]
                {
                    Helpers.ImageHelper.GetRoomIconPath(Map.MapPointType.Boss, RoomType.Boss, e.Id),
                    Helpers.ImageHelper.GetRoomIconOutlinePath(Map.MapPointType.Boss, RoomType.Boss, e.Id),
                })
                .Prepend(BackgroundScene).Distinct();
        }

        /// The act's own ancients, then every registered mod ancient valid for it.
        protected IEnumerable<AncientEventModel> UnlockedAncients() =>
            Ancients.Select(t => (AncientEventModel)ModelDb.Get(t))
                .Concat(ModelDb.All.OfType<AncientEventModel>()
                    .Where(a => a.GetType().Assembly != typeof(ActModel).Assembly && a.IsValidForAct(this)));

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual IEnumerable<AncientEventModel> GetUnlockedAncients() => UnlockedAncients();

        /// Draws the act's boss; the game's top level gives the last act a second one.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void GenerateRooms(Rng rng, MegaCrit.Sts2.Core.Unlocks.UnlockState unlockState, bool isMultiplayer, bool isDaily)
        {
            _bossesPulled = 0;
            SecondBossEncounter = null;
            BossEncounter = rng.NextItem(AllBossEncounters)!;
            if (Index == 2 && RunManager.Instance.AscensionManager?.HasLevel(Entities.Ascension.AscensionLevel.DoubleBoss) == true)
                SecondBossEncounter = rng.NextItem(AllBossEncounters.Where(e => e.Id != BossEncounter.Id));
        }

        /// The next fight of a room type: the boss, then the second boss; a weak fight otherwise.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EncounterModel? PullNextEncounter(RoomType roomType)
        {
            // Every non-boss room gets the same MiteTrio here, where the game picks its fights by
            // act and room type.
            if (roomType != RoomType.Boss) return ModelDb.Encounter<MegaCrit.Sts2.Core.Models.Encounters.MiteTrio>();
            return _bossesPulled++ == 0 ? BossEncounter : SecondBossEncounter ?? BossEncounter;
        }
    }
}

namespace MegaCrit.Sts2.Core.Events
{
    public record EventOption(Func<Task> OnChosen, LocString Title, LocString Description)
    {
        public IHoverTip? HoverTip { get; init; }
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    using MegaCrit.Sts2.Core.Models;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInitializerAttribute(string methodName) : Attribute
    {
        public string MethodName => methodName;
    }

    /// The game's mod loader: registers a mod's models, reads its tables and calls its initializer, once per mod.
    public static class ModManager
    {
        private static readonly Dictionary<string, Assembly> _loaded = [];

        public static Assembly LoadMod(string dllPath)
        {
            ModelDb.Init();
            var assembly = Assembly.LoadFrom(dllPath);
            var name = assembly.GetName().Name!;
            if (_loaded.TryGetValue(name, out var done)) return done;
            _loaded[name] = assembly;
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(AbstractModel).IsAssignableFrom(t)
                                                                && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var model = (AbstractModel)Activator.CreateInstance(type)!;
                ModelDb.Register(model);
                foreach (var pool in type.GetCustomAttributes<BaseLib.Utils.PoolAttribute>())
                    ((PoolModel)ModelDb.Get(pool.PoolType)).Add(model);
            }
            LocManager.LoadTables(ResourceLoader.Globalize($"res://{name}/localization/eng"));
            foreach (var type in assembly.GetTypes())
                if (type.GetCustomAttribute<ModInitializerAttribute>() is { } init)
                    type.GetMethod(init.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, null);
            return assembly;
        }
    }
}

namespace MegaCrit.Sts2.Core.Logging
{
    public sealed class Logger(string name)
    {
        public static readonly List<string> Lines = [];

        public void Info(string message)
        {
            lock (Lines) Lines.Add($"[{name}] {message}");
            Console.Error.WriteLine($"[{name}] {message}");
        }
    }
}

namespace MegaCrit.Sts2.Core.Localization
{
    using MegaCrit.Sts2.Core.Models;

    public static class LocManager
    {
        private static readonly Dictionary<string, Dictionary<string, string>> _tables = [];
        internal static readonly Logger Log = new("Loc");

        /// Reads every table file of a folder; a mod's keys join the game's table of the same name.
        public static void LoadTables(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                var table = Path.GetFileNameWithoutExtension(file);
                if (!_tables.TryGetValue(table, out var keys)) _tables[table] = keys = [];
                foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!)
                    keys[key] = value;
            }
        }

        public static string? Lookup(string table, string key) =>
            _tables.TryGetValue(table, out var keys) && keys.TryGetValue(key, out var value) ? value : null;
    }

    public class LocString(string table, string key)
    {
        private readonly Dictionary<string, object> _args = [];
        public string Table => table;
        public string Key => key;
        internal AbstractModel? Model { get; init; }
        public bool Exists => LocManager.Lookup(table, key) != null;

        public void Add(string name, object value) => _args[name] = value;

        /// The table's text with each {Name} filled from Add, then from the model's vars; a missing key shows the key.
        public string GetFormattedText()
        {
            if (LocManager.Lookup(table, key) is not { } text)
            {
                LocManager.Log.Info($"Missing localization {table}: {key}");
                return key;
            }
            return Regex.Replace(text, @"\{(\w+)\}", m =>
                _args.TryGetValue(m.Groups[1].Value, out var arg) ? Format(arg)
                : Model?.DynamicVars.TryGet(m.Groups[1].Value) is { } v ? Format(v)
                : m.Value);
        }

        private static string Format(object value) => value switch
        {
            LocString s => s.GetFormattedText(),
            StringVar s => s.StringValue,
            DynamicVar v => v.BaseValue.ToString("0.##"),
            _ => value.ToString() ?? "",
        };

        public override string ToString() => GetFormattedText();
    }
}

namespace MegaCrit.Sts2.Core.Localization.DynamicVars
{
    using MegaCrit.Sts2.Core.Models;

    public class DynamicVar(string name, decimal baseValue)
    {
        public string Name => name;
        public decimal BaseValue { get; set; } = baseValue;
        public int IntValue => (int)BaseValue;
        public void UpgradeValueBy(decimal delta) => BaseValue += delta;
        public DynamicVar Clone() => (DynamicVar)MemberwiseClone();
    }

    public class StringVar(string name, string value) : DynamicVar(name, 0)
    {
        public string StringValue { get; set; } = value;
    }

    public class DamageVar(decimal amount, ValueProp props) : DynamicVar("Damage", amount)
    {
        public ValueProp Props => props;
    }

    public class CardsVar(int cards) : DynamicVar("Cards", cards);

    public class IntVar(string name, int value) : DynamicVar(name, value);

    public class EnergyVar(int energy) : DynamicVar("Energy", energy);

    public class HealVar(int heal) : DynamicVar("Heal", heal);

    /// A power amount; named after the power ("Strength" for StrengthPower) unless given a name.
    public class PowerVar<T>(string name, decimal amount) : DynamicVar(name, amount) where T : PowerModel
    {
        public PowerVar(decimal amount) : this(typeof(T).Name.Replace("Power", ""), amount) { }
    }

    public class DynamicVarSet(IEnumerable<DynamicVar> vars)
    {
        private readonly Dictionary<string, DynamicVar> _vars = vars.ToDictionary(v => v.Name);
        public DynamicVar this[string key] => _vars[key];
        public DynamicVar? TryGet(string key) => _vars.GetValueOrDefault(key);
        public DynamicVar Strength => this["Strength"];
        public DynamicVar Dexterity => this["Dexterity"];
        public DynamicVar Cards => this["Cards"];
        public DynamicVar Energy => this["Energy"];
        public DynamicVar Heal => this["Heal"];
        public DamageVar Damage => (DamageVar)this["Damage"];
        public DynamicVarSet Clone() => new(_vars.Values.Select(v => v.Clone()));
    }
}

namespace MegaCrit.Sts2.Core.HoverTips
{
    using MegaCrit.Sts2.Core.Models;

    public interface IHoverTip
    {
        LocString Title { get; }
        LocString Description { get; }
    }

    public record HoverTip(LocString Title, LocString Description) : IHoverTip;

    public enum StaticHoverTip { Evoke, Channel, ChangePlay, Retain, AssistOrReplay }

    public static class HoverTipFactory
    {
        private static IHoverTip Of(AbstractModel model) => new HoverTip(model.Title, model.Description);
        public static IHoverTip FromPower<T>() where T : PowerModel => Of(ModelDb.Power<T>());
        public static IHoverTip FromCard<T>() where T : CardModel => Of(ModelDb.Card<T>());
        public static IHoverTip FromPotion<T>() where T : PotionModel => Of(ModelDb.Potion<T>());
        public static IHoverTip FromEnchantment<T>(int amount) where T : EnchantmentModel => Of(ModelDb.Enchantment<T>());

        public static IHoverTip Static(StaticHoverTip tip, params DynamicVar[] vars)
        {
            var key = tip.ToString().ToSnakeCase().ToUpperInvariant();
            var title = new LocString("static_hover_tips", key + ".title");
            var description = new LocString("static_hover_tips", key + ".description");
            foreach (var v in vars) description.Add(v.Name, v);
            return new HoverTip(title, description);
        }
    }
}
