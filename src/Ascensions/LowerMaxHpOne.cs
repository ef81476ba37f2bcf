/*
 * Declares ascension level 12 through its attribute and two matching constants, and passes 0 to
 * LowerMaxHpAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(12), LowerMaxHpAt(0)]
internal static class LowerMaxHpOne
{
    /// <summary>
    /// Cast from Ascension, so both constants hold 12.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)12;
}
