/*
 * A rare combat potion that plays a smoke puff on each hittable enemy and waits briefly. It then,
 * with a 50 percent chance, deals 500 unpowered damage to all of those enemies at once; on a miss
 * it does nothing more.
 */
using BaseLib.Abstracts;
using BaseLib.Utils;
using Godot;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Potions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models.PotionPools;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Vfx;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Potions;

[Pool(typeof(SharedPotionPool))]
public sealed class BrokenNuke : WelteVikPotion
{
    private const int _damage = 500;
    private const string _procKey = "ProcPercentage";

    private static readonly decimal _procPercent = 50m;

    public override PotionRarity Rarity => PotionRarity.Rare;
    public override PotionUsage Usage => PotionUsage.CombatOnly;
    public override TargetType TargetType => TargetType.AllEnemies;

    protected override IEnumerable<DynamicVar> CanonicalVars =>
    [
        new DamageVar(_damage, ValueProp.Unpowered),
        new DynamicVar(_procKey, _procPercent),
    ];

    /// <summary>
    /// The chance is stored as a percent and converted to a fraction here: 50 becomes 0.5.
    /// </summary>
    private decimal ProcChance => DynamicVars[_procKey].BaseValue / 100m;

    protected override async Task OnUse(PlayerChoiceContext choiceContext, Creature target)
    {
        var source = Owner.Creature;
        // The list is read once, so the same enemies get the puff and the damage.
        var enemies = source.CombatState!.HittableEnemies;

        foreach (var enemy in enemies)
        {
            NCombatRoom.Instance?.CombatVfxContainer.AddChildSafely(NFireSmokePuffVfx.Create(enemy)!);
        }

        await Cmd.CustomScaledWait(0.2f, 0.3f);

        // A roll below the fraction triggers: with 0.5, a roll of 0.49 hits and 0.5 misses.
        if ((decimal)Owner.RunState.Rng.Niche.NextDouble() < ProcChance)
        {
            var damageDynamicVar = DynamicVars.Damage;

            // The damage variable's base value is passed directly.
            await CreatureCmd.Damage(
                choiceContext, enemies,
                damageDynamicVar.BaseValue, damageDynamicVar.Props,
                source, null
            );
        }
    }
}
