/*
 * Starts the built utility as a child process in a fresh temporary folder and plays the admin side
 * of its pipe, so that tests can drive it and check its replies and log. Connect must come before
 * SendLine, Send, ReadLine or ClosePipe, since they use the pipe, reader and writer that it
 * creates. The hardware-id file and the starting length of the shared log are both set up before
 * the process starts. Dispose kills a still-running utility and deletes the working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PelveNix.Tests;

/// <summary>
/// The utility as built, started with `dotnet PelveNix.dll` in a temporary working folder, and
/// the admin side of its pipe.
/// </summary>
internal sealed class RunningUtility : IDisposable
{
    public const string Key = "test-utility-key";
    public const string PointerName = @"C:\ProgramData\PritaVioCSE\tmp\pritavio-cse-utilities.current";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritaVioCSE");
    public static readonly string LogPath = Path.Combine(ConfigDir, "native-utility.log");
    public static readonly string HardwareIdPath = Path.Combine(ConfigDir, "hardware-id");

    /// <summary>
    /// Each instance gets its own folder, so the pointer file of one run is never seen by another.
    /// </summary>
    public readonly string WorkDir = Directory.CreateTempSubdirectory("pelvenix-").FullName;
    public readonly Process Process;
    private readonly long logStart;
    private NamedPipeClientStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;

    /// <param name="asNobody">Starts the utility as the unprivileged user nobody, from a copy in
    /// the working folder that this user can read.</param>
    public RunningUtility(string? consoleUserFile = null, bool asNobody = false)
    {
        // The utilityId is the base64 of Key, so once it is decoded as in the admin client's
        // ReadKey, the utility's key equals Key and Send's default signatures match.
        WriteHardwareId($"{{\"utilityId\":\"{Convert.ToBase64String(Encoding.UTF8.GetBytes(Key))}\"}}");
        // Only log bytes past this length belong to this run; NewLog reads from here.
        logStart = LengthOf(LogPath);

        var info = new ProcessStartInfo(asNobody ? "setpriv" : "dotnet") { WorkingDirectory = WorkDir };
        var programDir = AppContext.BaseDirectory;
        if (asNobody)
        {
            // Mode 0x1FF (777) lets the unprivileged user read the copied files and write in the
            // folder.
            File.SetUnixFileMode(WorkDir, (UnixFileMode)0x1FF);
            foreach (var file in new[] { "PelveNix.dll", "PelveNix.runtimeconfig.json" })
                File.Copy(Path.Combine(programDir, file), Path.Combine(WorkDir, file));
            programDir = WorkDir;
            // setpriv switches the real and effective user and group to 65534 and drops
            // supplementary groups before running dotnet.
            foreach (var arg in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "dotnet" })
                info.ArgumentList.Add(arg);
        }
        info.ArgumentList.Add(Path.Combine(programDir, "PelveNix.dll"));
        // An inherited value would leak into every run, so the variable is only set when a test
        // asks for it.
        info.Environment.Remove("WTS_CONSOLE_USER_FILE");
        if (consoleUserFile != null) info.Environment["WTS_CONSOLE_USER_FILE"] = consoleUserFile;
        Process = Process.Start(info)!;
    }

    /// <summary>
    /// On Unix the Windows-style name is not rooted, so Path.Combine places a file of that literal
    /// name inside WorkDir.
    /// </summary>
    public string PointerPath => Path.Combine(WorkDir, PointerName);

    public static void WriteHardwareId(string json)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(HardwareIdPath, json);
    }

    /// <summary>Waits for the pointer file and connects to the pipe that it names.</summary>
    public string Connect()
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!File.Exists(PointerPath))
        {
            if (DateTime.UtcNow > deadline || Process.HasExited)
                throw new TimeoutException("The utility published no pointer file.");
            Thread.Sleep(50);
        }
        var pointer = Encoding.UTF8.GetString(File.ReadAllBytes(PointerPath));
        // The pipe client takes a bare name, so the text is trimmed, a leading BOM is dropped and
        // the pipe prefix is removed.
        pipe = new NamedPipeClientStream(".", pointer.Trim().TrimStart('\uFEFF').Replace(@"\\.\pipe\", ""), PipeDirection.InOut);
        pipe.Connect((int)Timeout.TotalMilliseconds);
        reader = new StreamReader(pipe, Encoding.UTF8);
        writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        return pointer;
    }

    public void SendLine(string line) => writer!.WriteLine(line);

    /// <summary>Sends a request signed as the admin side signs it, with the given key, made the
    /// given number of seconds ago.</summary>
    public void Send(string method, string parameters = "null", string key = Key, long age = 0)
    {
        // A positive age backdates ts, e.g. age 600 signs a request ten minutes old.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - age;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(ts + "\n" + method)));
        // parameters goes in as raw JSON text, so the default "null" gives a JSON null.
        SendLine($"{{\"method\":\"{method}\",\"ts\":{ts},\"mac\":\"{mac}\",\"parameters\":{parameters}}}");
    }

    public string? ReadLine()
    {
        var line = reader!.ReadLineAsync();
        // On timeout the read is left pending; a null result means the utility closed the pipe.
        if (!line.Wait(Timeout))
            throw new TimeoutException("The utility sent no line in time.");
        return line.Result;
    }

    public void ClosePipe() => pipe!.Dispose();

    public int WaitForExit()
    {
        if (!Process.WaitForExit(Timeout))
            throw new TimeoutException("The utility did not exit.");
        return Process.ExitCode;
    }

    /// <summary>What the utility logged since it was started.</summary>
    public string NewLog() => ReadFrom(LogPath, logStart);

    public static long LengthOf(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>What a file that the utility appends to holds past the given length.</summary>
    public static string ReadFrom(string path, long start)
    {
        // ReadWrite sharing lets the log be read while the utility still holds it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        pipe?.Dispose();
        // The process is stopped before its working folder is deleted.
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
        Directory.Delete(WorkDir, true);
    }
}
