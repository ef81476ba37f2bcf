/*
 * Declares ascension level 11 through its attribute and two matching constants.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(11)]
internal static class AscendersFatigue
{
    /// <summary>
    /// Cast from Ascension, so both constants hold 11.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)11;
}
