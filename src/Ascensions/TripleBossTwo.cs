/*
 * Declares ascension level 19 through its attribute and two matching constants, and passes 1 to
 * TripleBossAt.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(19), TripleBossAt(1)]
internal static class TripleBossTwo
{
    /// <summary>
    /// Cast from Ascension, giving 19.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)19;
}
