/*
 * Tests the runway rules. RunwayGeometry pairs opposite ends of a runway, adds ends that the game
 * does not list, and derives designators. RunwayNames parses start-location names. Each
 * RunwayGeometry test builds ends with the End helper and usually calls Pair before
 * AddMissingEnds, because AddMissingEnds treats ends that are already paired differently from
 * unpaired ones. Assertions read the Reciprocal, Length and LengthEstimated values that these
 * calls set on the ends.
 */
using System.Collections.Generic;
using System.Linq;
using Gravy.Shared;
using UnityEngine;
using Xunit;

namespace FlightMap.Tests
{
    public class RunwayRulesTests
    {
        /// <summary>A runway end as Runways.TryLoad makes one from a start location.</summary>
        private static RunwayEnd End(string gameName, float x, float z, float heading) => new RunwayEnd
        {
            Airport = RunwayNames.Airport(gameName),
            Name = RunwayGeometry.KnownDesignator(gameName) ?? RunwayNames.Designator(gameName, heading),
            GameName = gameName.Trim(),
            Threshold = new Vector3(x, 50f, z),
            HeadingDegrees = Geo.NormalizeHeading(heading),
            Length = Runways.DefaultRunwayLength
        };

        /// <summary>
        /// Single throws on zero or several matches, so each lookup also asserts that the name
        /// occurs exactly once.
        /// </summary>
        private static RunwayEnd Named(List<RunwayEnd> ends, string name) => ends.Single(e => e.Name == name);

        [Fact]
        public void Pair_LinksReciprocalEndsWithTheDistanceAlong()
        {
            var a = End("Test Airport 36", 0f, 0f, 0f);
            // b is 2000 m along and 20 m to the side, so the straight distance is about 2000.1 m.
            // The expected 2000 shows that Length is the distance along the centreline.
            var b = End("Test Airport 18", 20f, 2000f, 180f);

            RunwayGeometry.Pair(new List<RunwayEnd> { a, b });

            Assert.Same(b, a.Reciprocal);
            Assert.Same(a, b.Reciprocal);
            Assert.Equal(2000f, a.Length, 0.01f);
            Assert.Equal(2000f, b.Length, 0.01f);
        }

        /// <summary>
        /// Each case breaks exactly one condition for pairing with the 36 end: same airport,
        /// reciprocal heading, far enough along, and close enough to the centreline.
        /// </summary>
        [Theory]
        [InlineData("Other Airport 18", 0f, 2000f, 180f)] // another airport
        [InlineData("Test Airport 19", 0f, 2000f, 190f)]  // 10° off the reciprocal
        [InlineData("Test Airport 18", 0f, 300f, 180f)]   // not more than 300 m along
        [InlineData("Test Airport 18", 61f, 2000f, 180f)] // 61 m off the centreline
        public void Pair_LeavesEndsThatAreNotOneRunway(string name, float x, float z, float heading)
        {
            var a = End("Test Airport 36", 0f, 0f, 0f);

            RunwayGeometry.Pair(new List<RunwayEnd> { a, End(name, x, z, heading) });

            Assert.Null(a.Reciprocal);
        }

        [Fact]
        public void Pair_ChoosesTheEndClosestToTheCentreline()
        {
            var a = End("Test Airport 36", 0f, 0f, 0f);
            var wide = End("Test Airport 18L", -50f, 2000f, 180f);
            // wide is nearer in distance (2000 m against 2500 m), but near is only 10 m off the
            // centreline against 50 m, and the centreline offset decides.
            var near = End("Test Airport 18R", 10f, 2500f, 180f);

            RunwayGeometry.Pair(new List<RunwayEnd> { a, near, wide });

            Assert.Same(near, a.Reciprocal);
            Assert.Null(wide.Reciprocal);
        }

