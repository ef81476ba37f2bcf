/*
 * Base for the mod's powers. Each subclass must supply a power type and a stack type. Both icon
 * paths come from the model id entry passed through RemovePrefix, lowercased, with .png appended.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Entities.Powers;

namespace WelteVik.WelteVikCode.Powers;

public abstract class WelteVikPower : CustomPowerModel
{
    public abstract override PowerType Type { get; }

    public abstract override PowerStackType StackType { get; }

    public override string CustomPackedIconPath =>
        $"{Id.Entry.RemovePrefix().ToLowerInvariant()}.png".PowerImagePath();

    public override string CustomBigIconPath =>
        $"{Id.Entry.RemovePrefix().ToLowerInvariant()}.png".BigPowerImagePath();
}
