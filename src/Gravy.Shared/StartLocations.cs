using System;
using System.Collections.Generic;
using Assets.Scripts.Flight.StartLocations;

namespace Gravy.Shared
{
    /// <summary>
    /// The start locations the game has registered per map.
    /// </summary>
    internal static class StartLocations
    {
        /// <summary>
        /// The map's usable start locations; one without a display name or a finite position is
        /// left out with a warning.
        /// </summary>
        public static List<StartLocationData> ForMap(string mapId, Action<string> warn)
        {
            var usable = new List<StartLocationData>();

            if (!StartLocationRegistry.ByMap.TryGetValue(mapId, out List<StartLocationData> all))
            {
                return usable;
            }

            foreach (StartLocationData l in all)
            {
                if (string.IsNullOrWhiteSpace(l.DisplayName) ||
                    !float.IsFinite(l.Position.x) || !float.IsFinite(l.Position.y) || !float.IsFinite(l.Position.z))
                {
                    warn($"Start location '{l.DisplayName}' at {l.Position} on '{mapId}' left out: no name or no finite position.");
                    continue;
                }

                usable.Add(l);
            }

            return usable;
        }

        /// <summary>How many start locations the game has registered for the map now.</summary>
        public static int RegisteredCount(string mapId) =>
            StartLocationRegistry.ByMap.TryGetValue(mapId, out List<StartLocationData> all) ? all.Count : 0;
    }
}
