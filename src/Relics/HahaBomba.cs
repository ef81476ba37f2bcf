/*
 * On pickup, grants extra potion slots and then tries to procure several BrokenNuke potions. Both
 * counts and the potion's title are exposed as dynamic variables for the relic's text, and the
 * potion's hover tip is shown with the relic.
 */
using BaseLib.Abstracts;
using BaseLib.Utils;
using WelteVik.WelteVikCode.Potions;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.RelicPools;
using MegaCrit.Sts2.Core.Entities.Relics;

namespace WelteVik.WelteVikCode.Relics;

[Pool(typeof(SharedRelicPool))]
public sealed class HahaBomba : WelteVikRelic
{
    private const int _potionSlotsToAdd = 2;
    private const int _potionsToAdd = 4;
    private const string _potionSlotsKey = "PotionSlots";
    private const string _potionCountKey = "Potions";
    private const string _potionKey = "PotionName";

    public override RelicRarity Rarity => RelicRarity.Token;

    public override bool HasUponPickupEffect => true;

    /// <summary>
    /// The keys here must match the lookups in AfterObtained. Changing a value here changes both
    /// the text and the effect.
    /// </summary>
    protected override IEnumerable<DynamicVar> CanonicalVars =>
    [
        new IntVar(_potionSlotsKey, _potionSlotsToAdd),
        new IntVar(_potionCountKey, _potionsToAdd),
        new StringVar(_potionKey, ModelDb.Potion<BrokenNuke>().Title.GetFormattedText())
    ];

    protected override IEnumerable<IHoverTip> ExtraHoverTips =>
    [
        HoverTipFactory.FromPotion<BrokenNuke>()
    ];

    public override async Task AfterObtained()
    {
        // Slots are added before procuring, so the new slots exist when the potions are offered.
        await PlayerCmd.GainMaxPotionCount(DynamicVars[_potionSlotsKey].IntValue, Owner);

        for (int i = 0; i < DynamicVars[_potionCountKey].IntValue; i++)
        {
            // Each attempt is awaited in turn, so the four attempts run one after another.
            await PotionCmd.TryToProcure<BrokenNuke>(Owner);
        }
    }
}
