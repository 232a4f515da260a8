// The host's part for the tests: the start (example/Program.cs) run once for the whole test run (Harmony
// patches are process-wide), in a fresh working folder, with the log kept for the tests to read.
using System;
using System.IO;
using System.Text;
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

        /// <summary>Runs the start once: the plug-in loaded, the game started, five frames.</summary>
        public static void Start()
        {
            if (Folder != null) return;
            Folder = Path.Combine(Path.GetTempPath(), "betterstoves-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(new Tee(Console.Out));
            Program.Main(new[] { "5" });
            StartLog = Log;
        }

        /// <summary>What the start logged.</summary>
        public static string StartLog { get; private set; }

        /// <summary>The player's camera (tagged MainCamera) at a place, facing a way.</summary>
        public static UnityEngine.Camera Eye(UnityEngine.Vector3 at, UnityEngine.Quaternion facing)
        {
            var go = new UnityEngine.GameObject("eye") { tag = "MainCamera" };
            go.transform.SetPositionAndRotation(at, facing);
            return go.AddComponent<UnityEngine.Camera>();
        }

        public static UnityEngine.Camera Eye(UnityEngine.Vector3 at) { return Eye(at, UnityEngine.Quaternion.identity); }

        /// <summary>Everything logged so far.</summary>
        public static string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>What was logged after the given mark (a length of Log).</summary>
        public static string LogSince(int mark) { lock (_log) return _log.ToString(mark, _log.Length - mark); }
    }
}
