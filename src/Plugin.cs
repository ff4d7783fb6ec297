/*
 * Draws a minimap and a full-screen map over flight, lets the player click a runway end to plan a
 * route there, and keeps that route current for the route autopilot and a guidance panel. Awake
 * binds every setting, brings older saved settings up to date and applies the Harmony patches.
 * Each Update detects a change of flight scene, then ticks runway loading, the map image, the
 * cached craft state, the route, traffic and the keys in that order, each behind its own ErrorGate
 * so one failing piece does not stop the rest. OnGUI then draws either the full map with its
 * toolbar and mouse input, or the minimap with its drag handle and guidance panel. Both halves
 * share the static CurrentRoute and the craft fields written by ReadCraftState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.UI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Gravy.Shared;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FlightMap
{
    /// <summary>
    /// Which screen corner MinimapRect falls back to when the minimap has no saved dragged
    /// position; right and bottom pick the far edges of the minimap's room.
    /// </summary>
    internal enum MinimapCorner { TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>
    /// How other crafts are labelled on the maps; bound as the Labels setting, defaulting to name
    /// plus altitude.
    /// </summary>
    internal enum TrafficLabelMode { Off, Name, NameAndAltitude }

    /// <summary>
    /// The plugin object: it owns the settings, the per-frame update loop and all IMGUI drawing for
    /// the full map, the minimap and the guidance panel, and exposes statics that other code reads
    /// during flight.
    /// </summary>
    [BepInPlugin(Guid, "Flight Map", "0.6.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin's identity and as the Harmony instance id in Awake, so the
        /// patches are grouped under the same name.
        /// </summary>
        public const string Guid = "jalteria.sp2.flightmap";
        public const string GravyMenuTab = "Flight Map";

        /// <summary>
        /// Assigned first thing in Awake; static so the static helpers (Verbose, Pressed,
        /// KeyboardForGame) can log, and null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake so the static EscapeIsForMap, called from a patch, can reach this
        /// instance's map state.
        /// </summary>
        private static Plugin _instance;

        /// <summary>
        /// All setting entries are bound in Awake and stay null before then, which is why static
        /// readers such as HoldLevel and ResetMinimapPosition check for null.
        /// </summary>
        internal static ConfigEntry<Key> MapKey, MinimapKey, MinimapZoomInKey, MinimapZoomOutKey;
        internal static ConfigEntry<float> MinimapSize, MinimapRange;
        internal static ConfigEntry<MinimapCorner> MinimapCornerSetting;
        /// <summary>
        /// Hidden settings holding the dragged minimap position as fractions of its room (0 to 1);
        /// -1 means never dragged, so MinimapRect uses the chosen corner instead.
        /// </summary>
        internal static ConfigEntry<float> MinimapPositionX, MinimapPositionY;
        internal static ConfigEntry<bool> ShowGuidancePanel;
        /// <summary>
        /// 0 means automatic for both: PlanningAltitude and SettingSpeed then work the value out
        /// from the craft and the route.
        /// </summary>
        internal static ConfigEntry<float> PlannedAltitude, PlannedSpeed;
        /// <summary>
        /// The speed SettingSpeed falls back to when nothing is set and the craft is not flying
        /// faster than 40 m/s.
        /// </summary>
        internal const float DefaultPlannedSpeed = 100f;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<float> MapMetresPerPixel;
        internal static ConfigEntry<bool> PrefetchIslands, SaveMapCache;
        internal static ConfigEntry<float> TurnBankAngle;
        internal static ConfigEntry<MapStyle> Style;
        internal static ConfigEntry<float> ContourInterval;
        internal static ConfigEntry<bool> ShowPlayers, ShowAi, ShowAirliners, ShowParked, ShowSmallAircraft, ShowHelicopters;
        internal static ConfigEntry<TrafficLabelMode> TrafficLabels;
        internal static ConfigEntry<bool> LabelsOnMinimap;
        internal static ConfigEntry<float> PlayerRange;
        internal static ConfigEntry<bool> ShowEasterEggs, ShowBrownPearl, RouteAutopilotEnabled, ManageThrottle;
        internal static ConfigEntry<float> AutopilotSpeed;
        /// <summary>
        /// Holds one of the three strings declared just below; the AcceptableValueList in Awake
        /// limits it to those.
        /// </summary>
        internal static ConfigEntry<string> AltitudeHold;
        /// <summary>
        /// These exact texts are what the config file stores and what HoldLevel and FollowRoute
        /// compare against, so existing saved files depend on them staying the same.
        /// </summary>
        internal const string FollowRouteSetting = "Follow Route";
        internal const string HoldLevelSetting = "Hold Level";
        internal const string PilotOnlySetting = "Off (pilot only)";
        /// <summary>True: hold wherever you leave the autopilot. False (Altitude Hold = Off): the autopilot
        /// steers only, your pitch input and trim go straight through, plus a little back pressure in turns.</summary>
        internal static bool HoldLevel
        {
            // Only the pilot-only value turns level holding off, so both Follow Route and Hold
            // Level count as holding; before Awake (null entry) it also reads true.
            get { return AltitudeHold == null || AltitudeHold.Value != PilotOnlySetting; }
        }
        /// <summary>True: the route autopilot flies the route's planned altitudes (climb, cruise, timed
        /// descent), with smooth pitch and climbs every aircraft can hold.</summary>
        internal static bool FollowRoute
        {
            // Reads true when the entry is not bound yet, so the default before Awake matches the
            // Follow Route default.
            get { return AltitudeHold == null || AltitudeHold.Value == FollowRouteSetting; }
        }
        /// <summary>
        /// Refreshed every Update from the cached craft position right after ReadCraftState.
        /// </summary>
        internal static Vector3 FocusPosition { get; private set; }
        /// <summary>
        /// Only this class replaces it: PlanRoute sets it, and a flight change, route completion,
        /// the Clear route button and a right-click on the map clear it.
        /// </summary>
        internal static Route CurrentRoute { get; private set; }
        internal static ConfigEntry<float> MinThrottle;
        internal static ConfigEntry<bool> AutopilotDiagnostics;
        internal static ConfigEntry<float> MaxBankAngle;
        internal static ConfigEntry<bool> GroundAvoidance, Autoland;
        internal static ConfigEntry<float> ApproachSpeed, HandBackHeight;

        /// <summary>
        /// PlanRoute tells it when a plan was made and SelfCorrect asks it each tick for a reason
        /// to re-plan; a non-null reason triggers a re-plan to the same runway.
        /// </summary>
        private readonly RouteMonitor _monitor = new RouteMonitor();
        /// <summary>
        /// The route whose approach freeze has already been logged, so the message appears once per
        /// route object.
        /// </summary>
        Route _frozenLogged;
        /// <summary>
        /// Starts far in the past so the 12 s and 8 s windows in which a re-plan note is shown are
        /// already over.
        /// </summary>
        float _replannedAt = -100f;
        /// <summary>
        /// Why the route was last re-planned (or why new cruise settings were not applied); null
        /// when there is nothing to show.
        /// </summary>
        string _replanNote;
        bool _minimapVisible = true;
        /// <summary>
        /// The frame in which Esc closed the map; EscapeIsForMap compares it with the current frame
        /// so the same key press is not also taken by the game menu.
        /// </summary>
        int _escapeClosedFrame = -1;
        /// <summary>
        /// Each subsystem gets its own gate: code runs only while its gate is Open, and any
        /// exception is passed to Report on that gate instead of escaping the Unity callback.
        /// </summary>
        private readonly ErrorGate _sceneGate = new ErrorGate("Flight Map (flight change)", 0);
        private readonly ErrorGate _runwayGate = new ErrorGate("Flight Map runways", 10);
        private readonly ErrorGate _mapGate = new ErrorGate("Flight Map map image", 5);
        private readonly ErrorGate _craftGate = new ErrorGate("Flight Map craft state", 1);
        private readonly ErrorGate _routeGate = new ErrorGate("Flight Map route", 0);
        private readonly ErrorGate _trafficGate = new ErrorGate("Flight Map traffic", 5);
        private readonly ErrorGate _keysGate = new ErrorGate("Flight Map keys", 1);
        private readonly ErrorGate _drawGate = new ErrorGate("Flight Map drawing", 2);

        /// <summary>
        /// The flight scene seen last frame; any change, including to or from null, runs
        /// OnFlightChanged once.
        /// </summary>
        private FlightSceneScript _scene;
        private bool _runwaysLoaded;
        /// <summary>
        /// Unscaled time of the next Runways.TryLoad attempt while runways are not yet loaded.
        /// </summary>
        private float _nextRunwayAttempt;

        // Full map view state.
        private bool _mapOpen;
        /// <summary>
        /// Cursor state captured by OpenMap and put back by CloseMap, because the map forces the
        /// cursor free while it is open.
        /// </summary>
        private CursorLockMode _savedLockMode;
        private bool _savedCursorVisible;
        /// <summary>
        /// Unscaled time of the next check for changed runway start locations, every 5 s once
        /// runways are loaded.
        /// </summary>
        private float _nextRunwayRecheck;
        private float _viewMetresPerPixel = -1f;   // -1 = fit the whole map
        private Vector2 _viewCenter;               // world centre of the view (horizontal)
        /// <summary>
        /// Set by a left click on the full map that is not on a runway end; cleared on MouseUp and
        /// by CloseMap.
        /// </summary>
        private bool _dragging;

        // What the latest update read about the local craft.
        private bool _hasCraft, _onGround;
        /// <summary>
        /// Kept from the last successful read; when the player has neither an aircraft nor a
        /// character these are not overwritten, only _hasCraft goes false.
        /// </summary>
        private Vector3 _craftPos, _craftVel;
        /// <summary>
        /// Track in degrees (from velocity, or the nose when slow) and height above ground, which
        /// is 0 when on foot.
        /// </summary>
        private float _craftTrack, _craftAgl;
        private bool _inAircraft;               // vs free-roaming as a character on the ground

        // Updated on old installs when the plugin adds new default settings.
        private const int CurrentSettingsVersion = 5;
        /// <summary>
        /// Number of runway load attempts since the last flight change; TickRunways uses it to slow
        /// retries down.
        /// </summary>
        private int _runwayTries;
        /// <summary>
        /// Static and never reset: after the typing check throws once, keys stay active for the
        /// rest of the session.
        /// </summary>
        private static bool _keyboardCheckBroken;

        // Dragging the minimap with its handle bar (left mouse; OnGUI-driven, so while it's held).
        private bool _miniDragging;
        /// <summary>
        /// _miniGrab is the mouse offset from the minimap's top-left corner at the press;
        /// _miniDragPos is where that corner should be while dragging.
        /// </summary>
        private Vector2 _miniGrab, _miniDragPos;
        /// <summary>
        /// Height of the drag bar across the minimap's top, also used to lift the bottom labels of
        /// the minimap.
        /// </summary>
        private const float HandleHeight = 18f;

        // ----- Lifecycle -----
        void Awake()
        {
            // The logger is set before anything else because the migration and patching steps
            // below log through it.
            Log = Logger;
            SharedLog.Source = Log;
            // Checked before the first Bind, since binding can write the file; a fresh file lets
            // MigrateSettings start at the current version and skip every upgrade step.
            bool freshConfig = !System.IO.File.Exists(Config.ConfigFilePath);
            // Keys are polled, not consumed, in HandleKeys; Key.None turns a shortcut off.
            MapKey = Config.Bind("Controls", "MapKey", Key.Home,
                new ConfigDescription("Open/close the full map.", null, "gravy:label=Map Key"));
            MinimapKey = Config.Bind("Controls", "MinimapKey", Key.End,
                new ConfigDescription("Show/hide the minimap.", null, "gravy:label=Minimap Key"));
            MinimapZoomInKey = Config.Bind("Controls", "MinimapZoomInKey", Key.PageUp,
                new ConfigDescription("Zoom the minimap in.", null, "gravy:label=Minimap Zoom In"));
            MinimapZoomOutKey = Config.Bind("Controls", "MinimapZoomOutKey", Key.PageDown,
                new ConfigDescription("Zoom the minimap out.", null, "gravy:label=Minimap Zoom Out"));
            // The allowed range is 120 to 700 px, but MinimapPixels also shrinks it to fit the
            // screen.
            MinimapSize = Config.Bind("Minimap", "Size", 260f,
                new ConfigDescription("Minimap size in pixels.", new AcceptableValueRange<float>(120f, 700f), "gravy:unit= px", "gravy:step=10"));
            // Half the width of the minimap in metres; the zoom keys keep it inside the same 1000
            // to 60000 m range.
            MinimapRange = Config.Bind("Minimap", "Range", 6000f,
                new ConfigDescription("Distance (metres) from your craft to the minimap edge.", new AcceptableValueRange<float>(1000f, 60000f), "gravy:unit= m", "gravy:step=500"));
            MinimapCornerSetting = Config.Bind("Minimap", "MinimapCorner", MinimapCorner.TopRight,
                new ConfigDescription("Which screen corner the minimap sits in. You can also drag it: hover over the minimap and drag the bar that appears at its top. Picking a corner here puts it back in that corner.", null, "gravy:label=Minimap Corner"));
            MinimapPositionX = Config.Bind("Minimap", "PositionX", -1f,
                new ConfigDescription("Where the minimap was dragged to (0 = left edge, 1 = right edge); -1 = not moved.", null, "gravy:hidden"));
            MinimapPositionY = Config.Bind("Minimap", "PositionY", -1f,
                new ConfigDescription("Where the minimap was dragged to (0 = top edge, 1 = bottom edge); -1 = not moved.", null, "gravy:hidden"));
            // Picking a corner clears any dragged position so the minimap jumps to that corner;
            // this path does not call Save itself.
            MinimapCornerSetting.SettingChanged += (sender, e) => ResetMinimapPosition(save: false);
            ShowGuidancePanel = Config.Bind("Route", "ShowGuidancePanel", true,
                new ConfigDescription("Show the next-waypoint / approach readout under the minimap while a route is active.", null, "gravy:label=Guidance Panel"));
            // Used by PlanningAltitude and by the +/- buttons on the full map, which write round
            // values here.
            PlannedAltitude = Config.Bind("Route", "PlannedAltitude", 0f,
                new ConfigDescription("Cruise altitude (m above sea level) routes are planned for. 0 = automatic: your altitude when you're cruising, otherwise from the route's length. Also set with the buttons on the full map.", new AcceptableValueRange<float>(0f, 15000f), "gravy:label=Planned Cruise Altitude (0 = Auto)", "gravy:unit= m", "gravy:step=100"));
            PlannedSpeed = Config.Bind("Route", "PlannedSpeed", 0f,
                new ConfigDescription("Speed (m/s) routes are planned for; it sizes their turns. 0 = automatic: your speed when flying, otherwise 100 m/s. Flying faster than planned re-plans the route with wider turns. Also set on the full map.", new AcceptableValueRange<float>(0f, 400f), "gravy:label=Planned Speed (0 = Auto)", "gravy:unit= m/s", "gravy:step=5"));
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log runway data and route planning details.");
            MapMetresPerPixel = Config.Bind("Map", "MetresPerPixel", 12f,
                new ConfigDescription("Map image detail (8-40; smaller = sharper but more memory). Each detail level keeps its own saved map. Takes effect on the next flight.",
                    new AcceptableValueRange<float>(8f, 40f), "gravy:label=Map Detail (Metres per Pixel)", "gravy:unit= m", "gravy:step=1"));
            PrefetchIslands = Config.Bind("Map", "PrefetchIslands", true,
                new ConfigDescription("Read the terrain of islands that haven't loaded yet (e.g. Classic Islands) in the background, so they're on the map before you fly there.", null,
                    "gravy:label=Map Far Islands"));
            SaveMapCache = Config.Bind("Map", "SaveMapCache", true,
                new ConfigDescription("Keep the map between sessions (saved in BepInEx/cache/FlightMap).", null, "gravy:label=Remember Map"));
            // PlanningBank also keeps it at least 5° below MaxBankAngle.
            TurnBankAngle = Config.Bind("Route", "TurnBankAngle", 25f,
                new ConfigDescription("Bank angle used to size the route's turns (at most 5° below the autopilot's Max Bank Angle, so it always has some in hand). Lower = wider, gentler turns.",
                    new AcceptableValueRange<float>(10f, 45f), "gravy:label=Turn Bank Angle", "gravy:unit=°", "gravy:step=1"));
            Style = Config.Bind("Map Style", "Style", MapStyle.Classic,
                new ConfigDescription("Classic = natural colours; Night = dark palette; Chart = aeronautical chart (elevation tints, contours, airport symbols, grid).", null, "gravy:label=Map Style"));
            ContourInterval = Config.Bind("Map Style", "ContourInterval", 100f,
                new ConfigDescription("Height between contour lines in the Chart style (every 5th line is darker).",
                    new AcceptableValueRange<float>(25f, 500f), "gravy:label=Chart Contour Interval", "gravy:unit= m", "gravy:step=25"));
            ShowPlayers = Config.Bind("Traffic Display", "ShowPlayers", true,
                new ConfigDescription("Show other multiplayer players' crafts on the map.", null, "gravy:label=Show Players"));
            // Kilometres; 0 means no limit.
            PlayerRange = Config.Bind("Traffic Display", "PlayerRange", 0f,
                new ConfigDescription("Multiplayer: only show other players' crafts (and crafts they left parked) within this distance of you. 0 = no limit, show every player (like the game's own air-to-air display). Use Show Players to hide them all.",
                    new AcceptableValueRange<float>(0f, 50f), "gravy:label=Other Players Range (0 = All)", "gravy:unit= km", "gravy:step=1"));
            ShowAi = Config.Bind("Traffic Display", "ShowAi", true,
                new ConfigDescription("Show AI aircraft.", null, "gravy:label=Show AI Aircraft"));
            ShowAirliners = Config.Bind("Traffic Display", "ShowAirliners", true,
                new ConfigDescription("Show Air Traffic mod airliners, overflights, business jets and turboprops (on the machine running the traffic; others see real-craft airliners as AI).", null, "gravy:label=Show Airliners"));
            ShowSmallAircraft = Config.Bind("Traffic Display", "ShowSmallAircraft", true,
                new ConfigDescription("Show Air Traffic mod light aircraft, the blimp and hot-air balloons.", null, "gravy:label=Show Light Aircraft"));
            ShowHelicopters = Config.Bind("Traffic Display", "ShowHelicopters", true,
                new ConfigDescription("Show Air Traffic mod helicopters (rotor symbol).", null, "gravy:label=Show Helicopters"));
            ShowParked = Config.Bind("Traffic Display", "ShowParked", false,
                new ConfigDescription("Show crafts nobody is flying (e.g. ones left on a runway) and Air Traffic's parked aircraft.", null, "gravy:label=Show Parked Crafts"));
            TrafficLabels = Config.Bind("Traffic Display", "Labels", TrafficLabelMode.NameAndAltitude,
                new ConfigDescription("Text next to other crafts on the full map.", null, "gravy:label=Labels"));
            LabelsOnMinimap = Config.Bind("Traffic Display", "LabelsOnMinimap", false,
                new ConfigDescription("Also label other crafts on the minimap.", null, "gravy:label=Labels on Minimap"));
            ShowEasterEggs = Config.Bind("Easter Eggs", "ShowEasterEggs", true,
                new ConfigDescription("Mark Cthulhu on the maps (an eye) when the Classic Islands Cthulhu mod is installed and on.", null, "gravy:label=Show Easter Eggs"));
            ShowBrownPearl = Config.Bind("Easter Eggs", "ShowBrownPearl", false,
                new ConfigDescription("Mark the Brown Pearl's patrol area on the maps when the Classic Islands Brown Pearl mod is installed and on (off by default: finding it is half the fun). Not shown when you join someone else's server (the ship only exists for the host).", null, "gravy:label=Show Brown Pearl Area"));
            RouteAutopilotEnabled = Config.Bind("Autopilot", "RouteAutopilot", true,
                new ConfigDescription("With a route planned, the game's autopilot key steers along the route, flies its altitudes, and hands back at the final approach fix. Without a route the key works as normal.", null, "gravy:label=Route Autopilot"));
            // Default Follow Route; MigrateSettings may rewrite saved values on older installs.
            AltitudeHold = Config.Bind("Autopilot", "AltitudeHold", FollowRouteSetting,
                new ConfigDescription("Follow Route = the route autopilot flies the route's planned altitudes: climbs to the cruise altitude, holds it, and descends in time for the final approach fix (smoothly, never nose-up near the stall). Pitch by hand to change the cruise altitude; let go and it holds the new one (it still descends at the planned point). Hold Level = it holds you level at the altitude where you engaged it; pitch by hand to climb or descend. Off (pilot only) = it only steers: your pitch input (and trim) goes straight through, plus a little back pressure in its turns.", new AcceptableValueList<string>(FollowRouteSetting, HoldLevelSetting, PilotOnlySetting), "gravy:label=Altitude Hold"));
            ManageThrottle = Config.Bind("Autopilot", "ManageThrottle", false,
                new ConfigDescription("Off = the throttle is yours (like the game's own autopilot). On = gently hold Cruise Speed with the throttle.", null, "gravy:label=Manage Throttle"));
            AutopilotSpeed = Config.Bind("Autopilot", "CruiseSpeed", 0f,
                new ConfigDescription("Speed held on the route with Manage Throttle on. 0 = the speed the route was planned for.", new AcceptableValueRange<float>(0f, 300f), "gravy:label=Cruise Speed (0 = Planned)", "gravy:unit= m/s", "gravy:step=5"));
            MinThrottle = Config.Bind("Autopilot", "MinThrottle", 0.30f,
                new ConfigDescription("With Manage Throttle on: the lowest throttle it uses (except slowing down on the autoland approach), so engines never idle in turns.", new AcceptableValueRange<float>(0f, 1f), "gravy:label=Min Throttle", "gravy:percent", "gravy:step=0.05"));
            AutopilotDiagnostics = Config.Bind("Debug", "AutopilotDiagnostics", false,
                "While the route autopilot is engaged, log its commands and the craft's response every 2 s (for tuning).");
            MaxBankAngle = Config.Bind("Autopilot", "MaxBankAngle", 30f,
                new ConfigDescription("Steepest bank the route autopilot will use.", new AcceptableValueRange<float>(10f, 60f), "gravy:label=Max Bank Angle", "gravy:unit=°", "gravy:step=1"));
            GroundAvoidance = Config.Bind("Autopilot", "GroundAvoidance", true,
                new ConfigDescription("Safety: if the terrain under the route ahead (next ~25 s) comes within 100 m of your flight path, climb until there is 150 m again (gently near the stall; your own pitch input overrides it). Off on the final approach.", null, "gravy:label=Terrain Avoidance"));
            Autoland = Config.Bind("Autopilot", "Autoland", false,
                new ConfigDescription("EXPERIMENTAL. Instead of handing back at the final approach fix, fly the approach (glide slope, centreline, gear down, approach speed) and hand back just above the runway for you to flare and land.", null, "gravy:label=Autoland (Experimental)"));
            ApproachSpeed = Config.Bind("Autopilot", "ApproachSpeed", 0f,
                new ConfigDescription("Speed held on the approach with Autoland. 0 = automatic (70% of cruise, 45-90 m/s).", new AcceptableValueRange<float>(0f, 150f), "gravy:label=Approach Speed (0 = Auto)", "gravy:unit= m/s", "gravy:step=5"));
            HandBackHeight = Config.Bind("Autopilot", "HandBackHeight", 15f,
                new ConfigDescription("Autoland hands control back at this height above the ground (15 m = 50 ft).", new AcceptableValueRange<float>(5f, 100f), "gravy:label=Autoland Hand-back Height", "gravy:unit= m", "gravy:step=5"));

            // Must run after every Bind above, because it assigns new values to ManageThrottle,
            // AltitudeHold and AutopilotDiagnostics.
            MigrateSettings(freshConfig);
            // The instance is published before the patches are applied, so the Esc patch never
            // sees a null plugin once it is live.
            _instance = this;
            var harmony = new Harmony(Guid);
            // Each patch class is applied on its own with a message naming what is lost if it
            // fails.
            Patching.PatchClass(harmony, typeof(ToggleAutopilotPatch), "the route autopilot is unavailable (the map still works)");
            Patching.PatchClass(harmony, typeof(EscapeMenuPatch), "Esc closing the map also opens the game menu");
            Log.LogInfo("Flight Map 0.6.2 loaded (game version " + Application.version + ").");
        }

        /// <summary>
        /// Brings settings from older installs in line with the current defaults, once, when the plugin
        /// is updated (saved values the player changes afterwards are left alone).
        /// </summary>
        private void MigrateSettings(bool freshConfig)
        {
            try
            {
                // A file that lacks this key is an older install and gets 1, so every step below
                // runs once; a fresh file starts at the current version and none run. Each step
                // raises the stored version, so later launches skip it.
                var version = Config.Bind("Autopilot", "SettingsVersion", freshConfig ? CurrentSettingsVersion : 1, new ConfigDescription("Which defaults the settings were last updated to (don't change).", null, "gravy:hidden"));
                // Steps run in ascending order, and one launch may run several. Example: a version
                // 1 install turns Manage Throttle off, sets Hold Level at step 3, clears
                // diagnostics, then at step 5 moves that Hold Level to Follow Route, ending at
                // version 5.
                if (version.Value < 2)
                {
                    // The route autopilot leaves the throttle alone by default; older installs saved "on".
                    ManageThrottle.Value = false;
                    version.Value = 2;
                    Log.LogInfo("Flight Map: route autopilot leaves the throttle to you; Manage Throttle switched off (turn it back on in the settings if you want it).");
                }
                if (version.Value < 3)
                {
                    // The first steering-only build defaulted to "off": pitch by hand, trim on top.
                    AltitudeHold.Value = HoldLevelSetting;
                    version.Value = 3;
                    Log.LogInfo("Flight Map: route autopilot now holds you level by default; Altitude Hold set to Hold Level (\"Off (pilot only)\" in the settings for steering only).");
                }
                if (version.Value < 4)
                {
                    // Back off chatty developer logging.
                    AutopilotDiagnostics.Value = false;
                    version.Value = 4;
                    Log.LogInfo("Flight Map: autopilot diagnostics logging switched off (Debug > AutopilotDiagnostics turns it back on).");
                }
                if (version.Value < 5)
                {
                    // Routes got a planned cruise altitude: the old level-hold default moves to Follow Route.
                    if (AltitudeHold.Value == HoldLevelSetting)
                    {
                        AltitudeHold.Value = FollowRouteSetting;
                        Log.LogInfo("Flight Map: routes now have a planned cruise altitude and the route autopilot flies it; Altitude Hold set to Follow Route (\"Hold Level\" in the settings keeps the old hold-where-engaged behaviour).");
                    }
                    version.Value = 5;
                }
                // Only older files can contain these retired keys.
                if (!freshConfig)
                {
                    // Settings that no longer exist (just hides them in ConfigurationManager).
                    RemoveOldEntry("Autopilot", "CruiseAltitude");
                    RemoveOldEntry("Route", "MinPlanningSpeed");
                }
            }
            catch (Exception ex)
            {
                // Steps finished before a failure keep their new values and version number; the
                // rest run on the next launch.
                Log.LogWarning("Couldn't update old settings: " + ex.Message);
            }
        }

        private void RemoveOldEntry(string section, string key)
        {
            // Only if the line is actually in the config file (otherwise Remove() logs "didn't exist").
            if (System.IO.File.ReadAllText(Config.ConfigFilePath).IndexOf(key, StringComparison.Ordinal) < 0) return;
            var definition = new ConfigDefinition(section, key);
            // Binding a placeholder under the old name makes it a live entry so Remove can drop
            // it, and the Save afterwards writes the file without that line.
            Config.Bind(definition, "", new ConfigDescription("Unused.", null));
            Config.Remove(definition);
            Config.Save();
        }

        internal static void Verbose(string message)
        {
            // Reads the setting each call, so turning verbose logging on takes effect immediately.
            if (VerboseLogging.Value) Log.LogInfo(message);
        }

        // ----- Per-frame update -----
        private void Update()
        {
            var scene = FlightSceneScript.Instance;

            // Leaving flight also passes through here (scene becomes null), clearing route, map
            // and traffic before the early return below.
            if (scene != _scene)
            {
                _scene = scene;
                OnFlightChanged();
            }
            if (scene == null) return;

            // A failure in one piece must not starve the others.
            if (_runwayGate.Open) try { TickRunways(); } catch (Exception ex) { _runwayGate.Report(ex); }
            if (_mapGate.Open) try { MapImage.Tick(); } catch (Exception ex) { _mapGate.Report(ex); }

            // A failed read makes the rest of the frame treat the player as having no craft and
            // not flying; the last position stays cached.
            try { ReadCraftState(scene); }
            catch (Exception ex) { _hasCraft = _inAircraft = false; _craftGate.Report(ex); }
            FocusPosition = _craftPos; // the map shades the squares nearest it first

            // TickRoute catches its own errors in separate blocks, so it needs no gate here.
            TickRoute();

            if (_trafficGate.Open)
            {
                try
                {
                    // Traffic is only needed when something shows it: the full map, or a minimap
                    // that is on, has a craft to centre on and is not hidden with the game UI.
                    bool needs = _mapOpen || (_minimapVisible && _hasCraft && !FlightUIScript.UIHidden);
                    // The minimap asks for traffic a bit beyond its edge: with a 6000 m range that
                    // is 6000 × 1.5 + 200 = 9200 m. The full map passes 0.
                    float radius = _mapOpen ? 0f : MinimapRange.Value * 1.5f + 200f;
                    // No craft gives a null position; on an exception the contact list is cleared
                    // so stale contacts are not drawn.
                    Traffic.Tick(scene, needs, _hasCraft ? _craftPos : null, radius);
                }
                catch (Exception ex) { Traffic.Contacts.Clear(); _trafficGate.Report(ex); }
            }
            // Keys are handled after the route tick, so a map opened this frame is drawn in this
            // frame's OnGUI.
            if (_keysGate.Open) try { HandleKeys(); } catch (Exception ex) { _keysGate.Report(ex); }

            if (_mapOpen)
            {
                // Repeated every frame while the map is open, and again in OnGUI, so the cursor
                // stays unlocked and visible for the map's mouse input.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        void OnFlightChanged()
        {
            // Runway loading restarts from the first quick retry, and the full map is set to refit
            // the whole map the next time it is drawn.
            _runwaysLoaded = false;
            _runwayTries = 0;
            CurrentRoute = null;
            _replanNote = null;
            // Each cleanup call has its own try so one failing does not leave the others undone;
            // failures go to the scene gate.
            try { RouteInfo.Set(null); } catch (Exception ex) { _sceneGate.Report(ex); }
            _viewMetresPerPixel = -1f;
            try { RouteAutopilot.Reset(); } catch (Exception ex) { _sceneGate.Report(ex); }
            try { Traffic.Clear(); } catch (Exception ex) { _sceneGate.Report(ex); }
            try { MapImage.Clear(); } catch (Exception ex) { _sceneGate.Report(ex); }
            try { EasterEggs.Clear(); } catch (Exception ex) { _sceneGate.Report(ex); }
            if (_mapOpen)
            {
                // Closing here also restores the cursor state saved when the map opened.
                try { CloseMap(); } catch (Exception ex) { _sceneGate.Report(ex); }
            }
        }

        private void TickRunways()
        {
            float now = Time.unscaledTime;

            if (!_runwaysLoaded)
            {
                if (now >= _nextRunwayAttempt)
                {
                    // Retry spacing grows after five quick tries: tries 1 to 5 wait 2 s, from the
                    // sixth on 30 s. The first recheck for changed start locations is pushed 5 s
                    // past the attempt.
                    _nextRunwayAttempt = now + (++_runwayTries < 6 ? 2f : 30f);
                    _runwaysLoaded = Runways.TryLoad();
                    _nextRunwayRecheck = now + 5f;
                }
                // Until runways load, no change check is made.
                return;
            }

            // Runway start locations can change as islands load; check occasionally.
            if (now >= _nextRunwayRecheck)
            {
                _nextRunwayRecheck = now + 5f;
                // A reload that fails here does not clear the loaded flag; the next check 5 s
                // later will try again only if the start locations change again.
                if (Runways.RegisteredChanged())
                {
                    Verbose("Runways: start locations changed, reloading.");
                    Runways.TryLoad();
                }
            }
        }

        private void TickRoute()
        {
            try
            {
                if (CurrentRoute != null && _hasCraft)
                {
                    // The autopilot's craft position is used when it has one; otherwise the cached
                    // position, with the on-ground flag.
                    Vector3? rel = RouteAutopilot.CraftPosition;
                    // The on-ground flag is passed only with the cached position; when the
                    // autopilot supplies its own position it counts as airborne.
                    CurrentRoute.Update(rel ?? _craftPos, rel == null && _onGround);
                    // May replace CurrentRoute with a re-plan during this same tick.
                    SelfCorrect();
                }
            }
            catch (Exception ex) { _routeGate.Report(ex); }
            // Always runs, so the switch-off reliably releases the controls even mid-error.
            try { RouteAutopilot.Tick(CurrentRoute); }
            catch (Exception ex) { _routeGate.Report(ex); }
            try
            {
                // A finished route is logged and dropped, and RouteInfo is then handed the current
                // route (null clears it) every tick.
                if (CurrentRoute != null && CurrentRoute.Complete)
                {
                    Log.LogInfo("Route to " + CurrentRoute.Runway.Label + " complete.");
                    CurrentRoute = null;
                }
                RouteInfo.Set(CurrentRoute);
            }
            catch (Exception ex) { _routeGate.Report(ex); }
        }

        /// <summary>
        /// Watches the craft against the route: logs when the approach commits (the route freezes), and
        /// re-plans from where the craft ended up when the <see cref="RouteMonitor"/> gives a reason.
        /// </summary>
        private void SelfCorrect()
        {
            // Captured once because PlanRoute replaces CurrentRoute part way through.
            var route = CurrentRoute;
            if (!_inAircraft || route == null) return; // can't guide or judge a character roaming the world

            // Frozen means the approach has started; it is logged once per route object using
            // _frozenLogged.
            if (route.Frozen && _frozenLogged != route)
            {
                _frozenLogged = route;
                Log.LogInfo("Route to " + route.Runway.Label + ": approach begun (" + Geo.Distance(route.FinalStart - route.Progress) + " before the final fix); the route is no longer re-planned.");
            }

            // Horizontal speed and vertical speed are passed separately; the two time values let
            // the monitor time its own checks.
            string reason = _monitor.Check(route, _craftPos, _craftTrack, Geo.Flat(_craftVel).magnitude, _craftVel.y, _onGround, Time.time, Time.deltaTime);
            // Passing the same runway with a reason makes PlanRoute count this as a re-plan.
            if (reason != null) PlanRoute(route.Runway, reason);
        }

        /// <summary>Updates the cached local-craft position, velocity and on-ground flag.</summary>
        private void ReadCraftState(FlightSceneScript scene)
        {
            var player = scene.LocalPlayer;
            var aircraft = player == null ? null : player.Aircraft;
            // Counts as being in an aircraft only when it has a main cockpit; otherwise a
            // character on foot may still give a position below.
            _inAircraft = aircraft != null && aircraft.MainCockpit != null;

            _hasCraft = false;
            // Defaults for the case of neither aircraft nor character: no craft, treated as on the
            // ground, and the old position left in place.
            _onGround = true;

            if (_inAircraft)
            {
                _craftPos = aircraft.GlobalPosition;
                _craftVel = aircraft.Velocity;
                Vector3 fwd = aircraft.MainCockpit.transform.forward;
                // Below 5 m/s horizontal the velocity direction means little, so the cockpit's
                // nose heading is used instead.
                _craftTrack = Geo.Flat(_craftVel).magnitude > 5f ? Geo.VectorToHeading(_craftVel) : Geo.VectorToHeading(fwd);
                _craftAgl = aircraft.AltitudeAgl;
                // Anything under 15 m above ground counts as on the ground, which also makes a
                // plan start with a take-off.
                _onGround = _craftAgl < 15f;
                _hasCraft = true;
            }
            else if (player != null && player.CharacterActor != null)
            {
                // The character's position is converted with Geo.ToAbsolute to match the
                // aircraft's global position; _onGround stays true from the default above.
                _craftPos = Geo.ToAbsolute(player.CharacterActor.Position);
                _craftVel = Vector3.zero;
                _craftTrack = Geo.VectorToHeading(player.CharacterActor.Forward);
                _craftAgl = 0f;
                _hasCraft = true;
            }
        }

        // ----- Input (polled, not consumed: other mods can still read these keys) -----
        private void HandleKeys()
        {
            var keyboard = Keyboard.current;
            // No keyboard device means no shortcuts this frame.
            if (keyboard == null) return;

            // Typing in the chat (or any other text field) shouldn't open the map or move the minimap.
            if (!KeyboardForGame()) return;

            // The same key opens and closes the full map.
            if (Pressed(keyboard, MapKey))
            {
                if (_mapOpen) CloseMap();
                else OpenMap();
            }
            if (Pressed(keyboard, MinimapKey)) _minimapVisible = !_minimapVisible;
            // Each press divides or multiplies the range by 1.5 within 1000 to 60000 m. Example
            // from 6000 m in: 4000, 2667, 1778, 1185, then 1000.
            if (Pressed(keyboard, MinimapZoomInKey)) MinimapRange.Value = Mathf.Max(1000f, MinimapRange.Value / 1.5f);
            if (Pressed(keyboard, MinimapZoomOutKey)) MinimapRange.Value = Mathf.Min(60000f, MinimapRange.Value * 1.5f);

            // Esc closes the map without also opening the game's menu (patch below).
            if (_mapOpen && keyboard.escapeKey.wasPressedThisFrame)
            {
                // Recorded before CloseMap clears _mapOpen, so EscapeIsForMap still recognises
                // this frame's Esc after the map is shut.
                _escapeClosedFrame = Time.frameCount;
                CloseMap();
            }
        }

        /// <summary>
        /// True unless the player is typing in a text field (chat is the one in the flight scene; this
        /// asks the game's own knowledge, which also knows about menus). If that check ever breaks, the
        /// keys are simply active, as they were before.
        /// </summary>
        private static bool KeyboardForGame()
        {
            // After one failure the game's check is not tried again.
            if (_keyboardCheckBroken) return true;
            try
            {
                var ui = Assets.Scripts.Game.Instance?.UserInterface;
                // With no user interface object yet, keys count as meant for the game.
                return ui == null || ui.AllowKeyboardInputs;
            }
            catch (Exception ex)
            {
                _keyboardCheckBroken = true;
                Log.LogWarning("Can't tell when you're typing in the chat (" + ex.GetType().Name + ": " + ex.Message + "); map keys stay active while typing.");
                return true;
            }
        }

        /// <summary>A key that isn't on the keyboard never matches (disabled).</summary>
        private static readonly HashSet<Key> BadKeys = new HashSet<Key>();
        private static readonly Color NoteColor = new Color(1f, 0.82f, 0.35f);
        /// <summary>
        /// One list reused by DrawRouteSummary and DrawGuidance; each clears it first, so its
        /// contents are only valid until the next of those calls.
        /// </summary>
        private static readonly List<string> GuidanceLines = new List<string>();

        private static bool Pressed(Keyboard keyboard, ConfigEntry<Key> entry)
        {
            Key key = entry.Value;
            // Key.None is the way to switch a shortcut off; keys already found missing are skipped
            // without another exception.
            if (key == Key.None || BadKeys.Contains(key)) return false;
            // The keyboard indexer throws for keys this keyboard lacks; that key is then
            // remembered in BadKeys, so the warning is logged once and the shortcut stays off for
            // the session.
            try { return keyboard[key].wasPressedThisFrame; }
            catch (Exception)
            {
                BadKeys.Add(key);
                Log.LogWarning(entry.Definition.Key + " is set to '" + key + "', which isn't a key on the keyboard: that shortcut is off until you rebind it.");
                return false;
            }
        }

        /// <summary>True when Esc closed the map this frame (so the game menu patch should ignore it).</summary>
        internal static bool EscapeIsForMap()
        {
            var p = _instance;
            var keyboard = Keyboard.current;
            // Covers both orders within a frame: if the patch runs before Update the map is still
            // open, and if after, the frame number matches the one HandleKeys stored when closing.
            return p != null && keyboard != null && keyboard.escapeKey.wasPressedThisFrame &&
                   (p._mapOpen || p._escapeClosedFrame == Time.frameCount);
        }

        private void OpenMap()
        {
            _mapOpen = true;
            // Saved before Update and OnGUI start forcing the cursor free, so CloseMap can restore
            // the game's state.
            _savedLockMode = Cursor.lockState;
            _savedCursorVisible = Cursor.visible;
            // Re-fit so newly loaded islands are included (fast: just re-crops the saved map image).
            if (_viewMetresPerPixel <= 0f && MapImage.HasAny) FitWholeMap(FullMapRect());
            else if (_viewMetresPerPixel <= 0f) { _viewCenter = new Vector2(_craftPos.x, _craftPos.z); _viewMetresPerPixel = 40f; }
        }

        private void CloseMap()
        {
            _mapOpen = false;
            _dragging = false;
            // Also ends any pan in progress so a later click does not continue it.
            Cursor.lockState = _savedLockMode;
            Cursor.visible = _savedCursorVisible;
        }

        private void PlanRoute(RunwayEnd runway, string reason = null)
        {
            var previous = CurrentRoute;
            // Only a reasoned re-plan to the same runway counts as a re-plan; clicking another
            // runway, or the Replan button (no reason), starts a fresh plan with a count of 0.
            bool replanning = reason != null && previous != null && previous.Runway == runway;
            // A character on foot is planned like a craft on the ground, starting with a take-off.
            bool onGround = _onGround || !_inAircraft;

            float seaLevel = Geo.SeaLevel;
            // Stored on Route so its own text can give altitudes above sea level.
            Route.SeaLevelForText = seaLevel;

            var request = new RouteRequest
            {
                Destination = runway,
                Start = _craftPos,
                StartHeading = _craftTrack,
                OnGround = onGround,
                BankDegrees = PlanningBank(),
                ReplanCount = replanning ? previous.Request.ReplanCount + 1 : 0,
                ReplanReason = replanning ? reason : null
            };

            if (onGround)
            {
                // Re-planning a ground start keeps the original take-off point and runway, so a
                // craft rolling along the runway does not move the departure to where it happens
                // to be.
                if (replanning && previous.Request.OnGround)
                {
                    request.Start = previous.Request.Start;
                    request.StartHeading = previous.Request.StartHeading;
                    request.Departure = previous.Request.Departure;
                }
                else
                {
                    // FindDeparture fills in the start point and heading; when it finds no runway
                    // it leaves them at the craft's position and track.
                    request.Departure = FindDeparture(runway, out var departureStart, out var departureHeading);
                    request.Start = departureStart;
                    request.StartHeading = departureHeading;
                }
            }

            // Speed and altitude are worked out after Start is settled, because the automatic
            // altitude depends on the start point; PlanningAltitude answers above sea level, so
            // sea level is added here.
            request.Speed = PlanningSpeed(onGround, out var speedSource);
            request.CruiseAltitude = PlanningAltitude(runway, request.Start, onGround, out var altitudeSource) + seaLevel;

            var route = new Route(request);
            // Terrain warnings need the finished path and profile, so they come after the route is
            // built and before it becomes current.
            AddTerrainWarnings(route);
            CurrentRoute = route;
            // Resets the monitor's timing so a fresh plan is not judged against the old one.
            _monitor.Planned(Time.time);
            if (route.IsReplan) { _replanNote = reason; _replannedAt = Time.unscaledTime; }
            else _replanNote = null;

            string departureText = request.Departure != null ? " taking off from " + request.Departure.Label
                : onGround ? " taking off straight ahead" : "";
            // When the route's cruise ends up more than 1 m below the requested one, the log notes
            // the request as capped because the route is short.
            string cruiseText = string.Format("cruise {0:F0} m ({1}", route.CruiseAltitude - seaLevel, altitudeSource)
                + (route.CruiseAltitude < request.CruiseAltitude - 1f ? string.Format(", {0:F0} m capped: short route", request.CruiseAltitude - seaLevel) : "") + ")";
            Log.LogInfo("Route " + (route.IsReplan ? string.Format("re-planned (#{0}: {1})", request.ReplanCount, reason) : "planned") + " to " + runway.Label + " [" + runway.GameName + "]" + departureText + ": "
                + string.Format("{0} approach, {1} at {2:F0} m/s ({3}), ", route.ApproachKind, cruiseText, route.PlannedSpeed, speedSource)
                + string.Format("bank {0:F0}° -> min turn radius {1}, final {2}, ", route.BankDegrees, Geo.Distance(route.TurnRadius), Geo.Distance(route.FinalLength))
                + "track " + Geo.Distance(route.Path.Length)
                + (route.TopOfClimb > 0f ? ", top of climb at " + Geo.Distance(route.TopOfClimb) : "")
                + (route.TopOfDescent > 0f ? ", top of descent at " + Geo.Distance(route.TopOfDescent) : "") + "; "
                + string.Join(" -> ", route.Waypoints.Select(w => w.Name + " " + string.Format("{0:F0} m", w.Position.y - seaLevel)))
                + (route.Warnings.Count > 0 ? ". Notes: " + string.Join("; ", route.Warnings) : ""));
        }

        // ----- Route sizing settings -----
        /// <summary>The bank angle a plan should size its turns with: the cruise setting, kept 5° below the
        /// autopilot's ceiling so it has (usually) a little headroom while turning.</summary>
        private static float PlanningBank()
        {
            // Example: Turn Bank 25° with Max Bank 30° gives 25°; Max Bank 20° gives 15°. With Max
            // Bank at its 10° minimum, 5° would result and is raised to 8°.
            return Mathf.Clamp(Mathf.Min(TurnBankAngle.Value, MaxBankAngle.Value - 5f), 8f, 45f);
        }

        /// <summary>
        /// The speed a route is planned for (the setting, else your current speed, else 100 m/s). In the
        /// air, flying faster than that plans for your current speed instead.
        /// </summary>
        private float PlanningSpeed(bool ground, out string source)
        {
            // On foot the current speed counts as 0.
            float current = _inAircraft ? Geo.Flat(_craftVel).magnitude : 0f;
            float basis = SettingSpeed(ground, out source);

            // Only in the air, and only more than 1 m/s over the basis. Example: basis 100 m/s,
            // flying 130.4 m/s plans for 130; flying 100.8 m/s keeps 100.
            if (!ground && current > basis + 1f)
            {
                source = string.Format("your speed now, above the {0:F0} m/s planned", basis);
                return Mathf.Round(current);
            }
            return basis;
        }

        /// <summary>The planned speed setting itself, leaving your speed out (used to let fast flying re-plan).</summary>
        private float SettingSpeed(bool ground, out string source)
        {
            float set = PlannedSpeed.Value;
            if (set > 0f)
            {
                source = "set";
                // Any set speed below 30 m/s is raised to 30.
                return Mathf.Max(set, 30f);
            }

            float current = _inAircraft ? Geo.Flat(_craftVel).magnitude : 0f;
            // Flying faster than 40 m/s is rounded to the nearest 5 m/s: 83 m/s plans for 85.
            if (!ground && current > 40f)
            {
                source = "auto: your speed";
                return Mathf.Round(current / 5f) * 5f;
            }

            source = "auto";
            return DefaultPlannedSpeed;
        }

        /// <summary>
        /// The cruise altitude (m above sea level) a route is planned for (the setting, else your
        /// current altitude when you're cruising, else from the distance to the destination).
        /// </summary>
        private float PlanningAltitude(RunwayEnd runway, Vector3 start, bool ground, out string source)
        {
            float seaLevel = Geo.SeaLevel;
            float set = PlannedAltitude.Value;
            // A set altitude is returned as it is, already above sea level.
            if (set > 0f) { source = "set"; return set; }

            // Cruising means airborne, more than 600 m above the ground and climbing or sinking
            // slower than 3 m/s; the altitude is rounded to 100 m, so 2437 m gives 2400 m.
            if (!ground && _craftAgl > 600f && Mathf.Abs(_craftVel.y) < 3f)
            {
                source = "auto: your altitude";
                return Mathf.Round((_craftPos.y - seaLevel) / 100f) * 100f;
            }

            // Automatic: from the distance, and at least 600 m above the destination and 300 m above the start.
            float byDistance = Mathf.Clamp(Geo.Flat(runway.Threshold - start).magnitude * 0.04f, 600f, 6000f);
            byDistance = Mathf.Max(byDistance, runway.Threshold.y - seaLevel + 600f, start.y - seaLevel + 300f);
            source = "auto: from the distance";
            return Mathf.Round(byDistance / 100f) * 100f;
        }

        /// <summary>
        /// Where the craft is sitting or taking off from: if it's lined up on a runway its own end; else,
        /// if it's near an island, that island's end facing the way it's pointing or the way the route
        /// goes (the destination if it's the same island); else null (the caller takes off straight ahead).
        /// </summary>
        private RunwayEnd FindDeparture(RunwayEnd destination, out Vector3 start, out float heading)
        {
            // Defaults used when no departure runway is found: the craft's own position and track.
            start = _craftPos;
            heading = _craftTrack;

            // Lined up with its (or a nearby) runway?
            RunwayEnd aligned = null;
            float bestAlignment = 45f;
            foreach (var end in Runways.AllEnds)
            {
                RunwayGeometry.Measure(end, _craftPos, out var along, out var across);
                // Only ends the craft is on or next to count: within 45 m of the centreline, from
                // 200 m before the end to 100 m past its length (at least 400 m long for this
                // check).
                if (Mathf.Abs(across) > 45f || along < -200f || along > Mathf.Max(end.Length, 400f) + 100f) continue;
                float alignment = Mathf.Abs(Mathf.DeltaAngle(_craftTrack, end.HeadingDegrees));
                // Among those, the one whose heading differs least from the craft's track wins,
                // and it must be within 45°.
                if (alignment < bestAlignment) { aligned = end; bestAlignment = alignment; }
            }
            // A lined-up craft starts from where it is, turned to the runway heading.
            if (aligned != null) { heading = aligned.HeadingDegrees; return aligned; }

            // On (or above) an island: take off from one of its runways.
            Airport near = null;
            float nearDistance = float.MaxValue;
            foreach (var airport in Runways.Airports)
            {
                // Distance to the edge of the airport's area (centre distance less its extent);
                // the nearest one under 2.5 km is taken.
                float distance = Geo.Flat(airport.Center - _craftPos).magnitude - airport.Extent;
                if (distance < 2500f && distance < nearDistance) { near = airport; nearDistance = distance; }
            }
            if (near == null) return null;

            // Leaving from the destination's own island takes off the way the destination runway
            // lands; otherwise towards the destination threshold.
            float towards = near.Name == destination.Airport
                ? destination.HeadingDegrees
                : Geo.VectorToHeading(Geo.Flat(destination.Threshold - near.Center));
            // The runway end whose heading is nearest that direction; start becomes its threshold.
            // An airport with no runways yields null and keeps the craft's position.
            var departure = (from end in near.Runways orderby Mathf.Abs(Mathf.DeltaAngle(end.HeadingDegrees, towards)) select end).FirstOrDefault();
            if (departure != null) { start = departure.Threshold; heading = departure.HeadingDegrees; }
            return departure;
        }

        private static void AddTerrainWarnings(Route route)
        {
            float seaLevel = Geo.SeaLevel;

            // High ground under the approach: the route still lands there, but warn so it isn't a surprise.
            float? approach = Runways.ApproachTerrain(route.Runway);
            // A negative approach terrain value flags high ground under the approach; the route
            // still goes there.
            if (approach.HasValue && approach.Value < 0f)
                route.Warnings.Add("high ground under the approach to " + route.Runway.Label + " (you can still land there; watch your height)");

            // Ridges and towers crossing the track from the start to the approach line: note the biggest
            // shortfall against the planned profile (plus the Ground Avoidance margin), i.e. how much
            // higher the planned cruise would need to be.
            float from = route.Request.OnGround ? route.Waypoints[0].PathDistance : 0f; // skip the take-off run
            float worstMargin = 0f, worstHeight = 0f, worstAhead = 0f;
            // Samples every 400 m up to the end of the descent, only where the map image knows the
            // ground height. Example: ground 1200 m under a profile at 1300 m gives a margin of
            // 1200 + 150 − 1300 = 50 m, which is reported.
            for (float distance = from; distance < route.DescentEnd; distance += 400f)
            {
                Vector2 ground = route.Path.PositionAt(distance);
                if (MapImage.TryHeightAt(ground.x, ground.y, out var groundHeight))
                {
                    float margin = groundHeight + 150f - route.ProfileAltitude(distance);
                    if (margin > worstMargin) { worstMargin = margin; worstHeight = groundHeight; worstAhead = distance; }
                }
            }
            if (worstMargin > 0f)
                route.Warnings.Add(string.Format("high ground near the route ({0:F0} m, {1} along): ", worstHeight - seaLevel, Geo.Distance(worstAhead))
                    + "plan a higher cruise, or Terrain Avoidance will climb");
        }

        /// <summary>Re-plans (or notes the change) after a cruise-setting button press.</summary>
        private void CruiseSettingsChanged()
        {
            var route = CurrentRoute;
            if (route == null) return;
            // Once the approach has begun the route is frozen, so new settings only leave a note
            // for the next plan.
            if (route.Frozen)
            {
                _replanNote = "approach begun: the new cruise settings apply to the next route";
                _replannedAt = Time.unscaledTime;
                return;
            }
            PlanRoute(route.Runway, "cruise settings changed");
        }

        // ----- Drawing -----
        private void OnGUI()
        {
            // Nothing is drawn outside flight, or when the game UI is hidden unless the full map
            // is open.
            if (_scene == null || (FlightUIScript.UIHidden && !_mapOpen)) return;
            // With only the minimap up, non-repaint events go to the drag handler alone and the
            // minimap is drawn only on Repaint; the full map continues below for every event
            // because its GUILayout toolbar needs the layout and mouse passes.
            if (!_mapOpen && Event.current.type != EventType.Repaint)
            {
                // Mouse events for dragging the minimap.
                if (_minimapVisible && _hasCraft && Event.current.isMouse && _drawGate.Open)
                    try { HandleMinimapDrag(Event.current); } catch (Exception ex) { _drawGate.Report(ex); }
                return;
            }
            if (!_drawGate.Open) return;
            GUI.depth = -100; // draw over the game's own displays
            try
            {
                if (_mapOpen)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    DrawFullMap();
                }
                else if (_minimapVisible && _hasCraft)
                {
                    // A drag is ended here if the cursor got locked, the mouse went away or the
                    // button was released where no MouseUp reached this code; its position is
                    // still saved.
                    if (_miniDragging && (!CursorFree() || Mouse.current == null || !Mouse.current.leftButton.isPressed))
                        EndMinimapDrag(); // left the window / lost focus / released outside our callbacks
                    Rect miniRect = MinimapRect();
                    DrawMinimap(miniRect);
                    // The handle bar shows only with a free cursor, while hovering the minimap or
                    // dragging it.
                    if (CursorFree() && (_miniDragging || miniRect.Contains(Event.current.mousePosition)))
                        DrawMinimapHandle(miniRect);
                    if (CurrentRoute != null && ShowGuidancePanel.Value && _inAircraft) DrawGuidance(miniRect);
                }
            }
            catch (Exception ex) { _drawGate.Report(ex); }
        }

        /// <summary>Minimap edge length in screen pixels.</summary>
        private static float MinimapPixels()
        {
            // Kept between 60 px and the shorter screen side less 32 px. Example: at 1920×1080 the
            // limit is 1048 px, so a 260 px setting stays 260.
            return Mathf.Clamp(MinimapSize.Value, 60f, Mathf.Max(60f, Mathf.Min(Screen.width, Screen.height) - 32f));
        }

        /// <summary>Screen pixels per one game-GUI pixel (how much the game UI enlarges with resolution and its UI scale).</summary>
        private static float GameUiFactor()
        {
            try
            {
                // The game's UI scaler's own formula (reference square side 720..1080, times its UI scale).
                float side = Mathf.Max(1f, Screen.height);
                // Screen height over the height clamped to 720..1080, times the UI scale (at least
                // 0.1). Example: 1440 px high with scale 1 gives 1440 / 1080 = 1.33; 600 px high
                // gives 600 / 720 = 0.83.
                return (side / Mathf.Clamp(side, 720f, 1080f)) * Mathf.Max(0.1f, UserInterfaceScaleScript.UserInterfaceScale);
            }
            catch (Exception) { return 1f; }
        }

        /// <summary>
        /// The rectangle the minimap may roam in: the screen inset by the game's usual screen-edge margins
        /// (its toolbar/safe-area inset, scaled like UI elements are), so it shares room with the bottom-right
        /// system menu button and the game's top-right panel.
        /// </summary>
        private static Rect MinimapRoom(float size)
        {
            float left = 16f, top = 16f, right = 16f, bottom = 16f; // ~the game's own safe-area padding
            try
            {
                var margins = UserInterfaceScaleScript.Margins;
                if (margins != null)
                {
                    float factor = GameUiFactor();
                    left += margins.left * factor;
                    top += margins.top * factor;
                    right += margins.right * factor;
                    bottom += margins.bottom * factor;
                }
            }
            catch (Exception) { } // game not ready: keep the fixed inset

            // The room is where the top-left corner may go, so the minimap's own size is already
            // taken off. Example: 1920 px wide, 16 px each side, size 260: x from 16, width 1628,
            // so the right edge can reach 1904.
            return new Rect(left, top, Mathf.Max(0f, Screen.width - left - right - size), Mathf.Max(0f, Screen.height - top - bottom - size));
        }

        /// <summary>
        /// The minimap's current square (during a drag: where the mouse puts it; otherwise the configured
        /// or remembered spot in its room, falling back to the chosen corner).
        /// </summary>
        private Rect MinimapRect()
        {
            float size = MinimapPixels();
            Rect room = MinimapRoom(size);

            Vector2 corner;
            float nx = MinimapPositionX.Value, ny = MinimapPositionY.Value;
            // A drag in progress wins, then a saved position (both fractions set and not NaN),
            // then the corner setting.
            if (_miniDragging) corner = _miniDragPos;
            else if (nx >= 0f && ny >= 0f && !float.IsNaN(nx) && !float.IsNaN(ny))
                corner = new Vector2(room.x + Mathf.Clamp01(nx) * room.width, room.y + Mathf.Clamp01(ny) * room.height);
            else
            {
                var spot = MinimapCornerSetting.Value;
                bool right = spot == MinimapCorner.TopRight || spot == MinimapCorner.BottomRight;
                bool bottom = spot == MinimapCorner.BottomLeft || spot == MinimapCorner.BottomRight;
                corner = new Vector2(right ? room.xMax : room.xMin, bottom ? room.yMax : room.yMin);
            }
            // Clamped so a drag never pushes the minimap out of its room.
            corner.x = Mathf.Clamp(corner.x, room.xMin, room.xMax);
            corner.y = Mathf.Clamp(corner.y, room.yMin, room.yMax);
            return new Rect(corner.x, corner.y, size, size);
        }

        /// <summary>Clears the dragged position, back to the chosen corner (also runs when you pick a new corner in the settings).</summary>
        internal static void ResetMinimapPosition(bool save = true)
        {
            if (MinimapPositionX == null || MinimapPositionY == null) return;
            var file = MinimapPositionX.ConfigFile;
            bool wasAutoSave = file.SaveOnConfigSet;
            // Both entries are set with auto-save off so the file is not written twice, then the
            // previous auto-save state is restored.
            file.SaveOnConfigSet = false; // one Save for both entries, below
            MinimapPositionX.Value = -1f;
            MinimapPositionY.Value = -1f;
            file.SaveOnConfigSet = wasAutoSave;
            // The settings-change handler passes false; the menu button passes true.
            if (save) file.Save();
        }

        /// <summary>True when the game shows a free cursor (flight menus, map): the drag handle is then clickable/visible.</summary>
        private static bool CursorFree()
        {
            // Only when the cursor is unlocked and visible can the player click the handle.
            return Cursor.lockState != CursorLockMode.Locked && Cursor.visible;
        }

        private static Rect HandleRect(Rect mini)
        {
            return new Rect(mini.x, mini.y, mini.width, Mathf.Min(HandleHeight, mini.height));
        }

        /// <summary>Drag-to-move for the minimap (left mouse; swallows the event while it's happening), and release.</summary>
        private void HandleMinimapDrag(Event e)
        {
            // A locked cursor ends any drag without saving its position.
            if (!CursorFree())
            {
                _miniDragging = false;
                return;
            }

            Rect rect = MinimapRect();
            switch (e.type)
            {
                case EventType.MouseDown:
                    // Only a left press inside the top handle strip starts a drag; other presses
                    // pass through.
                    if (e.button != 0 || !HandleRect(rect).Contains(e.mousePosition)) return;
                    _miniDragging = true;
                    // The grab offset keeps the minimap from jumping so its corner sits under the
                    // mouse.
                    _miniGrab = e.mousePosition - rect.position;
                    _miniDragPos = rect.position;
                    // Using the events stops other IMGUI code from acting on them while dragging.
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!_miniDragging) return;
                    _miniDragPos = e.mousePosition - _miniGrab;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (!_miniDragging) return;
                    // The release point gives the final position before it is saved.
                    _miniDragPos = e.mousePosition - _miniGrab;
                    EndMinimapDrag();
                    e.Use();
                    break;
            }
        }

        /// <summary>Finishes a drag: remembers where the minimap is, relative to its room.</summary>
        private void EndMinimapDrag()
        {
            _miniDragging = false;
            Rect room = MinimapRoom(MinimapPixels());

            var file = MinimapPositionX.ConfigFile;
            bool wasAutoSave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            // Stored as fractions of the room. Example: room starting at x 16 and 1628 wide,
            // dropped at x 830: (830 − 16) / 1628 = 0.5. A zero-width room, when the minimap fills
            // the space, stores 0.
            MinimapPositionX.Value = room.width > 0f ? Mathf.Clamp01((_miniDragPos.x - room.x) / room.width) : 0f;
            MinimapPositionY.Value = room.height > 0f ? Mathf.Clamp01((_miniDragPos.y - room.y) / room.height) : 0f;
            file.SaveOnConfigSet = wasAutoSave;
            // One write for both entries.
            file.Save();
        }

        /// <summary>The handle bar at the top of the minimap (drawn only while it can be dragged).</summary>
        private void DrawMinimapHandle(Rect mini)
        {
            Rect bar = HandleRect(mini);
            // Brighter while dragging or hovering the bar itself.
            bool strong = _miniDragging || bar.Contains(Event.current.mousePosition);
            Draw.Rect(bar, new Color(0f, 0f, 0f, strong ? 0.8f : 0.55f));
            for (int i = -1; i <= 1; i++) // grip lines
                Draw.Rect(new Rect(bar.center.x - 10f, bar.center.y + i * 3f - 0.5f, 20f, 1f), new Color(1f, 1f, 1f, strong ? 0.9f : 0.5f));
            Draw.Text(new Vector2(bar.x + 6f, bar.center.y), "Drag to move", new Color(1f, 1f, 1f, strong ? 1f : 0.7f), 11, TextAnchor.MiddleLeft, Color.black, bar, bar.width * 0.4f);
        }

        /// <summary>The area used by the full map (the screen less a 40-pixel margin).</summary>
        private Rect FullMapRect()
        {
            // The full map leaves a 40 px band on every side of the screen.
            float margin = 40f;
            return new Rect(margin, margin, Screen.width - margin * 2f, Screen.height - margin * 2f);
        }

        private void FitWholeMap(Rect rect)
        {
            // Without map bounds yet, the view centres on the craft at 40 m per pixel.
            if (!MapImage.TryGetBounds(out var min, out var max))
            {
                _viewCenter = new Vector2(_craftPos.x, _craftPos.z);
                _viewMetresPerPixel = 40f;
                return;
            }

            Vector2 span = max - min;
            _viewCenter = min + span / 2f;
            // Uses the tighter of the two axes plus 2% spare, clamped to 1..400 m per pixel.
            // Example: 40 km × 20 km into 1840×1000 px gives max(21.7, 20) × 1.02 ≈ 22.2.
            _viewMetresPerPixel = Mathf.Clamp(Mathf.Max(span.x / rect.width, span.y / rect.height) * 1.02f, 1f, 400f);
        }

        private void DrawMinimap(Rect rect)
        {
            var palette = Palette.Current;
            // Range is the distance from centre to edge, so the scale is twice it over the width:
            // 6000 m on 260 px is about 46 m per pixel.
            var view = new MapView(rect, new Vector2(_craftPos.x, _craftPos.z), (MinimapRange.Value * 2f) / rect.width);

            // Backdrop
            Draw.Rect(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), new Color(0f, 0f, 0f, 0.6f));
            view.DrawTerrain();
            view.DrawGrid(false);
            // Runway detail is drawn only at ranges up to 15 km.
            view.DrawRunways(MinimapRange.Value <= 15000f, false);
            // Layers are drawn back to front: terrain, grid, runways, route, easter eggs, traffic,
            // the autopilot's steering point, then the own craft on top.
            if (CurrentRoute != null) view.DrawRoute(CurrentRoute, _craftPos, false);
            EasterEggs.Draw(view, false);
            view.DrawTraffic(LabelsOnMinimap.Value, 7f);
            if (RouteAutopilot.Active) view.DrawCarrot(RouteAutopilot.Carrot);

            // Own craft (at the view centre), pointing where it's heading
            Draw.Aircraft(view.ToScreen(_craftPos), _craftTrack, 9f, palette.OwnShip);

            // Labels: north, ring size, heading.
            view.Text(new Vector2(rect.center.x, rect.y + 2f), "N", palette.Text, 12, TextAnchor.UpperCenter);
            string ringText = Geo.Distance(MinimapRange.Value);
            view.Text(new Vector2(rect.x + 4f, rect.yMax - HandleHeight), ringText, palette.Text, 11, TextAnchor.UpperLeft);
            if (_inAircraft)
            {
                float altitude = _craftPos.y - Geo.SeaLevel;
                string headingText = string.Format("HDG {0:000}°  ALT {1:F0} m", _craftTrack, altitude);
                // Room left beside the range label; when heading and altitude do not fit, only the
                // heading is shown.
                float room = rect.width - 12f - Draw.Measure(ringText, 11).x;
                if (Draw.Measure(headingText, 11).x > room) headingText = string.Format("HDG {0:000}°", _craftTrack);
                view.Text(new Vector2(rect.xMax - 4f, rect.yMax - HandleHeight), headingText, palette.Text, 11, TextAnchor.UpperRight, Mathf.Max(30f, room));
            }

            Draw.Frame(rect, palette.Frame);
        }

        private void DrawFullMap()
        {
            Event e = Event.current;
            Rect rect = FullMapRect();

            // The view needs fitting on first draw and after a flight change reset it to -1.
            if (_viewMetresPerPixel <= 0f)
            {
                if (MapImage.HasAny) FitWholeMap(rect);
                else { _viewCenter = new Vector2(_craftPos.x, _craftPos.z); _viewMetresPerPixel = 40f; }
            }

            var view = new MapView(rect, _viewCenter, _viewMetresPerPixel);
            // The runway under the mouse is only looked up where it is used: for the tooltip on
            // Repaint and for the click on MouseDown.
            RunwayEnd hovered = (e.type == EventType.Repaint || e.type == EventType.MouseDown)
                ? view.RunwayEndNear(e.mousePosition, 16f) : null;

            if (e.type == EventType.Repaint)
                DrawMapContents(rect, view, hovered);

            // The toolbar runs for every event so its buttons work; map input runs after it, so a
            // click a button has used no longer reaches the map.
            DrawMapToolbar(rect, e.type == EventType.Repaint);
            HandleMapInput(rect, view, hovered);
        }

        private void DrawMapContents(Rect rect, MapView view, RunwayEnd hovered)
        {
            // Dim the screen behind the map.
            Draw.Rect(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.55f));

            var palette = Palette.Current;
            Draw.Rect(rect, palette.Background);
            view.DrawTerrain();
            view.DrawGrid(true);
            // Runway detail appears below 60 m per pixel.
            view.DrawRunways(_viewMetresPerPixel < 60f, true);
            if (CurrentRoute != null) view.DrawRoute(CurrentRoute, _craftPos, true);
            EasterEggs.Draw(view, true);
            view.DrawTraffic(true, 8f);
            if (RouteAutopilot.Active) view.DrawCarrot(RouteAutopilot.Carrot);

            // Own craft at its position
            if (_hasCraft)
                Draw.Aircraft(view.ToScreen(_craftPos), _craftTrack, 11f, palette.OwnShip);

            Draw.Frame(rect, palette.Frame, 2f);

            if (hovered != null)
            {
                string tip = RunwayTooltip(hovered);
                Vector2 size = Draw.Measure(tip);
                Vector2 at = Event.current.mousePosition + new Vector2(16f, 8f);
                Rect screen = Draw.ScreenBounds;
                // The tooltip flips to the left of, or above, the cursor only when it would run
                // off screen and the flipped spot fits.
                if (at.x + size.x > screen.xMax && Event.current.mousePosition.x - 16f - size.x >= screen.xMin) at.x = Event.current.mousePosition.x - 16f - size.x;
                if (at.y + size.y > screen.yMax && Event.current.mousePosition.y - 8f - size.y >= screen.yMin) at.y = Event.current.mousePosition.y - 8f - size.y;
                Draw.Text(at, tip, Color.white);
            }
        }

        private string RunwayTooltip(RunwayEnd end)
        {
            var text = new System.Text.StringBuilder();
            // Rich text markup is used for bold and coloured lines.
            text.Append(string.Format("<b>{0}</b>\nLand heading {1:000}°, {2} long", end.Label, end.HeadingDegrees, Geo.Distance(end.Length)));
            if (end.LengthEstimated) text.Append("\n<color=#FFD15A>Runway length estimated: land early</color>");
            else if (end.Derived) text.Append("\n(other end of the runway: worked out from its shape)");

            float? approach = Runways.ApproachTerrain(end);
            if (approach.HasValue && approach.Value < 0f) text.Append("\n<color=#FFD15A>High ground under the approach</color>");

            // The click hint follows the craft's on-ground flag, as a ground plan starts with the
            // take-off.
            text.Append(_onGround ? "\nClick to plan a flight here (from take-off)" : "\nClick to plan a route here");
            return text.ToString();
        }

        private string AltitudeText()
        {
            float seaLevel = Geo.SeaLevel;
            if (PlannedAltitude.Value > 0f) return string.Format("{0:F0} m", PlannedAltitude.Value);
            var route = CurrentRoute;
            // In automatic mode the current route's cruise is shown in brackets when there is one.
            return route == null ? "auto" : string.Format("auto ({0:F0} m)", route.CruiseAltitude - seaLevel);
        }

        private string SpeedText()
        {
            if (PlannedSpeed.Value > 0f) return string.Format("{0:F0} m/s", PlannedSpeed.Value);
            // The automatic speed shown leaves the player's speed out, as SettingSpeed does.
            float current = SettingSpeed(_onGround || !_inAircraft, out _);
            return string.Format("auto ({0:F0} m/s)", current);
        }

        /// <summary>Raises or lowers the cruise altitude by one step (250 m below 3 km, 500 m above), then re-plans.</summary>
        private void StepAltitude(int direction)
        {
            float seaLevel = Geo.SeaLevel;
            // Starting from the automatic value, a step away from it lands on the next round value.
            float current = PlannedAltitude.Value > 0f ? PlannedAltitude.Value
                : CurrentRoute != null ? CurrentRoute.CruiseAltitude - seaLevel
                : Mathf.Max(600f, Mathf.Round((_craftPos.y - seaLevel) / 100f) * 100f);
            // Up from exactly 3000 m uses 500 m steps, down from 3000 m uses 250 m, so the step
            // follows the side being moved into.
            float step = (direction > 0 ? current >= 3000f : current > 3000f) ? 500f : 250f;
            // The result is snapped to the step: automatic 2800 m plus 250 gives 3050, which
            // rounds to 3000. From 3200 m down: 2700 rounds to 2500. Kept within 300 to 15000 m.
            PlannedAltitude.Value = Mathf.Clamp(Mathf.Round((current + direction * step) / step) * step, 300f, 15000f);
            CruiseSettingsChanged();
        }

        /// <summary>Raises or lowers the planned speed by one step (5 m/s below 150 m/s, 10 m/s above), then re-plans.</summary>
        private void StepSpeed(int direction)
        {
            // Example: 148 m/s plus 5 gives 153, which rounds to 155; 150 down uses 10 m/s steps
            // to give 140. Kept within 30 to 400 m/s.
            float current = PlannedSpeed.Value > 0f ? PlannedSpeed.Value : SettingSpeed(_onGround || !_inAircraft, out _);
            float step = current >= 150f ? 10f : 5f;
            PlannedSpeed.Value = Mathf.Clamp(Mathf.Round((current + direction * step) / step) * step, 30f, 400f);
            CruiseSettingsChanged();
        }

        /// <summary>Buttons over the full map, stacked at its top-left: controls first, then the planning settings.</summary>
        private void DrawMapToolbar(Rect mapRect, bool repaint)
        {
            float width = Mathf.Clamp(mapRect.width - 20f, 100f, 660f);
            Rect bar = new Rect(mapRect.x + 10f, mapRect.y + 10f, width, 30f);
            Rect settings = new Rect(bar.x, bar.yMax + 8f, width, 26f);

            // The backdrop behind both rows is only painted on Repaint; the GUILayout calls below
            // must still run on every event.
            if (repaint) Draw.Rect(new Rect(bar.x - 4f, bar.y - 4f, bar.width + 8f, settings.yMax - bar.y + 8f), new Color(0f, 0f, 0f, 0.6f));

            GUILayout.BeginArea(bar);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Close", GUILayout.Width(70f))) CloseMap();
            if (GUILayout.Button("Fit map", GUILayout.Width(80f))) FitWholeMap(mapRect);
            if (GUILayout.Button("Center on me", GUILayout.Width(110f))) _viewCenter = new Vector2(_craftPos.x, _craftPos.z);
            // Route buttons are greyed out without a route; Replan passes no reason, so it is
            // logged as a fresh plan.
            GUI.enabled = CurrentRoute != null;
            if (GUILayout.Button("Replan", GUILayout.Width(80f))) PlanRoute(CurrentRoute.Runway, null);
            if (GUILayout.Button("Clear route", GUILayout.Width(100f))) CurrentRoute = null;
            GUI.enabled = true;
            if (GUILayout.Button("Style: " + Style.Value, GUILayout.Width(130f)))
                Style.Value = (MapStyle)(((int)Style.Value + 1) % Enum.GetValues(typeof(MapStyle)).Length);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            GUILayout.BeginArea(settings);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Cruise alt", GUILayout.Width(66f));
            if (GUILayout.Button("-", GUILayout.Width(26f))) StepAltitude(-1);
            GUILayout.Label(AltitudeText(), GUILayout.Width(120f));
            if (GUILayout.Button("+", GUILayout.Width(26f))) StepAltitude(1);
            GUILayout.Space(14f);
            GUILayout.Label("Speed", GUILayout.Width(44f));
            if (GUILayout.Button("-", GUILayout.Width(26f))) StepSpeed(-1);
            GUILayout.Label(SpeedText(), GUILayout.Width(120f));
            if (GUILayout.Button("+", GUILayout.Width(26f))) StepSpeed(1);
            GUILayout.Space(14f);
            // Auto is only clickable while either value is set; it clears both and re-plans once.
            GUI.enabled = PlannedAltitude.Value > 0f || PlannedSpeed.Value > 0f;
            if (GUILayout.Button("Auto", GUILayout.Width(60f)))
            {
                PlannedAltitude.Value = 0f;
                PlannedSpeed.Value = 0f;
                CruiseSettingsChanged();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The route summary and hint line are only drawn on Repaint.
            if (!repaint) return;

            DrawRouteSummary(new Vector2(bar.x, settings.yMax + 10f), mapRect);

            string status = CurrentRoute != null
                ? "Route: " + CurrentRoute.Runway.Label + " — next " + (CurrentRoute.Next?.Name)
                    + (RouteAutopilot.Active ? string.Format("  (autopilot: {0})", RouteAutopilot.Mode) : "")
                : (MapImage.HasAny ? "Click a runway end to plan a route there (on the ground too: it starts with the take-off)." : "Waiting for terrain data…");

            string hint = status + "     Scroll = zoom, drag = pan, right-click = clear route, "
                + MapKey.Value + "/Esc = close";
            float hintWidth = Mathf.Max(100f, mapRect.width - 24f);
            float height = Draw.WrappedHeight(hint, 13, hintWidth);
            Draw.WrappedText(new Rect(mapRect.x + 12f, mapRect.yMax - 8f - height, hintWidth, height), hint, Color.white, 13);
        }

        /// <summary>Route status rows for the mod menu's status panel.</summary>
        public static Func<IEnumerable<(string, string)>> GravyMenuStatus
        {
            // Each get hands out a delegate that rebuilds the rows on every call, so the rows are
            // always current.
            get { return () => StatusRows(); }
        }

        private static IEnumerable<(string, string)> StatusRows()
        {
            // Read once so every row describes the same route even if it changes while the rows
            // are enumerated.
            var route = CurrentRoute;
            yield return ("Route", route == null ? "none (click a runway on the map)" : route.Runway.Label + ", next " + (route.Next?.Name ?? "-"));
            if (route != null)
                yield return ("Planned", string.Format("cruise {0:F0} m at {1:F0} m/s, turns {2} radius", route.CruiseAltitude - Geo.SeaLevel, route.PlannedSpeed, Geo.Distance(route.TurnRadius))
                    + (route.Request.ReplanCount > 0 ? string.Format(", re-planned {0}x", route.Request.ReplanCount) : ""));
            yield return ("Autopilot", RouteAutopilot.Active ? RouteAutopilot.Mode.ToString() : "off");
            yield return ("Other crafts on map", Traffic.Contacts.Count.ToString());
            yield return ("Map squares", MapImage.Chunks.Count.ToString());
        }

        /// <summary>Buttons for the mod menu: clear the saved map, reset the minimap position.</summary>
        public static IEnumerable<(string, Action)> GravyMenuActions
        {
            get
            {
                // Reset Minimap Position saves at once, unlike the settings-change path.
                return new (string, Action)[]
                {
                    ("Clear Saved Map", MapImage.ClearCache),
                    ("Reset Minimap Position", () => ResetMinimapPosition(save: true))
                };
            }
        }

        /// <summary>Current route details (destination, distance, turns, notes), below the toolbar.</summary>
        private void DrawRouteSummary(Vector2 at, Rect mapRect)
        {
            var route = CurrentRoute;
            float seaLevel = Geo.SeaLevel;
            var lines = GuidanceLines;
            lines.Clear();

            if (route != null)
            {
                string departure = route.Departure != null ? route.Departure.Label + " → " : "";
                lines.Add(string.Format("<b>{0}{1}</b>  ·  {2}  ·  cruise {3:F0} m", departure, route.Runway.Label, Geo.Distance(route.Path.Length - route.Progress), route.CruiseAltitude - seaLevel)
                    + string.Format("  ·  {0:F0} m/s  ·  turns {1} radius ({2:F0}° bank)", route.PlannedSpeed, Geo.Distance(route.TurnRadius), route.BankDegrees)
                    + "  ·  " + route.ApproachKind + " approach");
                foreach (var note in route.Warnings) lines.Add("<color=#FFD15A>Note: " + note + "</color>");
            }
            if (_replanNote != null && Time.unscaledTime - _replannedAt < 12f)
                lines.Add("<color=#8CD3FF>Route re-planned: " + _replanNote + "</color>");
            if (lines.Count == 0) return;

            // Width is the longest line plus 4 px, at least 200 px and no wider than the space up
            // to the map's or screen's right edge.
            float width = Mathf.Max(120f, Mathf.Min(mapRect.xMax - 10f, Draw.ScreenBounds.xMax) - at.x - 14f);
            float longest = 0f;
            foreach (string line in lines) longest = Mathf.Max(longest, Draw.Measure(line).x);
            width = Mathf.Clamp(longest + 4f, 200f, width);
            float height = 0f;
            // Each row is at least 18 px high, and taller when its text wraps; the same heights
            // are recomputed when drawing.
            for (int i = 0; i < lines.Count; i++) height += Mathf.Max(18f, Draw.WrappedHeight(lines[i], 13, width));

            Draw.Rect(new Rect(at.x - 4f, at.y - 3f, width + 12f, height + 6f), new Color(0f, 0f, 0f, 0.6f));
            float top = at.y;
            for (int i = 0; i < lines.Count; i++)
            {
                float rowHeight = Mathf.Max(18f, Draw.WrappedHeight(lines[i], 13, width));
                Draw.WrappedText(new Rect(at.x + 2f, top, width, rowHeight), lines[i], Color.white, 13);
                top += rowHeight;
            }
        }

        private void HandleMapInput(Rect rect, MapView view, RunwayEnd hovered)
        {
            Event e = Event.current;
            // Outside the map only MouseUp and MouseDrag still count, so a pan keeps going and
            // ends when the mouse leaves the map.
            if (!rect.Contains(e.mousePosition) && e.type != EventType.MouseUp && e.type != EventType.MouseDrag) return;

            switch (e.type)
            {
                case EventType.ScrollWheel:
                {
                    Vector3 before = view.ToWorld(e.mousePosition);
                    // Scrolling down zooms out by 1.25, up zooms in by 0.8, within 1 to 400 m per
                    // pixel.
                    float factor = e.delta.y > 0f ? 1.25f : 0.8f;
                    _viewMetresPerPixel = Mathf.Clamp(_viewMetresPerPixel * factor, 1f, 400f);
                    var after = new MapView(rect, _viewCenter, _viewMetresPerPixel);
                    Vector3 afterWorld = after.ToWorld(e.mousePosition);
                    // Shifts the centre so the world point under the cursor stays put. Example: at
                    // 20 m per pixel a point 100 px right of centre is 2000 m east; after zooming
                    // to 16 m per pixel the same pixel would be only 1600 m east, so the centre
                    // moves 400 m east.
                    _viewCenter += new Vector2(before.x - afterWorld.x, before.z - afterWorld.z); // zoom around the cursor
                    e.Use();
                    break;
                }
                case EventType.MouseDown:
                    if (e.button == 0)
                    {
                        // A left click on a runway end plans a route there; anywhere else starts
                        // panning.
                        if (hovered != null) PlanRoute(hovered);
                        else _dragging = true;
                        e.Use();
                    }
                    else if (e.button == 1)
                    {
                        CurrentRoute = null;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (!_dragging) break;
                    // The map moves with the mouse: screen x runs opposite to the centre, while
                    // screen y grows downward and world z upward. Example: dragging 10 px right at
                    // 20 m per pixel moves the centre 200 m west.
                    _viewCenter += new Vector2(-e.delta.x, e.delta.y) * _viewMetresPerPixel;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    _dragging = false;
                    break;
            }
        }

        /// <summary>
        /// Guidance panel by the minimap: the next waypoint and steering, or on the final approach an
        /// ILS-style cross with lateral and vertical needles.
        /// </summary>
        private void DrawGuidance(Rect mini)
        {
            var route = CurrentRoute;
            var lines = GuidanceLines;
            lines.Clear();

            float altitude = _craftPos.y - Geo.SeaLevel;
            string autopilot = RouteAutopilot.StatusLine(route);

            // Off the final approach the panel guides towards the next waypoint; on final it shows
            // centreline and glide slope instead.
            if (!route.OnFinal)
            {
                Waypoint target = route.Next;
                // The take-off line shows only while the craft is still on the ground on a plan
                // that started with a take-off.
                if (_onGround && route.Request.OnGround && route.Departure != null)
                    lines.Add(string.Format("<b>Take off from {0}</b> (heading {1:000}°), then {2}",
                        route.Departure.Label, route.Departure.HeadingDegrees, route.Runway.Label));

                // Steer towards a point further along the path than the next waypoint, so we smoothly turn onto the next leg.
                float currentSpeed = Mathf.Max(Geo.Flat(_craftVel).magnitude, 1f);
                // Looks about 8 s ahead along the path, kept within 400 to 2500 m: at 150 m/s that
                // is 1200 m.
                float lookAhead = Mathf.Clamp(currentSpeed * 8f, 400f, 2500f);
                Vector3 steerPoint = route.PointAt(route.Progress + lookAhead);
                float steerHeading = Geo.VectorToHeading(Geo.Flat(steerPoint - _craftPos));
                float turnAmount = Mathf.DeltaAngle(_craftTrack, steerHeading);
                // Under 5° counts as on course; a positive angle from track to steer heading means
                // turn right.
                string steer = Mathf.Abs(turnAmount) < 5f ? "on course"
                    : (turnAmount > 0f ? string.Format("turn right {0:F0}°", turnAmount) : string.Format("turn left {0:F0}°", -turnAmount));
                float offset = route.CrossTrack(_craftPos);
                // The cross-track offset is only mentioned beyond 150 m.
                string crossTrack = Mathf.Abs(offset) < 150f ? ""
                    : "  " + Geo.Distance(Mathf.Abs(offset)) + (offset > 0f ? " right" : " left") + " of track";

                float distance = route.DistanceTo(target);
                // ETA divides by a speed of at least 1 m/s, so a parked craft shows a long time
                // (which FormatTime may show as dashes).
                lines.Add("<b>" + route.Runway.Label + "</b>  →  <b>" + target.Name + "</b>  " + Geo.Distance(distance) + "  ETA " + FormatTime(distance / currentSpeed));
                lines.Add(string.Format("Steer {0:000}° ({1}){2}", steerHeading, steer, crossTrack));
                lines.Add(ProfileLine(route, altitude));
                if (autopilot != null) lines.Add(autopilot);
                if (_replanNote != null && Time.unscaledTime - _replannedAt < 8f) lines.Add("<color=#8CD3FF>Re-planned: " + _replanNote + "</color>");

                DrawPanel(mini, lines, null);
                return;
            }

            // On the final approach.
            float toGo = route.DistanceToAimPoint(_craftPos);
            float centreline = route.CentrelineOffset(_craftPos);
            float targetAlt = route.GlideSlopeAltitudeAt(_craftPos);
            // Positive when the craft is above the glide slope.
            float slopeError = _craftPos.y - targetAlt; // + above the slope, - below

            lines.Add("<b>Final  " + route.Runway.Label + "</b>  " + Geo.Distance(Mathf.Max(0f, toGo)) + " to touchdown");
            lines.Add(Mathf.Abs(centreline) < 10f ? "On centreline"
                : string.Format("{0:F0} m {1} of centreline", Mathf.Abs(centreline), centreline > 0f ? "right" : "left"));
            lines.Add(Mathf.Abs(slopeError) < 10f ? string.Format("On glide slope ({0:F0} m)", altitude)
                : string.Format("{0:F0} m {1}  (target {2:F0} m)", Mathf.Abs(slopeError), slopeError > 0f ? "high" : "low", targetAlt - Geo.SeaLevel));
            if (autopilot != null) lines.Add(autopilot);

            // ILS needles: lateral = angle off the centreline, vertical = angle off the glide slope (+ = above).
            float lateralAngle = Mathf.Atan2(centreline, Mathf.Max(toGo, 50f)) * Mathf.Rad2Deg;
            float verticalAngle = Mathf.Atan2(slopeError, Mathf.Max(toGo, 50f)) * Mathf.Rad2Deg;
            DrawPanel(mini, lines, (lateralAngle, verticalAngle));
        }

        /// <summary>The altitude line of the guidance panel: your altitude against the route's planned profile.</summary>
        private string ProfileLine(Route route, float altitude)
        {
            float seaLevel = Geo.SeaLevel;
            float planned = route.ProfileAltitude(route.Progress) - seaLevel;
            float cruise = route.CruiseAltitude - seaLevel;

            string line = string.Format("Alt {0:F0} m", altitude);
            // Before the top of descent (when the route has one) it gives climb or cruise advice
            // and the distance to the descent point.
            if (route.TopOfDescent > 0f && route.Progress < route.TopOfDescent)
            {
                line += altitude < cruise - 50f ? string.Format("  climb to {0:F0} m", cruise) : string.Format("  cruise {0:F0} m", cruise);
                line += "  descend in " + Geo.Distance(route.TopOfDescent - route.Progress);
            }
            else if (route.Progress < route.DescentEnd)
            {
                float descentLine = route.DescentLineAt(route.Progress) - seaLevel;
                // More than 100 m above the descent line gives a highlighted descend-now line;
                // otherwise it names the final fix altitude and the waypoint where the descent
                // ends.
                line += altitude > descentLine + 100f ? string.Format("  <color=#FFD15A>descend: {0:F0} m now</color>", descentLine)
                    : string.Format("  descend to {0:F0} m by {1}", route.FinalFixAltitude - seaLevel,
                        route.Waypoints.Find(w => w.PathDistance >= route.DescentEnd - 1f)?.Name ?? "the approach");
            }
            else line += string.Format("  plan {0:F0} m", planned);
            return line;
        }

        /// <summary>Shared panel: text lines plus an optional ILS panel (cross + needles).</summary>
        private static void DrawPanel(Rect mini, List<string> lines, (float lateral, float vertical)? ils)
        {
            Rect screen = Draw.ScreenBounds;
            // At least the minimap's width and up to 460 px (or the screen), then narrowed to the
            // longest line plus padding.
            float width = Mathf.Min(screen.width, Mathf.Max(mini.width, 460f));
            float longest = 0f;
            foreach (string line in lines) longest = Mathf.Max(longest, Draw.Measure(line).x);
            width = Mathf.Min(width, Mathf.Max(mini.width, longest + 16f + 4f));
            float textWidth = width - 16f;

            float size = ils.HasValue ? 90f : 0f;
            float textHeight = 0f;
            for (int i = 0; i < lines.Count; i++) textHeight += Mathf.Max(18f, Draw.WrappedHeight(lines[i], 13, textWidth));
            float height = textHeight + 10f + (ils.HasValue ? size + 8f : 0f);

            // Aligned with the minimap's side towards the screen edge, below or above it, inside the visible screen.
            float left = mini.center.x > Screen.width / 2f ? mini.xMax - width : mini.x;
            float top = mini.center.y > Screen.height / 2f ? mini.y - 6f - height : mini.yMax + 6f;
            left = Mathf.Clamp(left, screen.xMin, Mathf.Max(screen.xMin, screen.xMax - width));
            top = Mathf.Clamp(top, screen.yMin, Mathf.Max(screen.yMin, screen.yMax - height));
            Rect panel = new Rect(left, top, width, height);
            Draw.Rect(panel, new Color(0f, 0f, 0f, 0.6f));
            float rowTop = panel.y + 5f;
            for (int i = 0; i < lines.Count; i++)
            {
                float rowHeight = Mathf.Max(18f, Draw.WrappedHeight(lines[i], 13, textWidth));
                Draw.WrappedText(new Rect(panel.x + 8f, rowTop, textWidth, rowHeight), lines[i], Color.white, 13);
                rowTop += rowHeight;
            }

            if (!ils.HasValue) return;

            Rect ilsRect = new Rect(panel.center.x - size / 2f, panel.y + textHeight + 10f, size, size);
            Draw.Rect(ilsRect, new Color(0.05f, 0.05f, 0.05f, 0.8f));
            Draw.Frame(ilsRect, new Color(1f, 1f, 1f, 0.5f));

            // Two marks each way, at half and full scale.
            float usable = size / 2f - 6f;
            for (int i = -2; i <= 2; i++)
            {
                if (i == 0) continue;
                Draw.Dot(new Vector2(ilsRect.center.x + i * usable / 2f, ilsRect.center.y), 2f, new Color(1f, 1f, 1f, 0.6f));
                Draw.Dot(new Vector2(ilsRect.center.x, ilsRect.center.y + i * usable / 2f), 2f, new Color(1f, 1f, 1f, 0.6f));
            }
            Draw.Dot(ilsRect.center, 3f, Color.yellow);
            // Full scale is 2.5° lateral and 0.7° vertical. The lateral needle moves opposite to
            // the offset, so a craft right of the centreline sees it to the left; a craft 0.35°
            // above the slope sees the vertical needle at the lower half-scale dot.
            float lateral = ilsRect.center.x - Mathf.Clamp(ils.Value.lateral / 2.5f, -1f, 1f) * usable;
            float vertical = ilsRect.center.y + Mathf.Clamp(ils.Value.vertical / 0.7f, -1f, 1f) * usable;
            Draw.Line(new Vector2(lateral, ilsRect.y + 4f), new Vector2(lateral, ilsRect.yMax - 4f), new Color(0.3f, 1f, 0.4f), 3f);
            Draw.Line(new Vector2(ilsRect.x + 4f, vertical), new Vector2(ilsRect.xMax - 4f, vertical), new Color(1f, 0.4f, 1f), 3f);
        }

        private static string FormatTime(float seconds)
        {
            // Over 99 minutes or infinite shows dashes; otherwise minutes and zero-padded seconds,
            // so 125 s reads 2:05.
            if (float.IsInfinity(seconds) || seconds > 99f * 60f) return "--:--";
            return string.Format("{0}:{1:00}", (int)(seconds / 60f), (int)(seconds % 60f));
        }
    }
}
