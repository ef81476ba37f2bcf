/*
 * Derives a potion's image and outline paths from its id with the prefix removed and lowercased:
 * an entry that reduces to Foo gives foo.png and foo_outline.png.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using Godot;
using WelteVik.WelteVikCode.Extensions;

namespace WelteVik.WelteVikCode.Potions;

public abstract class WelteVikPotion : CustomPotionModel
{
    public override string CustomPackedImagePath =>
        (Id.Entry.RemovePrefix().ToLowerInvariant() + ".png").PotionImagePath();

    public override string CustomPackedOutlinePath =>
        (Id.Entry.RemovePrefix().ToLowerInvariant() + "_outline.png").PotionOutlineImagePath();
}
