/*
 * Exercises profile management through the page: listing, creating, switching, duplicating,
 * renaming, deleting behind a backup zip, restoring, and import and export through the shell's
 * pickers. Each profile is a folder under the user's profiles directory with an xuid file. The
 * active one is the Profile saved in GameSettings.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace FM3Launcher.Tests;

public class ProfileTests
{
    /// <summary>
    /// A field initializer creates this before the constructor's Harness.Reset runs.
    /// </summary>
    readonly Page _page = new();

    public ProfileTests() => Harness.Reset();

    static string Dir(string name) => Path.Combine(Harness.User, "profiles", name);

    /// <summary>
    /// Returns names in listed order, with the active one marked by "*". Without a state, it asks
    /// for profiles.list.
    /// </summary>
    List<string> Names(JsonNode? state = null) =>
        (state ?? _page.Ask("profiles.list"))!["profiles"]!.AsArray().Select(p => (string)p!["name"]! + ((bool)p["active"]! ? "*" : "")).ToList();

    [Fact]
    public void ListCreateUseDuplicateRename()
    {
        // Listing alone creates Player and its folder when no profile exists.
        Assert.Equal(["Player*"], Names());
        Assert.True(Directory.Exists(Dir("Player")));
        // The name is trimmed, so "  Aki\n" becomes Aki, and the list comes back sorted.
        Assert.Equal(["Aki", "Player*"], Names(_page.Ask("profiles.create", new { name = "  Aki\n" })));
        Assert.Equal("Give the profile a name.", _page.Refused("profiles.create", new { name = " " }));
        Assert.Equal("A profile called Aki already exists.", _page.Refused("profiles.create", new { name = "Aki" }));
        Assert.Equal("There is no profile called Nobody.", _page.Refused("profiles.use", new { name = "Nobody" }));
        // ".." is treated as a name that does not exist, not as a path.
        Assert.Equal("There is no profile called ...", _page.Refused("profiles.use", new { name = ".." }));

        // The copy keeps the id pinned on the original; a rename of the active one moves the setting.
        var xuid = Xuid("Player");
        _page.Ask("profiles.duplicate", new { name = "Player", newName = "Copy" });
        // The xuid file holds the id followed by a newline.
        Assert.Equal(xuid + "\n", File.ReadAllText(Path.Combine(Dir("Copy"), "xuid")));
        Assert.Equal(["Aki", "Copy", "Player*"], Names());
        Assert.Equal(["Aki", "Copy", "Zed*"], Names(_page.Ask("profiles.rename", new { name = "Player", newName = "Zed" })));
        Assert.Equal("Zed", GameSettings.Load().Profile);
        Assert.Equal(xuid, Xuid("Zed"));
        Assert.Equal(["Aki", "Copy*", "Zed"], Names(_page.Ask("profiles.use", new { name = "Copy" })));
    }

    string Xuid(string name) => (string)_page.Ask("profiles.list")!["profiles"]!.AsArray().Single(p => (string?)p!["name"] == name)!["xuid"]!;

    [Fact]
    public void DeleteBacksUpFirstAndMovesToTheNext()
    {
        _page.Ask("profiles.list");
        _page.Ask("profiles.create", new { name = "Bea" });
        Directory.CreateDirectory(Path.Combine(Dir("Player"), "content"));
        File.WriteAllText(Path.Combine(Dir("Player"), "content", "save.dat"), "laps");

        // Deleting the active Player zips it first, makes Bea active and lists the zip among the
        // backups.
        var deleted = _page.Ask("profiles.delete", new { name = "Player" })!;
        Assert.Equal(["Bea*"], Names(deleted["state"]));
        var zip = (string)deleted["file"]!;
        Assert.EndsWith(" deleted.zip", zip);
        Assert.Equal("Player", (string?)deleted["state"]!["backups"]![0]!["profile"]);

        // Back under its own name, and again as another.
        Assert.Equal("Player", (string?)_page.Ask("profiles.restore", new { file = zip })!["restored"]);
        Assert.Equal("laps", File.ReadAllText(Path.Combine(Dir("Player"), "content", "save.dat")));
        Assert.Equal("Again", (string?)_page.Ask("profiles.restore", new { file = zip, asName = "Again" })!["restored"]);
        // Restored under another name, the copy keeps the original's xuid.
        Assert.Equal(File.ReadAllText(Path.Combine(Dir("Player"), "xuid")), File.ReadAllText(Path.Combine(Dir("Again"), "xuid")));
        Assert.EndsWith(".zip", (string?)_page.Ask("profiles.backup", new { name = "Bea" })!["file"]);
    }

    [Fact]
    public void ImportAndExportGoThroughTheShellsPickers()
    {
        _page.Ask("profiles.list");
        Directory.CreateDirectory(Path.Combine(Dir("Player"), "content"));
        File.WriteAllText(Path.Combine(Dir("Player"), "content", "save.dat"), "laps");
        var file = Path.Combine(Harness.Temp, "export.zip");
        _page.Picks.Enqueue(file);
        Assert.True((bool)_page.Ask("profiles.export", new { name = "Player" })!);
        // A null pick stands for a cancelled picker, and export then answers false.
        _page.Picks.Enqueue(null);
        Assert.False((bool)_page.Ask("profiles.export", new { name = "Player" })!);

        _page.Picks.Enqueue(file);
        Assert.Equal("Imported", (string?)_page.Ask("profiles.import", new { asName = "Imported" })!["restored"]);
        Assert.Equal("laps", File.ReadAllText(Path.Combine(Dir("Imported"), "content", "save.dat")));

        // An entry that climbs out of the profile stays out; a zip without a profile is refused.
        var evil = Path.Combine(Harness.Temp, "evil.zip");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            // The entries hold no data; only their paths matter here.
            zip.CreateEntry("Evil/content/save.dat");
            zip.CreateEntry("Evil/../../outside.txt");
        }
        _page.Picks.Enqueue(evil);
        // The profile takes its name from the archive's top folder.
        Assert.Equal("Evil", (string?)_page.Ask("profiles.import", new { })!["restored"]);
        Assert.False(File.Exists(Path.Combine(Harness.User, "outside.txt")));
        _page.Picks.Enqueue(file + ".missing");
        // A path with no file behind it is refused with the same message.
        Assert.StartsWith("That zip doesn't hold a", _page.Refused("profiles.import"));
    }
}
