// Stand-in for the game's runs: the run manager and state, seeded Rng, maps, rooms, saves, progress and ascension.
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Factories;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Models.RelicPools;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace MegaCrit.Sts2.Core.Random
{
    /// A seeded random stream; the same seed and name give the same numbers.
    public class Rng
    {
        private readonly System.Random _random;

        public Rng(uint seed, string name)
        {
            uint hash = 2166136261;
            foreach (var c in name) hash = (hash ^ c) * 16777619;
            _random = new System.Random((int)(seed ^ hash));
        }

        public double NextDouble() => _random.NextDouble();
        public bool NextBool() => _random.Next(2) == 0;
        public int NextInt(int min, int max) => _random.Next(min, max);

        /// One item drawn evenly; null when there are none.
        public T? NextItem<T>(IEnumerable<T> items)
        {
            var list = items.ToList();
            return list.Count == 0 ? default : list[_random.Next(list.Count)];
        }

        public void Shuffle<T>(List<T> items)
        {
            for (var i = items.Count - 1; i > 0; i--)
            {
                var j = _random.Next(i + 1);
                (items[i], items[j]) = (items[j], items[i]);
            }
        }
    }
}

namespace MegaCrit.Sts2.Core.Unlocks
{
    public class UnlockState;
}

namespace MegaCrit.Sts2.Core.Settings
{
    public enum FastModeType { Normal, Fast, Instant }
}

namespace MegaCrit.Sts2.Core.Entities.Ascension
{
    public enum AscensionLevel { None = 0, DeadlyEnemies = 2, ToughEnemies = 3, AscendersBane = 5, DoubleBoss = 10 }

    public class AscensionManager(int level)
    {
        public int Level => level;
        public bool HasLevel(AscensionLevel ascension) => level >= (int)ascension;

        /// The game's own ascension effects on a new player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyEffectsTo(Player player)
        {
            if (HasLevel(AscensionLevel.AscendersBane))
                player.Deck.AddInternal(player.RunState.CreateCard<MegaCrit.Sts2.Core.Models.Cards.AscendersBane>(player), silent: true);
        }
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class AscensionHelper
    {
        public static bool HasAscension(this AscensionLevel level) => RunManager.Instance.AscensionManager?.HasLevel(level) == true;
        public static int GetValueIfAscension(AscensionLevel level, int ifActive, int otherwise) => level.HasAscension() ? ifActive : otherwise;
    }

    public static class TaskHelper
    {
        private static readonly Logger _log = new("Task");

        public static Task RunSafely(Task task) => task.ContinueWith(t =>
        {
            if (t.Exception != null) _log.Info($"Task failed: {t.Exception}");
        }, TaskContinuationOptions.ExecuteSynchronously);
    }

    public static class ImageHelper
    {
        /// A room's icon: a mod encounter's run-history icon, else the game's own.
        public static string GetRoomIconPath(MapPointType pointType, RoomType roomType, ModelId id) =>
            ModelDb.GetByIdOrNull<EncounterModel>(id)?.CustomRunHistoryIconPath ?? $"res://images/ui/run_history/{id.Entry.ToLowerInvariant()}.png";

        public static string GetRoomIconOutlinePath(MapPointType pointType, RoomType roomType, ModelId id) =>
            ModelDb.GetByIdOrNull<EncounterModel>(id)?.CustomRunHistoryIconOutlinePath ?? $"res://images/ui/run_history/{id.Entry.ToLowerInvariant()}_outline.png";
    }

    public static class NodeHelpers
    {
        public static void AddChildSafely(this Node parent, Node? child)
        {
            if (child != null) parent.AddChild(child);
        }
    }
}

namespace MegaCrit.Sts2.Core.Assets
{
    public class AssetCache
    {
        private readonly Dictionary<string, Resource> _assets = [];
        /// Loads each path that exists; images as textures, other files as plain resources.
        public void Preload(IEnumerable<string> paths)
        {
            foreach (var path in paths.Where(p => !_assets.ContainsKey(p) && ResourceLoader.Exists(p)))
                _assets[path] = path.EndsWith(".png") ? ResourceLoader.Load<Texture2D>(path) : ResourceLoader.Load<Resource>(path);
        }

        public bool ContainsKey(string path) => _assets.ContainsKey(path);

