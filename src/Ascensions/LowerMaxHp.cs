/*
 * Lowers a player's max HP to nine tenths at the start of chosen acts, when an ancient event
 * begins on the act's starting map point. The acts come from classes that carry both LowerMaxHpAt
 * and Ascension attributes, and the Harmony prefix checks the current act against them before
 * trimming.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;

namespace WelteVik.WelteVikCode.Ascensions;

[System.AttributeUsage(System.AttributeTargets.Class)]
internal sealed class LowerMaxHpAtAttribute : System.Attribute
{
    public LowerMaxHpAtAttribute(int actIndex) => ActIndex = actIndex;
    internal int ActIndex { get; }
}

internal static class LowerMaxHp
{
    // (act, level) stages built from the attribute - nothing to keep in sync.
    private static readonly (int act, AscensionLevel level)[] _stages =
        System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
            .Select(t => (attr: t.GetCustomAttribute<LowerMaxHpAtAttribute>(), ascension: t.GetCustomAttribute<AscensionAttribute>()))
            .Where(t => t.attr != null && t.ascension != null)
            .Select(t => (t.attr!.ActIndex, (AscensionLevel)t.ascension!.Level))
            .ToArray();

    /// <summary>
    /// Scales max HP directly, for example 80 becomes 72.
    /// </summary>
    internal const decimal Multiplier = 0.9m;

    /// <summary>
    /// True when any stage names this act and its ascension level is active.
    /// </summary>
    internal static bool AppliesTo(int actIndex)
        => _stages.Any(s => s.act == actIndex && s.level.HasAscension());
}

[HarmonyPatch(typeof(AncientEventModel), nameof(AncientEventModel.BeforeEventStarted))]
internal static class LowerMaxHpPatch
{
    // Once, between acts - never mid-fight or between combats.
    [HarmonyPrefix]
    private static void TrimMaxHp(AncientEventModel __instance, bool isPreFinished)
    {
        // A pre-finished event is skipped, so no HP is trimmed for it.
        if (isPreFinished)
            return;
        var player = __instance.Owner;
        if (player == null)
            return;
        var runState = player.RunState;
        // Ancient events at any other map point leave max HP untouched.
        if (runState.CurrentMapCoord != runState.Map.StartingMapPoint.coord)
            return;
        if (!LowerMaxHp.AppliesTo(runState.CurrentActIndex))
            return;
        player.Creature.SetMaxHpInternal(player.Creature.MaxHp * LowerMaxHp.Multiplier);
    }
}
