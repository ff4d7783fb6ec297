/*
 * Plans a flight to a runway end and follows it. Route lays out waypoints: a climb-out leg or a
 * short lead-in, then an optional downwind, an intercept, the intermediate fix, the final fix and
 * the touchdown aim point. It joins them into one TrackPath of Dubins turns and lines, then fits a
 * climb, cruise and descent profile that ends on a 3° glide slope. Update moves Progress along
 * that path, and RouteMonitor times deviations from it, returning a text reason once one persists.
 * RouteControlSystem feeds roll and pitch into the game's fly-to-location AI from RouteAutopilot
 * and LateralGuidance, and a Harmony prefix holds back the escape menu when escape belongs to the
 * map.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight.AI.ControlFunctions;
using Assets.Scripts.Flight.AI.ControlSystems;
using Assets.Scripts.Flight.UI;
using HarmonyLib;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Returning false from a Harmony prefix skips ToggleMenu. If the map check throws, returning
    /// true lets the menu toggle as usual.
    /// </summary>
    [HarmonyPatch(typeof(FlightUIScript), "ToggleMenu")]
    internal static class EscapeMenuPatch
    {
        private static bool Prefix()
        {
            try { return !Plugin.EscapeIsForMap(); }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// PathDistance is the distance along Route.Path at which the waypoint is reached. Position.y
    /// stays 0 until the vertical profile is planned.
    /// </summary>
    internal class Waypoint
    {
        public string Name;
        public Vector3 Position;
        public float Heading;
        public float PathDistance;
        public bool Marker;
    }

    internal sealed class RouteRequest
    {
        public RunwayEnd Destination;
        public Vector3 Start;
        public float StartHeading;
        public bool OnGround;
        public RunwayEnd Departure;
        public float CruiseAltitude;
        public float Speed;
        public float BankDegrees;

        /// <summary>
        /// A non-null ReplanReason is what makes Route.IsReplan true.
        /// </summary>
        public int ReplanCount;
        public string ReplanReason;
    }

    internal class Route
    {
        public const float GlideSlopeDegrees = 3f;
        public const float AimPointDistance = 300f;
        public const float InterceptAngle = 30f;
        public const float MaxDescentRate = 8f;
        public const float TakeoffRun = 800f;

        /// <summary>
        /// Path distance where the climb starts: TakeoffRun on the ground, 0 when airborne.
        /// </summary>
        private float _climbFrom;
        private float _fafAltitude;

        /// <summary>
        /// Subtracted only when formatting the capped-cruise warning.
        /// </summary>
        public static float SeaLevelForText;

        public RouteRequest Request { get; }
        public RunwayEnd Runway { get; }
        public RunwayEnd Departure => Request.Departure;

        public List<Waypoint> Waypoints { get; } = new List<Waypoint>();
        public TrackPath Path { get; } = new TrackPath();
        public int NextIndex { get; private set; }
        public float TurnRadius { get; }
        public float FinalLength { get; }

        public float PlannedSpeed { get; }
        public float BankDegrees { get; }
        /// <summary>
        /// r = v² / (g·tan bank), with bank clamped to 5–60°. At 100 m/s and 30° this gives 10000 /
        /// (9.81·0.577) ≈ 1766 m.
        /// </summary>
        public static float TurnRadiusFor(float speed, float bankDegrees) =>
            speed * speed / (9.81f * Mathf.Tan(Mathf.Clamp(bankDegrees, 5f, 60f) * Mathf.Deg2Rad));
        public float Progress { get; private set; }
        public float FinalStart { get; private set; }

        public float StartAltitude { get; }
        public float CruiseAltitude { get; private set; }
        public float ClimbGradient { get; }
        public float DescentGradient { get; }
        public float TopOfClimb { get; private set; } = -1f;
        public float TopOfDescent { get; private set; } = -1f;
        public float DescentEnd { get; private set; }
        public float FreezeFrom { get; private set; }
        public float FinalFixAltitude => _fafAltitude;
        public string ApproachKind { get; private set; }
        public List<string> Warnings { get; } = new List<string>();

        public Waypoint Next => NextIndex < Waypoints.Count ? Waypoints[NextIndex] : null;
        /// <summary>
        /// Both depend on the final fix and touchdown staying the last two entries, which AddMarker
        /// keeps by never inserting after the final fix.
        /// </summary>
        public Waypoint FinalFix => Waypoints[Waypoints.Count - 2];
        public Waypoint AimPoint => Waypoints[Waypoints.Count - 1];
        public bool OnFinal => NextIndex >= Waypoints.Count - 1;
        public bool Complete => NextIndex >= Waypoints.Count;
        public bool IsReplan => Request.ReplanReason != null;
        /// <summary>
        /// Past FreezeFrom, RouteMonitor stops reporting deviations.
        /// </summary>
        public bool Frozen => Progress >= FreezeFrom;

        public Route(RouteRequest request)
        {
            Request = request;
            Runway = request.Destination;
            PlannedSpeed = Mathf.Max(request.Speed, 30f);
            BankDegrees = Mathf.Clamp(request.BankDegrees, 5f, 60f);
            float speed = PlannedSpeed;
            float radius = TurnRadius = TurnRadiusFor(speed, BankDegrees);

            // Roughly 60 s of flight, held between 6 and 20 km. At 80 m/s, 4800 becomes 6000. At
            // 150 m/s it is 9000.
            FinalLength = Mathf.Clamp(Mathf.Max(6000f, 60f * speed), 6000f, 20000f);
            const float angle = GlideSlopeDegrees * Mathf.Deg2Rad;
            StartAltitude = request.Start.y;
            // Metres gained per metre of path: the profile vertical speed divided by ground speed.
            ClimbGradient = VerticalHold.ProfileClimbVs(speed) / speed;
            // The shallower of the 3° slope (tan ≈ 0.052) and an 8 m/s sink. At 200 m/s, 8/200 =
            // 0.04 wins.
            DescentGradient = Mathf.Min(Mathf.Tan(angle), MaxDescentRate / speed);

            Vector3 runwayDirection = Runway.Direction;
            Vector3 runwayRight = Geo.Right(runwayDirection);
            var runwayHeading = Runway.HeadingDegrees;

            Vector3 aimPoint = Runway.Threshold + runwayDirection * AimPointDistance;
            Vector3 fixPoint = aimPoint - runwayDirection * FinalLength;
            // The final fix sits on the glide slope. A 6000 m final puts it about 314 m above the
            // aim point.
            var fafAltitude = aimPoint.y + Mathf.Tan(angle) * FinalLength;
            var interceptDistance = Mathf.Max(2000f, 15f * speed);
            Vector3 intersect = fixPoint - runwayDirection * interceptDistance;
            // Setback from the intermediate fix to where the intercept leg ends. With r = 1766 m
            // this is about 473 m. The intercept leg itself is at least 2000 m or 20 s of flight
            // longer.
            var base1Length = radius * Mathf.Tan(15f * Mathf.Deg2Rad);

            float base1Distance = base1Length + Mathf.Max(2000f, 20f * speed);

            Vector2 positionXZ = XZ(request.Start);
            var heading = Geo.NormalizeHeading(request.StartHeading);
            Vector2 direction = TrackPath.Dir(heading);

            if (request.OnGround)
            {
                // On the ground, the takeoff run plus at least 2500 m or 25 s of climb is flown
                // straight on the current heading. Its waypoint gets its PathDistance here, so the
                // Dubins loop below starts at index 1.
                float climbOutDistance = TakeoffRun + Mathf.Max(2500f, 25f * speed);
                Vector2 climbOut = positionXZ + direction * climbOutDistance;
                Add("Climb-out", new Vector3(climbOut.x, 0f, climbOut.y), heading);
                Path.AddLine(positionXZ, climbOut);
                Waypoints[0].PathDistance = Path.Length;
                positionXZ = climbOut;
                _climbFrom = TakeoffRun;
            }
            else
            {
                // In the air, a 2 s straight lead-in starts the first turn ahead of the craft.
                const float turnEntry = 2f;
                Vector2 turnEntryPoint = positionXZ + direction * (turnEntry * speed);
                Path.AddLine(positionXZ, turnEntryPoint);
                positionXZ = turnEntryPoint;
                _climbFrom = 0f;
            }

            Vector3 runwayEntry = new Vector3(positionXZ.x, 0f, positionXZ.y);
            // +1 when the entry point lies on the runway's right of the intermediate fix. The sign
            // decides the intercept heading and which side the downwind runs on.
            var side = Vector3.Dot(Geo.Flat(runwayEntry - intersect), runwayRight) >= 0f ? 1f : -1f;
            Vector3 base1Start = intersect - runwayDirection * base1Length;
            var interceptHeading = Geo.NormalizeHeading(runwayHeading - side * InterceptAngle);
            // Flying the intercept heading from this point runs through base1Distance and ends at
            // base1Start.
            Vector3 offsetTarget = base1Start - Geo.HeadingToVector(interceptHeading) * base1Distance;
            var interceptAtX = Geo.VectorToHeading(Geo.Flat(intersect - runwayEntry));
            float entryAlongRunway = Vector3.Dot(Geo.Flat(runwayEntry - intersect), runwayDirection);
            float entryAhead = Vector3.Dot(Geo.Flat(runwayEntry - aimPoint), runwayDirection);
            // Straight-in needs all three: the entry is more than base1Distance short of the
            // intermediate fix, the bearing to that fix is within 20° of the runway heading, and
            // the craft is heading within 100° of it.
            if (entryAlongRunway < -base1Distance &&
                Mathf.Abs(Mathf.DeltaAngle(interceptAtX, runwayHeading)) <= 20f &&
                Mathf.Abs(Mathf.DeltaAngle(heading, runwayHeading)) <= 100f)
            {
                ApproachKind = "straight-in";
            }
            else
            {
                // The downwind is offset sideways by the intercept leg's lateral span plus 2.2
                // turn radii, leaving room for the turns.
                float awayFromRunway = base1Distance * Mathf.Sin(InterceptAngle * Mathf.Deg2Rad) + 2.2f * radius;
                // A downwind on the reciprocal heading is used when the entry is less than 0.3
                // final lengths short of the aim point along the runway, that is abeam or beyond
                // it.
                if (entryAhead > -0.3f * FinalLength)
                {
                    Add("Downwind", aimPoint + side * runwayRight * awayFromRunway, runwayHeading + 180f);
                    ApproachKind = "downwind";
                }
                else
                {
                    ApproachKind = "intercept";
                }

                Add("Intercept", offsetTarget, interceptHeading);
            }

            Add("Intermediate fix", intersect, runwayHeading);
            Add("Final fix", fixPoint, runwayHeading);
            Add("Touchdown", aimPoint, runwayHeading);

            // Each waypoint except touchdown is reached by a Dubins curve from the previous
            // position and heading. The running Path.Length becomes its PathDistance.
            for (int i = request.OnGround ? 1 : 0; i < Waypoints.Count - 1; i++)
            {
                Waypoint wp = Waypoints[i];
                Path.AddDubins(positionXZ, heading, XZ(wp.Position), wp.Heading, radius);
                wp.PathDistance = Path.Length;
                positionXZ = XZ(wp.Position);
                heading = wp.Heading;
            }

            // The straight final from the final fix to the aim point starts here.
            FinalStart = Path.Length;
            Path.AddLine(positionXZ, XZ(aimPoint));
            AimPoint.PathDistance = Path.Length;

            // The descent must end by the intercept waypoint, or by the intermediate fix on a
            // straight-in. The intermediate fix is always added.
            Waypoint descentTarget = Find("Intercept") ?? Find("Intermediate fix");
            DescentEnd = descentTarget.PathDistance;
            // The earlier of 2 km before descent end and 8 km before the final, floored at 0. With
            // DescentEnd 20000 and FinalStart 26000, both give 18000.
            FreezeFrom = Mathf.Max(0f, Mathf.Min(DescentEnd - 2000f, FinalStart - 8000f));
            _fafAltitude = fafAltitude;
            PlanProfile(request.CruiseAltitude, fafAltitude);

            // The aim point keeps the runway elevation and the final fix gets the glide-slope
            // height. Earlier waypoints read the profile at their path distance.
            AimPoint.Position.y = aimPoint.y;
            FinalFix.Position.y = fafAltitude;
            for (int i = 0; i < Waypoints.Count - 2; i++)
                Waypoints[i].Position.y = ProfileAltitude(Waypoints[i].PathDistance);

            // When the two tops fall less than 500 m apart, one combined marker is shown.
            if (TopOfClimb > 0f && TopOfDescent > 0f && TopOfDescent - TopOfClimb < 500f)
            {
                AddMarker("Top of climb, then descend", TopOfDescent);
            }
            else
            {
                if (TopOfClimb > 0f)
                    AddMarker("Top of climb", TopOfClimb);
                if (TopOfDescent > 0f)
                    AddMarker("Top of descent", TopOfDescent);
            }

            if (Runway.LengthEstimated)
                Warnings.Add("this runway's far end is estimated (the game has no start location there)");
        }

        private void PlanProfile(float requested, float fafAltitude)
        {
            float start = StartAltitude;
            float cruise = Mathf.Max(requested, fafAltitude);
            float climb = ClimbGradient;
            float descent = DescentGradient;
            if (start <= cruise)
            {
                // The path distance where the climb line start + climb·(s − climbFrom) meets the
                // descent line faf + descent·(DescentEnd − s). Solving for s gives this fraction.
                float meet = (fafAltitude + descent * DescentEnd - start + climb * _climbFrom) / (climb + descent);
                float reachable = start + climb * Mathf.Max(0f, meet - _climbFrom);
                // If the two lines meet below the cruise, the cruise is capped at that peak, but
                // never below the start or final fix height. A warning is added when more than 50
                // m is cut.
                if (reachable < cruise - 1f)
                {
                    float capped = Mathf.Max(reachable, Mathf.Max(start, fafAltitude));
                    if (requested - capped > 50f)
                        Warnings.Add($"short route: cruise capped at {capped - SeaLevelForText:F0} m");
                    cruise = capped;
                }
            }
            CruiseAltitude = cruise;
            if (start < cruise - 30f)
                TopOfClimb = _climbFrom + (cruise - start) / climb;
            if (cruise > fafAltitude + 30f)
                TopOfDescent = DescentEnd - (cruise - fafAltitude) / descent;
            if (TopOfClimb > 0f && TopOfDescent > 0f && TopOfDescent < TopOfClimb)
                TopOfDescent = TopOfClimb;
            // The start is above the descent line taken back to distance 0.
            if (start > fafAltitude + descent * DescentEnd + 50f)
                Warnings.Add("starting too high to get down to the final fix in time: descend early");
        }

        public void Update(Vector3 craftPosition, bool onGround = false)
        {
            // The search stays from 300 m behind to 3 km ahead of the last progress, so a crossing
            // part of the path can't capture it. On the ground it opens back to 0.
            Progress = Path.Closest(XZ(craftPosition), onGround ? 0f : Progress - 300f, Progress + 3000f);
            while (!Complete)
            {
                // Waypoints count as passed 30 m early, or 150 m for touchdown. Several can pass
                // in one call.
                float adv = OnFinal ? 150f : 30f;
                if (Progress >= Next.PathDistance - adv) NextIndex++;
                else break;
            }
        }
        public Vector3 PointAt(float s) { Vector2 p = Path.PositionAt(s); return new Vector3(p.x, 0f, p.y); }
        /// <summary>
        /// Aim height plus tan 3° times the remaining path distance. Past the aim point it stays at
        /// aim height.
        /// </summary>
        public float GlideSlopeAltitudeAlong(float s) => AimPoint.Position.y + Mathf.Tan(GlideSlopeDegrees * Mathf.Deg2Rad) * Mathf.Max(0f, AimPoint.PathDistance - s);
        public float ProfileAltitude(float s)
        {
            if (s >= FinalStart) return GlideSlopeAltitudeAlong(s);
            // Before the final: a climb ramp capped at cruise, or a descent ramp floored at cruise
            // when the start is above it. Either is then held under the descent line.
            float top = StartAltitude <= CruiseAltitude ? Mathf.Min(StartAltitude + ClimbGradient * Mathf.Max(0f, s - _climbFrom), CruiseAltitude) : Mathf.Max(StartAltitude - DescentGradient * s, CruiseAltitude);
            return Mathf.Min(top, DescentLineAt(s));
        }

        /// <summary>
        /// Rises backward from the final fix height at DescentEnd. After DescentEnd it is flat at
        /// that height.
        /// </summary>
        public float DescentLineAt(float s) => FinalFixAltitude + DescentGradient * Mathf.Max(0f, DescentEnd - s);

        public float CrossTrack(Vector3 craftPosition)
        {
            // Signed offset from the path point at Progress, measured along TrackPath.RightOf of
            // the path direction there.
            return Vector2.Dot(
                XZ(craftPosition) - Path.PositionAt(Progress),
                TrackPath.RightOf(TrackPath.Dir(Path.HeadingAt(Progress))));
        }

        public float DistanceTo(Waypoint wp) => Mathf.Max(0f, wp.PathDistance - Progress);
        /// <summary>
        /// The 300 m aim-point setback is removed to give distance to the threshold.
        /// </summary>
        public float DistanceToThreshold => Mathf.Max(0f, AimPoint.PathDistance - AimPointDistance - Progress);

        public float GlideSlopeAltitudeAt(Vector3 craftPosition)
        {
            // Unlike GlideSlopeAltitudeAlong, this uses straight distance along the runway axis,
            // not path distance.
            float downrange = Vector3.Dot(Geo.Flat(AimPoint.Position - craftPosition), Runway.Direction);
            return AimPoint.Position.y + Mathf.Tan(GlideSlopeDegrees * Mathf.Deg2Rad) * Mathf.Max(0f, downrange);
        }

        public float CentrelineOffset(Vector3 craftPosition) =>
            Vector3.Dot(Geo.Flat(craftPosition - AimPoint.Position), Geo.Right(Runway.Direction));

        public float DistanceToAimPoint(Vector3 craftPosition) =>
            Vector3.Dot(Geo.Flat(AimPoint.Position - craftPosition), Runway.Direction);

        private Waypoint Find(string name) =>
            Waypoints.Find(w => w.Name == name);

        private void AddMarker(string name, float s)
        {
            Vector2 position = Path.PositionAt(s);
            Waypoint marker = new Waypoint
            {
                Name = name,
                Position = new Vector3(position.x, CruiseAltitude, position.y),
                Heading = Path.HeadingAt(s),
                PathDistance = s,
                Marker = true
            };
            // Goes before the first waypoint beyond s. Markers past every waypoint, or past the
            // final fix, are dropped.
            int before = Waypoints.FindIndex(w => w.PathDistance > s);
            if (before < 0 || before > Waypoints.Count - 2) return;
            Waypoints.Insert(before, marker);
        }

        private void Add(string name, Vector3 position, float heading) =>
            Waypoints.Add(new Waypoint
            {
                Name = name,
                Position = new Vector3(position.x, 0f, position.z),
                Heading = Geo.NormalizeHeading(heading)
            });

        private static Vector2 XZ(Vector3 v) => new Vector2(v.x, v.z);

    }

    /// <summary>
    /// Each timer adds dt while its condition holds and resets as soon as it lapses. Check reports
    /// the first timer over its limit, in fixed order, and only once MinInterval has passed since
    /// Planned.
    /// </summary>
    internal sealed class RouteMonitor
    {
        public const float MinInterval = 20f;
        private float _offTrack;
        private float _headingAway;
        private float _fast;
        private float _low;
        private float _lastPlanned = -1000f;

        /// <summary>
        /// Call on each new plan: it starts the quiet interval and clears every timer.
        /// </summary>
        public void Planned(float time)
        {
            _lastPlanned = time;
            _offTrack = _headingAway = _fast = _low = 0f;
        }

        /// <summary>
        /// Half a turn radius, kept within 800–3000 m. r = 1766 m gives 883 m.
        /// </summary>
        public static float OffTrackLimit(Route route) => Mathf.Clamp(0.5f * route.TurnRadius, 800f, 3000f);

        public string Check(Route route, Vector3 position, float track, float speed, float verticalSpeed, bool onGround, float time, float dt)
        {
            // With nothing to watch, timers reset so stale time doesn't carry over.
            if (route == null || route.Complete || onGround || route.Frozen)
            {
                _offTrack = _headingAway = _fast = _low = 0f;
                return null;
            }
            float offTrack = Mathf.Abs(route.CrossTrack(position));
            float expected = route.Path.HeadingAt(route.Progress);
            float awayFromTrack = Mathf.Abs(Mathf.DeltaAngle(track, expected));
            _offTrack = offTrack > OffTrackLimit(route) ? _offTrack + dt : 0f;
            _headingAway = awayFromTrack > 70f && offTrack > 300f && speed > 20f ? _headingAway + dt : 0f;
            _fast = speed > route.PlannedSpeed * 1.2f ? _fast + dt : 0f;
            bool climbing = route.TopOfClimb > 0f && route.Progress < route.TopOfClimb;
            // Counts only before top of climb, while still climbing faster than 1 m/s, and more
            // than 400 m below the profile.
            _low = climbing && verticalSpeed > 1f && position.y < route.ProfileAltitude(route.Progress) - 400f ? _low + dt : 0f;

            // Timers keep running through the quiet interval, so a reason can fire as soon as it
            // ends.
            if (time - _lastPlanned < MinInterval) return null;
            if (_offTrack > 3f)
                return $"{offTrack / 1000f:F1} km off the track";
            if (_headingAway > 5f)
                return $"heading {awayFromTrack:F0}° away from the track";
            if (_fast > 10f)
                return $"flying {speed:F0} m/s, faster than the {route.PlannedSpeed:F0} m/s planned (turns resized)";
            // Also needs 60 s since planning, giving the climb time to start.
            if (_low > 15f && time - _lastPlanned > 60f)
                return "still climbing, well below the planned climb";
            return null;
        }
    }

    internal class RouteControlSystem : AiCsFlyToLocation<AiCfFlyToLocation>
    {
        /// <summary>
        /// Hold the most recent outputs so other code can read them.
        /// </summary>
        public static float LastRoll;
        public static float LastPitch;
        public static float LastBank;

        private bool TryReadAttitude(out float bank, out float rollRate)
        {
            bank = rollRate = 0f;
            AircraftScript script = AiControlledAircraft?.AiAircraftScript;
            Transform oc = script != null ? script.OrientedCenterOfMassRigidBodies : null;
            if (oc == null) return false;
            // Uses the world-up parts of the body axes. Wings level gives 0, right wing down gives
            // a positive value, and atan2 keeps the full ±180° range.
            bank = Mathf.Atan2(-oc.right.y, oc.up.y) * Mathf.Rad2Deg;
            Rigidbody rb = AiControlledAircraft.AiRigidbody;
            // Spin about the body's forward axis in degrees per second, negated. It stays 0
            // without a rigidbody.
            if (rb != null) rollRate = -Vector3.Dot(rb.angularVelocity, oc.forward) * Mathf.Rad2Deg;
            return true;
        }

        public override float GetRoll()
        {
            try
            {
                if (TryReadAttitude(out float bank, out float rollRate))
                {
                    // With the autopilot off, the command is wings level.
                    float command = RouteAutopilot.Active ? RouteAutopilot.BankCommand : 0f;
                    LastBank = bank;
                    LastRoll = LateralGuidance.RollInput(command, bank, rollRate);
                    return LastRoll;
                }
            }
            catch (Exception)
            {
                // Fall back to the game's own roll law below.
            }

            // The game's roll is clamped to ±1, and NaN becomes 0.
            float pilotRoll = base.GetRoll();
            if (!float.IsNaN(pilotRoll)) return Mathf.Clamp(pilotRoll, -1f, 1f);
            return 0f;
        }

        public override float GetPitch()
        {
            float pilot = RouteAutopilot.PilotPitchInput();
            try
            {
                if (Mathf.Abs(pilot) > RouteAutopilot.PilotPitchDeadzone) RouteAutopilot.NotePilotPitch();
                // The pilot's input is added to the held pitch, so the pilot can always push
                // through it. Input beyond the deadzone is reported first.
                float pitch = pilot + RouteAutopilot.HoldPitch;
                LastPitch = float.IsNaN(pitch) ? Mathf.Clamp(pilot, -1f, 1f) : Mathf.Clamp(pitch, -1f, 1f);
            }
            catch (Exception)
            {
                LastPitch = Mathf.Clamp(pilot, -1f, 1f);
            }
            return LastPitch;
        }

        /// <summary>
        /// Yaw is never commanded.
        /// </summary>
        public override float GetYaw() => 0f;

        public override bool LandingGearDown()
        {
            // Approach mode forces the gear down. Otherwise the craft's own gear control is
            // followed, or the base behaviour when there are no controls.
            if (RouteAutopilot.Mode == AutopilotMode.Approach) return true;
            AircraftScript script = AiControlledAircraft?.AiAircraftScript;
            return script != null && script.Controls != null ? script.Controls.LandingGearDown : base.LandingGearDown();
        }
    }
}
