/*
 * Turns a zip archive held in memory into a list of paths with their bytes. Read scans backwards
 * for the end-of-directory record, walks each directory entry, and follows it to its local header
 * to find where the data starts. Stored data is copied out by Slice and deflated data is unpacked
 * by Inflate. Offsets taken from the archive are checked against the array length before they are
 * read, and a mismatch throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DamageInsight.Mods
{
    /// <summary>A zip read by hand - two formats (stored and deflate) cover what Thunderstore packages use.
    /// The directory is found by searching backwards from the end, past any comment.</summary>
    public static class ZipReader
    {
        private const uint EndOfDirectory = 0x06054b50;
        private const uint DirectoryEntry = 0x02014b50;
        private const uint LocalHeader = 0x04034b50;

        public sealed class Entry
        {
            public string Path = "";
            public byte[] Data = Array.Empty<byte>();
            public bool IsFolder => Path.EndsWith("/", StringComparison.Ordinal);
        }

        public static List<Entry> Read(byte[] zip)
        {
            // 22 bytes is the end-of-directory record with an empty comment, the smallest a zip
            // can be.
            if (zip == null || zip.Length < 22) throw new InvalidDataException("not a zip");
            // The directory sits at the end with up to 65 KB of comment behind it
            int end = -1;
            // The scan starts at the last place a 22-byte record fits and goes back at most 65535
            // bytes, the longest comment a 16-bit length allows; the match nearest the end wins.
            for (int i = zip.Length - 22; i >= Math.Max(0, zip.Length - 22 - 65535); i--)
                if (U32(zip, i) == EndOfDirectory) { end = i; break; }
            if (end < 0) throw new InvalidDataException("not a zip (no directory)");
            int count = U16(zip, end + 10);
            int at = (int)U32(zip, end + 16);
            var entries = new List<Entry>(count);
            for (int i = 0; i < count; i++)
            {
                // 46 bytes is the fixed part of a directory entry, so this keeps every fixed field
                // of it inside the array.
                if (at < 0 || at > zip.Length - 46 || U32(zip, at) != DirectoryEntry) throw new InvalidDataException("broken zip directory");
                int method = U16(zip, at + 10), packed = (int)U32(zip, at + 20), size = (int)U32(zip, at + 24);
                int nameLength = U16(zip, at + 28), extraLength = U16(zip, at + 30), commentLength = U16(zip, at + 32);
                int offset = (int)U32(zip, at + 42);
                // Sizes or offsets above int.MaxValue turn negative in the casts above and are
                // rejected here.
                if (packed < 0 || size < 0 || offset < 0 || nameLength > zip.Length - at - 46) throw new InvalidDataException("broken zip directory");
                string path = Encoding.UTF8.GetString(zip, at + 46, nameLength).Replace('\\', '/');
                // A bad extra or comment length is caught by the bounds check at the top of the
                // next turn.
                at += 46 + nameLength + extraLength + commentLength;
                if (offset > zip.Length - 30 || U32(zip, offset) != LocalHeader) throw new InvalidDataException("broken zip entry " + path);
                // The local header carries its own name and extra lengths, which may differ from
                // the directory's: offset 0, name 9, extra 0 puts data at 39.
                int data = offset + 30 + U16(zip, offset + 26) + U16(zip, offset + 28);
                // Written as subtractions so that large values cannot overflow the sum.
                if (data > zip.Length || packed > zip.Length - data) throw new InvalidDataException("cut zip entry " + path);
                var entry = new Entry { Path = path };
                if (!entry.IsFolder)
                    entry.Data = method switch
                    {
                        0 => Slice(zip, data, packed),
                        8 => Inflate(zip, data, packed, size),
                        _ => throw new InvalidDataException(string.Format("{0}: zip method {1} not supported", path, (object)method))
                    };
                entries.Add(entry);
            }
            return entries;
        }

        private static byte[] Inflate(byte[] zip, int offset, int packed, int size)
        {
            using var input = new MemoryStream(zip, offset, packed, false);
            using var stream = new DeflateStream(input, CompressionMode.Decompress);
            // The output grows with what the stream really yields rather than with the size the directory claims
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int at = 0;
            // Output stops at the size the directory claims, and a stream that ends sooner throws.
            while (at < size)
            {
                int length = stream.Read(buffer, 0, Math.Min(buffer.Length, size - at));
                if (length <= 0) throw new InvalidDataException("cut deflate data");
                output.Write(buffer, 0, length);
                at += length;
            }
            return output.ToArray();
        }

        private static byte[] Slice(byte[] zip, int offset, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(zip, offset, result, 0, length);
            return result;
        }

        private static int U16(byte[] b, int i) => b[i] | b[i + 1] << 8;
        private static uint U32(byte[] b, int i) => (uint)(b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24);
    }
}
