// The host's part for the tests, as the example does it: one plug-in load for the whole run (Harmony
// patches are process-wide), in a fresh working folder, with the log kept for the tests to read.
using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterStoves.Tests
{
    public static class Host
    {
        private static readonly StringBuilder _log = new StringBuilder();
        public static string Folder { get; private set; }

        private sealed class Tee : StringWriter
        {
            private readonly TextWriter _out;
            public Tee(TextWriter o) { _out = o; }
            public override void Write(char c) { lock (_log) _log.Append(c); _out.Write(c); }
            public override void Write(string s) { lock (_log) _log.Append(s); _out.Write(s); }
            public override void WriteLine(string s) { Write(s + "\n"); }
        }

        /// <summary>Loads the plug-in (once) and starts the game, as the start does.</summary>
        public static void Start()
        {
            if (Folder != null) return;
            Folder = Path.Combine(Path.GetTempPath(), "betterstoves-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(new Tee(Console.Out));
            string dir = AppContext.BaseDirectory;
            Chainloader.Start(Path.Combine(dir, "BetterStoves.dll"), Path.Combine(dir, "HooksHangMore.dll"),
                Path.Combine(dir, "ConfigurationManager.dll"));
            GameObject game = new GameObject("game");
            game.AddComponent<SaveLoadManager>();
            game.AddComponent<PrefabsDirectory>();
            EngineLoop.Run(5);
        }

        /// <summary>Everything logged so far.</summary>
        public static string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>What was logged after the given mark (a length of Log).</summary>
        public static string LogSince(int mark) { lock (_log) return _log.ToString(mark, _log.Length - mark); }
    }
}
