/*
 * Message shapes exchanged with clients: registration data, a registration response carrying the
 * stored highscore, and the start state of a tank joining the game.
 */
namespace MassNetzTank.Hubs
{
    internal class RegisterPlayer
    {
        public string Uuid { get; set; }
        public string Nickname { get; set; }
    }

    internal class RegisterPlayerResponse
    {
        public string Uuid { get; set; }
        public string Nickname { get; set; }
        public int Highscore { get; set; }
    }

    internal class JoinGameResponse
    {
        public int Color1 { get; set; }

        public int Color2 { get; set; }

        public Models.Position Position { get; set; }

        public double BaseDirection { get; set; }

        public double TowerDirection { get; set;}

        /// <summary>
        /// Map rows as strings, one string per grid row.
        /// </summary>
        public string[] Map { get; set; }
    }
}
