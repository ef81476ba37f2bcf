using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BaseLib.Utils;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using Godot;

namespace WelteVik.WelteVikCode.Ascensions;

[System.AttributeUsage(System.AttributeTargets.Class)]
internal sealed class TripleBossAtAttribute : System.Attribute
{
    public TripleBossAtAttribute(int actIndex) => ActIndex = actIndex;
    internal int ActIndex { get; }
}

internal static class TripleBoss
{
    /// <summary>
    /// This bounds the saved fields. Entry returns null for any act index outside 0 to 2, so those
    /// acts never get a third boss.
    /// </summary>
    private const int _actCount = 3;

    /// <summary>
    /// This is set when an act is entered. While it is null, every third-boss patch does nothing.
    /// </summary>
    internal static IRunState? Run { get; set; }

    // (act, level) stages built from the attribute - nothing to keep in sync.
    private static readonly (int act, AscensionLevel level)[] _stages =
        System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
            .Select(t => (attr: t.GetCustomAttribute<TripleBossAtAttribute>(), ascension: t.GetCustomAttribute<AscensionAttribute>()))
            .Where(t => t.attr != null && t.ascension != null)
            .Select(t => (t.attr!.ActIndex, (AscensionLevel)t.ascension!.Level))
            .ToArray();

    // Saved on the run itself, so a rolled third boss survives save, quit and multiplayer.
    private static readonly SavedSpireField<IRunState, string>?[] _entries =
        Enumerable.Range(0, _actCount)
            .Select(act => new SavedSpireField<IRunState, string>(() => null, $"ThirdBossEntry{act}")
            {
                Serializer = (entry, writer) => writer.WriteString(entry ?? string.Empty),
                Deserializer = reader => reader.ReadString(),
            })
            .ToArray();

    internal static bool IsActive(ActModel act)
        => act.HasSecondBoss && IsAscensionActive(act);

    // The ascension alone, second boss or not.
    internal static bool IsAscensionActive(ActModel act)
        => _stages.Any(s => s.act == act.Index && s.level.HasAscension());

    internal static EncounterModel? ThirdBoss(ActModel act)
    {
        var runState = Run;
        var entry = runState == null ? null : Entry(act.Index)?[runState];
        return string.IsNullOrEmpty(entry)
            ? null
            : act.AllBossEncounters.FirstOrDefault(e => e.Id.Entry == entry);
    }

    internal static void RollIfNeeded(IRunState run)
    {
        var act = run.Act;
        if (!IsActive(act) || Entry(act.Index) is not { } entry)
            return;
        // An entry that is already rolled is kept, so reloading or re-entering the act never
        // rerolls it.
        if (!string.IsNullOrEmpty(entry[run]))
            return;
        // Both chosen bosses are excluded. The ordinal sort fixes the option order, so the seeded
        // pick does not depend on enumeration order or culture.
        var options = act.AllBossEncounters
            .Where(e => e.Id.Entry != act.BossEncounter.Id.Entry
                && e.Id.Entry != act.SecondBossEncounter?.Id.Entry)
            .OrderBy(e => e.Id.Entry, StringComparer.Ordinal)
            .ToArray();
        // An act with only two boss encounters gets no third boss. The entry stays empty.
        if (options.Length == 0)
            return;
        // Seeded per act, so the third boss is the same everywhere the seed is - including
        // everyone else in a multiplayer run.
        entry[run] = new Rng(run.Rng.Seed, $"act_{act.Index + 1}_third_boss").NextItem(options)!.Id.Entry;
    }

    private static SavedSpireField<IRunState, string>? Entry(int actIndex)
        => actIndex < 0 || actIndex >= _entries.Length ? null : _entries[actIndex];
}

[HarmonyPatch(typeof(ActModel), "AssetPaths", MethodType.Getter)]
internal static class TripleBossAssetPatch
{
    // The node art of every boss in the act is preloaded, not only the chosen ones.
    [HarmonyPostfix]
    private static void PreloadEveryBossNode(ActModel __instance, ref IEnumerable<string> __result)
        => __result = __result.Concat(__instance.AllBossEncounters.SelectMany(e => e.MapNodeAssetPaths)).Distinct();
}

