using System.Buffers.Binary;
using System.Text;

namespace FM3Launcher;

/// <summary>
/// Minimal Xbox 360 game-image (XISO/XGD) reader. Only the read path is here:
/// enough to walk the tree and seek to a file's data.
///
/// The volume descriptor sits 32 sectors into the game partition and names the root directory;
/// directories are binary trees of variable-length entries.
/// </summary>
public static class XIso
{
    public sealed record File(string Path, long Offset, uint Size);

    const int Sector = 2048;

    // The volume descriptor sits in the stock XDVDFS location: 32 sectors into the partition. We
    // try the known partition bases of the different disc layouts.
    static readonly long[] Bases = [0, 0x0FD9_0000, 0x0208_0000, 0x1830_0000];
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");

    static bool FindBase(Stream f, out long baseOffset, out (uint Sector, uint Size) root)
    {
        var hdr = new byte[28]; // <magic 20><root sector u32><root size u32>
        foreach (var b in Bases)
        {
            // For example, base 0x0FD9_0000 puts the descriptor at 0x0FDA_0000.
            long at = b + 32 * Sector;
            // Bases beyond the end of a smaller image are skipped instead of read.
            if (at + hdr.Length > f.Length) continue;
            f.Seek(at, SeekOrigin.Begin);
            f.ReadExactly(hdr);
            if (hdr.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                baseOffset = b;
                root = (BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(20)),
                        BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(24)));
                return true;
            }
        }
        baseOffset = 0; root = default; return false;
    }

    /// <summary>Every file in the image with its absolute offset within the stream.</summary>
    public static List<File> Files(Stream f, string name)
    {
        if (!FindBase(f, out long b, out var root))
            throw new InvalidDataException(name + " isn't an Xbox 360 disc image.");
        var files = new List<File>();
        Walk(f, b, root.Sector, root.Size, "", files, 0);
        return files;
    }

    static void Walk(Stream f, long b, uint sector, uint size, string prefix, List<File> files, int depth)
    {
        if (size == 0 || size > 64 << 20 || depth > 32) return;   // sanity: a dir is a few KB
        var dir = new byte[size];
        // The cast to long keeps sector * 2048 from wrapping at 4 GiB as it would in uint
        // arithmetic.
        f.Seek(b + (long)sector * Sector, SeekOrigin.Begin);
        f.ReadExactly(dir);

        var seen = new HashSet<int>();
        void Node(int at)
        {
            // Every entry has a fixed 14-byte header before its name. Offsets already visited are
            // refused, so a looping link cannot recurse forever.
            if (at < 0 || at + 14 > dir.Length || !seen.Add(at)) return;   // guard cycles/truncation
            ushort left = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(at));
            if (left == 0xFFFF) return;                                    // empty directory
            ushort right = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(at + 2));
            uint sec = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(at + 4));
            uint fileSize = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(at + 8));
            byte attr = dir[at + 12];
            int nameLen = dir[at + 13];
            if (at + 14 + nameLen > dir.Length) return;
            string n = Encoding.Latin1.GetString(dir, at + 14, nameLen);
            // Child links count 4-byte units, so a link of 3 points at byte 12. Visiting left,
            // then self, then right keeps names in tree order.
            if (left != 0) Node(left * 4);
            // Empty names, separators and dot entries are skipped so each joined path stays under
            // its prefix.
            if (n.Length > 0 && n.IndexOfAny(['/', '\\', ':']) < 0 && n != ".." && n != ".")
            {
                string name = prefix + n;
                if ((attr & 0x10) != 0) Walk(f, b, sec, fileSize, name + "\\", files, depth + 1);
                else files.Add(new File(name, b + (long)sec * Sector, fileSize));
            }
            if (right != 0) Node(right * 4);
        }
        Node(0);   // the root node is the first entry of its own sector
    }
}
