// Stand-in for the Windows event log (System.Diagnostics.EventLog), which this machine lacks.
// It holds only what Logging.Logger calls. An event source exists once created: the sources are
// kept across runs in EventLogSources.log in the working folder. WriteEntry appends the time,
// type, source and message to "<log name>.EventLog.log" in the working folder.
using System.IO;

namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4 }

    public class EventLog
    {
        private const string SourcesFile = "EventLogSources.log";

        public static bool SourceExists(string source)
        {
            return LogNameOf(source) != null;
        }

        public static void CreateEventSource(string source, string logName)
        {
            File.AppendAllText(SourcesFile, source + "\t" + logName + Environment.NewLine);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            string logName = LogNameOf(source) ?? "Application";
            File.AppendAllText(logName + ".EventLog.log", DateTime.Now + "\t" + type + "\t" + source + "\t" + message + Environment.NewLine);
        }

        private static string LogNameOf(string source)
        {
            if (!File.Exists(SourcesFile))
                return null;
            foreach (string line in File.ReadAllLines(SourcesFile))
            {
                string[] fields = line.Split('\t');
                if (fields[0] == source)
                    return fields[1];
            }
            return null;
        }
    }
}
