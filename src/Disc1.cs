/*
 * Extracts every file of a disc image into a game folder, after checking that the image's
 * default.xex hashes to DefaultSha. Install lists the image's entries with XIso.Files, reads the
 * executable by its offset and hashes it, checks free space, then copies each entry through one
 * shared 1 MB buffer. Files already present at the right length are skipped. Each copy is written
 * to a ".part" file and moved into place only when complete, so a rerun after an interruption
 * resumes rather than restarts.
 */
namespace FM3Launcher;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

// Play Disc: the game's files are extracted from the disc 1 image into
// the game folder, once its default.xex matches the known hash.
public static class Disc1
{
    // SHA-256 of disc 1's default.xex.
    internal const string DefaultSha = "AA15372C13BC4C899B5EF90A1CFB5634D389B0A3620CC9715F6023D61A9B8742";

    public static string Install(string iso, Action<string> report, string dest = null)
    {
        // Refuses while Game.Running is true; a null dest falls back to Paths.GameDirDefault
        // below.
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: it reads the game files while it runs.");
        // A full path is needed so GetPathRoot on it yields the drive to check for space.
        dest = Path.GetFullPath(dest ?? Paths.GameDirDefault);
        using var fs = new FileStream(iso, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var files = XIso.Files(fs, Path.GetFileName(iso));
        // Entry paths include their folders, so only a default.xex at the image root matches, in
        // any letter case.
        var exe = files.FirstOrDefault(x => string.Equals(x.Path, "default.xex", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"{Path.GetFileName(iso)} has no default.xex: choose the Disc 1 image (Play Disc).");
        report("Checking default.xex...");
        fs.Seek(exe.Offset, SeekOrigin.Begin);
        var buf = new byte[exe.Size];
        fs.ReadExactly(buf);
        // On a hash mismatch, an image with entries under Content\ is taken for disc 2, and the
        // message points there.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(buf)), DefaultSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(files.Any(x => x.Path.StartsWith(@"Content\", StringComparison.OrdinalIgnoreCase))
                ? "That's Disc 2 (Content Install Disc): install it in the Disc 2 tile. The game folder needs Disc 1 (Play Disc)."
                : "That folder's default.xex isn't the one from Forza Motorsport 3 Ultimate Collection (USA), Disc 1.");
        var bytes = files.Sum(x => x.Size);
        Directory.CreateDirectory(dest);
        // Image paths use backslashes: with this system's separator, nested files land in
        // subfolders on Linux too.
        string Target(XIso.File x) => Path.Combine(dest, x.Path.Replace('\\', Path.DirectorySeparatorChar));
        // Bytes of target files already on disk count as free, since those files are skipped or
        // replaced. Example: 7,000 MB needed, 1,000 MB present, 6,500 MB free gives 7,500 against
        // 7,256 with the 256 MB margin, so it passes.
        long already = files.Sum(x => File.Exists(Target(x)) ? new FileInfo(Target(x)).Length : 0);
        var drive = new DriveInfo(Path.GetPathRoot(dest));
        if (drive.AvailableFreeSpace + already < bytes + (256 << 20))
            throw new IOException($"Not enough free space on {drive.Name}: Disc 1 needs {bytes >> 20:N0} MB, {drive.AvailableFreeSpace >> 20:N0} MB free.");
        var buffer = new byte[1 << 20];
        long done = 0;
        int last = -1;
        foreach (var f in files)
        {
            var path = Target(f);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Skipped files still add to done, so percentages stay relative to the whole image.
            if (File.Exists(path) && new FileInfo(path).Length == f.Size)
                { done += f.Size; continue; }
            var tmp = path + ".part";
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                fs.Seek(f.Offset, SeekOrigin.Begin);
                for (long left = f.Size; left > 0; )
                {
                    // The chunk never exceeds the 1 MB buffer, so the cast to int cannot overflow.
                    int c = (int)Math.Min(buffer.Length, left);
                    fs.ReadExactly(buffer, 0, c);
                    o.Write(buffer, 0, c);
                    left -= c;
                    done += c;
                    // Math.Max avoids dividing by zero for an image of empty files. Reporting only
                    // when the value changes sends at most about 101 percentage messages.
                    int pct = (int)(done * 100 / Math.Max(1, bytes));
                    if (pct != last)
                    {
                        last = pct;
                        report($"{pct}%");
                    }
                }
            }
            // overwrite replaces a same-named file whose length differed from the entry.
            File.Move(tmp, path, overwrite: true);
        }
        report($"Disc 1: {files.Count} files in {dest}");
        return dest;
    }
}
