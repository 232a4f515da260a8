// Stand-in for BepInEx's log source (BepInEx.Logging.ManualLogSource): "[Level  :source] text"
// lines on standard output, as BepInEx's console shows them.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogDebug(object data) { Log("Debug", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data);
        }
    }
}
