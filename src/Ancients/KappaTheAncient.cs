using BaseLib.Abstracts;
using BaseLib.Extensions;
using BaseLib.Utils;
using WelteVik.WelteVikCode.Extensions;
using WelteVik.WelteVikCode.Relics;
using MegaCrit.Sts2.Core.Models;

namespace WelteVik.WelteVikCode.Ancients;

/// Base for this mod's ancients, taking their scene and icon paths from the ancient's id.
public abstract class WelteVikAncient : CustomAncientModel
{
    protected WelteVikAncient() : base(true, false)
    {
    }

    /// <summary>
    /// Every asset path below is built from this name, so changing the id moves all of them.
    /// </summary>
    protected string AssetName => Id.Entry.RemovePrefix().ToLowerInvariant();

    public override string CustomScenePath => $"events/background_scenes/{AssetName}.tscn".ScenePath();

    public override string CustomMapIconPath => $"ancient_node_{AssetName}.png".AncientMapIconPath();
    public override string CustomMapIconOutlinePath => $"ancient_node_{AssetName}_outline.png".AncientMapIconPath();
    public override string CustomRunHistoryIconPath => $"{AssetName}.png".RunHistoryImagePath();
    public override string CustomRunHistoryIconOutlinePath => $"{AssetName}_outline.png".RunHistoryImagePath();
}

/// Kappa, a relic procurer.
///
/// Never valid for an act on its own; it is offered only through the acts' ancient lists patched in this mod.
public class KappaTheAncient : WelteVikAncient
{
    public override bool IsValidForAct(ActModel act) => false;

    /// <summary>
    /// The five relics the ancient picks its offers from. Adding or removing an entry changes what
    /// players can be offered.
    /// </summary>
    protected override OptionPools MakeOptionPools => new(new WeightedList<AncientOption>
    {
        AncientOption<GottaCatchEmAll>(),
        AncientOption<HahaBomba>(),
        AncientOption<TheShining>(),
        AncientOption<FearTheReaper>(),
        AncientOption<FirstBlood>(),
    });
}
