/*
 * Runs the page's wheel commands against a FIFO that a harness program creates and writes input
 * events into. Each test starts with wheel.ini pointing at that FIFO, strength 40 and invert on.
 * Dispose stops any live view still running.
 */
using Xunit;

namespace FM3Launcher.Tests;

public class WheelTests : IDisposable
{
    readonly Page _page = new();
    readonly string _fifo = Path.Combine(Harness.Temp, "wheel");

    public WheelTests()
    {
        Harness.Reset();
        // Given only the path, the wheel program prepares the FIFO and exits.
        Harness.Stub("wheel", _fifo).WaitForExit();
        _page.Ask("wheel.save", new Dictionary<string, string> { ["device"] = _fifo, ["ff_strength"] = "40", ["invert"] = "1" });
    }

    public void Dispose() => Wheel.Stop();

    [Fact]
    public void SettingsReadBackOverTheDefaults()
    {
        var settings = _page.Ask("wheel.settings")!;
        Assert.Equal((_fifo, "40", "1"), ((string?)settings["device"], (string?)settings["ff_strength"], (string?)settings["invert"]));
        File.Delete(Path.Combine(Harness.User, "wheel.ini"));
        // Without wheel.ini the defaults come back: no device and strength 50.
        Assert.Equal(("", "50"), ((string?)_page.Ask("wheel.settings")!["device"], (string?)_page.Ask("wheel.settings")!["ff_strength"]));
    }

    [Fact]
    public void LiveViewShowsTheWheelAndStopLeavesItToTheForceFeedbackTest()
    {
        _page.Ask("wheel.start");
        using (var wheel = Harness.Stub("wheel", _fifo, "abs:0=-1200", "key:288=1", "abs:2=255"))
            wheel.WaitForExit();
        // Waits up to 5 s for four snapshots: one at start with no axes yet, then one per event
        // sent.
        for (int i = 0; i < 50 && _page.Events("wheel").Count < 4; i++) Thread.Sleep(100);

        var snapshots = _page.Events("wheel").Select(e => e["data"]!).ToList();
        Assert.Equal(4, snapshots.Count);
        Assert.Equal("wheel", (string?)snapshots[0]["name"]);
        Assert.Empty(snapshots[0]["axes"]!.AsObject());
        Assert.Equal((-1200, 255, 1), ((int)snapshots[3]["axes"]!["0"]!, (int)snapshots[3]["axes"]!["2"]!, (int)snapshots[3]["buttons"]!["288"]!));

        // Stopped, the device is closed: the force-feedback test's events all reach the wheel.
        _page.Ask("wheel.stop");
        // Gives the live view time to close the device before the test program opens it.
        Thread.Sleep(300);
        using var ff = Harness.Stub("wheel", _fifo, "--ff");
        _page.Ask("wheel.fftest");
        Assert.Equal(["EV_FF code 0x61 (FF_AUTOCENTER) value 26214", "EV_FF code 0x61 (FF_AUTOCENTER) value 0"], ff.StandardOutput.ReadToEnd().Trim().Split('\n'));
        // No snapshots arrive after stop, so the count stays at four.
        Assert.Equal(4, _page.Events("wheel").Count);
    }

    [Fact]
    public void NoWheelIsAPlainMessage()
    {
        _page.Ask("wheel.save", new Dictionary<string, string> { ["device"] = "/dev/input/by-id/none-event-joystick" });
        // A device path that does not exist refuses both the live view and the force-feedback
        // test.
        Assert.StartsWith("No wheel at /dev/input/by-id/none-event-joystick", _page.Refused("wheel.start"));
        Assert.StartsWith("No wheel at", _page.Refused("wheel.fftest"));
    }
}
