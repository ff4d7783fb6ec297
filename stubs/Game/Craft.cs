// Stand-in for the game's crafts and their input (Assets.Scripts.Craft, .Input): AircraftScript, its controls with input overrides, and the game's input axes.
using System;
using System.Collections.Generic;
using Assets.Scripts.Input;
using UnityEngine;

namespace Assets.Scripts.Craft
{
    /// <summary>A craft: its GameObject's transform is the craft's frame-space pose, and the GameObject needs a Rigidbody (its velocity).</summary>
    public partial class AircraftScript : MonoBehaviour
    {
        /// <summary>The part the pilot flies from; null when the craft has none.</summary>
        public CockpitScript MainCockpit { get; set; }
        public AircraftControls Controls { get; set; } = new AircraftControls();
        public bool CriticallyDamaged { get; set; }

        /// <summary>Absolute world position (the frame position plus the floating-origin offset).</summary>
        public Vector3 GlobalPosition => transform.position + GameWorld.Instance.FloatingOriginOffset;
        public Vector3 Velocity => GetComponent<Rigidbody>().linearVelocity;
        public float AirSpeed => Velocity.magnitude;
        /// <summary>Height above the terrain under the craft, or above the sea where that is less.</summary>
        public float AltitudeAgl =>
            Mathf.Min(transform.position.y - GameWorld.Instance.SeaLevel, Utility.GetHeightAboveTerrain(transform.position) ?? float.MaxValue);
        public Transform OrientedCenterOfMassRigidBodies => transform;
        /// <summary>The air at the craft's altitude (density falling with a scale height of 8.5 km).</summary>
        public AtmosphereSample AtmosphereSample =>
            new AtmosphereSample { AirDensityRatio = (float)Math.Exp(-(transform.position.y - GameWorld.Instance.SeaLevel) / 8500.0) };
    }

    /// <summary>A craft's main cockpit part.</summary>
    public class CockpitScript : MonoBehaviour
    {
    }

    public struct AtmosphereSample
    {
        /// <summary>Air density relative to sea level.</summary>
        public float AirDensityRatio;
    }

    public class AircraftControls
    {
        private readonly Dictionary<IGameInput, Func<float?>> _overrides = new Dictionary<IGameInput, Func<float?>>();
        private float _throttle, _vtol;
        private bool _landingGearDown;

        /// <summary>The throttle, VTOL and gear read an input override of GameInputs' matching input while it gives a value.</summary>
        public float Throttle { get => Override(GameInputs.Instance?.Throttle) ?? _throttle; set => _throttle = value; }
        public float Vtol { get => Override(GameInputs.Instance?.Vtol) ?? _vtol; set => _vtol = value; }
        public bool LandingGearDown { get => Override(GameInputs.Instance?.LandingGear) is float gear ? gear > 0.5f : _landingGearDown; set => _landingGearDown = value; }
        public float Roll { get; set; }
        public float Pitch { get; set; }
        public float Yaw { get; set; }
        public Vector2 MouseAxis { get; set; }

        /// <summary>True while an AI drives the controls with input overrides, or an input is overridden.</summary>
        public bool HasInputOverrides => AiInputOverride || _overrides.Count > 0;
        internal bool AiInputOverride { get; set; }

        /// <summary>Sets the override of one input; null removes it.</summary>
        public void SetInputOverride(IGameInput input, Func<float?> value)
        {
            if (value == null) _overrides.Remove(input);
            else _overrides[input] = value;
        }

        private float? Override(IGameInput input) => input != null && _overrides.TryGetValue(input, out var value) ? value() : null;
    }
}

namespace Assets.Scripts.Input
{
    public interface IGameInput
    {
        float GetAxis();
    }

    /// <summary>An input axis whose value the host sets.</summary>
    public class GameInput : IGameInput
    {
        public float Axis { get; set; }

        public float GetAxis() => Axis;
    }

    public class GameInputs
    {
        public static GameInputs Instance { get; set; }

        public GameInput Throttle { get; } = new GameInput();
        public GameInput Vtol { get; } = new GameInput();
        public GameInput LandingGear { get; } = new GameInput();
        public GameInput Pitch { get; } = new GameInput();
    }
}
