using Assets.Scripts;
using UnityEngine;

namespace FlightMap
{
    internal static class Geo
    {
        /// <summary>Compass bearing (0 = north, degrees clockwise) to a frame-space vector.</summary>
        public static Vector3 HeadingToVector(float headingDegrees)
        {
            var r = headingDegrees * Mathf.Deg2Rad;
            // x is east (sin) and z is north (cos): 90° gives (1,0,0).
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        public static float VectorToHeading(Vector3 v)
            => NormalizeHeading(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg);

        public static float NormalizeHeading(float degrees)
            => ((degrees % 360f) + 360f) % 360f;

        public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public static Vector3 Right(Vector3 flatDirection)
            => new Vector3(flatDirection.z, 0f, -flatDirection.x);

        /// <summary>Floating-origin frame back to absolute (true Unity) world space.</summary>
        public static Vector3 ToAbsolute(Vector3 framePosition)
            => framePosition + GameWorld.Instance.FloatingOriginOffset;

        /// <summary>Absolute world space into the current floating-origin frame.</summary>
        public static Vector3 ToFrame(Vector3 absolutePosition)
            => absolutePosition - GameWorld.Instance.FloatingOriginOffset;

        /// <summary>The ocean plane's altitude in the floating-origin frame, 0 without
        /// a game world.</summary>
        public static float SeaLevel => GameWorld.Instance?.SeaLevel ?? 0f;

        public static string Distance(float metres)
        {
            // 10 km and over has no decimals, 1–10 km has one. 12345 gives "12 km", 1234 gives
            // "1.2 km", and 850 gives "850 m".
            if (metres >= 10000f) return $"{metres / 1000f:F0} km";
            if (metres >= 1000f) return $"{metres / 1000f:F1} km";
            return $"{metres:F0} m";
        }
    }
}
