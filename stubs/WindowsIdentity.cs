// Stand-in for the Windows account API (System.Security.Principal), compiled off Windows only.
// It holds just what WindowsUtility.IsRunningAsAdministrator calls: the Administrator role is
// held only when the process runs privileged (root).
using System;

namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator = 544
}

public sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public void Dispose() { }
}

public sealed class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity identity) { }

    public bool IsInRole(WindowsBuiltInRole role) =>
        role == WindowsBuiltInRole.Administrator && Environment.IsPrivilegedProcess;
}
