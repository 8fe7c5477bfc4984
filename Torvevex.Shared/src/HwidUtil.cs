/*
 * Derives a machine identifier from the Windows MachineGuid registry value. ComputeHwidHash joins
 * key=value pairs sorted by key and hashes the result with SHA-256; with the single component this
 * is the hash of machineGuid=<guid>. ComponentHashes hashes each component on its own. When the
 * value can't be read, the payload is empty and ComponentHashes returns an empty map.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Torvevex.Shared;

public static class HwidUtil
{
    public static string ComputeHwidHash()
    {
        var components = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var guid = ReadMachineGuid();
        if (!string.IsNullOrWhiteSpace(guid))
        {
            components["machineGuid"] = guid;
        }

        var payload = string.Join("&", components.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}={pair.Value}"));
        return HashUtil.Sha256HexUtf8(payload);
    }

    public static IReadOnlyDictionary<string, string> ComponentHashes()
    {
        var guid = ReadMachineGuid();
        return string.IsNullOrWhiteSpace(guid)
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>
            {
                ["machineGuid"] = HashUtil.Sha256HexUtf8(guid)
            };
    }

    /// <summary>
    /// A registry error, a missing key or a missing value yields an empty string instead of an
    /// exception.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
