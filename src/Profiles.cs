using System.IO.Compression;

namespace FM3Launcher;

// Saved profiles, one folder each, with the one the game signs in as kept in its settings. Anything that
// could lose a profile backs it up first.
static class Profiles
{
    public static readonly string Root = Path.Combine(Paths.User, "profiles");
    public static readonly string Backups = Path.Combine(Paths.User, "backups");

    public record Info(string Name, string Xuid, long Bytes, DateTime? LastPlayed, bool Active);
    public record Backup(string File, string Profile, long Bytes, DateTime Made);

    /// <summary>
    /// Lists every profile folder under Root, sorted by name and ignoring case. The folder for the
    /// profile the settings name is created first, so it always appears here even on a fresh
    /// install.
    /// </summary>
    public static List<Info> List()
    {
        string current = GameSettings.Load().Profile;
        var found = new List<Info>();
        Directory.CreateDirectory(Path.Combine(Root, FolderName(current)));

        foreach (DirectoryInfo dir in new DirectoryInfo(Root).EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            string content = Path.Combine(dir.FullName, "content");
            // A profile with no content folder counts as zero bytes and never played. Its
            // last-played time is the newest write to any file under content.
            var files = Directory.Exists(content) ? new DirectoryInfo(content).EnumerateFiles("*", SearchOption.AllDirectories).ToList() : [];
            found.Add(new Info(dir.Name, XuidOf(dir.Name), files.Sum(f => f.Length),
                files.Count > 0 ? files.Max(f => f.LastWriteTime) : null, string.Equals(FolderName(current), dir.Name, StringComparison.OrdinalIgnoreCase)));
        }
        return found;
    }

    // Folder names may not hold these.
    public static string FolderName(string name) => new(name.Select(c => "<>:\"/\\|?*".Contains(c) || c < ' ' ? '_' : c).ToArray());


    static string Dir(string name)
    {
        // FolderName runs before the join, so a name holding a slash or backslash can't point at a
        // different folder.
        string dir = Path.Combine(Root, FolderName(name));
        if (!InRoot(name) || !Directory.Exists(dir)) throw new DirectoryNotFoundException("There is no profile called " + name + ".");
        return dir;
    }

    // A profile's folder is always one directly inside Root, never Root itself or anything above it.
    static bool InRoot(string name)
    {
        // Path.GetFullPath collapses a name such as "..", so the check is made on the real folder
        // and not on the text of the name.
        string dir = Path.GetFullPath(Path.Combine(Root, FolderName(name)));
        return Path.GetFileName(dir).Length > 0 && string.Equals(Path.GetDirectoryName(dir), Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase);
    }

    static string NewName(string name)
    {
        // The name is trimmed, control characters and '=' are removed, and it is cut to 15
        // characters. A null or all-blank name ends up empty and is refused.
        name = new string((name ?? "").Trim().Where(c => !char.IsControl(c) && c != '=').Take(15).ToArray());
        if (name.Length == 0) throw new ArgumentException("Give the profile a name.");
        // The duplicate check uses the folder name, so two names that differ only in characters
        // FolderName replaces count as the same profile.
        if (Directory.Exists(Path.Combine(Root, FolderName(name)))) throw new ArgumentException("A profile called " + name + " already exists.");
        return name;
    }

