/*
 * An enchantment that counts plays of its card and, once five plays are reached, adds five extra
 * plays to each later play. The counter is capped at the threshold and shown as the enchantment's
 * amount. Unlike OneMoreTime's count, it is not marked as saved and nothing copies it to the deck
 * version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteVik.WelteVikCode.Cards;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Enchantments;

public sealed class WannaSeeMeDoItAgain : WelteVikEnchantment
{
    private const int _playsRequired = 5;
    private const int _replayCount = 5;

    private const string _playsKey = "Plays";
    private const string _timesKey = "Times";

    /// <summary>
    /// AfterCardPlayed caps this at PlaysRequired, so the displayed amount runs from 0 to 5 and
    /// then holds.
    /// </summary>
    private int _timesPlayedThisCombat;

    protected override IEnumerable<DynamicVar> CanonicalVars => [
        new IntVar(_playsKey, _playsRequired),
        new IntVar(_timesKey, _replayCount)];

    /// <summary>
    /// The same Times var drives this tooltip and the bonus in EnchantPlayCount.
    /// </summary>
    protected override IEnumerable<IHoverTip> ExtraHoverTips => [HoverTipFactory.Static(StaticHoverTip.AssistOrReplay, DynamicVars[_timesKey])];

    private int PlaysRequired => DynamicVars[_playsKey].IntValue;

    public override bool ShowAmount => true;

    public override int DisplayAmount => TimesPlayedThisCombat;

    private int TimesPlayedThisCombat
    {
        get => _timesPlayedThisCombat;
        set
        {
            AssertMutable();
            _timesPlayedThisCombat = value;
        }
    }

    public override int EnchantPlayCount(int originalPlayCount)
    {
        // When the count is read before a play's own increment, the first five plays are
        // unchanged. After five plays, a base of 1 becomes 1 + 5 = 6.
        if (TimesPlayedThisCombat < PlaysRequired)
        {
            return originalPlayCount;
        }

        return originalPlayCount + DynamicVars[_timesKey].IntValue;
    }

    public override Task AfterCardPlayed(PlayerChoiceContext choiceContext, CardPlay cardPlay)
    {
        // Plays of other cards are ignored. Counting stops at the threshold, so the counter never
        // passes PlaysRequired.
        if (cardPlay.Card != Card || TimesPlayedThisCombat >= PlaysRequired)
        {
            return Task.CompletedTask;
        }

        TimesPlayedThisCombat++;
        return Task.CompletedTask;
    }
}
