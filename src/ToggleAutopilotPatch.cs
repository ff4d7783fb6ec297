using Assets.Scripts.Levels;
using HarmonyLib;
using System;

namespace FlightMap
{
    /// <summary>
    /// Hands the game's autopilot toggle to the route autopilot; the game's
    /// own autopilot runs when the route autopilot does not take it.
    /// </summary>
    [HarmonyPatch(typeof(LevelBase), nameof(LevelBase.ToggleAutopilot))]
    internal static class ToggleAutopilotPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips the game's ToggleAutopilot. On any exception the
        /// game's autopilot runs, so the toggle still acts when the route autopilot fails.
        /// </summary>
        private static bool Prefix(LevelBase __instance)
        {
            try
            {
                return !RouteAutopilot.HandleToggle(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Route autopilot toggle failed, using the game's autopilot: {e}");
                return true;
            }
        }
    }
}
