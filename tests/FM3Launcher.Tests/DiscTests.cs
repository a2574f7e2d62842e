/*
 * Builds Xbox 360 disc images and content packages in memory with the Images helper, then installs
 * them through the CLI and the Page. The checks cover the copied files, the state's diskTwo
 * entries and the printed messages. Disc 1 must pass the default.xex check before anything is
 * written, and a picked game folder is checked before it is saved. XIso.Files is also given a
 * damaged directory.
 */
using System.Buffers.Binary;
using Xunit;

namespace FM3Launcher.Tests;

public class DiscTests
{
    /// <summary>
    /// Folder inside the image that holds the content packages; package names are appended to it.
    /// </summary>
    const string Content = @"Content\0000000000000000\4D53084D\00000002\";

    public DiscTests() => Harness.Reset();

    /// <summary>
    /// The same seed always gives the same bytes, so installed files can be compared against the
    /// originals.
    /// </summary>
    static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    // A package with a folder, a file in one block chain and one long enough for a level-1 hash table.
    static readonly (string, byte[])[] Files = [("Media/Cars/car.bin", Bytes(5000, 1)), ("Media/track.bin", Bytes(180 * 4096 + 7, 2)), ("readme.txt", Bytes(10, 3))];

    static string Write(string name, byte[] data)
    {
        var path = Path.Combine(Harness.Temp, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Compares every file under dlc/&lt;package&gt; byte for byte. Then it checks the package's
    /// entry in the page state: marked installed, and titled "Pack " plus the package name's last
    /// two characters, with " (two copies)" for the two-copy kind.
    /// </summary>
    static void AssertInstalled(string package, bool twoCopies = false)
    {
        foreach (var (path, data) in Files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Harness.User, "dlc", package, path)));
        var status = new Page().Ask("state")!["diskTwo"]!.AsArray().Single(p => (string?)p!["name"] == package)!;
        Assert.True((bool)status["installed"]!);
        Assert.Equal("Pack " + package[^2..] + (twoCopies ? " (two copies)" : ""), (string?)status["title"]);
    }

    [Fact]
    public void Disc2FromAnImageInstallsItsPackages()
    {
        // Two packages plus a file that is not one; only the packages are installed.
        var iso = Write("disc2.iso", Images.Iso(
            (Content + "4D53084D0CCF0013", Images.Package("Pack 13", false, Files)),
            (Content + "4D53084D0CCF0014", Images.Package("Pack 14 (two copies)", true, Files)),
            (@"Content\other.txt", [1, 2, 3])));
        var (code, output) = Harness.Cli("--install-disc2", iso);

        Assert.Equal(0, code);
        Assert.Contains("4D53084D0CCF0013: 3 files", output);
        Assert.Contains("50%", output);
        // The known packages this image lacks are listed at the end.
        Assert.EndsWith("Not installed yet: 4D53084D0CCF0015, 4D53084D0CCF0030, 4D53084D0CCF0035, 4D53084D0CCF0040, 4D53084D0CCF0045, 4D53084D0CCF0060", output.Trim());
        AssertInstalled("4D53084D0CCF0013");
        AssertInstalled("4D53084D0CCF0014", twoCopies: true);
    }

