/*
 * Tracks which user holds the active console session and tells the connected pipe client when one
 * real user is replaced by another. GetInteractiveUserName asks the Terminal Services API for the
 * console session's user name and falls back to "SYSTEM" when there is no session or no name.
 * Start, reached through a pipe command, records the current user and starts a two-second timer.
 * Each tick runs CheckForUserChange on a thread-pool thread, and it sends "user.logout" through
 * IpcServer.SendResponse. The static currentUser field is shared between Start and the timer
 * callbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelveNix;

internal class DetectUser
{
    /// <summary>
    /// Stands for "nobody logged in", so CheckForUserChange never treats it as a real user.
    /// </summary>
    private const string SystemUserName = "SYSTEM";
    private static string currentUser = GetInteractiveUserName();
    /// <summary>
    /// Set by Start so that repeated detectuser.start commands reuse the running timer instead of
    /// creating another.
    /// </summary>
    private static bool isMonitoringStarted;
    /// <summary>
    /// Keeping the timer referenced stops it from being garbage-collected, which would end the
    /// polling.
    /// </summary>
    private static Timer? pollTimer;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        nint hServer,
        int sessionId,
        int wtsInfoClass,
        out nint ppBuffer,
        out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint pMemory);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    private static string GetInteractiveUserName()
    {
        try
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            // The API returns 0xFFFFFFFF when no session is attached to the physical console, for
            // example during a session switch.
            if (sessionId == 0xFFFFFFFF)
                return SystemUserName; 

            // A zero server handle means the local machine, and info class 5 asks for the user
            // name. The byte count is discarded because the buffer holds a null-terminated UTF-16
            // string.
            if (WTSQuerySessionInformationW(IntPtr.Zero, (int)sessionId, (int)WTS_INFO_CLASS.WTSUserName, out nint buffer, out int _))
            {
                var user = Marshal.PtrToStringUni(buffer) ?? "";
                // The buffer is allocated by the API and must be released with WTSFreeMemory, so
                // it is freed only after being copied into a managed string.
                WTSFreeMemory(buffer);
                return string.IsNullOrEmpty(user) ? SystemUserName : user;
            }
            return SystemUserName;
        }
        catch
        {
            // Falls back to the account this process runs under, which may not be the console
            // user.
            return Environment.UserName;
        }
    }

    public static string Start()
    {
        NativeLog.Info("DetectUser.Start called");
        if (!isMonitoringStarted)
        {
            isMonitoringStarted = true;
            currentUser = GetInteractiveUserName();
            NativeLog.Info("Started monitoring user sessions.");
            
            // Poll every 2 seconds to detect cold boot / lock screen switches
            pollTimer = new Timer(CheckForUserChange, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }
        else
        {
            NativeLog.Info("Already monitoring user sessions");
        }
        return "Monitoring started";
    }

    private static void CheckForUserChange(object? state)
    {
        try
        {
            var activeUser = GetInteractiveUserName();
            // Trace: with user A recorded, the lock screen reports SYSTEM, which is ignored, and A
            // is kept. When user B appears, a notice is sent and B is recorded. Starting from
            // SYSTEM, as after a cold boot, A's first logon is only recorded.
            if (activeUser != currentUser && activeUser != SystemUserName)
            {
                // Ignore transition from/to SYSTEM seamlessly held in lock screen / lack of session
                if (currentUser != SystemUserName)
                {
                    NativeLog.Info($"User Switch Detected. User: {activeUser}");
                    // SendResponse exits the process if the write to the client fails.
                    IpcServer.SendResponse("user.logout");
                }
                currentUser = activeUser;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because an unhandled exception on a timer thread would
            // end the process.
            NativeLog.Error("Error checking for user change", ex);
        }
    }

    private enum WTS_INFO_CLASS
    {
        WTSUserName = 5
    }
}