        [Fact]
        public void AddMissingEnds_PlacesAKnownFieldsExtraEndsFromItsAnchor()
        {
            // The name carries no designator, so End takes it from KnownDesignator, which gives
            // 19L for this field.
            var anchor = End("Yeager Airport", 0f, 0f, 190f);
            var ends = new List<RunwayEnd> { anchor };
            RunwayGeometry.Pair(ends);

            // The return holds only the newly created ends, in creation order. They are also
            // appended to ends, which is why Named can find them.
            var added = RunwayGeometry.AddMissingEnds(ends);

            Assert.Equal(new[] { "01R", "19R", "01L" }, added.Select(e => e.Name));
            Assert.Same(Named(ends, "01R"), anchor.Reciprocal);
            Assert.Equal(2578.9f, anchor.Length, 0.1f);
            // 19R is a parallel end: same heading, 326.4 m to the right; 01L is its other end.
            var r19 = Named(ends, "19R");
            // Measure splits a point's offset from an end into the distance along its heading and
            // the distance across it. Here the 19R threshold lies 326.4 m to the right.
            RunwayGeometry.Measure(anchor, r19.Threshold, out float along, out float across);
            Assert.Equal(11.8f, along, 0.1f);
            Assert.Equal(326.4f, across, 0.1f);
            Assert.Equal(190f, r19.HeadingDegrees, 0.01f);
            Assert.Same(Named(ends, "01L"), r19.Reciprocal);
            Assert.Equal(50f - 0.3f, r19.Reciprocal.Threshold.y, 0.01f);
            // Every end here, the anchor included, takes its length from the field's table rather
            // than an estimate.
            Assert.DoesNotContain(ends, e => e.LengthEstimated);
        }

        [Fact]
        public void AddMissingEnds_SkipsAnExtraWhoseOppositeIsAlreadyPaired()
        {
            // The game lists the far end 2000 m out, where the table puts it at 2982 m.
            var anchor = End("Cochran Airport 04L", 0f, 0f, 0f);
            // Pair has already given the anchor a 2000 m reciprocal, so the measured length is
            // kept and nothing is added.
            var ends = new List<RunwayEnd> { anchor, End("Cochran Airport 22R", 0f, 2000f, 180f) };
            RunwayGeometry.Pair(ends);

            Assert.Empty(RunwayGeometry.AddMissingEnds(ends));
            Assert.Equal(2000f, anchor.Length, 0.01f);
        }

        [Fact]
        public void AddMissingEnds_AnExtraAlreadyListedIsNotAddedAgainAndAnUnpairedDerivedEndGetsNoEstimate()
        {
            // The game lists Yeager's 01L itself, so the 01L extra is not added and 19R stays alone.
            var ends = new List<RunwayEnd> { End("Yeager Airport", 0f, 0f, 0f), End("Yeager Airport 01L", 319f, 2579.8f, 180f) };
            // The listed 01L end is about 319 m across and nearly 2580 m along.
            RunwayGeometry.Pair(ends);

            RunwayGeometry.AddMissingEnds(ends);

            Assert.Single(ends, e => e.Name == "01L");
            // 19R is created, but its partner 01L already exists as the game's end, so 19R is left
            // without a reciprocal.
            Assert.Single(ends, e => e.Name == "19R" && e.Reciprocal == null);
        }

        [Fact]
        public void AddMissingEnds_AnEstimatedExtraMarksBothEnds()
        {
            var anchor = End("Shepard Airport 34", 0f, 0f, 340f);
            var ends = new List<RunwayEnd> { anchor };

            // Pair is not called, so the anchor is unpaired. The one extra end for this field has
            // an estimated length of 1400 m, and both ends carry the estimate flag.
            var added = RunwayGeometry.AddMissingEnds(ends);

            Assert.Equal("16", Assert.Single(added).Name);
            Assert.Equal(1400f, anchor.Length, 0.1f);
            Assert.True(anchor.LengthEstimated);
            Assert.True(added[0].LengthEstimated);
        }

