/*
 * Builds, in the current language, the groups and features the settings page draws. Each feature
 * holds rows that wrap a bound config entry with its label, its help text, its allowed steps and a
 * formatter for display. Build calls a small sequence of local helpers: G opens a group, F opens a
 * feature in the last group, and Add attaches a row to the last feature, so the calls must come in
 * that order. At the end, rows whose entry the plugin left unbound are dropped. Button rows carry
 * only an action string, which the page hands back to Run to carry out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DamageInsight.Coop.Rules;
using DamageInsight.Core;
using DamageInsight.Crash;
using DamageInsight.Lang;
using DamageInsight.SaveSlots;

namespace DamageInsight.UI
{
    /// <summary>
    /// The settings page's rows: the features in their groups (what changes the game, what only
    /// shows, helpers, online, general), each with its switch and its settings, and the buttons
    /// the page opens things with.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>
        /// A heading in the page's left column; its features are drawn under it in list order.
        /// </summary>
        public sealed class Group
        {
            public string Name;
            public readonly List<Feature> Features = new List<Feature>();
        }

        /// <summary>
        /// One entry in the left column: its name, the help shown above its settings, an optional
        /// master switch drawn beside the name, and the rows shown on the right when it is picked.
        /// </summary>
        public sealed class Feature
        {
            public string Name;
            public string Help;
            /// <summary>The feature's on/off setting; null for one that is always there.</summary>
            public SettingItem Switch;
            /// <summary>
            /// Rows are kept in the order Add appended them; Build later removes any row whose
            /// entry is null unless it is a button or a heading.
            /// </summary>
            public readonly List<SettingItem> Items = new List<SettingItem>();
        }

        // The save slots' row asks these; SlotSwitcher.ConnectSettingsPage sets them.
        public static Func<int> SlotCount;
        /// <summary>
        /// Turns a slot number into the text the slot row shows for it; the row's steps start at 1.
        /// </summary>
        public static Func<int, string> SlotValue;
        /// <summary>
        /// Given the selected slot, returns the help text for the slot row; while this is null,
        /// that row shows no help.
        /// </summary>
        public static Func<int, string> SlotDetails;

        /// <summary>The slot the save slot buttons act on.</summary>
        private static int SlotPicked => Plugin.SaveSlotSelected?.Value ?? 1;

        /// <summary>Builds the rows in the current language.</summary>
        public static List<Group> Build()
        {
            var groups = new List<Group>();
            // These are the targets of the next F and Add calls, captured by the local functions
            // below, so F must follow a G and Add must follow an F.
            Group group = null;
            Feature feature = null;
            // Appends the group and makes it the current one in a single assignment expression.
            void G(string name) => groups.Add(group = new Group { Name = Loc.T(name) });
            void F(string name, ConfigEntry<bool> on, string help = null)
            {
                // The switch is built from the same untranslated name, so its label and help come
                // through Row. A null entry leaves the feature without a switch, and the page then
                // draws no toggle beside its name.
                feature = new Feature { Name = Loc.T(name), Switch = on != null ? Switch(on, name) : null };
                // Help comes from the explicit text first, then from the switch entry's
                // description, then falls back to empty. For example, F("Codex", null, ...) uses
                // the given text, while F("Rewards", Plugin.RewardsEnabled) uses that entry's
                // description.
                feature.Help = help != null ? Loc.T(help) : feature.Switch?.Help ?? "";
                group.Features.Add(feature);
            }
            void Add(SettingItem item)
            {
                // Each row records, as its section, the translated name of the feature it sits
                // under.
                item.Section = feature.Name;
                feature.Items.Add(item);
            }

            // The calls below fix the page's order: groups, features and rows appear exactly as
            // they are listed here.
            G("Gameplay");
            F("Rewards", Plugin.RewardsEnabled);
            Add(Switch(Plugin.RewardsAchievements, "Achievement bonuses"));
            Add(Switch(Plugin.RewardsCoins, "Coins"));
            // An int choice: stepping right from 5 stays at 5, because Choice sets Wraps to false
            // for int and float entries.
            Add(Choice(Plugin.RewardsCoinsPerSummon, "Coins a summon costs", 1, 2, 3, 4, 5));
            Add(Choice(Plugin.RewardsSummonsPerRun, "Summons per run", 0, 1, 2, 3));
            Add(Choice(Plugin.RewardsAdventurerKills, "Wins over an adventurer for a coin", 1, 2, 3, 4, 5));
            Add(Switch(Plugin.RewardsQuests, "Kill quests"));
            Add(Choice(Plugin.RewardsQuestRuns, "Runs a quest takes", 0.5f, 1f, 2f, 3f, 5f));
            Add(Choice(Plugin.RewardsQuestDarkQuartz, "Dark quartz a quest pays", 0, 5, 10, 20));
            Add(Choice(Plugin.RewardsQuestGold, "Gold a quest pays", 0, 50, 100, 200));
            Add(Switch(Plugin.RewardsActivations, "Inscription activations"));
            Add(Choice(Plugin.RewardsActivationsPerRun, "Activations per run", 0, 1, 2, 3));
            F("Restart room", Plugin.RoomRestartEnabled);
            Add(Key(Plugin.RoomRestartKey, "Key"));

            G("Information");
            F("Damage numbers", Plugin.DescriptionNumbers);
            Add(Switch(Plugin.DescriptionsHoldToShow, "Hold a key to show them"));
            Add(Key(Plugin.DescriptionsHoldKey, "Key"));
            Add(Switch(Plugin.PickupPreview, "Preview in the swap menu"));
            F("Cooldowns", Plugin.CooldownTicker);
            Add(Switch(Plugin.CooldownTickerUnit, "Unit"));
            Add(Percent(Choice(Plugin.CooldownTickerOpacity, "Opacity", 0.2f, 0.4f, 0.6f, 0.8f, 1f)));
            // A feature with no switch, so its help is given here rather than taken from an entry.
            F("Codex", null, "Achievements and the record of your runs (K).");
            Add(Switch(Plugin.AchievementNotice, "Achievement notice"));
            Add(Switch(Plugin.AchievementVeil, "Veil secret achievements"));
            Add(Percent(Choice(Plugin.AchievementSound, "Achievement chime", 0f, 0.25f, 0.5f, 0.75f, 1f)));
            Add(Switch(Plugin.RunHistory, "Run history"));
            Add(Choice(Plugin.RunHistoryKeep, "Runs kept whole", 20, 50, 100, 200, 500));
            F("Heal orbs", Plugin.HealOrbReminder);
            Add(Named(Plugin.HealOrbLookSetting, "Look"));

            G("Helpers");
            F("Clear view", Plugin.ClearViewEnabled);
            Add(Switch(Plugin.ClearViewProjectiles, "Projectiles too"));
            Add(Switch(Plugin.ClearViewOverRun, "Fainter over the run"));
            Add(Switch(Plugin.ClearViewWhenBusy, "Fainter when busy"));
            Add(Percent(Choice(Plugin.ClearViewLowest, "Faintest", 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.8f, 1f)));
            F("Save slots", null, "Keep games side by side; each slot has its own Codex, achievements and rewards.");
            Add(Choice(Plugin.SaveSlotCount, "Save slots", 3, 4, 5));
            // The slot picker and its three buttons appear only once the count and value callbacks
            // are connected and the selected-slot entry exists. Otherwise the feature shows only
            // the slot count.
            if (SlotCount != null && SlotValue != null && Plugin.SaveSlotSelected != null)
            {
                // Created with no fixed steps. StepsProvider gives them as the numbers 1 to
                // SlotCount(), boxed as objects; with three slots that is 1, 2, 3.
                var slot = Choice(Plugin.SaveSlotSelected, "Slot");
                slot.StepsProvider = () => Enumerable.Range(1, SlotCount()).Cast<object>().ToList();
                // Convert.ToInt32 with the invariant culture takes the boxed value whatever
                // numeric type it holds, and SlotValue then turns it into text.
                slot.Formatter = v => SlotValue(Convert.ToInt32(v, CultureInfo.InvariantCulture));
                // The help describes the currently selected slot, which falls back to 1 when the
                // entry is absent. The help is empty when no details callback is set.
                slot.HelpProvider = () => SlotDetails?.Invoke(SlotPicked) ?? "";
                Add(slot);
                // These buttons read SlotPicked when pressed, so they act on the slot currently
                // shown in the row above.
                Add(Button("Play this slot", "Play", "slot-play"));
                Add(Button("Copy your game into this slot", "Copy", "slot-copy"));
                Add(Button("Clear this slot", "Clear", "slot-clear"));
            }
            F("Crash reports", Plugin.CrashReports);
            Add(Switch(Plugin.PerformanceLog, "Frame statistics and stutters"));
            Add(Switch(Plugin.FreezeStack, "Where a freeze was stuck"));
            Add(Switch(Plugin.PerformanceOverlay, "Show FPS"));
            Add(Button("Crash reports folder", "Open", "crash-folder"));
            F("Report a bug or idea", null, "A form that sends a bug or an idea to the developer.");
            Add(Button("Report a bug or idea", "Open", "report"));
            Add(Switch(Plugin.ReportsToServer, "Send to the server"));
            Add(Switch(Plugin.ReportLogs, "Attach logs"));
            Add(Text(Plugin.ReportContact, "Contact"));

            G("Online");
            F("Daily runs (online)", Plugin.DailyEnabled);
            Add(Text(Plugin.DailyName, "Name"));
            Add(Switch(Plugin.DailyWinnerNames, "Winners' names on adventurers"));
            Add(Text(Plugin.DailyServer, "Server"));
            F("Online co-op (open beta)", Plugin.CoopEnabled);
            Add(Switch(Plugin.CoopMenuButton, "Button in the pause menu"));
            Add(Key(Plugin.CoopWindowKey, "Co-op window key"));
            Add(Choice(Plugin.CoopMaxPlayers, "Players", 2, 3, 4));
            Add(Switch(Plugin.CoopFriendsCanJoin, "Friends can join"));
            Add(Switch(Plugin.CoopSteamFriendButtons, "Steam friend buttons"));
            Add(Switch(Plugin.CoopHearts, "Hearts"));
            Add(Switch(Plugin.CoopConnectionBox, "Connection box"));
            Add(Choice(Plugin.CoopSendRunLogs, "Send run logs", RunLogsChoice.Ask, RunLogsChoice.Yes, RunLogsChoice.No));
            Add(Choice(Plugin.CoopBalanceSurvey, "Balance survey", RunLogsChoice.Ask, RunLogsChoice.Yes, RunLogsChoice.No));
            Add(Switch(Plugin.CoopDetailedLog, "Detailed log"));
            F("Matchmaking", Plugin.CoopMatchmaking);
            // Its steps are the names the entry accepts. This formatter shows them through
            // MatchFoundBox.ModeText rather than a plain translation.
            var runs = Named(Plugin.CoopMatchMode, "Runs");
            runs.Formatter = v => MatchFoundBox.ModeText((string)v, -1);
            Add(runs);
            Add(Choice(Plugin.CoopMaxPing, "Highest ping", 100, 150, 200, 300, 500));
            Add(Switch(Plugin.CoopCanHost, "May host"));
            Add(Switch(Plugin.CoopMatchSameLanguage, "Same language"));
            Add(Switch(Plugin.CoopAutoRequeue, "Search again"));
            Add(Switch(Plugin.CoopQueueStrip, "Search strip"));
            F("Co-op rules", null, "The host's rules for the party.");
            // Headings have no entry but survive Build's final filter; the page draws them as
            // subtitles between rows.
            Add(Heading("Enemy health"));
            Add(Switch(Plugin.CoopEnemyHealthAuto, "Enemy health follows the party"));
            Add(Choice(Plugin.CoopEnemyHealth, "Enemy health (not following)", 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 4.5f));
            var balance = Named(Plugin.CoopBalanceMode, "Balance mode");
            // Random is translated directly; any other value is looked up in BalanceModes, and the
            // name found there is translated.
            balance.Formatter = v => (string)v == BalanceModes.Random ? Loc.T("Random") : Loc.T(BalanceModes.Find((string)v).Name);
            Add(balance);
            Add(Heading("Revives"));
            Add(Choice(Plugin.CoopReviveHoldSeconds, "Revive hold (s)", 0.5f, 1f, 1.5f, 2f, 3f, 5f));
            Add(Choice(Plugin.CoopRevivesPerRoom, "Revives per room", 0, 1, 2, 3, 5));
            Add(Percent(Choice(Plugin.CoopReviveHealth, "Health after a revive", 0.1f, 0.25f, 0.5f, 0.75f, 1f)));
            Add(Percent(Choice(Plugin.CoopRoomClearHealth, "Health after a cleared room", 0.1f, 0.25f, 0.5f, 0.75f, 1f)));
            Add(Percent(Choice(Plugin.CoopReviveSound, "Revive sounds", 0f, 0.25f, 0.5f, 0.75f, 1f)));
            Add(Heading("Doors and rewards"));
            Add(Choice(Plugin.CoopDoorVoteSeconds, "Door vote (s)", 5f, 10f, 15f, 20f, 30f, 60f));
            Add(Switch(Plugin.CoopDoorVoteTakeBack, "Take a vote back"));
            Add(Switch(Plugin.CoopExitVote, "Vote on leaving by the exit"));
            Add(Choice(Plugin.CoopRewardWaitSeconds, "Wait for rewards (s)", 0f, 15f, 30f, 60f, 120f, 300f));
            Add(Switch(Plugin.CoopSceneWaitsForRewards, "Scenes wait for rewards"));
            F("Co-op look", null, "How you and your teammates are drawn.");
            Add(Percent(Choice(Plugin.CoopTeammateOpacity, "Teammates", 0.2f, 0.4f, 0.6f, 0.8f, 1f)));
            Add(Switch(Plugin.CoopTeammateOutline, "Teammates' outline"));
            Add(Switch(Plugin.CoopTeammateScreenEffects, "Teammates' screen effects"));
            Add(Switch(Plugin.CoopOwnOutline, "Your outline"));
            Add(Named(Plugin.CoopOwnColor, "Your colour"));
            Add(Switch(Plugin.CoopOwnArrow, "Your arrow"));
            Add(Switch(Plugin.CoopOwnShotOutline, "Your shots' outline"));
            Add(Switch(Plugin.CoopEnemyShotOutline, "Enemy shots' outline"));
            Add(Switch(Plugin.DamageNumbersTeammates, "Teammates' damage numbers"));
            F("Chat and stickers", null, "Talking with the party and its stickers.");
            Add(Switch(Plugin.CoopChat, "Chat"));
            Add(Key(Plugin.CoopChatKey, "Chat key"));
            Add(Switch(Plugin.CoopStickers, "Sticker wheel"));
            Add(Key(Plugin.CoopStickerKey, "Sticker key"));
            Add(Switch(Plugin.CoopShowStickers, "Others' stickers"));
            F("Connection", null, "Getting unstuck and back into the game.");
            Add(Key(Plugin.CoopUnstuckKey, "Unstuck key"));
            Add(Switch(Plugin.CoopAutoUnstuck, "Unstuck by itself"));
            Add(Switch(Plugin.CoopRejoinAfterCrash, "Rejoin after a crash"));
            Add(Choice(Plugin.CoopProblemSeconds, "Problem after (s)", 2f, 3f, 5f, 8f, 10f));
            Add(Choice(Plugin.CoopDropSeconds, "Drop after (s)", 10f, 20f, 30f, 60f));
            Add(Choice(Plugin.CoopRejoinSeconds, "Rejoin for (s)", 0f, 30f, 60f, 120f, 300f));
            Add(Choice(Plugin.CoopRetrySeconds, "Retry every (s)", 2f, 5f, 10f));

            G("General");
            F("General", null, "The mod itself.");
            // The first step is an empty code, which the formatter shows as the game's own
            // language; after it come the codes listed in Loc.Languages.
            var language = Choice(Plugin.Language, "Language", new[] { "" }.Concat(Loc.Languages.Select(l => l.Code)).ToArray());
            // Shows a code by its language's name, or by the code itself when that name is null.
            language.Formatter = v => (string)v == "" ? Loc.T("The game's") : Loc.Languages.FirstOrDefault(l => l.Code == (string)v).Name ?? (string)v;
            Add(language);
            Add(Switch(Plugin.MenuSoundsEnabled, "Menu sounds"));
            Add(Switch(Plugin.WhatsNewEnabled, "What's new"));
            Add(Switch(Plugin.UpdateNoticeEnabled, "Update notice"));
            Add(Button("Changelog", "Open", "changelog"));
            Add(Button("Mods", "Open", "mods"));

            // A setting the plugin did not bind has no row.
            foreach (var f in groups.SelectMany(g => g.Features))
                f.Items.RemoveAll(i => i.Kind != SettingKind.Button && i.Kind != SettingKind.Heading && i.Entry == null);
            // A feature whose rows were all removed is still returned. The page still lists it,
            // and draws a toggle only if its switch entry is bound.
            return groups;
        }

        /// <summary>Does what a button row names; what there is to tell goes to <paramref name="say"/>.</summary>
        public static void Run(string action, Action closePage, Action<string> say)
        {
            // Unknown actions do nothing. Slot actions use the selected slot: play and clear
            // return a message that is passed to say, while copy is given say itself so it can
            // report on its own.
            switch (action)
            {
                case "changelog": WhatsNew.OpenChangelog(); break;
                case "report": ReportWindow.Open(); break;
                case "mods": ModManagerWindow.Open(); break;
                case "crash-folder": CrashReporter.OpenFolder(); break;
                case "slot-play": say(SlotSwitcher.Switch(SlotPicked, closePage)); break;
                case "slot-clear": say(SlotSwitcher.Clear(SlotPicked)); break;
                case "slot-copy": SlotSwitcher.Copy(SlotPicked, say); break;
            }
        }

        /// <summary>
        /// Every row with an entry starts here. The label is translated, and the help is the
        /// translation of the entry's config description. A null entry gets empty help, and Build's
        /// filter later drops that row.
        /// </summary>
        private static SettingItem Row<T>(SettingKind kind, ConfigEntry<T> entry, string label) => new SettingItem
        {
            Kind = kind,
            Label = Loc.T(label),
            Entry = entry,
            Help = entry != null ? Loc.T(entry.Description.Description) : "",
        };

        /// <summary>
        /// The steps are false, then true. Feature master switches are built here too, and the page
        /// uses their Format for the toggle text.
        /// </summary>
        private static SettingItem Switch(ConfigEntry<bool> entry, string label)
        {
            var item = Row(SettingKind.Switch, entry, label);
            item.Steps.Add(false);
            item.Steps.Add(true);
            item.Formatter = v => (bool)v ? Loc.T("On") : Loc.T("Off");
            return item;
        }

        /// <summary>Steps through the given values; numbers stop at their ends, names go round.</summary>
        private static SettingItem Choice<T>(ConfigEntry<T> entry, string label, params T[] steps)
        {
            var item = Row(SettingKind.Choice, entry, label);
            foreach (var step in steps) item.Steps.Add(step);
            // Only int and float choices stop at their ends. Bool, string, enum and other types
            // wrap, so the run logs choice goes from No back round to Ask.
            item.Wraps = !(typeof(T) == typeof(int) || typeof(T) == typeof(float));
            return item;
        }

        /// <summary>Steps through the names the setting accepts.</summary>
        private static SettingItem Named(ConfigEntry<string> entry, string label)
        {
            // A missing entry, or one without an AcceptableValueList of strings, gives no steps;
            // the page's Step then does nothing for that row.
            var names = (entry?.Description.AcceptableValues as AcceptableValueList<string>)?.AcceptableValues ?? new string[0];
            var item = Choice(entry, label, names);
            // Each accepted name is passed through Loc.T for display, while the untranslated name
            // is what gets stored.
            item.Formatter = v => Loc.T((string)v);
            return item;
        }

        private static SettingItem Percent(SettingItem item)
        {
            // Replaces the choice's formatter with a whole-number percentage: 0.25 shows as 25%
            // and 1 as 100%, whatever the player's locale.
            item.Formatter = v => Convert.ToSingle(v, CultureInfo.InvariantCulture).ToString("0%", CultureInfo.InvariantCulture);
            return item;
        }

        private static SettingItem Key(ConfigEntry<KeyboardShortcut> entry, string label)
        {
            // Key rows have no steps; the page waits for a key press instead.
            var item = Row(SettingKind.Key, entry, label);
            // A shortcut whose main key is None, such as KeyboardShortcut.Empty after Backspace,
            // shows as None; any other shortcut shows its own text.
            item.Formatter = v => ((KeyboardShortcut)v).MainKey == UnityEngine.KeyCode.None ? Loc.T("None") : v.ToString();
            return item;
        }

        /// <summary>
        /// Text rows have no steps and no formatter; the page edits them in an input field.
        /// </summary>
        private static SettingItem Text(ConfigEntry<string> entry, string label) => Row(SettingKind.Text, entry, label);

        /// <summary>
        /// A heading has no entry, help or action.
        /// </summary>
        private static SettingItem Heading(string label) => new SettingItem { Kind = SettingKind.Heading, Label = Loc.T(label) };

        /// <summary>
        /// Buttons have no entry; their action string is what Run switches on.
        /// </summary>
        private static SettingItem Button(string label, string buttonLabel, string action) => new SettingItem
        {
            Kind = SettingKind.Button,
            Label = Loc.T(label),
            ButtonLabel = Loc.T(buttonLabel),
            Action = action,
        };
    }
}
