using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: SupportedOSPlatform("linux")]

namespace PelveNix.Tests;

public class UtilityTests
{
    /// <summary>
    /// The event log is one file with one line per entry, so a test reads only what was appended
    /// after the length it recorded.
    /// </summary>
    private const string EventLogPath = "/var/log/eventlog/Application.log";

    [Fact]
    public void PublishesItsPipeAndExitsWhenTheAdminSideDisconnects()
    {
        using var utility = new RunningUtility();
        var pointer = utility.Connect();

        // The pointer text keeps its UTF-8 byte order mark, then the pipe name ending in the
        // utility's process id, then a newline.
        Assert.Equal($"\uFEFF\\\\.\\pipe\\pritavio-cse-utilities-{utility.Process.Id}\n", pointer);
        utility.ClosePipe();
        Assert.Equal(0, utility.WaitForExit());
        Assert.Contains("Admin Server Disconnected. Shutting down utility.", utility.NewLog());
    }

    [Fact]
    public void RefusesToStartWithoutAdministratorRights()
    {
        using var utility = new RunningUtility(asNobody: true);

        // Without the Administrator role the utility exits with 1 before publishing any pointer
        // file.
        Assert.Equal(1, utility.WaitForExit());
        Assert.False(File.Exists(utility.PointerPath));
    }

    [Fact]
    public void AnswersOnlyVerifiedRequests()
    {
        using var utility = new RunningUtility();
        utility.Connect();

        utility.Send("no.such.Command");
        Assert.Equal("{\"method\":\"Unknown command: no.such.Command\"}", utility.ReadLine());

        // None of these four requests may be answered: wrong key, non-JSON, empty method, and a
        // timestamp 3600 seconds old. The next line read must be the reply to second.command.
        utility.Send("detectuser.start", key: "wrong-key");
        utility.SendLine("not json");
        utility.Send("");
        utility.Send("stale.command", age: 3600);
        utility.Send("second.command");
        Assert.Equal("{\"method\":\"Unknown command: second.command\"}", utility.ReadLine());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"other\":\"dGVzdA==\"}")]
    [InlineData("{\"utilityId\":\"\"}")]
    public void HardwareIdRejectsAMissingFileOrUtilityId(string? content)
    {
        try
        {
            if (content == null) File.Delete(RunningUtility.HardwareIdPath);
            else RunningUtility.WriteHardwareId(content);

            var error = Assert.ThrowsAny<Exception>(() => HardwareId.GetUtilityId());
            // A missing file throws FileNotFoundException; a missing or empty utilityId throws
            // InvalidDataException.
            Assert.IsType(content == null ? typeof(FileNotFoundException) : typeof(InvalidDataException), error);
        }
        finally
        {
            File.Delete(RunningUtility.HardwareIdPath);
        }
    }

    [Fact]
    public void ServiceTunnelCommandsWriteEventLogEntries()
    {
        using var utility = new RunningUtility();
        utility.Connect();
        var logStart = RunningUtility.LengthOf(EventLogPath);

        utility.Send("ServiceTunnel.Connected", "{\"tunnelName\":\"office\"}");
        Assert.Equal("{\"method\":\"Event Log Written: Connected (office)\"}", utility.ReadLine());
        // Method names match regardless of case, and a missing tunnelName is logged as Unknown.
        utility.Send("servicetunnel.disconnected");
        Assert.Equal("{\"method\":\"Event Log Written: Disconnected (Unknown)\"}", utility.ReadLine());
        utility.Send("servicetunnel.connected", "{\"tunnelName\":42}");
        Assert.StartsWith("{\"method\":\"Error writing event log:", utility.ReadLine());
        // After the failed write the utility still answers, and that failure adds no log line, so
        // exactly two entries appear.
        utility.Send("next.command");
        Assert.Equal("{\"method\":\"Unknown command: next.command\"}", utility.ReadLine());

        var entries = RunningUtility.ReadFrom(EventLogPath, logStart).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, entries.Length);
        Assert.Contains("\t9001\tCSEService\tService tunnel 'office' is connected.", entries[0]);
        Assert.Contains("\t9002\tCSEService\tService tunnel 'Unknown' is disconnected.", entries[1]);
    }

    [Fact]
    public void ASwitchOfTheConsoleUserSendsLogoutButSystemInBetweenDoesNot()
    {
        // GetTempFileName creates the file, so it is deleted below to start with no console user.
        var userFile = Path.GetTempFileName();
        try
        {
            // No console session at first: read as SYSTEM, which alice then replaces silently.
            File.Delete(userFile);
            using var utility = new RunningUtility(userFile);
            utility.Connect();
            utility.Send("detectuser.start");
            Assert.Equal("{\"method\":\"Monitoring started\"}", utility.ReadLine());

            // Each user stays in place for 2.5 seconds. The reply to after.system arriving first
            // shows that alice, SYSTEM, then alice again sent no logout.
            foreach (var user in new[] { "alice", "SYSTEM", "alice" })
            {
                File.WriteAllText(userFile, user + "\n");
                Thread.Sleep(2500);
            }
            utility.Send("after.system");
            Assert.Equal("{\"method\":\"Unknown command: after.system\"}", utility.ReadLine());

            File.WriteAllText(userFile, "bob\n");
            Assert.Equal("{\"method\":\"user.logout\"}", utility.ReadLine());
        }
        finally
        {
            File.Delete(userFile);
        }
    }
}
