using System.Buffers.Binary;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemoLex.Services;

internal static class StubbornWordCache
{
    private const long MaxCacheBytes = 32 * 1024 * 1024;

    internal static StubbornWordList? Load(string profile, string accountId)
    {
        try
        {
            using var stream = File.OpenRead(PathFor(profile, accountId));
            // An empty file or one above 32 MB is rejected before any parsing.
            if (stream.Length is < 1 or > MaxCacheBytes)
            {
                return null;
            }
            var snapshot = JsonSerializer.Deserialize<StubbornWordList>(stream);
            // A snapshot is discarded whole if Total is below the word count, or if any spelling
            // is empty, longer than 100 characters, or contains control characters.
            return snapshot?.Words is { } words && snapshot.Total >= words.Count
                && words.All(word => word is { Spelling.Length: > 0 and <= 100 } && !word.Spelling.Any(char.IsControl))
                ? snapshot : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal static void Save(string profile, string accountId, StubbornWordList snapshot)
        => Write(profile, PathFor(profile, accountId), snapshot);

    /// <summary>Writes value as JSON to path in the profile folder; a disk error leaves the old file.</summary>
    internal static void Write<T>(string profile, string path, T value)
    {
        // Writing to a uniquely named temporary file and then moving it over the target means
        // readers never see a half-written file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(profile);
            using (var stream = File.Create(temporary))
            {
                JsonSerializer.Serialize(stream, value);
            }
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // After a successful move this delete finds no file and does nothing; after a failure
            // it removes the leftover temporary file.
            DeleteFile(temporary);
        }
    }

    internal static void Remove(string profile, string accountId) => DeleteFile(PathFor(profile, accountId));

    /// <summary>
    /// Counts the cached lists of every account in the profile and their total size in bytes.
    /// </summary>
    internal static (int Count, long Bytes) MeasureAll(string profile) => Measure(CacheFiles(profile));

    /// <summary>
    /// The number of files and their total size in bytes; a file that cannot be read counts no bytes.
    /// </summary>
    internal static (int Count, long Bytes) Measure(string[] files)
    {
        long bytes = 0;
        foreach (var file in files)
        {
            try { bytes += new FileInfo(file).Length; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return (files.Length, bytes);
    }

    internal static void RemoveAll(string profile)
    {
        foreach (var file in CacheFiles(profile)) DeleteFile(file);
    }

    private static string[] CacheFiles(string profile) => ProfileFiles(profile, "stubborn-");

    /// <summary>
    /// Only names of the shape PathFor makes are matched: one of the prefixes, 64 hex characters,
    /// ".json".
    /// </summary>
    internal static string[] ProfileFiles(string profile, params string[] prefixes)
    {
        try
        {
            return prefixes
                .SelectMany(prefix => Directory.GetFiles(profile, prefix + "*.json")
                    .Where(file => Path.GetFileNameWithoutExtension(file)[prefix.Length..] is { Length: 64 } hash
                        && hash.All(char.IsAsciiHexDigit)))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string PathFor(string profile, string accountId) => PathFor(profile, "stubborn-", accountId);

    internal static string PathFor(string profile, string prefix, string key)
    {
        // The key is hashed, so the file name is a fixed 64 hex characters whatever the key
        // contains.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(profile, prefix + hash + ".json");
    }

    internal static void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
