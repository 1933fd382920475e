using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SafeHarborHost;
using UnityEngine;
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

        public Game(string cfg = NoWeb, bool withModel = false, Action<GameHost> prepare = null)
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

        public const string NoWeb = "[Blueprint]\nWebTuner = false\n";

        public string State() => Run("state");

        /// <summary>A type of the plugin as this game loaded it.</summary>
        public Type PluginType(string name) => Host.Plugin.GetType("SafeHarbor." + name, true);

        public Component Plugin => Resources.FindObjectsOfTypeAll<Component>().First(c => c.GetType().Name == "SafeHarborPlugin");

        /// <summary>Calls a method of the plugin's own, public or not, on target (null for static).</summary>
        public object Call(string type, string method, object target, params object[] args) =>
            PluginType(type).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);

        public object Field(string type, string field, object target) =>
            PluginType(type).GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(target);

        public void Dispose()
        {
            Host.Stop();
            Console.SetOut(m_console);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
