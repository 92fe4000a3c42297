using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using DamageInsight.Coop;
using DamageInsight.Tools;
using UnityEngine;

namespace DamageInsight.Crash
{
    /// <summary>
    /// The player side: one zip with every log, config and recent coop trace of this session, and the
    /// issue page it opens with a filled-in template.
    /// </summary>
    internal static class BugReport
    {
        public const string IssuePage = "https://issues.example/SkulInsight_QoL/issues/new";
        /// <summary>
        /// 24 &lt;&lt; 20 is 25,165,824 bytes (24 MiB), the cap passed to the zip builder.
        /// </summary>
        private const long MaxZipBytes = 24 << 20;
        private const int KeepReports = 5;
        /// <summary>The issue is filled from the URL, so the prefilled text is kept short. The text is
        /// meant as a first sentence; the zip carries the detail.</summary>
        private const int PrefillMax = 1500;

        public static string Folder => ModData.Folder("BugReports");

        /// <summary>Zips the session's logs and opens the report page. Returns the zip, or null when it
        /// could not be written - the issue still opens then, with its log-attach template. On failure
        /// <paramref name="problem"/> says why.</summary>
        public static string MakeAndOpen(bool openIssue, out string problem, ReportForm form = null)
        {
            problem = null;
            string file;
            try
            {
                file = Make();
            }
            catch (Exception e)
            {
                problem = e.Message;
                Plugin.Log.LogWarning("bug report: the zip could not be written: " + e);
                file = null;
            }

            try
            {
                // The folder is created here too, because Make may have thrown before creating it.
                Directory.CreateDirectory(Folder);
                Application.OpenURL(PlatformPaths.FolderUrl(Folder, PlatformPaths.IsWindows));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("bug report: the folder did not open: " + e.Message);
            }

            // The issue opens even without a zip; a null name switches the body to manual attach
            // instructions.
            if (openIssue) Application.OpenURL(IssueUrl(file != null ? Path.GetFileName(file) : null, form));
            return file;
        }

        /// <summary>Writes a report and notes the result in the coop trace.</summary>
        internal static void MakeForTest()
        {
            try
            {
                string file = Make();
                CoopTrace.Write("bug-report", CoopWorld.CurrentRoom(), -1, Path.GetFileName(file), file,
                    new FileInfo(file).Length, double.NaN, double.NaN, -1);
            }
            catch (Exception e)
            {
                // A failure is recorded in the trace instead of being rethrown.
                CoopTrace.Write("bug-report", CoopWorld.CurrentRoom(), -1, null, "failed: " + e.Message,
                    double.NaN, double.NaN, double.NaN, -1);
            }
        }

        public static string IssueUrl(string zipName, ReportForm form = null)
        {
            string coop = CoopState();
            string title = (coop.Length > 0 ? "[Co-op] " : "") + (form != null ? ReportPayload.Clean(form.Title, false) : "");

            var body = new StringBuilder();
            // What the player has already written goes first, so nobody is asked the same thing twice.
            string text = form != null ? ReportPayload.Clean(form.Text, true) : "";
            if (text.Length > 0)
                body.AppendLine(text.Length > PrefillMax ? text.Substring(0, PrefillMax) + " [...]" : text).AppendLine();
            else
            {
                body.AppendLine("**What happened?** (or: what is your idea?)").AppendLine().AppendLine();
                body.AppendLine("**What did you expect?**").AppendLine().AppendLine();
                body.AppendLine("**Where** (chapter, room, skulls, what you did just before):").AppendLine().AppendLine();
            }

            body.AppendLine(zipName != null
                ? "**Logs:** the game wrote `" + zipName + "` (its folder opened next to this page): please drag it here."
                : "**Logs:** please attach `BepInEx/LogOutput.log` and the newest files of `BepInEx/DamageInsight/CrashReports`.");
            body.AppendLine().AppendLine("---");
            body.AppendLine("- SkulInsight " + MyPluginInfo.PLUGIN_VERSION + ", Skul " + Application.version);
            body.AppendLine("- System: " + SystemInfo.operatingSystem);
            if (coop.Length > 0) body.AppendLine("- Co-op: " + coop);

            // Title and body are escaped separately, so '&', '#' or newlines in the player's text
            // cannot break the query.
            return IssuePage + "?title=" + Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(body.ToString());
        }

