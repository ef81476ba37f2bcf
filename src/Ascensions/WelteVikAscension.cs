using HarmonyLib;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;

namespace WelteVik.WelteVikCode.Ascensions;

/// <summary>
/// The postfix runs after the game's own increment, so this handles only the levels above the
/// vanilla cap.
/// </summary>
[HarmonyPatch(typeof(ProgressSaveManager), nameof(ProgressSaveManager.IncrementMultiplayerAscension))]
internal static class AscensionMultiplayerUnlockPatch
{
    // Winning at your current maximum opens the next level up. The game does this for the
    // vanilla set; anything above it takes the same win.
    [HarmonyPostfix]
    private static void UnlockNext(ProgressSaveManager __instance, SerializableRun run)
    {
        var progress = __instance.Progress;
        // This applies only when the run was at the current maximum. Stopping at MaxLevel means
        // the increment can never exceed it.
        if (run.Ascension != progress.MaxMultiplayerAscension
            || progress.MaxMultiplayerAscension >= WelteVikAscension.MaxLevel)
            return;
        progress.MaxMultiplayerAscension++;
        progress.PreferredMultiplayerAscension = progress.MaxMultiplayerAscension;
    }
}

[HarmonyPatch(typeof(ProgressState), nameof(ProgressState.ClampAscension))]
internal static class AscensionClampPatch
{
    // Anything the game clamped away is weighed against WelteVikAscension.MaxLevel instead.
    [HarmonyPostfix]
    private static void KeepCustomLevels(int value, ref int __result)
    {
        // A value above the result means the game lowered it. For example, with MaxLevel 15, a
        // stored 12 that was clamped to 10 goes back to 12, and a stored 20 becomes 15.
        if (value > __result)
            __result = System.Math.Min(value, WelteVikAscension.MaxLevel);
    }
}

[HarmonyPatch(typeof(ProgressState), nameof(ProgressState.ClampCharacterStatsFields))]
internal static class AscensionCharacterClampPatch
{
    // Same rule for each character's own record.
    [HarmonyPrefix]
    private static void RememberAscensions(CharacterStats stats, out (int max, int preferred) __state)
        => __state = (stats.MaxAscension, stats.PreferredAscension);

    [HarmonyPostfix]
    private static void KeepCustomLevels(CharacterStats stats, (int max, int preferred) __state)
    {
        // Only values the game lowered are raised back. Values it left alone or raised stay as
        // they are.
        if (__state.max > stats.MaxAscension)
            stats.MaxAscension = System.Math.Min(__state.max, WelteVikAscension.MaxLevel);
        if (__state.preferred > stats.PreferredAscension)
            stats.PreferredAscension = System.Math.Min(__state.preferred, WelteVikAscension.MaxLevel);
    }
}

// The console command opens the custom levels too.
[HarmonyPatch(typeof(MegaCrit.Sts2.Core.DevConsole.ConsoleCommands.UnlockConsoleCmd), "UnlockAscensions")]
internal static class AscensionUnlockCmdPatch
{
    [HarmonyPostfix]
    private static void UnlockCustomLevels()
    {
        var progress = SaveManager.Instance.Progress;
        // Only the maximums are set. Preferred levels keep whatever the player chose.
        progress.MaxMultiplayerAscension = WelteVikAscension.MaxLevel;
        foreach (var character in MegaCrit.Sts2.Core.Models.ModelDb.AllCharacters)
            progress.GetOrCreateCharacterStats(character.Id).MaxAscension = WelteVikAscension.MaxLevel;
    }
}
