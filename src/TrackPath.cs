using System.Collections.Generic;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// A horizontal path of straight segments and circular arcs, measured by arc length s
    /// from 0 to <see cref="Length"/>. Points have x east and y north (world x and z);
    /// headings are compass degrees.
    /// </summary>
    internal class TrackPath
    {
        private static readonly float[] Hands = { -1f, 1f };

        /// <summary>A piece of the path: a straight when Curvature is 0, else an arc turning right when positive.</summary>
        private struct Segment
        {
            public Vector2 Start;
            public float Heading;
            public float Length;
            public float Curvature;
            public float S;
        }

        private readonly List<Segment> _segments = new List<Segment>();

        public float Length { get; private set; }

        /// <summary>Unit vector of a compass heading, as <see cref="Geo.HeadingToVector"/>.</summary>
        public static Vector2 Dir(float headingDegrees)
        {
            var r = headingDegrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(r), Mathf.Cos(r));
        }

        /// <summary>The unit vector to the right of a direction, as <see cref="Geo.Right"/>.</summary>
        public static Vector2 RightOf(Vector2 direction) => new Vector2(direction.y, -direction.x);

        public void AddLine(Vector2 from, Vector2 to)
        {
            var v = to - from;
            Add(from, HeadingOf(v), v.magnitude, 0f);
        }

        /// <summary>
        /// The shortest Dubins path from one pose to another with turns of the given radius:
        /// turn-straight-turn (LSL, RSR, LSR, RSL) or turn-turn-turn (LRL, RLR).
        /// </summary>
        public void AddDubins(Vector2 from, float fromHeading, Vector2 to, float toHeading, float radius)
        {
            var best = float.MaxValue;
            (float hand, float length)[] word = null;

            // Length of the turn from heading a to heading b; a hair short of a full circle is
            // rounding, and counts as no turn.
            float Turn(float hand, float a, float b)
            {
                var angle = Geo.NormalizeHeading(hand * (b - a));
                return (angle > 359.99f ? 0f : angle) * Mathf.Deg2Rad * radius;
            }

            void Try(params (float hand, float length)[] pieces)
            {
                var total = pieces[0].length + pieces[1].length + pieces[2].length;
                if (total < best) { best = total; word = pieces; }
            }

            foreach (var first in Hands)
            foreach (var last in Hands)
            {
                // The turn circles at both ends; a right turn's centre lies to the right.
                var c1 = from + RightOf(Dir(fromHeading)) * (first * radius);
                var c3 = to + RightOf(Dir(toHeading)) * (last * radius);
                var v = c3 - c1;
                var d = v.magnitude;

                // Turn-straight-turn: the straight is the tangent common to both circles, the
                // crossing one when the hands differ (none when the circles overlap).
                var straight = first == last ? d : Mathf.Sqrt(d * d - 4f * radius * radius);
                if (!float.IsNaN(straight))
                {
                    var h = HeadingOf(v);
                    if (first != last) h += first * Mathf.Atan2(2f * radius, straight) * Mathf.Rad2Deg;
                    Try((first, Turn(first, fromHeading, h)), (0f, straight), (last, Turn(last, h, toHeading)));
                }

                // Turn-turn-turn: a circle of the other hand touching both, on either side of them.
                if (first != last || d > 4f * radius) continue;
                foreach (var side in Hands)
                {
                    var c2 = (c1 + c3) / 2f + RightOf(v / d) * (side * Mathf.Sqrt(4f * radius * radius - d * d / 4f));
                    // Headings where the middle circle touches the end circles.
                    var h1 = HeadingOf(RightOf(c2 - c1) * first);
                    var h2 = HeadingOf(RightOf(c2 - c3) * first);
                    Try((first, Turn(first, fromHeading, h1)), (-first, Turn(-first, h1, h2)), (last, Turn(last, h2, toHeading)));
                }
            }

            // The last turn is laid back from to, so that the path arrives there on toHeading; the
            // middle piece runs from the end of the first turn up to its start.
            var (hand, length) = word[2];
            var lastHeading = toHeading - hand * length / radius * Mathf.Rad2Deg;
            var lastStart = to - Point(new Segment { Heading = lastHeading, Curvature = hand / radius }, length);
            var turn = Add(from, fromHeading, word[0].length, word[0].hand / radius);
            var middleStart = Point(turn, word[0].length);
            var middle = word[1].hand == 0f ? (lastStart - middleStart).magnitude : word[1].length;
            Add(middleStart, HeadingOf(turn, word[0].length), middle, word[1].hand / radius);
            Add(lastStart, lastHeading, length, hand / radius);
        }

        /// <summary>The point at s, clamped to the path.</summary>
        public Vector2 PositionAt(float s)
        {
            var segment = At(ref s);
            return Point(segment, s);
        }

        /// <summary>The heading at s, clamped to the path.</summary>
        public float HeadingAt(float s)
        {
            var segment = At(ref s);
            return HeadingOf(segment, s);
        }

        /// <summary>1/radius on an arc, positive turning right; 0 on a straight and beyond either end.</summary>
        public float CurvatureAt(float s) => s < 0f || s > Length ? 0f : At(ref s).Curvature;

        /// <summary>The s of the path's point nearest to point, searched only within from..to.</summary>
        public float Closest(Vector2 point, float from, float to)
        {
            from = Mathf.Clamp(from, 0f, Length);
            to = Mathf.Clamp(to, from, Length);
            float best = from, bestDistance = float.MaxValue;

            void Try(float s)
            {
                var distance = (PositionAt(s) - point).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = s; }
            }

            foreach (var segment in _segments)
            {
                float lo = Mathf.Max(from, segment.S), hi = Mathf.Min(to, segment.S + segment.Length);
                if (lo > hi) continue;
                // The nearest point of the whole line or circle; on an arc, its angle around the
                // centre measured from the start in the turning direction.
                float t;
                var k = segment.Curvature;
                if (k == 0f)
                {
                    t = Vector2.Dot(point - segment.Start, Dir(segment.Heading));
                }
                else
                {
                    var w = point - (segment.Start + RightOf(Dir(segment.Heading)) / k);
                    var angle = HeadingOf(RightOf(w) * Mathf.Sign(k));
                    t = Geo.NormalizeHeading(Mathf.Sign(k) * (angle - segment.Heading)) * Mathf.Deg2Rad / Mathf.Abs(k);
                }
                // Past the window's or the arc's ends, the nearest is one of the ends.
                Try(Mathf.Clamp(segment.S + t, lo, hi));
                Try(lo);
                Try(hi);
            }
            return best;
        }

        /// <summary>Clears into and fills it with points every step from from, ending on to.</summary>
        public void Sample(float from, float to, float step, List<Vector2> into)
        {
            into.Clear();
            for (var s = from; s < to; s += step) into.Add(PositionAt(s));
            into.Add(PositionAt(to));
        }

        private Segment Add(Vector2 start, float heading, float length, float curvature)
        {
            var segment = new Segment { Start = start, Heading = Geo.NormalizeHeading(heading), Length = length, Curvature = curvature, S = Length };
            if (length <= 0f) return segment;
            _segments.Add(segment);
            Length += length;
            return segment;
        }

        /// <summary>The segment holding s, with s clamped to the path and made local to it.</summary>
        private Segment At(ref float s)
        {
            s = Mathf.Clamp(s, 0f, Length);
            var i = _segments.Count - 1;
            while (i > 0 && _segments[i].S > s) i--;
            s -= _segments[i].S;
            return _segments[i];
        }

        private static float HeadingOf(Segment segment, float t)
            => Geo.NormalizeHeading(segment.Heading + segment.Curvature * t * Mathf.Rad2Deg);

        private static Vector2 Point(Segment segment, float t)
        {
            if (segment.Curvature == 0f) return segment.Start + Dir(segment.Heading) * t;
            // The centre lies 1/k to the right (k > 0) or left of the start.
            return segment.Start + RightOf(Dir(segment.Heading) - Dir(HeadingOf(segment, t))) / segment.Curvature;
        }

        private static float HeadingOf(Vector2 v) => Geo.NormalizeHeading(Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg);
    }
}
