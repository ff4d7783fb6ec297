using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gravy.Shared
{
    /// <summary>
    /// Guards one piece of per-frame work: a failure is logged under the gate's name, once per
    /// distinct message, and shuts the gate for a pause of unscaled time.
    /// </summary>
    internal class ErrorGate
    {
        private readonly string _name;
        private readonly float _pauseSeconds;
        private readonly HashSet<string> _logged = new HashSet<string>();
        private float _shutUntil;

        public ErrorGate(string name, float pauseSeconds)
        {
            _name = name;
            _pauseSeconds = pauseSeconds;
        }

        public bool Open => Time.unscaledTime >= _shutUntil;

        public void Report(Exception ex)
        {
            string message = _name + " failed: " + ex;

            if (_logged.Add(message))
            {
                SharedLog.Source.LogError(message);
            }

            // With a pause of 0 the gate opens again at once, so it never shuts.
            _shutUntil = Time.unscaledTime + _pauseSeconds;
        }
    }
}
