/*
 * Declares ascension level 14 through its attribute and two matching constants, and passes 2 to
 * LowerMaxHpAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(14), LowerMaxHpAt(2)]
internal static class LowerMaxHpThree
{
    /// <summary>
    /// Cast from Ascension, so both constants hold 14.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)14;
}
