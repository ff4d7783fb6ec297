/*
 * Exercises each job of the plug-in end to end by passing text commands to Run and then checking
 * the returned log, the config file on disk and the plug-in's static state. Most tests begin with
 * Flight, which builds the shared island with its two airports and the approaching craft, then
 * loads. Click and At only work once the full map is open with "key Home". FlyTo needs a current
 * Route. State carries from one Run call to the next within a test: the open map, the route, the
 * settings and the craft all persist, so the order of commands matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Levels;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FlightMap.Tests
{
    /// <summary>One test for each job of the plug-in, run as the game runs it through the host example.</summary>
    public class JobTests : HostTest
    {
        /// <summary>An island with two airports, and the craft flying towards it.</summary>
        private static readonly string[] Airports =
        {
            "island 0 0 100 12000",
            "start \"Alpha Airport 09\" -2500 -1000 100 90",
            "start \"Alpha Airport 27\" -500 -1000 100 270",
            "start \"Bravo Airfield 36\" 1500 800 100 0",
            "start \"Bravo Airfield 18\" 1500 2000 100 180",
            "craft -9000 -7000 800 45 90",
        };

        /// <summary>The airports, loaded, then more lines.</summary>
        private string Flight(params string[] more) => Run(Airports.Append("load").Concat(more).ToArray());

        /// <summary>Clicks the runway end on the open full map.</summary>
        private string Click(string end) => Run($"mouse down \"{end}\"", $"mouse up \"{end}\"");

        /// <summary>Where the runway end is on the open full map.</summary>
        private Vector2 At(string end)
        {
            // Reads the screen position that the mouse-move log reports for the runway end. Only
            // whole-number coordinates are matched, and they may be negative.
            var m = Regex.Match(Run($"mouse move \"{end}\""), @"is at (-?\d+),(-?\d+)");
            return new Vector2(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
        }

        /// <summary>
        /// Read again on every use, so after a replan it gives the new Route object, and after the
        /// route is cleared or completed it gives null.
        /// </summary>
        private static Route Route => Plugin.CurrentRoute;

        /// <summary>Puts the craft at path distance s of the route, flying along it at 90 m/s, right metres to its right
        /// and above metres over its profile, and runs a frame.</summary>
        private string FlyTo(float s, float right = 0f, float above = 0f)
        {
            // The path is two-dimensional, with its y holding world z, so p.y goes into the z of
            // the world position. The sideways offset is taken along Geo.Right of the heading
            // vector, so a positive right moves the craft to the right of the track.
            Vector2 p = Route.Path.PositionAt(s);
            float heading = Route.Path.HeadingAt(s);
            Vector3 at = new Vector3(p.x, 0f, p.y) + Geo.Right(Geo.HeadingToVector(heading)) * right;
            // Invariant formatting keeps a dot as the decimal separator whatever the culture, so
            // the host can parse the numbers. The altitude is the planned profile at s plus above,
            // the speed is fixed at 90, and "frames" lets the plug-in react.
            return Run(FormattableString.Invariant($"craft {at.x} {at.z} {Route.ProfileAltitude(s) + above} {heading} 90"), "frames");
        }

        [Fact]
        public void Loading()
        {
            // Loading alone checks three things: the version line in the log, the default minimap
            // key written to the config file, and a prefix that this plug-in's Harmony id has
            // placed on both game methods.
            string log = Run("load");

            Assert.Contains("Flight Map 0.6.2 loaded (game version host example).", log);
            Assert.Contains("MinimapKey = End", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
            // Harmony reports each patch's owner as the id that applied it, so this passes only if
            // the plug-in's own id patched both methods.
            foreach (var method in new[] { AccessTools.Method(typeof(LevelBase), "ToggleAutopilot"), AccessTools.Method(typeof(FlightUIScript), "ToggleMenu") })
                Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.owner == Plugin.Guid);
        }

        [Fact]
        public void OldInstallSettings()
        {
            // Writes a config file that has no SettingsVersion line and that contains a removed
            // key.
            string file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(file, "[Autopilot]\nManageThrottle = true\nCruiseAltitude = 1500\n");

            // On load the settings are migrated. ManageThrottle is forced back to false even
            // though the file says true, and AltitudeHold takes the follow-route value. The file
            // is then rewritten with SettingsVersion 5 and without CruiseAltitude.
            Run("load");

            Assert.False(Plugin.ManageThrottle.Value);
            Assert.Equal(Plugin.FollowRouteSetting, Plugin.AltitudeHold.Value);
            string text = File.ReadAllText(file);
            Assert.Contains("SettingsVersion = 5", text);
            Assert.Contains("ManageThrottle = false", text);
            Assert.DoesNotContain("CruiseAltitude", text);
        }

        [Fact]
        public void RunwaysFromStartLocations()
        {
            // Alpha has both ends as start locations, 2000 m apart. Wright has only its 36 end,
            // and the Hangar name carries no runway number, so it adds no end.
            Run("start \"Alpha Airport 09\" -2500 -1000 100 90", "start \"Alpha Airport 27\" -500 -1000 100 270",
                "start \"Wright Airport 36\" 1500 800 100 0", "start Hangar 0 0 100 0", "load", "frames");
            // Single throws if the label is missing or appears twice, so each lookup also checks
            // that the label is unique.
            RunwayEnd End(string label) => FlightMap.Runways.AllEnds.Single(e => e.Label == label);

            // Paired ends point at each other through Reciprocal. Wright's missing 18 end is
            // created and marked Derived, which gives four ends in all.
            Assert.Same(End("Alpha Airport 27"), End("Alpha Airport 09").Reciprocal);
            Assert.Equal(2000f, End("Alpha Airport 27").Length, 1f);
            Assert.True(End("Wright Airport 18").Derived);
            Assert.Equal(2228.7f, End("Wright Airport 36").Length, 1f);
            Assert.Equal(4, FlightMap.Runways.AllEnds.Count);

            // Added after load, this start location appears within 260 frames, so the runway list
            // is refreshed during flight and not only at load.
            Run("start \"Bravo Airfield 36\" 3000 800 100 0");
            Assert.True(FramesUntil(() => FlightMap.Runways.AllEnds.Any(e => e.Label == "Bravo Airfield 36"), 260));

            // A map whose start locations name no runway keeps none of the last map's.
            Run("leave", "frames", "map EmptyMap", "start \"Sierra Hangar\" 3000 3000 10 0", "enter", "frames 200");
            // After leaving, switching map and entering again, a map with no runway-named starts
            // clears the old ends. The full map's labels also stop showing them.
            Assert.Empty(FlightMap.Runways.AllEnds);
            Assert.DoesNotContain("Alpha", Run("key Home", "frames 2", "show labels"));
        }

        [Fact]
        public void TerrainMap()
        {
            // The second island is a prefab rather than terrain, so both sources of height are
            // mapped.
            Run("island 0 0 100 12000", "island 30000 0 200 6000 prefab", "craft -9000 -7000 800 45 90", "load");
            // Waits until all 22 chunks exist and each one has at least one non-transparent pixel.
            Assert.True(FramesUntil(() => MapImage.Chunks.Count == 22 && MapImage.Chunks.All(c => c.Texture?.Pixels.Any(p => p.a > 0) == true), 3000));
            foreach (var (x, z) in new[] { (0f, 0f), (4500f, 0f), (-3000f, 3500f), (5500f, -5000f) })
            {
                Assert.True(MapImage.TryHeightAt(x, z, out float height));
                // Height above terrain taken at y 0 is minus the terrain height, so its negation
                // is compared with the map's height, within 2 m.
                Assert.Equal(-Utility.GetHeightAboveTerrain(new Vector3(x, 0f, z)).Value, height, 2f);
            }
            Assert.True(MapImage.TryHeightAt(30000f, 0f, out float prefab));
            Assert.Equal(200f, prefab, 1f);

            string cache = Path.Combine(Paths.CachePath, "FlightMap", "DefaultMap_12m");
            Run("leave");
            // Leaving the flight writes one .bin file per chunk into a cache folder named by map.
            Assert.True(FramesUntil(() => Directory.Exists(cache) && Directory.GetFiles(cache, "*.bin").Length == 22, 1000));
            // The islands are gone: what the next flight maps can only come from the cache.
            Terrain.activeTerrains = new Terrain[0];
            Resources.Prefabs.Clear();
            Run("enter");
            Assert.True(FramesUntil(() => MapImage.Chunks.Count == 22, 1000));
            Assert.True(MapImage.TryHeightAt(0f, 0f, out float saved));
            Assert.Equal(100f, saved, 1f);

            // The menu action deletes the whole cache folder.
            Run("menu \"Clear Saved Map\"");
            Assert.False(Directory.Exists(cache));
        }

        [Fact]
        public void Minimap()
        {
            Flight("frames");
            // Top right (a 260 px square 16 px in from the edges of the 1920 x 1080 screen), with the craft's heading and altitude.
            Assert.Contains("\"HDG 045°  ALT 800 m\" at 1785,258", Run("show labels"));
            // The End key toggles the minimap. The first press hides it, and the next press in the
            // line below shows it again.
            Assert.DoesNotContain("HDG", Run("key End", "show labels"));
            // From the shown range, one PageUp leads to 4000 and two PageDown presses lead to
            // 9000.
            Run("key End", "key PageUp");
            Assert.Equal(4000f, Plugin.MinimapRange.Value);
            Run("key PageDown", "key PageDown");
            Assert.Equal(9000f, Plugin.MinimapRange.Value);

            // Dragged by its top bar to the middle of the screen.
            Run("mouse down 1700 25", "mouse drag 900 500", "mouse up 900 500", "frames");
            // The new position is saved to the config as a fraction of the screen.
            Assert.Contains("\"N\" at 971,493", Run("show labels"));
            Assert.Contains("PositionX = 0.508", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
            // Choosing a corner afterwards moves the minimap to that corner, replacing the dragged
            // position.
            Run("set Minimap MinimapCorner BottomLeft", "frames");
            Assert.Contains("\"N\" at 143,806", Run("show labels"));
        }

        [Fact]
        public void FullMap()
        {
            Flight("frames");
            // While the full map is open, Escape closes the map and the game menu stays shut. Only
            // the next Escape reaches the game and opens its menu.
            Assert.Contains("[Close]", Run("key Home", "show labels"));
            Assert.Contains("game menu closed", Run("esc"));
            Assert.DoesNotContain("[Close]", Run("show labels"));
            Assert.Contains("game menu open", Run("esc"));

            Run("key Home");
            Vector2 a = At("Alpha Airport 09"), b = At("Alpha Airport 27");
            // Zooming in one step around the Alpha 09 marker keeps that marker still and stretches
            // distances from it by 1.25.
            Run("mouse scroll \"Alpha Airport 09\" -1");
            Assert.Equal(a, At("Alpha Airport 09"));
            Assert.Equal(1.25f * (b.x - a.x), At("Alpha Airport 27").x - a.x, 1f);
            // Dragging an empty spot by (100, 40) pixels pans the map by exactly that amount.
            Run("mouse down 700 800", "mouse drag 800 840", "mouse up 800 840");
            Assert.Equal(a + new Vector2(100f, 40f), At("Alpha Airport 09"));

            // Each button is labelled with the current style, and pressing it cycles Classic →
            // Night → Chart → Classic.
            Run("button \"Style: Classic\"");
            Assert.Equal(MapStyle.Night, Plugin.Style.Value);
            Run("button \"Style: Night\"", "button \"Style: Chart\"");
            Assert.Equal(MapStyle.Classic, Plugin.Style.Value);
            // Home also closes the full map.
            Assert.DoesNotContain("[Close]", Run("key Home", "show labels"));
        }

        [Fact]
        public void RoutePlanning()
        {
            Flight("frames", "key Home");
            // The craft is airborne at 800 m, so the route starts in the air.
            Assert.Contains("Route planned to Bravo Airfield 36", Click("Bravo Airfield 36"));
            Assert.False(Route.Request.OnGround);

            // Cruise up a step from the 800 m planned, speed up a step from 90 m/s.
            Run("button +", "button + 1");
            // Both the saved settings and the request change, and the request records why it needs
            // replanning.
            Assert.Equal((1000f, 95f), (Plugin.PlannedAltitude.Value, Plugin.PlannedSpeed.Value));
            Assert.Equal((1000f, 95f, "cruise settings changed"), (Route.Request.CruiseAltitude, Route.Request.Speed, Route.Request.ReplanReason));
            // Auto sets both settings to 0. The request then falls back to the craft's own 800 m
            // and 90 m/s.
            Run("button Auto");
            Assert.Equal((0f, 0f), (Plugin.PlannedAltitude.Value, Plugin.PlannedSpeed.Value));
            Assert.Equal((800f, 90f), (Route.Request.CruiseAltitude, Route.Request.Speed));

            var before = Route;
            Run("button Replan");
            // Replan builds a new Route object instead of changing the old one.
            Assert.NotSame(before, Route);
            Run("button \"Clear route\"");
            Assert.Null(Route);
            Click("Bravo Airfield 36");
            // A right click on the map also clears the route.
            Run("mouse right 700 800");
            Assert.Null(Route);

            // Standing beside the island's runway: the route takes off from it.
            Run("craft -1500 -1300 100 0 0", "frames");
            Assert.Contains("taking off from Alpha Airport 09", Click("Bravo Airfield 36"));
            Assert.True(Route.Request.OnGround);
        }

        [Fact]
        public void RouteFollowing()
        {
            Flight("frames", "key Home");
            Click("Bravo Airfield 36");
            Run("key Home");
            // Putting the craft 5 km to the right of the track triggers an automatic replan, which
            // the log numbers #1 and explains by the cross-track distance.
            FlyTo(500f, right: 5000f);
            Assert.True(FramesUntil(() => Route.IsReplan, 1500));
            Assert.Matches(@"Route re-planned \(#1: \d+\.\d km off the track\)", Output.ToString());

            var seen = new System.Collections.Generic.List<string>();
            // Names are taken from the replanned route, since Route now refers to it.
            var names = Route.Waypoints.Select(w => w.Name).ToList();
            // Flies along the replanned path in 250 m steps and records each new Next name. The
            // loop ends once the route completes and Route becomes null, or after 60 km.
            for (float s = 0f; Route != null && s < 60000f; s += 250f)
            {
                if (seen.LastOrDefault() != Route.Next.Name) seen.Add(Route.Next.Name);
                FlyTo(s);
            }
            // Every waypoint must become Next in order, with none skipped.
            Assert.Equal(names, seen);
            Assert.Contains("Route to Bravo Airfield 36 complete.", Output.ToString());
        }

        [Fact]
        public void GuidancePanel()
        {
            // Straight in from 15 km south of the runway.
            Flight("craft 1500 -14200 800 0 90", "frames", "key Home");
            Click("Bravo Airfield 36");
            string enRoute = Run("key Home", "frames", "show labels");
            Assert.Contains("Bravo Airfield 36  →  Intermediate fix", enRoute);
            Assert.Contains("ETA", enRoute);
            // Flying down the final course, the panel reports the steer heading as on course.
            Assert.Contains("Steer 000° (on course)", enRoute);

            // Steps 2 km at a time until the route says the craft is on final.
            for (float s = 0f; !Route.OnFinal; s += 2000f) FlyTo(s);
            // One kilometre further along, offset 50 m right and 30 m above the profile, which the
            // panel must report as deviations.
            FlyTo(Route.Progress + 1000f, right: 50f, above: 30f);
            string final = Run("show labels");
            Assert.Contains("Final  Bravo Airfield 36", final);
            Assert.Contains("50 m right of centreline", final);
            Assert.Contains("30 m high", final);
        }

        [Fact]
        public void RouteAutopilotKey()
        {
            Flight("frames", "key Home");
            Click("Bravo Airfield 36");
            Run("key Home");
            FlyTo(500f, right: 600f);
            // With a route and the craft in the air, the key engages the route autopilot and
            // leaves the game's own autopilot untouched.
            Assert.Contains("game autopilot off (not switched)", Run("autopilot"));
            Assert.True(RouteAutopilot.Active);
            Run("frames 1000");
            // Starting 600 m off, after 1000 frames the craft must be within 100 m of the track on
            // either side.
            Assert.InRange(Route.CrossTrack(Host.Craft.GlobalPosition), -100f, 100f);
            string off = Run("autopilot");
            Assert.Contains("Autopilot disengaged.", off);
            Assert.Contains("game autopilot off (not switched)", off);
            Assert.False(RouteAutopilot.Active);

            Run("craft -1500 -1300 100 0 0", "frames");
            // On the ground the route autopilot refuses to engage.
            Assert.Contains("Route autopilot: take off first.", Run("autopilot"));
            // Once a right click has cleared the route, the key falls through to the game's
            // autopilot.
            Run("key Home", "mouse right 700 800", "key Home");
            Assert.Contains("game autopilot on (switched)", Run("autopilot"));
        }

        [Fact]
        public void TrafficOnMaps()
        {
            // The other player is 2 km east, the AI craft 2 km north, and FarJet 14 km east of the
            // craft.
            Run("craft -9000 -7000 800 45 90", "other player -7000 -7000 900 90 Bob", "other ai -9000 -5000 900 0", "other parked -9500 -7000 100 0",
                "traffic airliner Jet -8000 -6000 3000 90", "traffic light Cub -10000 -7000 500 0", "traffic helicopter Heli -9500 -6500 200 0",
                "traffic airliner FarJet 5000 -7000 3000 90", "load", "frames");
            // Names are sorted ordinally so the comparison does not depend on discovery order.
            string[] Shown() => Traffic.Contacts.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            // FarJet is beyond the minimap's reach; parked crafts are off by default.
            Assert.Equal(new[] { "Bob", "Cub", "Heli", "Jet", "ai craft" }, Shown());
            Assert.Contains("\"Bob 900 m\"", Run("key Home", "frames", "show labels"));
            // The full map reaches further than the minimap, so FarJet now appears as well.
            Assert.Contains("FarJet", Shown());
            // By default a player's label holds the name and altitude. "Name" drops the altitude
            // and "Off" removes the label.
            Assert.Contains("\"Bob\"", Run("set \"Traffic Display\" Labels Name", "frames", "show labels"));
            Assert.DoesNotContain("\"Bob", Run("set \"Traffic Display\" Labels Off", "frames", "show labels"));

            // Bob is 2 km away, the AI craft too.
            Run("set \"Traffic Display\" PlayerRange 1", "set \"Traffic Display\" ShowParked true", "frames");
            // A player range of 1 drops the player, while the AI craft at the same distance stays.
            // The range therefore applies to players only. Parked craft now appear.
            Assert.Equal(new[] { "Cub", "FarJet", "Heli", "Jet", "ai craft", "parked craft" }, Shown());
            foreach (var setting in new[] { "PlayerRange 0", "ShowPlayers false", "ShowAi false", "ShowAirliners false", "ShowSmallAircraft false", "ShowHelicopters false", "ShowParked false" })
                Run("set \"Traffic Display\" " + setting);
            Run("frames");
            // With every kind and the player range switched off, no contacts remain.
            Assert.Empty(Traffic.Contacts);
        }

        [Fact]
        public void EasterEggMarkers()
        {
            // The session starts as a client with both marker mods present. The second marker is
            // switched on in its settings.
            Run("island 0 0 100 12000", "craft -9000 -7000 800 45 90", "mod cthulhu", "mod brownpearl", "net client", "load",
                "set \"Easter Eggs\" ShowBrownPearl true", "key Home");
            string labels = Run("show labels");
            Assert.Contains("\"Cthulhu\"", labels);
            // As a client, the second marker stays hidden even though its setting is on.
            Assert.DoesNotContain("Brown Pearl", labels);
            // It appears only once the session is hosted. Each check waits 110 frames for the
            // markers to refresh.
            Run("net host", "frames 110");
            Assert.Contains("\"Brown Pearl\"", Run("show labels"));
            Run("set Cthulhu Enabled false", "frames 110");
            Assert.DoesNotContain("Cthulhu", Run("show labels"));
            // Turning the first marker back on but moving to another map still shows nothing, so
            // that marker belongs to the default map only.
            Run("set Cthulhu Enabled true", "map OtherMap", "frames 110");
            Assert.DoesNotContain("Cthulhu", Run("show labels"));
        }

        [Fact]
        public void RouteInfoForOtherMods()
        {
            Flight("frames", "key Home");
            Click("Bravo Airfield 36");
            Run("key Home", "frames");
            Assert.True(RouteInfo.HasRoute);
            // The route information exposed to other mods names the destination end and its
            // reciprocal.
            Assert.Equal(("Bravo Airfield 36", "Bravo Airfield 18"), (RouteInfo.RunwayName, RouteInfo.OppositeEndName));
            float distance = RouteInfo.DistanceToRunwayMeters;
            Assert.InRange(distance, 20000f, 22000f);
            Run("frames 50");
            // Flying on for 50 frames must shorten the distance by between 80 and 100 m.
            Assert.InRange(RouteInfo.DistanceToRunwayMeters, distance - 100f, distance - 80f);

            Run("key Home", "button \"Clear route\"", "frames");
            // With no route, the values reset to false, null and -1.
            Assert.Equal((false, null, -1f), (RouteInfo.HasRoute, RouteInfo.RunwayName, RouteInfo.DistanceToRunwayMeters));
        }

        [Fact]
        public void ModMenu()
        {
            // Pressed before the first flight's first frame, the action still deletes the saved map.
            string cache = Path.Combine(Paths.CachePath, "FlightMap", "DefaultMap_12m");
            Directory.CreateDirectory(cache);
            // An empty chunk file is enough to make the folder exist.
            File.WriteAllText(Path.Combine(cache, "0_0.bin"), "");
            Flight("menu \"Clear Saved Map\"");
            Assert.False(Directory.Exists(cache));

            Run("other ai -8500 -6500 900 90", "frames", "key Home");
            Click("Bravo Airfield 36");
            Run("key Home", "autopilot");
            Assert.True(FramesUntil(() => MapImage.Chunks.Count > 0, 1000));
            string rows = Run("show menu");
            // Each menu row sums up the live state: the route and its next waypoint, the planned
            // cruise, the autopilot mode, the other craft counted and the map chunks loaded.
            Assert.Contains("Route: Bravo Airfield 36, next Top of descent", rows);
            Assert.Contains("Planned: cruise 800 m at 90 m/s, turns 1.8 km radius", rows);
            Assert.Contains("Autopilot: Route", rows);
            Assert.Contains("Other crafts on map: 1", rows);
            Assert.Contains($"Map squares: {MapImage.Chunks.Count}", rows);

            Run("set Minimap PositionX 0.5", "set Minimap PositionY 0.5", "menu \"Reset Minimap Position\"");
            // The reset action writes -1 to PositionX, replacing the value set just before.
            Assert.Contains("PositionX = -1", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
            Run("menu \"Clear Saved Map\"");
            Assert.Contains("Map squares: 0", Run("show menu"));
        }
    }
}
