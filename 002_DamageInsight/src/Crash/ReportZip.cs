using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DamageInsight.Crash
{
    /// <summary>One file of a report zip: bytes of its own, or a file read from <see cref="From"/> on.</summary>
    public sealed class ZipPart
    {
        /// <summary>The path inside the zip ("BepInEx/LogOutput.log").</summary>
        public string Name = "";
        public byte[] Data;
        public string Path;
        /// <summary>The byte of the file to start at (a co-op run's part of its trace).</summary>
        public long From;
        /// <summary>Left out first when the zip is too big.</summary>
        public bool Optional;
        /// <summary>May lose its beginning when the zip is too big (its end, the newest lines, is kept).</summary>
        public bool Cuttable;
    }

    /// <summary>
    /// Writes the zips that carry logs to the developer (the bug report bundle, a report's logs, a
    /// co-op run's logs): Steam ids and the account's name are hidden in every file, and a zip
    /// that would be bigger than allowed drops its optional files, then cuts the cuttable ones
    /// from the front.
    /// </summary>
    public static class ReportZip
    {
        /// <summary>The least a cut file keeps, so a cut log still shows its last lines.</summary>
        private const int MinKept = 16 * 1024;

        public static byte[] Build(List<ZipPart> parts, long maxBytes, string userName, DateTime now)
        {
            // Each file is read and masked once; the rounds below only choose how much of it goes in.
            var files = new List<(ZipPart Part, byte[] Data)>();
            foreach (var part in parts)
            {
                byte[] data = Read(part);
                if (data == null) continue;
                LogPrivacy.MaskSteamIds(data);
                files.Add((part, LogPrivacy.MaskUserName(data, userName)));
            }
            var kept = files.ToDictionary(f => f.Part, f => (long)f.Data.Length);
            while (true)
            {
                byte[] zip = Write(files, kept, now);
                if (zip.Length <= maxBytes) return zip;
                // The optional files go first, the last one first.
                var optional = files.LastOrDefault(f => f.Part.Optional && kept[f.Part] >= 0);
                if (optional.Part != null)
                {
                    kept[optional.Part] = -1;
                    continue;
                }
                // Then every cuttable file keeps a share that should fit, a tenth less each round.
                var cuttable = files.Where(f => f.Part.Cuttable && kept[f.Part] > MinKept).ToList();
                if (cuttable.Count == 0)
                    throw new InvalidOperationException($"the logs do not fit in {maxBytes / 1024} KB");
                double share = Math.Min(0.9, 0.9 * maxBytes / zip.Length);
                foreach (var f in cuttable) kept[f.Part] = Math.Max(MinKept, (long)(kept[f.Part] * share));
            }
        }

        /// <summary>The files of a folder that match the pattern, the newest first; none when the folder is missing.</summary>
        public static List<string> Newest(string folder, string pattern, int count)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new List<string>();
            return new DirectoryInfo(folder).GetFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Take(Math.Max(0, count)).Select(f => f.FullName).ToList();
        }

        /// <summary>A copy of the part's bytes, or null when its file is gone or unreadable.</summary>
        private static byte[] Read(ZipPart part)
        {
            if (part.Data != null) return (byte[])part.Data.Clone();
            if (string.IsNullOrEmpty(part.Path)) return null;
            try
            {
                // The game and BepInEx keep their logs open for writing.
                using (var stream = new FileStream(part.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long from = Math.Max(0, Math.Min(part.From, stream.Length));
                    stream.Seek(from, SeekOrigin.Begin);
                    var data = new byte[stream.Length - from];
                    int read = 0, n;
                    while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0) read += n;
                    return read == data.Length ? data : data.Take(read).ToArray();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>The zip with each file's last <c>kept</c> bytes (all of it when whole, none when -1).</summary>
        private static byte[] Write(List<(ZipPart Part, byte[] Data)> files, Dictionary<ZipPart, long> kept, DateTime now)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var (part, data) in files)
                    {
                        long keep = kept[part];
                        if (keep < 0) continue;
                        var entry = zip.CreateEntry(part.Name.Replace('\\', '/'), CompressionLevel.Optimal);
                        entry.LastWriteTime = new DateTimeOffset(now);
                        using (var stream = entry.Open())
                        {
                            if (keep < data.Length)
                            {
                                byte[] note = Encoding.UTF8.GetBytes($"(cut to fit the zip: the first {data.Length - keep} bytes are left out)\n");
                                stream.Write(note, 0, note.Length);
                            }
                            stream.Write(data, (int)(data.Length - keep), (int)keep);
                        }
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
