/*
 * Finds every concrete subclass in this assembly, gives each an extra NetScreenType value past the
 * built-in ones, and keeps Current set to the first icon whose IsActive holds for the local
 * player. Initialize must be called to hook combat setup and end. During combat, each change to
 * one of the local player's piles reruns the check. When Current changes, the local screen is sent
 * again through the input synchronizer.
 */
using System.Reflection;
using Godot;
using HarmonyLib;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Multiplayer.Game.PeerInput;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace WelteVik.WelteVikCode.Multiplayer;

public abstract class WelteVikLocationIcon
{
    private const int _firstValue = (int)NetScreenType.Count;
    private const int _lastValue = 31;

    /// <summary>
    /// The types are sorted by ordinal full name, so the values they get do not depend on
    /// reflection order. Only values up to 31 exist, so surplus types are dropped: if Count were
    /// 28, at most four icons would be kept, with values 28 to 31.
    /// </summary>
    private static readonly WelteVikLocationIcon[] _all = Assembly.GetExecutingAssembly()
        .GetTypes()
        .Where(t => t.IsSubclassOf(typeof(WelteVikLocationIcon)) && !t.IsAbstract)
        .OrderBy(t => t.FullName, StringComparer.Ordinal)
        .Take(_lastValue - _firstValue + 1)
        .Select(Create)
        .ToArray();

    private static Player? _me;

    /// <summary>
    /// Reached by reflection; with the screen patch applied, it reports the custom type in place of
    /// combat.
    /// </summary>
    private static readonly MethodInfo _getCurrentScreen = AccessTools.Method(
            typeof(ScreenStateTracker), "GetCurrentScreen")!;

    private Texture2D? _texture;

    internal static WelteVikLocationIcon? Current { get; private set; }

    internal NetScreenType ScreenType { get; private set; }

    protected string AssetName => GetType().Name.ToSnakeCase();

    internal Texture2D? Texture => _texture ??= ResourceLoader.Load<Texture2D>(
        (AssetName + ".png").MultiplayerIconPath(), null, ResourceLoader.CacheMode.Reuse);

    protected abstract bool IsActive(Player player);

    internal static void Initialize()
    {
        CombatManager.Instance.CombatSetUp += OnCombatSetUp;
        CombatManager.Instance.CombatEnded += OnCombatEnded;
    }

    internal static WelteVikLocationIcon? FromScreenType(NetScreenType screenType)
        => _all.FirstOrDefault(i => i.ScreenType == screenType);

    private static WelteVikLocationIcon Create(Type type, int index)
    {
        var icon = (WelteVikLocationIcon)Activator.CreateInstance(type)!;
        // Select passes the position, so the i-th type by name gets Count + i.
        icon.ScreenType = (NetScreenType)(_firstValue + index);
        return icon;
    }

    private static void OnCombatSetUp(CombatState combat)
    {
        _me = LocalContext.GetMe(combat);

        var combatState = _me?.PlayerCombatState;
        if (combatState is null)
            return;

        foreach (var pile in combatState.AllPiles)
        {
            pile.ContentsChanged += Refresh;
        }

        Refresh();
    }

    private static void OnCombatEnded(CombatRoom _)
    {
        _me = null;
        Refresh();
    }

    private static void Refresh()
    {
        var me = _me;
        // Position in _all decides which icon wins when several are active; with no local player
        // the result is null.
        var icon = me is not null ? Array.Find(_all, i => i.IsActive(me)) : null;
        // An unchanged icon skips the resync.
        if (ReferenceEquals(icon, Current))
            return;

        Current = icon;
        Resync();
    }

    private static void Resync()
    {
        var tracker = NRun.Instance?.ScreenStateTracker;
        if (tracker is null)
            return;

        // Calls the patched getter, so a combat screen goes out as Current's screen type.
        var screenType = (NetScreenType)_getCurrentScreen.Invoke(tracker, null)!;
        RunManager.Instance.InputSynchronizer.SyncLocalScreen(screenType);
    }
}