    [Fact]
    public void Disc2FromAFolderOrAPackageFileThroughThePage()
    {
        var folder = Path.Combine(Harness.Temp, "disc2", "Content", "0000000000000000", "4D53084D", "00000002");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "4D53084D0CCF0030"), Images.Package("Pack 30", false, Files));
        var page = new Page();
        // Picks answers the next picker, so disc2.folder reads this tree as if the user had chosen
        // it.
        page.Picks.Enqueue(Path.Combine(Harness.Temp, "disc2"));
        page.Ask("disc2.folder");
        AssertInstalled("4D53084D0CCF0030");

        // A lone package file is accepted by the image command too, and its progress line names
        // the file.
        page.Picks.Enqueue(Write("4D53084D0CCF0060.pkg", Images.Package("Pack 60 (two copies)", true, Files)));
        page.Ask("disc2.iso");
        AssertInstalled("4D53084D0CCF0060", twoCopies: true);
        Assert.Contains(page.Events("disc2"), e => (string?)e["data"]!["line"] == "4D53084D0CCF0060.pkg: 3 files");
    }

    [Fact]
    public void Disc2RefusesWhatIsNeitherAPackageNorAnImage()
    {
        // Random bytes make no disc image, an image holding only default.xex has no packages, and
        // a missing path prints the usage.
        var (code, output) = Harness.Cli("--install-disc2", Write("notes.iso", Bytes(70000, 4)));
        Assert.Equal((1, "Error: notes.iso isn't an Xbox 360 disc image."), (code, output.Trim()));
        Assert.Contains("No content packages in empty.iso", Harness.Cli("--install-disc2", Write("empty.iso", Images.Iso((@"default.xex", [1])))).Output);
        Assert.Contains("Usage:", Harness.Cli("--install-disc2").Output);
    }

    [Fact]
    public void Disc1StopsAtTheDefaultXexCheck()
    {
        var disc1 = Write("disc1.iso", Images.Iso(("default.xex", Bytes(3000, 5)), (@"Media\a.bin", [1])));
        var (code, output) = Harness.Cli("--install-disc1", disc1, Path.Combine(Harness.Temp, "out"));
        Assert.Equal(1, code);
        // The output is exactly the check line and the error, and the output folder is never
        // created.
        Assert.Equal(["Checking default.xex...", "Error: " + Xex.Mismatch], output.Trim().Split('\n'));
        Assert.False(Directory.Exists(Path.Combine(Harness.Temp, "out")));

        // An image that has the Content folder is named as Disc 2 even though a default.xex is
        // present.
        var disc2 = Write("disc2.iso", Images.Iso(("default.xex", [1]), (Content + "x", [2])));
        Assert.Contains("That's Disc 2", Harness.Cli("--install-disc1", disc2).Output);
        Assert.Contains("has no default.xex", Harness.Cli("--install-disc1", Write("nox.iso", Images.Iso(("a", [1])))).Output);
    }

    [Fact]
    public void GameFolderIsCheckedBeforeItIsSaved()
    {
        var page = new Page();
        // The harness game's default.xex reads as "unchecked" until xex.check runs and reports the
        // mismatch.
        Assert.Equal("unchecked", (string?)page.Ask("state")!["status"]!["xexCheck"]);
        Assert.Equal("mismatch", (string?)page.Ask("xex.check")!["status"]!["xexCheck"]);

        var chosen = Path.Combine(Harness.Temp, "chosen");
        Directory.CreateDirectory(Path.Combine(chosen, "Media"));
        File.WriteAllText(Path.Combine(chosen, "default.xex"), "wrong");
        // Cleared so that the picked or saved folder is used, then restored in finally for the
        // tests that follow.
        Environment.SetEnvironmentVariable("FM3_GAME_DIR", null);
        try
        {
            page.Picks.Enqueue(chosen);
            // A picked folder whose default.xex does not match is refused and never saved.
            Assert.Equal(Xex.Mismatch, page.Refused("game.browse"));
            Assert.Equal("", GameSettings.Load().GameFolder);
            Assert.Contains("no default.xex", Assert.Throws<InvalidDataException>(() => Xex.Require(Harness.Temp)).Message);

            var s = GameSettings.Load();
            s.GameFolder = chosen;
            s.Save();
            Assert.Equal(chosen, (string?)page.Ask("state")!["paths"]!["gameFolder"]);
            var reset = page.Ask("game.reset")!;
            Assert.Equal((Path.Combine(Harness.Root, "game"), "missing"), ((string?)reset["paths"]!["gameFolder"], (string?)reset["status"]!["xexCheck"]));
        }
        finally { Environment.SetEnvironmentVariable("FM3_GAME_DIR", Harness.Game); }
    }

    [Fact]
    public void XIsoSurvivesALoopingOrTruncatedDirectory()
    {
        var image = Images.Iso(("a.bin", [1]), ("b.bin", [2]), ("c.bin", [3]));
        // Header sector 32 holds the root directory's sector number at byte 20; multiplying by
        // 2048 gives its byte offset.
        int root = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(32 * 2048 + 20)) * 2048;
        // b's right link back to the first entry, and c's name running past the directory's end.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(root + 20 + 2), 0);
        // Entries here are 20 bytes each: a.bin at 0, b.bin at 20 and c.bin at 40. With b's right
        // link pointing back to 0, the walk still lists each entry only once.
        var looping = XIso.Files(new MemoryStream(image), "x");
        Assert.Equal(["a.bin", "b.bin"], looping.Select(f => f.Path));

        // Byte 13 of c's entry is its name length, and 200 runs past the directory. The link of 10
        // four-byte units, byte 40, points b at c again, leaving only the overlong name to skip.
        image[root + 40 + 13] = 200;
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(root + 20 + 2), 10);
        Assert.Equal(["a.bin", "b.bin"], XIso.Files(new MemoryStream(image), "x").Select(f => f.Path));
    }
}
