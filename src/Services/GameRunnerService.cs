/*
 * Runs the game loop as a hosted background service. Each pass sends join responses, applies
 * queued moves, processes leaves, then sends each player either a death notice or a world update
 * over SignalR. An exception in a pass is written to the console, and the loop continues with the
 * next pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MassNetzTank.Hubs;
using MassNetzTank.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Timer = System.Timers.Timer;

namespace MassNetzTank.Services
{
    internal class GameRunnerService : BackgroundService
    {
        private readonly IHubContext<GameHub> _hub;

        private Game Game => Game.Instance;

        public GameRunnerService(IHubContext<GameHub> hub)
        {
            _hub = hub;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    foreach (var (connectionId, message) in Game.NewPlayers())
                        await _hub.Clients.Client(connectionId).SendAsync("JoinGameResponse", message);

                    Game.MovePlayers();

                    Game.LeavePlayers();

                    foreach (var message in Game.GetUpdates())
                    {
                        if (message.Death != null)
                            await _hub.Clients.Client(message.ConnectionId).SendAsync("PlayerDeath", message.Death);
                        else
                            await _hub.Clients.Client(message.ConnectionId).SendAsync("PlayerUpdate", message.Message);
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(ex);
                }

                // The delay comes after the work, so each pass takes 50 ms plus its own running
                // time.
                await Task.Delay(TimeSpan.FromMilliseconds(50));
            }
        }
    }
}
