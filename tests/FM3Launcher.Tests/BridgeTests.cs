/*
 * Drives the Bridge two ways. One is the in-process Page helper, which sends JSON commands and
 * returns answers or refusal messages. The other is BrowserShell's HTTP server: it serves the page
 * at "/", takes messages posted to "/message" and returns answers on the "/events" stream. The
 * file also checks the CLI when no window can open, and that a second "--browser" start reuses the
 * first one's address.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FM3Launcher.Tests;

public class BridgeTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts from a reset harness.
    /// </summary>
    public BridgeTests() => Harness.Reset();

    [Fact]
    public void RefusesWhatItDoesNotKnow()
    {
        var page = new Page();
        Assert.Equal("Unknown folder.", page.Refused("open", "secrets"));
        Assert.Equal("Only GitHub links open from here.", page.Refused("url", "https://example.com/github.com/"));
        Assert.Equal("Unknown command nope.", page.Refused("nope"));
        Assert.Equal("Missing name.", page.Refused("profiles.use", new { }));

        // No id: the answer carries 0, so the page's waiting caller can still be found.
        var answer = page.Raw("{\"cmd\":\"benchmark.list\"}", 0);
        Assert.True((bool)answer["ok"]!);
    }

    [Fact]
    public async Task TheBrowserStartServesThePageAndCarriesItsMessages()
    {
        var shell = new BrowserShell();
        _ = new Bridge(shell);
        using var http = new HttpClient { BaseAddress = new Uri(shell.Url) };
        Assert.Contains("receiveMessage", await http.GetStringAsync("/"));
        Assert.Equal("image/png", (await http.GetAsync("/icon.png")).Content.Headers.ContentType!.MediaType);

        // The event stream starts with the ": open" comment line before any message arrives.
        using var events = new StreamReader(await http.GetStreamAsync("/events"));
        Assert.Equal(": open", await events.ReadLineAsync());
        await http.PostAsync("/message", new StringContent("{\"id\":7,\"cmd\":\"state\"}"));
        string? line;
        // Blank separator lines are skipped until the next data line. The answer JSON follows the
        // "data: " prefix and carries the posted id 7.
        while ((line = await events.ReadLineAsync()) == "") { }
        var answer = JsonNode.Parse(line![("data: ".Length)..])!;
        Assert.Equal((7, true), ((int)answer["id"]!, (bool)answer["ok"]!));
        Assert.Equal(Harness.User, (string?)answer["data"]!["paths"]!["user"]);
    }

    [Fact]
    public void TheWindowCantOpenHereAndSaysSo()
    {
        var (code, output) = Harness.Cli();
        Assert.Equal(1, code);
        Assert.Contains("The launcher needs WebKitGTK", output);
    }

    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void ASecondBrowserStartOpensTheFirstOnesAddressAgain()
    {
        // The desktop's opener, replaced by one that notes what it was asked to open.
        var bin = Path.Combine(Harness.Temp, "bin");
        Directory.CreateDirectory(bin);
        var opened = Path.Combine(Harness.Temp, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {opened}\n");
        // 0b111_101_101 is rwxr-xr-x, so the script can run as the xdg-open found first on PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var env = new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") };

        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FM3Launcher.dll"));
        psi.ArgumentList.Add("--browser");
        psi.Environment["PATH"] = env["PATH"];
        using var first = System.Diagnostics.Process.Start(psi)!;
        try
        {
            // The first instance's first output line holds its address after ": ".
            var url = first.StandardOutput.ReadLine()!.Split(": ")[1];
            // Polls the opener's log up to 100 times, 100 ms apart, until it has n lines, then
            // returns whatever it holds.
            string[] Opened(int n)
            {
                for (int i = 0; i < 100 && !(File.Exists(opened) && File.ReadAllLines(opened).Length >= n); i++) Thread.Sleep(100);
                return File.ReadAllLines(opened);
            }
            Assert.Equal([url], Opened(1));
            Assert.Equal(url, File.ReadAllText(Path.Combine(Harness.Root, "launcher-url.txt")).Trim());
            // The second start exits 0 after asking the opener for the same address again, and the
            // first keeps running. Kill in finally stops it even when an assertion fails.
            Assert.Equal(0, Harness.Cli(env, "--browser").Code);
            Assert.Equal([url, url], Opened(2));
            Assert.False(first.HasExited);
        }
        finally { first.Kill(); }
    }
}
