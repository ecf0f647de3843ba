/*
 * SignalR hub that relays client calls to the shared Game instance. Registration is answered
 * straight to the caller, while joins, moves and disconnects are only enqueued with the caller's
 * connection id, so the hub itself applies no game rules.
 */
using MassNetzTank.Models;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Threading.Tasks;

namespace MassNetzTank.Hubs
{
    /// <summary>
    /// The numeric value is the sign of travel: forward 1, backward -1, stopped 0.
    /// </summary>
    enum Direction
    {
        Stopped = 0,
        Forward = 1,
        Backward = -1
    }

    class PlayerMove
    {
        public Direction Movement { get; set; }

        public Position Position { get; set; }

        public double BaseDirection { get; set; }

        public double TowerDirection { get; set; }

        public Position[] Bullets { get; set; }

        public DateTime Timestamp { get; set; }
    }

    class GameHub : Hub
    {
        private Game Game => Game.Instance;

        public async Task RegisterPlayer(RegisterPlayer player)
        {
            PlayerModel playerModel = Game.Players.GetOrAdd(player.Uuid, player.Nickname, Context.ConnectionId);
            var response = new RegisterPlayerResponse
            {
                Uuid = playerModel.Uuid,
                Nickname = playerModel.Nickname,
                Highscore = playerModel.Highscore
            };
            // Only the calling connection receives this reply.
            await Clients.Caller.SendAsync("RegisterPlayerResponse", response);
        }

        public void JoinGame()
        {
            Game.JoinGame.Enqueue(Context.ConnectionId);
        }

        public void PlayerMove(PlayerMove move)
        {
            // Pairing the move with the connection id lets a queued move be matched to its sender.
            Game.PlayerMoves.Enqueue((Context.ConnectionId, move));
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            // Departures go through a queue like joins, keyed by the same connection id.
            Game.Leaves.Enqueue(Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
