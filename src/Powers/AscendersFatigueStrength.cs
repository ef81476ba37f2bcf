/*
 * A temporary Strength change whose source is the AscendersFatigue card, flagged as not positive,
 * so it counts as a loss.
 */
using BaseLib.Abstracts;
using WelteVik.WelteVikCode.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;

namespace WelteVik.WelteVikCode.Powers;

public sealed class AscendersFatigueStrength : TemporaryStrengthPower, ICustomPower
{
    public override AbstractModel OriginModel => ModelDb.Card<AscendersFatigue>();
    protected override bool IsPositive => false;
}
