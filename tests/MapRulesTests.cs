/*
 * Unit tests of small rules kept apart from the flight: how map heights are packed, how text is
 * cut to fit a width, how ErrorGate limits error logging over time, and when an entry from the
 * air-traffic mod replaces a contact's name. Only TrafficRulesTests runs through the host.
 */
using System;
using System.IO;
using System.Linq;
using AirTrafficMod;
using BepInEx.Logging;
using Gravy.Shared;
using UnityEngine;
using Xunit;

namespace FlightMap.Tests
{
    /// <summary>
    /// Heights are stored as whole eighths of a metre with an offset: 0 m encodes to 8000.
    /// </summary>
    public class MapImageTests
    {
        [Fact]
        public void Height_RoundTripsInEighthsOfAMetre()
        {
            Assert.Equal(8000, MapImage.Encode(0f));
            // 123.4 × 8 = 987.2, which is kept as 987 eighths and decodes to 123.375.
            Assert.Equal(123.375f, MapImage.Decode(MapImage.Encode(123.4f)));
        }

        [Fact]
        public void Height_IsClampedAndNeverEncodesAsUnknown()
        {
            // Clamped at both ends. Very low heights give 1 and never 0, and very high ones give
            // ushort.MaxValue.
            Assert.Equal(1, MapImage.Encode(-5000f));
            Assert.Equal(ushort.MaxValue, MapImage.Encode(10000f));
        }
    }

    public class DrawFitTests
    {
        // The stand-in measures 0.55 of the font size per visible character: 5.5 px at size 10.
        [Fact]
        public void Fit_LeavesTextThatFits()
        {
            // Five visible characters at 5.5 px each make 27.5 px, which fits in 28. The tags are
            // not measured.
            const string text = "<color=#f00>Hello</color>";

            // Text that fits is returned as the very same string object.
            Assert.Same(text, Draw.Fit(text, 10, 28f));
        }

        [Fact]
        public void Fit_CutsWithAnEllipsisAndClosesOpenTagsInnermostFirst()
        {
            // "Hell…" makes five characters, or 27.5 px. The tags still open at the cut are closed
            // in reverse order.
            Assert.Equal("<b><color=#f00>Hell…</color></b>", Draw.Fit("<b><color=#f00>Hello world</color></b>", 10, 28f));
        }

        [Fact]
        public void Fit_KeepsAClosingTagAtTheCutWithoutClosingItTwice()
        {
            // The closing tag falls before the cut, so it is kept in place, and the ellipsis
            // follows it.
            Assert.Equal("<color=#f00>Hell</color>…", Draw.Fit("<color=#f00>Hell</color>o world", 10, 28f));
        }

        [Fact]
        public void Fit_CutsEachLineOnItsOwn()
        {
            // Each line is measured on its own, so the short first line stays whole.
            Assert.Equal("Hi\nHell…", Draw.Fit("Hi\nHello world", 10, 28f));
        }
    }

    public class ErrorGateTests : IDisposable
    {
        /// <summary>
        /// Console output is captured because the logged messages are checked there.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public ErrorGateTests()
        {
            SharedLog.Source = new ManualLogSource("Test");
            Console.SetOut(_log);
            // Tests set Time.unscaledTime directly to control when a gate reopens.
            Time.unscaledTime = 10f;
        }

        /// <summary>
        /// Restores the console that was replaced in the constructor.
        /// </summary>
        public void Dispose() => Console.SetOut(_console);

        [Fact]
        public void Report_ShutsTheGateForItsPauseThenItReopens()
        {
            var gate = new ErrorGate("Map", 5f);
            // With a pause of 0 the gate never closes.
            var never = new ErrorGate("Route", 0f);

            gate.Report(new Exception("boom"));
            never.Report(new Exception("boom"));

            Assert.False(gate.Open);
            Assert.True(never.Open);
            // Reported at 10 with a 5 s pause, the gate is still shut at 14.9 and reopens at
            // exactly 15.
            Time.unscaledTime = 14.9f;
            Assert.False(gate.Open);
            Time.unscaledTime = 15f;
            Assert.True(gate.Open);
        }

        [Fact]
        public void Report_LogsARepeatedMessageOnce()
        {
            var gate = new ErrorGate("Map", 5f);

            gate.Report(new Exception("boom"));
            gate.Report(new Exception("boom"));
            gate.Report(new Exception("bang"));

            var lines = _log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The second "boom" is not logged, while the different message "bang" is.
            Assert.Equal(2, lines.Length);
            Assert.Contains("Map failed: System.Exception: boom", lines[0]);
            Assert.Contains("Map failed: System.Exception: bang", lines[1]);
        }
    }

    public class TrafficRulesTests : HostTest
    {
        [Fact]
        public void AirTrafficEntry_StandsInForItsCraftOnlyWhenItsKindIsKnown()
        {
            Run("craft -9000 -7000 800 45 90", "other ai -9000 -5000 900 0", "mod airtraffic", "load", "frames");
            var craft = Traffic.Contacts.Single().Craft;
            var at = Geo.ToFrame(new Vector3(-9000f, 900f, -5000f));

            // "glider" is not a kind the plug-in knows, so the contact keeps the craft's own name.
            AirTrafficPlugin.Traffic.Add(("Glider", "glider", at, 0f, false, craft));
            Run("frames");
            Assert.Equal("ai craft", Traffic.Contacts.Single().Name);

            // Changing the entry's kind to airliner makes its name replace the contact's name.
            AirTrafficPlugin.Traffic[0] = ("Jet", "airliner", at, 0f, false, craft);
            Run("frames");
            Assert.Equal("Jet", Traffic.Contacts.Single().Name);
        }
    }
}
