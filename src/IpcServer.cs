/*
 * Serves newline-delimited JSON commands over a named pipe, one client at a time. Start publishes
 * the pipe's full name in a pointer file, then creates a single-instance pipe and blocks until a
 * client connects. HandleClient reads requests line by line and checks each HMAC and timestamp
 * against the HardwareId secret. It runs each valid request through HandleCommand and writes back
 * a JSON reply. The clients list lets SendResponse, called from DetectUser's timer thread, push
 * notices, and clientsLock keeps those writes apart from replies. The process exits when the
 * client disconnects or a notice write fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveNix;

internal class IpcServer
{
    // The pipe is named with the utility's PID to avoid collisions with prior instances.
    // The full pipe name is published through the pointer file.
    private const string PipeBaseName = @"pritavio-cse-utilities";
    /// <summary>
    /// Readers find the current pipe by reading this file.
    /// </summary>
    private const string PointerPath = @"C:\ProgramData\PritaVioCSE\tmp\pritavio-cse-utilities.current";
    // A request whose ts (Unix time in seconds) is further than this from the clock is refused,
    // so a captured request cannot be replayed later.
    private const long MaxRequestAgeSeconds = 60;
    /// <summary>
    /// Writers of connected clients; with a single pipe instance served serially, it holds at most
    /// one.
    /// </summary>
    private static readonly List<StreamWriter> clients = new();
    private static readonly object clientsLock = new();

    public static void Start()
    {
        // The name is the base name, a dash and this process's ID.
        var pipeName = $"{PipeBaseName}-{Environment.ProcessId}";

        PublishPointerFile(PointerPath, $@"\\.\pipe\{pipeName}");

        while (true)
        {
            NativeLog.Info("Waiting for CSE Admin Server...");
            // A limit of one instance means a second client cannot open the pipe while one is
            // connected.
            using var pipeServer = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            pipeServer.WaitForConnection();

            NativeLog.Info("Admin Server Connected");

            // HandleClient ends only through its finally block, which exits the process.
            HandleClient(pipeServer);
        }
    }

    private static void PublishPointerFile(string pointerPath, string pipeFullName)
    {
        var dir = Path.GetDirectoryName(pointerPath) ?? "";
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        // The name goes into a sibling ".new" file that is then moved into place, so readers never
        // see a half-written pointer. Leftovers are deleted first, and errors are ignored.
        var tmp = pointerPath + ".new";
        try { File.Delete(tmp); } catch { }
        // With Encoding.UTF8, WriteAllText puts a byte-order mark before the name, and readers
        // must skip it.
        File.WriteAllText(tmp, pipeFullName + "\n", Encoding.UTF8);
        try { File.Delete(pointerPath); } catch { }
        // Move without overwrite throws if the target exists, which is why the old pointer is
        // deleted just before.
        File.Move(tmp, pointerPath);
    }

    public static void SendResponse(string method)
    {
        // Serializes {"method": method} once and writes it to every registered client.
        var responseJson = JsonSerializer.Serialize(new Notify { method = method });

        lock (clientsLock)
        {
            // The loop runs over a copy so that Remove inside it cannot break the enumeration.
            foreach (var sw in clients.ToList())
            {
                try
                {
                    sw.WriteLine(responseJson);
                    NativeLog.Info($"Sent: {method}");
                }
                catch
                {
                    clients.Remove(sw);

                    NativeLog.Info("Admin Server Disconnected. Shutting down utility.");
                    // A failed write is taken to mean the peer is gone, and the whole process
                    // ends.
                    Environment.Exit(0);
                }
            }
        }
    }

    /// <summary>
    /// Property names are lowercase because the default serializer matches JSON keys
    /// case-sensitively. ts is Unix seconds and mac is the base64 Hmac.For value.
    /// </summary>
    private class Request
    {
        public string? method { get; set; }
        public long ts { get; set; }
        public string? mac { get; set; }
        public JsonElement? parameters { get; set; }
    }

    /// <summary>
    /// Serves for both pushed notices and command replies.
    /// </summary>
    private class Notify
    {
        public string? method { get; set; }
    }

    private static void HandleClient(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // UTF8Encoding(false) keeps a byte-order mark from corrupting the first JSON line.
        // AutoFlush makes each WriteLine reach the peer at once.
        using var writer = new StreamWriter(
            stream,
            new UTF8Encoding(false))
        { AutoFlush = true };

        // The writer is registered before reading so that DetectUser notices reach this client
        // even before its first request.
        lock (clientsLock)
            clients.Add(writer);

        try
        {
            string? line;
            // ReadLine returns null once the client closes its end, which ends the loop and then
            // the process.
            while ((line = reader.ReadLine()) != null)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;

                NativeLog.Info($"Received: {trimmed}");

                Request? request;
                try
                {
                    // Deserialize returns null for the literal "null", and the empty-method check
                    // below catches that case too.
                    request = JsonSerializer.Deserialize<Request>(trimmed);
                }
                catch
                {
                    NativeLog.Warn("Failed to parse request");
                    continue;
                }

                var method = (request?.method ?? "").Trim();
                if (method.Length == 0)
                {
                    NativeLog.Warn("Empty method in request");
                    continue;
                }

                // An exception here leaves the loop and reaches finally, which ends the process.
                var secret = HardwareId.GetUtilityId();
                var expected = Hmac.For(request!.ts, method, secret);
                // Example: with the clock at 1000, ts 970 gives an age of 30 and is accepted,
                // while ts 1070 gives -70 and is refused. The window allows skew in both
                // directions, and a missing ts defaults to 0 and fails.
                var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - request.ts;
                // FixedTimeEquals returns false on different lengths, and a missing mac becomes
                // empty and fails.
                if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(request.mac ?? ""))
                    && age >= -MaxRequestAgeSeconds && age <= MaxRequestAgeSeconds)
                {
                    // HandleCommand catches its own errors and returns them as text.
                    var resultData  = HandleCommand(method, request.parameters);
                    var payloadJson = JsonSerializer.Serialize(new Notify { method = resultData });

                    // The reply reuses the method field to carry the result text. It is written under
                    // clientsLock, as SendResponse writes notices from the timer thread.
                    lock (clientsLock)
                        writer.WriteLine(payloadJson);
                    NativeLog.Info($"Sent: {resultData}");
                }
                else
                {
                    // Refused requests get no reply at all.
                    NativeLog.Error("Verification failed");
                }
            }
        }
        finally
        {
            lock (clientsLock)
                clients.Remove(writer);

            NativeLog.Info("Admin Server Disconnected. Shutting down utility.");
            // This runs after a normal end of the stream and after any exception alike.
            Environment.Exit(0);
        }
    }

    private static string HandleCommand(string command, JsonElement? parameters)
    {
        try
        {
            // Matching is case-insensitive, so "DetectUser.Start" is handled the same as
            // "detectuser.start".
            switch (command.ToLowerInvariant())
            {
                case "detectuser.start":
                    return DetectUser.Start();
                case "servicetunnel.connected":
                    return EventLogger.WriteTunnelStatus(true, parameters);
                case "servicetunnel.disconnected":
                    return EventLogger.WriteTunnelStatus(false, parameters);
                default:
                    // Unknown commands still get a reply, which echoes the trimmed name.
                    return $"Unknown command: {command}";
            }
        }
        catch (Exception ex)
        {
            return $"Error processing {command}: {ex.Message}";
        }
    }
}
