/*
 * Declares ascension level 18 through its attribute and two matching constants, and passes 2 to
 * TripleBossAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(18), TripleBossAt(2)]
internal static class TripleBossOne
{
    /// <summary>
    /// Cast from Ascension, giving 18.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)18;
}
