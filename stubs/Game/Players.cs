// Stand-in for the game's list of the flight's players (Assets.Scripts.Flight): each player's name and craft.
using System.Collections.Generic;
using Assets.Scripts.Craft;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        /// <summary>The flight's players, filled by the host.</summary>
        public List<FlightPlayer> Players { get; set; } = new List<FlightPlayer>();
    }

    public class FlightPlayer
    {
        public string Name { get; set; }
        /// <summary>The craft the player flies; null on foot.</summary>
        public AircraftScript Aircraft { get; set; }
    }
}
