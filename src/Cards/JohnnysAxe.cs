/*
 * Defines a zero-cost colorless event attack that strikes one enemy, draws a card, and may then
 * add the Heres Johnny curse to the owner's deck. The curse title and the chance percentage are
 * exposed as dynamic variables for the card text, and the curse card is shown as a hover tip.
 * OnPlay plays the slice effect, then attacks, then draws, and rolls the combat card generation
 * rng last.
 */
using MegaCrit.Sts2.Core.Helpers;

namespace WelteVik.WelteVikCode.Cards;

[BaseLib.Utils.Pool(typeof(MegaCrit.Sts2.Core.Models.CardPools.ColorlessCardPool))]
public class JohnnysAxe : WelteVikCard
{
    private const int _damage = 20;
    private const int _damageUpgrade = 10;
    private const int _cardsToDraw = 1;

    private const string _axeChanceKey = "AxeChance";
    private const string _curseNameKey = "CurseName";

    private static readonly decimal _axePercent = 50;
    private static readonly decimal _axePercentUpgrade = 0;

    public JohnnysAxe() : base(
        cost: 0,
        type: MegaCrit.Sts2.Core.Entities.Cards.CardType.Attack,
        rarity: MegaCrit.Sts2.Core.Entities.Cards.CardRarity.Event,
        target: MegaCrit.Sts2.Core.Entities.Cards.TargetType.AnyEnemy
    ) { }

    protected override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.Localization.DynamicVars.DynamicVar> CanonicalVars =>
    [
        new MegaCrit.Sts2.Core.Localization.DynamicVars.DamageVar(_damage, MegaCrit.Sts2.Core.ValueProps.ValueProp.Move),
        new MegaCrit.Sts2.Core.Localization.DynamicVars.CardsVar(_cardsToDraw),
        new MegaCrit.Sts2.Core.Localization.DynamicVars.DynamicVar(_axeChanceKey, _axePercent),
        new MegaCrit.Sts2.Core.Localization.DynamicVars.StringVar(_curseNameKey, MegaCrit.Sts2.Core.Models.ModelDb.Card<Cards.HeresJohnny>().Title)
    ];

    protected override System.Collections.Generic.IEnumerable<MegaCrit.Sts2.Core.HoverTips.IHoverTip> ExtraHoverTips =>
    [
        MegaCrit.Sts2.Core.HoverTips.HoverTipFactory.FromCard<Cards.HeresJohnny>()
    ];

    /// <summary>
    /// The chance is stored as a percentage and divided here, so the base 50 becomes 0.5 for
    /// comparison with a roll in [0, 1).
    /// </summary>
    private decimal AxeChance => DynamicVars[_axeChanceKey].BaseValue / 100;

    protected override async System.Threading.Tasks.Task OnPlay(MegaCrit.Sts2.Core.GameActions.Multiplayer.PlayerChoiceContext choiceContext, MegaCrit.Sts2.Core.Entities.Cards.CardPlay play)
    {
        System.ArgumentNullException.ThrowIfNull(play.Target);

        if (MegaCrit.Sts2.Core.Nodes.Rooms.NCombatRoom.Instance is { } node)
        {
            node.CombatVfxContainer.AddChildSafely(MegaCrit.Sts2.Core.Nodes.Vfx.NThinSliceVfx.Create(play.Target));
        }

        float attackAnimDelay = Owner.Character.AttackAnimDelay;
        if (MegaCrit.Sts2.Core.Saves.SaveManager.Instance.PrefsSave.FastMode == MegaCrit.Sts2.Core.Settings.FastModeType.Fast)
        {
            attackAnimDelay += 0.2f;
        }

        await MegaCrit.Sts2.Core.Commands.DamageCmd.Attack(DynamicVars.Damage.BaseValue)
            .FromCard(this, play)
            .Targeting(play.Target)
            .WithAttackerAnim("Attack", attackAnimDelay)
            .Execute(choiceContext);

        await MegaCrit.Sts2.Core.Commands.CardPileCmd.Draw(choiceContext, DynamicVars.Cards.BaseValue, Owner);

        // A roll below AxeChance ends the play without a curse. A roll of 0.3 returns early, while
        // 0.7 adds Heres Johnny, so the curse comes about half the time.
        if ((decimal)Owner.RunState.Rng.CombatCardGeneration.NextDouble() < AxeChance) return;
        await MegaCrit.Sts2.Core.Commands.CardPileCmd.AddCurseToDeck<HeresJohnny>(Owner);
    }

    /// <summary>
    /// Upgrading raises damage from 20 to 30, while the draw count and curse chance stay the same.
    /// </summary>
    protected override void OnUpgrade() => DynamicVars.Damage.UpgradeValueBy(_damageUpgrade);
}