        private static string CoopState()
        {
            CoopWorld world = CoopWorld.Current;
            // This covers both a missing world and an inactive one.
            if (world?.Active != true) return "";
            string trace = CoopTrace.BasePath != null ? ", log " + Path.GetFileName(CoopTrace.BasePath) : "";
            return (world.IsHost ? "host" : "client") + trace;
        }

        private static string Make()
        {
            Directory.CreateDirectory(Folder);
            // Prune runs before the write, so the new zip is never counted or deleted.
            Prune();

            // The stamp has one-second resolution, so two reports in the same second share a name
            // and the later write replaces the earlier.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string file = Path.Combine(Folder, "SkulInsight-report-" + stamp + ".zip");

            byte[] zip = ReportZip.Build(Parts(), MaxZipBytes, Environment.UserName, DateTime.Now);
            File.WriteAllBytes(file, zip);
            Plugin.Log.LogInfo($"bug report: {file} ({zip.Length / 1024} KB)");
            return file;
        }

        /// <summary>Every file the bundle would carry, after any extra parts and a summary. The previous
        /// Unity log and all but the newest coop trace are optional.</summary>
        internal static List<ZipPart> Parts(params ZipPart[] extra)
        {
            // Flush first, so the newest trace on disk holds the latest lines.
            CoopTrace.Flush();
            string bepin = Paths.BepInExRootPath;
            var parts = new List<ZipPart>(extra);
            Add(Path.Combine(bepin, "LogOutput.log"), "BepInEx");
            string current = Application.consoleLogPath;
            Add(current, "Unity");
            // The previous log is looked for only next to a known current log. A null directory
            // falls back to a bare file name.
            if (!string.IsNullOrEmpty(current))
                Add(Path.Combine(Path.GetDirectoryName(current) ?? "", "Player-prev.log"), "Unity", optional: true);
            // The config is marked not cuttable.
            Add(Path.Combine(Paths.ConfigPath, "midetro.skulinsight_qol.cfg"), "config", cuttable: false);

            foreach (string file in ReportZip.Newest(CrashReporter.Folder, "*.txt", 4))
                Add(file, "SessionReports");
            List<string> traces = ReportZip.Newest(ModData.Folder("CoopTrace"), "*.jsonl", 2);
            for (int i = 0; i < traces.Count; i++)
                Add(traces[i], "CoopTrace", optional: i > 0);

            string summary = Summary(parts.Where(p => p.Path != null).Select(p => p.Name).ToList());
            // The summary sits after the caller's extra parts and before the gathered files. It is
            // built last so its file list can name them; parts without a Path are left out of that
            // list.
            parts.Insert(extra.Length, new ZipPart { Name = "report.txt", Data = Encoding.UTF8.GetBytes(summary) });

            return parts;

            void Add(string file, string into, bool optional = false, bool cuttable = true)
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                    parts.Add(new ZipPart { Name = into + "/" + Path.GetFileName(file), Path = file, Optional = optional, Cuttable = cuttable });
            }
        }

        private static string Summary(List<string> files)
        {
            var text = new StringBuilder();
            text.AppendLine("SkulInsight bug report, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.Append(CrashReporter.Header());
            string coop = CoopState();
            text.AppendLine("Co-op: " + (coop.Length > 0 ? coop : "not in a session"));
            text.AppendLine("Mods: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(p => p.Metadata.Name + " " + p.Metadata.Version?.ToString())));
            text.AppendLine("Co-op setup: " + CoopConflicts.Summary);
            text.AppendLine("Files: " + string.Join(", ", files));
            return text.ToString();
        }

        /// <summary>Keeps the newest reports only; the one about to be written makes up the last slot.</summary>
        private static void Prune()
        {
            // Skip(KeepReports - 1) assumes newest-first order. With seven old zips, four stay and
            // three go, so the one written next makes five. A failed delete is ignored so it
            // cannot stop the report.
            foreach (string file in ReportZip.Newest(Folder, "SkulInsight-report-*.zip", int.MaxValue).Skip(KeepReports - 1))
                try { File.Delete(file); } catch (Exception)
                {
                }
        }
    }
}
