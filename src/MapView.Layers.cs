using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// The map layers: terrain, grid, runways, route and carrot, and the runway-end hit test.
    /// </summary>
    internal readonly partial struct MapView
    {
        /// <summary>World x east goes right and world z north goes up; Center sits in the middle of Rect.</summary>
        public Vector2 ToScreen(Vector2 worldXZ)
            => new Vector2(Rect.center.x + (worldXZ.x - Center.x) / MetresPerPixel,
                Rect.center.y - (worldXZ.y - Center.y) / MetresPerPixel);

        public Vector2 ToScreen(Vector3 world) => ToScreen(new Vector2(world.x, world.z));

        /// <summary>The inverse of ToScreen, at height 0.</summary>
        public Vector3 ToWorld(Vector2 screen)
            => new Vector3(Center.x + (screen.x - Rect.center.x) * MetresPerPixel, 0f,
                Center.y - (screen.y - Rect.center.y) * MetresPerPixel);

        /// <summary>Each textured map square over its world square, north up, cut to Rect.</summary>
        public void DrawTerrain()
        {
            float size = MapImage.ChunkWorld;
            foreach (MapChunk chunk in MapImage.Chunks)
            {
                if (chunk.Texture == null)
                {
                    continue;
                }

                // Top-left is the north-west corner, bottom-right the south-east one.
                Vector2 a = ToScreen(new Vector2(chunk.CX * size, (chunk.CZ + 1) * size));
                Vector2 b = ToScreen(new Vector2((chunk.CX + 1) * size, chunk.CZ * size));
                Rect full = Rect.MinMaxRect(a.x, a.y, b.x, b.y);
                Rect shown = Rect.MinMaxRect(Mathf.Max(full.xMin, Rect.xMin), Mathf.Max(full.yMin, Rect.yMin),
                    Mathf.Min(full.xMax, Rect.xMax), Mathf.Min(full.yMax, Rect.yMax));
                if (shown.width <= 0f || shown.height <= 0f)
                {
                    continue;
                }

                // Texture coordinates run upwards from the square's south edge.
                GUI.DrawTextureWithTexCoords(shown, chunk.Texture, new Rect(
                    (shown.xMin - full.xMin) / full.width, (full.yMax - shown.yMax) / full.height,
                    shown.width / full.width, shown.height / full.height));
            }
        }

        /// <summary>Grid lines at the finest spacing at least 60 pixels apart; labelled on the full map.</summary>
        public void DrawGrid(bool full)
        {
            float spacing = GridSpacings[GridSpacings.Length - 1];
            foreach (float s in GridSpacings)
            {
                if (s / MetresPerPixel >= 60f)
                {
                    spacing = s;
                    break;
                }
            }

            Vector3 min = ToWorld(new Vector2(Rect.xMin, Rect.yMax));
            Vector3 max = ToWorld(new Vector2(Rect.xMax, Rect.yMin));
            for (float x = Mathf.Ceil(min.x / spacing) * spacing; x <= max.x; x += spacing)
            {
                float sx = ToScreen(new Vector2(x, 0f)).x;
                Draw.ClippedLine(new Vector2(sx, Rect.yMin), new Vector2(sx, Rect.yMax), Rect, P.Grid, 1f);
            }

            for (float z = Mathf.Ceil(min.z / spacing) * spacing; z <= max.z; z += spacing)
            {
                float sy = ToScreen(new Vector2(0f, z)).y;
                Draw.ClippedLine(new Vector2(Rect.xMin, sy), new Vector2(Rect.xMax, sy), Rect, P.Grid, 1f);
            }

            // No label for a grid the style leaves invisible.
            if (full && P.Grid.a > 0f)
            {
                Text(new Vector2(Rect.xMax - 6f, Rect.yMax - 4f), "Grid " + Geo.Distance(spacing), P.Text, 11,
                    TextAnchor.LowerRight);
            }
        }

        /// <summary>
        /// Runway strips with threshold dots when detailed, else a mark per airport; the chart's
        /// airport symbols, and names and designators where full.
        /// </summary>
        public void DrawRunways(bool detailed, bool full)
        {
            foreach (Airport airport in Runways.Airports)
            {
                Vector2 c = ToScreen(airport.Center);
                float radius = AirportRadius(airport) / MetresPerPixel;
                if (IsChart)
                {
                    Draw.Circle(c, radius, Rect, P.AirportSymbol, 2f);
                }

                if (!Rect.Contains(c))
                {
                    continue;
                }

                if (!detailed)
                {
                    Draw.Dot(c, 3f, P.ThresholdDot);
                }

                if (full)
                {
                    Text(c + new Vector2(0f, Mathf.Min(radius, 40f) + 4f), airport.Name, P.AirportName, 12,
                        TextAnchor.UpperCenter, MaxNameWidth);
                }
            }

            if (!detailed)
            {
                return;
            }

            // A strip about 45 m wide, never under 3 pixels, drawn over a 1-pixel edge.
            float width = Mathf.Max(3f, 45f / MetresPerPixel);
            DrawnRunways.Clear();
            foreach (RunwayEnd end in Runways.AllEnds)
            {
                if (!DrawnRunways.Add(end))
                {
                    continue;
                }

                if (end.Reciprocal != null)
                {
                    DrawnRunways.Add(end.Reciprocal);
                }

                Vector2 a = ToScreen(end.Threshold);
                Vector2 b = ToScreen(end.FarEnd);
                Draw.ClippedLine(a, b, Rect, P.RunwayEdge, width + 2f);
                Draw.ClippedLine(a, b, Rect, P.RunwayFill, width);
            }

            foreach (RunwayEnd end in Runways.AllEnds)
            {
                Vector2 t = ToScreen(end.Threshold);
                if (!Rect.Contains(t))
                {
                    continue;
                }

                Draw.Dot(t, 2f, P.ThresholdDot);
                if (full)
                {
                    // Set back on the approach side, clear of the strip.
                    Vector3 d = end.Direction;
                    Text(t - new Vector2(d.x, -d.z) * 14f, end.Name, P.Text, 11, TextAnchor.MiddleCenter);
                }
            }
        }

        /// <summary>
        /// The path (flown part faded), the craft's link to it, waypoints and the final approach's
        /// extended centreline.
        /// </summary>
        public void DrawRoute(Route route, Vector3 craft, bool full)
        {
            float step = Mathf.Max(4f * MetresPerPixel, 20f);
            DrawTrack(route.Path, 0f, route.Progress, step, P.RouteDone, 3f, false);
            DrawTrack(route.Path, route.Progress, route.Path.Length, step, P.Route, 3f, true);
            Draw.DashedClippedLine(ToScreen(craft), ToScreen(route.PointAt(route.Progress)), Rect, P.Route, 1.5f);
            Draw.DashedClippedLine(ToScreen(route.Runway.Threshold), ToScreen(route.PointAt(route.FinalStart)), Rect,
                P.Centreline, 1.5f);

            foreach (Waypoint waypoint in route.Waypoints)
            {
                Vector2 p = ToScreen(waypoint.Position);
                if (!Rect.Contains(p))
                {
                    continue;
                }

                // Top-of-climb and descent markers are smaller than the waypoints.
                Draw.Diamond(p, waypoint.Marker ? 3.5f : 5f, P.Route);
                if (full)
                {
                    Text(p + new Vector2(9f, 0f), waypoint.Name, P.Text, 11, TextAnchor.MiddleLeft, MaxNameWidth);
                }
            }
        }

        /// <summary>The route autopilot's guidance point: a ring with a dot.</summary>
        public void DrawCarrot(Vector3 carrot)
        {
            Vector2 p = ToScreen(carrot);
            if (!Rect.Contains(p))
            {
                return;
            }

            Draw.Circle(p, 5f, Rect, P.Carrot, 2f);
            Draw.Dot(p, 1.5f, P.Carrot);
        }

        /// <summary>The runway end whose threshold is nearest the screen point within pixels, else null.</summary>
        public RunwayEnd RunwayEndNear(Vector2 screen, float pixels)
        {
            if (!Rect.Contains(screen))
            {
                return null;
            }

            RunwayEnd nearest = null;
            float best = pixels;
            foreach (RunwayEnd end in Runways.AllEnds)
            {
                float distance = Vector2.Distance(ToScreen(end.Threshold), screen);
                if (distance <= best)
                {
                    best = distance;
                    nearest = end;
                }
            }

            return nearest;
        }
    }
}
