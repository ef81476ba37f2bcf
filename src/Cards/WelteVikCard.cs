/*
 * Base for these cards. It passes autoAdd and hideInLibrary as true to the BaseLib card model and
 * derives all three portrait paths from the card id.
 */
using BaseLib.Extensions;

namespace WelteVik.WelteVikCode.Cards;

public abstract class WelteVikCard(
    int cost,
    MegaCrit.Sts2.Core.Entities.Cards.CardType type,
    MegaCrit.Sts2.Core.Entities.Cards.CardRarity rarity,
    MegaCrit.Sts2.Core.Entities.Cards.TargetType target
    ) : BaseLib.Abstracts.CustomCardModel(
        cost: cost,
        type: type,
        rarity: rarity,
        target: target,
        autoAdd: true,
        hideInLibrary: true)
{
    /// <summary>
    /// An id entry of JOHNNYS_AXE, after its prefix is removed, yields johnnys_axe.png, and the
    /// beta portrait sits under beta/.
    /// </summary>
    public override string? CustomPortraitPath => Extensions.StringExtensions.BigCardImagePath(Id.Entry.RemovePrefix().ToLowerInvariant() + ".png");
    public override string PortraitPath => Extensions.StringExtensions.CardImagePath(Id.Entry.RemovePrefix().ToLowerInvariant() + ".png");
    public override string BetaPortraitPath => Extensions.StringExtensions.CardImagePath("beta/" + Id.Entry.RemovePrefix().ToLowerInvariant() + ".png");
}
