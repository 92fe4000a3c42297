using System;
using System.IO;
using System.Reflection;
using DamageInsight.Patches;
using HarmonyLib;
using Platforms;
using Platforms.Steam;

namespace DamageInsight.Coop.Testing
{
	/// <summary>
	/// A test copy keeps its own save file, so the player's save is never touched.
	///
	/// SteamSaveSystem keeps its paths in three fields: <c>_saveFilePath</c>,
	/// <c>_tempFilePath</c> and <c>_backupFilePath</c>. Once the game has created the
	/// SteamSaveSystem, all three are pointed at this instance's own folder.
	///
	/// On first use the instance's file is seeded from the real save. Until the
	/// redirect is in place, or when it fails, the test copy loads and writes nothing.
	/// </summary>
	public static class SaveIsolation
	{
		public const string SaveSystemType = "Platforms.Steam.SteamSaveSystem";

		private static readonly string[] PathFields = { "_saveFilePath", "_tempFilePath", "_backupFilePath" };

		/// <summary>
		/// Starts true because Install returns early on the player's own instance. On a test copy,
		/// Install sets it false until Redirect succeeds.
		/// </summary>
		public static bool IsSafe { get; private set; } = true;
		public static string Problem { get; private set; } = "";

		private static string _isolatedPath;
		public static string IsolatedPath { get { return _isolatedPath; } }

		private static bool _installed;

		/// <summary>Where instance n keeps its own save.</summary>
		public static string SavePathFor(string modDataRoot, int instance)
		{
			// For instance 2 this gives <root>/save/instance2.dat.
			return Path.Combine(Path.Combine(modDataRoot, "save"), "instance" + instance + ".dat");
		}

		/// <summary>
		/// The save itself, the temporary file written and read back, and the backup copy.
		/// </summary>
		public static ValueTuple<string, string, string> PathsFor(string savePath)
		{
			// For example instance2.dat, instance2.dat.tmp and instance2.dat.bak.
			return new ValueTuple<string, string, string>(savePath, savePath + ".tmp", savePath + ".bak");
		}

		/// <summary>A test copy's first save is a copy of the real one.</summary>
		public static bool SeedFrom(string realSavePath, string isolatedPath)
		{
			// Never overwrites an existing isolated save and never copies a file onto itself. The
			// copy is made with overwrite off.
			if (string.IsNullOrEmpty(isolatedPath) || File.Exists(isolatedPath)) return false;
			if (string.IsNullOrEmpty(realSavePath)) return false;
			if (!File.Exists(realSavePath)) return false;
			if (SamePath(realSavePath, isolatedPath)) return false;
			Directory.CreateDirectory(Path.GetDirectoryName(isolatedPath));
			File.Copy(realSavePath, isolatedPath, false);
			return true;
		}

