using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FM3Launcher;

// The steering wheel, through Linux's input devices (evdev): its settings in wheel.ini, a live view of its
// axes and buttons for the page, and a short force-feedback test.
public static class Wheel
{
    const ushort EvSyn = 0, EvKey = 1, EvAbs = 3, EvFf = 0x15, FfAutocenter = 0x61;

    static string Ini => Path.Combine(Paths.User, "wheel.ini");

    // The keys this class reads itself: the evdev node ("" = the first joystick), and the test's strength in percent.
    static readonly Dictionary<string, string> Defaults = new() { ["device"] = "", ["ff_strength"] = "50" };

    static readonly object Gate = new();
    static FileStream? _open;

    struct PollFd { public int Fd; public short Events, Revents; }
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, uint count, int timeout);

    /// <summary>The file's keys over the defaults, kept as key=value lines like settings.ini.</summary>
    public static Dictionary<string, string> Load()
    {
        var values = new Dictionary<string, string>(Defaults);
        if (File.Exists(Ini))
            foreach (var line in File.ReadAllLines(Ini))
                if (line.IndexOf('=') is var eq and > 0 && !line.TrimStart().StartsWith('#'))
                    values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        return values;
    }

    public static void Save(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Paths.User);
        File.WriteAllLines(Ini, values.Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>The wheel's device node: the setting, or the first joystick that udev lists by id.</summary>
    static string Device()
    {
        if (!Platform.Linux) throw new PlatformNotSupportedException("The wheel view works on Linux only.");
        var set = Load()["device"];
        var device = set.Length > 0 ? set
            : Directory.Exists("/dev/input/by-id") ? Directory.GetFiles("/dev/input/by-id", "*-event-joystick").Order().FirstOrDefault() : null;
        if (device is null || !File.Exists(device))
            throw new InvalidOperationException(device is null ? "No wheel found: plug it in, or set its device in the wheel settings."
                : $"No wheel at {device}: plug it in, or set its device in the wheel settings.");
        return device;
    }

    // Read and write, so the force feedback can go to the same node the input comes from.
    static FileStream Open(string device) => new(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);

    /// <summary>Reads the wheel off the caller's thread and pushes {name, axes, buttons} as they change.</summary>
    public static void Start(Action<string> push)
    {
        var device = Device();
        // The kernel's name for the device, else the node's own name.
        var node = new FileInfo(device).ResolveLinkTarget(true)?.FullName ?? device;
        var sys = $"/sys/class/input/{Path.GetFileName(node)}/device/name";
        var name = File.Exists(sys) ? File.ReadAllText(sys).Trim() : Path.GetFileName(device);
        var stream = Open(device);
        lock (Gate) { _open?.Dispose(); _open = stream; }

        var axes = new SortedDictionary<int, int>();
        var buttons = new SortedDictionary<int, int>();
        string Snapshot() => JsonSerializer.Serialize(new { name, axes, buttons });
        push(Snapshot());
        new Thread(() =>
        {
            // One input_event: the time (two longs), type, code and value.
            var ev = new byte[2 * IntPtr.Size + 8];
            bool changed = false;
            try
            {
                while (_open == stream)
                {
                    // Waits a moment at a time, so Stop closes the device without waiting for its next event.
                    var ready = new PollFd { Fd = (int)stream.SafeFileHandle.DangerousGetHandle(), Events = 1 };
                    if (poll(ref ready, 1, 200) <= 0) continue;
                    stream.ReadExactly(ev);
                    ushort type = BinaryPrimitives.ReadUInt16LittleEndian(ev.AsSpan(ev.Length - 8));
                    ushort code = BinaryPrimitives.ReadUInt16LittleEndian(ev.AsSpan(ev.Length - 6));
                    int value = BinaryPrimitives.ReadInt32LittleEndian(ev.AsSpan(ev.Length - 4));
                    if (type == EvAbs) { axes[code] = value; changed = true; }
                    else if (type == EvKey) { buttons[code] = value; changed = true; }
                    // A report ends with EV_SYN: one snapshot for all that changed in it.
                    else if (type == EvSyn && changed && _open == stream) { push(Snapshot()); changed = false; }
                }
            }
            catch (Exception) { } // unplugged, or stopped
        }) { IsBackground = true, Name = "wheel" }.Start();
    }

    public static void Stop()
    {
        lock (Gate) { _open?.Dispose(); _open = null; }
    }

    /// <summary>The centring spring at the set strength for about a second, then off.</summary>
    public static void TestForceFeedback()
    {
        var device = Device();
        int strength = int.TryParse(Load()["ff_strength"], out var s) ? Math.Clamp(s, 0, 100) : 50;
        using var stream = Open(device);
        Write(stream, EvFf, FfAutocenter, 0xFFFF * strength / 100);
        Thread.Sleep(1000);
        Write(stream, EvFf, FfAutocenter, 0);
    }

    static void Write(FileStream stream, ushort type, ushort code, int value)
    {
        var ev = new byte[2 * IntPtr.Size + 8];
        BinaryPrimitives.WriteUInt16LittleEndian(ev.AsSpan(ev.Length - 8), type);
        BinaryPrimitives.WriteUInt16LittleEndian(ev.AsSpan(ev.Length - 6), code);
        BinaryPrimitives.WriteInt32LittleEndian(ev.AsSpan(ev.Length - 4), value);
        stream.Write(ev);
        stream.Flush();
    }
}