        public T GetAsset<T>(string path) where T : Resource =>
            _assets.TryGetValue(path, out var asset) ? (T)asset : throw new KeyNotFoundException($"Asset not preloaded: {path}");

        public Texture2D GetTexture2D(string path) => GetAsset<Texture2D>(path);
    }

    public static class PreloadManager
    {
        public static AssetCache Cache { get; } = new();
    }
}

namespace MegaCrit.Sts2.Core.Map
{
    public enum MapPointType { Unassigned, Ancient, Monster, Elite, Event, Treasure, RestSite, Shop, Boss }

    public record struct MapCoord(int col, int row);

    public class MapPoint(int col, int row)
    {
        public MapCoord coord { get; } = new(col, row);
        public MapPointType PointType { get; set; }
        public bool CanBeModified { get; set; } = true;
        public List<MapPoint> Children { get; } = [];
        public void AddChildPoint(MapPoint child) => Children.Add(child);
    }

    /// A small act map: the start, rows of three ordinary points, the boss and, where the act has one, the second boss above it.
    public class ActMap
    {
        private static readonly MapPointType[] _rows =
            [MapPointType.Monster, MapPointType.Event, MapPointType.Treasure, MapPointType.Monster, MapPointType.Treasure, MapPointType.RestSite];
        private readonly Dictionary<MapCoord, MapPoint> _grid = [];

        public ActMap(bool hasSecondBoss)
        {
            StartingMapPoint = new MapPoint(1, 0) { PointType = MapPointType.Ancient };
            BossMapPoint = new MapPoint(1, _rows.Length + 1) { PointType = MapPointType.Boss };
            for (var row = 1; row <= _rows.Length; row++)
            for (var col = 0; col < 3; col++)
                _grid[new(col, row)] = new MapPoint(col, row) { PointType = _rows[row - 1] };
            foreach (var point in GetPointsInRow(1)) StartingMapPoint.AddChildPoint(point);
            foreach (var point in _grid.Values.ToList())
            foreach (var next in GetPointsInRow(point.coord.row + 1).Where(n => Math.Abs(n.coord.col - point.coord.col) <= 1))
                point.AddChildPoint(next);
            foreach (var point in GetPointsInRow(_rows.Length)) point.AddChildPoint(BossMapPoint);
            if (hasSecondBoss)
            {
                SecondBossMapPoint = new MapPoint(1, BossMapPoint.coord.row + 1) { PointType = MapPointType.Boss };
                BossMapPoint.AddChildPoint(SecondBossMapPoint);
            }
        }

        public MapPoint StartingMapPoint { get; }
        public MapPoint BossMapPoint { get; }
        public MapPoint? SecondBossMapPoint { get; }
        public IEnumerable<MapPoint> AllPoints => _grid.Values.Prepend(StartingMapPoint).Append(BossMapPoint).Concat(SecondBossMapPoint is { } s ? [s] : []);

        /// Rows of the start and the ordinary points; the boss rows come after them.
        public int GetRowCount() => _rows.Length + 1;

        public IEnumerable<MapPoint> GetPointsInRow(int row) => _grid.Values.Where(p => p.coord.row == row).OrderBy(p => p.coord.col);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MapPoint? GetPoint(int col, int row) => AllPoints.FirstOrDefault(p => p.coord == new MapCoord(col, row));

        public MapPoint? GetPoint(MapCoord coord) => GetPoint(coord.col, coord.row);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasPoint(MapCoord coord) => AllPoints.Any(p => p.coord == coord);
    }
}

namespace MegaCrit.Sts2.Core.Rooms
{
    public enum RoomType { Monster, Elite, Boss, Event, Treasure, RestSite, Shop }

    public class BackgroundAssets(string scenePath, IReadOnlyList<string> layers)
    {
        public string ScenePath => scenePath;
        public IReadOnlyList<string> Layers => layers;
    }

    public abstract class AbstractRoom(RoomType roomType)
    {
        public RoomType RoomType => roomType;
        public bool IsVictoryRoom => false;
    }

    public class CombatRoom(EncounterModel encounter, BackgroundAssets background) : AbstractRoom(encounter.RoomType)
    {
        public EncounterModel Encounter => encounter;
        public BackgroundAssets Background => background;
    }

    public class EventRoom(EventModel? ev) : AbstractRoom(RoomType.Event)
    {
        public EventModel? Event { get; internal set; } = ev;
    }

