// Stand-in for the game's start locations (Assets.Scripts.Flight.StartLocations): each map's list, registered by the host.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.StartLocations
{
    public class StartLocationData
    {
        public string DisplayName;
        public Vector3 Position;
        /// <summary>Euler angles in degrees; y is the heading.</summary>
        public Vector3 Rotation;
        public bool IsDynamicLocation;
    }

    public static class StartLocationRegistry
    {
        /// <summary>The start locations of each map, by map id, in the order registered.</summary>
        public static readonly Dictionary<string, List<StartLocationData>> ByMap = new Dictionary<string, List<StartLocationData>>();

        public static void Register(string mapId, StartLocationData location)
        {
            if (!ByMap.TryGetValue(mapId, out var list)) ByMap[mapId] = list = new List<StartLocationData>();
            list.Add(location);
        }
    }
}
