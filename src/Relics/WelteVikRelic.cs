/*
 * Base for the mod's relics. It passes true to the CustomRelicModel constructor. Packed, outline
 * and big icon paths come from the id entry passed through RemovePrefix and lowercased, with
 * _outline added for the outline.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using WelteVik.WelteVikCode.Extensions;

namespace WelteVik.WelteVikCode.Relics;

public abstract class WelteVikRelic : CustomRelicModel
{
    protected WelteVikRelic() : base(true)
    {
    }

    public override string PackedIconPath =>
        $"{Id.Entry.RemovePrefix().ToLowerInvariant()}.png".RelicImagePath();

    protected override string PackedIconOutlinePath =>
        $"{Id.Entry.RemovePrefix().ToLowerInvariant()}_outline.png".RelicImagePath();

    protected override string BigIconPath =>
        $"{Id.Entry.RemovePrefix().ToLowerInvariant()}.png".BigRelicImagePath();
}
