// Stand-in for the admin application's side of the utility's pipe ("CSE Admin Server"): run in
// the utility's working folder, it finds the pipe through the pointer file, signs each line typed
// on standard input (`method` or `method {"tunnelName":"office"}`) with the hardware-id key, and
// prints every line the utility sends. End of input closes the pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace AdminClient;

internal static class Program
{
    private const string PointerPath = @"C:\ProgramData\PritaVioCSE\tmp\pritavio-cse-utilities.current";
    private const string PipePrefix = @"\\.\pipe\";

    private static int Main()
    {
        var pipeFullName = File.ReadAllText(PointerPath, Encoding.UTF8).Trim();
        if (!pipeFullName.StartsWith(PipePrefix))
        {
            Console.Error.WriteLine($"Not a pipe name: {pipeFullName}");
            return 1;
        }

        using var pipe = new NamedPipeClientStream(".", pipeFullName[PipePrefix.Length..], PipeDirection.InOut);
        pipe.Connect(10000);
        var key = ReadKey();

        var reader = new StreamReader(pipe, Encoding.UTF8);
        var printer = new Thread(() =>
        {
            try
            {
                string? received;
                while ((received = reader.ReadLine()) != null)
                    Console.WriteLine(received);
            }
            catch (IOException) { }
        }) { IsBackground = true };
        printer.Start();

        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;

            var space = line.IndexOf(' ');
            var method = space < 0 ? line : line[..space];
            var parameters = space < 0 ? null : JsonNode.Parse(line[(space + 1)..]);
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var request = new JsonObject
            {
                ["method"] = method,
                ["ts"] = ts,
                ["mac"] = Sign(key, ts + "\n" + method),
                ["parameters"] = parameters
            };
            writer.WriteLine(request.ToJsonString());
        }

        // Gives the last reply a moment to arrive before the pipe closes.
        printer.Join(1000);
        return 0;
    }

    /// <summary>
    /// The key is the hardware-id file's utilityId, base64-decoded and read as UTF-8.
    /// </summary>
    private static string ReadKey()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PritaVioCSE", "hardware-id");
        using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
        var utilityId = doc.RootElement.GetProperty("utilityId").GetString() ?? "";
        return Encoding.UTF8.GetString(Convert.FromBase64String(utilityId));
    }

    private static string Sign(string key, string input)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(input)));
    }
}