    public class TreasureRoom() : AbstractRoom(RoomType.Treasure)
    {
        public RelicModel? Relic { get; internal set; }
    }

    public class RestSiteRoom() : AbstractRoom(RoomType.RestSite)
    {
        public List<RestSiteOption> Options { get; } = [];
    }
}

namespace MegaCrit.Sts2.Core.Entities.RestSite
{
    public abstract class RestSiteOption(Player owner)
    {
        public Player Owner => owner;
        public abstract string OptionId { get; }
        public virtual string IconPath => $"res://images/ui/rest_site/{OptionId.ToLowerInvariant()}.png";
        public LocString Title => new("rest_site_ui", $"OPTION_{OptionId}.title");
        public LocString Description => new("rest_site_ui", $"OPTION_{OptionId}.description");
        /// Does what the option says; false when nothing came of it.
        public abstract Task<bool> OnSelect();
    }

    public class HealRestSiteOption(Player owner) : RestSiteOption(owner)
    {
        public override string OptionId => "HEAL";

        public override async Task<bool> OnSelect()
        {
            await CreatureCmd.Heal(Owner.Creature, Math.Floor(Owner.Creature.MaxHp * 0.3m), true);
            return true;
        }
    }

    public class SmithRestSiteOption(Player owner) : RestSiteOption(owner)
    {
        public override string OptionId => "SMITH";

        public override async Task<bool> OnSelect()
        {
            var cards = await CardSelectCmd.FromDeck(Owner, new CardSelectorPrefs(new("card_selection", "TO_UPGRADE"), 1),
                c => c.CurrentUpgradeLevel < c.MaxUpgradeLevel);
            foreach (var card in cards) card.Upgrade();
            return cards.Any();
        }
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public record MapPointHistoryEntry(MapPoint Point, IReadOnlyList<AbstractRoom> Rooms);

    public class RunRngSet(uint seed)
    {
        public uint Seed => seed;
        public Rng Acts { get; } = new(seed, "acts");
        public Rng Ancients { get; } = new(seed, "ancients");
        public Rng Events { get; } = new(seed, "events");
        public Rng Rewards { get; } = new(seed, "rewards");
        public Rng Treasure { get; } = new(seed, "treasure");
        public Rng Shuffle { get; } = new(seed, "shuffle");
        public Rng MonsterHp { get; } = new(seed, "monster_hp");
        public Rng CombatCardGeneration { get; } = new(seed, "combat_card_generation");
        public Rng CombatCardSelection { get; } = new(seed, "combat_card_selection");
        public Rng Niche { get; } = new(seed, "niche");
    }

    public interface IRunState
    {
        ActModel Act { get; }
        ActMap Map { get; }
        int CurrentActIndex { get; }
        MapCoord CurrentMapCoord { get; }
        MapPoint? CurrentMapPoint { get; }
        AbstractRoom? CurrentRoom { get; }
        IReadOnlyList<IReadOnlyList<MapPointHistoryEntry>> MapPointHistory { get; }
        RunRngSet Rng { get; }
        IReadOnlyList<Player> Players { get; }
        int AscensionLevel { get; }
        T CreateCard<T>(Player owner) where T : CardModel;
    }

    public class RunState(uint seed, int ascensionLevel, IReadOnlyList<ActModel> acts) : IRunState
    {
        private ActMap _map = null!;
        internal readonly List<List<MapPointHistoryEntry>> History = [[], [], []];
        internal readonly List<Player> PlayerList = [];

        public IReadOnlyList<ActModel> Acts => acts;
        public ActModel Act => acts[CurrentActIndex];
        public int CurrentActIndex { get; internal set; }
        public MapPoint? CurrentMapPoint { get; internal set; }
        public MapCoord CurrentMapCoord => CurrentMapPoint?.coord ?? default;
        public AbstractRoom? CurrentRoom { get; internal set; }
        public IReadOnlyList<IReadOnlyList<MapPointHistoryEntry>> MapPointHistory => History;
        public RunRngSet Rng { get; } = new(seed);
        public IReadOnlyList<Player> Players => PlayerList;
        public int AscensionLevel => ascensionLevel;
        public int TotalFloor => History.Sum(a => a.Count);

        public ActMap Map
        {
            get => _map;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _map = value;
        }

