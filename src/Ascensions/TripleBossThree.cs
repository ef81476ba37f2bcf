/*
 * Declares ascension level 20 through its attribute and two matching constants, and passes 0 to
 * TripleBossAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;
using MegaCrit.Sts2.Core.Nodes.Screens.Overlays.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(20), TripleBossAt(0)]
internal static class TripleBossThree
{
    /// <summary>
    /// Cast from Ascension, so both constants hold 20.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)20;
}
