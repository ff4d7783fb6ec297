/*
 * Checks the route planner and the route monitor directly, with no host. Plan builds a Route the
 * way the plug-in requests one, towards a runway 36 at the origin with its threshold 100 m up. Fly
 * moves a route's progress forward in steps. RouteMonitorTests feed RouteMonitor.Check positions
 * and times, and check which reason, if any, it returns after each condition has lasted its set
 * time.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FlightMap.Tests
{
    public class RouteRulesTests
    {
        /// <summary>Runway 36 with its threshold at the origin, 100 m up.</summary>
        internal static RunwayEnd Runway() => new RunwayEnd
        {
            Airport = "Test Field", Name = "36", GameName = "Test Field 36",
            Threshold = new Vector3(0f, 100f, 0f), HeadingDegrees = 0f, Length = 2000f
        };

        /// <summary>A route planned as Plugin plans one, at 100 m/s and 25° of bank.</summary>
        internal static Route Plan(float x, float z, float heading, float altitude = 1000f, float cruise = 1500f,
            bool onGround = false, float speed = 100f, RunwayEnd runway = null) =>
            new Route(new RouteRequest
            {
                Destination = runway ?? Runway(), Start = new Vector3(x, altitude, z), StartHeading = heading,
                OnGround = onGround, CruiseAltitude = cruise, Speed = speed, BankDegrees = 25f
            });

        /// <summary>Moves the craft along the path to s, in steps the progress search can follow.</summary>
        internal static void Fly(Route route, float s)
        {
            // Steps of 2000 m stay within the progress search. The Update test shows that a single
            // jump from 0 to 10000 only reaches 3000.
            for (var at = route.Progress + 2000f; at < s; at += 2000f) route.Update(route.PointAt(at));
            route.Update(route.PointAt(s));
        }

        [Theory]
        [InlineData(0f, -40000f, 0f, "straight-in", "")]
        [InlineData(0f, -9000f, 0f, "intercept", "Intercept,")]     // too near the fix
        [InlineData(20000f, -30000f, 270f, "intercept", "Intercept,")] // bearing 42° off
        [InlineData(1000f, -40000f, 180f, "intercept", "Intercept,")]  // flying away
        [InlineData(-5000f, 0f, 0f, "downwind", "Downwind,Intercept,")]
        public void ApproachKind_AndWaypointOrder(float x, float z, float heading, string kind, string legs)
        {
            // The runway points north from the origin. The cases differ only in where the craft
            // starts and which way it heads.
            var route = Plan(x, z, heading);

            Assert.Equal(kind, route.ApproachKind);
            // Marker waypoints such as the top of climb are left out, so only the flown legs are
            // compared.
            Assert.Equal(legs + "Intermediate fix,Final fix,Touchdown", string.Join(",", route.Waypoints.Where(w => !w.Marker).Select(w => w.Name)));
            Assert.Equal("Final fix", route.FinalFix.Name);
            Assert.Equal("Touchdown", route.AimPoint.Name);
            // Waypoints are listed in the order they come along the path.
            Assert.Equal(route.Waypoints.Select(w => w.PathDistance).OrderBy(s => s), route.Waypoints.Select(w => w.PathDistance));
            // The downwind and intercept legs lie on the side the craft comes from.
            Assert.All(route.Waypoints.Where(w => w.Name is "Downwind" or "Intercept"), w => Assert.Equal(x >= 0f, w.Position.x > 0f));
        }

        // Between them these plan all six Dubins words (LSL, RSR, LSR, RSL, LRL, RLR; LSR and RSL
        // with a first turn of nought), the last from the ground.
        [Theory]
        [InlineData(5000f, 0f, 0f, false)]
        [InlineData(-5000f, 0f, 0f, false)]
        [InlineData(-9000f, -12000f, 45f, true)]
        public void Path_RunsThroughEveryWaypointOnItsHeadingAndEndsOnTouchdown(float x, float z, float heading, bool onGround)
        {
            var route = Plan(x, z, heading, onGround: onGround);
            var path = route.Path;

            // No jump in place or heading anywhere along the path.
            for (var s = 0f; s + 5f <= path.Length; s += 5f)
            {
                Assert.InRange((path.PositionAt(s + 5f) - path.PositionAt(s)).magnitude, 4.9f, 5.1f);
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(path.HeadingAt(s), path.HeadingAt(s + 5f))) < 0.2f, $"kink at {s}");
            }
            foreach (var wp in route.Waypoints)
            {
                Assert.True((path.PositionAt(wp.PathDistance) - new Vector2(wp.Position.x, wp.Position.z)).magnitude < 1f, $"{wp.Name} off the path");
                // The heading is sampled 1 m before the waypoint, where the path arrives at it.
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(path.HeadingAt(wp.PathDistance - 1f), wp.Heading)) < 0.5f, $"{wp.Name} reached on another heading");
            }
            Assert.Equal(path.Length, route.AimPoint.PathDistance);
            // The path ends at the aim point, AimPointDistance north of the threshold.
            Assert.True((path.PositionAt(path.Length) - new Vector2(0f, Route.AimPointDistance)).magnitude < 1f);
        }

        [Fact]
        public void Profile_ClimbsHoldsCruiseThenDescendsToTheFixAndTheGlideSlope()
        {
            // Starting at 500 m with a 2000 m cruise, the climb covers 1500 m, so it ends at 1500
            // / ClimbGradient along the path.
            var route = Plan(0f, -80000f, 0f, altitude: 500f, cruise: 2000f);
            float climbed = route.TopOfClimb;

            Assert.Equal(1500f / route.ClimbGradient, climbed, 1f);
            // Halfway up the climb the altitude lies on a straight line from the start.
            Assert.Equal(500f + route.ClimbGradient * climbed / 2f, route.ProfileAltitude(climbed / 2f), 0.5f);
            Assert.Equal(2000f, route.ProfileAltitude((climbed + route.TopOfDescent) / 2f), 0.5f);
            Assert.Equal(route.FinalFixAltitude, route.ProfileAltitude(route.DescentEnd), 0.5f);
            // At the aim point the profile reaches the threshold's 100 m.
            Assert.Equal(100f, route.ProfileAltitude(route.AimPoint.PathDistance), 0.5f);
            Assert.Equal(new[] { "Top of climb", "Top of descent" }, route.Waypoints.Where(w => w.Marker).Select(w => w.Name));
            Assert.Empty(route.Warnings);
        }

        [Fact]
        public void Profile_OnTheGroundClimbsOnlyAfterTheTakeoffRun()
        {
            var route = Plan(0f, -60000f, 0f, altitude: 100f, onGround: true);

            Assert.Equal("Climb-out", route.Waypoints[0].Name);
            // The first waypoint, Climb-out, lies 2500 m past the takeoff run.
            Assert.Equal(Route.TakeoffRun + 2500f, route.Waypoints[0].PathDistance, 0.5f);
            // The profile stays at ground height until the takeoff run ends, then climbs at
            // ClimbGradient.
            Assert.Equal(100f, route.ProfileAltitude(Route.TakeoffRun), 0.01f);
            Assert.Equal(100f + route.ClimbGradient * 1000f, route.ProfileAltitude(Route.TakeoffRun + 1000f), 0.5f);
        }

        [Fact]
        public void FastRoute_FinalIsAMinuteOfFlightAndDescentIsCappedAt8MetresPerSecond()
        {
            var route = Plan(0f, -80000f, 0f, speed: 200f);

            // At 200 m/s the final of 12000 m lasts 60 s.
            Assert.Equal(12000f, route.FinalLength);
            // DescentGradient × speed gives the sink rate, which is held to MaxDescentRate.
            Assert.Equal(Route.MaxDescentRate, route.DescentGradient * 200f, 0.01f);
        }

        [Fact]
        public void ShortRoute_CapsTheCruiseWhereClimbMeetsDescentButNotBelowTheFix()
        {
            // This is static and is not reset here, so it stays set for any later test in the same
            // process.
            Route.SeaLevelForText = 20f;
            var route = Plan(0f, -30000f, 0f, altitude: 100f, cruise: 5000f);

            // The 30 km leg is too short to reach 5000 m, so the cruise ends where the climb line
            // meets the descent line.
            Assert.Equal(100f + route.ClimbGradient * route.TopOfClimb, route.CruiseAltitude, 1f);
            Assert.Equal(route.DescentLineAt(route.TopOfClimb), route.CruiseAltitude, 1f);
            // The warning shows the capped cruise less SeaLevelForText, 20 m here.
            Assert.Contains($"short route: cruise capped at {route.CruiseAltitude - 20f:F0} m", route.Warnings);
            // A single marker replaces the usual top-of-climb and top-of-descent pair.
            Assert.Equal("Top of climb, then descend", Assert.Single(route.Waypoints, w => w.Marker).Name);

            var low = Plan(0f, -12000f, 0f, altitude: 50f, cruise: 3000f);
            // On a still shorter leg starting at 50 m, the cruise does not drop below the final
            // fix's altitude.
            Assert.Equal(low.FinalFixAltitude, low.CruiseAltitude);
        }

        [Fact]
        public void Warnings_StartingTooHighToDescendInTime()
        {
            Assert.Contains("starting too high to get down to the final fix in time: descend early", Plan(0f, -40000f, 0f, altitude: 5000f).Warnings);
        }

        [Fact]
        public void Warnings_EstimatedFarEnd()
        {
            var runway = Runway();
            runway.LengthEstimated = true;

            Assert.Contains("this runway's far end is estimated (the game has no start location there)", Plan(0f, -40000f, 0f, runway: runway).Warnings);
        }

        [Fact]
        public void Update_PassesWaypointsJustBeforeThemSeveralAtOnce()
        {
            var route = Plan(0f, -40000f, 0f);
            var fix = route.Waypoints.FindIndex(w => w.Name == "Intermediate fix");

            // Forty metres short of the intermediate fix, it has not yet been passed.
            Fly(route, route.Waypoints[fix].PathDistance - 40f);
            Assert.Equal(fix, route.NextIndex);
            // One update 20 m before the final fix passes both it and the intermediate fix, so
            // NextIndex moves on by two.
            route.Update(route.PointAt(route.FinalFix.PathDistance - 20f));
            Assert.Equal(fix + 2, route.NextIndex);
            // The route completes between 160 and 140 m before the aim point.
            Fly(route, route.AimPoint.PathDistance - 160f);
            Assert.False(route.Complete);
            Fly(route, route.AimPoint.PathDistance - 140f);
            Assert.True(route.Complete);
        }

        [Fact]
        public void Update_SearchesNearTheProgressButFromZeroOnTheGround()
        {
            var route = Plan(0f, -40000f, 0f);

            // From progress 0, a point 10 km along is found only as far as 3000, since the search
            // stays near the current progress.
            route.Update(route.PointAt(10000f));
            Assert.Equal(3000f, route.Progress, 1f);
            // A point back at 1000 leaves progress at 3000 − AimPointDistance.
            route.Update(route.PointAt(1000f));
            Assert.Equal(3000f - Route.AimPointDistance, route.Progress, 1f);
            // On the ground the search starts from zero, so it finds 1000.
            route.Update(route.PointAt(1000f), onGround: true);
            Assert.Equal(1000f, route.Progress, 1f);
        }
    }

    public class RouteMonitorTests
    {
        /// <summary>
        /// A long route with a high cruise, so a long climb lies ahead.
        /// </summary>
        private readonly Route _route = RouteRulesTests.Plan(0f, -80000f, 0f, altitude: 1000f, cruise: 4000f);
        private readonly RouteMonitor _monitor = new RouteMonitor();

        /// <summary>A point beside the track where the craft is now, east by offset.</summary>
        private Vector3 Beside(float offset, float y = 1000f) => _route.PointAt(_route.Progress) + new Vector3(offset, y, 0f);

        private string Check(Vector3 position, float time, float dt, float track = 0f, float speed = 100f, float vs = 0f, bool onGround = false, Route route = null) =>
            _monitor.Check(route ?? _route, position, track, speed, vs, onGround, time, dt);

        [Fact]
        public void OffTrack_AfterThreeSeconds()
        {
            // At 2 s the condition is still short of 3 s. Two more seconds make 4 s, and the
            // reason is returned.
            Assert.Null(Check(Beside(2000f), 30f, 2f));
            Assert.Equal("2.0 km off the track", Check(Beside(2000f), 32f, 2f));
        }

        [Fact]
        public void HeadingAway_AfterFiveSeconds()
        {
            // 5 s, then 1 more, passes the five-second limit.
            Assert.Null(Check(Beside(500f), 30f, 5f, track: 90f));
            Assert.Equal("heading 90° away from the track", Check(Beside(500f), 31f, 1f, track: 90f));
        }

        [Fact]
        public void TooFast_AfterTenSeconds()
        {
            // 10 s, then 1 more, passes ten seconds.
            Assert.Null(Check(Beside(0f), 30f, 10f, speed: 130f));
            Assert.Equal("flying 130 m/s, faster than the 100 m/s planned (turns resized)", Check(Beside(0f), 31f, 1f, speed: 130f));
        }

        [Fact]
        public void StillClimbingLow_AfterFifteenSecondsAndNotWithinAMinuteOfThePlan()
        {
            _monitor.Planned(0f);
            RouteRulesTests.Fly(_route, 10000f);
            float low = _route.ProfileAltitude(_route.Progress) - 500f;

            // At 50 s the craft is still within a minute of the plan made at 0, so nothing is
            // reported even though 50 s of low climbing have built up.
            Assert.Null(Check(Beside(0f, low), 50f, 50f, vs: 5f));
            // At 61 s the plan is over a minute old, and the reason is returned.
            Assert.Equal("still climbing, well below the planned climb", Check(Beside(0f, low), 61f, 1f, vs: 5f));
        }

        [Fact]
        public void QuietAfterAPlan_TimersStillRun()
        {
            _monitor.Planned(100f);

            // Within 20 s of the plan at 100, nothing is reported even though 10 s have built up.
            // At 120 the quiet time ends and the reason appears.
            Assert.Null(Check(Beside(2000f), 119f, 10f));
            Assert.NotNull(Check(Beside(2000f), 120f, 0.1f));
        }

        [Fact]
        public void APlan_RestartsTheTimers()
        {
            Check(Beside(2000f), 30f, 2f);
            _monitor.Planned(31f);

            // Planned at 31 clears the 2 s already built up, so 2 s more at 51 is still under 3 s.
            Assert.Null(Check(Beside(2000f), 51f, 2f));
        }

        [Fact]
        public void Timer_RestartsWhenTheConditionEnds()
        {
            Check(Beside(2000f), 30f, 2f);
            // One check back on the track resets the timer, so the next 2 s stay under the limit.
            Check(Beside(0f), 31f, 0.1f);

            Assert.Null(Check(Beside(2000f), 33f, 2f));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnTheGroundOrFrozen_QuietAndTimersReset(bool frozen)
        {
            var late = RouteRulesTests.Plan(0f, -40000f, 0f);
            // Flying 10 m past FreezeFrom freezes the route.
            RouteRulesTests.Fly(late, late.FreezeFrom + 10f);
            Assert.True(late.Frozen);

            Check(Beside(2000f), 30f, 2f);
            // Both a frozen route and a craft on the ground return nothing and reset the timer.
            Assert.Null(frozen ? Check(Beside(2000f), 31f, 2f, route: late) : Check(Beside(2000f), 31f, 2f, onGround: true));
            // The check after the reset has only 2 s built up, so it stays null.
            Assert.Null(Check(Beside(2000f), 32f, 2f));
        }
    }
}