        public T CreateCard<T>(Player owner) where T : CardModel
        {
            var card = ModelDb.Card<T>().ToMutable();
            card.Owner = owner;
            card.FloorAddedToDeck = TotalFloor;
            return card;
        }
    }

    public class InputSynchronizer
    {
        /// What the other players were sent, in order.
        public List<NetScreenType> SentScreens { get; } = [];
        public void SyncLocalScreen(NetScreenType screenType) => SentScreens.Add(screenType);
    }

    /// Runs a run the way the game does: its start, acts, map points and rooms, rewards, the win, saving and loading.
    public class RunManager
    {
        private long _winTime;
        private static readonly Logger _log = new("Run");

        public static RunManager Instance { get; } = new();
        public RunState? State { get; private set; }
        public AscensionManager? AscensionManager { get; private set; }
        public InputSynchronizer InputSynchronizer { get; } = new();
        public NRewardsScreen? RewardsScreen { get; private set; }

        public long WinTime
        {
            get => _winTime;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _winTime = value;
        }

        public async Task<RunState> StartRun(CharacterModel character, int ascension, uint seed)
        {
            var rng = new RunRngSet(seed);
            ActModel first = rng.Acts.NextBool() ? ModelDb.Act<Overgrowth>() : ModelDb.Act<Underdocks>();
            var (state, player) = NewRun(seed, ascension, first, character);
            foreach (var type in character.StartingDeck)
                player.Deck.AddInternal((CardModel)ModelDb.Get(type).MutableCopy(), silent: true);
            foreach (var card in player.Deck.Cards) card.Owner = player;
            Begin(state, ascension);
            AscensionManager!.ApplyEffectsTo(player);
            await EnterAct(0);
            return state;
        }

        /// A run's state with its three acts and its one player.
        private static (RunState, Player) NewRun(uint seed, int ascension, ActModel first, CharacterModel character)
        {
            var state = new RunState(seed, ascension, [first.ToMutable(), ModelDb.Act<Hive>().ToMutable(), ModelDb.Act<Summit>().ToMutable()]);
            var player = new Player(character, state);
            state.PlayerList.Add(player);
            return (state, player);
        }

        private void Begin(RunState state, int ascension)
        {
            State = state;
            CombatManager.Instance.Reset();
            AscensionManager = new AscensionManager(ascension);
            WinTime = 0;
            RewardsScreen = null;
            NRun.Instance = new NRun(state);
        }

        public async Task EnterAct(int index)
        {
            var state = State!;
            state.CurrentActIndex = index;
            state.CurrentMapPoint = null;
            state.CurrentRoom = null;
            state.Act.GenerateRooms(new Rng(state.Rng.Seed, $"act_{index + 1}_generation"), new Unlocks.UnlockState(), state.Players.Count > 1, false);
            state.Map = new ActMap(state.Act.HasSecondBoss);
            Assets.PreloadManager.Cache.Preload(state.Act.AssetPaths);
            Hook.AfterActEntered(state);
            NRun.Instance!.MapScreen.SetMap(state.Map, state);
            await Task.CompletedTask;
        }

        /// Travels to a point: its room is made, recorded in the act's history, then run.
        public async Task EnterMapPoint(MapPoint point)
        {
            var state = State!;
            var player = state.Players[0];
            AbstractRoom room = point.PointType switch
            {
                MapPointType.Ancient => new EventRoom(state.Rng.Ancients.NextItem(state.Act.GetUnlockedAncients())),
                MapPointType.Event => new EventRoom(state.Rng.Events.NextItem(ModelDb.All.OfType<EventModel>()
                    .Where(e => e is not AncientEventModel && e.Acts.Any(a => a.Id == state.Act.Id)))),
                MapPointType.Treasure => new TreasureRoom(),
                MapPointType.RestSite => new RestSiteRoom(),
                _ => CreateCombatRoom(state, point.PointType == MapPointType.Boss ? RoomType.Boss : RoomType.Monster),
            };
            state.CurrentMapPoint = point;
            state.History[state.CurrentActIndex].Add(new MapPointHistoryEntry(point, [room]));
            state.CurrentRoom = room;
            RewardsScreen = null;
            NRun.Instance!.BossIcon.OnRoomEntered();
            NRun.Instance.MapScreen.RecalculateTravelability();
            InputSynchronizer.SyncLocalScreen(NRun.Instance.ScreenStateTracker!.GetCurrentScreen());
            switch (room)
            {
                case EventRoom { Event: { } ev }:
                    await RunEvent(ev);
                    break;
                case TreasureRoom treasure when Hook.ShouldGenerateTreasure(state):
                    var relics = ModelDb.Get<SharedRelicPool>().Models.OfType<RelicModel>()
                        .Where(r => r.Rarity is RelicRarity.Common or RelicRarity.Uncommon or RelicRarity.Rare && player.Relics.All(o => o.Id != r.Id));
                    if (state.Rng.Treasure.NextItem(relics) is { } relic) treasure.Relic = await RelicCmd.Obtain(relic, player);
                    break;
                case RestSiteRoom rest:
                    rest.Options.AddRange([new HealRestSiteOption(player), new SmithRestSiteOption(player)]);
                    Hook.TryModifyRestSiteOptions(player, rest.Options);
                    foreach (var option in PlayerChoice.Choose(rest.Options, 1)) await option.OnSelect();
                    break;
                case CombatRoom combat:
                    await CombatManager.Instance.StartCombat(combat, state);
                    break;
            }
        }

