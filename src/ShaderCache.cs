/*
 * Measures and removes the game's shader cache, a fixed set of folders and single files under
 * Paths.User. Get totals the size of whatever exists and counts shader files, while Delete removes
 * the same set but refuses while the game is running.
 */
namespace FM3Launcher;

public static class ShaderCache
{
    // Cache directories inside the game's user folder.
    private static readonly string[] Dirs = ["shadercache", "shaders"];

    // Single cache files inside the game's user folder.
    private static readonly string[] Files =
        ["pipelines.bin", "pipelines.manifest", "static_shaders.bin"];

    public sealed record Info(bool Exists, int Shaders, long Bytes, DateTime? Built);

    public static Info Get()
    {
        long bytes = 0;
        int shaders = 0;
        DateTime? built = null;

        foreach (var path in Dirs.Select(d => Path.Combine(Paths.User, d)).Where(Directory.Exists))
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                bytes += f.Length;
                // Only .dxbc and .ucode files in the cache folders count as shaders; other files
                // still add to the byte total.
                if (f.Extension is ".dxbc" or ".ucode") shaders++;
            }

        foreach (var f in Files.Select(f => new FileInfo(Path.Combine(Paths.User, f))).Where(f => f.Exists))
        {
            bytes += f.Length;
            // Built is null unless pipelines.bin exists.
            if (f.Name == "pipelines.bin") built = f.LastWriteTime;
        }

        // A cache made only of empty files or folders reports Exists as false.
        return new(bytes > 0, shaders, bytes, built);
    }

    public static void Delete()
    {
        if (Game.Running) throw new InvalidOperationException(
            "Close the game first: it is using the shader cache.");

        foreach (var d in Dirs.Select(d => Path.Combine(Paths.User, d)).Where(Directory.Exists))
            Directory.Delete(d, recursive: true);

        foreach (var f in Files.Select(f => Path.Combine(Paths.User, f)).Where(File.Exists))
            File.Delete(f);
    }
}
