using UnityEngine;

namespace FlightMap
{
    internal enum VerticalTask { Hold, Climb, Track }

    // Altitude hold. The altitude loop is kept apart from the vertical-speed loop:
    // altitude sets a VSR, and the VSR is rate-limited into a *reference*. That is a
    // smooth path whose slope is the commanded acceleration. Everything below it works
    // against that reference: the PID, the pitch-rate feed-forward and the integrator.
    //
    // The PID's integrator is held at zero while idle.
    internal class VerticalHold
    {
        // The speed at which authority is unity and the gains are as tuned. Authority
        // scales with the inverse square of equivalent airspeed, clamped to
        // [MinScale, MaxScale].
        public const float RefSpeed = 120f;
        public const float MinScale = 0.08f;
        public const float MaxScale = 4f;

        // The floor on what the integral term is scaled by.
        public const float IntegralScaleFloor = 0.35f;

        // Vertical speed above which an engagement starts in settling mode.
        public const float EngageSettleVs = 5f;

        // The altitude constant. The outer loop outputs a capped VSR.
        public const float Kh = 0.12f;

        // The reference's commanded acceleration, in m/s per second.
        public const float MaxAccel = 1.5f;

        // Pitch command per unit of turn load, added to the pitch command as a feed-forward.
        public const float TurnPull = 0.25f;

        // Authority.
        public const float Authority = 0.5f;

        // How fast the pitch command may move.
        public const float Slew = 0.5f;

        // Time constant of the vertical speed filter.
        public const float VsFilter = 0.15f;

        // How fast the filtered acceleration follows speed * pitchRate.
        public const float AccelFilter = 0.4f;

        // Vertical speed below which the hold captures, and how long it may settle.
        public const float CaptureVs = 1.0f;
        public const float SettleTimeout = 60f;

        // State.
        public float Target { get; private set; }
        public float VsTarget { get; private set; }
        public float VsRef { get; private set; }
        public float VsFiltered { get; private set; }
        public float AccelFiltered { get; private set; }
        public float Integrator { get; private set; }
        public float Output { get; private set; }

        // How long the integrator has been near its limit.
        public float SaturatedFor { get; private set; }
        public bool Settling { get; private set; } = true;
        public float Scale { get; private set; } = 1.0f;
        public bool JustCaptured { get; private set; }

        // Kd acts on the *change* in the reference - the demand - less the aircraft's
        // filtered acceleration.
        public const float Kp = 0.10f;
        public const float Kd = 0.04f;
        public const float Ki = 0.010f;

        public void Reset(float altitude, float vs)
        {
            Target = altitude;
            VsFiltered = VsRef = vs;
            VsTarget = 0f;
            AccelFiltered = 0f;
            Integrator = 0f;
            Output = 0f;
            SaturatedFor = 0f;
            Settling = Mathf.Abs(vs) > EngageSettleVs;
            _settleTime = 0f;
            JustCaptured = false;
        }

        // Hold a new altitude: back into altitude mode and a fresh settle.
        public void Resettle(float altitude)
        {
            Settling = true;
            _settleTime = 0f;
            Target = altitude;
        }

        private float _settleTime;

        // Gain scale for the given equivalent airspeed.
        public static float ScaleFor(float equivalentAirspeed)
        {
            // Airspeed is floored at 20 so the ratio stays finite at zero. At 60 the ratio is 2
            // and the square 4 hits MaxScale; at 240 it gives 0.25; MinScale is reached near 424.
            float ratio = RefSpeed / Mathf.Max(equivalentAirspeed, 20f);
            return Mathf.Clamp(ratio * ratio, MinScale, MaxScale);
        }

        // The cap on the VSR the altitude loop may ask for.
        public static float MaxVs(float speed)
        {
            // At speed 200 this gives 3 m/s. It is floored at 2 below about 133 and capped at 6
            // from 400.
            return Mathf.Clamp(speed * 0.015f, 2f, 6f);
        }

        // The climb rate over a programmed climb.
        public static float ProfileClimbVs(float speed)
        {
            // At speed 100 this gives 6 m/s, within the band of 4 to 12.
            return Mathf.Clamp(speed * 0.06f, 4f, 12f);
        }

        // The climb rate for a commanded climb.
        public static float ClimbVs(float speed)
        {
            // At speed 150 this gives 6 m/s, within the band of 4 to 10.
            return Mathf.Clamp(speed * 0.04f, 4f, 10f);
        }

        // The filtered vertical speed and acceleration: the acceleration is the
        // aircraft's speed times its pitch rate.
        private void Measure(float dt, float vs, float speed, float pitchRate)
        {
            // Min(1, ...) makes a tick longer than the time constant snap to the input instead of
            // overshooting it.
            VsFiltered += (vs - VsFiltered) * Mathf.Min(1f, dt / VsFilter);
            AccelFiltered += (speed * pitchRate - AccelFiltered) * Mathf.Min(1f, dt / AccelFilter);
        }