        private static CombatRoom CreateCombatRoom(RunState state, RoomType type)
        {
            var encounter = state.Act.PullNextEncounter(type)!.ToMutable();
            var rng = new Rng(state.Rng.Seed, "background");
            return new CombatRoom(encounter, encounter.CustomEncounterBackground(state.Act, rng) ?? new BackgroundAssets(state.Act.BackgroundScene, []));
        }

        /// An event met by the first player; an ancient gives the relic picked from its offer, another event the option picked.
        public async Task RunEvent(EventModel canonical, bool isPreFinished = false)
        {
            var ev = canonical.ToMutable();
            ev.Owner = State!.Players[0];
            if (State.CurrentRoom is EventRoom room) room.Event = ev;
            if (ev is AncientEventModel ancient)
            {
                ancient.BeforeEventStarted(isPreFinished);
                foreach (var relic in PlayerChoice.Choose(ancient.Offer, 1)) await RelicCmd.Obtain(relic, ev.Owner);
                return;
            }
            if (isPreFinished) return;
            foreach (var option in PlayerChoice.Choose(ev.Options, 1)) await option.OnChosen();
        }

        /// After a fight: a terminal screen once the act's scheduled boss fights are done; rewards when the encounter gives them.
        internal Task OpenRewards(CombatRoom room)
        {
            var state = State!;
            var player = state.Players[0];
            var bossFights = state.History[state.CurrentActIndex].SelectMany(p => p.Rooms).Count(r => r.RoomType == RoomType.Boss);
            var terminal = room.RoomType == RoomType.Boss && bossFights >= (state.Act.HasSecondBoss ? 2 : 1);
            List<object> rewards = [];
            if (room.Encounter.ShouldGiveRewards)
            {
                rewards.Add(room.RoomType == RoomType.Boss ? 100 : 15);
                rewards.Add(CardFactory.CreateForReward(player, 3,
                    new CardCreationOptions([player.Character.CardPool], CardCreationSource.Encounter, CardRarityOdds.RegularEncounter, null)).ToList());
            }
            RewardsScreen = new NRewardsScreen(state, terminal, rewards);
            return Task.CompletedTask;
        }

        /// Leaves a terminal rewards screen: back to the map when the point leads on, else into the next act.
        public async Task ProceedFromTerminalRewardsScreenAsync()
        {
            var state = State!;
            RewardsScreen = null;
            if (state.CurrentMapPoint?.Children.Count > 0) return;
            if (state.CurrentActIndex + 1 < state.Acts.Count) await EnterAct(state.CurrentActIndex + 1);
        }

        public void CloseRewards() => RewardsScreen = null;

        /// The run is won: the win time is stamped and the win counts towards the ascension records.
        public void WinRun()
        {
            WinTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (WinTime <= 0) return;
            var state = State!;
            var run = SaveRun();
            var progress = SaveManager.Instance.ProgressSaveManager;
            if (state.Players.Count > 1) progress.IncrementMultiplayerAscension(run);
            else progress.IncrementSingleplayerAscension(run, progress.Progress.GetOrCreateCharacterStats(state.Players[0].Character.Id));
            _log.Info($"Run won at ascension {state.AscensionLevel}");
        }

