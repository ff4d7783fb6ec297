using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Works out which start location is which end of which runway, and where a
    /// runway is when the game gives no start location for one end of it.
    /// </summary>
    internal static class RunwayGeometry
    {
        /// <summary>
        /// Farthest off the centreline the other end may lie for two ends to be
        /// called one runway.
        /// </summary>
        public const float MaxPairAcross = 60f;

        /// <summary>Used for a runway whose length is not known either.</summary>
        public const float EstimatedLength = 1200f;

        /// <summary>
        /// Designators for fields whose game name carries no runway number.
        /// </summary>
        private static readonly Dictionary<string, string> AnchorNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Yeager Airport", "19L" },
            { "Bandit Airport", "21" },
            { "Avalanche Airport", "09" },
            { "Migicovsky Airfield", "27" }
        };

        /// <summary>
        /// The published designator for an end whose game name is one of the
        /// fields above. Null for any other name.
        /// </summary>
        public static string KnownDesignator(string gameName) =>
            gameName is { } && AnchorNames.TryGetValue(gameName.Trim(), out string designator) ? designator : null;

        /// <summary>
        /// Links ends that are opposite ends of one piece of tarmac: same
        /// airport, reciprocal heading within 10 degrees, more than 300m along
        /// the runway and closest to its centreline.
        /// </summary>
        public static void Pair(IList<RunwayEnd> ends)
        {
            // Greedy in list order: an end taken by an earlier pair cannot be chosen again, so
            // with several candidates the result depends on the order of ends. Length becomes the
            // distance along a's heading to b's threshold.
            for (int i = 0; i < ends.Count; i++)
            {
                RunwayEnd a = ends[i];

                if (a.Reciprocal != null)
                {
                    continue;
                }

                RunwayEnd candidate = null;
                float best = float.MaxValue;
                float length = 0f;

                for (int j = 0; j < ends.Count; j++)
                {
                    RunwayEnd b = ends[j];

                    // b must point within 10° of the reverse of a's heading. For a at 40°, b must
                    // lie strictly between 210° and 230°.
                    if (j == i || b.Reciprocal != null || b.Airport != a.Airport ||
                        Mathf.Abs(Mathf.DeltaAngle(b.HeadingDegrees, a.HeadingDegrees + 180f)) >= 10f)
                    {
                        continue;
                    }

                    Measure(a, b.Threshold, out float along, out float across);

                    // More than 300m ahead rules out ends beside or behind the threshold. Among
                    // those within 60m of the centreline, the closest wins.
                    if (along > 300f && Mathf.Abs(across) < MaxPairAcross && Mathf.Abs(across) < best)
                    {
                        candidate = b;
                        best = Mathf.Abs(across);
                        length = along;
                    }
                }

                if (candidate != null)
                {
                    // Both ends get the along distance measured from a's threshold.
                    Link(a, candidate, length);
                }
            }
        }

        /// <summary>
        /// Runway ends the game gives no start location for, placed relative to
        /// a known end.
        /// </summary>
        private static readonly Extra[] Extras = new Extra[]
        {
            new Extra("Cochran Airport 04L", "22R",   2982f,     0f,      0f,    180f),
            new Extra("Cochran Airport 22L", "04R",   2744f,     0f,      0f,    180f),
            new Extra("Cochran Airport 18",  "36",    2376f,     0f,      0f,    180f),
            new Extra("Daland Airfield 12",  "30",     504.4f, -13.2f,   -0.2f,  177.1f),
            new Extra("Migicovsky Airfield", "09",     440f,    -5f,     -0.9f,  180f),
            new Extra("Shepard Airport 34",  "16",    1400f,     0f,      0f,    180f, estimated: true),
            new Extra("Shepard Airport 22",  "04",    1700f,     0f,      0f,    180f, estimated: true),
            new Extra("Wright Airport 36",   "18",    2228.7f,  -0.2f,   -5f,    180f),
            new Extra("Wright Isles North Runway 08", "26", 959.9f, -0.1f, -4.6f, 180f),
            new Extra("Yeager Airport",      "01R",   2578.9f,  -5.6f,   -0.3f,  180f),
            new Extra("Yeager Airport",      "19R",     11.8f, 326.4f,   -0.5f,    0f, oppositeOf: null),
            new Extra("Yeager Airport",      "01L",   2579.8f, 319f,     -0.3f,  180f, oppositeOf: "19R"),
            new Extra("Bandit Airport",      "03",    1150f,   -10f,     -0.5f,  180f),
            new Extra("Avalanche Airport",   "27",    1579.6f,   0.1f,   -2f,    180f),
        };

        /// <summary>
        /// Descriptor for <see cref="Extras"/>. <see cref="Anchor"/> is the game
        /// name of the known end the position is measured from.
        /// </summary>
        private struct Extra
        {
            /// <summary>
            /// Game name of the known end, matched trimmed and ignoring case.
            /// </summary>
            public string Anchor;
            /// <summary>
            /// Designator of the end being added.
            /// </summary>
            public string Name;

            /// <summary>
            /// Designator of the end this one is the other end of: empty for the
            /// anchor itself, null for none.
            /// </summary>
            public string OppositeOf;
            public float Along;  // metres from the anchor's threshold along its heading
            public float Across; // positive to the right of the heading
            public float Dy;     // height of the threshold above the anchor's, approximately
            /// <summary>
            /// Degrees added to the anchor's heading: 180 for the other end of its runway, 0 for a
            /// parallel end facing the same way. For example, Yeager 19R sits 11.8m along and
            /// 326.4m right of the anchor with the same heading.
            /// </summary>
            public float HeadingOffset;
            /// <summary>
            /// Marks both the added end and its opposite as having a guessed length.
            /// </summary>
            public bool Estimated;

            public Extra(string anchor, string name, float along,
                float across, float dy, float headingOffset, string oppositeOf = "", bool estimated = false)
            {
                Anchor = anchor;
                Name = name;
                Along = along;
                Across = across;
                Dy = dy;
                HeadingOffset = headingOffset;
                OppositeOf = oppositeOf;
                Estimated = estimated;
            }
        }

        /// <summary>
        /// Adds the ends listed in <see cref="Extras"/>, placed from their known
        /// end, then an estimated other end for every end still without one.
        /// Returns the ends added.
        /// </summary>
        public static List<RunwayEnd> AddMissingEnds(List<RunwayEnd> ends)
        {
            // Loops over a copy because ends grows inside the loop, so ends added in this pass
            // never act as anchors here. An entry whose opposite is another added end, such as 01L
            // after 19R, must come later in Extras than that end.
            var added = new List<RunwayEnd>();

            foreach (RunwayEnd anchor in ends.ToList())
            {
                foreach (Extra extra in Extras)
                {
                    if (!string.Equals(extra.Anchor, anchor.GameName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    RunwayEnd opposite = extra.OppositeOf == null ? null
                        : extra.OppositeOf.Length == 0 ? anchor
                        : ends.FirstOrDefault(e => e.Airport == anchor.Airport && e.Name == extra.OppositeOf);

                    // Skipped when the opposite is not on record or is already paired, as when the
                    // game lists that end itself and Pair linked it.
                    if (extra.OppositeOf is { } && (opposite is null || opposite.Reciprocal is { }))
                    {
                        continue;
                    }

                    RunwayEnd end = FromAnchor(anchor, extra.Name, extra.Along, extra.Across, extra.Dy, extra.HeadingOffset);
                    end.LengthEstimated = extra.Estimated;

                    // Not added when an end with nearly the same heading and threshold already
                    // exists.
                    if (Exists(ends, end))
                    {
                        continue;
                    }

                    ends.Add(end);
                    added.Add(end);

                    if (opposite is { })
                    {
                        // The shared length is measured from the opposite's threshold to the new
                        // one.
                        Measure(opposite, end.Threshold, out float along, out _);
                        Link(opposite, end, along);

                        if (extra.Estimated)
                        {
                            opposite.LengthEstimated = true;
                        }
                    }
                }
            }

            // Every listed end still unpaired gets a reciprocal 1200m down its heading. Derived
            // ends are skipped, so no estimate is built from another estimate.
            foreach (RunwayEnd anchor in ends.ToList())
            {
                if (anchor.Reciprocal is { } || anchor.Derived)
                {
                    continue;
                }

                RunwayEnd end = FromAnchor(anchor, ReciprocalDesignator(anchor.Name),
                    EstimatedLength, 0f, 0f, 180f);

                // The anchor is marked estimated even when no end is added, because its length
                // then stays unmeasured.
                anchor.LengthEstimated = end.LengthEstimated = true;

                if (!Exists(ends, end))
                {
                    ends.Add(end);
                    added.Add(end);
                    Link(anchor, end, EstimatedLength);
                }
            }

            return added;
        }

        /// <summary>
        /// Height is the anchor's plus dy, not taken from the horizontal offset. Length is the
        /// anchor's until Link sets it.
        /// </summary>
        private static RunwayEnd FromAnchor(RunwayEnd anchor, string name, float along, float across, float dy, float headingOffset)
        {
            Vector3 forward = Geo.HeadingToVector(anchor.HeadingDegrees);
            Vector3 right = Geo.Right(forward);

            Vector3 threshold = anchor.Threshold + forward * along + right * across;
            threshold.y = anchor.Threshold.y + dy;

            return new RunwayEnd
            {
                Airport = anchor.Airport,
                Name = name,
                GameName = anchor.Airport + " " + name,
                Threshold = threshold,
                HeadingDegrees = Geo.NormalizeHeading(anchor.HeadingDegrees + headingOffset),
                Length = anchor.Length,
                Derived = true
            };
        }

        /// <summary>
        /// A match needs the same airport, a heading within 15°, and a threshold within 300m along
        /// and 40m across of an existing end.
        /// </summary>
        private static bool Exists(IEnumerable<RunwayEnd> ends, RunwayEnd candidate) =>
            ends.Any(e =>
            {
                if (e.Airport != candidate.Airport ||
                    Mathf.Abs(Mathf.DeltaAngle(e.HeadingDegrees, candidate.HeadingDegrees)) >= 15f)
                {
                    return false;
                }

                Measure(e, candidate.Threshold, out float along, out float across);

                return Mathf.Abs(along) < 300f && Mathf.Abs(across) < 40f;
            });

        /// <summary>
        /// Both ends get one length, replacing any earlier one.
        /// </summary>
        private static void Link(RunwayEnd a, RunwayEnd b, float length)
        {
            a.Reciprocal = b;
            b.Reciprocal = a;
            a.Length = b.Length = length;
        }

        // --- geometry ---

        /// <summary>
        /// Where a point lies relative to an end's threshold: how far along the
        /// runway (positive towards the opposite end) and how far to the side,
        /// ignoring height.
        /// </summary>
        public static void Measure(RunwayEnd from, Vector3 point, out float along, out float across)
        {
            Vector3 forward = Geo.HeadingToVector(from.HeadingDegrees);
            Vector3 offset = Geo.Flat(point - from.Threshold);

            along = Vector3.Dot(offset, forward);
            across = Vector3.Dot(offset, Geo.Right(forward));
        }

        /// <summary>
        /// "04R" from "22L": the number moves by 18 (mod 36) and the side
        /// letter swaps. Two-character numbers keep their pad digit.
        /// </summary>
        public static string ReciprocalDesignator(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }

            int digits = 0;

            while (digits < name.Length && char.IsDigit(name[digits]))
            {
                digits++;
            }

            // No leading number, or one too long for int, gives the name plus " (other way)".
            if (digits == 0 || !int.TryParse(name.Substring(0, digits), out int number))
            {
                return name + " (other way)";
            }

            // Keeps the result in 1..36. For example, 22 gives ((22+17) % 36) + 1 = 4, 18 gives 36
            // and 36 gives 18.
            int opposite = ((number + 18 - 1) % 36) + 1;
            string side = name.Substring(digits).ToUpperInvariant();
            // Any other suffix, such as "C", stays as it is.
            side = side == "L" ? "R" : side == "R" ? "L" : side;

            // "27" gives "09", but a one-digit "9" gives "27" with no padding to undo.
            return (digits >= 2 ? opposite.ToString("00") : opposite.ToString()) + side;
        }
    }
}
