/*
 * Gives the first act a second boss when the Double Boss Three ascension is active, by picking it
 * after the act's rooms have been generated.
 */
using System.Linq;

namespace WelteVik.WelteVikCode.Ascensions;

[HarmonyLib.HarmonyPatch(typeof(MegaCrit.Sts2.Core.Models.ActModel), nameof(MegaCrit.Sts2.Core.Models.ActModel.GenerateRooms),
    new[] { typeof(MegaCrit.Sts2.Core.Random.Rng), typeof(MegaCrit.Sts2.Core.Unlocks.UnlockState), typeof(bool), typeof(bool) })]
static class DoubleBossThreeRoomsPatch
{
    [HarmonyLib.HarmonyPostfix]
    static void AddSecondBossToActOne(
        MegaCrit.Sts2.Core.Models.ActModel __instance,
        MegaCrit.Sts2.Core.Random.Rng rng)
    {
        if (__instance.Index != 0 || __instance.HasSecondBoss) return;

        var manager = MegaCrit.Sts2.Core.Runs.RunManager.Instance.AscensionManager;
        if (manager is null || !manager.HasLevel(DoubleBossThree.Ascension)) return;

        // The pick uses the same rng that GenerateRooms received and excludes the main boss, so
        // the two bosses differ. A null pick leaves one boss.
        var second = rng.NextItem(__instance.AllBossEncounters.Where(e => e.Id != __instance.BossEncounter.Id));
        if (second is not null) __instance.SetSecondBossEncounter(second);
    }
}
