/*
 * Raises the ascension ceiling to cover this assembly's own levels. MaxLevel scans the assembly
 * once for classes tagged with AscensionAttribute. A postfix on the save manager then unlocks one
 * more level whenever the singleplayer ascension is incremented from the current maximum, up to
 * that ceiling.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;

namespace WelteVik.WelteVikCode.Ascensions;

[System.AttributeUsage(System.AttributeTargets.Class)]
internal sealed class AscensionAttribute(int level) : System.Attribute
{
    internal int Level => level;
}

internal static class WelteVikAscension
{
    private const int _vanillaMaxLevel = 10;

    internal static int MaxLevel { get; } = Assembly.GetExecutingAssembly()
        .GetTypes()
        .Select(t => t.GetCustomAttribute<AscensionAttribute>())
        .OfType<AscensionAttribute>()
        .Select(a => a.Level)
        .Append(_vanillaMaxLevel)
        .Max();

}

[HarmonyPatch(typeof(ProgressSaveManager), nameof(ProgressSaveManager.IncrementSingleplayerAscension))]
static class AscensionUnlockPatch
{
    [HarmonyPostfix]
    static void UnlockNext(SerializableRun run, CharacterStats charStats)
    {
        if (run.Ascension != charStats.MaxAscension || charStats.MaxAscension >= WelteVikAscension.MaxLevel) return;

        charStats.MaxAscension++;
        charStats.PreferredAscension = charStats.MaxAscension;
    }
}
