// Stand-in for the game's AI pilot (Assets.Scripts.Flight.AI, .ControlSystems, .ControlFunctions): the AI component on the player's craft and the fly-to-location control system.
using System;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight.AI.ControlFunctions;
using Assets.Scripts.Flight.AI.ControlSystems;
using UnityEngine;

namespace Assets.Scripts.Flight.AI
{
    public class AiManagerScript
    {
        public static AiManagerScript Instance { get; set; }

        /// <summary>The AI component flying the player's craft, if any.</summary>
        public AiControlledAircraftScript PlayerAiScript { get; private set; }

        /// <summary>Adds an AI component flying with the control system to the local player's craft.</summary>
        public AiControlledAircraftScript SetPlayerAsAiControllable(IAiControlSystem controlSystem)
        {
            var aircraft = FlightSceneScript.Instance?.LocalPlayer?.Aircraft;
            if (aircraft == null) return null;
            var ai = aircraft.gameObject.AddComponent<AiControlledAircraftScript>();
            ai.ControlSystem = controlSystem;
            controlSystem.AiControlledAircraft = ai;
            return PlayerAiScript = ai;
        }
    }

    /// <summary>Flies its craft with its control system: while InputOverrideEnabled, the host's physics step applies the system's roll and pitch.</summary>
    public partial class AiControlledAircraftScript : MonoBehaviour
    {
        private bool _inputOverrideEnabled;

        public bool InputOverrideEnabled
        {
            get => _inputOverrideEnabled;
            set
            {
                _inputOverrideEnabled = value;
                var controls = AiAircraftScript?.Controls;
                if (controls != null) controls.AiInputOverride = value;
            }
        }

        public bool UseWaterAvoidance { get; set; } = true;
        public bool UseGroundAvoidance { get; set; } = true;
        public IAiControlSystem ControlSystem { get; internal set; }
        public Rigidbody AiRigidbody => GetComponent<Rigidbody>();
        public AircraftScript AiAircraftScript => GetComponent<AircraftScript>();
        public void SetTarget(Vector3 target, bool followTarget)
        {
        }

        public void SetTarget(Func<Vector3> target, bool followTarget)
        {
        }
    }
}

namespace Assets.Scripts.Flight.AI.ControlSystems
{
    /// <summary>The control inputs an AI control system gives its craft.</summary>
    public interface IAiControlSystem
    {
        AiControlledAircraftScript AiControlledAircraft { get; set; }
        float GetRoll();
        float GetPitch();
        float GetYaw();
        bool LandingGearDown();
    }

    /// <summary>The game's fly-to-location control system; its own laws here hold the controls neutral with the gear up.</summary>
    public class AiCsFlyToLocation<T> : IAiControlSystem where T : AiCfFlyToLocation
    {
        public AiControlledAircraftScript AiControlledAircraft { get; set; }

        public virtual float GetRoll() => 0f;
        public virtual float GetPitch() => 0f;
        public virtual float GetYaw() => 0f;
        public virtual bool LandingGearDown() => false;
    }
}

namespace Assets.Scripts.Flight.AI.ControlFunctions
{
    /// <summary>The game's fly-to-location control function (only a type argument here).</summary>
    public class AiCfFlyToLocation
    {
    }
}
