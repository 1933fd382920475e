using System;
using System.IO;
using SafeHarborHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafeHarbor.Tests
{
    /// <summary>
    /// A fresh game root with the plugin installed, started through the host; the web tuner is off
    /// unless the cfg given turns it on.
    /// </summary>
    public sealed class Game : IDisposable
    {
        private readonly TextWriter m_console = Console.Out;
        private readonly StringWriter m_output = new StringWriter();

        public Game(string cfg = "[Blueprint]\nWebTuner = false\n", bool withModel = false, Action<GameHost> prepare = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "safeharbor-" + Guid.NewGuid().ToString("N"));
            Host = new GameHost(Root);
            if (!withModel) File.Delete(Path.Combine(Host.PluginDir, "dock.glb"));
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            prepare?.Invoke(Host);
            Console.SetOut(m_output);
            Host.Start();
        }

        public string Root { get; }
        public GameHost Host { get; }
        public string CfgPath => Path.Combine(Host.ConfigDir, "com.safeharbor.safeharbor.cfg");

        /// <summary>Everything printed since the game started.</summary>
        public string Log => m_output.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            int from = m_output.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return m_output.ToString().Substring(from);
        }

        public void Dispose()
        {
            Host.Stop();
            Console.SetOut(m_console);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
