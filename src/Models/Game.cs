/*
 * Runs the shared game state through one instance. Concurrent queues collect join, move and leave
 * requests, and each tick drains them into the GameSession. For kill detection, every bullet is
 * bucketed into a grid of map cells, and each player is checked against only the four cells around
 * it. Killed players get a death message and everyone else gets a snapshot of the other tanks. The
 * killed are removed only after all of that tick's updates have been produced.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MassNetzTank.Hubs;

namespace MassNetzTank.Models
{
    /// <summary>
    /// Per-tick view of one tank sent to other players; these are public fields, which the JSON
    /// protocol serializes because field inclusion is turned on at startup.
    /// </summary>
    internal class OtherPlayer
    {
        public int Color1;
        public int Color2;
        public Position Position;
        public Direction Movement;
        public double BaseDirection;
        public double TowerDirection;
        public Position[] Bullets;
    }

    internal class KilledPlayer
    {
        public string Nickname;
        public Position Position;
    }

    internal class PlayerUpdate
    {
        public OtherPlayer[] OtherPlayers;
        public int Score;
    }

    internal class PlayerDeath
    {
        public string KillerNickname;
        public int Score;
    }

    /// <summary>
    /// GetUpdates sets exactly one of Death and Message; the runner sends the death when Death is
    /// non-null.
    /// </summary>
    internal class ConnectionUpdate
    {
        public string ConnectionId;
        public PlayerDeath Death;
        public PlayerUpdate Message;
    }

    internal class Game
    {
        /// <summary>
        /// Field initializers build the repository, a session on a freshly generated map, and the
        /// queues before the constructor body runs.
        /// </summary>
        public static Game Instance { get; } = new Game();

        public PlayerRepository Players { get; } = new PlayerRepository();
        public GameSession Session { get; } = new GameSession(Map.Generate());
        /// <summary>
        /// Concurrent queues let other threads enqueue while the tick loop dequeues; NewPlayers,
        /// MovePlayers and LeavePlayers each drain one of them.
        /// </summary>
        public readonly ConcurrentQueue<string> JoinGame = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<(string, PlayerMove)> PlayerMoves = new ConcurrentQueue<(string, PlayerMove)>();
        public readonly ConcurrentQueue<string> Leaves = new ConcurrentQueue<string>();

        /// <summary>
        /// Lazy iterator: an id is dequeued only when the caller asks for the next item. Ids with
        /// no registered player are dropped.
        /// </summary>
        public IEnumerable<(string, JoinGameResponse)> NewPlayers()
        {
            while (JoinGame.TryDequeue(out var connectionId))
            {
                var player = Players.ByConnectionId(connectionId);
                if (player == null)
                    continue;

                var ingamePlayer = Session.Join(player);

                yield return (connectionId, new JoinGameResponse()
                {
                    Color1 = ingamePlayer.Color1,
                    Color2 = ingamePlayer.Color2,
                    Position = ingamePlayer.Position,
                    BaseDirection = ingamePlayer.BaseDirection,
                    TowerDirection = ingamePlayer.TowerDirection,
                    Map = Session.Map.Data.Select(r => new string(r)).ToArray()
                });
            }
        }

        /// <summary>
        /// Bucket grid with one cell per map square, indexed [y][x] like Map.Data and rebuilt every
        /// tick.
        /// </summary>
        private readonly Cell[][] _cells;

        public Game()
        {
            // Session already exists here, and each cell gets its own list so clearing one never
            // touches another.
            _cells = Enumerable.Range(0, Session.Map.Height).Select(r =>
                Enumerable.Range(0, Session.Map.Width).Select(c =>
                    new Cell() {
                        bullets = new List<CellBullet>()
                    }).ToArray()
            ).ToArray();
        }

        /// <summary>
        /// Clears every list, then files each bullet under its truncated coordinates; for example,
        /// a bullet at (4.8, 2.1) goes to _cells[2][4]. Bullets outside the grid are skipped. An
        /// exception is written to the console and swallowed, which leaves the grid only as far as
        /// it got.
        /// </summary>
        private void ResetCells()
        {
            try
            {
                var bullets =
                    from p in Session.Players.Values
                    from b in p.Bullets.Select((b, i) => new {b, i})
                    select new
                    {
                        position = b.b,
                        index = b.i,
                        playerModel = p
                    };
                foreach (var cell in _cells.SelectMany(r => r))
                {
                    cell.bullets.Clear();
                }

                foreach (var bullet in bullets)
                {
                    var x = (int) bullet.position.X;
                    var y = (int) bullet.position.Y;
                    if (!IsInsideCells(x, y))
                        continue;
                    _cells[y][x].bullets.Add(new CellBullet
                    {
                        Player = bullet.playerModel,
                        BulletIndex = bullet.index,
                        Position = bullet.position
                    });
                }
            }
            catch (System.Exception ex)
            {
                System.Console.Write(ex.StackTrace);
            }
        }

        private struct Cell
        {
            public List<CellBullet> bullets;
        }

        private struct CellBullet
        {
            public IngamePlayerModel Player;
            public int BulletIndex;
            public Position Position;
        }

        private struct Death
        {
            public IngamePlayerModel Killer;
            public IngamePlayerModel Killed;
            public Position Position;
        }

        /// <summary>
        /// Returns true on the first bullet from another tank within 0.45, that is, a squared
        /// distance below 0.2025. That hit records the death and gives the killer a point. Any
        /// stops there, so a single check credits at most one bullet.
        /// </summary>
        private bool AnyCellPlayerCollision(Cell cell, IngamePlayerModel player)
        {
            return cell.bullets.Any(cb =>
            {
                if (cb.Player != player && SquaredDistance(cb.Position, player.Position) < Sqr(0.45))
                {
                    var killer = cb.Player;
                    _killed.Add(player);
                    player.Killer = killer.Player;
                    killer.Score++;
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// A tank at (3.7, 2.2) gives x = 3 and y = 1, so it tests cells (3,1), (4,1), (3,2) and
        /// (4,2), which together span x 3 to 5 and y 1 to 3.
        /// </summary>
        private void ComputeKills()
        {
            foreach (var (connectionId, player) in Session.Players)
            {
                // test the four cells that a bullet within reach of the player can lie in
                var x = (int) (player.Position.X - 0.5);
                var y = (int) (player.Position.Y - 0.5);
                // The || chain stops at the first hit, so each player is added to _killed at most
                // once per tick and only one killer scores.
                var dead = CellPlayerCollision(x, y, player) ||
                           CellPlayerCollision(x + 1, y, player) ||
                           CellPlayerCollision(x, y + 1, player) ||
                           CellPlayerCollision(x + 1, y + 1, player);
            }
        }

        private bool IsInsideCells(int x, int y)
        {
            return y >= 0 && y < _cells.Length && x >= 0 && x < _cells[y].Length;
        }

        private bool CellPlayerCollision(int x, int y, IngamePlayerModel player)
        {
            return IsInsideCells(x, y) && AnyCellPlayerCollision(_cells[y][x], player);
        }

        private readonly List<IngamePlayerModel> _killed = new List<IngamePlayerModel>();
        /// <summary>
        /// Leave removes each killed player and folds their score into their highscore; the list is
        /// then emptied for the next tick.
        /// </summary>
        private void CleanupKilled()
        {
            foreach (var player in _killed)
            {
                Session.Leave(player.Player.ConnectionId);
            }
            _killed.Clear();
        }

        public void MovePlayers()
        {
            while (PlayerMoves.TryDequeue(out var pair))
            {
                var (connectionId, move) = pair;

                Session.Move(connectionId, move);
            }
        }

        public void LeavePlayers()
        {
            while (Leaves.TryDequeue(out var connectionId))
            {
                Session.Leave(connectionId);
            }
        }

        /// <summary>
        /// Lazy: bucketing and kill checks run on the first MoveNext, and CleanupKilled runs only
        /// after every update has been enumerated. Until then, killed players stay in
        /// Session.Players and still appear in the other players' snapshots.
        /// </summary>
        public IEnumerable<ConnectionUpdate> GetUpdates()
        {
            ResetCells();
            ComputeKills();
            foreach (var (connectionId, player) in Session.Players)
            {
                if (player.Killer != null)
                {
                    yield return new ConnectionUpdate()
                    {
                        ConnectionId = connectionId,
                        Death = new PlayerDeath()
                        {
                            KillerNickname = player.Killer.Nickname,
                            Score = player.Score
                        }
                    };
                }
                else
                {
                    yield return new ConnectionUpdate()
                    {
                        ConnectionId = connectionId,
                        Message = new PlayerUpdate()
                        {
                            OtherPlayers = Session.Players.Values.Where(p => p != player).Select(p => new OtherPlayer()
                            {
                                Color1 = p.Color1,
                                Color2 = p.Color2,
                                Position = p.Position,
                                Movement = p.Movement,
                                BaseDirection = p.BaseDirection,
                                TowerDirection = p.TowerDirection,
                                Bullets = p.Bullets.ToArray()
                            }).ToArray(),
                            Score = player.Score
                        }
                    };
                }
            }

            CleanupKilled();
        }

        private static double Sqr(double d) => d * d;

        private static double SquaredDistance(Position a, Position b)
        {
            return Sqr(a.X - b.X) + Sqr(a.Y - b.Y);
        }
    }
}
