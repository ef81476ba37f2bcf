/*
 * Two Harmony patches let a custom icon replace the combat location icon. The screen tracker's
 * combat result is swapped for the current icon's screen type, and the icon lookup sends any
 * screen type at or past NetScreenType.Count to the texture of the matching custom icon.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game.PeerInput;
using MegaCrit.Sts2.Core.Nodes;

namespace WelteVik.WelteVikCode.Multiplayer;

[HarmonyPatch(
    typeof(ScreenStateTracker),
    "GetCurrentScreen"
)]
internal static class LocationIconScreenPatch
{
    [HarmonyPostfix]
    private static void UseCustomIcon(ref NetScreenType __result)
    {
        // Only the combat screen is replaced, so other screens keep their usual icons even while a
        // custom icon is current.
        if (__result == NetScreenType.Combat)
        {
            var custom = WelteVikLocationIcon.Current;
            if (custom != null)
            {
                __result = custom.ScreenType;
            }
        }
    }
}

[HarmonyPatch(
    typeof(NetScreenTypeExtensions),
    nameof(NetScreenTypeExtensions.GetLocationIcon)
)]
internal static class LocationIconTexturePatch
{
    [HarmonyPrefix]
    private static bool CustomIcon(NetScreenType screenType, ref Texture2D? __result)
    {
        // Built-in values run the original method; for custom values the original is skipped, and
        // the result is null if no icon has that type.
        if (screenType < NetScreenType.Count)
        {
            return true;
        }

        __result = WelteVikLocationIcon.FromScreenType(screenType)?.Texture;
        return false;
    }
}