    // The id the game wants, in the form it likes (0xE followed by fifteen more). A profile that doesn't
    // carry one - made here or before this had one - gets a deterministic one from its folder name, so it
    // still ends up with it before it is next signed in, and always the same one.
    public static string XuidOf(string folder)
    {
        string file = Path.Combine(Root, folder, "xuid");
        try
        {
            // A pinned id is used only if it is 16 characters long and begins with E. Anything
            // else, or a file that can't be read, falls through to the derived id.
            string pinned = File.ReadAllText(file).Trim();
            if (pinned.Length == 16 && (pinned[0] == 'E' || pinned[0] == 'e')) return pinned.ToUpperInvariant();
        }
        catch { }

        // This is 64-bit FNV-1a over the folder name's UTF-8 bytes. The low 48 bits are kept under
        // a fixed 0xE top nibble, and "X16" pads the result to 16 hex digits. The same name always
        // gives the same id.
        ulong hash = 14695981039346656037;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(folder)) hash = (hash ^ b) * 1099511628211;
        return (0xE000000000000000 | (hash & 0xFFFFFFFFFFFF)).ToString("X16");
    }

    // If that fallback is ever used, remember it, because a profile's id is part of what ties its xuid-
    // indexed save data to it and mustn't move.
    static void PinXuid(string dir)
    {
        string file = Path.Combine(dir, "xuid");
        // An id that is already pinned is never overwritten. Copies and renames therefore keep the
        // id of the folder they came from.
        if (!File.Exists(file)) File.WriteAllText(file, XuidOf(Path.GetFileName(dir)) + "\n");
    }

    static void NotRunning()
    {
        if (Game.Running) throw new InvalidOperationException("Close the game first: it keeps the profile open.");
    }

    // The game signs in by finding the profile it was last on. This makes one of these the one, and the
    // next launch signs in as it.
    public static void SetActive(string name)
    {
        // This call only checks that the profile exists. It throws before the settings are
        // touched.
        Dir(name);
        var settings = GameSettings.Load();
        settings.Profile = name;
        settings.Save();
    }

    public static string Create(string name) { name = NewName(name); Directory.CreateDirectory(Path.Combine(Root, FolderName(name))); return name; }

    public static string Duplicate(string name, string newName)
    {
        NotRunning();
        string from = Dir(name);
        newName = NewName(newName);
        // The id is pinned on the source before the copy. That way the duplicate carries the same
        // id rather than one derived from its new name.
        PinXuid(from);
        CopyDir(from, Path.Combine(Root, FolderName(newName)));
        return newName;
    }

    public static string Rename(string name, string newName)
    {
        NotRunning();
        string dir = Dir(name);
        newName = NewName(newName);
        PinXuid(dir); // before the move, or the id would be worked out from the new folder name
        Directory.Move(dir, Path.Combine(Root, FolderName(newName)));

        var settings = GameSettings.Load();
        // The settings only follow the rename if the renamed profile was the active one. The
        // comparison uses the old folder name.
        if (string.Equals(FolderName(settings.Profile), Path.GetFileName(dir), StringComparison.OrdinalIgnoreCase))
        {
            settings.Profile = newName;
            settings.Save();
        }
        return newName;
    }

    public static Backup Delete(string name)
    {
        NotRunning();
        string dir = Dir(name);
        // The backup must succeed before the folder is deleted. If zipping throws, nothing is
        // removed.
        Backup backup = MakeBackup(name, "deleted");
        Directory.Delete(dir, true);

        var settings = GameSettings.Load();
        if (string.Equals(FolderName(settings.Profile), Path.GetFileName(dir), StringComparison.OrdinalIgnoreCase))
        {
            // If the active profile was deleted, the first remaining profile in name order becomes
            // active. With none left, "Player" is used, and List will create its folder.
            settings.Profile = new DirectoryInfo(Root).EnumerateDirectories().Select(d => d.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "Player";
            settings.Save();
        }
        return backup;
    }

    public static Backup MakeBackup(string name, string? tag = null)
    {
        string dir = Dir(name);
        PinXuid(dir); // includes a reference to it, and a zip shouldn't be missing things
        Directory.CreateDirectory(Backups);
        // The file name has one-second resolution. A second backup of the same profile with the
        // same tag inside that second replaces the first.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        string file = Path.Combine(Backups, $"{Path.GetFileName(dir)} {stamp}{(tag == null ? "" : " " + tag)}.zip");
        Zip(dir, file);
        var info = new FileInfo(file);
        return new Backup(info.FullName, Path.GetFileName(dir), info.Length, info.LastWriteTime);
    }

    public static List<Backup> ListBackups()
    {
        if (!Directory.Exists(Backups)) return [];
        return new DirectoryInfo(Backups).EnumerateFiles("*.zip").OrderByDescending(f => f.LastWriteTime)
            .Select(f => new Backup(f.FullName, ProfileInZip(f.FullName) ?? "?", f.Length, f.LastWriteTime)).ToList();
    }

    // Back as the profile it was, or `asName` if that's somewhere to put it. Restoring replaces what is
    // there, so the current one is backed up first.
    public static string Restore(string zip, string? asName)
    {
        NotRunning();
        // The profile name is read from the zip's own layout, not from the zip's file name.
        string profile = ProfileInZip(zip) ?? throw new InvalidDataException("That zip doesn't hold a Forza profile.");
        string name;
        if (string.IsNullOrWhiteSpace(asName))
        {
            name = profile;
            // With no new name given, any existing profile of that name is backed up and then
            // replaced whole. A new name instead must not already exist.
            if (Directory.Exists(Path.Combine(Root, FolderName(name))))
            {
                MakeBackup(name, "before restore");
                Directory.Delete(Path.Combine(Root, FolderName(name)), true);
            }
        }
        else name = NewName(asName);

        string dir = Path.Combine(Root, FolderName(name));
        Directory.CreateDirectory(dir);

        using var archive = ZipFile.OpenRead(zip);
        string prefix = profile + "/";
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string p = entry.FullName.Replace('\\', '/');
            // Only entries under the profile's top folder are written. Directory entries are
            // skipped, because their folders are created as the files need them.
            if (!p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || p.EndsWith('/')) continue;
            string target = Path.GetFullPath(Path.Combine(dir, p[prefix.Length..]));
            if (!target.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // a zip entry named ../
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }

        string xuid = Path.Combine(dir, "xuid");
        // A zip made before ids were pinned gets the id derived from its original profile name.
        // This keeps it matching the save data even when the profile is restored under another
        // name.
        if (!File.Exists(xuid)) File.WriteAllText(xuid, XuidOf(profile) + "\n");
        return name;
    }

    public static void Export(string name, string file)
    {
        string dir = Dir(name);
        PinXuid(dir);
        Zip(dir, file);
    }

    static string? ProfileInZip(string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // The first entry path holding "/content/" decides the profile. Its first path segment
            // is the profile's folder name, as written by Zip with the base folder included.
            string? top = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).FirstOrDefault(n => n.Contains("/content/"));
            if (top == null) return null;
            string name = top[..top.IndexOf('/')];
            // A name that would land outside Root, such as "..", is treated as not being a
            // profile.
            return InRoot(name) ? name : null;
        }
        catch { return null; }
    }

    static void Zip(string dir, string file)
    {
        string part = file + ".tmp"; // a crashed save couldn't be left as something that looked whole
        if (File.Exists(part)) File.Delete(part);
        // The archive includes the base directory, so every entry starts with the profile's folder
        // name. ProfileInZip and Restore rely on that.
        ZipFile.CreateFromDirectory(dir, part, CompressionLevel.Optimal, true);
        // Moving the finished file over the target with overwrite means a file at the final name
        // is always complete.
        File.Move(part, file, true);
    }

    internal static void CopyDir(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        // This covers a source with no subfolders, where the loop above creates nothing.
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)));
    }
}
