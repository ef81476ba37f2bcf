/*
 * Defines a boss encounter that is valid only in the act with index 0. Its single monster is a
 * fresh mutable copy of TheGuardian, and it uses a custom music event. Asset paths come from
 * WelteVikEncounter.
 */
using System.Collections.Generic;
using WelteVik.WelteVikCode.Monsters;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Rooms;

namespace WelteVik.WelteVikCode.Encounters;

public sealed class TheGuardianBoss : WelteVikEncounter
{
    public TheGuardianBoss() : base(RoomType.Boss)
    {
    }

    public override string CustomBgm => "event:/music/act1_boss_ceremonial_beast";

    public override IEnumerable<MonsterModel> AllPossibleMonsters => [ModelDb.Monster<TheGuardian>()];

    public override bool IsValidForAct(ActModel act)
    {
        return act.Index == 0;
    }

    protected override IReadOnlyList<(MonsterModel, string?)> GenerateMonsters()
    {
        // ToMutable gives this fight its own copy instead of the shared model from ModelDb. The
        // second element is left null.
        return [(ModelDb.Monster<TheGuardian>().ToMutable(), null)];
    }
}
