/*
 * Drives the Co-op window through a fixed script in one test copy, one step per frame at most.
 * Update waits for an active session with enough players and a loaded room, opens the window and
 * notes the time. From then on it compares the elapsed unscaled time with each step's offset in
 * order. A step meant for the other role is passed over, so host and client walk the same list in
 * step. Each step that runs is followed by Report, which logs every roster slot's note as this
 * copy sees it.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Social;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.UI;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Inside a launcher test copy, opens the Co-op window once the session is
    /// active and the room has loaded, then plays a timed script of presses,
    /// dialogs, chat lines and stickers, taking pictures and logging the
    /// players' notes after each step.
    /// </summary>
    internal sealed class CoopWindowTest : MonoBehaviour
    {
        // Seconds after the window opened, who acts, and what.
        private static readonly (float at, string who, string what)[] Steps = {
            (3f,  "client",    "up"),
            (6f,  "both",      "shot 1-request"),
            (8f,  "client",    "ok"),
            (11f, "both",      "shot 2-ok"),
            (13f, "host",      "up"),
            (17f, "both",      "shot 3-raised"),
            (18f, "client",    "down"),
            (21f, "both",      "shot 4-less"),
            (22f, "both",      "notice"),
            (24f, "both",      "shot 5-notice"),
            (25f, "client",    "update"),
            (27f, "client",    "shot 6-update"),
            (29f, "host",      "report"),
            (29f, "client",    "runlogs"),
            (32f, "both",      "shot 7-forms"),
            (33f, "host",      "balance"),
            (36f, "both",      "shot 8-balance"),
            (37f, "both",      "survey"),
            (40f, "both",      "shot 9-survey"),
            (41f, "both",      "close"),
            (41.5f, "both",    "open"),
            (43f, "both",      "shot 10-rows"),
            (44f, "both",      "close"),
            // The chat and the stickers send real lines and emotes.
            (44.5f, "host",    "chat-send"),
            (45.5f, "client",  "chat-send"),
            (47f, "both",      "shot 11-chat-real"),
            (48f, "both",      "chat-lines"),
            (50f, "both",      "shot 12-chat-scripts"),
            (51f, "both",      "chat-close"),
            (52f, "both",      "wheel"),
            (54f, "both",      "shot 13-wheel"),
            (55f, "host",      "sticker"),
            (55.5f, "client",  "sticker"),
            (56.3f, "both",    "shot 14-stickers"),
            (58f, "host",      "strip"),
            (59f, "host",      "shot 15-strip"),
            (60f, "host",      "strip-off"),
            (61f, "client",    "blocklist"),
            (63f, "client",    "shot 16-blocklist"),
            (64f, "client",    "blocklist-off")
        };

        /// <summary>
        /// Below zero until the window opens; after that it is the unscaled time every step offset
        /// is counted from.
        /// </summary>
        private float _start = -1f;
        /// <summary>
        /// Index of the next step; it also advances past the other role's steps, and once it
        /// reaches Steps.Length Update does nothing.
        /// </summary>
        private int _step;

        private void Awake()
        {
            // Set in Awake, so the window already knows it is under test before the first Update
            // can open it.
            CoopWindow.LauncherTest = true;
        }

        private void Update()
        {
            Guard.Run("Co-op window test", () =>
            {
                var session = CoopRuntime.Instance?.Session;
                if (session == null || session.State != SessionState.Active || _step >= Steps.Length)
                {
                    return;
                }
                if (_start < 0)
                {
                    // Waits until the roster holds at least the number of players the launch
                    // expects. The frame that opens the window runs no step, so the first step can
                    // come one frame later at the earliest.
                    if (session.Roster.Count < CoopLaunch.Current.AutoRunPlayers || !(CoopWorld.Current?.RoomLoaded ?? false))
                    {
                        return;
                    }
                    // Unscaled time, so the script keeps its pace when the game's time scale
                    // changes.
                    _start = Time.unscaledTime;
                    CoopWindow.Open();
                    Plugin.Log.LogInfo("[CoopTest] window test: the Co-op window is open");
                    return;
                }
                var (offset, who, what) = Steps[_step];
                if (Time.unscaledTime - _start < offset)
                {
                    return;
                }
                // Steps with the same offset, such as the host's "report" and the client's
                // "runlogs" at 29 s, run on consecutive frames, one per frame.
                _step++;
                string mine = session.IsHost ? "host" : "client";
                if (who != "both" && who != mine)
                {
                    return;
                }
                // "shot 1-request" becomes the tag "window-1-request"; the "shot " prefix is five
                // characters. If a picture is still being written, Extra drops this one.
                if (what.StartsWith("shot "))
                {
                    CoopShots.Extra("window-" + what.Substring(5));
                }
                else if (what == "runlogs")
                {
                    Crash.RunLogs.TestAsk();
                }
                else if (what == "balance")
                {
                    Plugin.CoopBalanceMode.Value = Rules.BalanceModes.Step(Plugin.CoopBalanceMode.Value, 1);
                }
                else if (what == "survey")
                {
                    Crash.BalanceSurvey.TestShow();
                }
                else if (what == "close")
                {
                    // "close" dismisses every test dialog the script can open before the window
                    // handles Back, so each pass leaves no dialog behind.
                    Crash.BalanceSurvey.TestClose();
                    Crash.RunLogs.TestCloseAsk();
                    ReportWindow.TestClose();
                    UpdateNotice.TestClose();
                    CoopWindow.HandleBack();
                }
                else if (what == "open")
                {
                    CoopWindow.Open();
                }
                else if (what == "chat-send")
                {
                    var soc = CoopSocial.Current;
                    // SendChat's return is read as the reason the line was not sent, with null
                    // meaning sent. The client's line mixes Korean, Chinese and Latin text.
                    string whyNotSent = soc == null ? "no social" : soc.SendChat(session.IsHost ? "hello from the host!" : "안녕! 你好 from the client");
                    Plugin.Log.LogInfo("[CoopTest] window test: chat line " + (whyNotSent == null ? "sent" : "not sent: " + whyNotSent));
                }
                else if (what == "chat-lines")
                {
                    CoopChat.TestLines();
                }
                else if (what == "chat-close")
                {
                    CoopChat.TestClose();
                }
                else if (what == "wheel")
                {
                    StickerWheel.TestOpen(session.IsHost ? 2 : 6);
                }
                else if (what == "strip" || what == "strip-off")
                {
                    // One flag serves both steps: "strip" shows the queue strip, "strip-off" hides
                    // it.
                    QueueStrip.TestShown = what == "strip";
                }
                else if (what == "blocklist")
                {
                    // A temporary block list with two entries, beside the players.
                    BlockList.PathOverride = Path.Combine(Path.GetTempPath(), "skulinsight_test_blocked.txt");
                    // Deleting any leftover file and reloading makes the list hold only the two
                    // entries added below.
                    System.IO.File.Delete(BlockList.PathOverride);
                    BlockList.Reload();
                    BlockList.Add(SocialRules.PlayerKey(76561198000000101UL), "Rude Player");
                    BlockList.Add(SocialRules.PlayerKey(76561198000000102UL), "名字很长的玩家");
                    // The window is opened again before the blocked list is shown.
                    CoopWindow.Open();
                    CoopWindow.TestShowBlocked(true);
                }
                else if (what == "blocklist-off")
                {
                    CoopWindow.TestShowBlocked(false);
                    // The temporary file is removed and the override cleared before reloading, so
                    // the list is read again from its usual place.
                    System.IO.File.Delete(BlockList.PathOverride);
                    BlockList.PathOverride = null;
                    BlockList.Reload();
                }
                else if (what == "sticker")
                {
                    StickerWheel.TestSend(session.IsHost ? 0 : 7);
                }
                else if (what == "report")
                {
                    ReportWindow.TestShow();
                }
                else if (what == "update")
                {
                    UpdateNotice.TestShow("0.17.9");
                }
                else if (what == "notice")
                {
                    // A line for everyone, to check how the text lays out.
                    CoopWindow.TestMatchInfo = Loc.T("Couldn't match with the players searching now: your mod lists differ. Consider running only BepInEx and SkulInsight QoL.");
                }
                else
                {
                    // Every other step is a press: "up" gives 1, "down" gives -1, and "ok" or any
                    // unknown name gives 0.
                    CoopWindow.TestPress(what == "up" ? 1 : what == "down" ? -1 : 0);
                }
                // Runs after every step this copy performs, pictures included, so each action is
                // followed by one log line.
                Report(session, what);
            });
        }

        private static void Report(CoopSession session, string what)
        {
            var notes = CoopPlayerNotes.Current;
            if (notes == null)
            {
                // Without the notes object, only the step name is logged.
                Plugin.Log.LogWarning($"[CoopTest] window test: {what}: no notes");
                return;
            }
            var roster = session.Roster.Select(p => p.Slot).ToList();
            // Which slots have the least progress, worked out from the local slot's point of view.
            var least = notes.Notes.LeastProgress(roster, session.LocalSlot);
            string rows = string.Join("; ", session.Roster.Select(p =>
            {
                var note = notes.Notes.NoteOf(p.Slot, session.LocalSlot);
                // Each row reads like "slot 0 host: cleared …, request …, ok …, voted on …", or
                // "no note" when that slot has none.
                string line = $"slot {p.Slot} {(p.IsHost ? "host" : "client")}: " +
                    (note.HasValue ? $"cleared {note.Value.ClearedLevel}, request {notes.Notes.RequestOf(p.Slot, session.LocalSlot)}, ok {notes.Notes.IsOk(p.Slot, session.LocalSlot)}, voted on {note.Value.VotedOn}" : "no note");
                return line + (least.Contains(p.Slot) ? ", least progress" : "");
            }));
            // One line per step: the host value, the chat line count, then every slot's row
            // separated by semicolons.
            Plugin.Log.LogInfo($"[CoopTest] window test: {what}: host value {notes.Notes.HostValue}; chat lines {CoopChat.LineCount}; {rows}");
        }
    }
}
