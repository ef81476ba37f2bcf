/*
 * Declares ascension level 13 through its attribute and two matching constants, and passes 1 to
 * LowerMaxHpAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(13), LowerMaxHpAt(1)]
internal static class LowerMaxHpTwo
{
    /// <summary>
    /// Cast from Ascension, so both constants hold 13.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)13;
}
