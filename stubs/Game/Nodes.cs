// Stand-in for the game's UI nodes, built on the Godot stand-in: run, map screen, boss map point, top bar, rewards, combat room, vfx.
using System.Runtime.CompilerServices;
using Godot;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game.PeerInput;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.sts2.Core.Nodes.TopBar;

namespace MegaCrit.Sts2.Core.Bindings.MegaSpine
{
    public class MegaSpineResource : Resource;

    public class MegaAnimationState
    {
        public List<string> Queued { get; } = [];
        /// <summary>
        /// Only the name is recorded in this stub; the delay, loop flag and track are ignored. A
        /// Spine animation state instead queues the animation on the given track, starts it after
        /// the delay and loops it when asked.
        /// </summary>
        public void AddAnimation(string name, float delay, bool loop, int track) => Queued.Add(name);
    }

    /// A spine sprite's controller; the stand-in keeps its skeleton and animations as data.
    public class MegaSprite
    {
        public MegaSpineResource? Skeleton { get; private set; }
        public MegaAnimationState AnimationState { get; } = new();
        public void SetSkeletonDataRes(MegaSpineResource? resource) => Skeleton = resource;
        /// <summary>
        /// The name is ignored in this stub, so any name counts as present once a skeleton is set.
        /// A Spine skeleton has only the animations defined in its skeleton data.
        /// </summary>
        public bool HasAnimation(string name) => Skeleton != null;
        public Material? GetNormalMaterial() => Skeleton == null ? null : new ShaderMaterial();
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class SpineNodeExtensions
    {
        /// The stand-in's spine is ready at once.
        public static void RunWhenSpineReady(Node node, MegaSprite sprite, Action<MegaAnimationState> onReady) => onReady(sprite.AnimationState);
    }
}

namespace MegaCrit.Sts2.Core.Nodes
{
    /// The game's own scenes that mods instantiate by path.
    public static class GameScenes
    {
        public const string SecondBossIcon = "res://scenes/ui/top_bar/second_boss_icon.tscn";

        public static void Register()
        {
            ResourceLoader.Register(SecondBossIcon, new PackedScene(() =>
            {
                var icon = new TextureRect { Name = "SecondBossIcon" };
                icon.AddChild(new TextureRect { Name = "Outline", UniqueNameInOwner = true });
                return icon;
            }));
            // The game's own boss art, blank here.
            foreach (var boss in ModelDb.AllEncounters.OfType<Models.Encounters.GameBoss>())
            foreach (var path in new[] { ImageHelper.GetRoomIconPath(MapPointType.Boss, RoomType.Boss, boss.Id),
                         ImageHelper.GetRoomIconOutlinePath(MapPointType.Boss, RoomType.Boss, boss.Id), boss.BossNodePath + ".png", boss.BossNodePath + "_outline.png" })
                ResourceLoader.Register(path, new Texture2D());
        }
    }

    /// The run's root node: its screen tracker, map screen, top bar boss icon.
    public class NRun : Node
    {
        public NRun(IRunState run)
        {
            ScreenStateTracker = new ScreenStateTracker(run);
            AddChild(MapScreen);
            AddChild(BossIcon);
            BossIcon.Run = run;
        }

