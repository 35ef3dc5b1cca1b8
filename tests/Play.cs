using System;
using System.IO;
using Sono.Example;
using Xunit;

// The plug-in keeps static state and Harmony patches the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sono.Tests
{
    // One run of the host program in a folder of its own, with the config file given and the
    // console caught.
    internal sealed class Play : IDisposable
    {
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sono-" + Guid.NewGuid().ToString("N"));
        private readonly Host _host;
        internal readonly string Config;

        internal Play(string config = "")
        {
            Config = Path.Combine(_folder, "BepInEx", "config", "renritix.sono.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            File.WriteAllText(Config, config);
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(_out);
            _host = new Host();
        }

        // Runs the lines and returns what they printed.
        internal string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                _host.Run(line);
            }
            return _out.ToString().Substring(start);
        }

        public void Dispose()
        {
            _host.End();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_folder, true);
        }
    }
}
