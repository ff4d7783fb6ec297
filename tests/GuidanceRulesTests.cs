/*
 * Checks the steering and altitude-hold maths against numbers worked out by hand. LateralGuidance
 * turns a position on a TrackPath into a course command and a bank. VerticalHold turns altitude
 * and vertical speed into an output with a slew limit, a clamped integrator and a settling phase.
 * Each class keeps one guidance or hold object, and xUnit builds a fresh instance per test, so
 * state carries only between the calls inside one test.
 */
using UnityEngine;
using Xunit;

namespace FlightMap.Tests
{
    public class LateralGuidanceTests
    {
        private readonly LateralGuidance _guidance = new LateralGuidance();

        private readonly TrackPath _north = new TrackPath();

        /// <summary>
        /// A straight 10 km leg due north from the origin, so the cross-track distance is the east
        /// coordinate and a course of 0 follows the leg.
        /// </summary>
        public LateralGuidanceTests() => _north.AddLine(Vector2.zero, new Vector2(0f, 10000f));

        /// <summary>One step 1 km up the path north from the origin, east of it by east.</summary>
        private float Steer(float east, float track, float speed, float dt = 0f, float maxBank = 60f) =>
            _guidance.Update(_north, 1000f, new Vector2(east, 1000f), track, speed, dt, maxBank);

        /// <summary>The commanded course off north, signed.</summary>
        private float Course => Mathf.DeltaAngle(0f, _guidance.CourseCommand);

        [Fact]
        public void RightOfTheTrack_SteersAndBanksLeft()
        {
            float bank = Steer(100f, 0f, 50f);

            Assert.Equal(100f, _guidance.CrossTrack, 0.01f);
            // The expected values imply a look-ahead of six times the speed: 300 m at 50 m/s here
            // and 600 m at 100 m/s below. So 100 m right of the leg gives a course of atan(1/3),
            // about 18.4° left of north.
            Assert.Equal(-Mathf.Atan(100f / 300f) * Mathf.Rad2Deg, Course, 0.01f);
            Assert.Equal(-Mathf.Atan(100f / 300f) * Mathf.Rad2Deg, bank, 0.01f);
        }

        [Fact]
        public void TrackRightOfTheCourse_BanksLeftOneDegreePerDegree()
        {
            // Flying 10° right of the commanded north gives -10° of bank, the course command minus
            // the track.
            Assert.Equal(-10f, Steer(0f, 10f, 50f), 0.01f);
        }

        [Fact]
        public void InterceptAngle_IsCappedAt30AndBankAtTheAuthority()
        {
            // At 600 m off and 100 m/s the uncapped intercept would be atan(600/600) = 45°, so the
            // course is held at the cap instead.
            Steer(600f, 0f, 100f);

            Assert.Equal(-LateralGuidance.MaxIntercept, Course, 0.01f);
            // A track of 300° is 60° left of north and asks for +60° of bank; the 25° maximum bank
            // passed in limits it.
            Assert.Equal(25f, Steer(0f, 300f, 50f, maxBank: 25f), 0.01f);
        }

        [Fact]
        public void OnATurn_BanksTheCoordinatedTurnAhead()
        {
            // A quarter circle to the right, radius 2000 m.
            var path = new TrackPath();
            // The path runs from the origin heading north to (2000, 2000) heading east, an arc
            // about 3142 m long, so 500 m along is well inside the turn.
            path.AddDubins(Vector2.zero, 0f, new Vector2(2000f, 2000f), 90f, 2000f);

            float bank = _guidance.Update(path, 500f, path.PositionAt(500f), path.HeadingAt(500f), 60f, 0f, 60f);

            // On the path with its own heading there is no error, so the whole bank is the turn
            // term: atan(60² / (2000 × 9.81)) = atan(0.183), about 10.4°.
            Assert.Equal(Mathf.Atan(60f * 60f / 2000f / 9.81f) * Mathf.Rad2Deg, bank, 0.05f);
            Assert.Equal(1f / 2000f, _guidance.TurnCurvature, 1e-7f);
        }