[HarmonyPatch(typeof(EncounterModel), "MapNodeAssetPaths", MethodType.Getter)]
internal static class TripleBossNodePathPatch
{
    // Only art that exists is queued for loading; missing art is logged instead.
    [HarmonyPrefix]
    private static bool OnlyExistingArt(EncounterModel __instance, ref IEnumerable<string> __result)
    {
        var path = __instance.BossNodePath;
        if (ResourceLoader.Exists(path))
        {
            __result = new[] { path };
            return false;
        }
        var pngs = new[] { path + ".png", path + "_outline.png" };
        __result = pngs.Where(p => ResourceLoader.Exists(p)).ToArray();
        foreach (var missing in pngs.Where(p => !ResourceLoader.Exists(p)))
            MainFile.Logger.Info($"Boss node art missing, not preloading: {missing}");
        return false;
    }
}

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterActEntered))]
internal static class TripleBossActPatch
{
    [HarmonyPostfix]
    private static void RollThirdBoss(IRunState runState)
    {
        // Run is set before rolling, so ThirdBoss and the other patches read this run from here
        // on.
        TripleBoss.Run = runState;
        TripleBoss.RollIfNeeded(runState);
    }
}

[HarmonyPatch(typeof(ActModel), nameof(ActModel.PullNextEncounter))]
internal static class TripleBossEncounterPatch
{
    // Once two boss rooms of this act are in the history, the next boss fight is the rolled
    // third boss.
    [HarmonyPostfix]
    private static void UseThirdBoss(ActModel __instance, RoomType roomType, ref EncounterModel? __result)
    {
        if (roomType != RoomType.Boss || !TripleBoss.IsActive(__instance))
            return;
        var runState = TripleBoss.Run;
        if (runState == null || TripleBoss.ThirdBoss(__instance) is not { } third)
            return;
        // This counts boss rooms already visited in the run's current act. The third boss takes
        // over only from the third boss fight onward.
        var bossesDone = runState.MapPointHistory[runState.CurrentActIndex]
            .SelectMany(point => point.Rooms)
            .Count(room => room.RoomType == RoomType.Boss);
        if (bossesDone >= 2)
            __result = third;
    }
}

[HarmonyPatch(typeof(NBossMapPoint), "_Ready")]
internal static class TripleBossNodeArtPatch
{
    // Private members of the node. The icon is applied the way _Ready's own if/else does it:
    // the spine branch hides the placeholder and the placeholder branch hides the spine.
    private static readonly AccessTools.FieldRef<NBossMapPoint, bool> _usesSpine =
        AccessTools.FieldRefAccess<NBossMapPoint, bool>("_usesSpine");
    private static readonly AccessTools.FieldRef<NBossMapPoint,
        MegaCrit.Sts2.Core.Bindings.MegaSpine.MegaSprite> _animController =
        AccessTools.FieldRefAccess<NBossMapPoint,
            MegaCrit.Sts2.Core.Bindings.MegaSpine.MegaSprite>("_animController");
    private static readonly AccessTools.FieldRef<NBossMapPoint, ShaderMaterial?> _material =
        AccessTools.FieldRefAccess<NBossMapPoint, ShaderMaterial?>("_material");
    private static readonly AccessTools.FieldRef<NBossMapPoint, TextureRect?> _placeholderImage =
        AccessTools.FieldRefAccess<NBossMapPoint, TextureRect?>("_placeholderImage");
    private static readonly AccessTools.FieldRef<NBossMapPoint, TextureRect?> _placeholderOutline =
        AccessTools.FieldRefAccess<NBossMapPoint, TextureRect?>("_placeholderOutline");
    private static readonly Action<NBossMapPoint> _refreshColor =
        AccessTools.MethodDelegate<Action<NBossMapPoint>>(
            AccessTools.Method(typeof(NBossMapPoint), "RefreshColorInstantly"));

