/*
 * Checks each reason the route autopilot switches itself off, and every test starts from the same
 * engaged state. The constructor drives the host example through a script of commands: it builds
 * an island with two Alpha Airport starts and a craft, loads, clicks "Alpha Airport 09" and
 * engages, then asserts the autopilot is active. Each test then breaks one condition, through more
 * script lines, by changing game objects directly, or by ticking the autopilot with a hand-made
 * route. It then requires the autopilot to be off, with its reason in the captured output.
 */
using System;
using System.Linq;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FlightMap.Tests
{
    /// <summary>Each test engages the route autopilot in the host example, then breaks one condition it flies under.</summary>
    public class AutopilotRulesTests : HostTest
    {
        public AutopilotRulesTests()
        {
            Run("island 0 0 100 12000",
                "start \"Alpha Airport 09\" -2500 -1000 100 90",
                "start \"Alpha Airport 27\" -500 -1000 100 270",
                "craft -9000 -7000 800 45 90",
                "load",
                "frames 50",
                "key Home",
                "mouse down \"Alpha Airport 09\"",
                "mouse up \"Alpha Airport 09\"",
                "autopilot",
                "frames 5");
            // Failing here stops a test before its own step, so a failed engage never passes as a
            // switch-off.
            Assert.True(RouteAutopilot.Active);
        }

        /// <summary>Asserts the autopilot is off and logged why.</summary>
        private void AssertOff(string reason)
        {
            Assert.False(RouteAutopilot.Active);
            // The reason is matched as a substring of the logged text, so
            // AutolandStopsAnUnstableApproach can pass just "unstable approach (" whatever detail
            // follows.
            Assert.Contains($"Route autopilot off: {reason}", Output.ToString());
        }

        /// <summary>Ticks the autopilot with a route, as the plug-in does with its current one.</summary>
        private void Tick(Route route)
        {
            // Console is pointed at Output for the call, so any switch-off message Tick writes
            // lands where AssertOff reads it. The finally block restores Console even if Tick
            // throws, so later code doesn't write into this buffer.
            var was = Console.Out;
            Console.SetOut(Output);
            try { RouteAutopilot.Tick(route); }
            finally { Console.SetOut(was); }
        }

        /// <summary>A route to runway 36 at the origin, flown past its final fix when onFinal.</summary>
        private static Route NewRoute(bool onFinal = false)
        {
            var route = RouteRulesTests.Plan(-20000f, -30000f, 90f);
            if (onFinal) RouteRulesTests.Fly(route, route.FinalFix.PathDistance);
            return route;
        }

        [Fact]
        public void CraftDestroyed()
        {
            Run("walk -9000 -7000", "frames 1");

            AssertOff("the craft was destroyed or unloaded.");
        }

        [Fact]
        public void FlyingAnotherCraft()
        {
            Run("other player -8000 -7000 800 45 Other");
            // The player's aircraft is switched to the craft named Other; Single throws if the
            // scene holds none or several, which fails the test before the check.
            FlightSceneScript.Instance.LocalPlayer.Aircraft = Object.FindObjectsByType<AircraftScript>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single(c => c.name == "Other");
            Run("frames 1");

            AssertOff("you are now flying a different craft.");
        }

        [Fact]
        public void AiComponentRemoved()
        {
            // With the Unity stub, Destroy marks the script at once and it then compares equal to
            // null, so one frame is enough for the autopilot to find it gone.
            Object.Destroy(AiManagerScript.Instance.PlayerAiScript);
            Run("frames 1");

            AssertOff("the AI control component was removed (by the game or another mod).");
        }

        [Fact]
        public void AiControlsSwitchedOff()
        {
            // The component stays but its input override is turned off, which is logged with a
            // different reason from removal.
            AiManagerScript.Instance.PlayerAiScript.InputOverrideEnabled = false;
            Run("frames 1");

            AssertOff("the AI controls were switched off (by the game or another mod).");
        }

        [Fact]
        public void CraftCriticallyDamaged()
        {
            Host.Craft.CriticallyDamaged = true;
            Run("frames 1");

            AssertOff("the craft is critically damaged.");
        }

        [Fact]
        public void RouteCleared()
        {
            Run("button \"Clear route\"", "frames 1");

            AssertOff("the route was cleared.");
        }

        // The plug-in ticks the autopilot with its current route; these hand it other routes as it would.
        [Fact]
        public void RouteComplete()
        {
            var route = NewRoute();
            Tick(route);
            // A fresh route keeps the autopilot on, so the later switch-off comes from completion
            // alone.
            Assert.True(RouteAutopilot.Active);

            RouteRulesTests.Fly(route, route.Path.Length);
            Tick(route);

            AssertOff("the route is complete.");
        }

        [Fact]
        public void FinalApproachFixWithoutAutoland()
        {
            var route = NewRoute();
            Tick(route);

            // The position is 20 short of FinalStart, yet the reason is reaching the final
            // approach fix, so without autoland the switch-off comes before FinalStart itself.
            RouteRulesTests.Fly(route, route.FinalStart - 20f);
            Tick(route);

            AssertOff("reached the final approach fix.");
        }

        [Fact]
        public void NewRouteStartsOnFinalWithoutAutoland()
        {
            Tick(NewRoute(onFinal: true));

            AssertOff("the new route starts on final.");
        }

        [Fact]
        public void AutolandHandsBackLow()
        {
            Run("set Autopilot Autoland true");
            // With autoland on and the craft at y 10, the route that starts on final ends in the
            // autoland hand-back rather than the no-autoland reason.
            Host.Craft.transform.position = new Vector3(-9000f, 10f, -7000f);

            Tick(NewRoute(onFinal: true));

            AssertOff("autoland hand-back height (10 m above ground).");
        }

        [Fact]
        public void AutolandStopsAnUnstableApproach()
        {
            Run("set Autopilot Autoland true");
            // The same route with the craft at y 200 fails the stability check instead.
            Host.Craft.transform.position = new Vector3(-9000f, 200f, -7000f);

            Tick(NewRoute(onFinal: true));

            AssertOff("unstable approach (");
        }
    }
}
