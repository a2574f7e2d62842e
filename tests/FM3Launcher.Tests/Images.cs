using System.Buffers.Binary;
using System.Text;

namespace FM3Launcher.Tests;

// Small disc images and content packages, made the way the formats lay them out.
public static class Images
{
    /// <summary>An Xbox 360 disc image holding the files (paths with backslashes), at partition base 0.</summary>
    public static byte[] Iso(params (string Path, byte[] Data)[] files)
    {
        var image = new MemoryStream();
        image.SetLength(33 * 2048);

        uint Put(byte[] data)
        {
            uint sector = (uint)(image.Length / 2048);
            image.Position = image.Length;
            image.Write(data);
            image.SetLength((image.Length + 2047) / 2048 * 2048);
            return sector;
        }

        // A directory is a chain of entries, each one's right link pointing at the next.
        (uint, uint) Dir(string prefix)
        {
            var dir = new MemoryStream();
            var names = files.Where(f => f.Path.StartsWith(prefix)).Select(f => f.Path[prefix.Length..].Split('\\')[0]).Distinct().ToList();
            for (int i = 0; i < names.Count; i++)
            {
                var file = files.FirstOrDefault(f => f.Path == prefix + names[i]);
                var (sector, size) = file.Data is { } data ? (Put(data), (uint)data.Length) : Dir(prefix + names[i] + "\\");
                var entry = new byte[(14 + names[i].Length + 3) & ~3];
                BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(2), i + 1 < names.Count ? (ushort)((dir.Length + entry.Length) / 4) : (ushort)0);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(4), sector);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(8), size);
                entry[12] = (byte)(file.Data is null ? 0x10 : 0x80);
                entry[13] = (byte)names[i].Length;
                Encoding.ASCII.GetBytes(names[i]).CopyTo(entry, 14);
                dir.Write(entry);
            }
            return (Put(dir.ToArray()), (uint)dir.Length);
        }

        var (root, rootSize) = Dir("");
        var descriptor = new byte[28];
        Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(descriptor, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(20), root);
        BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(24), rootSize);
        image.Position = 32 * 2048;
        image.Write(descriptor);
        return image.ToArray();
    }

    /// <summary>
    /// An STFS package with the files (paths with '/'), their folders made as entries. With two copies of
    /// each hash table, the second copy is the active one everywhere and the first stays empty. The first
    /// file's blocks are marked consecutive; the others' are chained backwards through the hash tables.
    /// </summary>
    public static byte[] Package(string title, bool twoCopies, params (string Path, byte[] Data)[] files)
    {
        const int PerTable = 170;
        int step = twoCopies ? 2 : 1;
        var dirs = files.SelectMany(f => Enumerable.Range(1, f.Path.Count(c => c == '/')).Select(n => string.Join('/', f.Path.Split('/')[..n]))).Distinct().ToList();
        var blocksOf = files.Select(f => (f.Data.Length + 0xFFF) / 0x1000).ToList();
        int count = 1 + blocksOf.Sum();

        // Lay the blocks out in order: each group's hash table in front of it, the level-1 table after the first group.
        var raw = new int[count];
        var level0 = new List<int>();
        var level1 = -1;
        int at = 0;
        for (int b = 0; b < count; b++)
        {
            if (b == PerTable) { level1 = at; at += step; }
            if (b % PerTable == 0) { level0.Add(at); at += step; }
            raw[b] = at++;
        }
        var body = new byte[at * 0x1000];
        void Entry(int table, int index, byte status, int next)
        {
            int o = (table + step - 1) * 0x1000 + index * 0x18 + 0x14;
            body[o] = status;
            body[o + 1] = (byte)(next >> 16); body[o + 2] = (byte)(next >> 8); body[o + 3] = (byte)next;
        }

        // Block 0 is the file table; then each file's blocks.
        var table = new MemoryStream();
        void TableEntry(string name, byte flags, int blocks, int start, int parent, int size)
        {
            var e = new byte[0x40];
            Encoding.ASCII.GetBytes(name).CopyTo(e, 0);
            e[0x28] = (byte)(flags | name.Length);
            e[0x29] = (byte)blocks; e[0x2A] = (byte)(blocks >> 8); e[0x2B] = (byte)(blocks >> 16);
            e[0x2F] = (byte)start; e[0x30] = (byte)(start >> 8); e[0x31] = (byte)(start >> 16);
            BinaryPrimitives.WriteUInt16BigEndian(e.AsSpan(0x32), (ushort)parent);
            BinaryPrimitives.WriteUInt32BigEndian(e.AsSpan(0x34), (uint)size);
            table.Write(e);
        }
        int Parent(string path) => path.Contains('/') ? dirs.IndexOf(path[..path.LastIndexOf('/')]) : 0xFFFF;
        foreach (var d in dirs) TableEntry(d.Split('/')[^1], 0x80, 0, 0, Parent(d), 0);
        Entry(level0[0], 0, 0x80, 0xFFFFFF);
        int next = 1;
        for (int f = 0; f < files.Length; f++)
        {
            var blocks = Enumerable.Range(next, blocksOf[f]).ToArray();
            if (f > 0) Array.Reverse(blocks);
            next += blocksOf[f];
            TableEntry(files[f].Path.Split('/')[^1], (byte)(f == 0 ? 0x40 : 0), blocks.Length, blocks.FirstOrDefault(), Parent(files[f].Path), files[f].Data.Length);
            for (int i = 0; i < blocks.Length; i++)
            {
                int n = Math.Min(0x1000, files[f].Data.Length - i * 0x1000);
                Array.Copy(files[f].Data, i * 0x1000, body, raw[blocks[i]] * 0x1000, n);
                Entry(level0[blocks[i] / PerTable], blocks[i] % PerTable, 0x80, i + 1 < blocks.Length ? blocks[i + 1] : 0xFFFFFF);
            }
        }
        table.ToArray().CopyTo(body, raw[0] * 0x1000);
        if (level1 >= 0)
            for (int g = 0; g < level0.Count; g++) Entry(level1, g, (byte)(twoCopies ? 0x40 : 0), 0);

        var header = new byte[0xB000];
        Encoding.ASCII.GetBytes("LIVE").CopyTo(header, 0);
        for (int i = 0; i < 0x100; i++) header[0x22C + i] = (byte)(i % 16 < 8 ? 0xFF : 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0x340), 0xAD0E);
        header[0x379] = 0x24;
        header[0x37B] = (byte)(twoCopies ? 2 : 1);
        header[0x37C] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0x379 + 0x1C), (uint)count);
        Encoding.BigEndianUnicode.GetBytes(title).CopyTo(header, 0x411);
        return [.. header, .. body];
    }
}
