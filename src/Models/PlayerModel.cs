/*
 * Stores players both by uuid and by current connection id. A client that returns with a known
 * uuid gets back its old record, highscore included, bound to its new connection.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.RegularExpressions;

namespace MassNetzTank.Models
{
    internal class PlayerModel
    {
        public int Highscore;
        public string ConnectionId;
        public string Uuid = Guid.NewGuid().ToString();
        public string Nickname = "";
    }

    internal class PlayerRepository
    {
        private readonly ConcurrentDictionary<string, PlayerModel> _players = new ConcurrentDictionary<string, PlayerModel>();
        private readonly ConcurrentDictionary<string, PlayerModel> _connected = new ConcurrentDictionary<string, PlayerModel>();

        /// <summary>
        /// An unknown or null uuid creates a player with a fresh GUID instead of the supplied one.
        /// The player's old connection mapping is dropped before the new one is added, and a
        /// connection id held by someone else is taken over.
        /// </summary>
        public PlayerModel GetOrAdd(string uuid, string nickname, string connectionId)
        {
            PlayerModel byUuid()
            {
                if (uuid != null && _players.TryGetValue(uuid, out var existing)) return existing;
                var newPlayer = new PlayerModel();
                _players.TryAdd(newPlayer.Uuid, newPlayer);
                return newPlayer;
            }

            var player = byUuid();
            if (!string.IsNullOrEmpty(nickname)) player.Nickname = ClearNickname(nickname);

            if (player.ConnectionId != null)
                _connected.TryRemove(player.ConnectionId, out _);

            player.ConnectionId = connectionId;
            _connected.AddOrUpdate(connectionId, player, (k, v) => player);
            return player;
        }

        public PlayerModel ByConnectionId(string connectionId)
        {
            return _connected.TryGetValue(connectionId, out var player) ? player : null;
        }

        /// <summary>
        /// Trims the name, keeps letters, digits, underscore, period, !, ? and spaces, and
        /// collapses runs of spaces. Any name containing one of three listed words is replaced with
        /// a fixed name.
        /// </summary>
        private static string ClearNickname(string name)
        {
            name = name.Trim();
            name = Regex.Replace(name, @"[^a-zA-Z01-9_.!? ]", "");
            name = Regex.Replace(name, @"\s+", " ");

            if (name.Contains("revision", StringComparison.InvariantCultureIgnoreCase) ||
                name.Contains("beer", StringComparison.InvariantCultureIgnoreCase) ||
                name.Contains("penis", StringComparison.InvariantCultureIgnoreCase))
                return "Evilbot!";

            return name;
        }
    }
}
