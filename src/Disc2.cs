/*
 * Installs the second disc's content packages into the user's dlc folder and reports which of the
 * eight known packages are present. Find turns the chosen source into Source records, each naming
 * a file, an offset and a size. The source may be a package file recognized by its first four
 * bytes, a disc image scanned with XIso.Files, or a folder searched recursively. Install checks
 * free space for their total, then passes each one to Stfs.Install with a callback that adds
 * written bytes to a shared running count. Status then rechecks all eight packages.
 */
namespace FM3Launcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class Disc2
{
    // The 8 content packages on Disc 2.
    public static readonly string[] Packages =
    [
        "4D53084D0CCF0013",
        "4D53084D0CCF0014",
        "4D53084D0CCF0015",
        "4D53084D0CCF0030",
        "4D53084D0CCF0035",
        "4D53084D0CCF0040",
        "4D53084D0CCF0045",
        "4D53084D0CCF0060",
    ];

    /// <summary>
    /// Shared by Status and Install, under Paths.User.
    /// </summary>
    public static string Dir => Path.Combine(Paths.User, "dlc");

    public sealed record Package(string Name, bool Installed, string Title);

    /// <summary>
    /// A package counts as installed only when both its folder and a sibling ".license" file exist.
    /// A ".title" file, if present, is read as UTF-16 text; otherwise the title is empty.
    /// </summary>
    public static List<Package> Status()
    {
        var r = new List<Package>();
        foreach (var p in Packages)
        {
            var dir = Path.Combine(Dir, p);
            bool ok = Directory.Exists(dir) && File.Exists(dir + ".license");
            string title = File.Exists(dir + ".title") ? System.Text.Encoding.Unicode.GetString(File.ReadAllBytes(dir + ".title")) : "";
            r.Add(new Package(p, ok, title));
        }
        return r;
    }

    // Any of the 3 forms of the disc: the disc 2 image (the packages
    // sit in its content folder), an extracted folder (files under
    // 4D53084D\00000002 or named like a package), or a package file
    // itself. Offset only for ISO entries
    const string ContentDir = @"Content\0000000000000000\4D53084D\00000002\";

    /// <summary>
    /// Offset is where the package starts inside File: 0 for standalone files, the entry offset for
    /// image entries.
    /// </summary>
    sealed record Source(string Name, string File, long Offset, long Size);

    static List<Source> Find(string source)
    {
        var r = new List<Source>();
        if (System.IO.File.Exists(source))
        {
            using (var fs = System.IO.File.OpenRead(source))
            {
                byte[] magic = new byte[4];
                fs.ReadExactly(magic);
                // A file starting with one of these three tags is itself a package and is taken
                // whole from offset 0.
                if (magic.AsSpan().SequenceEqual("LIVE"u8) || magic.AsSpan().SequenceEqual("PIRS"u8) || magic.AsSpan().SequenceEqual("CON "u8))
                {
                    r.Add(new(Path.GetFileName(source), source, 0, fs.Length));
                    return r;
                }
                // Any other file is read as a disc image. Only entries directly inside ContentDir
                // are kept, because no backslash may follow it. ContentDir + "4D53084D0CCF0013"
                // yields the name "4D53084D0CCF0013", while ContentDir + "a\b" is dropped.
                foreach (var f in XIso.Files(fs, Path.GetFileName(source)))
                    if (f.Path.StartsWith(ContentDir, StringComparison.OrdinalIgnoreCase) && f.Path.IndexOf('\\', ContentDir.Length) < 0)
                        r.Add(new(f.Path[ContentDir.Length..], source, f.Offset, f.Size));
                return r;
            }
        }
        if (Directory.Exists(source))
        {
            foreach (var f in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(f);
                // Keeps files whose parent path ends in those two folders, joined with this
                // system's separator, or whose name is a known package, in any letter case.
                if (Path.GetDirectoryName(f).EndsWith(Path.Combine("4D53084D", "00000002"), StringComparison.OrdinalIgnoreCase)
                    || Packages.Contains(name, StringComparer.OrdinalIgnoreCase))
                    r.Add(new(name, f, 0, new FileInfo(f).Length));
            }
        }
        else
            throw new FileNotFoundException($"{source} doesn't exist.");
        return r;
    }

    // Installs the packages into <user>\dlc. Returns the installed
    // folder names.
    public static List<string> Install(string source, Action<string> report)
    {
        if (Game.Running)
            throw new InvalidOperationException("Close the game first: it reads the content packages while it runs.");
        // An empty result means the source held nothing recognizable, so nothing is written.
        var found = Find(source);
        if (found.Count == 0)
            throw new InvalidDataException($"No content packages in {Path.GetFileName(source)}: choose the Disc 2 image (\"Content Install Disc\"), its extracted folder, or the package files.");

        Directory.CreateDirectory(Dir);
        long total = found.Sum(x => x.Size), done = 0;
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
        // Unlike disc 1, existing files earn no credit: the full total plus a 256 MB margin must
        // be free.
        if (drive.AvailableFreeSpace < total + (256 << 20))
            throw new IOException($"Not enough free space on {drive.Name}: the packages need {total >> 20:N0} MB, {drive.AvailableFreeSpace >> 20:N0} MB free.");
        var installed = new List<string>();
        int lastPercent = -1;
        foreach (var s in found)
        {
            report($"Installing {s.Name} ({s.Size >> 20:N0} MB)...");
            // Sources from one image each reopen the same file and read from their own offset.
            using var fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            // done and lastPercent persist across packages, so percentages cover all packages
            // together. A report goes out only when the percent lands exactly on a multiple of 5,
            // such as 10 or 15, and differs from the last one.
            int count = Stfs.Install(fs, s.Offset, s.Name, Dir, n =>
            {
                done += n;
                int percent = (int)(done * 100 / Math.Max(1, total));
                if (percent != lastPercent && percent % 5 == 0)
                {
                    lastPercent = percent;
                    report($"{percent}%");
                }
            });
            installed.Add(Stfs.FolderName(s.Name));
            report($"{s.Name}: {count} files");
        }
        // Status reads the disk again, so packages installed on earlier runs also count as
        // present.
        var missing = Status().Where(s => !s.Installed).Select(s => s.Name).ToList();
        report(missing.Count == 0 ? "All 8 Disc 2 packages are installed." : "Not installed yet: " + string.Join(", ", missing));
        return installed;
    }
}
