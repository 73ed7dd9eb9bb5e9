// Stand-in for the Windows Event Log, compiled off Windows only. It keeps its records as files
// in /var/log/eventlog: <source>.source holds the log that a source writes to, and each log is
// the file <log>.log, one line an entry.
using System;
using System.IO;

namespace System.Diagnostics;

public enum EventLogEntryType
{
    Information = 4
}

public static class EventLog
{
    private const string Folder = "/var/log/eventlog";

    private static string SourcePath(string source) => Path.Combine(Folder, source + ".source");

    public static bool SourceExists(string source) => File.Exists(SourcePath(source));

    public static void CreateEventSource(string source, string logName)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(SourcePath(source), logName);
    }

    public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
    {
        var logName = File.ReadAllText(SourcePath(source)).Trim();
        var line = $"{DateTimeOffset.Now:O}\t{type}\t{eventID}\t{source}\t{message}{Environment.NewLine}";
        File.AppendAllText(Path.Combine(Folder, logName + ".log"), line);
    }
}
