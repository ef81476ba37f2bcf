/*
 * Shared base that gives each enchantment an icon path built from its own id entry, with the
 * prefix removed and lowercased. A new enchantment then only needs an image file named to match.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Localization.DynamicVars;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.Core.ValueProps;

namespace WelteVik.WelteVikCode.Enchantments;

public abstract class WelteVikEnchantment : CustomEnchantmentModel
{
    protected override string? CustomIconPath => $"{Id.Entry.RemovePrefix().ToLowerInvariant()}.png".EnchantmentImagePath();
}
