/*
 * Holds the session side of the game: positions, tank state, the generated map, and the session
 * that keeps tanks by connection id. Join places a tank on a free cell. Move overwrites its state
 * with whatever the client reports. Leave removes it and keeps the better of score and highscore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MassNetzTank.Hubs;

namespace MassNetzTank.Models
{
    internal struct Position
    {
        public double X;
        public double Y;

        public Position(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    internal class IngamePlayerModel
    {
        public PlayerModel Player;
        public int Color1;
        public int Color2;
        public Position Position;
        public Direction Movement;
        public double BaseDirection;
        public double TowerDirection;
        public List<Position> Bullets { get; } = new List<Position>();
        public PlayerModel Killer;
        public int Score;
    }

    internal class Map
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public char[][] Data { get; private set; }

        /// <summary>
        /// Reads MapWidth and MapHeight from configuration, and both must be at least 2. Border
        /// cells are 'o', and each interior cell becomes 'x' with chance 15/100 (Next returns 85 to
        /// 99), otherwise ' '. For width 4 and height 3, the rows before randomizing are "oooo", "o
        /// o" and "oooo".
        /// </summary>
        internal static Map Generate()
        {
            var width = Convert.ToInt32(Startup.Config["MapWidth"]);
            var height = Convert.ToInt32(Startup.Config["MapHeight"]);
            var data = Enumerable.Repeat(Enumerable.Repeat('o', width).ToArray(), 1)
                .Concat(Enumerable.Range(1, height - 2).Select(_ => Enumerable.Repeat('o', 1).Concat(Enumerable.Repeat(' ', width-2)).Append('o').ToArray()))
                .Append(Enumerable.Repeat('o', width).ToArray())
                .ToArray();

            foreach (var y in Enumerable.Range(1, height-2))
            {
                foreach (var x in Enumerable.Range(1, width-2))
                {
                    var rnd = new Random();
                    if (rnd.Next(0, 100) >= 85)
                        data[y][x] = 'x';
                }
            }

            return new Map
            {
                Width = width,
                Height = height,
                Data = data
            };
        }
    }

    internal class GameSession
    {
        public Map Map { get; }
        public ConcurrentDictionary<string, IngamePlayerModel> Players { get; } = new ConcurrentDictionary<string, IngamePlayerModel>();
        private readonly Random _rnd = new Random();

        public GameSession(Map map)
        {
            Map = map;
        }

        /// <summary>
        /// The session is keyed by connection id, so joining again on one connection reuses the
        /// entry. Colors range from 0 to 15, and both directions are whole numbers from 0 to 15
        /// stored as doubles.
        /// </summary>
        public IngamePlayerModel Join(PlayerModel player)
        {
            var ingame = Players.GetOrAdd(player.ConnectionId, _ => new IngamePlayerModel());
            ingame.Color1 = _rnd.Next(16);
            ingame.Color2 = _rnd.Next(16);
            ingame.Player = player;
            ingame.Position = GetBestPosition();
            ingame.BaseDirection = _rnd.Next(16);
            ingame.TowerDirection = _rnd.Next(16);
            return ingame;
        }

        /// <summary>
        /// Takes the reported move as is, replacing position, directions and the whole bullet list;
        /// unknown connections are ignored.
        /// </summary>
        public void Move(string connectionId, PlayerMove move)
        {
            if (Players.TryGetValue(connectionId, out var player))
            {
                player.Position = move.Position;
                player.Movement = move.Movement;
                player.BaseDirection = move.BaseDirection;
                player.TowerDirection = move.TowerDirection;
                player.Bullets.Clear();
                player.Bullets.AddRange(move.Bullets);
            }
        }

        public void Leave(string connectionId)
        {
            if (Players.TryRemove(connectionId, out var player))
                player.Player.Highscore = Math.Max(player.Player.Highscore, player.Score);
        }

        /// <summary>
        /// Draws random cells until one is open (' ') and returns its centre, so cell (3, 5) gives
        /// (3.5, 5.5). It keeps drawing for as long as no open cell turns up.
        /// </summary>
        private Position GetBestPosition()
        {
            int x;
            int y;
            do
            {
                x = _rnd.Next(Map.Width);
                y = _rnd.Next(Map.Height);
            } while (Map.Data[y][x] != ' ');

            return new Position(x + 0.5, y + 0.5);
        }
    }
}
