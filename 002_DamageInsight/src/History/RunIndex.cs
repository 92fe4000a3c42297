using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DamageInsight.Describe;

namespace DamageInsight.History
{
    /// The index file: one <see cref="RunRecord.Summary"/> per finished run, so listing and filtering
    /// never touch the big per-run files. Written sorted newest-first and swapped in atomically;
    /// reading one is tolerant, because a hand edit or a stale write must never lose the history.
    public static class RunIndex
    {
        public const string FileName = "index.json";
        /// Layout version.
        public const int Format = 2;

        /// The whole index file. Runs separated the same way the detail files are, so one bad run
        /// never costs the rest of the list.
        public static string ToJson(IEnumerable<RunRecord> summaries)
        {
            return "{\"format\":" + Format + ",\"runs\":[\n"
                + string.Join(",\n", summaries.Select(s => s.ToJson().Trim())) + "\n]}\n";
        }

        /// Parse an index, skipping entries that are not objects. A missing or older-format index
        /// returns nothing, so the caller rebuilds from the run files.
        public static List<RunRecord> FromJson(string json)
        {
            var runs = new List<RunRecord>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return runs;
            }
            try
            {
                var root = GearDoc.ParseNode(json);
                // An absent format reads as zero, so a file without it counts as older and yields
                // an empty list.
                if (root.Num("format", 0) < Format)
                {
                    return runs;
                }
                foreach (var node in root.List("runs"))
                {
                    var run = RunRecord.FromNode(node);
                    if (run != null)
                    {
                        runs.Add(run);
                    }
                }
            }
            catch (Exception)
            {
                // A parse failure partway through discards runs already read, so a damaged index
                // is rebuilt whole rather than half-used.
                runs.Clear();
            }
            return runs;
        }

        /// Ids of the run files on disk, apart from the index itself.
        public static List<string> FileIds(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(id => !id.Equals(Path.GetFileNameWithoutExtension(FileName), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// The stored index with the files on disk brought in line both ways: records for deleted
        /// files are dropped, and files the index never heard of are picked up. That second step is
        /// what cleans up after a crash between the detail file and the index write. Anything changed
        /// is written back, so a healthy folder loads the index without parsing a single run file.
        public static List<RunRecord> Load(string folder, out bool changed)
        {
            var path = Path.Combine(folder, FileName);
            var index = File.Exists(path) ? FromJson(File.ReadAllText(path, Encoding.UTF8)) : new List<RunRecord>();
            var files = new HashSet<string>(FileIds(folder), StringComparer.OrdinalIgnoreCase);
            var known = new HashSet<string>(index.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
            // Compares ids case-insensitively, so a record whose id differs from its file name
            // only in case is kept.
            changed = index.RemoveAll(r => !files.Contains(r.Id)) > 0;
            foreach (var id in files.Where(id => !known.Contains(id)))
            {
                try
                {
                    var run = RunRecord.FromJson(File.ReadAllText(Path.Combine(folder, id + ".json"), Encoding.UTF8));
                    if (run != null)
                    {
                        index.Add(run.Summary());
                        changed = true;
                    }
                }
                catch (Exception)
                {
                    // An unreadable run file is left for the next rebuild rather than invented.
                }
            }
            // New runs were appended unsorted above, so the list is re-sorted before it is saved
            // or returned.
            index = Sorted(index);
            if (changed)
            {
                Save(folder, index);
            }
            return index;
        }

        public static void Save(string folder, IEnumerable<RunRecord> index)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, FileName);
            var tmp = path + ".tmp";
            // Written to a side file first; a crash mid-write leaves the old index intact, and the
            // side file is not picked up as a run because its extension is ".tmp".
            File.WriteAllText(tmp, ToJson(index), new UTF8Encoding(false));
            // File.Move fails when the target exists on this framework, so the old index is
            // deleted first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmp, path);
        }

        /// Replace any record with the same id and keep the index sorted.
        public static List<RunRecord> Upsert(List<RunRecord> index, RunRecord run)
        {
            // Id match here is exact and case-sensitive, unlike the disk sync in Load.
            index.RemoveAll(r => r.Id == run.Id);
            index.Add(run.Summary());
            return Sorted(index);
        }

        /// The full runs that have fallen past the retention cap and may be reduced to summaries.
        /// Favourites never shrink, whatever their age.
        public static List<string> ToShrink(IEnumerable<RunRecord> runs, int keepFull)
        {
            // Age order is applied before skipping, so the cap counts the newest runs with a known
            // result, favourites and already-shrunk runs included; with keepFull 20 and 25 such
            // runs, only the five oldest are candidates, and favourites or shrunk ones among them
            // are then dropped. A negative cap acts as zero.
            return Sorted(runs)
                .Where(r => r.Result != RunResult.Unknown)
                .Skip(Math.Max(0, keepFull))
                .Where(r => !r.Favourite && !r.Shrunk)
                .Select(r => r.Id)
                .ToList();
        }

        public static List<RunRecord> Sorted(IEnumerable<RunRecord> runs)
        {
            // Id breaks ties between runs with the same start time, making the order deterministic
            // across loads.
            return runs.OrderByDescending(r => r.Started).ThenByDescending(r => r.Id, StringComparer.Ordinal).ToList();
        }
    }
}
