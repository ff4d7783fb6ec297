using UnityEngine;

namespace FlightMap
{
    internal readonly partial struct MapView
    {
        /// <summary>One colour per traffic kind, in TrafficKind order.</summary>
        private static readonly Color[] TrafficColors =
        {
            new Color(0.35f, 0.65f, 1f), // player
            new Color(1f, 0.35f, 0.3f), // AI
            new Color(0.75f, 0.75f, 0.75f), // parked
            new Color(0.75f, 0.5f, 1f), // airliner
            new Color(0.4f, 0.95f, 0.5f), // light aircraft
            new Color(1f, 0.6f, 0.2f), // balloon
            new Color(0.2f, 0.9f, 0.9f), // helicopter
        };

        /// <summary>
        /// The other crafts in the view, each as its kind's symbol and colour, parked ones dimmed.
        /// Labelled when asked and the Labels setting is not Off.
        /// </summary>
        public void DrawTraffic(bool labels, float size)
        {
            TrafficLabelMode mode = labels ? Plugin.TrafficLabels.Value : TrafficLabelMode.Off;
            foreach (TrafficContact contact in Traffic.Contacts)
            {
                Vector2 p = ToScreen(contact.Position);
                if (!Rect.Contains(p))
                {
                    continue;
                }

                Color color = TrafficColors[(int)contact.Kind];
                if (contact.Parked)
                {
                    color.a = 0.5f;
                }

                if (contact.Kind == TrafficKind.Helicopter)
                {
                    Draw.Helicopter(p, contact.HeadingDegrees, size, color);
                }
                else if (contact.Kind == TrafficKind.Balloon)
                {
                    Draw.Balloon(p, size * 0.75f, color);
                }
                else
                {
                    Draw.Chevron(p, contact.HeadingDegrees, size, color);
                }

                if (mode != TrafficLabelMode.Off)
                {
                    string text = mode == TrafficLabelMode.NameAndAltitude
                        ? $"{contact.Name} {contact.Position.y - Geo.SeaLevel:F0} m"
                        : contact.Name;
                    Text(p + new Vector2(size + 3f, 0f), text, P.Text, 11, TextAnchor.MiddleLeft, MaxTrafficLabelWidth);
                }
            }
        }
    }
}
