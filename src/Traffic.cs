using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FlightMap
{
    internal enum TrafficKind { Player, Ai, Parked, Airliner, LightAircraft, Balloon, Helicopter }

    /// <summary>Another craft on the maps.</summary>
    internal class TrafficContact
    {
        public string Name;

        /// <summary>Absolute world position.</summary>
        public Vector3 Position;

        public float HeadingDegrees;
        public TrafficKind Kind;

        /// <summary>Nobody flies it: a parked craft in the scene or Air Traffic's parked aircraft.</summary>
        public bool Parked;

        /// <summary>The craft in the scene, if any.</summary>
        public UnityEngine.Object Craft;
    }

    /// <summary>
    /// The other crafts the maps draw: the scene's crafts other than the local player's, plus the
    /// Air Traffic mod's traffic when that mod is loaded. Rebuilt every frame while a map needs it.
    /// </summary>
    internal static class Traffic
    {
        private const string AirTrafficGuid = "jalteria.sp2.airtraffic";

        public static readonly List<TrafficContact> Contacts = new List<TrafficContact>();

        /// <summary>Latches: after one failure the mod is not read again. Clear does not reset it.</summary>
        private static bool _airTrafficFailed;

        public static void Clear() => Contacts.Clear();

        public static void Tick(FlightSceneScript scene, bool needed, Vector3? focus, float radius)
        {
            Contacts.Clear();
            if (!needed) return;

            var local = scene.LocalPlayer == null ? null : scene.LocalPlayer.Aircraft;
            float range = Plugin.PlayerRange.Value * 1000f;
            foreach (var craft in UnityEngine.Object.FindObjectsByType<AircraftScript>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (craft == local) continue;
                var player = scene.Players.FirstOrDefault(p => p.Aircraft == craft);
                var kind = player != null ? TrafficKind.Player
                    : craft.GetComponent<AiControlledAircraftScript>() != null ? TrafficKind.Ai
                    : TrafficKind.Parked;
                if (!(kind == TrafficKind.Player ? Plugin.ShowPlayers.Value
                    : kind == TrafficKind.Ai ? Plugin.ShowAi.Value : Plugin.ShowParked.Value)) continue;
                var position = craft.GlobalPosition;
                // The range limits players' and parked crafts only; without a focus it keeps all.
                if (kind != TrafficKind.Ai && range > 0f && focus.HasValue && FlatDistance(position, focus.Value) > range) continue;
                // Below 5 m/s the velocity gives no usable direction, so the nose stands in, as
                // for the own craft.
                var velocity = craft.Velocity;
                var forward = Geo.Flat(velocity).magnitude > 5f ? velocity
                    : craft.MainCockpit != null ? craft.MainCockpit.transform.forward : craft.transform.forward;
                Contacts.Add(new TrafficContact
                {
                    Name = player != null ? player.Name : craft.name,
                    Position = position,
                    HeadingDegrees = Geo.VectorToHeading(forward),
                    Kind = kind,
                    Parked = kind == TrafficKind.Parked,
                    Craft = craft,
                });
            }

            foreach (var t in ReadAirTraffic())
            {
                var kind = t.kind switch
                {
                    "airliner" or "overflight" or "bizjet" or "turboprop" => TrafficKind.Airliner,
                    "light" or "blimp" => TrafficKind.LightAircraft,
                    "balloon" => TrafficKind.Balloon,
                    "helicopter" => TrafficKind.Helicopter,
                    _ => (TrafficKind?)null,
                };
                // An unknown kind leaves its real craft's own contact alone. Otherwise the mod's contact
                // stands in for it, so it is not drawn twice, and a filter that hides the kind hides both.
                if (kind == null) continue;
                if (t.craft != null) Contacts.RemoveAll(c => c.Craft == t.craft);
                bool shown = kind == TrafficKind.Airliner ? Plugin.ShowAirliners.Value
                    : kind == TrafficKind.Helicopter ? Plugin.ShowHelicopters.Value
                    : Plugin.ShowSmallAircraft.Value;
                if (!shown || (t.parked && !Plugin.ShowParked.Value)) continue;
                Contacts.Add(new TrafficContact
                {
                    Name = t.name,
                    // The mod gives positions in the floating-origin frame.
                    Position = Geo.ToAbsolute(t.position),
                    HeadingDegrees = t.heading,
                    Kind = kind.Value,
                    Parked = t.parked,
                    Craft = t.craft,
                });
            }

            if (radius > 0f && focus.HasValue)
                Contacts.RemoveAll(c => FlatDistance(c.Position, focus.Value) > radius);
        }

        private static float FlatDistance(Vector3 a, Vector3 b) => Geo.Flat(a - b).magnitude;

        /// <summary>
        /// The Air Traffic mod's traffic, read by reflection so the plug-in does not depend on the
        /// mod. Empty when the mod is not loaded or reading it has failed.
        /// </summary>
        private static IEnumerable<(string name, string kind, Vector3 position, float heading, bool parked, UnityEngine.Object craft)> ReadAirTraffic()
        {
            var none = Enumerable.Empty<(string, string, Vector3, float, bool, UnityEngine.Object)>();
            if (_airTrafficFailed || !Chainloader.PluginInfos.TryGetValue(AirTrafficGuid, out var info) || info?.Instance == null)
                return none;
            try
            {
                var field = info.Instance.GetType().GetField("MapTraffic", BindingFlags.Public | BindingFlags.Static);
                var source = (Func<IEnumerable<(string, string, Vector3, float, bool, UnityEngine.Object)>>)field.GetValue(null);
                // Enumerated here, so a failure while listing is caught too.
                return source == null ? none : source().ToList();
            }
            catch (Exception e)
            {
                _airTrafficFailed = true;
                Plugin.Log.LogWarning("Flight Map: can't read the Air Traffic mod's traffic (" +
                    e.GetType().Name + ": " + e.Message + "); its traffic is left off the map.");
                return none;
            }
        }
    }
}