        public static NRun? Instance { get; internal set; }
        public ScreenStateTracker? ScreenStateTracker { get; }
        public NMapScreen MapScreen { get; } = new();
        public NTopBarBossIcon BossIcon { get; } = new();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.CommonUi
{
    public enum CardPreviewStyle { HorizontalLayout }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Overlays.Ascension
{
    public class NAscensionPanel : Control;
}

namespace MegaCrit.Sts2.Core.Nodes.Vfx
{
    public class NThinSliceVfx : Node2D
    {
        public static Node? Create(Creature target) => new NThinSliceVfx();
    }

    public class NFireSmokePuffVfx : Node2D
    {
        public static Node? Create(Creature target) => new NFireSmokePuffVfx();
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    public class NCreatureVisuals : Node2D
    {
        public float DefaultScale { get; set; } = 1f;
        public Node? GetCurrentBody() => GetNodeOrNull<Node>("Body");
    }

    public class NCreature(Creature entity, NCreatureVisuals visuals) : Node2D
    {
        public Creature Entity => entity;
        public NCreatureVisuals Visuals => visuals;
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    /// The combat room: a node per creature, its visuals from the monster model where it makes its own.
    public class NCombatRoom : Control
    {
        private readonly List<NCreature> _creatures = [];
        public static NCombatRoom? Instance { get; private set; }
        public Control CombatVfxContainer { get; } = new() { Name = "CombatVfxContainer" };
        public IEnumerable<NCreature> CreatureNodes => _creatures;

        internal static void Open(CombatState state)
        {
            var room = new NCombatRoom();
            room.AddChild(room.CombatVfxContainer);
            foreach (var creature in state.AllCreatures)
            {
                var visuals = creature.Monster?.CreateCustomVisuals() ?? new NCreatureVisuals();
                var node = new NCreature(creature, visuals);
                node.AddChild(visuals);
                room.AddChild(node);
                room._creatures.Add(node);
            }
            Instance = room;
        }

        internal static void Close() => Instance = null;
    }
}

namespace MegaCrit.Sts2.Core.Nodes.HoverTips
{
    public class NHoverTipSet : Control
    {
        public IHoverTip? Tip { get; private set; }

        public static NHoverTipSet? CreateAndShow(Control owner, IHoverTip tip)
        {
            var set = new NHoverTipSet { Tip = tip };
            owner.AddChild(set);
            return set;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens
{
    /// The screen after a fight; proceeding from a terminal one ends the act (or wins the run in the last act).
    public class NRewardsScreen(IRunState runState, bool isTerminal, IReadOnlyList<object> rewards) : Control
    {
        private bool _isTerminal = isTerminal;
        private IRunState _runState = runState;
        public IReadOnlyList<object> Rewards => rewards;
        public bool IsTerminal => _isTerminal;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProceedButtonPressed()
        {
            var manager = RunManager.Instance;
            if (!_isTerminal) manager.CloseRewards();
            else if (_runState.CurrentActIndex == 2) manager.WinRun();
            else TaskHelper.RunSafely(manager.ProceedFromTerminalRewardsScreenAsync());
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Map
{
    public class NMapPoint(MapPoint point) : Control
    {
        public MapPoint Point => point;
        public bool IsTravelable { get; internal set; }
    }

    /// A boss's map node: its spine sprite, or a placeholder image and outline from the preloaded art.
    public class NBossMapPoint : NMapPoint
    {
        private bool _usesSpine;
        private MegaSprite _animController = new();
        private ShaderMaterial? _material;
        private TextureRect? _placeholderImage;
        private TextureRect? _placeholderOutline;
        private readonly IRunState _runState;

        private NBossMapPoint(MapPoint point, EncounterModel encounter, IRunState run) : base(point)
        {
            Encounter = encounter;
            _runState = run;
            AddChild(new Node2D { Name = "SpineSprite", UniqueNameInOwner = true, Visible = false });
            var image = new TextureRect { Name = "PlaceholderImage", UniqueNameInOwner = true, Texture = new Texture2D { ResourcePath = "res://images/map/boss_node.png" } };
            image.AddChild(new TextureRect { Name = "PlaceholderOutline", UniqueNameInOwner = true });
            AddChild(image);
        }

        public EncounterModel Encounter { get; }
        public bool UsesSpine => _usesSpine;
        public ShaderMaterial? Material => _material;

        public static NBossMapPoint Create(MapPoint point, NMapScreen screen, EncounterModel encounter, IRunState run) => new(point, encounter, run);

        /// Shows the art of the boss that the point stands for: the act's second boss on its point, else the first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _Ready()
        {
            var act = _runState.Act;
            var encounter = Point == _runState.Map.SecondBossMapPoint ? act.SecondBossEncounter ?? act.BossEncounter : act.BossEncounter;
            var image = GetNode<TextureRect>("%PlaceholderImage");
            if (encounter.BossNodeSpineResource is { } spine)
            {
                _animController.SetSkeletonDataRes(spine);
                _usesSpine = true;
                _material = _animController.GetNormalMaterial() as ShaderMaterial;
                GetNode<Node2D>("%SpineSprite").Visible = true;
                image.Visible = false;
            }
            else if (PreloadManager.Cache.ContainsKey(encounter.BossNodePath + ".png"))
            {
                image.Texture = PreloadManager.Cache.GetAsset<Texture2D>(encounter.BossNodePath + ".png");
                _placeholderImage = image;
                if (PreloadManager.Cache.ContainsKey(encounter.BossNodePath + "_outline.png"))
                {
                    _placeholderOutline = GetNode<TextureRect>("%PlaceholderOutline");
                    _placeholderOutline.Texture = PreloadManager.Cache.GetTexture2D(encounter.BossNodePath + "_outline.png");
                }
            }
            RefreshColorInstantly();
        }

        private void RefreshColorInstantly()
        {
            if (_placeholderImage != null) _placeholderImage.SelfModulate = IsTravelable ? new Color(1, 1, 1) : _runState.Act.MapTraveledColor;
            if (_placeholderOutline != null) _placeholderOutline.SelfModulate = _runState.Act.MapBgColor;
        }
    }

    /// The map screen: a node per map point and a dotted path per connection.
    public class NMapScreen : Control
    {
        private Dictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>> _paths = [];
        private ActMap? _map;
        private RunState? _runState;
        private Control _points = new() { Name = "Points" };
        private Dictionary<MapCoord, NMapPoint> _mapPointDictionary = [];

        public NMapScreen() => AddChild(_points);

        public IReadOnlyDictionary<(MapCoord, MapCoord), IReadOnlyList<TextureRect>> Paths => _paths;
        public IReadOnlyDictionary<MapCoord, NMapPoint> PointNodes => _mapPointDictionary;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMap(ActMap map, RunState runState)
        {
            foreach (var child in _points.GetChildren()) child.QueueFree();
            _paths = [];
            _mapPointDictionary = [];
            _map = map;
            _runState = runState;
            foreach (var point in map.AllPoints)
            {
                NMapPoint node = point.PointType == MapPointType.Boss
                    ? NBossMapPoint.Create(point, this, point == map.SecondBossMapPoint ? runState.Act.SecondBossEncounter! : runState.Act.BossEncounter, runState)
                    : new NMapPoint(point);
                node.Position = new Vector2(500 + (point.coord.col - 1) * 200, -point.coord.row * 150);
                _points.AddChild(node);
                _mapPointDictionary[point.coord] = node;
            }
            foreach (var (_, node) in _mapPointDictionary.ToList()) DrawPaths(node, node.Point);
            RecalculateTravelability();
        }

        /// Draws three dots from a point to each child that has a node; a path already drawn stays.
        private void DrawPaths(NMapPoint node, MapPoint point)
        {
            foreach (var child in point.Children)
            {
                if (_paths.ContainsKey((point.coord, child.coord)) || !_mapPointDictionary.TryGetValue(child.coord, out var target)) continue;
                List<TextureRect> dots = [];
                for (var i = 1; i <= 3; i++)
                {
                    var dot = new TextureRect { Name = $"Path_{point.coord.col}_{point.coord.row}_{child.coord.col}_{child.coord.row}_{i}" };
                    dot.Position = node.Position + (target.Position - node.Position) * (i / 4f);
                    _points.AddChild(dot);
                    dots.Add(dot);
                }
                _paths[(point.coord, child.coord)] = dots;
            }
        }

        /// The points the player can go to next: the current point's children, or the start.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RecalculateTravelability()
        {
            var next = _runState?.CurrentMapPoint?.Children ?? (_map == null ? [] : [_map.StartingMapPoint]);
            foreach (var node in _mapPointDictionary.Values) node.IsTravelable = next.Contains(node.Point);
        }
    }
}

namespace MegaCrit.sts2.Core.Nodes.TopBar
{
    /// The top bar's boss icon: the next boss, and a badge for the act's second boss.
    public class NTopBarBossIcon : Control
    {
        private TextureRect? _badge;

        public NTopBarBossIcon()
        {
            var icon = new TextureRect { Name = "Icon" };
            icon.AddChild(new TextureRect { Name = "Outline" });
            AddChild(icon);
            FocusEntered += OnFocus;
        }

        internal IRunState? Run { get; set; }

        private EncounterModel? NextBoss(IRunState run) =>
            run.CurrentMapPoint == run.Map.BossMapPoint ? run.Act.SecondBossEncounter ?? run.Act.BossEncounter : run.Act.BossEncounter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnRoomEntered()
        {
            Visible = Run?.CurrentRoom?.RoomType != RoomType.Boss;
            RefreshBossIcon();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshBossIcon()
        {
            if (Run is not { } run || NextBoss(run) is not { } boss) return;
            var icon = GetNode<TextureRect>("Icon");
            icon.Texture = Texture(ImageHelper.GetRoomIconPath(MapPointType.Boss, RoomType.Boss, boss.Id));
            GetNode<TextureRect>("Icon/Outline").Texture = Texture(ImageHelper.GetRoomIconOutlinePath(MapPointType.Boss, RoomType.Boss, boss.Id));
            var second = run.Act.SecondBossEncounter;
            if (second == null || run.CurrentMapPoint == run.Map.BossMapPoint || run.CurrentMapPoint == run.Map.SecondBossMapPoint)
            {
                _badge?.SetVisible(false);
                return;
            }
            if (_badge == null)
            {
                _badge = GD.Load<PackedScene>(MegaCrit.Sts2.Core.Nodes.GameScenes.SecondBossIcon).Instantiate<TextureRect>();
                icon.AddChild(_badge);
            }
            _badge.Texture = Texture(ImageHelper.GetRoomIconPath(MapPointType.Boss, RoomType.Boss, second.Id));
            _badge.Visible = true;
        }

        private static Texture2D? Texture(string path) => PreloadManager.Cache.ContainsKey(path) ? PreloadManager.Cache.GetTexture2D(path) : null;

        /// The game's tip: the next boss's name and description.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFocus()
        {
            if (Run is { } run && NextBoss(run) is { } boss)
                NHoverTipSet.CreateAndShow(this, new HoverTip(boss.Title, boss.Description));
        }
    }
}