        [Fact]
        public void Integral_IsLimitedTo120Metres()
        {
            // A hundred 1 s steps at 100 m off would build far more than the limit; the expected
            // course adds exactly IntegralLimit to the 100 m error over the 600 m look-ahead.
            for (var i = 0; i < 100; i++) Steer(100f, 0f, 100f, 1f);

            Assert.Equal(-Mathf.Atan((100f + LateralGuidance.IntegralLimit) / 600f) * Mathf.Rad2Deg, Course, 0.01f);
        }

        [Fact]
        public void Integral_DecaysAwayFromTheLeg()
        {
            Steer(100f, 0f, 100f, 10f);
            Steer(200f, 0f, 100f, 2f);

            // After 10 s at 100 m off and 2 s at 200 m off, this dt 0 step expects the plain error
            // alone, atan(100/600) or about 9.5°, so nothing of the integral is left.
            Steer(100f, 0f, 100f);
            Assert.Equal(-Mathf.Atan(100f / 600f) * Mathf.Rad2Deg, Course, 0.01f);
        }

        [Fact]
        public void RollInput_ProportionalDampedAndClamped()
        {
            // The expected values give 0.035 of input per unit of the first argument and -0.012
            // per unit of the third.
            Assert.Equal(0.35f, LateralGuidance.RollInput(10f, 0f, 0f), 1e-5f);
            Assert.Equal(-0.12f, LateralGuidance.RollInput(0f, 0f, 10f), 1e-5f);
            // These arguments go past full input and come back clamped to exactly -1.
            Assert.Equal(-1f, LateralGuidance.RollInput(-60f, 30f, 0f));
        }
    }

    public class VerticalHoldTests
    {
        private readonly VerticalHold _hold = new VerticalHold();

        private float Hold(float altitude, float vs = 0f, float dt = 0.1f, float stallGuard = 1f, float pitchRate = 0f,
            bool pilot = false, VerticalTask task = VerticalTask.Hold) =>
            _hold.Update(dt, altitude, 120f, 120f, vs, pitchRate, stallGuard, pilot, task, 0f, 0f, 0f);

        [Fact]
        public void BelowTheTarget_ClimbsAtMostMaxVsAndPitchesUpAtTheSlewRate()
        {
            _hold.Reset(1000f, 0f);

            // 100 m below target, the first 0.1 s step can move the output only by Slew × 0.1, and
            // the vertical-speed target sits at the MaxVs(120) limit.
            Assert.Equal(VerticalHold.Slew * 0.1f, Hold(900f), 1e-5f);
            Assert.Equal(VerticalHold.MaxVs(120f), _hold.VsTarget);
        }

        [Fact]
        public void Settling_CapturesWhereTheCraftIsOnceAtRest()
        {
            _hold.Reset(1000f, 10f);

            // The reference comes down from 10 m/s at 1.5 m/s² and is at rest from the 8th second.
            for (var i = 0; i < 7; i++) Hold(1234f, 0.5f, 1f);
            Assert.True(_hold.Settling);
            // The eighth 1 s step captures the altitude the craft is at, 1234, not the 1000 it was
            // reset to.
            Hold(1234f, 0.5f, 1f);

            Assert.False(_hold.Settling);
            Assert.True(_hold.JustCaptured);
            Assert.Equal(1234f, _hold.Target);
            // JustCaptured holds for the capturing update only and is false on the next.
            Hold(1234f, 0.5f, 1f);
            Assert.False(_hold.JustCaptured);
        }

        [Fact]
        public void Settling_TimesOutAfterAMinute()
        {
            _hold.Reset(1000f, 10f);

            for (var i = 0; i < 60; i++) Hold(1300f, 2f, 1f);
            Assert.True(_hold.Settling);
            // Sixty 1 s steps leave the hold settling; the 61st gives up and takes the current
            // 1300 as the target.
            Hold(1300f, 2f, 1f);

            Assert.False(_hold.Settling);
            Assert.Equal(1300f, _hold.Target);
        }

