/*
 * Hashes a file or a string with SHA-256, MD5 or HMAC-SHA256 and returns the digest as lower-case
 * hexadecimal with no separators. The file variants stream the file through File.OpenRead, which
 * throws if the file is missing. Text, secrets and payloads are encoded as UTF-8 before hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torvevex.Shared;

public static class HashUtil
{
    public static string Sha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Sha256HexUtf8(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Md5Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = MD5.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string HmacSha256Hex(string secret, string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