    // The third boss node shows the rolled third boss's art.
    [HarmonyPostfix]
    private static void UseThirdBossArt(NBossMapPoint __instance)
    {
        try
        {
            // Only the map point matching TripleBossMap.Third is changed. Every other boss node
            // keeps the art _Ready gave it.
            if (TripleBoss.Run is not { } runState
                || TripleBossMap.Third(runState.Map) is not { } third
                || __instance.Point != third
                || TripleBoss.ThirdBoss(runState.Act) is not { } encounter)
                return;
            var path = encounter.BossNodePath;
            // A spine resource if one exists, otherwise the placeholder image.
            var hasSpineFile = ResourceLoader.Exists(path);
            // The key checked matches the branch taken below: the spine path when a spine file
            // exists, otherwise the .png.
            if (!MegaCrit.Sts2.Core.Assets.PreloadManager.Cache.ContainsKey(hasSpineFile ? path : path + ".png"))
            {
                // Not preloaded, so `GetAsset` below would throw; leave the vanilla icon.
                MainFile.Logger.Info(
                    $"Third boss art not preloaded, leaving the vanilla icon: {path}");
                return;
            }
            var spine = __instance.GetNode<Node2D>("%SpineSprite");
            var image = __instance.GetNode<TextureRect>("%PlaceholderImage");
            var outline = __instance.GetNode<TextureRect>("%PlaceholderOutline");

            // Prefer the boss's spine node (idle animation), like every other node type.
            if (hasSpineFile && encounter.BossNodeSpineResource is { } spineData)
            {
                var controller = _animController(__instance);
                controller.SetSkeletonDataRes(spineData);
                spine.Visible = true;
                image.Visible = false;
                _usesSpine(__instance) = true;
                // The animation and material are only available once the spine is ready. The color
                // refresh comes after the material is stored so that it affects the new sprite.
                SpineNodeExtensions.RunWhenSpineReady(__instance, controller, state =>
                {
                    if (controller.HasAnimation("animation"))
                        state.AddAnimation("animation", 0f, true, 0);
                    if (controller.GetNormalMaterial() is ShaderMaterial norm)
                        _material(__instance) = norm;
                    _refreshColor(__instance);
                });
            }
            else
            {
                image.Texture = MegaCrit.Sts2.Core.Assets.PreloadManager.Cache
                    .GetAsset<Texture2D>(encounter.BossNodePath + ".png");
                var outlinePath = encounter.BossNodePath + "_outline.png";
                if (MegaCrit.Sts2.Core.Assets.PreloadManager.Cache.ContainsKey(outlinePath))
                    outline.Texture = MegaCrit.Sts2.Core.Assets.PreloadManager.Cache
                        .GetAsset<Texture2D>(outlinePath);
                // These are stored on the node so that its own color refresh reaches the replaced
                // rects.
                _placeholderImage(__instance) = image;
                _placeholderOutline(__instance) = outline;
                image.SelfModulate = runState.Act.MapTraveledColor;
                outline.SelfModulate = runState.Act.MapBgColor;
                spine.Visible = false;
                image.Visible = true;
                _usesSpine(__instance) = false;
                _refreshColor(__instance);
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged here instead of escaping _Ready.
            MainFile.Logger.Info($"Could not apply the third boss node art: {e}");
        }
    }
}

internal static class TripleBossFlow
{
    // True while the run stands on the second boss point of a map that has a third one.
    internal static bool AtSecondOfThree(IRunState? run)
    {
        if (run?.Map is not { } map || map.SecondBossMapPoint is not { } second)
            return false;
        // This needs both a second boss point and a third boss point on the map.
        return TripleBossMap.Third(map) is not null && run.CurrentMapCoord == second.coord;
    }
}

[HarmonyPatch(typeof(NRewardsScreen), nameof(NRewardsScreen.OnProceedButtonPressed))]
internal static class TripleBossProceedPatch
{
    // After the second of three bosses, "proceed" moves on instead of ending the run.
    [HarmonyPrefix]
    private static bool ProceedToThirdBoss(NRewardsScreen __instance)
    {
        // Non-terminal reward screens keep the vanilla behaviour.
        if (!AccessTools.FieldRefAccess<NRewardsScreen, bool>(__instance, "_isTerminal"))
            return true;
        var runState = AccessTools.FieldRefAccess<NRewardsScreen, IRunState>(__instance, "_runState");
        var room = runState.CurrentRoom;
        // The patch applies to boss rooms and victory rooms only.
        if (room == null || room.RoomType != RoomType.Boss && !room.IsVictoryRoom)
            return true;
        if (!TripleBossFlow.AtSecondOfThree(runState))
            return true;
        // Skipping the original handler keeps it from ending the run. The terminal proceed moves
        // on to the third boss instead.
        TaskHelper.RunSafely(RunManager.Instance.ProceedFromTerminalRewardsScreenAsync());
        return false;
    }
}

[HarmonyPatch(typeof(RunManager), nameof(RunManager.WinTime), MethodType.Setter)]
internal static class TripleBossWinTimePatch
{
    // No win time is stamped while the run stands at the second of three bosses.
    [HarmonyPrefix]
    private static bool HoldUntilThirdBoss(long value)
        => value <= 0 || !TripleBossFlow.AtSecondOfThree(TripleBoss.Run);
}
