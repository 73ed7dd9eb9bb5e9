/*
 * Signs requests as base64 HMAC-SHA256, keyed by the UTF-8 secret, over the decimal timestamp, a
 * newline and the method.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelveNix;

internal static class Hmac
{
    public static string For(long ts, string method, string secret)
    {
        // For example, ts 42 and method "detectuser.start" give "42\ndetectuser.start".
        var input = ts + "\n" + method;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(input)));
    }
}
