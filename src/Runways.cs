using Assets.Scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// One end of a runway. Length runs from Threshold along HeadingDegrees to the other end, and
    /// Reciprocal, when set, points back at this end.
    /// </summary>
    internal class RunwayEnd
    {
        public string Airport;
        public string Name;
        public string GameName;

        /// <summary>World position of this end of the tarmac.</summary>
        public Vector3 Threshold;

        public float HeadingDegrees;
        public float Length;
        public RunwayEnd Reciprocal;

        /// <summary>True if this end wasn't in the game data and was worked out from the other end.</summary>
        public bool Derived;

        /// <summary>True when <see cref="Length"/> is a guess rather than measured.</summary>
        public bool LengthEstimated;

        /// <summary>
        /// Worst clearance of the 3-degree glide slope over the terrain along
        /// this approach, less the required margin. Null when the terrain could
        /// not be measured.
        /// </summary>
        public float? TerrainMargin;

        /// <summary><see cref="Time.unscaledTime"/> when the terrain was last sampled.</summary>
        public float TerrainCheckedAt = -100f;

        public Vector3 Direction => Geo.HeadingToVector(HeadingDegrees);
        public Vector3 FarEnd => Threshold + Direction * Length;
        public string Label => Airport + " " + Name;
    }

    internal class Airport
    {
        public string Name;
        public List<RunwayEnd> Runways = new List<RunwayEnd>();

        public Vector3 Center { get; private set; }
        public float Extent { get; private set; }
        public float LongestRunway { get; private set; }
        public float ThresholdHeight { get; private set; }

        /// <summary>
        /// Centre is the mean of the thresholds, and its height becomes ThresholdHeight. Extent is
        /// the largest flat distance from the centre to any threshold or far end. With no runways,
        /// all of these stay zero.
        /// </summary>
        public void Measure()
        {
            Vector3 sum = Vector3.zero;

            foreach (RunwayEnd r in Runways)
            {
                sum += r.Threshold;
            }

            Center = Runways.Count > 0 ? sum / Runways.Count : Vector3.zero;
            ThresholdHeight = Center.y;

            float extent = 0f;
            float longest = 0f;

            foreach (RunwayEnd r in Runways)
            {
                extent = Mathf.Max(extent, Geo.Flat(r.Threshold - Center).magnitude, Geo.Flat(r.FarEnd - Center).magnitude);
                longest = Mathf.Max(longest, r.Length);
            }

            Extent = extent;
            LongestRunway = longest;
        }
    }

    internal static class Runways
    {
        public static List<Airport> Airports { get; private set; } = new List<Airport>();
        public static List<RunwayEnd> AllEnds { get; private set; } = new List<RunwayEnd>();

        private static int _registeredCount = -1;

        /// <summary>
        /// Used where the game gives no runway length.
        /// </summary>
        public const float DefaultRunwayLength = 1500f;

        private static string _loadedMapId;

        /// <summary>How far out along the approach the terrain is checked.</summary>
        public const float ApproachCheckLength = 12000f;

        /// <summary>Clearance required above the terrain on the approach.</summary>
        public const float ApproachMinClearance = 60f;

        /// <summary>
        /// How far the 3-degree glide slope clears the worst terrain along the
        /// approach, less the required clearance; sampled at most every 10 seconds.
        /// </summary>
        public static float? ApproachTerrain(RunwayEnd end)
        {
            const float cacheSeconds = 10f;

            // Within 10 seconds the stored margin is returned, including a null one, so a failed
            // height lookup is not retried sooner. The initial TerrainCheckedAt of -100 makes the
            // first call sample.
            if (Time.unscaledTime - end.TerrainCheckedAt < cacheSeconds)
            {
                return end.TerrainMargin;
            }

            end.TerrainCheckedAt = Time.unscaledTime;

            Vector3 dir = end.Direction;
            Vector3 side = Geo.Right(dir);

            // Step outwards along the approach every 200m, sampling the
            // centreline and 150m either side of it.
            const float step = 200f;
            const float lateralStep = 150f;

            // The glide slope is anchored 300m past the threshold and samples step backwards from
            // that point. So d=600 is 300m short of the threshold and d=12000 is 11700m short.
            Vector3 anchor = end.Threshold + dir * Route.AimPointDistance;
            float slopeTan = Mathf.Tan(Route.GlideSlopeDegrees * Mathf.Deg2Rad);

            float? worst = null;

            for (float d = 3f * step; d <= ApproachCheckLength; d += step)
            {
                // At d=600 the slope is about 31m above the anchor point, since tan 3° is about
                // 0.0524.
                float glideHeight = anchor.y + slopeTan * d;

                for (int i = -1; i <= 1; i++)
                {
                    Vector3 sample = anchor - dir * d + side * (lateralStep * i);

                    // Points off the height map are skipped. If every point is skipped, the margin
                    // stays null.
                    if (!MapImage.TryHeightAt(sample.x, sample.z, out float terrain))
                    {
                        continue;
                    }

                    // The required clearance is half the glide height until that reaches 60m,
                    // about 2.3km from the anchor point, and 60m beyond.
                    float clearance = glideHeight - terrain - Mathf.Min(ApproachMinClearance, 0.5f * slopeTan * d);

                    if (!worst.HasValue || clearance < worst.Value)
                    {
                        worst = clearance;
                    }
                }
            }

            end.TerrainMargin = worst;

            return worst;
        }

        /// <summary>
        /// True when the map or the number of its registered start locations
        /// has changed since the runways were loaded.
        /// </summary>
        public static bool RegisteredChanged()
        {
            string mapId = Game.Instance?.CurrentMap?.MapId;

            // False while no map is loaded.
            return mapId is { } && (mapId != _loadedMapId || Gravy.Shared.StartLocations.RegisteredCount(mapId) != _registeredCount);
        }

        public static bool TryLoad()
        {
            Game game = Game.Instance;
            string mapId = game?.CurrentMap?.MapId;

            if (mapId is null || game.ResourceLoader is null)
            {
                return false;
            }

            List<Assets.Scripts.Flight.StartLocations.StartLocationData> locations =
                Gravy.Shared.StartLocations.ForMap(mapId, Plugin.Log.LogWarning);

            // Recorded before the empty check, so a map with no start locations is not reported as
            // changed on every check. The lists are emptied so such a map keeps no earlier map's
            // runways.
            _registeredCount = Gravy.Shared.StartLocations.RegisteredCount(mapId);
            _loadedMapId = mapId;
            Airports = new List<Airport>();
            AllEnds = new List<RunwayEnd>();

            if (locations.Count == 0)
            {
                return false;
            }

            // Dynamic locations and names that are not runways are dropped. A fixed designator
            // from RunwayGeometry wins over one read from the name and heading. Every length is
            // the default until the end is paired.
            List<RunwayEnd> ends = locations
                .Where(l => !l.IsDynamicLocation && Gravy.Shared.RunwayNames.IsRunway(l.DisplayName))
                .Select(l => new RunwayEnd
                {
                    Airport = Gravy.Shared.RunwayNames.Airport(l.DisplayName),
                    Name = RunwayGeometry.KnownDesignator(l.DisplayName) ?? Gravy.Shared.RunwayNames.Designator(l.DisplayName, l.Rotation.y),
                    GameName = l.DisplayName.Trim(),
                    Threshold = l.Position,
                    HeadingDegrees = Geo.NormalizeHeading(l.Rotation.y),
                    Length = DefaultRunwayLength
                })
                .ToList();

            // Must run first: AddMissingEnds skips ends that already have a reciprocal and
            // estimates the other end only for the rest.
            RunwayGeometry.Pair(ends);

            // Runway ends the game keeps no start location for, worked out
            // from the other end of their runway.
            List<RunwayEnd> addedMissing = RunwayGeometry.AddMissingEnds(ends);

            // Empty when no start location names a runway.
            if (ends.Count == 0)
            {
                return false;
            }

            Airports = ends
                .GroupBy(e => e.Airport)
                .Select(g => new Airport { Name = g.Key, Runways = g.OrderBy(r => r.Name).ToList() })
                .OrderBy(a => a.Name)
                .ToList();

            // Measured after pairing and adding ends, so far ends and lengths are final.
            foreach (Airport airport in Airports)
            {
                airport.Measure();
            }

            // Same order as the airports: by airport name, then by runway name.
            AllEnds = Airports.SelectMany(a => a.Runways).ToList();

            Plugin.Log.LogInfo($"Loaded {ends.Count} runway ends at {Airports.Count} airports on '{mapId}' " +
                $"({addedMissing.Count} without a start location, worked out from the runway: {(addedMissing.Count == 0 ? "none" : string.Join(", ", addedMissing.Select(e => e.Label + (e.LengthEstimated ? " (estimated)" : ""))))}).");

            foreach (RunwayEnd end in ends)
            {
                Plugin.Verbose($"  {end.Label} [{end.GameName}]: threshold={end.Threshold:F0} hdg={end.HeadingDegrees:F0} len={end.Length:F0}" +
                    (end.Reciprocal != null ? $" other end {end.Reciprocal.Name}" : "") +
                    (end.Derived ? " derived" : "") +
                    (end.LengthEstimated ? " estimated" : ""));
            }

            return true;
        }
    }
}
