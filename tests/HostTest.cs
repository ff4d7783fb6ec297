using System;
using System.IO;
using Example;

namespace FlightMap.Tests
{
    /// <summary>A fresh flight in a fresh root for each test, run through the host example's script lines, with what they print.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "flightmap-test-" + Guid.NewGuid().ToString("N"));
        protected readonly Host Host;
        /// <summary>All that the lines run so far printed.</summary>
        protected readonly StringWriter Output = new StringWriter();

        protected HostTest() => Host = new Host(Root);

        /// <summary>Runs the lines and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            var was = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { foreach (var line in lines) Host.Run(line); }
            finally { Console.SetOut(was); }
            Output.Write(output);
            return output.ToString();
        }

        /// <summary>Runs frames until done holds, at most max of them; returns done().</summary>
        protected bool FramesUntil(Func<bool> done, int max)
        {
            for (int i = 0; i < max && !done(); i++) Run("frames");
            return done();
        }

        public void Dispose()
        {
            // The map's saves to this root are dropped before it goes.
            if (Host.Plugin != null) Run("menu \"Clear Saved Map\"");
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
