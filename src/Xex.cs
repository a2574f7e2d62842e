/*
 * Checks default.xex by its SHA-256 against one fixed hash and caches each answer under the file's
 * full path, size and write time. A changed file gets a new key and reads as unchecked until it is
 * hashed again. Status only reads the cache. CheckNow hashes and then reports through Status.
 * Require hashes and throws on a missing file, a mismatch or a missing Media folder.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FM3Launcher;

public static class Xex
{
    public const string Sha256 = "AA15372C13BC4C899B5EF90A1CFB5634D389B0A3620CC9715F6023D61A9B8742";
    public const string Mismatch = "That folder's default.xex isn't the one from Forza Motorsport 3 Ultimate Collection (USA), Disc 1.";

    static readonly ConcurrentDictionary<string, string> Answers = new(); // path|size|time -> "ok" | "mismatch"

    /// <summary>
    /// Returns null when the file is absent or can't be inspected, which Status reports as missing.
    /// </summary>
    static string Key(string xex)
    {
        try
        {
            var info = new FileInfo(xex);
            return info.Exists ? $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch
        {
            return null;
        }
    }

    static bool Matches(string xex)
    {
        using var stream = File.OpenRead(xex);
        var ok = string.Equals(Convert.ToHexString(SHA256.HashData(stream)), Sha256, StringComparison.OrdinalIgnoreCase);
        // The key is taken after hashing and is recorded only if the file can still be inspected.
        if (Key(xex) is { } key) Answers[key] = ok ? "ok" : "mismatch";
        return ok;
    }

    // No hashing here: the answer is there once someone looked at the folder.
    public static string Status(string gameDir)
    {
        var key = Key(Path.Combine(gameDir, "default.xex"));
        return key == null ? "missing" : Answers.TryGetValue(key, out var answer) ? answer : "unchecked";
    }

    public static string CheckNow(string gameDir)
    {
        var xex = Path.Combine(gameDir, "default.xex");
        if (!File.Exists(xex)) return "missing";
        Matches(xex);
        // Reading back through the cache means a file removed or rewritten since hashing reports
        // missing or unchecked.
        return Status(gameDir);
    }

    public static void Require(string folder)
    {
        var xex = Path.Combine(folder, "default.xex");
        if (!File.Exists(xex))
            throw new InvalidDataException("That folder has no default.xex: pick the folder with the extracted Disc 1 (the play disc).");
        // Require fills the cache too, so a later Status call for this folder answers without
        // hashing.
        if (!Matches(xex)) throw new InvalidDataException(Mismatch);
        if (!Directory.Exists(Path.Combine(folder, "Media")))
            throw new InvalidDataException("That folder has default.xex but no Media folder: it needs all of Disc 1's files.");
    }
}
