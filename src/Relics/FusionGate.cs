/*
 * An ancient relic, allowed unless IsLateInAct3 holds for the run, that adds a FuseRestSiteOption
 * to its owner's rest site choices. It returns true only when it changed the list, and false for
 * other players.
 */
using BaseLib.Abstracts;
using BaseLib.Utils;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.RestSite;
using MegaCrit.Sts2.Core.Entities.Relics;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.RelicPools;
using MegaCrit.Sts2.Core.Runs;
using WelteVik.WelteVikCode.RestSiteOptions;

namespace WelteVik.WelteVikCode.Relics;

[Pool(typeof(SharedRelicPool))]
public class FusionGate : WelteVikRelic
{
    public override RelicRarity Rarity => RelicRarity.Ancient;

    protected override bool IsAllowedInternal(IRunState runState) => !IsLateInAct3(runState);

    public override bool TryModifyRestSiteOptions(Player player, ICollection<RestSiteOption> options)
    {
        if (player != Owner) return false;
        options.Add(new FuseRestSiteOption(player));
        return true;
    }
}
