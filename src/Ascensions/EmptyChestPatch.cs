using System.Linq;

namespace WelteVik.WelteVikCode.Ascensions;

[HarmonyLib.HarmonyPatch(typeof(MegaCrit.Sts2.Core.Hooks.Hook), nameof(MegaCrit.Sts2.Core.Hooks.Hook.ShouldGenerateTreasure))]
static class EmptyChestPatch
{
    [HarmonyLib.HarmonyPostfix]
    static void SkipFirstChest(MegaCrit.Sts2.Core.Runs.IRunState runState, ref bool __result)
    {
        // Only turns an existing chest into an empty one. It never creates treasure.
        if (!__result || !MegaCrit.Sts2.Core.Helpers.AscensionHelper.HasAscension(
                EmptyChest.Ascension)) return;

        // Counts treasure rooms in the current act's history only, so the count resets with each act.
        var chestsSinceLastBossRelic = runState.MapPointHistory[runState.CurrentActIndex]
            .SelectMany(point => point.Rooms)
            .Count(room => room.RoomType == MegaCrit.Sts2.Core.Rooms.RoomType.Treasure);

        // Counts 0 or 1 give an empty chest; 2 or more generate treasure.
        __result = chestsSinceLastBossRelic > 1;
    }
}
