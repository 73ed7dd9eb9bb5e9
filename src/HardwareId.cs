/*
 * Reads the per-machine secret used to verify pipe requests. The secret is kept in a JSON file
 * under the common application data folder, and its utilityId property holds base64 text that is
 * decoded as UTF-8. The file is read again for each request, and a missing file, bad JSON or bad
 * base64 throws to the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PelveNix;

internal static class HardwareId
{
    private static string GetHardwareIdPath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "PritaVioCSE", "hardware-id");
    }

    public static string GetUtilityId()
    {
        var path = GetHardwareIdPath();

        if (!File.Exists(path))
            throw new FileNotFoundException("Hardware ID file not found.");

        var json = File.ReadAllText(path, Encoding.UTF8);

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("utilityId", out var secret))
            throw new InvalidDataException("Utility ID not found");

        var base64 = secret.GetString();

        // Whitespace-only text and JSON null both count as empty, while a non-string value makes
        // GetString throw instead.
        if (string.IsNullOrWhiteSpace(base64))
            throw new InvalidDataException("Utility ID is empty");

        // FromBase64String throws FormatException on invalid input, and the bytes are decoded as
        // UTF-8 to give the HMAC key string.
        var bytes = Convert.FromBase64String(base64);
        return Encoding.UTF8.GetString(bytes);
    }
}
