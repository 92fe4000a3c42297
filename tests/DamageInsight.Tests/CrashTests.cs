/*
 * Tests crash reporting in two places. Inside the started program, one test checks the session
 * report written for an exception caught by Guard, and another sends the bug report form from the
 * Codex to a local server. In this process, the remaining tests drive the error classifier and the
 * report zip builder directly. The program tests change plugin settings and restore them in
 * finally blocks, because the program is shared with other test classes. The zip tests use
 * hard-to-compress data, so the size limit really forces parts to be dropped or cut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DamageInsight.Crash;
using DamageInsight.Mods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static DamageInsight.Tests.StartedProgram;

namespace DamageInsight.Tests
{
    /// <summary>The session's crash report and the report form, in the started program.</summary>
    [Collection("Program")]
    public class CrashTests
    {
        /// <summary>
        /// The started program is shared by the Program collection, so every setting changed here
        /// must be put back.
        /// </summary>
        readonly StartedProgram _program;

        public CrashTests(StartedProgram program)
        {
            _program = program;
        }

        [Fact]
        public void SessionReportHoldsAGuardedStepsExceptionWithItsBlame()
        {
            // The switch's previous value is kept so that the finally block can restore it for the
            // other tests.
            var before = Plugin.CrashReports.Value;
            // The GUID makes the step name unique, so the pattern below can only match this run's
            // entry and never one from an earlier session.
            var where = "Crash test step " + Guid.NewGuid().ToString("N");
            // The settings page's switch; the reporter reads it when the session starts, so the session starts anew.
            Plugin.CrashReports.Value = true;
            try
            {
                // Begin is called after the switch is turned on because the reporter reads the
                // switch when a session starts.
                CrashReporter.Begin(Plugin.Instance.gameObject, Plugin.Instance.Config);
                var path = CrashReporter.CurrentReportPath;
                Assert.Equal(Path.Combine(_program.Game, "BepInEx", "DamageInsight", "CrashReports"), Path.GetDirectoryName(path));

                // The throwing step runs inside Guard.Run, and the five frames give the reporter
                // time to write the entry before the file is read.
                Guard.Run(where, () => throw new InvalidOperationException("the step broke"));
                _program.Frames(5);
                var written = Read(path);
                // The step name goes into the pattern unescaped; it holds only letters, spaces and
                // hex digits, so no character in it acts as a regex operator.
                Assert.Matches(@"ERROR #\d+ \[MOD, caught\] Caught: " + where + ": InvalidOperationException: the step broke", written);
                Assert.Contains(" caught this in its own code (" + where + "); the game went on without that feature.", written);

                // At the end the summary counts it under the mod's own code, caught.
                CrashReporter.Report.End();
                // The file is read again after End, because the summary and the end marker are
                // only written then.
                var ended = Read(path);
                Assert.Contains(SessionReport.EndMarker + " (normal)", ended);
                // The entry must be counted exactly once (x1) in the summary, under the mod's own
                // caught errors.
                Assert.Matches(@"#\d+ \[MOD, caught\] x1", ended);
                Assert.Contains("1 caught: the game went on without that feature", ended);
            }
            finally
            {
                // End is called again here so that the session closes even when an assertion
                // failed before the normal End. The CrashReporter component on the plugin's object
                // is then destroyed, so later tests start without it.
                CrashReporter.Report?.End();
                Plugin.CrashReports.Value = before;
                UnityEngine.Object.Destroy(Plugin.Instance.GetComponent<CrashReporter>());
            }
        }

        [Fact]
        public void ReportFormSentFromTheCodexStandsOnTheServerWithItsLogsZip()
        {
            // The server address and the contact setting are saved first, because the form sends
            // to DailyServer and both settings must be restored afterwards.
            var server = Plugin.DailyServer.Value;
            var contact = Plugin.ReportContact.Value;
            var port = FreePort();
            // The local server listens on a free port, and DailyServer is pointed at it, so the
            // form's request never leaves the machine.
            var listener = Servers.Server.Start("http://127.0.0.1:" + port + "/");
            Plugin.DailyServer.Value = "http://127.0.0.1:" + port;
            var title = "Crash test report " + Guid.NewGuid().ToString("N");
            try
            {
                // K opens the Codex, and the click then opens the report window from inside it.
                _program.Frames(2, "K", "click Report a bug or idea");
                // The form's fields show no text and no placeholder, so no input line reaches them: they are filled here.
                var fields = Canvas("Report window").GetComponentsInChildren<TMP_InputField>();
                fields[0].text = title;
                fields[1].text = "It broke.\nTwice.";
                _program.Frames(1, "click Send");
                // Frames keep running until the drawn screen mentions a ticket, because sending
                // takes real time.
                var screen = WaitFor(() => _program.Frames(5), s => s.Contains("ticket"));
                // The ticket number is taken from the screen and used to look up what the server
                // stored.
                var ticket = Regex.Match(screen, @"ticket (\d+)").Groups[1].Value;

                // The server object is asked directly through Handle, without HTTP, for the stored
                // report and its list of zipped files.
                var kept = Servers.Server.Handle(new Servers.Req { Method = "GET", Path = "/api/reports/" + ticket });
                var report = JsonDocument.Parse(Encoding.UTF8.GetString(kept.Body)).RootElement;
                Assert.Equal(200, kept.Status);
                Assert.Equal(title, report.GetProperty("report").GetProperty("title").GetString());
                Assert.Equal("It broke.\nTwice.", report.GetProperty("report").GetProperty("text").GetString());
                Assert.Equal("bug", report.GetProperty("report").GetProperty("kind").GetString());
                Assert.Equal(MyPluginInfo.PLUGIN_VERSION, report.GetProperty("report").GetProperty("mod").GetString());
                var files = report.GetProperty("files").EnumerateArray().Select(f => f.GetString()).ToList();
                Assert.Contains("report.json", files);
                Assert.Contains("report.txt", files);
                Assert.Contains("BepInEx/LogOutput.log", files);

                _program.Frames(2, "click Close");
            }
            finally
            {
                // K toggles the Codex, so it is pressed only while the Codex is still open,
                // leaving the program in its usual state for the next test.
                if (Codex.CodexWindow.IsOpen)
                    _program.Frames(1, "K");
                Plugin.DailyServer.Value = server;
                Plugin.ReportContact.Value = contact;
                listener.Stop();
            }
            // These checks come after the finally block, so they run only when the test got
            // through, and they show that Close shut both windows.
            Assert.False(UI.ReportWindow.IsOpen);
            Assert.False(Codex.CodexWindow.IsOpen);
        }
    }

    /// <summary>The rules the reports rest on: whose code an error is in, and the logs zip.</summary>
    public class CrashRulesTests
    {
        [Theory]
        // A frame of the mod's own namespace, even below a patched method's frame.
        [InlineData("at (wrapper dynamic-method) Level.Map.DMD<Level.Map::Awake>(Level.Map)\nat DamageInsight.Patches.MapPatch.Postfix () [0x00010] in <abc>:0", Blame.Mod, "DamageInsight.Patches.MapPatch.Postfix ()")]
        // A method that the mod's own Harmony id patches.
        [InlineData("at (wrapper dynamic-method) Level.Map.DMD<Level.Map::Awake>(Level.Map)\nat Level.Chapter.Load ()", Blame.Hooked, "Level.Map::Awake")]
        // A method patched by a mod nobody knows: the walk goes on to one that names its mods.
        [InlineData("at Level.Gate.DMD<Level.Gate::Close>()\nat Level.Door.DMD<Level.Door::Open>()", Blame.OtherMod, "Level.Door::Open (other.mod)")]
        [InlineData("at Level.Gate.DMD<Level.Gate::Close>()\nat Level.Chapter.Load ()", Blame.Hooked, "Level.Gate::Close (patched by a mod; which one isn't known here)")]
        // Another mod's namespace, the nested one before its parent.
        [InlineData("at Level.Door.DMD<Level.Door::Open>()\nat OtherMod.Extra.Feature.Run ()", Blame.OtherMod, "Other Extra: OtherMod.Extra.Feature.Run ()")]
        [InlineData("at Level.Map.Awake () (at Map.cs:12)\nat Level.Chapter.Load ()", Blame.Game, "Level.Map.Awake ()")]
        public void ClassifierBlamesTheMostTellingFrame(string trace, Blame blame, string detail)
        {
            // The plugin's own GUID is given as its Harmony id. The hooks then map each patched
            // method to the ids that patch it: Level.Map::Awake is patched by both another mod and
            // this mod, Level.Door::Open only by other.mod, and Level.Gate::Close has no entry at
            // all.
            var classifier = new ErrorClassifier(MyPluginInfo.PLUGIN_GUID);
            classifier.SetHooks(new[]
            {
                new KeyValuePair<string, IEnumerable<string>>("Level.Map::Awake", new[] { "other.mod", MyPluginInfo.PLUGIN_GUID }),
                new KeyValuePair<string, IEnumerable<string>>("Level.Door::Open", new[] { "other.mod" }),
            });
            // Namespace prefixes are mapped to display names. OtherMod.Extra is listed as well as
            // OtherMod, so the fifth row requires the longer, nested prefix to win.
            classifier.SetOtherMods(new[] { ("OtherMod", "Other"), ("OtherMod.Extra", "Other Extra") });

            // In the third row, Gate::Close names no patching mod, so the expected blame comes
            // from the next frame, Door::Open, patched by other.mod. In the fourth row no later
            // frame names a mod, so the first patched frame is kept as Hooked with a note that the
            // mod is unknown.
            var found = classifier.Classify(trace);

            Assert.Equal(blame, found.Blame);
            Assert.Equal(detail, found.Detail);
        }

        [Fact]
        public void ReportZipDropsOptionalFilesThenCutsLogsFromTheFront()
        {
            // The 300,000-byte log hardly compresses, so on its own it cannot fit under the
            // 100,000-byte limit used below.
            var log = Noise(1, 300_000);
            var parts = new List<ZipPart>
            {
                new ZipPart { Name = "report.json", Data = Encoding.UTF8.GetBytes("{}") },
                new ZipPart { Name = "BepInEx/LogOutput.log", Data = log, Cuttable = true },
                new ZipPart { Name = "Unity/Player-prev.log", Data = Noise(2, 100_000), Optional = true },
            };

            var zip = ReportZip.Build(parts, 100_000, "", DateTime.Now);

            Assert.True(zip.Length <= 100_000);
            var entries = ZipReader.Read(zip);
            // The optional Unity log is gone completely, while report.json stays intact, and the
            // log is kept but cut.
            Assert.Equal(new[] { "report.json", "BepInEx/LogOutput.log" }, entries.Select(e => e.Path));
            var cut = Encoding.ASCII.GetString(entries[1].Data);
            // The cut log begins with a header giving how many bytes were dropped from the front.
            // The rest must be exactly the log's tail from that offset: if the header said 250000,
            // the remainder would be the last 50,000 bytes.
            var kept = Regex.Match(cut, @"^\(cut to fit the zip: the first (\d+) bytes are left out\)\n");
            Assert.True(kept.Success);
            Assert.Equal(Encoding.ASCII.GetString(log, int.Parse(kept.Groups[1].Value), log.Length - int.Parse(kept.Groups[1].Value)), cut.Substring(kept.Length));
            // A single part that is neither optional nor cuttable and still exceeds the limit
            // makes Build throw rather than produce a zip that is too large.
            Assert.Throws<InvalidOperationException>(() => ReportZip.Build(new List<ZipPart>
            {
                new ZipPart { Name = "config.cfg", Data = Noise(3, 300_000) },
            }, 100_000, "", DateTime.Now));
        }

        [Fact]
        public void ZipReaderReadsTheReportZipWithIdsAndUserNameHidden()
        {
            // A fresh temp folder holds the real file that the zip reads from.
            var folder = Path.Combine(Path.GetTempPath(), "di-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var file = Path.Combine(folder, "Player.log");
                // The file holds a line with an account id and a user folder path, placed between
                // a head line and a tail line.
                File.WriteAllText(file, "head\nsteam 76561198012345678 at C:\\Users\\tester\\game;\ntail\n");
                // From = 5 skips the five bytes of the first line and its newline. The backslash
                // in the entry name must come out as a forward slash. The missing gone.log must be
                // left out, while the empty entry is kept.
                var parts = new List<ZipPart>
                {
                    new ZipPart { Name = "Unity\\Player.log", Path = file, From = 5 },
                    new ZipPart { Name = "empty.txt", Data = new byte[0] },
                    new ZipPart { Name = "gone.log", Path = Path.Combine(folder, "gone.log") },
                };

                var entries = ZipReader.Read(ReportZip.Build(parts, 1_000_000, "tester", DateTime.Now));

                Assert.Equal(new[] { "Unity/Player.log", "empty.txt" }, entries.Select(e => e.Path));
                // The expected text keeps only the id's first seven and last four digits, and puts
                // %USERNAME% in place of the user name passed to Build.
                Assert.Equal("steam 7656119xxxxxx5678 at C:\\Users\\%USERNAME%\\game;\ntail\n", Encoding.UTF8.GetString(entries[0].Data));
                Assert.Empty(entries[1].Data);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Text that hardly compresses.</summary>
        static byte[] Noise(int seed, int length)
        {
            // A fixed seed gives the same bytes on every run, so a size-dependent failure can be
            // repeated.
            var random = new System.Random(seed);
            var data = new byte[length];
            for (var i = 0; i < length; i++)
                data[i] = (byte)(i % 80 == 79 ? '\n' : 'a' + random.Next(26));
            return data;
        }
    }
}
