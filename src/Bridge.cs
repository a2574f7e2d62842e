namespace FM3Launcher;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The window and the page, talking to each other.</summary>
public sealed class Bridge
{
    private readonly IShell _window;

    public Bridge(IShell shell)
    {
        _window = shell;
        shell.OnMessage(OnMessage);
    }

    /// <summary>One message from the page: `{ "id", "cmd", "args" }`, answered with `{ "id", "ok", "data" }`.</summary>
    private async void OnMessage(string? text)
    {
        JsonNode? msg;
        // A reply needs the id from the message, so text that is not JSON is dropped without any
        // answer.
        try { msg = JsonNode.Parse(text ?? ""); } catch { return; }

        // A message without an id is answered with id 0.
        var id = msg?["id"]?.GetValue<int>() ?? 0;
        var cmd = msg?["cmd"]?.GetValue<string>() ?? "";
        var args = msg?["args"];

        // Any exception from a command is caught here and sent back as `ok = false` with its
        // message, so the page is not left waiting on the id.
        try
        {
            var data = await Run(cmd, args);
            Post(new { id, ok = true, data });
        }
        catch (Exception ex)
        {
            Post(new { id, ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names on the way out and case-insensitive matching on
    /// the way in. The page relies on this for `settings`, `paths` and the rest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Called back with each install line, whichever disc the installer is working on.</summary>
    private void OnDisc1Line(string line) => Post(new { @event = "disc1", data = new { line } });

    private void OnDisc2Line(string line) => Post(new { @event = "disc2", data = new { line } });

    /// <summary>Queues one line of benchmark output for the page.</summary>
    private void OnBenchmarkLine(string text) => Post(new { @event = "benchmark", data = new { text } });
    private void Post(object o) => _window.Send(JsonSerializer.Serialize(o, Json));

    /// <summary>Pushes one wheel snapshot to the page as an `event`, the same channel the install output
    /// uses, so there is one path from the native side to the UI.</summary>
    private void PushWheel(string json)
        => _window.Send("{\"event\":\"wheel\",\"data\":" + json + "}");

    private static readonly (string, string[])[] ZipFilter = [("Profile zip", ["*.zip"])];

    private static readonly (string, string[])[] IsoFilter = [("Disc image", ["*.iso"]), ("All files", ["*.*"])];

    /// <summary>Runs one command from the page. Throws with a message, which the page puts in a box.</summary>
    private async Task<object?> Run(string cmd, JsonNode? a)
    {
        switch (cmd)
        {
            case "state":
                return State();

            case "save":
                // The body must be a full settings object. A null body throws, and the error goes
                // back to the page.
                SaveFromPage(JsonSerializer.Deserialize<GameSettings>(a!, Json)!);
                return State();

            case "game.reset":
            {
                var s = GameSettings.Load();
                s.GameFolder = "";
                s.Save();
                return State();
            }

            case "game.browse":
            {
                var picked = await _window.PickFolder("Choose the game folder (the extracted Disc 1, with default.xex and Media)",
                    Directory.Exists(Paths.GameDir) ? Paths.GameDir : null);
                if (picked is { Length: > 0 })
                {
                    // The check runs before anything is saved. If it throws, the stored folder
                    // stays as it was and the message goes to the page.
                    await Task.Run(() => Xex.Require(picked[0]));
                    var s = GameSettings.Load();
                    s.GameFolder = picked[0];
                    s.Save();
                }
                return State();
            }

            case "game.iso":
            {
                var files = await _window.PickFile("Choose the Disc 1 image (Play Disc)", IsoFilter);
                if (files is not { Length: > 0 }) return null;

                // Reading a gigabyte of disc image runs off to the side of the window's own thread.
                await Task.Run(() => Disc1.Install(files[0], OnDisc1Line, null));

                // After a fresh Disc 1 install, the chosen folder is cleared the same way
                // `game.reset` does it. The check below then runs on `Paths.GameDir`.
                var s = GameSettings.Load();
                s.GameFolder = "";
                s.Save();
                await Task.Run(() => Xex.CheckNow(Paths.GameDir));
                return State();
            }

            case "xex.check":
                await Task.Run(() => Xex.CheckNow(Paths.GameDir));
                return State();

            case "disc2.iso":
            case "disc2.folder":
            {
                string? source;
                // Both commands share the install below. They differ only in how the source path
                // is picked, and cancelling either picker returns null with nothing done.
                if (cmd == "disc2.iso")
                {
                    var picked = await _window.PickFile("Choose the Disc 2 image (Content Install Disc)", IsoFilter);
                    source = picked is { Length: > 0 } ? picked[0] : null;
                }
                else
                {
                    var folder = await _window.PickFolder("Choose the extracted Disc 2 folder, or a folder with the content packages", null);
                    source = folder is { Length: > 0 } ? folder[0] : null;
                }
                if (source is null) return null;

                // Like the install of Disc 1, it runs off to the side of the window's own thread.
                await Task.Run(() => Disc2.Install(source, OnDisc2Line));
                return State();
            }

            case "launch":
            {
                // The settings are optional. When they are present, they are saved before the game
                // starts, so the launch uses them.
                GameSettings? fromPage = a is null ? null : JsonSerializer.Deserialize<GameSettings>(a["settings"], Json);
                if (fromPage is not null) SaveFromPage(fromPage);

                // `vr` and `triple` are the two entries. Anything else is a flat screen.
                var mode = a?["mode"]?.GetValue<string>();
                // Only the two known mode strings reach the game. Anything else, missing or null
                // becomes "normal".
                var launchMode = mode == "vr" || mode == "triple" ? mode : "normal";

                // The native window detaches here — nothing to do with it.
                Game.Launch(null, launchMode)?.Dispose();
                return null;
            }

            case "benchmark.run":
            {
                // With no `seconds` argument, the benchmark runs for 120 seconds. Its output lines
                // go to the page as `benchmark` events while it runs.
                var result = await Benchmark.Run(a?["seconds"]?.GetValue<int>() ?? 120, OnBenchmarkLine);
                return new { result, runs = Benchmark.List(20) };
            }

            case "benchmark.list":
                return Benchmark.List(20);

            case "shaders.delete":
                ShaderCache.Delete();
                return State();

            case "shaders.rebuild":
                // The cache is deleted before the game starts, so the game begins with an empty
                // cache.
                ShaderCache.Delete();
                Game.Launch(null, "normal")?.Dispose();
                return State();

            case "open":
            {
                // Paths the page is allowed to ask us to open, and nothing else.
                var which = a?.GetValue<string>();
                // Folders that may not exist yet are created first, so there is always something
                // to open. `CreateDirectory` returns the directory, which gives its full path.
                var path = which switch
                {
                    "user" => Directory.CreateDirectory(Paths.User).FullName,
                    "install" => Paths.Root,
                    "game" => Paths.GameDir,
                    "dlc" => Directory.CreateDirectory(Disc2.Dir).FullName,
                    "log" => Directory.CreateDirectory(Path.GetDirectoryName(Paths.Log)!).FullName,
                    "bench" => Directory.CreateDirectory(Benchmark.Dir).FullName,
                    _ => throw new ArgumentException("Unknown folder."),
                };
                Platform.OpenFolder(path);
                return null;
            }

            // ---------- profiles ----------

            case "profiles.list":
                return ProfilesState();

            case "profiles.use":
                Profiles.SetActive(Str(a, "name"));
                return ProfilesState();

            case "profiles.create":
                Profiles.Create(Str(a, "name"));
                return ProfilesState();

            case "profiles.duplicate":
                Profiles.Duplicate(Str(a, "name"), Str(a, "newName"));
                return ProfilesState();

            case "profiles.rename":
                Profiles.Rename(Str(a, "name"), Str(a, "newName"));
                return ProfilesState();

            case "profiles.delete":
                return new { file = Profiles.Delete(Str(a, "name")).File, state = ProfilesState() };

            case "profiles.backup":
                return new { file = Profiles.MakeBackup(Str(a, "name"), null).File, state = ProfilesState() };

            case "profiles.restore":
                // `asName` is optional and is passed on as null when it is absent.
                return new { restored = Profiles.Restore(Str(a, "file"), a?["asName"]?.GetValue<string>()), state = ProfilesState() };

            case "profiles.import":
            {
                // The file dialog is here, so the page never decides what gets read.
                var files = await _window.PickFile("Import a profile", ZipFilter);
                if (files is not { Length: > 0 }) return null;
                return new { restored = Profiles.Restore(files[0], a?["asName"]?.GetValue<string>()), state = ProfilesState() };
            }

            case "profiles.export":
            {
                var name = Str(a, "name");
                // The suggested file name is the profile's folder name with `.zip` added.
                var to = await _window.PickSaveFile("Export profile", Profiles.FolderName(name) + ".zip", ZipFilter);
                // Cancelling the save dialog returns false and exports nothing. True means the zip
                // was written.
                if (string.IsNullOrEmpty(to)) return false;
                Profiles.Export(name, to);
                return true;
            }

            case "profiles.openBackups":
                Platform.OpenFolder(Directory.CreateDirectory(Profiles.Backups).FullName);
                return null;

            // ---------- wheel ----------

            case "wheel.settings":
                return Wheel.Load();

            case "wheel.save":
                // A null body saves an empty set of wheel settings. The reply is the settings as
                // they are loaded back.
                Wheel.Save(JsonSerializer.Deserialize<Dictionary<string, string>>(a!, Json) ?? new());
                return Wheel.Load();

            case "wheel.start":
                Wheel.Start(PushWheel);
                return null;

            case "wheel.stop":
                Wheel.Stop();
                return null;

            case "wheel.fftest":
                // This is refused while the game runs, because the game holds the wheel's force
                // feedback.
                if (Game.Running)
                    throw new InvalidOperationException("Close the game first: it holds the wheel's force feedback while it runs.");
                Wheel.TestForceFeedback();
                return null;

            case "url":
            {
                var url = a?.GetValue<string>() ?? "";
                if (!url.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Only GitHub links open from here.");
                Platform.OpenUrl(url);
                return null;
            }

            default:
                throw new ArgumentException($"Unknown command {cmd}.");
        }
    }

    // ---------- commands ----------

    private static object State()
    {
        // Settings are read from disk on each call. The page always sees what was saved, not what
        // it sent.
        GameSettings s = GameSettings.Load();
        var builtIn = Path.Combine(Paths.GameDir, "Media", "StringTables");

        return new
        {
            settings = s,
            version = typeof(Bridge).Assembly.GetName().Version?.ToString(3) ?? "0.1.0",
            paths = new
            {
                root = Paths.Root,
                user = Paths.User,
                exe = Paths.Exe,
                gameDefault = Paths.GameDirDefault,
                gameFolder = Paths.GameDir,
                gameFromSetting = Paths.GameDirFromEnv,
                log = Paths.Log,
            },
            status = new
            {
                installed = File.Exists(Paths.Exe),
                game = File.Exists(Path.Combine(Paths.GameDir, "default.xex")),
                assets = Directory.Exists(Path.Combine(Paths.GameDir, "Media")),
                xexCheck = Xex.Status(Paths.GameDir),
                running = Game.Running,
            },
            options = new
            {
                resolutions = Options.Resolutions(),
                // Name, and how much memory it has, so the page can show both.
                gpus = Options.Gpus().Select(g => new
                {
                    value = g.Name,
                    label = g.MemoryMb >= 1024 ? $"{g.Name} ({g.MemoryMb / 1024.0:0.#} GB)" : $"{g.Name} (uses system memory)",
                }),
                aspects = Options.Aspects.Select(x => new { value = x.Value, label = x.Label }),
                fps = Options.Fps,
                msaa = Options.Msaa.Select(x => new { value = x.Value, label = x.Label }),
                aa = Options.Aa.Select(x => new { value = x.Value, label = x.Label }),
                vrModes = Options.VrModes.Select(x => new { value = x.Value, label = x.Label }),
                triples = Options.TripleResolutions(),
                tripleFov = Options.TripleFov.Select(x => new { value = x.Value, label = x.Label }),
                vrEyeLimit = Options.VrEyeLimit.Select(x => new { value = x.Value, label = x.Label }),
                ssaa = Options.Ssaa.Select(x => new { value = x.Value, label = x.Label }),
                upscalers = Options.Upscalers.Select(x => new { value = x.Value, label = x.Label }),
                upscale = Options.Upscale.Select(x => new { value = x.Value, label = x.Label }),
                sharpening = Options.Sharpening.Select(x => new { value = x.Value, label = x.Label }),
                languages = Options.InstalledLanguages().Select(l => new { value = l.Id, code = l.Code, name = l.Name }),
                // The extra languages, each offered only when its string table is there.
                dlcLanguages = Directory.Exists(builtIn)
                    ? new[] { "CZ", "HU", "MX" }.Where(c => File.Exists(Path.Combine(builtIn, c + ".zip"))).ToArray()
                    : Array.Empty<string>(),
            },
            shaders = ShaderCache.Get(),
            diskTwo = Disc2.Status(),

            // Linux only: which launchers exist on this machine, which one will be used, and the prefix.
            runner = Platform.Linux ? new
            {
                choices = Runner.Choices().Select(c => new { value = c.Value, label = c.Name, available = c.Available }),
                choice = Runner.Resolve(s).Kind,
                active = Runner.Resolve(s).Command,
                prefix = string.IsNullOrEmpty(s.LinuxPrefix) ? Runner.DefaultPrefix : s.LinuxPrefix,
                protons = Runner.Protons(),
            } : null,
        };
    }

    /// <summary>What the page gets back after any profile action: the list, the backups, and whether the
    /// game is running.</summary>
    private static object ProfilesState() => new
    {
        profiles = Profiles.List(),
        backups = Profiles.ListBackups(),
        running = Game.Running,
    };

    /// <summary>
    /// Saves what the page sent. The game folder is not part of the form, so the folder this launcher
    /// keeps is what stays.
    /// </summary>
    private static void SaveFromPage(GameSettings fromPage)
    {
        // The form never carries the folder, so the stored value is copied over whatever came from
        // the page before saving.
        fromPage.GameFolder = GameSettings.Load().GameFolder;
        fromPage.Save();
    }

    // ---------- profiles ----------

    /// <summary>Reads a required string argument from the page.</summary>
    private static string Str(JsonNode? a, string key)
        => a?[key]?.GetValue<string>() ?? throw new ArgumentException($"Missing {key}.");
}
