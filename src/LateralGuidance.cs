using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Enroute bank steering along a <see cref="TrackPath"/>. The commanded course
    /// leads the centreline by an intercept angle that grows with cross-track error,
    /// capped at <see cref="MaxIntercept"/>, with a slow clamped integral near the leg
    /// that removes steady-state bias. The bank command is a turn feedforward from
    /// the path's curvature ahead plus a proportional term on the error between the
    /// ground track and that course.
    /// </summary>
    internal class LateralGuidance
    {
        /// <summary>Max intercept angle (degrees off the centreline) — the command ceiling.</summary>
        public const float MaxIntercept = 30f;

        /// <summary>Course gain on cross-track error.</summary>
        public const float CourseGain = 1f;

        /// <summary>Cross-track integral gain, per second.</summary>
        public const float IntegralGain = 0.04f;

        /// <summary>Integral bound, metres.</summary>
        public const float IntegralLimit = 120f;

        /// <summary>
        /// Accumulated cross-track bias in metres, added to the error before the intercept angle is
        /// formed.
        /// </summary>
        private float _integral;

        /// <summary>Cross-track error of the last update, metres (positive = right of the leg).</summary>
        public float CrossTrack { get; private set; }

        /// <summary>The course the last update commanded (absolute compass degrees).</summary>
        public float CourseCommand { get; private set; }

        /// <summary>The bank the last update commanded.</summary>
        public float BankCommand { get; private set; }

        /// <summary>The turn curvature at the commanded bank, 1/m (signed).</summary>
        public float TurnCurvature { get; private set; }

        public void Reset() => _integral = 0f;

        /// <summary>
        /// One enroute guidance step; returns the bank command and leaves the
        /// course command on <see cref="CourseCommand"/>.
        /// </summary>
        /// <param name="progress">Arc-length projection of the position onto the path (from the manager).</param>
        /// <param name="position">Horizontal position in the flying frame.</param>
        /// <param name="trackDegrees">Ground track, compass degrees.</param>
        /// <param name="speed">Ground speed, m/s (floored at 20).</param>
        /// <param name="dt">Frame time, s.</param>
        /// <param name="maxBank">Bank authority, degrees.</param>
        public float Update(TrackPath path, float progress, Vector2 position,
            float trackDegrees, float speed, float dt, float maxBank)
        {
            // The floor keeps the v² terms and the lookahead sane at low speed.
            var v = Mathf.Max(speed, 20f);
            var heading = path.HeadingAt(progress);
            var along = path.PositionAt(progress);
            var cross = Vector2.Dot(position - along, TrackPath.RightOf(TrackPath.Dir(heading)));
            // Past the end of the path, the error is taken from the endpoint across the final
            // heading.
            if (progress >= path.Length)
            {
                var endPoint = path.PositionAt(path.Length);
                cross = Vector2.Dot(position - endPoint, TrackPath.RightOf(TrackPath.Dir(heading)));
            }
            CrossTrack = cross;

            // the integral works only near the leg, else it decays
            if (Mathf.Abs(cross) < 150f)
                _integral = Mathf.Clamp(_integral + cross * dt * IntegralGain, -IntegralLimit, IntegralLimit);
            else
                _integral *= Mathf.Max(0f, 1f - dt * 0.5f);

            // The intercept is measured against 6 s of travel, at least 250 m. At 50 m/s, 100 m
            // right gives atan(100/300) ≈ 18°, negated to steer left. At 100 m/s, 600 m gives 45°,
            // capped at 30.
            var couple = Mathf.Max(250f, v * 6f);
            var interceptAngle = -Mathf.Clamp(Mathf.Atan2(cross + _integral, couple) * Mathf.Rad2Deg,
                -MaxIntercept, MaxIntercept);
            CourseCommand = heading + interceptAngle;

            // bank: turn feedforward from the curvature one second ahead plus a
            // proportional term on the track error to the commanded course
            var kappa = path.CurvatureAt(progress + v * 1f);
            // Coordinated-turn bank atan(v²κ/g). 60 m/s on a 2000 m radius gives atan(0.18) ≈ 10°.
            var feedforward = Mathf.Atan(v * v * kappa / 9.81f) * Mathf.Rad2Deg;
            var trackError = Mathf.DeltaAngle(trackDegrees, CourseCommand);
            // 1° of bank per degree of track error, then clamped to the bank authority.
            BankCommand = Mathf.Clamp(feedforward + 1.0f * trackError, -maxBank, maxBank);
            // The curvature the clamped bank actually flies, which is the inverse of the
            // feedforward formula.
            TurnCurvature = 9.81f * Mathf.Tan(BankCommand * Mathf.Deg2Rad) / (v * v);
            return BankCommand;
        }

        /// <summary>
        /// Bank controller: proportional on bank error with a roll-rate damper,
        /// output to the raw roll axis clamped to [-1, 1].
        /// </summary>
        public static float RollInput(float bankCommand, float bank, float rollRate)
            => Mathf.Clamp((bankCommand - bank) * 0.035f - rollRate * 0.012f, -1f, 1f);
    }
}
