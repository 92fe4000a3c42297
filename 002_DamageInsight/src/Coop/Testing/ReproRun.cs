/*
 * Drives a test copy from the castle into one scripted bug scenario and then watches the player
 * there. Update runs a small step machine. At step 0 it waits three seconds in the castle, then
 * CLeaveCastle sets the Dark Mirror level and seed and loads the scenario's chapter. At step 1,
 * once that chapter is current, CGiveBuild loads and equips the skulls, quintessence and items,
 * then enters the scenario's stage and moves to step 4. From then on, outside the castle, Watch
 * logs room, motion and state changes into a 25-line history, and once the player is lost it logs
 * that history with a screenshot path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Characters;
using Characters.Actions;
using Characters.Controllers;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using Data;
using DamageInsight.UI;
using GameResources;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;
using UnityEngine.SceneManagement;
using UI;

namespace DamageInsight.Coop.Testing
{
	/// <summary>
	/// Drives a co-op test copy into the exact room of a reported bug, with the exact
	/// loadout, and watches for the symptoms we are hunting. Active only on a copy that
	/// was given --skulinsight-repro (a separate test copy, its own save).
	///
	/// Apart from the Dark Mirror level and the run seed it sets before leaving the
	/// castle, it only reads game state and asks the game, through its own loaders and
	/// room entry, to do normal things. What it sees goes to the log; when the player
	/// is lost, a screenshot is written to the mod data folder.
	/// </summary>
	public sealed class ReproRun : MonoBehaviour
	{
		// Built-in scenarios, keyed by the value of --skulinsight-repro.
		private static readonly Dictionary<string, Scenario> Scenarios = new Dictionary<string, Scenario>
		{
			["issue4"] = new Scenario
			{
				Name = "issue #4: DM10 Chimera, Grave Digger 4 + Werewolf 2",
				Chapter = Chapter.Type.HardmodeChapter3,
				Stage = 2,
				DmLevel = 10,
				Seed = -264543652,
				Skulls = new[]
				{
					new ValueTuple<string, string[]>("GraveDigger_4", new[] { "KingLear_4", "Hamlet_4" }),
					new ValueTuple<string, string[]>("WereWolf_2", new[] { "Hunting_2" }),
				},
				Essence = "Banshee",
				Items = new[]
				{
					"InvisibleKnife", "CrownOfThorns", "HatredStone", "OliveTreeCudgel",
					"GoldenIncenseBurner", "AssassinationDagger", "TheRing", "VoodooDoll",
					"GoldenWhip",
				},
			},
		};

		/// <summary>
		/// Unexpected control holds count as lost only past this many seconds: blocked from 10.0 is
		/// still fine at 12.9 and lost at 13.1.
		/// </summary>
		private const float BlockedSeconds = 3f;

		private Scenario _scenario;
		/// <summary>
		/// 0 is waiting in the castle, 1 is loading the chapter, 2 is giving the build, 3 is
		/// entering the stage, and 4 and above is watching.
		/// </summary>
		private int _step;
		/// <summary>
		/// -1 means the castle wait has not started; it is not reset, so step 0 runs once.
		/// </summary>
		private float _castleSince = -1f;
		/// <summary>
		/// -1 means no unexpected hold is being timed.
		/// </summary>
		private float _blockedSince = -1f;
		/// <summary>
		/// Makes the LOST warning fire once per episode instead of every frame.
		/// </summary>
		private bool _lost;
		private string _lastState = "";
		private string _lastMotion = "";
		/// <summary>
		/// A change of Map instance marks a new room and resets the per-room state in Watch.
		/// </summary>
		private Map _room;
		/// <summary>
		/// Remember trims this history to the last 25 lines; the LOST warning prints it.
		/// </summary>
		private readonly Queue<string> _moves = new Queue<string>();

		/// <summary>
		/// Checks the launch options in order: no repro value, not a test copy, the two named
		/// feature tests, then the table lookup. Only the last attaches a ReproRun.
		/// </summary>
		internal static void Begin(GameObject host)
		{
			CoopLaunch launch = CoopLaunch.Current;
			if (launch.Repro == null) return;
			// Never on the player's own instance.
			if (!launch.IsTestCopy)
			{
				Plugin.Log.LogWarning("[Repro] only on a test copy (--skulinsight-instance 2-4): its own save, never Selvitia's");
				return;
			}
			// The standing co-op scenarios live next to their features.
			if (launch.Repro == "conflict")
			{
				host.AddComponent<ConflictNoticeTest>();
				Plugin.Log.LogInfo("[Repro] scenario: co-op conflict notice picture");
				return;
			}
			if (launch.Repro == "inscriptions")
			{
				host.AddComponent<InscriptionLoadTest>();
				Plugin.Log.LogInfo("[Repro] scenario: inscription load self-test");
				return;
			}
			Scenario scenario;
			if (!Scenarios.TryGetValue(launch.Repro, out scenario))
			{
				Plugin.Log.LogWarning("[Repro] no scenario named " + launch.Repro + " (known: " + string.Join(", ", Scenarios.Keys.ToArray()) + ")");
				return;
			}
			// _scenario is set before Update first runs on a later frame, so Update never sees it
			// null.
			host.AddComponent<ReproRun>()._scenario = scenario;
			Plugin.Log.LogInfo("[Repro] scenario: " + scenario.Name);
		}

		private void Update()
		{
			LevelManager levels = Service.Instance?.levelManager;
			Character player = levels?.player;
			Chapter chapter = levels?.currentChapter;
			// During loads any of these can be null, and the frame is skipped.
			if (player == null || chapter == null || Map.Instance == null) return;
			float now = Time.unscaledTime;

			if (_step == 0 && chapter.type == Chapter.Type.Castle)
			{
				// Let the player see the castle first, so it is visibly their game.
				if (_castleSince < 0f) { _castleSince = now; return; }
				// Unscaled time keeps the three-second wait moving even when the game's time scale
				// is zero.
				if (now - _castleSince <= 3.0) return;
				// The step advances before the coroutine starts, so later frames can't start a
				// second one.
				_step = 1;
				StartCoroutine(CLeaveCastle(levels));
				return;
			}
			// Stays at step 1 until the loaded chapter is the scenario's own type.
			if (_step == 1 && chapter.type == _scenario.Chapter)
			{
				_step = 2;
				StartCoroutine(CGiveBuild(levels, player, chapter));
				return;
			}
			// Steps 2 and 3 belong to CGiveBuild; returning to the castle pauses watching.
			if (_step < 4 || chapter.type == Chapter.Type.Castle) return;
			Watch(player, now);
		}

		private IEnumerator CLeaveCastle(LevelManager levels)
		{
			yield return Service.Instance.fadeInOut.CFadeOut();
			// These two writes, made before Load, are the only game state this class sets.
			GameData.HardmodeProgress.hardmodeLevel = _scenario.DmLevel;
			GameData.Save.instance._randomSeed.value = _scenario.Seed;
			Plugin.Log.LogInfo(string.Format("[Repro] leaving the castle: {0}, Dark Mirror {1}, seed {2}",
				_scenario.Chapter, _scenario.DmLevel, _scenario.Seed));
			levels.Load(_scenario.Chapter);
		}

		private IEnumerator CGiveBuild(LevelManager levels, Character player, Chapter chapter)
		{
			yield return new WaitForSeconds(2.0f);   // the new level's services finish arriving

			GearResource resource = GearResource.instance;
			Characters.Player.Inventory inventory = player.playerComponents.inventory;

			// Stops at the shorter list: two scenario skulls with two weapon slots fill slots 0
			// and 1, and any extra skulls are ignored.
			for (int skull = 0; skull < _scenario.Skulls.Length && skull < inventory.weapon.weapons.Length; skull++)
			{
				ValueTuple<string, string[]> wanted = _scenario.Skulls[skull];
				string name = wanted.Item1;
				string[] skills = wanted.Item2;
				// Skull and quintessence names must match exactly, including case.
				WeaponReference reference = resource.weapons.FirstOrDefault(r => r != null && r.name == name);
				if (reference == null)
				{
					Plugin.Log.LogWarning("[Repro] no skull named " + name);
					continue;
				}
				WeaponRequest request = reference.LoadAsync();
				while (!request.isDone) yield return null;
				Weapon head = levels.DropWeapon(request, player.transform.position);
				// The scenario's index is the slot index, and the listed skill keys replace the
				// skull's skills.
				inventory.weapon.ForceEquipAt(head, skull);
				head.SetSkills(skills.ToArray(), false);
				Plugin.Log.LogInfo(string.Format("[Repro] skull {0}: {1} ({2})",
					skull, name, string.Join(", ", head.currentSkills.Select(s => s.key))));
			}

			EssenceReference essenceReference = resource.essences.FirstOrDefault(r => r != null && r.name == _scenario.Essence);
			if (essenceReference == null)
			{
				Plugin.Log.LogWarning("[Repro] no quintessence named " + _scenario.Essence);
			}
			else
			{
				EssenceRequest request = essenceReference.LoadAsync();
				while (!request.isDone) yield return null;
				inventory.quintessence.EquipAt(levels.DropQuintessence(request, player.transform.position), 0);
			}

			foreach (string name in _scenario.Items)
			{
				// Item names match ignoring case, unlike skulls.
				ItemReference reference = resource.items.FirstOrDefault(r => r != null && string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase));
				if (reference == null)
				{
					Plugin.Log.LogWarning("[Repro] no item named " + name);
					continue;
				}
				ItemRequest request = reference.LoadAsync();
				while (!request.isDone) yield return null;
				Item item = levels.DropItem(request, player.transform.position);
				// Picks the dropped item up as the player; a null item or drop is skipped.
				item?.dropped?.InteractWith(player);
				// An item refuses to equip from the ground instantly after it spawns.
				yield return null;
			}
			// Lists what was actually equipped, so a refused item shows up against the scenario
			// list.
			Plugin.Log.LogInfo("[Repro] items held: " + string.Join(", ", inventory.item.items.Where(i => i != null).Select(i => i.name)));

			yield return new WaitForSeconds(1.0f);
			_step = 3;
			Plugin.Log.LogInfo(string.Format("[Repro] to stage {0} (the scenario's room)", _scenario.Stage));
			// Step 4 follows at once, so Watch starts on a later frame in the new stage.
			chapter.Enter(_scenario.Stage, 0, 0);
			_step = 4;
		}

		private void Watch(Character player, float now)
		{
			// First frame in a new room: clears the lost flag, the last state and the hold timer,
			// so the room's first state is always logged.
			if (_room != Map.Instance)
			{
				_room = Map.Instance;
				_lost = false;
				_lastState = "";
				_blockedSince = -1f;
				Plugin.Log.LogInfo(string.Format("[Repro] room: {0}, map '{1}'",
					Service.Instance.levelManager.currentChapter.type, _room.name.Replace("(Clone)", "")));
			}

			Characters.Health health = player.health;
			// Keeps the player alive while watching: at 100 maximum, 29 heals to full and 30 does
			// not.
			if (health != null && !health.dead && health.currentHealth < health.maximumHealth * 0.3)
			{
				health.ResetToMaximumHealth();
				Plugin.Log.LogInfo("[Repro] healed to full (below 30 %)");
			}

			Motion motion = player.runningMotion;
			// Adds the parent object's name in front, so motions with the same name under
			// different actions can be told apart.
			string motionName = motion == null ? "" : (motion.transform.parent != null ? motion.transform.parent.name + "/" : "") + motion.name;
			if (motionName != _lastMotion)
			{
				_lastMotion = motionName;
				Remember(Clock() + " motion " + (motionName.Length > 0 ? motionName : "none") + " at " + Spot(player));
			}

			string hidden = PlayerWatch.HiddenText(player);
			bool inMap = _room.IsInMap(player.transform.position);
			// Controls held while a dialogue is open, under a letterbox (UI.LetterBox)
			// or in a story cutscene (Level.Chapter) are expected. Anything else only
			// counts once it has held the controls for a few seconds.
			bool blocked = PlayerInput.blocked.value && !Dialogue.anyDialogueOpened;
			string holders = blocked ? PlayerWatch.HolderNames() : "";
			bool expectedHold = holders.Contains("(UI.LetterBox)") || holders.Contains("(Level.Chapter)");
			// The start time is taken only on the first unexpected blocked frame; releasing the
			// controls or an expected holder clears it.
			if (blocked && !expectedHold && _blockedSince < 0f) _blockedSince = now;
			else if (!blocked || expectedHold) _blockedSince = -1f;

			// An empty string means normal; comparing it with the last state means only changes
			// are logged and remembered.
			string state = (hidden.Length > 0 ? "hidden: " + hidden + "; " : "")
				+ (inMap ? "" : "OUTSIDE THE MAP; ")
				+ (blocked ? "controls held by " + holders + "; " : "")
				+ (player.invulnerable.value ? "invulnerable; " : "");
			if (state != _lastState)
			{
				_lastState = state;
				Remember(Clock() + " state " + (state.Length > 0 ? state : "normal") + " at " + Spot(player));
				Plugin.Log.LogInfo("[Repro] state: " + (state.Length > 0 ? state : "normal") + " at " + Spot(player) + ", motion " + motionName);
			}

			// Being hidden or outside the map counts at once, a control hold only after
			// BlockedSeconds, and being invulnerable never counts.
			bool lost = hidden.Length > 0 || !inMap
				|| (_blockedSince >= 0f && now - _blockedSince > BlockedSeconds);
			// Acts only on the change into being lost; the change back is logged in the next
			// branch.
			if (lost && !_lost)
			{
				_lost = true;
				string picture = Picture();
				Plugin.Log.LogWarning(string.Format("[Repro] LOST: {0} at {1}, map bounds {2:F1}..{3:F1}; ",
					state, Spot(player), _room.bounds.min, _room.bounds.max)
					+ "picture " + picture + "; the moves before it:\n  " + string.Join("\n  ", _moves.ToArray()));
				Notice.Show("repro", "Repro: the player is LOST (" + state.TrimEnd(' ', ';') + "). Written to LogOutput.log.", 8f);
			}
			else if (!lost && _lost)
			{
				_lost = false;
				Plugin.Log.LogInfo("[Repro] back to normal at " + Spot(player));
			}
		}

		private void Remember(string line)
		{
			// Dropping the oldest lines keeps the queue at 25 or fewer.
			_moves.Enqueue(line);
			while (_moves.Count > 25) _moves.Dequeue();
		}

		/// <summary>
		/// The time to a tenth of a second, so moves close together stay in order.
		/// </summary>
		private static string Clock() { return DateTime.Now.ToString("HH:mm:ss.f"); }

		private static string Spot(Character player) { return string.Format("({0:F1}, {1:F1})", player.transform.position.x, player.transform.position.y); }

		/// <summary>
		/// Returns the intended file path, or "none (message)" if making the folder or the capture
		/// throws.
		/// </summary>
		private static string Picture()
		{
			try
			{
				string dir = Path.Combine(ModData.Root, "Repro");
				Directory.CreateDirectory(dir);
				string file = Path.Combine(dir, "lost-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
				ScreenCapture.CaptureScreenshot(file);
				return file;
			}
			catch (Exception e) { return "none (" + e.Message + ")"; }
		}

		/// <summary>
		/// Each Skulls entry pairs a skull name with its skill keys, and its index is the weapon
		/// slot it fills.
		/// </summary>
		private sealed class Scenario
		{
			public string Name;
			public Chapter.Type Chapter;
			public int Stage;
			public int DmLevel;
			public int Seed;
			public ValueTuple<string, string[]>[] Skulls;
			public string Essence;
			public string[] Items;
		}
	}
}
