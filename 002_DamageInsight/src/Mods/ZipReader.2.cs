using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DamageInsight.Mods {
    /// <summary>Reads a zip's entry list out of an in-memory buffer.
    ///
    /// The end-of-directory record leads to the central directory, and each entry's data is found
    /// through its local header. Only stored and deflated entries are supported.</summary>
    public static class ZipReader {

        /// <summary>One entry: its path inside the archive and its contents.</summary>
        public sealed class Entry {
            public string Path = "";
            public byte[] Data = System.Array.Empty<byte>();

            /// <summary>Archive folders carry no content.</summary>
            public bool IsFolder => Path.EndsWith("/", StringComparison.Ordinal);
        }

        const uint EndOfDirectory = 0x06054b50, DirectoryEntry = 0x02014b50, LocalHeader = 0x04034b50;

        /// <summary>Reads every entry of a zip, or throws <see cref="InvalidDataException"/> for one that
        /// is not readable as a zip. Folders are included with empty data.</summary>
        public static List<Entry> Read(byte[] zip) {
            // 22 bytes is the size of an end-of-directory record with an empty comment, the
            // smallest possible zip.
            if (zip == null || zip.Length < 22) throw new InvalidDataException("not a zip");
            // The end-of-directory record sits at the end, behind an optional comment of up to 65535
            // bytes; finding it means scanning backwards from the latest place it could start.
            int eocd = -1;
            // For a 100-byte buffer this checks offsets 78 down to 0; the first match from the end
            // wins.
            for (int i = zip.Length - 22; i >= Math.Max(0, zip.Length - 22 - 65535); i--)
                if (U32(zip, i) == EndOfDirectory) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("not a zip (no directory)");
            // Offset 10 holds the total entry count and offset 16 the directory's start.
            int count = U16(zip, eocd + 10);
            int at = (int)U32(zip, eocd + 16);
            var entries = new List<Entry>(count);
            for (int i = 0; i < count; i++) {
                // 46 is the fixed size of a central directory record before its name, extra and
                // comment.
                if (at < 0 || at > zip.Length - 46 || U32(zip, at) != DirectoryEntry)
                    throw new InvalidDataException("broken zip directory");
                int method = U16(zip, at + 10);
                int packed = (int)U32(zip, at + 20);
                int size = (int)U32(zip, at + 24);
                int nameLength = U16(zip, at + 28);
                int extraLength = U16(zip, at + 30);
                int commentLength = U16(zip, at + 32);
                // Sizes or offsets above int.MaxValue turn negative after the cast and are
                // rejected by the checks below.
                int header = (int)U32(zip, at + 42);
                if (nameLength > zip.Length - at - 46)
                    throw new InvalidDataException("broken zip directory");
                // Backslashes become slashes so IsFolder and callers see one separator.
                string path = Encoding.UTF8.GetString(zip, at + 46, nameLength).Replace('\\', '/');
                at += 46 + nameLength + extraLength + commentLength;
                if (packed < 0 || size < 0)
                    throw new InvalidDataException("broken zip entry " + path);
                if (header < 0 || header > zip.Length - 30 || U32(zip, header) != LocalHeader)
                    throw new InvalidDataException("broken zip entry " + path);
                // The local header's own name and extra lengths (offsets 26 and 28) are used
                // because they can differ from the directory's.
                int data = header + 30 + U16(zip, header + 26) + U16(zip, header + 28);
                // Compared by subtraction so a large size cannot overflow the sum.
                if (packed > zip.Length - data) throw new InvalidDataException("cut zip entry " + path);
                var entry = new Entry { Path = path };
                if (!entry.IsFolder) {
                    entry.Data = method switch {
                        0 => Slice(zip, data, packed),
                        8 => Inflate(zip, data, packed, size),
                        _ => throw new InvalidDataException($"{path}: zip method {method} not supported"),
                    };
                }
                entries.Add(entry);
            }
            return entries;
        }

        static byte[] Inflate(byte[] zip, int offset, int packed, int size) {
            // Wraps the entry's packed bytes without copying them, read-only.
            using (var source = new MemoryStream(zip, offset, packed, false))
            using (var inflate = new DeflateStream(source, CompressionMode.Decompress))
            using (var result = new MemoryStream()) {
                var buffer = new byte[81920];
                long filled = 0;
                // Reads stop at the declared size; any extra inflated output is ignored, and a
                // short stream throws.
                while (filled < size) {
                    int read = inflate.Read(buffer, 0, (int)Math.Min(buffer.Length, size - filled));
                    if (read <= 0) throw new InvalidDataException("cut deflate data");
                    result.Write(buffer, 0, read);
                    filled += read;
                }
                return result.ToArray();
            }
        }

        static byte[] Slice(byte[] zip, int offset, int length) {
            var result = new byte[length];
            // The copy keeps entry data from sharing the archive buffer.
            System.Buffer.BlockCopy(zip, offset, result, 0, length);
            return result;
        }

        static int U16(byte[] b, int i) => b[i] | (b[i + 1] << 8);
        /// <summary>
        /// Little-endian; the top byte may set the int's sign bit, which the uint cast keeps as a
        /// plain bit.
        /// </summary>
        static uint U32(byte[] b, int i) => (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
    }
}