        // Standing off. The loop keeps measuring, holds the reference on the aircraft's
        // vertical speed and the integrator at zero, and feeds forward only the turn pull.
        public float Idle(float dt, float speed, float equivalentAirspeed, float vs, float pitchRate, float turnLoad, float stallGuard)
        {
            JustCaptured = false;
            // A zero or negative tick changes no state and returns the last command.
            if (dt <= 0f)
            {
                return Output;
            }

            Measure(dt, vs, speed, pitchRate);
            Scale = ScaleFor(equivalentAirspeed);
            VsRef = VsFiltered;
            VsTarget = 0f;
            Integrator = 0f;
            SaturatedFor = 0f;
            Settling = true;
            _settleTime = 0f;
            float ff = Mathf.Clamp(Scale * TurnPull * turnLoad, -Authority, Authority);
            // Only nose-up feed-forward is scaled by the stall guard.
            if (ff > 0f) ff *= stallGuard;
            // At 0.5 per second, a full swing from -0.5 to 0.5 takes 2 s.
            Output = Mathf.MoveTowards(Output, ff, Slew * dt);
            return Output;
        }

        // The full update. `task' selects what the outer loop is doing this tick.
        public float Update(float dt, float altitude, float speed, float equivalentAirspeed,
            float vs, float pitchRate, float stallGuard, bool pilotActive,
            VerticalTask task, float trackAltitude, float trackRate, float turnLoad)
        {
            JustCaptured = false;
            // This guard also keeps demandRate from dividing by zero.
            if (dt <= 0f)
            {
                return Output;
            }

            Measure(dt, vs, speed, pitchRate);

            float scale = Scale = ScaleFor(equivalentAirspeed);
            float commanded = 0f;
            float proportional = 0f;

            if (pilotActive)
            {
                // The pilot is flying: stay out of it and put the reference exactly
                // where the next autonomous tick needs it.
                VsRef = VsFiltered;
                VsTarget = VsFiltered;
                // Re-targeting every tick means the hold settles from wherever the pilot leaves
                // it.
                Resettle(altitude);
            }
            else
            {
                float maxVs = MaxVs(speed);
                if (task == VerticalTask.Climb)
                {
                    commanded = ClimbVs(speed);
                    // The target follows the aircraft during the climb, so the hold settles when
                    // the climb ends.
                    Resettle(altitude);
                }
                else if (task == VerticalTask.Track)
                {
                    Settling = false;
                    Target = trackAltitude;
                    // A 50 m error gives 6 m/s before the clamp to maxVs.
                    commanded = trackRate + Mathf.Clamp((Target - altitude) * Kh, -maxVs, maxVs);
                }
                else if (Settling)
                {
                    // Capture once the reference has come to rest and the aircraft has
                    // stopped climbing or sinking, or when the settle times out.
                    commanded = 0f;
                    _settleTime += dt;
                    // An exact comparison works because MoveTowards lands exactly on 0 once within
                    // one step.
                    if ((VsRef == 0f && Mathf.Abs(VsFiltered) < CaptureVs) || _settleTime > SettleTimeout)
                    {
                        // Capture where the aircraft is, not where it was asked to be.
                        Settling = false;
                        Target = altitude;
                        JustCaptured = true;
                    }
                }
                else
                {
                    // A 10 m error asks for 1.2 m/s.
                    commanded = Mathf.Clamp((Target - altitude) * Kh, -maxVs, maxVs);
                }

                VsTarget = commanded;
                float refBefore = VsRef;
                // Going from 0 to 6 m/s takes 4 s at 1.5 m/s².
                VsRef = Mathf.MoveTowards(VsRef, commanded, MaxAccel * dt);
                // This is ±MaxAccel while ramping, smaller on the last step and zero at rest.
                float demandRate = (VsRef - refBefore) / dt;
                float vsError = VsRef - VsFiltered;
                proportional = scale * (Kp * vsError + Kd * (demandRate - AccelFiltered));
                // The floor keeps the integrator working at high speed, where scale can fall to
                // 0.08.
                float integral = Mathf.Max(scale, IntegralScaleFloor) * Ki * vsError * dt;
                float would = Integrator + proportional;
                // Integration is skipped if it would push further past ±0.5, or push nose-up while
                // the stall guard is active.
                if ((would < 0.5f || integral <= 0f) &&
                    (would > -0.5f || integral >= 0f) &&
                    (integral <= 0f || stallGuard >= 0.99f))
                {
                    Integrator = Mathf.Clamp(Integrator + integral, -0.5f, 0.5f);
                }
            }

            // 0.48 is just inside the integrator clamp of ±0.5.
            SaturatedFor = Mathf.Abs(Integrator) > 0.48f
                ? SaturatedFor + dt : 0f;
            float comp = Mathf.Clamp(Integrator + proportional + scale * TurnPull * turnLoad,
                -Authority, Authority);
            // The guard is applied after the clamp, so it also cuts a full nose-up command.
            if (comp > 0f) comp *= stallGuard;
            Output = Mathf.MoveTowards(Output, comp, Slew * dt);
            return Output;
        }
    }
}