        [Fact]
        public void Integrator_StopsWhereItWouldPushTheCommandPastItsLimit()
        {
            _hold.Reset(1000f, 0f);

            for (var i = 0; i < 1000; i++) Hold(0f, dt: 1f);

            // 1000 s at 1000 m below would wind the integrator up to its 0.5 clamp if nothing
            // stopped it; the expected 0.25 to 0.35 shows it stops short of that.
            Assert.InRange(_hold.Integrator, 0.25f, 0.35f);
        }

        [Fact]
        public void Integrator_ClampsAtHalfAndCountsSaturation()
        {
            _hold.Reset(1000f, 0f);

            // A pitch rate that already climbs keeps the proportional term negative.
            for (var i = 0; i < 1000; i++) Hold(0f, dt: 1f, pitchRate: 10f / 120f);

            // Here it reaches the 0.5 clamp exactly, and a positive SaturatedFor shows the time at
            // the limit is counted.
            Assert.Equal(0.5f, _hold.Integrator);
            Assert.True(_hold.SaturatedFor > 0f);
        }

        [Fact]
        public void Integrator_NoNoseUpWhileTheStallGuardActs()
        {
            _hold.Reset(1000f, 0f);

            // With a stall guard of 0.9 instead of the helper's 1, the integrator stays at zero
            // through 100 s far below the target.
            for (var i = 0; i < 100; i++) Hold(0f, dt: 1f, stallGuard: 0.9f);

            Assert.Equal(0f, _hold.Integrator);
        }

        [Fact]
        public void PilotFlying_ReferenceFollowsAndTheHoldResettles()
        {
            _hold.Reset(1000f, 0f);

            Hold(1500f, vs: 3f, dt: 1f, pilot: true);

            Assert.True(_hold.Settling);
            Assert.Equal(1500f, _hold.Target);
            Assert.Equal(3f, _hold.VsRef);
        }

        [Fact]
        public void Idle_ZeroesTheIntegratorAndSlewsToTheTurnPull()
        {
            _hold.Reset(1000f, 0f);
            for (var i = 0; i < 100; i++) Hold(0f, dt: 1f);
            float before = _hold.Output;

            float output = _hold.Idle(0.1f, 120f, 120f, 0f, 0f, 1f, 1f);

            Assert.Equal(0f, _hold.Integrator);
            Assert.True(_hold.Settling);
            // The output started more than 0.05 above TurnPull, so the first 0.1 s idle step is a
            // plain slew of Slew × 0.1. A further 10 s of idle steps lands exactly on TurnPull.
            Assert.True(before > VerticalHold.TurnPull + 0.05f);
            Assert.Equal(before - VerticalHold.Slew * 0.1f, output, 1e-5f);
            for (var i = 0; i < 100; i++) output = _hold.Idle(0.1f, 120f, 120f, 0f, 0f, 1f, 1f);
            Assert.Equal(VerticalHold.TurnPull, output, 1e-5f);
        }

        [Fact]
        public void NoTime_ChangesNothing()
        {
            _hold.Reset(1000f, 0f);
            float output = Hold(900f);


            // A dt of 0 with a different altitude, vertical speed and task returns the previous
            // output and leaves the 1000 target.
            Assert.Equal(output, _hold.Update(0f, 0f, 120f, 120f, 20f, 0f, 1f, false, VerticalTask.Track, 5000f, 0f, 0f));
            Assert.Equal(1000f, _hold.Target);
        }

        /// <summary>
        /// The 0.25 at 240 m/s fits (120 / speed)², or 1 at 120 m/s; that formula would give 16 at
        /// 30 m/s and 0.0144 at 1000 m/s, where the cases expect MaxScale and MinScale.
        /// </summary>
        [Theory]
        [InlineData(30f, VerticalHold.MaxScale)]
        [InlineData(240f, 0.25f)]
        [InlineData(1000f, VerticalHold.MinScale)]
        public void Authority_ScalesWithTheInverseSquareOfSpeed(float speed, float scale) =>
            Assert.Equal(scale, VerticalHold.ScaleFor(speed), 1e-5f);
    }
}
