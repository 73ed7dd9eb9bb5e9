/*
 * Appends timestamped lines to a log file in the common application data folder. A lock keeps
 * lines from the pipe thread and the timer thread from interleaving. Debug lines are written only
 * when admin-config.json in the same folder sets enableDebugLogging to JSON true. Logging never
 * throws, and any I/O failure silently drops the line.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PelveNix;

internal static class NativeLog
{
    /// <summary>
    /// Serializes writers only within this process.
    /// </summary>
    private static readonly object lockObj = new();

    private static readonly string globalConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PritaVioCSE"
    );

    private static readonly string logPath = Path.Combine(globalConfigDir, "native-utility.log");
    private static readonly string adminConfigPath = Path.Combine(globalConfigDir, "admin-config.json");

    // Read the configuration once at startup from the ProgramData admin config
    private static readonly bool debugEnabled = IsDebugLoggingEnabled();

    public static void Info(string message) => Write("INFO:", message);
    public static void Debug(string message) { if (debugEnabled) Write("DEBUG:", message); }
    public static void Warn(string message) => Write("WARN:", message);
    public static void Error(string message, Exception? exception = null)
    {
        // Exception.ToString adds the type, message and stack trace on a new line.
        var trace = exception != null ? $"{Environment.NewLine}{exception}" : "";
        Write("ERROR:", message + trace);
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (lockObj)
            {
                // The folder is recreated before every write, so logging continues even if it is
                // deleted while running.
                Directory.CreateDirectory(globalConfigDir);
                // The level already ends in a colon, so lines read like "[INFO:] message" after a
                // round-trip local timestamp.
                var line = $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, line);
            }
        }
        catch { }
    }

    private static bool IsDebugLoggingEnabled()
    {
        try
        {
            if (!File.Exists(adminConfigPath)) return false;

            var json = File.ReadAllText(adminConfigPath);
            using var doc = JsonDocument.Parse(json);

            // Only a JSON true enables debug logging; the string "true" or the number 1 leave it
            // off.
            if (doc.RootElement.TryGetProperty("enableDebugLogging", out var val) &&
                val.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}