        [Fact]
        public void AddMissingEnds_EstimatesTheFarEndOfAnUnpairedEnd()
        {
            var anchor = End("Test Airport 09", 0f, 0f, 90f);
            var ends = new List<RunwayEnd> { anchor };

            var far = Assert.Single(RunwayGeometry.AddMissingEnds(ends));

            Assert.Equal("27", far.Name);
            Assert.Same(far, anchor.Reciprocal);
            Assert.Equal(RunwayGeometry.EstimatedLength, anchor.Length);
            // A heading of 90 points along +x, so the estimated far threshold lands at x =
            // EstimatedLength.
            Assert.Equal(RunwayGeometry.EstimatedLength, far.Threshold.x, 0.1f);
            Assert.Equal(270f, far.HeadingDegrees, 0.01f);
            Assert.True(anchor.LengthEstimated && far.LengthEstimated);
        }

        [Fact]
        public void AddMissingEnds_NoEstimateWhereAnEndAlreadyLiesButTheAnchorIsMarked()
        {
            // 11° off the reciprocal: too far for Pair, near enough to count as existing.
            var anchor = End("Test Airport 36", 0f, 0f, 0f);
            // The 191° end sits exactly EstimatedLength along. Pair rejects it for its heading,
            // yet AddMissingEnds still sees an end there and places no new one.
            var other = End("Test Airport 19", 0f, RunwayGeometry.EstimatedLength, 191f);
            var ends = new List<RunwayEnd> { anchor, other };
            RunwayGeometry.Pair(ends);

            RunwayGeometry.AddMissingEnds(ends);

            Assert.Null(anchor.Reciprocal);
            Assert.True(anchor.LengthEstimated);
        }

        /// <summary>
        /// The number moves by 18 (22 to 04, 18 to 36), L and R swap while C stays, a helipad H
        /// gets a suffix, and an empty name gives "?".
        /// </summary>
        [Theory]
        [InlineData("22L", "04R")]
        [InlineData("18", "36")]
        [InlineData("16C", "34C")]
        [InlineData("H", "H (other way)")]
        [InlineData("", "?")]
        public void ReciprocalDesignator(string name, string expected) =>
            Assert.Equal(expected, RunwayGeometry.ReciprocalDesignator(name));

        [Fact]
        public void KnownDesignator_OnlyForListedFieldsTrimmedAndIgnoringCase()
        {
            // Leading and trailing spaces and letter case do not affect the lookup.
            Assert.Equal("19L", RunwayGeometry.KnownDesignator("  yeager AIRPORT "));
            // A name with a designator appended does not match a listed field.
            Assert.Null(RunwayGeometry.KnownDesignator("Cochran Airport 04L"));
        }
    }

    public class RunwayNamesTests
    {
        /// <summary>
        /// Both a numbered strip and a bare airport name count as runways. A name that only
        /// contains "Airport" inside a longer word does not.
        /// </summary>
        [Theory]
        [InlineData("Strip 7", true)]
        [InlineData("Yeager Airport", true)]
        [InlineData("Aircraft Carrier", false)]
        [InlineData("Airports Lounge 37", false)]
        public void IsRunway(string name, bool expected) =>
            Assert.Equal(expected, RunwayNames.IsRunway(name));

        [Theory]
        [InlineData("Cochran Airport 04L", "Cochran Airport")]
        [InlineData("Yeager Airport ", "Yeager Airport")]
        public void Airport(string name, string expected) =>
            Assert.Equal(expected, RunwayNames.Airport(name));

        /// <summary>
        /// A designator in the name is kept as written, including lower case. Otherwise the heading
        /// is normalised and divided by 10: 45 gives 4.5, shown as 05; 356 gives 35.6, shown as 36;
        /// and -90 becomes 270, shown as 27.
        /// </summary>
        [Theory]
        [InlineData("Cochran Airport 04l", 0f, "04l")]
        [InlineData("Bandit Airport", 45f, "05")]
        [InlineData("Bandit Airport", 356f, "36")]
        [InlineData("Bandit Airport", -90f, "27")]
        public void Designator(string name, float heading, string expected) =>
            Assert.Equal(expected, RunwayNames.Designator(name, heading));
    }
}
