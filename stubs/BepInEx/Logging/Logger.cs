// Stand-in for BepInEx's Logger: the sinks (console, disk, a test's collector) that every log line goes to.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Each formatted line goes to every sink here; the host adds Console.WriteLine or a collector.</summary>
        public static readonly List<Action<string>> Sinks = new List<Action<string>>();

        internal static void Write(string line)
        {
            foreach (Action<string> sink in Sinks.ToArray())
            {
                sink(line);
            }
        }
    }
}
