namespace FlightMap
{
    public static class RouteInfo
    {
        /// <summary>
        /// True while a route autopilot is flying a route.
        /// </summary>
        public static bool HasRoute { get; internal set; }

        /// <summary>
        /// Game name of the runway the active route ends at, or null when no
        /// route is flying.
        /// </summary>
        public static string RunwayName { get; internal set; }

        /// <summary>True while the route autopilot is being used to land.</summary>
        public static bool IsLanding { get; internal set; }

        /// <summary>
        /// Game name of the other end of the same runway, or null when the route
        /// ends at a runway with no other end on record.
        /// </summary>
        public static string OppositeEndName { get; internal set; }

        /// <summary>
        /// A null or completed route resets every field to its nothing-flying value, distance
        /// included, so no stale runway is left behind.
        /// </summary>
        internal static void Set(Route route)
        {
            if (route is null || route.Complete)
            {
                HasRoute = false;
                RunwayName = null;
                OppositeEndName = null;
                IsLanding = false;
                DistanceToRunwayMeters = -1f;
            }
            else
            {
                HasRoute = true;
                // Any route that is still flying is reported as landing.
                IsLanding = true;
                // Falls back to the label when the end has no game name.
                RunwayName = route.Runway.GameName ?? route.Runway.Label;
                OppositeEndName = route.Runway.Reciprocal?.GameName;
                DistanceToRunwayMeters = route.DistanceToThreshold;
            }
        }

        /// <summary>
        /// Metres between the plane and the start of the runway the active
        /// route ends at, or -1 when nothing is flying.
        /// </summary>
        public static float DistanceToRunwayMeters { get; internal set; } = -1f;
    }
}
