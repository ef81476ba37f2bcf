/*
 * Declares ascension level 17 through its attribute and two matching constants.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Entities.Ascension;

namespace WelteVik.WelteVikCode.Ascensions;

[Ascension(17)]
internal static class DoubleBossThree
{
    /// <summary>
    /// A const may use one declared after it, giving 17.
    /// </summary>
    internal const int Level = (int)Ascension;
    internal const AscensionLevel Ascension = (AscensionLevel)17;
}
