/*
 * A relic plus two Harmony prefixes that share one flag, Redirecting. The relic sets the flag
 * before each combat and clears it at the first enemy death. While the flag is set, the targeting
 * prefix swaps a card attack aimed at one enemy for an attack on all opponents. The power prefix
 * replaces a card's power application on an enemy with a fresh copy applied to each hittable
 * enemy. A static reentry flag lets those inner applications run the original method unchanged.
 */
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models.RelicPools;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands.Builders;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;

namespace WelteVik.WelteVikCode.Relics;

/// Kappa's relic: until the first enemy of a combat dies, single-enemy attacks and powers from cards reach every enemy.
[Pool(typeof(SharedRelicPool))]
public sealed class FirstBlood : WelteVikRelic
{
    /// <summary>
    /// Written only through the Redirecting setter, which calls AssertMutable first.
    /// </summary>
    private bool _redirecting;

    public override RelicRarity Rarity => RelicRarity.Token;

    public bool Redirecting
    {
        get => _redirecting;
        private set
        {
            AssertMutable();
            _redirecting = value;
        }
    }

    /// <summary>
    /// The flag is set again before every combat, so each combat starts with spreading active.
    /// </summary>
    public override Task BeforeCombatStart()
    {
        Redirecting = true;
        return Task.CompletedTask;
    }

    public override Task AfterDeath(PlayerChoiceContext choiceContext, Creature creature, CardModel? source, bool wasRemovalPrevented, float deathAnimLength)
    {
        // The first enemy death ends the spreading for the rest of the combat.
        if (Redirecting && creature.Side == CombatSide.Enemy)
        {
            Flash();
            Redirecting = false;
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// Patches the single chokepoint every attack card calls to hit an enemy.
/// </summary>
[HarmonyPatch(typeof(AttackCommand), nameof(AttackCommand.Targeting))]
static class FirstBloodTargetingPatch
{
    [HarmonyPrefix]
    static bool RedirectToEveryEnemy(AttackCommand __instance, Creature target, ref AttackCommand __result)
    {
        // Returning true runs the original Targeting. Only card-sourced attacks that have both a
        // card play and an attacker are redirected.
        if (__instance.ModelSource is not CardModel card) return true;
        if (__instance.CardPlay == null || __instance.Attacker == null) return true;
        // Targets that are not enemies keep their normal single targeting.
        if (target.Side != MegaCrit.Sts2.Core.Combat.CombatSide.Enemy) return true;

        ICombatState? combatState = card.CombatState;
        if (combatState == null) return true;

        FirstBlood? relic = card.Owner.GetRelic<FirstBlood>();
        if (relic == null || !relic.Redirecting) return true;

        // Returning false skips the original method, so the caller receives this all-opponents
        // command as the result.
        __result = __instance.TargetingAllOpponents(combatState);
        return false;
    }
}

/// <summary>
/// Patches the single chokepoint every power-applying card calls to settle its effect on a
/// target, so applying a power to one enemy applies it to every hittable enemy instead.
/// </summary>
[HarmonyPatch(
    typeof(MegaCrit.Sts2.Core.Commands.PowerCmd),
    nameof(MegaCrit.Sts2.Core.Commands.PowerCmd.Apply),
    typeof(MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext),
    typeof(PowerModel),
    typeof(Creature),
    typeof(decimal),
    typeof(Creature),
    typeof(CardModel),
    typeof(bool))]
static class FirstBloodPowerPatch
{
    /// <summary>
    /// A static guard shared by every call. While it is set, each PowerCmd.Apply call skips the
    /// prefix and runs normally.
    /// </summary>
    private static bool _fanningOut;

    [HarmonyPrefix]
    static bool FanToEveryEnemy(
        MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext,
        PowerModel power,
        Creature target,
        decimal amount,
        Creature? applier,
        CardModel? cardSource,
        bool silent,
        ref System.Threading.Tasks.Task __result)
    {
        // The Apply calls made from FanOut reach this line with the guard set, so they are not
        // fanned out again.
        if (_fanningOut) return true;
        if (target.Side != MegaCrit.Sts2.Core.Combat.CombatSide.Enemy) return true;

        // Without a card source there is no owner to check, so powers from non-card sources apply
        // normally.
        FirstBlood? relic = cardSource?.Owner?.GetRelic<FirstBlood>();
        if (relic == null || !relic.Redirecting) return true;

        // The returned task replaces the original Apply. The passed power instance itself is never
        // applied.
        __result = FanOut(choiceContext, power, target, amount, applier, cardSource, silent);
        return false;
    }

    private static async System.Threading.Tasks.Task FanOut(
        MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext,
        PowerModel power,
        Creature target,
        decimal amount,
        Creature? applier,
        CardModel? cardSource,
        bool silent)
    {
        _fanningOut = true;
        try
        {
            ICombatState? combatState = target.CombatState;
            // With no combat state on the target, nothing is applied at all, because the original
            // call was already skipped.
            if (combatState == null) return;

            // ToList takes a snapshot, so enemies that die or change during the awaited
            // applications do not disturb the loop.
            foreach (Creature enemy in combatState.HittableEnemies.ToList())
            {
                // Each enemy gets its own mutable copy, built from the canonical model looked up
                // by id. An id with no model skips that enemy.
                PowerModel? mut = ModelDb.GetByIdOrNull<PowerModel>(power.Id)?.ToMutable();
                if (mut == null) continue;
                await MegaCrit.Sts2.Core.Commands.PowerCmd.Apply(choiceContext, mut, enemy, amount, applier, cardSource, silent);
            }
        }
        finally
        {
            // Clearing the guard in finally means an exception during an application cannot leave
            // it stuck on.
            _fanningOut = false;
        }
    }
}
