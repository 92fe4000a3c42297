/*
 * Starts the mod when BepInEx loads it. Every user setting is bound to a public static
 * ConfigEntry, the mod's parts are started in a fixed order, its MonoBehaviours are added to the
 * plugin's own GameObject, and the attribute-declared Harmony patch classes are applied. The
 * static entries are state shared with the rest of the mod, so nothing may read them before Awake
 * has called Bind. Most start steps each run in their own labelled Guard.Run call. Update then
 * passes the current player to per-frame tickers and runs two more tickers about once a second on
 * unscaled time.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.Coop;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Testing;
using DamageInsight.Crash;
using DamageInsight.Daily;
using DamageInsight.Describe;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.Mods;
using DamageInsight.Rewards;
using DamageInsight.SaveSlots;
using DamageInsight.UI;
using HarmonyLib;
using UnityEngine;

namespace DamageInsight
{
    /// <summary>What to do with a co-op run's logs (and the balance survey): ask each time, never, or always.</summary>
    public enum RunLogsChoice { Ask, Yes, No }

    /// <summary>
    /// The class BepInEx loads: binds every setting, starts each part and applies the Harmony patches.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake before any start step runs, and null until BepInEx has run the
        /// plugin's Awake.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// The running plugin, assigned first in Awake and null before that.
        /// </summary>
        public static Plugin Instance;

        // Descriptions
        public static ConfigEntry<bool> DescriptionNumbers;
        /// <summary>
        /// Like every entry in this class, this field is assigned only in Bind, so it stays null
        /// until Awake runs and reading Value from it earlier would throw a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> DescriptionsHoldToShow;
        public static ConfigEntry<KeyboardShortcut> DescriptionsHoldKey;
        public static ConfigEntry<bool> PickupPreview;

        // Cooldowns
        public static ConfigEntry<bool> CooldownTicker;
        public static ConfigEntry<bool> CooldownTickerUnit;
        /// <summary>
        /// Bound with a 0 to 1 range, and BepInEx clamps a value outside it, so readers can use it
        /// directly as an alpha.
        /// </summary>
        public static ConfigEntry<float> CooldownTickerOpacity;

        // Combat log
        public static ConfigEntry<string> WindowRect;

        // Clear view
        public static ConfigEntry<bool> ClearViewEnabled;
        public static ConfigEntry<bool> ClearViewProjectiles;
        public static ConfigEntry<bool> ClearViewOverRun;
        public static ConfigEntry<bool> ClearViewWhenBusy;
        /// <summary>
        /// Bound with a 0.05 to 1 range, so the faintest level never reaches full transparency.
        /// </summary>
        public static ConfigEntry<float> ClearViewLowest;

        // Heal orbs
        public static ConfigEntry<bool> HealOrbReminder;
        /// <summary>
        /// Kept as a string holding a HealOrbLook.Kind name rather than as the enum, so readers
        /// must parse it into a Kind.
        /// </summary>
        public static ConfigEntry<string> HealOrbLookSetting;

        // Run history
        public static ConfigEntry<bool> RunHistory;
        /// <summary>
        /// The default is 100, and Bind gives this entry no range.
        /// </summary>
        public static ConfigEntry<int> RunHistoryKeep;

        // Achievements
        public static ConfigEntry<bool> AchievementNotice;
        public static ConfigEntry<bool> AchievementVeil;
        /// <summary>
        /// A volume from 0 to 1, where 0 turns the chime off.
        /// </summary>
        public static ConfigEntry<float> AchievementSound;

        // Rewards
        public static ConfigEntry<bool> RewardsEnabled;
        public static ConfigEntry<bool> RewardsAchievements;
        public static ConfigEntry<bool> RewardsCoins;
        public static ConfigEntry<int> RewardsCoinsPerSummon;
        /// <summary>
        /// Works with RewardsCoinsPerSummon: with the defaults 3 and 1, one summon a run costs
        /// three coins.
        /// </summary>
        public static ConfigEntry<int> RewardsSummonsPerRun;
        public static ConfigEntry<int> RewardsAdventurerKills;
        public static ConfigEntry<bool> RewardsQuests;
        public static ConfigEntry<float> RewardsQuestRuns;
        public static ConfigEntry<int> RewardsQuestDarkQuartz;
        public static ConfigEntry<int> RewardsQuestGold;
        public static ConfigEntry<bool> RewardsActivations;
        public static ConfigEntry<int> RewardsActivationsPerRun;

        // Restart room
        public static ConfigEntry<bool> RoomRestartEnabled;
        public static ConfigEntry<KeyboardShortcut> RoomRestartKey;

        // Save slots
        public static ConfigEntry<int> SaveSlotCount;
        /// <summary>
        /// A 1-based slot number, bounded by SlotStore.MaxSlots like SaveSlotCount.
        /// </summary>
        public static ConfigEntry<int> SaveSlotSelected;

        // Daily run
        public static ConfigEntry<bool> DailyEnabled;
        /// <summary>
        /// One address shared by the daily run, co-op matchmaking, reports, run logs and balance
        /// votes. Its default is empty.
        /// </summary>
        public static ConfigEntry<string> DailyServer;
        public static ConfigEntry<string> DailyName;
        public static ConfigEntry<bool> DailyWinnerNames;

        // Reports
        public static ConfigEntry<bool> CrashReports;
        public static ConfigEntry<bool> PerformanceLog;
        public static ConfigEntry<bool> FreezeStack;
        public static ConfigEntry<bool> PerformanceOverlay;
        public static ConfigEntry<bool> ReportsToServer;
        public static ConfigEntry<bool> ReportLogs;
        public static ConfigEntry<string> ReportContact;

        // General
        public static ConfigEntry<string> Language;
        public static ConfigEntry<bool> MenuSoundsEnabled;
        public static ConfigEntry<bool> WhatsNewEnabled;
        /// <summary>
        /// Holds a version string written when What's new has been seen. It starts empty, so What's
        /// new has never been seen.
        /// </summary>
        public static ConfigEntry<string> LastVersionSeen;
        public static ConfigEntry<bool> UpdateNoticeEnabled;

        // Co-op
        public static ConfigEntry<bool> CoopEnabled;
        /// <summary>
        /// CoopEnabled is stored under the key "Enabled" in section "Coop", not under its field
        /// name.
        /// </summary>
        public static ConfigEntry<bool> CoopMenuButton;
        public static ConfigEntry<KeyboardShortcut> CoopWindowKey;
        public static ConfigEntry<int> CoopMaxPlayers;
        public static ConfigEntry<bool> CoopFriendsCanJoin;
        public static ConfigEntry<bool> CoopMatchmaking;
        public static ConfigEntry<string> CoopMatchMode;
        public static ConfigEntry<int> CoopMaxPing;
        public static ConfigEntry<bool> CoopCanHost;
        public static ConfigEntry<bool> CoopMatchSameLanguage;
        public static ConfigEntry<bool> CoopAutoRequeue;
        public static ConfigEntry<bool> CoopQueueStrip;
        public static ConfigEntry<float> CoopEnemyHealth;
        /// <summary>
        /// While true, enemy health follows the party size. CoopEnemyHealth applies only while this
        /// is false.
        /// </summary>
        public static ConfigEntry<bool> CoopEnemyHealthAuto;
        public static ConfigEntry<string> CoopBalanceMode;
        public static ConfigEntry<string> CoopBalanceText;
        /// <summary>
        /// Uses RunLogsChoice like CoopSendRunLogs, so the survey and the run logs share the Ask,
        /// Yes and No choices.
        /// </summary>
        public static ConfigEntry<RunLogsChoice> CoopBalanceSurvey;
        public static ConfigEntry<float> CoopReviveHoldSeconds;
        public static ConfigEntry<int> CoopRevivesPerRoom;
        public static ConfigEntry<float> CoopReviveHealth;
        public static ConfigEntry<float> CoopRoomClearHealth;
        public static ConfigEntry<float> CoopReviveSound;
        public static ConfigEntry<float> CoopDoorVoteSeconds;
        public static ConfigEntry<bool> CoopDoorVoteTakeBack;
        public static ConfigEntry<bool> CoopExitVote;
        public static ConfigEntry<float> CoopRewardWaitSeconds;
        public static ConfigEntry<bool> CoopSceneWaitsForRewards;
        public static ConfigEntry<float> CoopTeammateOpacity;
        public static ConfigEntry<bool> CoopTeammateOutline;
        public static ConfigEntry<bool> CoopTeammateScreenEffects;
        public static ConfigEntry<bool> CoopOwnOutline;
        public static ConfigEntry<string> CoopOwnColor;
        public static ConfigEntry<bool> CoopOwnArrow;
        public static ConfigEntry<bool> CoopOwnShotOutline;
        public static ConfigEntry<bool> CoopEnemyShotOutline;
        public static ConfigEntry<bool> DamageNumbersTeammates;
        public static ConfigEntry<bool> CoopChat;
        public static ConfigEntry<KeyboardShortcut> CoopChatKey;
        public static ConfigEntry<bool> CoopStickers;
        public static ConfigEntry<KeyboardShortcut> CoopStickerKey;
        public static ConfigEntry<bool> CoopShowStickers;
        public static ConfigEntry<bool> CoopHearts;
        public static ConfigEntry<bool> CoopSteamFriendButtons;
        public static ConfigEntry<bool> CoopConnectionBox;
        public static ConfigEntry<KeyboardShortcut> CoopUnstuckKey;
        public static ConfigEntry<bool> CoopAutoUnstuck;
        public static ConfigEntry<bool> CoopRejoinAfterCrash;
        public static ConfigEntry<float> CoopProblemSeconds;
        public static ConfigEntry<float> CoopDropSeconds;
        public static ConfigEntry<float> CoopRejoinSeconds;
        public static ConfigEntry<float> CoopRetrySeconds;
        public static ConfigEntry<RunLogsChoice> CoopSendRunLogs;
        public static ConfigEntry<bool> CoopDetailedLog;

        /// <summary>
        /// Patch classes the code applies itself, when and where they may run (through
        /// <see cref="Patches.PatchRegistry"/>); the start leaves them alone.
        /// </summary>
        private static readonly Type[] AppliedOnDemand =
        {
            typeof(BossSync.NoPuppetMainLoop),
            typeof(SaveIsolationPatches),
            typeof(CoopShots.CameraOnHost),
            typeof(CoopShots.SameBackground),
            typeof(CoopProbe.EffectCensus),
            typeof(CoopProbe.ProjectileCensus),
        };

        /// <summary>
        /// The unscaled time at which the once-a-second tickers may run next. It starts at 0, so
        /// they run on the first Update.
        /// </summary>
        private float _nextSecond;

        /// <summary>
        /// The order of the steps matters. Logging and settings come first, then data folders, then
        /// the parts that read them, then components, and the patches come last.
        /// </summary>
        private void Awake()
        {
            // Instance and Log are set before Bind, so any step below can use them.
            Instance = this;
            Log = Logger;
            // Must come before every start step. CoopTesting.Start receives Config, and
            // PlayerReadsBridge.Check reads CoopEnabled.Value, which would be a null entry without
            // Bind.
            Bind();

            // The data folder is chosen first, before anything reads ModData.
            Guard.Run("Start: test copies", () => CoopTesting.Start(Config));
            // Runs as one lambda. If ModData.Folder throws, the assignments after it and
            // SlotStore.Load are not reached.
            Guard.Run("Start: folders", () =>
            {
                // The Codex folder is assigned first because the two stores below take their
                // folder from CodexTracker.Folder.
                CodexTracker.Folder = ModData.Folder("Codex");
                // Achievements and rewards belong to the save slot, so they live in its Codex folder.
                AchievementStore.Folder = CodexTracker.Folder;
                RewardStore.Folder = CodexTracker.Folder;
                // SlotStore.Folder is set before SlotStore.Load, so the load reads from the
                // SaveSlots folder.
                SlotStore.Folder = ModData.Folder("SaveSlots");
                SlotStore.Load();
            });
            // ReproRun and CoopRuntime receive the plugin's GameObject and may attach their work
            // to it.
            Guard.Run("Start: repro", () => ReproRun.Begin(gameObject));
            // Before the co-op runtime, whose start reads what the bridge found.
            Guard.Run("Start: preloader check", () => PlayerReadsBridge.Check(CoopEnabled.Value));
            // Starts only after PlayerReadsBridge.Check has run, and after Bind, so CoopEnabled is
            // readable.
            Guard.Run("Start: co-op", () => CoopRuntime.Begin(gameObject));
            // Before PerfMonitor, whose Awake reads the report.
            CrashReporter.Begin(gameObject, Config);
            // Passed as a method group, so Guard.Run calls RunJournal.Attach with its own label.
            Guard.Run("Start: run history", RunJournal.Attach);
            // Reward counts still waiting for their write are saved when the game quits.
            Application.quitting += () => Guard.Run("Rewards: save at quit", RewardStore.Flush);
            Guard.Run("Start: codex origins", CodexOrigins.Attach);
            // A plain event subscription outside Guard.Run. AnyLanguage.Reset runs each time Loc
            // raises Changed.
            Loc.Changed += AnyLanguage.Reset;
            // Runs after SlotStore.Load above, so the slot data is loaded before the settings page
            // is connected.
            Guard.Run("Start: save slots", SlotSwitcher.ConnectSettingsPage);

            // All components share one Guard.Run. An exception from one AddComponent ends the
            // lambda, so the components listed after it are not added.
            Guard.Run("Start: components", () =>
            {
                // Unity runs a component's Awake during AddComponent on an active GameObject, so
                // each component below starts with the stores, co-op runtime and crash reporter
                // already set up.
                gameObject.AddComponent<ClearView>();
                gameObject.AddComponent<CoopConflictNotice>();
                gameObject.AddComponent<ReportWindow>();
                gameObject.AddComponent<UpdateNotice>();
                gameObject.AddComponent<WhatsNew>();
                // Added after CrashReporter.Begin, which the comment above it requires.
                gameObject.AddComponent<PerfMonitor>();
                gameObject.AddComponent<RunLogs>();
                gameObject.AddComponent<BalanceSurvey>();
                gameObject.AddComponent<ModService>();
                gameObject.AddComponent<DailyService>();
                gameObject.AddComponent<ShotOutlines>();
                gameObject.AddComponent<CombatLogWindow>();
                gameObject.AddComponent<CodexWindow>();
            });

            // Applied last, so patched game methods that reach into the mod find its settings,
            // stores and components in place. It is not wrapped in Guard.Run.
            ApplyPatches();
            // Lists the type names of every MonoBehaviour on this GameObject except the plugin
            // itself. This includes any added by the Begin calls above as well as the components
            // just added.
            Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} started: "
                + string.Join(", ", GetComponents<MonoBehaviour>().Where(c => c != this).Select(c => c.GetType().Name)));
        }

        /// <summary>
        /// Called by Unity each frame. The per-frame tickers come first, then a gate lets the last
        /// two run about once a second.
        /// </summary>
        private void Update()
        {
            // Runs every frame, before the tickers and outside Guard.Run.
            Loc.Refresh();
            Guard.Run("Hold to show", ExtraInfo.Tick);
            Guard.Run("Restart room", RoomRestart.Tick);
            // Found once per frame and shared by the four tickers below. Any missing link in the
            // chain makes it null, so each ticker must accept a null player.
            var player = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            // Each ticker has its own Guard.Run and label, so they run one after another in this
            // order every frame.
            Guard.Run("Run history", () => RunJournal.Tick(player));
            Guard.Run("Heal orbs", () => HealOrbs.Tick(player));
            Guard.Run("Rewards", () => RewardApplier.Tick(player));
            Guard.Run("Reward service", () => RewardService.Tick(player));
            // These two are meant to run about once a second.
            if (Time.unscaledTime < _nextSecond) return;
            // Uses unscaled time, so pausing or slowing the game does not slow the gate. For
            // example, at 10.3 seconds this sets 11.3, and the frames before 11.3 return early.
            // Anything added below this point runs only on those frames.
            _nextSecond = Time.unscaledTime + 1f;
            // RewardStore.Tick and DailyRun.Tick run on the same frame, in this order.
            Guard.Run("Reward store", RewardStore.Tick);
            Guard.Run("Daily run", DailyRun.Tick);
        }

        /// <summary>Every attribute-declared patch class of this assembly, less those applied on demand; one that fails is logged and the rest still apply.</summary>
        private static void ApplyPatches()
        {
            // The Harmony id is the plugin GUID, so every patch applied here is recorded under the
            // mod's own id.
            var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            // classes counts only classes applied without error, failed counts those with an
            // error, and methods adds PatchedMethods from every result.
            int classes = 0, methods = 0, failed = 0;
            // Goes through every type of the mod's assembly, including nested patch classes.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // A type is skipped if it is listed in AppliedOnDemand, by identity, or if it
                // lacks a HarmonyPatch attribute declared directly on it, since inherit is false.
                // A new on-demand patch class must be added to that array, or it is applied here
                // at start.
                if (Array.IndexOf(AppliedOnDemand, type) >= 0 || !type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;
                // Each class is applied on its own through PatchRegistry, and the loop goes on to
                // the next type whatever the result.
                var result = Patches.PatchRegistry.Apply(harmony, type);
                // Added before the error check, so a failed class still adds the methods its
                // result reports. For example, a class that patched 2 methods and then failed adds
                // 2 here and 1 to failed.
                methods += result.PatchedMethods;
                if (result.Error == null) classes++;
                else
                {
                    failed++;
                    // GetBaseException gives the innermost exception, so the log shows its message
                    // rather than a wrapper's.
                    Log.LogError($"Patch {type.FullName} not applied: {result.Error.GetBaseException().Message}");
                }
            }
            // One summary line per start, for example "Harmony: 33 patch classes applied (120
            // methods), 1 failed".
            Log.LogInfo($"Harmony: {classes} patch classes applied ({methods} methods), {failed} failed");
        }

        /// <summary>
        /// Each entry is found by section and key in the BepInEx config file, so renaming either
        /// one loses a saved value and falls back to the default. Config.Bind infers the entry type
        /// from the default value.
        /// </summary>
        private void Bind()
        {
            // The keys repeat the field names and the sections match the groupings of the fields,
            // except for the co-op switch.
            DescriptionNumbers = Config.Bind("Descriptions", "DescriptionNumbers", true,
                "Real damage numbers in the descriptions of skulls, items, essences, inscriptions and skills.");
            DescriptionsHoldToShow = Config.Bind("Descriptions", "DescriptionsHoldToShow", false,
                "Descriptions stay short: hold the key (or the game's details key) to see the mod's numbers.");
            // KeyboardShortcut entries hold a key plus any modifiers. LeftShift is the default
            // held key.
            DescriptionsHoldKey = Config.Bind("Descriptions", "DescriptionsHoldKey", new KeyboardShortcut(KeyCode.LeftShift),
                "The key held for damage numbers.");
            PickupPreview = Config.Bind("Descriptions", "PickupPreview", true,
                "In the swap menu, the item on the ground is described as if it replaced the selected one.");

            CooldownTicker = Config.Bind("Cooldowns", "CooldownTicker", true,
                "Seconds left on the skill and swap icons.");
            CooldownTickerUnit = Config.Bind("Cooldowns", "CooldownTickerUnit", false,
                "Write the unit (s) after the seconds.");
            // The 1f literal makes Bind infer float. An int literal would produce
            // ConfigEntry<int>, which could not be assigned to this field.
            CooldownTickerOpacity = Config.Bind("Cooldowns", "CooldownTickerOpacity", 1f,
                new ConfigDescription("Opacity of the seconds.", new AcceptableValueRange<float>(0f, 1f)));

            // Holds the window's rectangle as text in the order x, y, width, height, and the empty
            // default leaves the window in its first place.
            WindowRect = Config.Bind("Combat log", "WindowRect", "",
                "Where the combat log window is (x, y, width, height); empty is its first place.");

            ClearViewEnabled = Config.Bind("Clear view", "ClearViewEnabled", false,
                "Your own effects are drawn fainter, so enemies and their attacks stay visible.");
            ClearViewProjectiles = Config.Bind("Clear view", "ClearViewProjectiles", false,
                "Your projectiles are drawn fainter too.");
            ClearViewOverRun = Config.Bind("Clear view", "ClearViewOverRun", true,
                "Fainter as the run goes on.");
            ClearViewWhenBusy = Config.Bind("Clear view", "ClearViewWhenBusy", true,
                "Fainter when the screen is busy.");
            // The default comes from ClearView.DefaultLowest, and the range keeps the value
            // between 0.05 and 1.
            ClearViewLowest = Config.Bind("Clear view", "ClearViewLowest", ClearView.DefaultLowest,
                new ConfigDescription("The faintest the effects get.", new AcceptableValueRange<float>(0.05f, 1f)));

            HealOrbReminder = Config.Bind("Heal orbs", "HealOrbReminder", true,
                "Reminds about healing orbs left on the floor.");
            // The list of accepted values is built from Enum.GetNames, so adding a Kind member
            // adds it here. BepInEx replaces a name not on the list with the first listed.
            HealOrbLookSetting = Config.Bind("Heal orbs", "HealOrbLook", HealOrbLook.Kind.Potion.ToString(),
                new ConfigDescription("How healing orbs look.", new AcceptableValueList<string>(Enum.GetNames(typeof(HealOrbLook.Kind)))));

            RunHistory = Config.Bind("Run history", "RunHistory", true,
                "Keeps a record of each run (Codex, You, Runs).");
            // Runs past this count keep only their summary. The description promises at least 20.
            RunHistoryKeep = Config.Bind("Run history", "RunHistoryKeep", 100,
                "How many runs are kept whole (at least 20); older ones are shrunk to their summary.");

            AchievementNotice = Config.Bind("Achievements", "AchievementNotice", true,
                "A small notice slides down from the top of the screen when your slot earns an achievement.");
            AchievementVeil = Config.Bind("Achievements", "AchievementVeil", true,
                "Veils over the story's secrets.");
            // Volume from 0 to 1. The default 0.5 plays the chime at half volume.
            AchievementSound = Config.Bind("Achievements", "AchievementSound", 0.5f,
                new ConfigDescription("Volume of the achievement chime (0 is off).", new AcceptableValueRange<float>(0f, 1f)));

            // This master switch is off by default. The entries after it pick which kinds of
            // reward apply while it is on.
            RewardsEnabled = Config.Bind("Rewards", "RewardsEnabled", false,
                "Rewards for your achievements (changes the game; never in the daily slot).");
            RewardsAchievements = Config.Bind("Rewards", "RewardsAchievements", true,
                "Every achievement of your save slot gives a small lasting bonus that fits it.");
            RewardsCoins = Config.Bind("Rewards", "RewardsCoins", true,
                "Coins: break a legendary item or skull, or beat an adventurer a few times, and its coin summons that gear in a later run.");
            // Counted in coins. With the default 3, a summon needs three coins.
            RewardsCoinsPerSummon = Config.Bind("Rewards", "RewardsCoinsPerSummon", 3,
                "Coins a summon costs.");
            RewardsSummonsPerRun = Config.Bind("Rewards", "RewardsSummonsPerRun", 1,
                "Summons per run.");
            // With the default 3, the third, sixth and ninth win over one adventurer each give a
            // coin for that adventurer's legendary.
            RewardsAdventurerKills = Config.Bind("Rewards", "RewardsAdventurerKills", 3,
                "Every this many wins over an adventurer: a coin for their legendary.");
            RewardsQuests = Config.Bind("Rewards", "RewardsQuests", true,
                "Kill quests: every normal enemy has an endless quest that pays dark quartz and gold.");
            // A float, so a quest can be set to take part of a run or a fractional number of runs.
            RewardsQuestRuns = Config.Bind("Rewards", "RewardsQuestRuns", 2f,
                "About how many runs one kill quest takes.");
            RewardsQuestDarkQuartz = Config.Bind("Rewards", "RewardsQuestDarkQuartz", 5,
                "Dark quartz a kill quest pays.");
            RewardsQuestGold = Config.Bind("Rewards", "RewardsQuestGold", 50,
                "Gold a kill quest pays.");
            RewardsActivations = Config.Bind("Rewards", "RewardsActivations", false,
                "Inscription activations: complete an inscription in a run, and in a later run one you have counts one more.");
            RewardsActivationsPerRun = Config.Bind("Rewards", "RewardsActivationsPerRun", 2,
                "Activations per run.");

            // On by default. The description says that in a daily run this key ends the run.
            RoomRestartEnabled = Config.Bind("Restart room", "RoomRestartEnabled", true,
                "Press the key twice to go back to the moment you entered the room. In a daily run it ends the run.");
            RoomRestartKey = Config.Bind("Restart room", "RoomRestartKey", new KeyboardShortcut(KeyCode.F5),
                "The restart key.");

            // The lower bound of 3 keeps at least the default number of slots, and the upper bound
            // comes from SlotStore.MaxSlots.
            SaveSlotCount = Config.Bind("Save slots", "SaveSlotCount", 3,
                new ConfigDescription("Save slots to keep games side by side.", new AcceptableValueRange<int>(3, SlotStore.MaxSlots)));
            // Ranges from 1 to SlotStore.MaxSlots. The default 1 picks the first slot.
            SaveSlotSelected = Config.Bind("Save slots", "SaveSlotSelected", 1,
                new ConfigDescription("The save slot picked on the page's Slot row.", new AcceptableValueRange<int>(1, SlotStore.MaxSlots)));

            DailyEnabled = Config.Bind("Daily run", "DailyEnabled", false,
                "Daily run (online): the same run for everyone each day, one try, in its own save slot.");
            // Empty by default, so the features that use this server have no address until one is
            // entered.
            DailyServer = Config.Bind("Daily run", "DailyServer", "",
                "The mod's server: daily runs, co-op matchmaking, reports, run logs and balance votes.");
            DailyName = Config.Bind("Daily run", "DailyName", "",
                "Your name on the daily boards.");
            DailyWinnerNames = Config.Bind("Daily run", "DailyWinnerNames", true,
                "Adventurers get the names of daily-run winners.");

            CrashReports = Config.Bind("Reports", "CrashReports", false,
                "Keeps a report of each game session, so a crash or a black screen can be looked into.");
            PerformanceLog = Config.Bind("Reports", "PerformanceLog", true,
                "Notes frame statistics and stutters in the report (freezes are filed anyway).");
            FreezeStack = Config.Bind("Reports", "FreezeStack", true,
                "Writes where the game was stuck during a freeze.");
            PerformanceOverlay = Config.Bind("Reports", "PerformanceOverlay", false,
                "Shows frames a second and the mod's milliseconds a frame.");
            ReportsToServer = Config.Bind("Reports", "ReportsToServer", true,
                "Bug reports and ideas are sent to the server.");
            ReportLogs = Config.Bind("Reports", "ReportLogs", true,
                "Bug reports attach this game's logs and settings.");
            ReportContact = Config.Bind("Reports", "ReportContact", "",
                "Contact for reports, if the developer may ask you something.");

            // Empty means the mod follows the game's language, and any other value chooses the
            // mod's language.
            Language = Config.Bind("General", "Language", "",
                "The mod's language: empty follows the game's language.");
            MenuSoundsEnabled = Config.Bind("General", "MenuSoundsEnabled", true,
                "The mod's buttons play the game's menu sounds.");
            WhatsNewEnabled = Config.Bind("General", "WhatsNewEnabled", true,
                "What's new: shown once after an update.");
            // Written rather than set by the user. It is compared with the running version to show
            // What's new once after an update.
            LastVersionSeen = Config.Bind("General", "LastVersionSeen", "",
                "The version whose What's new was seen last.");
            UpdateNoticeEnabled = Config.Bind("General", "UpdateNoticeEnabled", true,
                "Tells when a newer version is out.");

            // The description says this is read when the game starts. PlayerReadsBridge.Check in
            // Awake reads its Value.
            CoopEnabled = Config.Bind("Coop", "Enabled", false,
                "Co-op: play with friends through Steam. Read when the game starts (needs a restart).");
            CoopMenuButton = Config.Bind("Coop", "CoopMenuButton", true,
                "The co-op button in the pause menu.");
            CoopWindowKey = Config.Bind("Coop", "CoopWindowKey", new KeyboardShortcut(KeyCode.F3),
                "A key that opens the co-op window.");
            // Clamped to between 2 and 4 players.
            CoopMaxPlayers = Config.Bind("Coop", "CoopMaxPlayers", 4,
                new ConfigDescription("Players in a hosted game.", new AcceptableValueRange<int>(2, 4)));
            CoopFriendsCanJoin = Config.Bind("Coop", "CoopFriendsCanJoin", true,
                "Steam friends can join your game.");
            CoopMatchmaking = Config.Bind("Coop", "CoopMatchmaking", false,
                "Matchmaking with other players.");
            // Only "normal", "darkmirror" or "any" are accepted, and the default "any" matches
            // runs of either kind.
            CoopMatchMode = Config.Bind("Coop", "CoopMatchMode", "any",
                new ConfigDescription("Which runs matchmaking looks for.", new AcceptableValueList<string>("normal", "darkmirror", "any")));
            // Clamped to between 30 and 1000 milliseconds, with a default of 200.
            CoopMaxPing = Config.Bind("Coop", "CoopMaxPing", 200,
                new ConfigDescription("Highest ping (ms) matchmaking accepts.", new AcceptableValueRange<int>(30, 1000)));
            CoopCanHost = Config.Bind("Coop", "CoopCanHost", true,
                "Matchmaking may make you the host.");
            CoopMatchSameLanguage = Config.Bind("Coop", "CoopMatchSameLanguage", false,
                "Matchmaking looks for players of your language.");
            CoopAutoRequeue = Config.Bind("Coop", "CoopAutoRequeue", true,
                "Search again when a match falls through.");
            CoopQueueStrip = Config.Bind("Coop", "CoopQueueStrip", true,
                "A strip on screen while matchmaking searches.");
            // The range uses BalanceSettings' two-player minimum and maximum, although the
            // description applies the value to every party size.
            CoopEnemyHealth = Config.Bind("Coop", "CoopEnemyHealth", BalanceSettings.DefaultTwoPlayers,
                new ConfigDescription("Enemy health for every party size while it does not follow the party (the host sets it).",
                    new AcceptableValueRange<float>(BalanceSettings.MinTwoPlayers, BalanceSettings.MaxTwoPlayers)));
            CoopEnemyHealthAuto = Config.Bind("Coop", "CoopEnemyHealthAuto", true,
                "Enemy health follows the party size.");
            // The choices come from BalanceModes.Choices and the default is BalanceModes.Flat.
            CoopBalanceMode = Config.Bind("Coop", "CoopBalanceMode", BalanceModes.Flat,
                new ConfigDescription("How enemy health scales over the chapters.", new AcceptableValueList<string>(BalanceModes.Choices.ToArray())));
            // One group per player count, separated by semicolons, each giving normal, elite and
            // boss multipliers separated by slashes. Empty by default.
            CoopBalanceText = Config.Bind("Coop", "CoopBalanceText", "",
                "Enemy health by player count, then normal/elite/boss (e.g. 1.6/1.7/1.8; 2.2/2.4/2.6; 2.8/3.1/3.4).");
            // An enum entry, stored in the file by its name (Ask, Yes or No).
            CoopBalanceSurvey = Config.Bind("Coop", "CoopBalanceSurvey", RunLogsChoice.Ask,
                "The short balance survey after each co-op run.");
            // The default comes from ReviveSettings. Values are clamped to between 0.1 and 10
            // seconds.
            CoopReviveHoldSeconds = Config.Bind("Coop", "CoopReviveHoldSeconds", ReviveSettings.DefaultHoldSeconds,
                new ConfigDescription("Seconds a revive must be held.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Ranges from 0 to 10 revives per room.
            CoopRevivesPerRoom = Config.Bind("Coop", "CoopRevivesPerRoom", ReviveSettings.DefaultRevivesPerRoom,
                new ConfigDescription("Revives per room.", new AcceptableValueRange<int>(0, 10)));
            // A share of full health from 0.01 to 1, so a revived player always comes back with
            // some health.
            CoopReviveHealth = Config.Bind("Coop", "CoopReviveHealth", ReviveSettings.DefaultReviveHealth,
                new ConfigDescription("Share of health a revived player gets back.", new AcceptableValueRange<float>(0.01f, 1f)));
            // Uses the same 0.01 to 1 share as CoopReviveHealth, but applies when the room is
            // cleared rather than on a revive.
            CoopRoomClearHealth = Config.Bind("Coop", "CoopRoomClearHealth", ReviveSettings.DefaultRoomClearHealth,
                new ConfigDescription("Share of health a downed player gets back when the room is cleared.", new AcceptableValueRange<float>(0.01f, 1f)));
            CoopReviveSound = Config.Bind("Coop", "CoopReviveSound", 0.6f,
                new ConfigDescription("Volume of the revive sounds.", new AcceptableValueRange<float>(0f, 1f)));
            // The clock starts at the first ballot, not when the door appears, and runs for 1 to
            // 120 seconds.
            CoopDoorVoteSeconds = Config.Bind("Coop", "CoopDoorVoteSeconds", DoorVoteSettings.DefaultVoteSeconds,
                new ConfigDescription("Seconds a door vote runs after its first ballot.", new AcceptableValueRange<float>(1f, 120f)));
            CoopDoorVoteTakeBack = Config.Bind("Coop", "CoopDoorVoteTakeBack", true,
                "A door vote can be taken back.");
            CoopExitVote = Config.Bind("Coop", "CoopExitVote", true,
                "Leaving a room whose one way on is the exit is voted on like a door.");
            // Ranges from 0 to 600 seconds, and its default comes from
            // RewardGateSettings.DefaultMaxWaitSeconds.
            CoopRewardWaitSeconds = Config.Bind("Coop", "CoopRewardWaitSeconds", RewardGateSettings.DefaultMaxWaitSeconds,
                new ConfigDescription("Seconds the others wait while someone takes a room reward.", new AcceptableValueRange<float>(0f, 600f)));
            CoopSceneWaitsForRewards = Config.Bind("Coop", "CoopSceneWaitsForRewards", true,
                "A scene waits until everyone has taken their reward.");
            // The lower bound of 0.2 keeps teammates from becoming fully invisible.
            CoopTeammateOpacity = Config.Bind("Coop", "CoopTeammateOpacity", 1f,
                new ConfigDescription("How see-through your teammates are.", new AcceptableValueRange<float>(0.2f, 1f)));
            CoopTeammateOutline = Config.Bind("Coop", "CoopTeammateOutline", true,
                "An outline in each teammate's colour.");
            CoopTeammateScreenEffects = Config.Bind("Coop", "CoopTeammateScreenEffects", false,
                "Your teammates' screen shakes and flashes show on your screen too.");
            CoopOwnOutline = Config.Bind("Coop", "CoopOwnOutline", true,
                "An outline around your own character.");
            // One of five fixed names. The description says this sets the colour of the player's
            // own outline.
            CoopOwnColor = Config.Bind("Coop", "CoopOwnColor", "Green",
                new ConfigDescription("Colour of your own outline.", new AcceptableValueList<string>("Green", "White", "Cyan", "Yellow", "Player")));
            CoopOwnArrow = Config.Bind("Coop", "CoopOwnArrow", true,
                "An arrow over your own character.");
            CoopOwnShotOutline = Config.Bind("Coop", "CoopOwnShotOutline", true,
                "A green outline on your own shots.");
            CoopEnemyShotOutline = Config.Bind("Coop", "CoopEnemyShotOutline", true,
                "A red outline on the enemies' shots.");
            // Lives in section "Coop" even though its key does not start with Coop.
            DamageNumbersTeammates = Config.Bind("Coop", "DamageNumbersTeammates", true,
                "Damage numbers of your teammates' hits.");
            CoopChat = Config.Bind("Coop", "CoopChat", true,
                "Co-op chat.");
            CoopChatKey = Config.Bind("Coop", "CoopChatKey", new KeyboardShortcut(KeyCode.Y),
                "The chat key: type, Enter sends.");
            CoopStickers = Config.Bind("Coop", "CoopStickers", true,
                "The sticker wheel.");
            CoopStickerKey = Config.Bind("Coop", "CoopStickerKey", new KeyboardShortcut(KeyCode.T),
                "Hold it, point the mouse at a sticker, let go.");
            CoopShowStickers = Config.Bind("Coop", "CoopShowStickers", true,
                "Show the others' stickers.");
            CoopHearts = Config.Bind("Coop", "CoopHearts", true,
                "Hearts for players you liked playing with.");
            CoopSteamFriendButtons = Config.Bind("Coop", "CoopSteamFriendButtons", true,
                "Steam friend buttons for the players of your game.");
            CoopConnectionBox = Config.Bind("Coop", "CoopConnectionBox", true,
                "A box with the connection to each player.");
            CoopUnstuckKey = Config.Bind("Coop", "CoopUnstuckKey", new KeyboardShortcut(KeyCode.F6),
                "Stuck? This key takes you to your teammate.");
            CoopAutoUnstuck = Config.Bind("Coop", "CoopAutoUnstuck", false,
                "Takes you to your teammate by itself when you are stuck.");
            CoopRejoinAfterCrash = Config.Bind("Coop", "CoopRejoinAfterCrash", true,
                "Rejoin the run after a crash or a lost connection.");
            // The DropSettings defaults are cast to float so that Bind infers float. This matches
            // these float fields and their float ranges, whatever type the constants have.
            CoopProblemSeconds = Config.Bind("Coop", "CoopProblemSeconds", (float)DropSettings.DefaultProblemSeconds,
                new ConfigDescription("Seconds of silence before a connection problem is shown.", new AcceptableValueRange<float>(1f, 30f)));
            CoopDropSeconds = Config.Bind("Coop", "CoopDropSeconds", (float)DropSettings.DefaultDropSeconds,
                new ConfigDescription("Seconds of silence before a player is dropped.", new AcceptableValueRange<float>(5f, 120f)));
            // Unlike the other drop timings, 0 is allowed here, and the description says it goes
            // solo at once.
            CoopRejoinSeconds = Config.Bind("Coop", "CoopRejoinSeconds", (float)DropSettings.DefaultRejoinWindowSeconds,
                new ConfigDescription("Seconds to rejoin after the host drops; 0 goes solo at once.", new AcceptableValueRange<float>(0f, 600f)));
            CoopRetrySeconds = Config.Bind("Coop", "CoopRetrySeconds", (float)DropSettings.DefaultRetrySeconds,
                new ConfigDescription("Seconds between tries to reconnect.", new AcceptableValueRange<float>(1f, 30f)));
            // Shares the RunLogsChoice enum with CoopBalanceSurvey and defaults to Ask.
            CoopSendRunLogs = Config.Bind("Coop", "CoopSendRunLogs", RunLogsChoice.Ask,
                "Send co-op run logs: after each co-op run, that run's logs go to the developer.");
            // Off by default. The description names the detailed log CoopTrace.
            CoopDetailedLog = Config.Bind("Coop", "CoopDetailedLog", false,
                "A detailed co-op log (CoopTrace).");
        }
    }
}
