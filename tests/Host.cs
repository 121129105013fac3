// Shared by the tests: a fresh stand-in server in its own folder, with everything it prints captured.
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each host sends all console output into its own buffer until Dispose puts the earlier writer
    /// back, which is why the assembly attribute above turns off parallel tests.
    /// </summary>
    public sealed class Host : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// A fresh folder under the temp path for each host, so a config written for one test never
        /// reaches another.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tml-" + Guid.NewGuid().ToString("N"));
        public ServerHost Server { get; private set; }

        /// <summary>config: lines written into the add-on's config file before the server starts.</summary>
        public Host(string config = null, bool fork = true)
        {
            // Redirected before the server starts, so what the plug-ins print while loading is
            // captured too.
            Console.SetOut(output);
            if (config != null)
            {
                // The config folder is made only when config is given; ServerHost gets Root either
                // way.
                Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
                File.WriteAllText(ConfigPath, config);
            }
            Server = new ServerHost(Root, fork);
        }

        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "botanic.toomanylags.dedicatedaddon.cfg");
        public string Output => output.ToString();
        public long Owner(string name) => Server.Owner(name);

        /// <summary>Runs scenario lines.</summary>
        public Host Run(params string[] lines)
        {
            foreach (string line in lines) Server.Run(line);
            return this;
        }

        /// <summary>
        /// Counts matching lines, not matches: a line holding the text twice counts once.
        /// </summary>
        public int Count(string text) => Output.Split('\n').Count(line => line.Contains(text));

        public void Dispose()
        {
            Server?.Dispose();
            Console.SetOut(console);
            // An IOException while deleting the folder is swallowed, so a file still held open
            // does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
