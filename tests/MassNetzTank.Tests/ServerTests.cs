/*
 * Integration tests that drive the game server through an in-memory host. Each test opens SignalR
 * hub connections, registers players, joins them and exchanges moves, then waits for the server
 * message it expects. Every helper that awaits a reply first arms a one-shot handler through Next,
 * then invokes the hub, and gives up after ten seconds. Tests use their own connections and
 * nicknames. They wait for an update that satisfies a predicate rather than taking the first
 * update that arrives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MassNetzTank.Hubs;
using MassNetzTank.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MassNetzTank.Tests
{
    // The game is one static instance: every test runs in this one class, against one host.
    public class ServerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Bullet spot for the move test: (0.5, 0.5) is the centre of the top-left cell, which the
        /// join test shows is wall.
        /// </summary>
        private static readonly Position Nowhere = new Position(0.5, 0.5);
        /// <summary>
        /// ShooterSpot and TargetSpot both lie in map row 1; Kill puts the target on TargetSpot and
        /// places a bullet at an offset from it.
        /// </summary>
        private static readonly Position ShooterSpot = new Position(1.5, 1.5);
        private static readonly Position TargetSpot = new Position(3.2, 1.2);

        private readonly WebApplicationFactory<Program> _factory;

        public ServerTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task HomePageNamesTheHub()
        {
            // The home page must mention the hub path that Connect uses.
            var page = await _factory.CreateClient().GetStringAsync("/");
            Assert.Contains("/game", page);
        }

        [Fact]
        public async Task ErrorPageShowsRequestId()
        {
            var page = await _factory.CreateClient().GetStringAsync("/Home/Error");
            Assert.Contains("An error occurred", page);
            Assert.Contains("Request ID", page);
        }

        [Fact]
        public async Task RegisterKeepsPlayerByUuidAndCleansNickname()
        {
            await using var first = await Connect();
            // An unknown uuid creates a new player with a fresh GUID; the expected nickname has
            // '#' removed, runs of spaces collapsed to one and the ends trimmed.
            var created = await Register(first, "unknown", "  Tank#y   Mc  Tankface!  ");
            Assert.True(Guid.TryParse(created.Uuid, out _));
            Assert.Equal("Tanky Mc Tankface!", created.Nickname);
            Assert.Equal(0, created.Highscore);

            await using var second = await Connect();
            // Re-registering by uuid from another connection returns the same player, and an empty
            // nickname keeps the stored one.
            var again = await Register(second, created.Uuid, "");
            Assert.Equal(created.Uuid, again.Uuid);
            Assert.Equal("Tanky Mc Tankface!", again.Nickname);
            // A non-empty nickname replaces the stored one, and this one is expected to come back
            // as Evilbot!.
            Assert.Equal("Evilbot!", (await Register(second, created.Uuid, "Free BEER")).Nickname);
        }

        [Fact]
        public async Task JoinGivesColoursFreeSpawnAndMap()
        {
            await using var player = await Connect();
            await Register(player, null, "Joiner");
            var joined = await Join(player);

            var config = _factory.Services.GetRequiredService<IConfiguration>();
            var width = int.Parse(config["MapWidth"]);
            var height = int.Parse(config["MapHeight"]);
            Assert.InRange(joined.Color1, 0, 15);
            Assert.InRange(joined.Color2, 0, 15);
            Assert.Equal(height, joined.Map.Length);
            // Every row has wall 'o' at both ends; with width 10 the pattern becomes ^o.{8}o$.
            Assert.All(joined.Map, row => Assert.Matches($"^o.{{{width - 2}}}o$", row));
            Assert.Equal(new string('o', width), joined.Map[0]);
            Assert.Equal(new string('o', width), joined.Map[height - 1]);
            // A spawn sits at a cell centre, for example (3.5, 7.5), and that cell in the map must
            // be empty space.
            Assert.Equal(0.5, joined.Position.X % 1);
            Assert.Equal(0.5, joined.Position.Y % 1);
            Assert.Equal(' ', joined.Map[(int) joined.Position.Y][(int) joined.Position.X]);

            // A fresh Game, separate from the hosted one: a queued join for an id that never
            // registered yields no new player.
            var game = new Game();
            game.JoinGame.Enqueue("unregistered");
            Assert.Empty(game.NewPlayers());
        }

        [Fact]
        public async Task MoveIsSeenByOthers()
        {
            await using var mover = await Connect();
            await using var watcher = await Connect();
            await Register(mover, null, "Mover");
            await Register(watcher, null, "Watcher");
            var spawn = await Join(mover);
            await Join(watcher);

            // The watcher waits for BaseDirection 1.25, so it matches only the later full move and
            // not an update produced by this bare one.
            await mover.InvokeAsync("PlayerMove", new PlayerMove { Position = spawn.Position });
            await Move(mover, spawn.Position, 1.25, Nowhere);
            var update = await Update(watcher, u => u.OtherPlayers.Any(p => p.BaseDirection == 1.25));
            var seen = update.OtherPlayers.Single(p => p.BaseDirection == 1.25);
            // Move sends TowerDirection as direction + 1, hence 2.25, and the bullet list is
            // relayed as sent.
            Assert.Equal(spawn.Position, seen.Position);
            Assert.Equal(Direction.Forward, seen.Movement);
            Assert.Equal(2.25, seen.TowerDirection);
            Assert.Equal(new[] { Nowhere }, seen.Bullets);
            Assert.Equal((spawn.Color1, spawn.Color2), (seen.Color1, seen.Color2));
        }

        [Fact]
        public async Task BulletKillsOtherPlayerUntilItJoinsAgain()
        {
            await using var shooter = await Connect();
            await using var target = await Connect();
            await Register(shooter, null, "Sharpshooter");
            await Register(target, null, "Target");
            await Join(shooter);
            await Join(target);

            // The bullet lands 0.3 to the right of the target, at (3.5, 1.2).
            var death = await Kill(shooter, target, 0.3, 0);
            Assert.Equal("Sharpshooter", death.KillerNickname);
            // Waits until the dead target is no longer listed; Score counts the shooter's kills.
            var update = await Update(shooter, u => !Lists(u, TargetSpot));
            Assert.Equal(1, update.Score);

            // Rejoining respawns the target, and the shooter must see it at its new spot before
            // the second shot lands at (2.95, 0.95).
            var back = await Join(target);
            await Update(shooter, u => Lists(u, back.Position));
            await Kill(shooter, target, -0.25, -0.25);
            Assert.Equal(2, (await Update(shooter, u => !Lists(u, TargetSpot))).Score);
        }

        [Fact]
        public async Task HighscoreIsKeptAfterLeaving()
        {
            await using var target = await Connect();
            // Not await using, since the shooter is disposed midway so that it leaves the game.
            var shooter = await Connect();
            var targetUuid = (await Register(target, null, "Target")).Uuid;
            var shooterUuid = (await Register(shooter, null, "Sharpshooter")).Uuid;
            await Join(shooter);
            await Join(target);
            await Kill(shooter, target, 0.3, 0);

            await shooter.DisposeAsync();
            // The target rejoins after dying and waits until the departed shooter disappears from
            // its updates.
            await Join(target);
            await Update(target, u => !Lists(u, ShooterSpot));

            await using var returning = await Connect();
            // The shooter's kill survives the disconnect as its highscore, while the victim's
            // stays 0.
            Assert.Equal(1, (await Register(returning, shooterUuid, "")).Highscore);
            Assert.Equal(0, (await Register(target, targetUuid, "")).Highscore);
        }

        [Fact]
        public async Task LeaverIsGoneFromUpdates()
        {
            await using var watcher = await Connect();
            // Disposed explicitly below, which is how the leaver leaves.
            var leaver = await Connect();
            await Register(watcher, null, "Watcher");
            await Register(leaver, null, "Leaver");
            await Join(watcher);
            var spawn = (await Join(leaver)).Position;
            await Update(watcher, u => Lists(u, spawn));

            await leaver.DisposeAsync();
            // Disconnecting alone must remove the leaver from the watcher's updates.
            await Update(watcher, u => !Lists(u, spawn));
        }

        private async Task<HubConnection> Connect()
        {
            // The JSON protocol includes public fields, which System.Text.Json skips by default,
            // so model members declared as fields are serialised both ways.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(_factory.Server.BaseAddress, "game"), options =>
                {
                    // Long polling is routed through the test server's own handler because the
                    // in-memory server has no network socket.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                })
                .AddJsonProtocol(options => options.PayloadSerializerOptions.IncludeFields = true)
                .Build();
            await connection.StartAsync();
            return connection;
        }

        /// <summary>
        /// Resolves with the first message of the given method that passes match, or with any
        /// message if match is null; non-matching messages are ignored, and WaitAsync throws
        /// TimeoutException after ten seconds.
        /// </summary>
        private static async Task<T> Next<T>(HubConnection connection, string method, Func<T, bool> match = null)
        {
            // Continuations run asynchronously, so the awaiting test does not resume inside the
            // SignalR receive callback.
            var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the subscription on return removes the handler, so repeated calls for the
            // same method do not pile up handlers.
            using (connection.On<T>(method, message =>
            {
                if (match == null || match(message))
                    received.TrySetResult(message);
            }))
                return await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        private static async Task<RegisterPlayerResponse> Register(HubConnection connection, string uuid, string nickname)
        {
            // The handler is armed before invoking, so a reply that arrives before InvokeAsync
            // completes is not missed.
            var response = Next<RegisterPlayerResponse>(connection, "RegisterPlayerResponse");
            await connection.InvokeAsync("RegisterPlayer", new RegisterPlayer { Uuid = uuid, Nickname = nickname });
            return await response;
        }

        private static async Task<JoinGameResponse> Join(HubConnection connection)
        {
            // Armed before invoking, as in Register.
            var response = Next<JoinGameResponse>(connection, "JoinGameResponse");
            await connection.InvokeAsync("JoinGame");
            return await response;
        }

        private static Task Move(HubConnection connection, Position position, double direction, params Position[] bullets)
        {
            // TowerDirection is always direction + 1, which the move test checks, and Timestamp is
            // the current UTC time.
            return connection.InvokeAsync("PlayerMove", new PlayerMove
            {
                Movement = Direction.Forward,
                Position = position,
                BaseDirection = direction,
                TowerDirection = direction + 1,
                Bullets = bullets,
                Timestamp = DateTime.UtcNow
            });
        }

        private static Task<PlayerUpdate> Update(HubConnection connection, Func<PlayerUpdate, bool> match)
        {
            return Next(connection, "PlayerUpdate", match);
        }

        private static bool Lists(PlayerUpdate update, Position position)
        {
            // Positions are compared with Equals, so only an exact match counts.
            return update.OtherPlayers.Any(p => p.Position.Equals(position));
        }

        // The target stands on TargetSpot and the shooter's bullet lands dx, dy from it, another beside the shooter;
        // the shooter then takes its bullets back, so that a later spawn there is safe.
        private static async Task<PlayerDeath> Kill(HubConnection shooter, HubConnection target, double dx, double dy)
        {
            // Armed on the target before any move, so the death message cannot arrive unheard.
            var death = Next<PlayerDeath>(target, "PlayerDeath");
            await Move(target, TargetSpot, 0);
            // With dx 0.3 and dy 0 the first bullet is at (3.5, 1.2), and the second sits 0.3
            // right of the shooter at (1.8, 1.5).
            await Move(shooter, ShooterSpot, 0, new Position(TargetSpot.X + dx, TargetSpot.Y + dy), new Position(ShooterSpot.X + 0.3, ShooterSpot.Y));
            var killed = await death;
            await Move(shooter, ShooterSpot, 0);
            return killed;
        }
    }
}
