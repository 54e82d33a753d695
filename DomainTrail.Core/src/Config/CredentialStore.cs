/*
 * Keeps named secrets in one JSON file protected with DPAPI under the current Windows user scope.
 * Load decrypts and parses the whole file, and Save encrypts it and replaces it. Set and Remove
 * each load the full map, change it and save it again. TryGet is the lookup that does not throw:
 * it turns a missing entry or an unreadable store into a message for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DomainTrail.Core.Config;

/// <summary>
/// Stored secrets, DPAPI-encrypted per Windows user, kept next to settings.json.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so files written under one value cannot be read under
    /// another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DomainTrail.Credentials.v1");

    public static Dictionary<string, string> Load(string? path = null)
    {
        path ??= Paths.CredentialFile;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map;
        // With CurrentUser scope, a file written by another Windows user or on another machine
        // fails here with a CryptographicException, which TryGet catches.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            // Copying into this map applies its case-insensitive comparer, so "DC:x" and "dc:x"
            // name the same secret.
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new())
                map[kv.Key] = kv.Value;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        return map;
    }

    public static void Save(IReadOnlyDictionary<string, string> entries, string? path = null)
    {
        path ??= Paths.CredentialFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // The data is written to a side file and then moved over the target, so a failed write
            // leaves the previous store in place.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public static void Set(string key, string password, string? path = null)
    {
        var map = Load(path);
        map[key] = password;
        Save(map, path);
    }

    public static void Remove(string key, string? path = null)
    {
        var map = Load(path);
        // Save runs only when the key was present, so removing an unknown key leaves the file
        // untouched.
        if (map.Remove(key)) Save(map, path);
    }

    /// <summary>
    /// A stored secret. Null with an error message when none is stored or the store cannot be read.
    /// </summary>
    public static string? TryGet(string key, out string? error, string? path = null)
    {
        error = null;
        try
        {
            // An entry that holds an empty string counts as not stored. Exception types outside
            // the filter below propagate to the caller.
            return Load(path) is { } map && map.TryGetValue(key, out var v) && v.Length > 0
                ? v
                : Error(out error, "No secret is stored under this name. Open the setting and enter it again.");
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            return Error(out error, "The stored secrets could not be read (they belong to another Windows user or computer). Enter them again.");
        }
    }

    private static string? Error(out string? error, string value) { error = value; return null; }
}
