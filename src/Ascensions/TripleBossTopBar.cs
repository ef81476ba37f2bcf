/*
 * Shows the third boss on the top bar's boss icon, reading the run that TripleBossMap.Attach
 * stores in TripleBoss.Run. ShowThirdBoss runs after the game refreshes the icon and after a room
 * is entered. On the second boss point it swaps the main icon to the third boss. Elsewhere it
 * shows a copy of the second-boss badge scene beside that badge, creating the copy on first use.
 * When there is no run, no attached third point or no third encounter, any existing third icon is
 * hidden. A separate prefix replaces the icon's hover tip with one that names all three bosses.
 * Errors are logged and never rethrown.
 */
using Godot;
using HarmonyLib;
using MegaCrit.sts2.Core.Nodes.TopBar;
using MegaCrit.Sts2.Core.Assets;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Rooms;

namespace WelteVik.WelteVikCode.Ascensions;

/// Shows the third boss on the top bar's boss icon.
internal static class TripleBossTopBar
{
    /// <summary>
    /// The clone is looked up again by this name, which is how later calls reuse it instead of
    /// adding another.
    /// </summary>
    private const string _nodeName = "LannetorThirdBossIcon";

    /// Offset of the third boss icon from the second boss badge.
    private static readonly Vector2 _offset = new(30f, 0f);

    internal static void ShowThirdBoss(NTopBarBossIcon bar)
    {
        try
        {
            var main = bar.GetNode<TextureRect>("Icon");
            var run = TripleBoss.Run;
            if (run is not { })
            {
                ThirdBossIcon(main)?.SetVisible(false);
                return;
            }

            var second = run.Map.SecondBossMapPoint;
            // The third encounter is only consulted when this map really carries the attached
            // third point, so maps without one show nothing extra.
            var encounter = second != null && TripleBossMap.Third(run.Map) != null
                ? TripleBoss.ThirdBoss(run.Act)
                : null;
            if (second == null || encounter == null)
            {
                ThirdBossIcon(main)?.SetVisible(false);
                return;
            }

            // The paths come from the encounter id, giving the same boss room icon a map point of
            // this encounter would use.
            string icon = ImageHelper.GetRoomIconPath(MapPointType.Boss, RoomType.Boss, encounter.Id);
            string outline = ImageHelper.GetRoomIconOutlinePath(MapPointType.Boss, RoomType.Boss, encounter.Id);

            // On the second boss point, the main icon shows the third boss as the next fight.
            if (run.CurrentMapPoint == second)
            {
                // Once the second boss is reached, the main icon shows the third boss as the next
                // fight. The bar is forced visible, and the small third icon is hidden so the boss
                // is not shown twice.
                main.Texture = PreloadManager.Cache.GetTexture2D(icon);
                bar.GetNode<TextureRect>("Icon/Outline").Texture = PreloadManager.Cache.GetTexture2D(outline);
                ThirdBossIcon(main)?.SetVisible(false);
                bar.Visible = true;
                return;
            }

            // Anywhere else, the third boss's icon is shown beside the second boss badge.
            var badge = SecondBadge(main);
            // With no second-boss badge child there is nothing to attach the third icon to, so the
            // method stops here.
            if (badge == null)
                return;
            var clone = badge.GetNodeOrNull<TextureRect>(_nodeName);
            // Built only on the first call; later calls find the node by name and only refresh its
            // textures.
            if (clone == null)
            {
                clone = GD.Load<PackedScene>("res://scenes/ui/top_bar/second_boss_icon.tscn")
                    .Instantiate<TextureRect>();
                clone.Name = _nodeName;
                // Mouse events pass on to the badge underneath.
                clone.MouseFilter = Control.MouseFilterEnum.Pass;
                // %Outline is a Godot scene-unique-name lookup inside the instantiated badge
                // scene.
                clone.GetNode<TextureRect>("%Outline").MouseFilter = Control.MouseFilterEnum.Pass;
                badge.AddChild(clone);
                // The position is relative to the badge, so the third icon sits 30 pixels to its
                // right.
                clone.Position = _offset;
            }

            clone.Texture = PreloadManager.Cache.GetTexture2D(icon);
            clone.GetNode<TextureRect>("%Outline").Texture = PreloadManager.Cache.GetTexture2D(outline);
            clone.Visible = true;
        }
        catch (Exception ex)
        {
            MainFile.Logger.Info($"Could not show the third boss on the top bar: {ex}");
        }
    }