		public static bool SamePath(string a, string b)
		{
			// Compares full paths ignoring case, as Windows file names do.
			return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Called once, early, before the game creates the save system.</summary>
		internal static void Install(Harmony harmony, int instance, string modDataRoot)
		{
			// Instances below 2 are the player's own and are never redirected. Only the first of
			// Install and Block takes effect.
			if (instance < 2 || _installed) return;
			_installed = true;
			IsSafe = false;
			Problem = "the save redirect isn't set up yet";
			try
			{
				_isolatedPath = SavePathFor(modDataRoot, instance);
				Directory.CreateDirectory(Path.GetDirectoryName(_isolatedPath));
				Type type = AccessTools.TypeByName(SaveSystemType);
				// All three fields must exist before any patch goes in.
				if (type == null || Array.Exists(PathFields, f => AccessTools.Field(type, f) == null))
				{
					_installed = false;
					Block(harmony, SaveSystemType + " or its path fields were not found (a game update?)");
					return;
				}
				PatchRegistry.Result applied = PatchRegistry.Apply(harmony, typeof(SaveIsolationPatches));
				if (!applied.Ok)
				{
					Fail("the save system patch failed: " + (applied.Error?.GetBaseException().Message ?? "no methods patched"));
					return;
				}
				// Still not safe: IsSafe turns true only when Redirect succeeds on a real save
				// system.
				Problem = "the game's save system hasn't started yet";
			}
			catch (Exception e) { _installed = false; Block(harmony, "setting up the save redirect failed: " + e.Message); }
		}

		/// <summary>A second copy that can't reach its own folder writes NOTHING.</summary>
		internal static void Block(Harmony harmony, string why)
		{
			if (_installed) return;
			_installed = true;
			// With a null path every Redirect returns false, so the patched Load returns an empty
			// save and Save is skipped.
			_isolatedPath = null;
			Fail(why);
			// With no folder to redirect to, the patches keep this copy from loading
			// or saving anything.
			PatchRegistry.Result applied = PatchRegistry.Apply(harmony, typeof(SaveIsolationPatches));
			if (!applied.Ok)
			{
				Plugin.Log?.LogError("[CoopTest] Blocking the save failed too: " + (applied.Error?.GetBaseException().Message ?? "no methods patched") + ". CLOSE THIS GAME.");
			}
		}

		/// <summary>
		/// Points one save system at this instance's folder, before anything reads or
		/// writes it. Safe to call more than once: after the change the paths already
		/// point at this instance's folder, so a second call does nothing. If it
		/// can't redirect, the test copy is stopped from writing.
		/// </summary>
		internal static bool Redirect(object saveSystem)
		{
			return Redirect(saveSystem, _isolatedPath);
		}

		/// <summary>
		/// Points one save system at a given isolated save. Exposed so the redirect
		/// can be checked without a running game.
		/// </summary>
		internal static bool Redirect(object saveSystem, string isolatedPath)
		{
			if (isolatedPath == null || saveSystem == null) return false;
			// Remembered so that the one-argument overload uses this path.
			_isolatedPath = isolatedPath;
			try
			{
				Type type = saveSystem.GetType();
				FieldInfo save = AccessTools.Field(type, PathFields[0]);
				FieldInfo temp = AccessTools.Field(type, PathFields[1]);
				FieldInfo backup = AccessTools.Field(type, PathFields[2]);
				if (save == null || temp == null || backup == null) return Fail("the save system's path fields are missing");
				string current = save.GetValue(saveSystem) as string;
				// Already redirected: returns the last result rather than true.
				if (current != null && SamePath(current, _isolatedPath)) return IsSafe;
				// Seeding reads the game's own path before it is replaced.
				if (SeedFrom(current, _isolatedPath)) Plugin.Log?.LogInfo("[CoopTest] Test save made from the real save: " + _isolatedPath);
				ValueTuple<string, string, string> paths = PathsFor(_isolatedPath);
				string savePath = paths.Item1, tempPath = paths.Item2, backupPath = paths.Item3;
				save.SetValue(saveSystem, savePath);
				temp.SetValue(saveSystem, tempPath);
				backup.SetValue(saveSystem, backupPath);
				// Read back to confirm the field took the new value.
				if (!SamePath((string)save.GetValue(saveSystem), savePath)) return Fail("the save path could not be changed");
				IsSafe = true;
				Problem = "";
				Plugin.Log?.LogInfo("[CoopTest] Save redirected: " + current + " -> " + savePath);
				return true;
			}
			catch (Exception e) { return Fail("redirecting the save failed: " + e.Message); }
		}

		private static bool Fail(string why)
		{
			IsSafe = false;
			Problem = why;
			Plugin.Log?.LogError("[CoopTest] SAVE ISOLATION FAILED: " + why + ". This test copy writes no save and co-op stays off.");
			return false;
		}
	}

	/// <summary>
	/// Redirects an instance's save as soon as the game builds its SteamSaveSystem,
	/// and checks the redirect again before every load and save. Without it, a load
	/// gets an empty save and a save is skipped.
	/// </summary>
	[HarmonyPatch(typeof(SteamSaveSystem))]
	internal static class SaveIsolationPatches
	{
		[HarmonyPatch(MethodType.Constructor)]
		[HarmonyPostfix]
		private static void AfterCreate(SteamSaveSystem __instance)
		{
			// Exceptions are swallowed so the game keeps starting. Load and Save check again.
			try { SaveIsolation.Redirect(__instance); } catch (Exception) { /* keep the game working */ }
		}

		[HarmonyPatch("Load")]
		[HarmonyPrefix]
		private static bool BeforeLoad(SteamSaveSystem __instance, ref SaveFileModel __result)
		{
			try
			{
				if (SaveIsolation.Redirect(__instance)) return true;    // the isolated file
				__result = new SaveFileModel();                         // nothing loads from the real file
				return false;
			}
			catch (Exception) { return false; }
		}

		[HarmonyPatch("Save")]
		[HarmonyPrefix]
		private static bool BeforeSave(SteamSaveSystem __instance)
		{
			// False skips the game's Save.
			try { return SaveIsolation.Redirect(__instance); }  // never the real file
			catch (Exception) { return false; }
		}
	}
}
