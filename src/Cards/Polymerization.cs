/*
 * Defines an exhausting colorless status card that holds two other cards as serialized snapshots
 * and plays both when it is played. SetContents records the pair, sets the cost to the higher of
 * their modified costs, and fills the two name variables used by the card text. The snapshots and
 * cost are saved properties, so after loading, AfterDeserialized rebuilds the names from them. On
 * play, the combat card selection rng chooses the order of the pair, and each stored card is
 * rebuilt, placed at the bottom of the draw pile and autoplayed from there.
 */
using System.Linq;

namespace WelteVik.WelteVikCode.Cards;

[BaseLib.Utils.Pool(typeof(MegaCrit.Sts2.Core.Models.CardPools.ColorlessCardPool))]
public class Polymerization : WelteVikCard
{
    private const string _cardAKey = "CardA";
    private const string _cardBKey = "CardB";

    private MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? _cardA;
    private MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? _cardB;
    private int _resolvedCost;

    public Polymerization() : base(
        cost: 1,
        type: MegaCrit.Sts2.Core.Entities.Cards.CardType.Skill,
        rarity: MegaCrit.Sts2.Core.Entities.Cards.CardRarity.Status,
        target: MegaCrit.Sts2.Core.Entities.Cards.TargetType.None
        )
    { }

    public override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.Entities.Cards.CardKeyword> CanonicalKeywords =>
    [
        MegaCrit.Sts2.Core.Entities.Cards.CardKeyword.Exhaust
    ];

    /// <summary>
    /// Both names start as the Void card title, the same text DisplayName returns for an empty
    /// slot, until SetContents or loading fills them.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.Localization.DynamicVars.DynamicVar> CanonicalVars => [
        new MegaCrit.Sts2.Core.Localization.DynamicVars.StringVar(_cardAKey,
            MegaCrit.Sts2.Core.Models.ModelDb.Card<MegaCrit.Sts2.Core.Models.Cards.Void>().Title),
        new MegaCrit.Sts2.Core.Localization.DynamicVars.StringVar(_cardBKey,
            MegaCrit.Sts2.Core.Models.ModelDb.Card<MegaCrit.Sts2.Core.Models.Cards.Void>().Title)
    ];

    [MegaCrit.Sts2.Core.Saves.Runs.SavedProperty]
    public MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? CardA
    {
        get => _cardA;
        set
        {
            AssertMutable();
            _cardA = value;
        }
    }

    [MegaCrit.Sts2.Core.Saves.Runs.SavedProperty]
    public MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? CardB
    {
        get => _cardB;
        set
        {
            AssertMutable();
            _cardB = value;
        }
    }

    [MegaCrit.Sts2.Core.Saves.Runs.SavedProperty]
    public int ResolvedCost
    {
        get => _resolvedCost;
        set
        {
            AssertMutable();
            _resolvedCost = value;
        }
    }

    /// <summary>
    /// Until CardA is set, the card uses the constructor cost of 1. Afterwards it reports the cost
    /// chosen in SetContents.
    /// </summary>
    protected override int CanonicalEnergyCost => CardA is null ? base.CanonicalEnergyCost : ResolvedCost;

    public void SetContents(
        MegaCrit.Sts2.Core.Models.CardModel a,
        MegaCrit.Sts2.Core.Models.CardModel b
    )
    {
        CardA = a.ToSerializable();
        CardB = b.ToSerializable();
        // Costs are read with all modifiers applied, so contents costing 2 and 1 give a resolved
        // cost of 2.
        ResolvedCost = System.Math.Max(
            a.EnergyCost.GetWithModifiers(MegaCrit.Sts2.Core.Entities.Cards.CostModifiers.All),
            b.EnergyCost.GetWithModifiers(MegaCrit.Sts2.Core.Entities.Cards.CostModifiers.All));
        EnergyCost.SetCustomBaseCost(ResolvedCost);
        RefreshNames();
    }

    protected override void AfterDeserialized()
    {
        base.AfterDeserialized();
        RefreshNames();
    }

    private void RefreshNames()
    {
        ((MegaCrit.Sts2.Core.Localization.DynamicVars.StringVar)DynamicVars[_cardAKey]).StringValue = DisplayName(CardA);
        ((MegaCrit.Sts2.Core.Localization.DynamicVars.StringVar)DynamicVars[_cardBKey]).StringValue = DisplayName(CardB);
    }

    private static string DisplayName(MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? card)
    {
        var id = card?.Id;
        if (id is null) return MegaCrit.Sts2.Core.Models.ModelDb.Card<MegaCrit.Sts2.Core.Models.Cards.Void>().Title;

        var template = MegaCrit.Sts2.Core.Models.ModelDb.GetByIdOrNull<MegaCrit.Sts2.Core.Models.CardModel>(id);

        // An id with no matching model falls back to its raw entry text rather than failing.
        var current = template?.TitleLocString.GetFormattedText() ?? id.Entry;

        // Cards that can be upgraded more than once show their level, so level 2 reads Title+2.
        // Single-upgrade or unknown cards just get a plus.
        if (card!.CurrentUpgradeLevel > 0)
        {
            current += template is not null && template.MaxUpgradeLevel > 1
                ? $"+{card.CurrentUpgradeLevel}"
                : "+";
        }

        var enchant = card!.Enchantment?.Id;
        if (enchant is not null)
        {
            var name = MegaCrit.Sts2.Core.Models.ModelDb.GetByIdOrNull<MegaCrit.Sts2.Core.Models.EnchantmentModel>(enchant)?.Title.GetFormattedText();
            // An enchantment name is appended in parentheses only when it resolves to non-empty
            // text.
            if (!string.IsNullOrEmpty(name)) current += $" ({name})";
        }

        return current;
    }

    protected override async System.Threading.Tasks.Task OnPlay(MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext, MegaCrit.Sts2.Core.Entities.Cards.CardPlay play)
    {
        MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? first;
        MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? second;
        if (Owner.RunState.Rng.CombatCardSelection.NextBool())
        {
            first = CardA;
            second = CardB;
        }
        else
        {
            first = CardB;
            second = CardA;
        }

        await PlayStored(choiceContext, first);
        await PlayStored(choiceContext, second);
    }

    private async System.Threading.Tasks.Task PlayStored(
        MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext,
        MegaCrit.Sts2.Core.Saves.Runs.SerializableCard? content)
    {
        // Nothing is played for an empty slot, or when the card has no card scope to register the
        // rebuilt card in.
        if (content is null || CardScope is null) return;

        var card = MegaCrit.Sts2.Core.Models.CardModel.FromSerializable(content);

        CardScope.AddCard(card, Owner);

        // The rebuilt card goes to the bottom of the draw pile, so AutoPlayFromDrawPile, taking
        // one card from the bottom, plays that card.
        await MegaCrit.Sts2.Core.Commands.CardPileCmd.AddGeneratedCardToCombat(
            card, MegaCrit.Sts2.Core.Entities.Cards.PileType.Draw, Owner,
            MegaCrit.Sts2.Core.Entities.Cards.CardPilePosition.Bottom);

        await MegaCrit.Sts2.Core.Commands.CardPileCmd.AutoPlayFromDrawPile(
            choiceContext, Owner, 1, MegaCrit.Sts2.Core.Entities.Cards.CardPilePosition.Bottom,
            skipXCapture: true);
    }

    protected override void OnUpgrade() => EnergyCost.UpgradeBy(-1);
}
