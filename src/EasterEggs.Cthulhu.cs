/*
 * Draws a green eye at _cthulhu.Center, with its colour set by the map style and its outline from
 * OutlineFor, and a "Cthulhu" caption under it when labels are on. Nothing is drawn while that
 * centre lies outside the view.
 */
using UnityEngine;

namespace FlightMap
{
    internal static partial class EasterEggs
    {
        private static void DrawCthulhu(MapView view, bool labels, MapStyle style)
        {
            var p0 = view.ToScreen(_cthulhu.Center);
            // The eye and its label need the centre inside the view.
            if (!view.Rect.Contains(p0)) return;
            var eye = style == MapStyle.Chart ? new Color(0.1f, 0.45f, 0.3f)
                    : style == MapStyle.Night ? new Color(0.4f, 0.85f, 0.55f, 0.85f)
                    : new Color(0.45f, 1f, 0.6f);
            FlightMap.Draw.Eye(p0, labels ? 9f : 7f, eye, OutlineFor(style));
            if (labels) view.Text(p0 + new Vector2(0f, 9f), "Cthulhu", eye, 12,
                TextAnchor.UpperCenter, 0f);
        }
    }
}