    /// The first child icon of the main boss icon that is neither its outline nor the third boss icon.
    private static TextureRect? SecondBadge(TextureRect main) =>
        main.GetChildren().OfType<TextureRect>()
            .FirstOrDefault(child => child.Name != "Outline" && child.Name != _nodeName);

    /// <summary>
    /// The third icon is a child of the second badge, so it is reached through SecondBadge and is
    /// null when either is missing.
    /// </summary>
    private static TextureRect? ThirdBossIcon(TextureRect main) =>
        SecondBadge(main)?.GetNodeOrNull<TextureRect>(_nodeName);
}

/// Replaces the boss icon's hover tip with one naming all three bosses.
[HarmonyPatch(typeof(NTopBarBossIcon), "OnFocus")]
internal static class TripleBossHoverTipPatch
{
    /// <summary>
    /// Returning false skips the game's OnFocus and its own tip, while returning true lets it run
    /// unchanged.
    /// </summary>
    [HarmonyPrefix]
    private static bool DescribeThreeBosses(NTopBarBossIcon __instance)
    {
        try
        {
            var run = TripleBoss.Run;
            // The variable first holds the act's second boss encounter and is shown as BossName2.
            // The custom tip is skipped on the first boss point itself.
            if (run?.Act.SecondBossEncounter is not { } first ||
                TripleBossMap.Third(run.Map) == null ||
                run.CurrentMapPoint == run.Map.BossMapPoint ||
                TripleBoss.ThirdBoss(run.Act) is not { } third)
            {
                return true;
            }

            var title = new MegaCrit.Sts2.Core.Localization.LocString("static_hover_tips", "TRIPLE_BOSS.title");
            var description = new MegaCrit.Sts2.Core.Localization.LocString("static_hover_tips", "TRIPLE_BOSS.description");
            // Both strings receive all three names, so either localized text can use any of them.
            foreach (var locString in new[] { title, description })
            {
                locString.Add("BossName1", run.Act.BossEncounter.Title);
                locString.Add("BossName2", first.Title);
                locString.Add("BossName3", third.Title);
            }

            var main = __instance.GetNode<TextureRect>("Icon");
            // The tip is placed below the main icon, at the bar's height plus 20 pixels. The
            // null-conditional skips positioning when no tip set is returned.
            NHoverTipSet.CreateAndShow(__instance,
                    new MegaCrit.Sts2.Core.HoverTips.HoverTip(title, description))
                ?.SetGlobalPosition(main.GlobalPosition + new Vector2(0, __instance.Size.Y + 20f));
            return false;
        }
        catch (Exception ex)
        {
            MainFile.Logger.Info($"Could not describe the third boss: {ex}");
            // After an error the game's own hover tip is shown instead.
            return true;
        }
    }
}

/// Puts the third boss back on the icon each time the game refreshes it.
[HarmonyPatch(typeof(NTopBarBossIcon), "RefreshBossIcon")]
internal static class TripleBossIconPatch
{
    [HarmonyPostfix]
    private static void OverrideWithThirdBoss(NTopBarBossIcon __instance)
    {
        TripleBossTopBar.ShowThirdBoss(__instance);
    }
}

[HarmonyPatch(typeof(NTopBarBossIcon), "OnRoomEntered")]
internal static class TripleBossIconVisibilityPatch
{
    [HarmonyPostfix]
    private static void KeepVisibleForThirdBoss(NTopBarBossIcon __instance)
    {
        // As a postfix this runs after the game's own OnRoomEntered handling, so the third boss
        // display is applied last.
        TripleBossTopBar.ShowThirdBoss(__instance);
    }
}
