// Stand-in for the BepInEx loader's logging (BepInEx.Logging): a named source writing one line per
// message to the console. Not the loader; just enough for the plug-in to run.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        // e.g. "[Info   :  H3UD] text"; Console.Out is looked up per call since hosts redirect it.
        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(6) + "] " + data);
        }
    }
}
