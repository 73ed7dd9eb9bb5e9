/*
 * Entry point that refuses to run unless the process is in the Administrators role. It then gives
 * the main thread to IpcServer.Start, which blocks while serving the pipe. Exit code 1 means the
 * process was not elevated or hit a startup error.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace PelveNix;

internal class WindowsUtility
{
    [SupportedOSPlatform("windows")]
    private static int Main(string[] args)
    {
        try
        {
            // Under UAC, IsInRole(Administrator) is true only for an elevated token.
            if (!IsRunningAsAdministrator())
            {
                NativeLog.Error("Permission Denied. Please start the utility by using the PritaVio CSE Application.");
                return 1;
            }

            NativeLog.Info("Starting CSE Utilities Server...");
            IpcServer.Start();
            return 0;
        }
        catch (Exception ex)
        {
            // Catches errors from Start, for example a failure to write the pointer file.
            NativeLog.Error("Unhandled error in CSE Utility Server", ex);
            return 1;
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool IsRunningAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
