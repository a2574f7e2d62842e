using System.Buffers.Binary;
using System.Text;

namespace FM3Launcher;

/// <summary>
/// Xbox 360 content packages (STFS: CON, LIVE and PIRS). The header holds the licenses, the display name
/// and the volume descriptor; the files sit in 4 KB blocks after it. In front of every 170 data blocks is
/// a hash table with each block's hash and the next block of its file, with one more level of tables for
/// every 170 tables below it. A package keeps either one copy of each table or two, the active one marked
/// one level up: the two block layouts.
/// </summary>
public static class Stfs
{
    const int Block = 0x1000;
    const int PerTable = 170;
    const int PerLevel1 = PerTable * PerTable;

    // Header offsets.
    const int Licenses = 0x22C, HeaderSize = 0x340, Volume = 0x379, DescriptorType = 0x3A9, DisplayName = 0x411;

    /// <summary>The folder a package goes in: the package's name from Disc2.Packages that the file carries.</summary>
    public static string FolderName(string name) =>
        Disc2.Packages.FirstOrDefault(p => name.Contains(p, StringComparison.OrdinalIgnoreCase)) ?? Path.GetFileNameWithoutExtension(name);

    /// <summary>Writes every file of the package at <paramref name="offset"/> under dir/FolderName(name); returns how many.</summary>
    public static int Install(Stream fs, long offset, string name, string dir, Action<long> progress)
    {
        var header = Read(fs, offset, DisplayName + 0x80);
        if (!(header.AsSpan(0, 4).SequenceEqual("LIVE"u8) || header.AsSpan(0, 4).SequenceEqual("PIRS"u8) || header.AsSpan(0, 4).SequenceEqual("CON "u8))
            || BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(DescriptorType)) != 0)
            throw new InvalidDataException($"{name} isn't a content package (STFS).");

        // The volume descriptor mixes byte orders: the file table's place is little-endian, the counts big-endian.
        byte separation = header[Volume + 2];
        int tableBlocks = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(Volume + 3));
        long tableStart = Int24Le(header, Volume + 5);
        long allocated = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(Volume + 0x1C));
        long first = offset + ((BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(HeaderSize)) + 0xFFF) & ~0xFFFL);
        // Bit 0 set: one copy of each hash table; clear: two, side by side.
        int step = (separation & 1) != 0 ? 1 : 2;

        // Where data block b really is, counting the hash tables in front of it.
        long Raw(long b) => b + step * (b / PerTable + 1) + (b >= PerTable ? step * (b / PerLevel1 + 1) : 0) + (b >= PerLevel1 ? step : 0);

        // The table of a level that covers block b sits just in front of the first data block it covers;
        // the first level-1 table comes after the first group of 170 instead.
        long Table(int level, long b) =>
            Raw(level == 0 ? b / PerTable * PerTable : level == 1 ? Math.Max(b / PerLevel1 * PerLevel1, PerTable) : PerLevel1) - (level + 1) * step;

        // The top level the walk starts at; with one copy, level 0 is read directly.
        int top = step == 1 ? 0 : allocated <= PerTable ? 0 : allocated <= PerLevel1 ? 1 : 2;

        // The next block of a chain, from block b's entry in its level-0 table. With two copies, the top
        // table's active copy is bit 1 of the separation byte, and each lower one is marked in its parent's entry.
        long Next(long b)
        {
            int copy = step == 2 && (separation & 2) != 0 ? 1 : 0;
            for (int level = top; ; level--)
            {
                long index = b / (level == 0 ? 1 : level == 1 ? PerTable : PerLevel1) % PerTable;
                var entry = Read(fs, first + (Table(level, b) + copy) * Block + index * 0x18 + 0x14, 4);
                if (level == 0) return entry[1] << 16 | entry[2] << 8 | entry[3];
                copy = (entry[0] & 0x40) != 0 ? 1 : 0;
            }
        }

        // The file table: 64-byte entries, 64 a block, ending at the first one without a name.
        var entries = new List<byte[]>();
        for (long b = tableStart, i = 0; i < tableBlocks; i++, b = Next(b))
        {
            var data = Read(fs, first + Raw(b) * Block, Block);
            int at = 0;
            for (; at < Block && data[at] != 0; at += 0x40) entries.Add(data[at..(at + 0x40)]);
            if (at < Block) break;
        }

        // A path is the entry's name under its parent's path; 0xFFFF is the package's root.
        string? PathOf(int i, int depth)
        {
            var e = entries[i];
            string n = Encoding.ASCII.GetString(e, 0, e[0x28] & 0x3F);
            if (depth > 32 || n.Length == 0 || n.IndexOfAny(['/', '\\', ':']) >= 0 || n is "." or "..") return null;
            int parent = BinaryPrimitives.ReadUInt16BigEndian(e.AsSpan(0x32));
            if (parent == 0xFFFF) return n;
            return parent < entries.Count && PathOf(parent, depth + 1) is { } up ? Path.Combine(up, n) : null;
        }

        string root = Path.Combine(dir, FolderName(name));
        int files = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (PathOf(i, 0) is not { } rel) continue;
            string target = Path.Combine(root, rel);
            if ((e[0x28] & 0x80) != 0) { Directory.CreateDirectory(target); continue; }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            bool consecutive = (e[0x28] & 0x40) != 0;
            long block = Int24Le(e, 0x2F);
            long left = BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(0x34));
            using (var o = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                for (; left > 0; block = consecutive ? block + 1 : Next(block))
                {
                    int n = (int)Math.Min(Block, left);
                    o.Write(Read(fs, first + Raw(block) * Block, n));
                    left -= n;
                    progress(n);
                }
            files++;
        }

        // What Disc2.Status reads: the licenses make it count as installed, the title names it.
        File.WriteAllBytes(root + ".license", header[Licenses..(Licenses + 0x100)]);
        string title = Encoding.BigEndianUnicode.GetString(header, DisplayName, 0x80).Split('\0')[0];
        File.WriteAllBytes(root + ".title", Encoding.Unicode.GetBytes(title));
        return files;
    }

    static long Int24Le(byte[] b, int at) => b[at] | b[at + 1] << 8 | b[at + 2] << 16;

    static byte[] Read(Stream fs, long at, int count)
    {
        var buf = new byte[count];
        fs.Seek(at, SeekOrigin.Begin);
        fs.ReadExactly(buf);
        return buf;
    }
}
