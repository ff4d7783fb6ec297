// Stand-in for the game's flight scene (Assets.Scripts.Flight, .Flight.UI, .UI, .Levels): the scene, its local player, flight UI, UI scale and level.
using System;
using System.Runtime.CompilerServices;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight.UI;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        /// <summary>The current flight; null outside a flight.</summary>
        public static FlightSceneScript Instance { get; set; }

        public PlayerData LocalPlayer { get; set; }
        public FlightUIScript FlightUI { get; set; }
    }

    public class PlayerData
    {
        /// <summary>The craft the player sits in; null on foot.</summary>
        public AircraftScript Aircraft { get; set; }
        /// <summary>The player's character on foot, if any.</summary>
        public CharacterActor CharacterActor { get; set; }
    }

    public class CharacterActor
    {
        /// <summary>Position in the floating-origin frame.</summary>
        public Vector3 Position { get; set; }
        public Vector3 Forward { get; set; }
    }
}

namespace Assets.Scripts.Flight.UI
{
    public class FlightUIScript
    {
        /// <summary>True while the player has hidden the game's UI.</summary>
        public static bool UIHidden { get; set; }

        /// <summary>Whether the game menu is open.</summary>
        public bool MenuOpen { get; set; }

        /// <summary>Opens or closes the game menu (Esc). Patched by the plug-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleMenu()
        {
            MenuOpen = !MenuOpen;
        }

        /// <summary>The game's on-screen message, printed.</summary>
        public void ShowMessage(string message, float duration, bool replaceCurrent)
        {
            Console.WriteLine("[Game message] " + message);
        }
    }
}

namespace Assets.Scripts.UI
{
    public static class UserInterfaceScaleScript
    {
        public static float UserInterfaceScale { get; set; } = 1f;
        /// <summary>The screen-edge margins of the game's UI, in UI pixels.</summary>
        public static RectOffset Margins { get; set; }
    }
}

namespace Assets.Scripts.Levels
{
    public class LevelBase
    {
        public bool AllowAutopilot { get; set; } = true;

        /// <summary>Whether the game's own autopilot is on.</summary>
        public bool AutopilotEnabled { get; set; }

        /// <summary>The autopilot key: switches the game's own autopilot where the level allows it. Patched by the plug-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleAutopilot()
        {
            if (AllowAutopilot) AutopilotEnabled = !AutopilotEnabled;
        }
    }
}
