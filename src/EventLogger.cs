/*
 * Writes an Information entry to the Application event log saying that a named tunnel connected or
 * disconnected, and registers the event source first if it is missing. It is called from
 * IpcServer.HandleCommand, and the returned text becomes the pipe reply. Failures are logged and
 * reported in that text rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Text.Json;

namespace PelveNix;

internal static class EventLogger
{
    private const string LogName = "Application";
    private const string SourceName = "CSEService";
    private const int ConnectedEventId = 9001;
    private const int DisconnectedEventId = 9002;

    public static string WriteTunnelStatus(bool connected, JsonElement? parameters)
    {
        try
        {
            // Ensure event source exists
            if (!EventLog.SourceExists(SourceName))
            {
                // Creating an event source needs administrator rights, which Main checks before
                // the server starts.
                EventLog.CreateEventSource(SourceName, LogName);
            }

            var statusString = connected ? "Connected" : "Disconnected";
            var eventId = connected ? ConnectedEventId : DisconnectedEventId;

            // Extract tunnel name if provided
            var tunnelName = "Unknown";
            // Comparing with true covers both a null parameters value and a missing property. A
            // non-string tunnelName makes GetString throw, and the catch reports it, while JSON
            // null gives "Unknown".
            if (parameters?.TryGetProperty("tunnelName", out var tunnelNameElement) == true)
            {
                tunnelName = tunnelNameElement.GetString() ?? "Unknown";
            }

            // For example, connected with tunnelName "office" gives "Service tunnel 'office' is
            // connected."
            var message = $"Service tunnel '{tunnelName}' is {statusString.ToLowerInvariant()}.";
            EventLog.WriteEntry(SourceName, message, EventLogEntryType.Information, eventId);

            return $"Event Log Written: {statusString} ({tunnelName})";
        }
        catch (Exception ex)
        {
            NativeLog.Error("Failed to write to Event Log", ex);
            return $"Error writing event log: {ex.Message}";
        }
    }
}
