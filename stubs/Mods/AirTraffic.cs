// Stand-in for the Air Traffic mod: a plug-in that publishes its traffic for maps.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AirTrafficMod
{
    [BepInPlugin("jalteria.sp2.airtraffic", "Air Traffic", "1.0.0")]
    public class AirTrafficPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The traffic, set by the host: positions in the floating-origin frame, headings in compass
        /// degrees, craft the real craft in the scene or null.
        /// </summary>
        public static List<(string name, string kind, Vector3 position, float heading, bool parked, UnityEngine.Object craft)> Traffic { get; set; } =
            new List<(string name, string kind, Vector3 position, float heading, bool parked, UnityEngine.Object craft)>();

        public static Func<IEnumerable<(string name, string kind, Vector3 position, float heading, bool parked, UnityEngine.Object craft)>> MapTraffic = () => Traffic;
    }
}
