using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using SolbeVanExample;
using Xunit;

// The plug-in's statics and Harmony's patches are process-wide: it is loaded once, tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeVan.Tests
{
    /// <summary>The plug-in loaded once, as the host loads it, in a folder of its own; its log is kept.</summary>
    public static class Game
    {
        private static readonly StringBuilder _log = new StringBuilder();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "solbevan-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.obbenor.solbevan.cfg");

        static Game()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(new StringWriter(_log));
            Host.Start();
        }

        public static string Log => _log.ToString();
        public static int Mark => _log.Length;
        public static CharacterBody Player => Host.Player;
        public static CharacterBody Enemy => Host.Enemy;

        public static string LogSince(int mark)
        {
            return _log.ToString(mark, _log.Length - mark);
        }

        public static void Do(params string[] actions)
        {
            foreach (string action in actions) Host.Do(action);
        }

        /// <summary>A new stage: a new Railgunner and enemy; a stop still running ends on its first steps.</summary>
        public static void Fresh()
        {
            Do("stage", "wait 0.05");
        }

        public static EntityStateMachine Machine(string customName)
        {
            return Host.Machine(customName);
        }

        /// <summary>Sets a config entry of the loaded plug-in until the returned value is disposed.</summary>
        public static IDisposable Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Host.Plugin.Config.Bind(section, key, value, "");
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        /// <summary>Runs the start in a new folder, with the config file written by the first start and edited.</summary>
        public static string Start(string words, params (string section, string key, string value)[] edits)
        {
            string dir = Path.Combine(Path.GetTempPath(), "solbevan-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            var lines = new List<string>();
            string section = null;
            int edited = 0;
            foreach (string line in File.ReadAllLines(ConfigPath))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                var edit = edits.FirstOrDefault(e => e.section == section && line.StartsWith(e.key + " ="));
                if (edit.key != null) edited++;
                lines.Add(edit.key == null ? line : edit.key + " = " + edit.value);
            }
            Assert.Equal(edits.Length, edited);
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", "com.obbenor.solbevan.cfg"), lines);
            var start = new ProcessStartInfo("dotnet", "exec \"" + typeof(Host).Assembly.Location + "\" " + words)
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;

            public Undo(Action undo)
            {
                _undo = undo;
            }

            public void Dispose()
            {
                _undo();
            }
        }
    }
}