        public SerializableRun SaveRun()
        {
            var state = State!;
            var player = state.Players[0];
            return new SerializableRun
            {
                Ascension = state.AscensionLevel,
                Seed = state.Rng.Seed,
                Character = player.Character.Id,
                CurrentActIndex = state.CurrentActIndex,
                FirstAct = state.Acts[0].Id,
                CurrentHp = player.Creature.CurrentHp,
                MaxHp = player.Creature.MaxHp,
                Deck = [.. player.Deck.Cards.Select(c => c.ToSerializable())],
                Relics = [.. player.Relics.Select(r => r.Id)],
                SavedFields = BaseLib.Utils.SavedSpireFields.All
                    .Select(f => (f.Key, value: f.Save(state))).Where(f => f.value != null).ToDictionary(f => f.Key, f => f.value!),
            };
        }

        /// Reads a saved run back: the player, deck, relics and saved fields, then enters the saved act again.
        public async Task<RunState> LoadRun(SerializableRun run)
        {
            run = JsonSerializer.Deserialize<SerializableRun>(JsonSerializer.Serialize(run))!;
            var character = ModelDb.GetByIdOrNull<CharacterModel>(run.Character!)!;
            var first = ModelDb.GetByIdOrNull<ActModel>(run.FirstAct!)!;
            var (state, player) = NewRun(run.Seed, run.Ascension, first, character);
            player.Creature.SetMaxHpInternal(run.MaxHp);
            player.Creature.SetCurrentHpInternal(run.CurrentHp);
            foreach (var card in run.Deck.Select(CardModel.FromSerializable))
            {
                card.Owner = player;
                player.Deck.AddInternal(card, silent: true);
            }
            foreach (var id in run.Relics)
            {
                var relic = ModelDb.GetByIdOrNull<RelicModel>(id)!.ToMutable();
                relic.Owner = player;
                player.Relics.Add(relic);
            }
            foreach (var field in BaseLib.Utils.SavedSpireFields.All)
                if (run.SavedFields.TryGetValue(field.Key, out var data)) field.Load(state, data);
            Begin(state, run.Ascension);
            await EnterAct(run.CurrentActIndex);
            return state;
        }
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Serialization
{
    public class PacketWriter
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;
        public PacketWriter() => _writer = new BinaryWriter(_stream, Encoding.UTF8);
        public void WriteString(string value) => _writer.Write(value);
        public string ToBase64() => Convert.ToBase64String(_stream.ToArray());
    }

    public class PacketReader(string base64)
    {
        private readonly BinaryReader _reader = new(new MemoryStream(Convert.FromBase64String(base64)), Encoding.UTF8);
        public string ReadString() => _reader.ReadString();
    }
}

namespace MegaCrit.Sts2.Core.Saves.Runs
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SavedPropertyAttribute : Attribute;

    public class SerializableEnchantment
    {
        public ModelId? Id { get; set; }
        public int Amount { get; set; }
        public Dictionary<string, JsonElement>? Props { get; set; }
    }

