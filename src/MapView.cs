using System.Collections.Generic;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Coordinate transform for a fixed view.
    /// </summary>
    internal readonly partial struct MapView
    {
        public readonly Rect Rect;
        public readonly Vector2 Center;
        public readonly float MetresPerPixel;

        private const float MaxNameWidth = 280f;
        private const float MaxTrafficLabelWidth = 170f;

        public MapView(Rect rect, Vector2 center, float metresPerPixel)
        {
            Rect = rect;
            Center = center;
            MetresPerPixel = metresPerPixel;
        }

        /// <summary>The current palette (day colours, or the chart palette in chart mode).</summary>
        private static Palette P => Palette.Current;

        /// <summary>True while the printed-chart style is active.</summary>
        private static bool IsChart => Palette.CurrentStyle == MapStyle.Chart;

        /// <summary>
        /// Static buffers shared by every view; their contents last only until the next track is
        /// drawn.
        /// </summary>
        private static readonly List<Vector2> WorldPoints = new List<Vector2>();
        private static readonly List<Vector2> ScreenPoints = new List<Vector2>();
        private static readonly HashSet<RunwayEnd> DrawnRunways = new HashSet<RunwayEnd>();
        private static readonly float[] GridSpacings =
            { 1000f, 2000f, 5000f, 10000f, 20000f, 50000f, 100000f };

        /// <summary>Label drawing that is always clipped to the map rectangle within the screen bounds.</summary>
        public void Text(Vector2 position, string text, Color color, int fontSize = 13,
            TextAnchor anchor = TextAnchor.UpperLeft, float maxWidth = 0f)
        {
            Rect clipRect = Rect;
            Rect screen = Draw.ScreenBounds;
            // Intersect the map rectangle with the screen, so labels are cut at the visible part
            // of the map, not only at the map edge.
            clipRect = Rect.MinMaxRect(
                Mathf.Max(clipRect.xMin, screen.xMin),
                Mathf.Max(clipRect.yMin, screen.yMin),
                Mathf.Min(clipRect.xMax, screen.xMax),
                Mathf.Min(clipRect.yMax, screen.yMax));
            Draw.Text(position, text, color, fontSize, anchor, P.TextHalo, clipRect, maxWidth);
        }

        private void DrawTrack(TrackPath path, float from, float to, float step,
            Color color, float width, bool outline)
        {
            path.Sample(from, to, step, WorldPoints);
            // A polyline needs at least two points; with fewer, nothing is drawn, not even the
            // outline.
            if (WorldPoints.Count < 2)
            {
                return;
            }

            ScreenPoints.Clear();
            foreach (Vector2 point in WorldPoints)
            {
                ScreenPoints.Add(ToScreen(point));
            }

            // The outline is drawn first and 2 pixels wider, so the track drawn over it leaves a
            // 1-pixel border on each side.
            if (outline)
            {
                // Black in the day palette, translucent white in the chart palette.
                Draw.ClippedPolyline(ScreenPoints, Rect,
                    IsChart ? new Color(1f, 1f, 1f, 0.8f) : Color.black, width + 2f);
            }

            Draw.ClippedPolyline(ScreenPoints, Rect, color, width);
        }

        /// <summary>Size of an airport's painted footprint: its extent plus a margin.</summary>
        private static float AirportRadius(Airport airport)
        {
            // An extent of 1200 gives a radius of 1600.
            return airport.Extent + 400f;
        }
    }
}
