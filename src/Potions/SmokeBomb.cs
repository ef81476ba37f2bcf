/*
 * A self-target potion that ends a non-boss fight by making each enemy escape. A Harmony postfix
 * on EncounterModel.ShouldGiveRewards then reports no rewards for that encounter. The potion flags
 * the encounter in a weak table before the escapes, and the patch reads the table. Because the
 * table is weak, the flag does not keep the encounter object alive.
 */
using System.Runtime.CompilerServices;
using BaseLib.Abstracts;
using BaseLib.Utils;
using HarmonyLib;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models.PotionPools;
using MegaCrit.Sts2.Core.Rooms;

namespace WelteVik.WelteVikCode.Potions;

[Pool(typeof(SharedPotionPool))]
public sealed class SmokeBomb : WelteVikPotion
{
    private const string _vfx = "vfx/vfx_smoke_puff";

    public override PotionRarity Rarity => PotionRarity.Rare;
    public override PotionUsage Usage => PotionUsage.CombatOnly;
    public override TargetType TargetType => TargetType.Self;

    protected override IEnumerable<DynamicVar> CanonicalVars => [];

    protected override async Task OnUse(
        PlayerChoiceContext choiceContext,
        Creature target)
    {
        var combat = Owner.Creature.CombatState!;
        var encounter = combat.Encounter;

        // With no encounter, or in a boss room, the potion does nothing, not even the effect.
        if (encounter == null || encounter.RoomType == RoomType.Boss)
        {
            return;
        }

        VfxCmd.PlayOnCreatureCenter(Owner.Creature, _vfx);

        // flag before escaping -- the rewards check might hit sooner than main line does
        SmokeBombRewardsPatch.SuppressRewardsFor(encounter);

        // Looping over a copy keeps the loop valid if an escape removes the enemy from
        // combat.Enemies.
        foreach (var enemy in combat.Enemies.ToList())
        {
            await CreatureCmd.Escape(enemy, true);
        }
    }
}

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Models.EncounterModel), nameof(MegaCrit.Sts2.Core.Models.EncounterModel.ShouldGiveRewards), MethodType.Getter)]
internal static class SmokeBombRewardsPatch
{
    /// <summary>
    /// Only the key's presence matters; one shared marker serves as every value.
    /// </summary>
    private static readonly object _marker = new();

    private static readonly ConditionalWeakTable<
        MegaCrit.Sts2.Core.Models.EncounterModel, object> _smokeBombed = new();

    internal static void SuppressRewardsFor(MegaCrit.Sts2.Core.Models.EncounterModel encounter)
        => _smokeBombed.AddOrUpdate(encounter, _marker);

    [HarmonyPostfix]
    private static void ForceNoRewards(MegaCrit.Sts2.Core.Models.EncounterModel __instance, ref bool __result)
    {
        // Only turns true into false; an encounter that already gives no rewards is left as it is.
        if (__result && _smokeBombed.TryGetValue(__instance, out _))
        {
            __result = false;
        }
    }
}
