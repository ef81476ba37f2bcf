/*
 * Treats a player as holding the ball when a TheBall card is in their hand, draw pile or discard
 * pile; other piles are not checked.
 */
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models.Cards;
using MegaCrit.Sts2.Core.Multiplayer.Game.PeerInput;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace WelteVik.WelteVikCode.Multiplayer;

public sealed class HaveTheBallIndicator : WelteVikLocationIcon
{
    /// <summary>
    /// A player with no PlayerCombatState is never active.
    /// </summary>
    protected override bool IsActive(Player player) =>
        player.PlayerCombatState is { } state &&
        new[] { state.Hand, state.DrawPile, state.DiscardPile }
            .Any(pile => pile.Cards.Any(card => card is TheBall));
}
