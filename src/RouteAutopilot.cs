/*
 * A route autopilot that takes over the player aircraft by installing the game's AI controller
 * with a RouteControlSystem. It steers along the current Route and can follow a climb, cruise and
 * descent profile, a plain altitude hold or a glide slope, and it can manage the throttle.
 * HandleToggle decides whether to engage or disengage. Engage seeds all static state and points
 * the AI at the moving Carrot. Tick runs every frame with the current route: it checks the
 * disengage and mode-change conditions, then runs the pilot channels, terrain look-ahead, lateral
 * guidance, stall guard, vertical control and throttle in that order. Disengage clears the state,
 * releases the throttle override and removes the AI component. All state is static, so it serves
 * one aircraft at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.AI;
using Assets.Scripts.Flight.AI.ControlSystems;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Input;
using Assets.Scripts.Levels;
using UnityEngine;

namespace FlightMap
{
    /// <summary>
    /// Off means not flying. Route steers the path with the optional altitude and throttle
    /// channels. Approach follows the glide slope until the hand-back height or an
    /// unstable-approach check ends it.
    /// </summary>
    internal enum AutopilotMode { Off, Route, Approach }

    internal static class RouteAutopilot
    {
        private const float TerrainClearance = 100f;      // clearance below which the terrain climb starts, metres
        private const float TerrainClearAgain = 150f;     // climb until the look-ahead is this clear again (hysteresis)
        /// <summary>
        /// With 0 s first in the list, the aircraft's present position is always one of the sampled
        /// points.
        /// </summary>
        private static readonly float[] TerrainLookTimes = { 0f, 3f, 6f, 10f, 15f, 20f, 25f }; // seconds ahead at which the terrain is sampled
        private static float _track;                      // actual ground track (heading)
        /// <summary>
        /// Lateral and Vertical are single shared instances. Engage resets both, and a route change
        /// resets Lateral, so nothing carries over from an earlier engagement.
        /// </summary>
        private static readonly LateralGuidance Lateral = new LateralGuidance();
        private static readonly VerticalHold Vertical = new VerticalHold();
        /// <summary>
        /// This is in unscaled time; LogDiagnostics moves it 2 s ahead after each line it writes.
        /// </summary>
        private static float _nextDiagnostics;
        private static AircraftScript _aircraft;
        private static AiControlledAircraftScript _ai;
        private static Route _route;
        private static float _pilotPitchAt = -100f;       // last time the pilot held the pitch stick
        private static float _terrainAt = -100f;          // last time the terrain climb was commanded
        private static bool _terrainLogged;
        private static bool _pilotSeated = true;          // false when the pilot has left the craft
        private static float _nextTerrainCheck;
        private static float _terrainDeficit;             // how far short of the clearance the climb look-ahead is, meters
        private static float _pitchSampleTime = -1f;      // physics step time of the last pitch sample (-1: none yet)
        private static float _pitchAngle;                 // pitch at that sample, rad
        private static float _pitchRate;                  // pitch rate estimate, rad/s
        private static string _verticalTask = "";
        private static bool _saturationWarned;
        private static float _vnav;                       // profile lead altitude
        private static float _vnavWanted;                 // profile target altitude
        private static float? _cruiseOverride;            // pilot's own cruise level for the current route (still descends for the approach)
        /// <summary>
        /// This is the runway the cruise override was set for. Engaging or switching to a route for
        /// another runway drops the override.
        /// </summary>
        private static RunwayEnd _overrideRunway;
        /// <summary>
        /// Set while the pilot pitches during profile following. When the later settle ends, the
        /// settled altitude becomes the cruise override.
        /// </summary>
        private static bool _pilotWas;
        private static bool _terrainWas;                  // the profile climbed over terrain last: re-plan from where it did
        /// <summary>
        /// This is the frame of the last accepted toggle. A second press in the same frame is
        /// ignored.
        /// </summary>
        private static int _lastToggleFrame = -1;
        private static bool _pilotOutOfSeatLogged;

        public static AutopilotMode Mode { get; private set; }
        public static bool Active => Mode != AutopilotMode.Off;
        public static Vector3 Carrot { get; private set; }// current guidance point, game space
        public static float BankCommand { get; private set; }
        public static float TargetSpeed { get; private set; }
        public static float TargetAltitude { get; private set; }
        public static float HoldPitch { get; private set; }// elevator command applied this frame
        /// <summary>
        /// At 1 there is no limit. UpdateStallGuard lowers it toward 0 as the angle of attack
        /// climbs past 8°, and it is passed to every vertical update.
        /// </summary>
        public static float StallGuard { get; private set; } = 1f; // 0..1
        public static float AngleOfAttack { get; private set; }
        public static float CrossTrack => Lateral.CrossTrack;
        /// <summary>
        /// Falls back to 30° when the config entry is not bound.
        /// </summary>
        public static float MaxBank => Plugin.MaxBankAngle?.Value ?? 30f;
        public static bool TerrainAhead { get; private set; }
        public static bool HoldingAltitude => Mode == AutopilotMode.Route && Plugin.HoldLevel;
        public static bool FollowingRoute => Mode == AutopilotMode.Route && Plugin.FollowRoute; // the flyable profile for the route (climb, cruise, descend) or the pilot's own altitude
        /// <summary>
        /// NoteTerrainAhead refreshes the time at each 0.2 s check that still finds terrain. So
        /// this stays true during a continuous climb and for 3 s after the look-ahead clears.
        /// </summary>
        public static bool ClimbingForTerrain => Time.time - _terrainAt < 3f; // recent terrain climb
        public static Vector3? CraftPosition => Active && _aircraft != null && _aircraft.MainCockpit != null ? _aircraft.GlobalPosition : null;

        /// <summary>
        /// True for 0.75 s after the last NotePilotPitch call.
        /// </summary>
        public static bool PilotPitching => Time.time - _pilotPitchAt < 0.75f; // the pilot is flying pitch right now

        public const float PilotPitchDeadzone = 0.08f;
        private static float _throttleIntegral;           // speed-error integral
        private static float _throttleCommand;
        private static bool _throttleOverridden;
        /// <summary>
        /// This is the unscaled time of the last engage. HandleToggle ignores presses within 0.5 s
        /// of it.
        /// </summary>
        private static float _engagedAt;
        private static float _vtolAtEngage;               // the pilot's VTOL setting when the autopilot took the channel
        /// <summary>
        /// The pilot's VTOL value is put back only once per engagement, on the first tick with
        /// overrides active.
        /// </summary>
        private static bool _vtolRestored;

        /// <summary>
        /// The lambda reads the static field each time it is called. Later changes to
        /// _throttleCommand in UpdateThrottle therefore reach the override without registering it
        /// again.
        /// </summary>
        private static readonly Func<float?> ThrottleOverride = () => _throttleCommand;
        /// <summary>
        /// Registered on the landing gear input only in approach mode, so the gear input reads
        /// fully down.
        /// </summary>
        private static readonly Func<float?> GearDownOverride = () => 1f;

        /// <summary>Clears the autopilot state and turns it off.</summary>
        public static void Reset()
        {
            // Only these fields are cleared. The profile lead, throttle integrator, cruise
            // override and pitch sampler are re-seeded by Engage, and the cruise override survives
            // if the runway stays the same.
            Mode = AutopilotMode.Off;
            _aircraft = null;
            _ai = null;
            _route = null;
            _throttleOverridden = false;
            BankCommand = 0f;
            HoldPitch = 0f;
            StallGuard = 1f;
            TerrainAhead = false;
            _terrainDeficit = 0f;
        }

        /// <summary>
        /// Returns true when the press was handled here: ignored as a repeat, disengaged, refused
        /// with the take-off message, or engaged. Returns false when the route autopilot declines,
        /// including a failed Engage.
        /// </summary>
        public static bool HandleToggle(LevelBase level)
        {
            // Example: engaged at unscaled time 10.0 s, a press at 10.3 s is ignored and one at
            // 10.6 s disengages. Unscaled time keeps the window the same length whatever the time
            // scale.
            if (Time.frameCount == _lastToggleFrame || (Active && Time.unscaledTime - _engagedAt < 0.5f))
            {
                Plugin.Log.LogInfo("Route autopilot: ignored a repeated toggle (" + Caller() + ").");
                return true;
            }
            // The frame is recorded before the engage checks, so even a refused press blocks a
            // second toggle in the same frame.
            _lastToggleFrame = Time.frameCount;
            if (Active)
            {
                Disengage("autopilot key/button pressed (" + Caller() + ")", "Autopilot disengaged.");
                return true;
            }
            if (level == null || !level.AllowAutopilot || !Plugin.RouteAutopilotEnabled.Value)
            {
                return false;
            }
            Route route = Plugin.CurrentRoute;
            AiManagerScript manager = AiManagerScript.Instance;
            AircraftScript aircraft = FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
            // Needs an unfinished route, the AI manager and a player aircraft with a main cockpit.
            if (route == null || route.Complete || manager == null || aircraft == null || aircraft.MainCockpit == null)
            {
                return false;
            }
            AiControlledAircraftScript ai = manager.PlayerAiScript;
            if (ai != null && ai.InputOverrideEnabled)
            {
                return false; // something else is already driving the player aircraft
            }
            if (route.OnFinal && !Plugin.Autoland.Value)
            {
                return false; // with autoland off, the route autopilot stops on final: land by hand
            }
            // Below 15 m above ground it refuses to engage, but it still consumes the press and
            // shows a message.
            if (aircraft.AltitudeAgl < 15f)
            {
                ShowMessage("Route autopilot: take off first.");
                return true;
            }
            return Engage(route, aircraft, manager);
        }

        /// <summary>
        /// Finds the first stack frame outside the FlightMap namespace whose method name does not
        /// contain ToggleAutopilot. The result only appears in log lines. Skipping two frames
        /// leaves out this method and its direct caller, and any exception gives "unknown caller".
        /// </summary>
        private static string Caller()
        {
            try
            {
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                MethodBase caller = frames == null ? null : frames.Select(f => f.GetMethod()).FirstOrDefault(
                    m => m != null && m.DeclaringType != null && !m.DeclaringType.FullName.StartsWith("FlightMap") && !m.Name.Contains("ToggleAutopilot"));
                return caller != null ? caller.DeclaringType.Name + "." + caller.Name : "unknown caller";
            }
            catch (Exception)
            {
                return "unknown caller";
            }
        }

        /// <summary>
        /// Order matters here. Any existing player AI is removed first. Then the vertical hold is
        /// reset at the current altitude and vertical speed. The throttle is seeded from the
        /// pilot's setting clamped to MinThrottle..1 so the takeover does not jump. Guidance runs
        /// once with dt 0 so Carrot is valid before the AI target is set from it.
        /// </summary>
        private static bool Engage(Route route, AircraftScript aircraft, AiManagerScript manager)
        {
            try
            {
                RemovePlayerAi(manager, null);
                _aircraft = aircraft;
                _route = route;
                Mode = route.OnFinal ? AutopilotMode.Approach : AutopilotMode.Route;
                _pilotPitchAt = -100f;
                _terrainAt = -100f;
                _terrainLogged = false;
                _nextTerrainCheck = 0f;
                TerrainAhead = false;
                _pilotSeated = true;
                HoldPitch = 0f;
                StallGuard = 1f;
                _pitchSampleTime = -1f;
                _saturationWarned = false;
                Vertical.Reset(aircraft.GlobalPosition.y, VerticalSpeed(aircraft));
                TargetAltitude = Vertical.Target;
                _vnav = _vnavWanted = aircraft.GlobalPosition.y;
                _pilotWas = _terrainWas = false;
                if (!ReferenceEquals(_overrideRunway, route.Runway))
                {
                    _cruiseOverride = null; // the pilot's cruise level was for a different airport
                }
                _throttleIntegral = _throttleCommand = Mathf.Clamp(aircraft.Controls.Throttle, Plugin.MinThrottle.Value, 1f);
                _nextDiagnostics = 0f;
                _throttleOverridden = false;
                _pilotOutOfSeatLogged = false;
                _engagedAt = Time.unscaledTime;
                _vtolAtEngage = aircraft.Controls.Vtol;
                _vtolRestored = false;
                Lateral.Reset();
                UpdateGuidance(aircraft, 0f);

                // A null result means the game did not hand over control. Reset then returns to
                // Off without touching the controls.
                AiControlledAircraftScript ai = manager.SetPlayerAsAiControllable(new RouteControlSystem());
                if (ai == null)
                {
                    Reset();
                    return false;
                }
                _ai = ai;
                // The game's own ground avoidance is switched off because UpdateTerrain handles
                // terrain; Tick switches it off again every frame.
                ai.UseWaterAvoidance = false;
                ai.UseGroundAvoidance = false;
                ai.InputOverrideEnabled = true;
                // The fixed target is set first, then the delegate form, which is re-evaluated
                // from Carrot as guidance moves it.
                ai.SetTarget(Geo.ToFrame(Carrot), false);
                ai.SetTarget(() => Geo.ToFrame(Carrot), true);
                UpdateThrottle(aircraft);
                // Names the channels the pilot keeps. Example: with ManageThrottle on and the
                // altitude hold active, the string is empty and the "You fly" clause is dropped.
                string channels = Plugin.ManageThrottle.Value ? "altitude" : "altitude and throttle";
                if (HoldingAltitude)
                {
                    channels = Plugin.ManageThrottle.Value ? "" : "throttle";
                }
                string holdClause = HoldingAltitude
                    ? (Vertical.Settling ? " Levelling off." : FollowingRoute ? ProfileMessage(route, aircraft.GlobalPosition.y) : $" Holding {Vertical.Target - Geo.SeaLevel:F0} m.") : "";
                ShowMessage(Mode == AutopilotMode.Route
                    ? "Autopilot: steering the route to " + route.Runway.Label + "." + holdClause + (channels.Length > 0 ? " You fly " + channels + "." : "")
                    : $"Autopilot enabled. Approach mode (experimental): hands back at {Plugin.HandBackHeight.Value:F0} m.");
                Plugin.Log.LogInfo($"Route autopilot on ({Mode}) towards {route.Runway.Label}: " +
                    $"{Geo.Distance(Mathf.Abs(route.CrossTrack(aircraft.GlobalPosition)))} off track, speed {aircraft.AirSpeed:F0} m/s, " +
                    $"altitude {aircraft.GlobalPosition.y - Geo.SeaLevel:F0} m, vs {VerticalSpeed(aircraft):F1} m/s, " +
                    $"altitude hold {Plugin.AltitudeHold.Value}, manage throttle {(Plugin.ManageThrottle.Value ? "on" : "off")}" +
                    (FollowingRoute ? $", planned cruise {CruiseTarget - Geo.SeaLevel:F0} m" + (_cruiseOverride != null ? " (set by hand)" : "") : "") + ".");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Route autopilot could not engage: {ex}");
                Disengage("error while engaging", null);
                return false;
            }
        }

        /// <summary>Hand flying back: restore the hijacked controls, pass a message if given.</summary>
        public static void Disengage(string reason, string message)
        {
            // The AI and aircraft are captured before Reset nulls them. wasActive makes the "off"
            // log line appear only when the autopilot was actually on.
            AiControlledAircraftScript ai = _ai;
            AircraftScript aircraft = _aircraft;
            bool wasActive = Active;
            Reset();
            try
            {
                if (aircraft != null && aircraft.Controls != null && GameInputs.Instance != null)
                {
                    // Passing null releases the throttle override, so the pilot's throttle input
                    // applies again.
                    aircraft.Controls.SetInputOverride(GameInputs.Instance.Throttle, null);
                }
                AiManagerScript manager = AiManagerScript.Instance;
                if (manager != null)
                {
                    RemovePlayerAi(manager, ai);
                }
                else if (ai != null)
                {
                    ai.InputOverrideEnabled = false;
                    Component.Destroy(ai);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Route autopilot: error while disengaging: {ex}");
            }
            if (message != null)
            {
                ShowMessage(message);
            }
            if (wasActive)
            {
                Plugin.Log.LogInfo($"Route autopilot off: {reason}.");
            }
        }

        /// <summary>
        /// Harmony reflection on the property's setter, which may not be public. It can be null,
        /// hence the ?.Invoke below.
        /// </summary>
        private static readonly MethodInfo PlayerAiSetter = AccessTools.PropertySetter(typeof(AiManagerScript), "PlayerAiScript");

        /// <summary>
        /// With a null target, it removes whatever AI the manager currently holds for the player.
        /// It then clears the manager's reference so a fresh component can be installed.
        /// </summary>
        private static void RemovePlayerAi(AiManagerScript manager, AiControlledAircraftScript target)
        {
            AiControlledAircraftScript current = manager.PlayerAiScript;
            // The cast to object bypasses Unity's overloaded equality. A given target that Unity
            // already treats as destroyed still counts as given, instead of falling back to the
            // current component.
            AiControlledAircraftScript victim = (object)target != null ? target : current;
            if (victim != null)
            {
                victim.InputOverrideEnabled = false;
                try
                {
                    // Immediate destruction is tried first; if it throws, the deferred Destroy is
                    // used.
                    UnityEngine.Object.DestroyImmediate(victim);
                }
                catch (Exception)
                {
                    if (victim != null)
                    {
                        UnityEngine.Object.Destroy(victim);
                    }
                }
            }
            // The reference is cleared only when the manager held the removed component, or one
            // that Unity now reports as destroyed. new object[1] passes null as the new value.
            if ((object)current != null && (ReferenceEquals(current, victim) || current == null))
            {
                PlayerAiSetter?.Invoke(manager, new object[1]);
            }
        }

        /// <summary>
        /// Each disengage check returns at once, so no later stage runs on a craft that is gone or
        /// on a route that was dropped. Any exception disengages with a message.
        /// </summary>
        public static void Tick(Route currentRoute)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                if (_aircraft == null || _aircraft.MainCockpit == null)
                {
                    Disengage("the craft was destroyed or unloaded", "Autopilot disengaged.");
                    return;
                }
                AircraftScript player = FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
                // A null player is not a craft change. It means the pilot left the seat, and the
                // route is still flown.
                if (player != null && player != _aircraft)
                {
                    Disengage("you are now flying a different craft", "Autopilot disengaged.");
                    return;
                }
                // PilotPitchInput returns 0 while this is false, so stray input cannot count as
                // pilot pitch.
                _pilotSeated = player != null;
                if (player == null && !_pilotOutOfSeatLogged)
                {
                    _pilotOutOfSeatLogged = true;
                    Plugin.Log.LogInfo("Route autopilot: the pilot left the seat; still flying the route.");
                }
                if (_ai == null)
                {
                    Disengage("the AI control component was removed (by the game or another mod)", "Autopilot disengaged.");
                    return;
                }
                if (!_ai.InputOverrideEnabled)
                {
                    Disengage("the AI controls were switched off (by the game or another mod)", "Autopilot disengaged.");
                    return;
                }
                if (_aircraft.CriticallyDamaged)
                {
                    Disengage("the craft is critically damaged", "Autopilot disengaged: aircraft damaged.");
                    return;
                }
                // The plugin hands over a new Route object when the route changes. A replan to the
                // same runway is followed silently; any other new route is announced.
                if (!ReferenceEquals(currentRoute, _route))
                {
                    if (currentRoute == null || currentRoute.Complete)
                    {
                        Disengage("the route was cleared", "Autopilot disengaged: route cleared.");
                        return;
                    }
                    bool replan = currentRoute.IsReplan && _route != null && ReferenceEquals(currentRoute.Runway, _route.Runway);
                    _route = currentRoute;
                    Lateral.Reset();
                    // The mode is taken from the new route before the autoland check, so a route
                    // that starts on final disengages when autoland is off.
                    Mode = currentRoute.OnFinal ? AutopilotMode.Approach : AutopilotMode.Route;
                    if (Mode == AutopilotMode.Approach && !Plugin.Autoland.Value)
                    {
                        Disengage("the new route starts on final", "Autopilot disengaged: the new route starts on final.");
                        return;
                    }
                    if (replan)
                    {
                        Plugin.Log.LogInfo("Route autopilot: following the re-planned route to " + currentRoute.Runway.Label + ".");
                    }
                    else
                    {
                        // The pilot's cruise level is kept only when the new route goes to the
                        // same runway it was set for.
                        if (!ReferenceEquals(_overrideRunway, currentRoute.Runway))
                        {
                            _cruiseOverride = null;
                        }
                        ShowMessage("Autopilot: following the new route to " + currentRoute.Runway.Label + ".");
                        Plugin.Log.LogInfo("Route autopilot: following the new route to " + currentRoute.Runway.Label + ".");
                    }
                }
                if (_route.Complete)
                {
                    Disengage("the route is complete", "Autopilot disengaged: route complete.");
                    return;
                }
                // Switches 30 m before FinalStart along the path, or as soon as the route reports
                // it is on final.
                if (Mode == AutopilotMode.Route && (_route.OnFinal || _route.Progress >= _route.FinalStart - 30f))
                {
                    if (!Plugin.Autoland.Value)
                    {
                        Disengage("reached the final approach fix", "Autopilot: final approach fix. Your controls.");
                        return;
                    }
                    Mode = AutopilotMode.Approach;
                    TerrainAhead = false;
                    ShowMessage($"Autopilot: on final, approach mode (experimental). Hands back at {Plugin.HandBackHeight.Value:F0} m.");
                    Plugin.Log.LogInfo("Route autopilot: approach mode.");
                }
                // CheckApproach may disengage. The rest of the tick must then not run, since Reset
                // has cleared the state.
                if (Mode == AutopilotMode.Approach && CheckApproach(_aircraft))
                {
                    return;
                }
                _ai.UseGroundAvoidance = false;
                // The stages run in order because each feeds the next. Terrain runs before the
                // vertical update so ClimbingForTerrain is current. The stall guard runs before
                // the vertical update, which takes StallGuard. The throttle runs last.
                UpdatePilotChannels(_aircraft);
                UpdateTerrain(_aircraft);
                UpdateGuidance(_aircraft, Time.deltaTime);
                UpdateStallGuard(_aircraft);
                UpdateVertical(_aircraft, Time.deltaTime);
                UpdateThrottle(_aircraft);
                LogDiagnostics(_aircraft);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Route autopilot error: {ex}");
                Disengage("an error (see the log above)", "Autopilot disengaged (error, see log).");
            }
        }

        /// <summary>
        /// Returns true when it has disengaged. Reaching the hand-back height always hands over,
        /// and below 300 m above ground an approach outside the limits hands over with a go-around
        /// message.
        /// </summary>
        private static bool CheckApproach(AircraftScript aircraft)
        {
            float agl = aircraft.AltitudeAgl;
            if (agl <= Plugin.HandBackHeight.Value)
            {
                Disengage($"autoland hand-back height ({agl:F0} m above ground)", $"Autopilot: {Plugin.HandBackHeight.Value:F0} m. Your controls: flare and land.");
                return true;
            }
            Vector3 position = aircraft.GlobalPosition;
            float toAim = Mathf.Max(0f, _route.DistanceToAimPoint(position));
            float offCentre = Mathf.Abs(_route.CentrelineOffset(position));
            float offGlide = position.y - _route.GlideSlopeAltitudeAt(position);
            // The lateral limit is max(60 m, 8% of the distance to the aim point): 1000 m out
            // allows 80 m, and 500 m out allows 60 m. The glide window is lopsided, allowing 40 m
            // below the slope and 120 m above it.
            if (agl < 300f && (offCentre > Mathf.Max(60f, toAim * 0.08f) || offGlide < -40f || offGlide > 120f))
            {
                Disengage($"unstable approach ({offCentre:F0} m off centreline, {offGlide:F0} m from glide slope)", "Autopilot: unstable approach. Your controls: go around.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the oriented centre-of-mass transform when the craft has one, otherwise the cockpit
        /// transform.
        /// </summary>
        private static Transform Frame(AircraftScript aircraft)
        {
            return aircraft.OrientedCenterOfMassRigidBodies != null ? aircraft.OrientedCenterOfMassRigidBodies : aircraft.MainCockpit.transform;
        }

        /// <summary>
        /// The ground track comes from ground velocity when that is above 10 m/s, otherwise from
        /// the nose heading. The track drives the lateral bank command. Carrot is placed one
        /// lookahead ahead along the track, plus a lead for the current turn. Airspeed is floored
        /// at 30 m/s for these sums.
        /// </summary>
        private static void UpdateGuidance(AircraftScript aircraft, float dt)
        {
            Vector3 position = aircraft.GlobalPosition;
            float speed = Mathf.Max(aircraft.AirSpeed, 30f);
            Vector3 ground = Geo.Flat(aircraft.Velocity);
            Transform frame = Frame(aircraft);
            float track = ground.magnitude > 10f ? Geo.VectorToHeading(ground) : Geo.VectorToHeading(frame.forward);
            BankCommand = Lateral.Update(_route.Path, _route.Progress, new Vector2(position.x, position.z), track, speed, dt, MaxBank);
            bool approach = Mode == AutopilotMode.Approach;
            // The lookahead is 4 s of flight, clamped. At 100 m/s it is 400 m in either mode; at
            // 300 m/s it is capped at 900 m en route and 700 m on approach.
            float lookahead = approach ? Mathf.Clamp(speed * 4f, 150f, 700f) : Mathf.Clamp(speed * 4f, 200f, 900f);
            // Bank angle in degrees, taken from the heights of the right and up axes.
            float bank = Mathf.Atan2(-frame.right.y, frame.up.y) * Mathf.Rad2Deg;
            // g·tan(bank)/v² is the turn curvature in radians per metre. Example: 30° of bank at
            // 100 m/s gives about 0.000566 /m.
            float turnRate = 9.81f * Mathf.Tan(Mathf.Clamp(bank, -60f, 60f) * Mathf.Deg2Rad) / (speed * speed);
            // Half the heading change over the lookahead distance, since a chord of an arc points
            // half the turn angle ahead. With 400 m of lookahead in the example above, that is
            // about 6.5°.
            float lead = lookahead * turnRate * 0.5f * Mathf.Rad2Deg;
            _track = track;
            Vector2 direction = TrackPath.Dir(track + lead);
            if (!approach)
            {
                // En route the guidance point stays at the current altitude, leaving height to the
                // vertical control.
                Carrot = new Vector3(position.x + direction.x * lookahead, position.y, position.z + direction.y * lookahead);
                return;
            }
            // On approach the point sits on the glide slope one lookahead further along the route.
            float glide = _route.GlideSlopeAltitudeAlong(_route.Progress + lookahead);
            Carrot = new Vector3(position.x + direction.x * lookahead, glide, position.z + direction.y * lookahead);
        }

        /// <summary>
        /// Runs only en route with ground avoidance on, and at most every 0.2 s. At each look time
        /// it checks the terrain below two points, one along the route path and one straight along
        /// the ground track. The altitude is extrapolated using only the sink rate, so a climb
        /// earns no credit.
        /// </summary>
        private static void UpdateTerrain(AircraftScript aircraft)
        {
            if (Mode != AutopilotMode.Route || !Plugin.GroundAvoidance.Value)
            {
                TerrainAhead = false;
                return;
            }
            if (Time.time < _nextTerrainCheck)
            {
                return;
            }
            _nextTerrainCheck = Time.time + 0.2f;
            Vector3 position = aircraft.GlobalPosition;
            float speed = Mathf.Max(aircraft.AirSpeed, 20f);
            float sink = Mathf.Min(0f, aircraft.Velocity.y);
            Vector3 ground = Geo.Flat(aircraft.Velocity);
            // Under 1 m/s of ground speed the heading is zero, so the straight-line samples stay
            // over the aircraft.
            Vector2 heading = ground.sqrMagnitude > 1f ? new Vector2(ground.x, ground.z).normalized : Vector2.zero;
            float clearance = float.MaxValue;
            foreach (float time in TerrainLookTimes)
            {
                float distance = speed * time;
                float altitude = position.y + sink * time;
                // Points beyond the end of the path are clamped to its last position.
                Vector2 onRoute = _route.Path.PositionAt(Mathf.Min(_route.Progress + distance, _route.Path.Length));
                clearance = Mathf.Min(clearance, Clearance(onRoute, altitude));
                clearance = Mathf.Min(clearance, Clearance(new Vector2(position.x, position.z) + heading * distance, altitude));
            }
            bool wasAhead = TerrainAhead;
            // Hysteresis: it triggers below 100 m, then stays on until clearance reaches 150 m.
            // Example: at 120 m it stays on while already climbing, but does not trigger from
            // clear.
            TerrainAhead = clearance < (wasAhead ? TerrainClearAgain : TerrainClearance);
            // The deficit is always measured against 150 m. A trigger at 80 m clearance reports 70
            // m short.
            _terrainDeficit = TerrainAhead ? TerrainClearAgain - clearance : 0f;
            if (TerrainAhead)
            {
                NoteTerrainAhead();
                return;
            }
            // The terrain log line is re-armed only once the look-ahead is clear again.
            if (wasAhead)
            {
                _terrainLogged = false;
            }
        }

        private static float Clearance(Vector2 xz, float altitude)
        {
            // Converts the game-space point into frame coordinates before the terrain query. No
            // height result counts as unlimited clearance.
            return Assets.Scripts.Utility.GetHeightAboveTerrain(Geo.ToFrame(new Vector3(xz.x, altitude, xz.y))).GetValueOrDefault(float.MaxValue);
        }

        /// <summary>
        /// The angle of attack comes from the velocity components along the frame's forward and up
        /// axes. The forward part is floored at 0.1 so flying backwards does not flip the sign.
        /// </summary>
        private static void UpdateStallGuard(AircraftScript aircraft)
        {
            Transform frame = Frame(aircraft);
            Vector3 velocity = aircraft.Velocity;
            float forward = Vector3.Dot(velocity, frame.forward);
            AngleOfAttack = velocity.magnitude > 1f ? Mathf.Atan2(-Vector3.Dot(velocity, frame.up), Mathf.Max(forward, 0.1f)) * Mathf.Rad2Deg : 0f;
            // The guard is 1 up to 8° of angle of attack and 0 from 14°, linear in between: 11°
            // gives 0.5. Under 15 m/s it is 0.
            float guard = velocity.magnitude < 15f ? 0f : 1f - Mathf.Clamp01((AngleOfAttack - 8f) / 6f);
            // The guard drops at once but recovers at only 0.5 per second, so going from 0 back to
            // 1 takes 2 s.
            StallGuard = guard < StallGuard ? guard : Mathf.MoveTowards(StallGuard, guard, 0.5f * Time.deltaTime);
        }

        /// <summary>
        /// Picks one vertical task per frame in priority order: glide slope on approach, terrain
        /// climb unless the pilot is pitching, route profile, plain hold, then idle. Its output
        /// becomes HoldPitch, which is the result of this method.
        /// </summary>
        private static void UpdateVertical(AircraftScript aircraft, float dt)
        {
            // Skipped when no time has passed, as in a paused frame.
            if (dt <= 0f)
            {
                return;
            }
            Transform frame = Frame(aircraft);
            Vector3 position = aircraft.GlobalPosition;
            float speed = aircraft.AirSpeed;
            float density = aircraft.AtmosphereSample.AirDensityRatio;
            // Equivalent airspeed is speed·√density ratio. A ratio of 0.5 turns 100 m/s into about
            // 70.7 m/s, and ratios outside 0.01..2 are treated as 1.
            float eas = speed * Mathf.Sqrt(density > 0.01f && density < 2f ? density : 1f);
            float vs = VerticalSpeed(aircraft);
            float pitchRate = SamplePitchRate(frame);
            float bank = Mathf.Atan2(-frame.right.y, frame.up.y) * Mathf.Rad2Deg;
            // Extra load factor from bank, 1/cos(bank) − 1: 30° gives about 0.155. It is taken as
            // 0 from 60° of bank.
            float turnLoad = Mathf.Abs(bank) < 60f ? 1f / Mathf.Cos(bank * Mathf.Deg2Rad) - 1f : 0f;
            bool pilot = PilotPitching;
            float output;
            if (Mode == AutopilotMode.Approach)
            {
                float glide = _route.GlideSlopeAltitudeAt(position);
                // The descent rate for the glide slope is tan(slope)·ground speed, used only while
                // short of the aim point.
                float glideVs = _route.DistanceToAimPoint(position) > 0f ? -Mathf.Tan(Route.GlideSlopeDegrees * Mathf.Deg2Rad) * Geo.Flat(aircraft.Velocity).magnitude : 0f;
                output = Vertical.Update(dt, position.y, speed, eas, vs, pitchRate, StallGuard, pilot, VerticalTask.Track, glide, glideVs, turnLoad);
                _verticalTask = pilot ? "pilot" : "glide";
            }
            else if (ClimbingForTerrain && !pilot)
            {
                output = Vertical.Update(dt, position.y, speed, eas, vs, pitchRate, StallGuard, false, VerticalTask.Climb, 0f, 0f, turnLoad);
                _verticalTask = "terrain";
                _terrainWas = true;
            }
            else if (FollowingRoute)
            {
                output = FollowProfile(aircraft, dt, position, speed, eas, vs, pitchRate, turnLoad, pilot);
            }
            else if (HoldingAltitude)
            {
                output = Vertical.Update(dt, position.y, speed, eas, vs, pitchRate, StallGuard, pilot, VerticalTask.Hold, 0f, 0f, turnLoad);
                _verticalTask = pilot ? "pilot" : Vertical.Settling ? "settle" : "hold";
                if (Vertical.JustCaptured)
                {
                    ShowMessage($"Autopilot: holding {Vertical.Target - Geo.SeaLevel:F0} m.");
                    Plugin.Log.LogInfo($"Route autopilot: holding {Vertical.Target - Geo.SeaLevel:F0} m (speed {speed:F0} m/s).");
                }
            }
            else
            {
                output = Vertical.Idle(dt, speed, eas, vs, pitchRate, turnLoad, StallGuard);
                _verticalTask = "off";
            }
            // The vertical output is positive for nose up, and HoldPitch carries its negation. A
            // NaN output is replaced by 0.
            HoldPitch = float.IsNaN(output) ? 0f : -output;
            // While the profile is being followed, the status and diagnostics show the profile
            // target, not the controller's own target.
            TargetAltitude = FollowingRoute && !Vertical.Settling && !pilot ? _vnavWanted : Vertical.Target;
            // Warns once per engagement after the controller has been at its limit for more than
            // 10 s. The integrator's sign picks the trim direction named in the message.
            if (Vertical.SaturatedFor > 10f && !_saturationWarned)
            {
                _saturationWarned = true;
                string trim = Vertical.Integrator < 0f ? "nose-down" : "nose-up";
                ShowMessage("Autopilot: can't hold level, the craft needs more " + trim + " trim (trim it, or change the throttle).");
                Plugin.Log.LogWarning($"Route autopilot: the level hold is at its {trim} limit ({Vertical.Integrator:F2}) at " +
                    $"{speed:F0} m/s; the craft needs trimming or a different throttle.");
            }
        }

        private static float CruiseTarget => _cruiseOverride ?? _route.CruiseAltitude;

        /// <summary>
        /// Tracks a lead altitude, _vnav, that moves toward the profile target at a bounded rate.
        /// It also turns pilot corrections and terrain climbs into a new cruise level.
        /// </summary>
        private static float FollowProfile(AircraftScript aircraft, float dt, Vector3 pos, float speed, float eas, float vs, float pitchRate, float turnLoad, bool pilot)
        {
            // After a terrain climb that ended more than 30 m above cruise, that altitude becomes
            // the cruise level. The lead restarts from the current altitude in any case, so the
            // profile does not dive back.
            if (_terrainWas)
            {
                _terrainWas = false;
                if (pos.y > CruiseTarget + 30f)
                {
                    SetCruiseOverride(pos.y, "after the terrain climb");
                }
                _vnav = pos.y;
            }
            // While the pilot pitches, the hold follows the pilot, and the lead keeps pace with
            // the aircraft.
            if (pilot)
            {
                _pilotWas = true;
                _vnav = pos.y;
                _verticalTask = "pilot";
                return Vertical.Update(dt, pos.y, speed, eas, vs, pitchRate, StallGuard, true, VerticalTask.Hold, 0f, 0f, turnLoad);
            }
            if (Vertical.Settling)
            {
                float settleOutput = Vertical.Update(dt, pos.y, speed, eas, vs, pitchRate, StallGuard, false, VerticalTask.Hold, 0f, 0f, turnLoad);
                _verticalTask = "settle";
                // The settle has just finished. If it followed pilot input, the captured altitude
                // becomes the new cruise level.
                if (!Vertical.Settling)
                {
                    if (_pilotWas)
                    {
                        SetCruiseOverride(Vertical.Target, "set by hand");
                    }
                    _pilotWas = false;
                    _vnav = Vertical.Target;
                }
                return settleOutput;
            }
            // The lower of cruise and the descent line, so the descent begins where the descent
            // line drops below cruise.
            float wanted = Mathf.Min(CruiseTarget, _route.DescentLineAt(_route.Progress));
            float groundSpeed = Geo.Flat(aircraft.Velocity).magnitude;
            float climbVs = VerticalHold.ProfileClimbVs(speed);
            // Example: a DescentGradient of 0.05 at 100 m/s ground speed gives 6.5 m/s. Shallow
            // profiles get at least 2 m/s.
            float descentVs = Mathf.Max(_route.DescentGradient * groundSpeed * 1.3f, 2f);
            // The lead is never more than 150 m from the aircraft, so it cannot run far ahead
            // while the craft lags.
            float lead = Mathf.Clamp(Mathf.MoveTowards(_vnav, wanted, (wanted > _vnav ? climbVs : descentVs) * dt), pos.y - 150f, pos.y + 150f);
            // The feed-forward vertical speed is the lead's movement this frame, clamped to the
            // same climb and descent limits.
            float leadVs = Mathf.Clamp((lead - _vnav) / dt, -descentVs, climbVs);
            _vnav = lead;
            _vnavWanted = wanted;
            _verticalTask = wanted > pos.y + 30f ? "climb" : wanted < pos.y - 30f ? "descend" : "hold";
            return Vertical.Update(dt, pos.y, speed, eas, vs, pitchRate, StallGuard, false, VerticalTask.Track, _vnav, leadVs, turnLoad);
        }

        /// <summary>
        /// Binds the override to the current runway, so it is dropped when a route to another
        /// runway is taken.
        /// </summary>
        private static void SetCruiseOverride(float altitude, string why)
        {
            _cruiseOverride = altitude;
            _overrideRunway = _route.Runway;
            float sea = Geo.SeaLevel;
            ShowMessage($"Autopilot: cruise altitude now {altitude - sea:F0} m (it still descends in time for the approach).");
            Plugin.Log.LogInfo($"Route autopilot: cruise altitude {altitude - sea:F0} m ({why}; planned {_route.CruiseAltitude - sea:F0} m).");
        }

        /// <summary>
        /// Applies the same target rule and ±30 m band as FollowProfile, for the engage message.
        /// </summary>
        private static string ProfileMessage(Route route, float altitude)
        {
            float sea = Geo.SeaLevel;
            float target = Mathf.Min(_cruiseOverride ?? route.CruiseAltitude, route.DescentLineAt(route.Progress));
            if (target > altitude + 30f)
            {
                return $" Climbing to {target - sea:F0} m.";
            }
            if (target < altitude - 30f)
            {
                return $" Descending to {target - sea:F0} m.";
            }
            return $" Holding {target - sea:F0} m.";
        }

        /// <summary>
        /// Prefers the AI rigidbody's velocity. During Engage the component is not yet stored, so
        /// the aircraft velocity is used.
        /// </summary>
        private static float VerticalSpeed(AircraftScript aircraft)
        {
            Rigidbody body = _ai != null ? _ai.AiRigidbody : null;
            return body != null ? body.linearVelocity.y : aircraft.Velocity.y;
        }

        /// <summary>
        /// Samples on physics time, so the rate is measured over whole fixed steps. Frames with no
        /// new fixed step keep the previous estimate.
        /// </summary>
        private static float SamplePitchRate(Transform frame)
        {
            float pitch = Mathf.Asin(Mathf.Clamp(frame.forward.y, -1f, 1f));
            float now = Time.fixedTime;
            float elapsed = now - _pitchSampleTime;
            // The first sample, a gap over 0.5 s, or time going backwards restarts the estimate at
            // 0. Otherwise 0.10 → 0.11 rad over 0.02 s gives 0.5 rad/s.
            if (_pitchSampleTime < 0f || elapsed > 0.5f || elapsed < 0f)
            {
                _pitchRate = 0f;
                _pitchAngle = pitch;
                _pitchSampleTime = now;
            }
            else if (elapsed > 0.0001f)
            {
                _pitchRate = (pitch - _pitchAngle) / elapsed;
                _pitchAngle = pitch;
                _pitchSampleTime = now;
            }
            return _pitchRate;
        }

        /// <summary>
        /// Acts only while the controls carry overrides, that is, while the AI drives the craft. It
        /// releases the VTOL channel and puts the pilot's VTOL setting back once. It holds the gear
        /// down only on approach.
        /// </summary>
        private static void UpdatePilotChannels(AircraftScript aircraft)
        {
            AircraftControls controls = aircraft.Controls;
            GameInputs inputs = GameInputs.Instance;
            if (controls == null || inputs == null || !controls.HasInputOverrides)
            {
                return;
            }
            controls.SetInputOverride(inputs.Vtol, null);
            if (!_vtolRestored)
            {
                controls.Vtol = _vtolAtEngage;
                _vtolRestored = true;
            }
            controls.SetInputOverride(inputs.LandingGear, Mode == AutopilotMode.Approach ? GearDownOverride : null);
        }

        public static void NotePilotPitch()
        {
            _pilotPitchAt = Time.time;
        }

        /// <summary>
        /// Marks the time used by ClimbingForTerrain. The log line is written once per terrain
        /// event and re-armed when UpdateTerrain finds the way clear.
        /// </summary>
        public static void NoteTerrainAhead()
        {
            _terrainAt = Time.time;
            if (!_terrainLogged)
            {
                _terrainLogged = true;
                Plugin.Log.LogInfo($"Route autopilot: terrain ahead, climbing ({_terrainDeficit:F0} m short of the clearance).");
            }
        }

        /// <summary>
        /// The stick pitch axis and mouse pitch are summed and clamped to ±1. It returns 0 when the
        /// pilot is out of the seat, on NaN, or on any exception.
        /// </summary>
        public static float PilotPitchInput()
        {
            try
            {
                if (!_pilotSeated)
                {
                    return 0f;
                }
                float input = GameInputs.Instance?.Pitch?.GetAxis() ?? 0f;
                AircraftControls controls = _aircraft?.Controls;
                if (controls != null)
                {
                    input += controls.MouseAxis.y;
                }
                return float.IsNaN(input) ? 0f : Mathf.Clamp(input, -1f, 1f);
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// A positive configured speed wins over the route's planned speed.
        /// </summary>
        public static float CruiseSpeed(Route route)
        {
            return Plugin.AutopilotSpeed.Value > 0f ? Plugin.AutopilotSpeed.Value : route.PlannedSpeed;
        }

        public static float ApproachSpeed(Route route)
        {
            // Without a configured value it uses 70% of cruise, clamped to 45..90 m/s: cruise 100
            // gives 70, and cruise 150 gives 90.
            return Plugin.ApproachSpeed.Value > 0f ? Plugin.ApproachSpeed.Value : Mathf.Clamp(CruiseSpeed(route) * 0.7f, 45f, 90f);
        }

        /// <summary>
        /// A PI speed loop with a slew limit, written through the throttle input override. With
        /// ManageThrottle off, it releases any override and sets TargetSpeed to 0, which hides the
        /// speed in the status line.
        /// </summary>
        private static void UpdateThrottle(AircraftScript aircraft)
        {
            IGameInput throttle = GameInputs.Instance?.Throttle;
            if (throttle == null)
            {
                return;
            }
            if (!Plugin.ManageThrottle.Value)
            {
                if (_throttleOverridden)
                {
                    aircraft.Controls.SetInputOverride(throttle, null);
                    _throttleOverridden = false;
                }
                TargetSpeed = 0f;
                return;
            }
            float cruise = CruiseSpeed(_route);
            float target = cruise;
            if (Mode == AutopilotMode.Approach)
            {
                target = ApproachSpeed(_route);
            }
            else if (Plugin.Autoland.Value)
            {
                float toFinal = _route.FinalStart - _route.Progress;
                // With autoland on, the target blends over the last 4000 m before FinalStart. With
                // cruise 100, approach 70 and 2000 m to go, it is 85 m/s.
                target = Mathf.Lerp(ApproachSpeed(_route), cruise, Mathf.Clamp01(toFinal / 4000f));
            }
            TargetSpeed = target;
            float dt = Time.deltaTime;
            float error = target - aircraft.AirSpeed;
            float minThrottle = Plugin.MinThrottle.Value;
            // When more than 10 m/s fast on approach, the floor drops to 0.05 so the craft can
            // slow down.
            if (Mode == AutopilotMode.Approach && error < -10f)
            {
                minThrottle = Mathf.Min(minThrottle, 0.05f);
            }
            // Until the override is taken, the integrator and command follow the pilot's throttle,
            // so the handover is bumpless.
            if (!_throttleOverridden)
            {
                _throttleIntegral = _throttleCommand = Mathf.Clamp(aircraft.Controls.Throttle, minThrottle, 1f);
            }
            float bank = RouteControlSystem.LastBank;
            // Extra throttle for turn load, 0.3·(1/cos bank − 1): 30° of bank adds about 0.046. It
            // is 0 from 70°.
            float turnExtra = Mathf.Abs(bank) < 70f ? 0.3f * (1f / Mathf.Cos(bank * Mathf.Deg2Rad) - 1f) : 0f;
            _throttleIntegral = Mathf.Clamp(_throttleIntegral + error * dt * 0.005f, minThrottle, 1f);
            // Being 10 m/s slow adds 0.2 on top of the integrator, which itself grows by 0.05 per
            // second.
            float wanted = Mathf.Clamp(_throttleIntegral + error * 0.02f + turnExtra, minThrottle, 1f);
            // The command moves at most 0.1 per second toward the wanted value.
            _throttleCommand = Mathf.MoveTowards(_throttleCommand, wanted, 0.1f * dt);
            _throttleCommand = Mathf.Max(_throttleCommand, minThrottle);
            // The override is registered only while the AI's input overrides are active.
            if (aircraft.Controls.HasInputOverrides)
            {
                aircraft.Controls.SetInputOverride(throttle, ThrottleOverride);
                _throttleOverridden = true;
            }
        }

        /// <summary>
        /// Writes one summary line every 2 s of unscaled time, when diagnostics are enabled.
        /// </summary>
        private static void LogDiagnostics(AircraftScript aircraft)
        {
            if (Time.unscaledTime < _nextDiagnostics || !Plugin.AutopilotDiagnostics.Value)
            {
                return;
            }
            _nextDiagnostics = Time.unscaledTime + 2f;
            AircraftControls controls = aircraft.Controls;
            float altitude = aircraft.GlobalPosition.y;
            Plugin.Log.LogInfo(
                $"AP {Mode}: xtk {Lateral.CrossTrack:F0} m, course {Lateral.CourseCommand:F0}° track {_track:F0}° " +
                $"(err {Mathf.DeltaAngle(_track, Lateral.CourseCommand):F0}°), bank cmd {BankCommand:F0}° actual {RouteControlSystem.LastBank:F0}°, " +
                $"roll in {RouteControlSystem.LastRoll:F2} (craft {controls.Roll:F2}), pitch in {RouteControlSystem.LastPitch:F2} (craft {controls.Pitch:F2}), " +
                $"yaw {controls.Yaw:F2}, alt {altitude - Geo.SeaLevel:F0} m, " +
                $"vertical [{_verticalTask}: target alt {TargetAltitude - Geo.SeaLevel:F0} m, alt err {altitude - TargetAltitude:F0} m, " +
                (FollowingRoute ? $"profile lead {_vnav - Geo.SeaLevel:F0} m, cruise {CruiseTarget - Geo.SeaLevel:F0} m, " : "") +
                $"vs {Vertical.VsFiltered:F1} m/s, target vs {Vertical.VsTarget:F1} ref {Vertical.VsRef:F1} m/s, " +
                $"accel {Vertical.AccelFiltered:F1} m/s², elevator cmd {Vertical.Output:F3} (+ = nose up), integrator {Vertical.Integrator:F3}, " +
                $"gain scale {Vertical.Scale:F2}, pitch rate {_pitchRate * Mathf.Rad2Deg:F2}°/s], hold pitch {HoldPitch:F2}, aoa {AngleOfAttack:F0}° guard {StallGuard:F2}" +
                (TerrainAhead ? $", TERRAIN (short {_terrainDeficit:F0} m)" : "") + ", " +
                $"speed {aircraft.AirSpeed:F0}/{TargetSpeed:F0} m/s, throttle cmd {_throttleCommand:F2} (craft {controls.Throttle:F2}), " +
                $"progress {_route.Progress:F0}/{_route.FinalStart:F0} m");
        }

        /// <summary>
        /// Rich-text status for the HUD. En route, a terrain climb outranks the other vertical
        /// states, then pilot pitch, settling, profile climb or descent, and hold.
        /// </summary>
        public static string StatusLine(Route route)
        {
            switch (Mode)
            {
                case AutopilotMode.Route:
                    string vertical = ClimbingForTerrain && !PilotPitching ? "  <color=#FFC84A>terrain climb</color>"
                        : !HoldingAltitude ? ""
                        : PilotPitching ? "  alt: you"
                        : Vertical.Settling ? "  levelling off"
                        : FollowingRoute && _verticalTask == "climb" ? $"  climb → {TargetAltitude - Geo.SeaLevel:F0} m"
                        : FollowingRoute && _verticalTask == "descend" ? $"  descend → {TargetAltitude - Geo.SeaLevel:F0} m"
                        : $"  hold {TargetAltitude - Geo.SeaLevel:F0} m";
                    return "<color=#7CFF8A><b>AP ROUTE</b></color>  steering" + vertical + (TargetSpeed > 0f ? $"  spd {TargetSpeed:F0} m/s" : "") + $"  xtk {Mathf.Abs(CrossTrack):F0} m";
                case AutopilotMode.Approach:
                    return $"<color=#FFC84A><b>AP APPROACH</b></color>  hands back at {Plugin.HandBackHeight.Value:F0} m" + (TargetSpeed > 0f ? $"  spd {TargetSpeed:F0}" : "");
                // Returns null to hide the line when the feature is off, or when the route is on
                // final without autoland, the same case where HandleToggle declines.
                default:
                    if (!Plugin.RouteAutopilotEnabled.Value)
                    {
                        return null;
                    }
                    if (route.OnFinal && !Plugin.Autoland.Value)
                    {
                        return null;
                    }
                    return "<color=#AAAAAA>AP off: autopilot key flies this route</color>";
            }
        }

        /// <summary>
        /// If the flight UI throws, the message goes to the log instead.
        /// </summary>
        private static void ShowMessage(string message)
        {
            try
            {
                FlightSceneScript.Instance?.FlightUI?.ShowMessage(message, 7f, false);
            }
            catch (Exception)
            {
                Plugin.Log.LogInfo(message);
            }
        }
    }
}