    public class SerializableCard
    {
        public ModelId? Id { get; set; }
        public int CurrentUpgradeLevel { get; set; }
        public int FloorAddedToDeck { get; set; }
        public SerializableEnchantment? Enchantment { get; set; }
        public Dictionary<string, JsonElement>? Props { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Saves
{
    public class SerializableRun
    {
        public int Ascension { get; set; }
        public uint Seed { get; set; }
        public ModelId? Character { get; set; }
        public ModelId? FirstAct { get; set; }
        public int CurrentActIndex { get; set; }
        public decimal CurrentHp { get; set; }
        public decimal MaxHp { get; set; }
        public List<SerializableCard> Deck { get; set; } = [];
        public List<ModelId> Relics { get; set; } = [];
        public Dictionary<string, string> SavedFields { get; set; } = [];
    }

    public class CharacterStats
    {
        public int MaxAscension { get; set; }
        public int PreferredAscension { get; set; }
    }

    public class ProgressState
    {
        private const int _maxAscension = 10;

        public int MaxMultiplayerAscension { get; set; }
        public int PreferredMultiplayerAscension { get; set; }
        public Dictionary<string, CharacterStats> CharacterStats { get; set; } = [];

        public CharacterStats GetOrCreateCharacterStats(ModelId characterId) =>
            CharacterStats.TryGetValue(characterId.Entry, out var stats) ? stats : CharacterStats[characterId.Entry] = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ClampAscension(int value) => Math.Clamp(value, 0, _maxAscension);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClampCharacterStatsFields(CharacterStats stats)
        {
            stats.MaxAscension = Math.Clamp(stats.MaxAscension, 0, _maxAscension);
            stats.PreferredAscension = Math.Clamp(stats.PreferredAscension, 0, stats.MaxAscension);
        }
    }

    public class PrefsSave
    {
        public Settings.FastModeType FastMode { get; set; }
    }

    public class SaveManager
    {
        public static SaveManager Instance { get; } = new();
        public ProgressSaveManager ProgressSaveManager { get; private set; } = new(new ProgressState());
        public ProgressState Progress => ProgressSaveManager.Progress;
        public PrefsSave PrefsSave { get; } = new();

        /// Reads stored progress, clamping what it holds to the levels the game knows.
        public void LoadProgress(string json)
        {
            var progress = JsonSerializer.Deserialize<ProgressState>(json)!;
            progress.MaxMultiplayerAscension = progress.ClampAscension(progress.MaxMultiplayerAscension);
            progress.PreferredMultiplayerAscension = progress.ClampAscension(progress.PreferredMultiplayerAscension);
            foreach (var stats in progress.CharacterStats.Values) progress.ClampCharacterStatsFields(stats);
            ProgressSaveManager = new ProgressSaveManager(progress);
        }
    }
}

namespace MegaCrit.Sts2.Core.Saves.Managers
{
    public class ProgressSaveManager(ProgressState progress)
    {
        private const int _maxAscension = 10;
        public ProgressState Progress => progress;

        /// A win at the character's max opens the next level and selects it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementSingleplayerAscension(SerializableRun run, CharacterStats charStats)
        {
            if (run.Ascension != charStats.MaxAscension || charStats.MaxAscension >= _maxAscension) return;
            charStats.MaxAscension++;
            charStats.PreferredAscension = charStats.MaxAscension;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncrementMultiplayerAscension(SerializableRun run)
        {
            if (run.Ascension != progress.MaxMultiplayerAscension || progress.MaxMultiplayerAscension >= _maxAscension) return;
            progress.MaxMultiplayerAscension++;
            progress.PreferredMultiplayerAscension = progress.MaxMultiplayerAscension;
        }
    }
}

namespace MegaCrit.Sts2.Core.DevConsole.ConsoleCommands
{
    public class UnlockConsoleCmd
    {
        /// The console's "unlock" command.
        public void Process(string what)
        {
            if (what == "ascensions") UnlockAscensions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnlockAscensions()
        {
            var progress = SaveManager.Instance.Progress;
            progress.MaxMultiplayerAscension = 10;
            foreach (var character in ModelDb.AllCharacters) progress.GetOrCreateCharacterStats(character.Id).MaxAscension = 10;
        }
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    public static class LocalContext
    {
        /// The local player: the first one in a run on this machine.
        public static Player? GetMe(CombatState combat) => combat.Players.FirstOrDefault();
    }
}

namespace MegaCrit.Sts2.Core.Entities.Multiplayer
{
    public enum NetScreenType { None, Map, Combat, Event, RestSite, Treasure, Rewards, Count }

    public static class NetScreenTypeExtensions
    {
        private static readonly Dictionary<NetScreenType, Texture2D> _icons = [];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Texture2D? GetLocationIcon(this NetScreenType screenType)
        {
            if (screenType >= NetScreenType.Count) return null;
            if (!_icons.TryGetValue(screenType, out var icon))
                _icons[screenType] = icon = new Texture2D { ResourcePath = $"res://images/ui/multiplayer/{screenType.ToString().ToSnakeCase()}.png" };
            return icon;
        }
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Game.PeerInput
{
    public class ScreenStateTracker(IRunState run)
    {
        /// The screen the local player is on, from the current room.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal NetScreenType GetCurrentScreen() => RunManager.Instance.RewardsScreen != null ? NetScreenType.Rewards : run.CurrentRoom switch
        {
            CombatRoom => NetScreenType.Combat,
            EventRoom => NetScreenType.Event,
            TreasureRoom => NetScreenType.Treasure,
            RestSiteRoom => NetScreenType.RestSite,
            _ => NetScreenType.Map,
        };
    }
}
