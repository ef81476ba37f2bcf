/*
 * Runs a three-choice event in three acts: enchant one deck card with WannaSeeMeDoItAgain, enchant
 * one with OneMoreTime, or heal. Both enchant options go through EnchantFromDeck, which asks the
 * player to pick from the deck and then applies and previews the chosen enchantment. Each option
 * then closes the event with its own result page. Heal reads its amount from the HealVar built in
 * CanonicalVars, not from the constant directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteVik.WelteVikCode.Cards;
using WelteVik.WelteVikCode.Enchantments;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Acts;
using MegaCrit.Sts2.Core.Localization.DynamicVars;

namespace WelteVik.WelteVikCode.Events;

public class TheHoodedMerchant : WelteVikEvent
{
    private const int _healAmount = 10;
    private const int _cardsToEnchant = 1;
    private const int _enchantAmount = 1;

    private const string _enchantmentKey = "EnchantmentName";
    private const string _attackEnchantmentKey = "AttackEnchantmentName";
    private const string _cardKey = "CardName";

    public override ActModel[] Acts =>
        [
            ModelDb.Act<Overgrowth>(),
            ModelDb.Act<Underdocks>(),
            ModelDb.Act<Hive>(),
        ];

    /// <summary>
    /// These vars feed the event text under the keys above. The Polymerization title is text only,
    /// since no option here adds that card.
    /// </summary>
    protected override IEnumerable<DynamicVar> CanonicalVars =>
        [
            new HealVar(_healAmount),
            new StringVar(_enchantmentKey, ModelDb.Enchantment<WannaSeeMeDoItAgain>().Title.GetFormattedText()),
            new StringVar(_attackEnchantmentKey, ModelDb.Enchantment<OneMoreTime>().Title.GetFormattedText()),
            new StringVar(_cardKey, ModelDb.Card<Polymerization>().Title),
        ];

    protected override IReadOnlyList<EventOption> GenerateInitialOptions() =>
        [
            Option(
                Enchant,
                HoverTipFactory.FromEnchantment<WannaSeeMeDoItAgain>(_enchantAmount),
                "INITIAL"),
            Option(
                Encore,
                HoverTipFactory.FromEnchantment<OneMoreTime>(_enchantAmount),
                "INITIAL"),
            Option(Heal, "INITIAL"),
        ];

    private Player Player => Owner;

    private async Task Enchant()
    {
        await EnchantFromDeck<WannaSeeMeDoItAgain>();
        SetEventFinished(PageDescription("ENCHANT"));
    }

    private async Task Encore()
    {
        await EnchantFromDeck<OneMoreTime>();
        SetEventFinished(PageDescription("ENCORE"));
    }

    /// <summary>
    /// This works for any WelteVikEnchantment. The selector gets the enchantment model and
    /// _enchantAmount, and prefs caps the pick at _cardsToEnchant, which is one card. If nothing is
    /// selected, the loop does nothing and the caller still finishes the event.
    /// </summary>
    private async Task EnchantFromDeck<T>()
        where T : WelteVikEnchantment
    {
        CardSelectorPrefs prefs = new(CardSelectorPrefs.EnchantSelectionPrompt, _cardsToEnchant);
        IEnumerable<MegaCrit.Sts2.Core.Models.CardModel> cards = await CardSelectCmd.FromDeckForEnchantment(
            Player,
            ModelDb.Enchantment<T>(),
            _enchantAmount,
            prefs);

        foreach (MegaCrit.Sts2.Core.Models.CardModel card in cards)
        {
            CardCmd.Enchant<T>(card, _enchantAmount);
            CardCmd.Preview(card);
        }
    }

    private async Task Heal()
    {
        // The amount is 10, taken from the HealVar that CanonicalVars builds from _healAmount.
        await CreatureCmd.Heal(Player.Creature, DynamicVars.Heal.IntValue, true);
        SetEventFinished(PageDescription("HEAL"));
    }
}
