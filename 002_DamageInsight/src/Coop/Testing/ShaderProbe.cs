using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Characters;
using Characters.Projectiles;
using DamageInsight.Coop.Testing;
using FX;
using HarmonyLib;
using UnityEngine;

namespace DamageInsight.Coop.Testing
{
	/// <summary>
	/// Shader probe (test copies only).
	///
	/// Lists, once per kind, side and prefab name, the renderers and shaders of every
	/// projectile the game fires and every effect it plays, so the log shows which
	/// shaders serve what and whether the teammate colour can reach them.
	///
	/// Side:
	///   world    = no owner at all;
	///   teammate = its owner belongs to a co-op copy;
	///   enemy    = its owner is not on the player side;
	///   own      = the player side but not a teammate.
	/// </summary>
	internal static class ShaderProbe
	{
		// Once per prefab, not once per instance: listing every sighting filled the
		// log quickly in a busy room.
		private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Counts how many listed renderers use each shader. " +outline" is added when the material
		/// has the outline switch.
		/// </summary>
		private static readonly Dictionary<string, int> Shaders = new Dictionary<string, int>(StringComparer.Ordinal);

		private static string Side(Character owner)
		{
			if (owner == null) return "world";
			if (CoopCopies.BelongsToCopy(owner)) return "teammate";
			if (!CoopCopies.IsPlayerSide(owner)) return "enemy";
			return "own";
		}

		private static void Note(string kind, string side, string name, GameObject root)
		{
			// Once more than 600 entries are seen, nothing more is listed, which bounds the log.
			if (!CoopProbe.On || root == null || Seen.Count > 600) return;
			// The key joins kind, side and name with no separator.
			if (!Seen.Add(kind + side + name)) return;
			StringBuilder line = new StringBuilder("[ShaderProbe] " + kind + " " + side + " " + name + ":");
			// At most six renderers per prefab.
			foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true).Take(6))
			{
				Material m = r.sharedMaterial;
				string shader = m != null && m.shader != null ? m.shader.name : "none";
				// Whether the material has an outline switch is listed with its shader.
				bool outline = m != null && m.HasProperty("_IsOutlineEnabled");
				line.Append(" " + r.GetType().Name + " '" + shader + "' outline=" + (outline ? "yes" : "no") + ";");
				int c; Shaders.TryGetValue(shader + (outline ? " +outline" : ""), out c);
				Shaders[shader + (outline ? " +outline" : "")] = c + 1;
			}
			Plugin.Log.LogInfo(line.ToString());
			// A shader summary every 50 new entries.
			if (Seen.Count % 50 == 0)
			{
				Plugin.Log.LogInfo("[ShaderProbe] shaders so far: " + string.Join(", ", Shaders.OrderByDescending(p => p.Value).Select(p => p.Key + " x" + p.Value).ToArray()));
			}
		}

		[HarmonyPatch(typeof(Projectile), "Fire")]
		public static class Fired
		{
			private static void Postfix(Projectile __instance, Character owner)
			{
				if (!CoopProbe.On) return;
				try { Note("projectile", Side(owner), Loadout.PrefabName(__instance.name), __instance.gameObject); }
				catch (Exception) { }
			}
		}

		[HarmonyPatch(typeof(EffectPool), "Play")]
		public static class Played
		{
			private static void Postfix(EffectPoolInstance __result)
			{
				if (!CoopProbe.On || __result == null) return;
				try
				{
					// The actor is read from Codex.FilmClutter.Actor. When it is null, Side
					// returns "world" for the effect.
					Character actor = Codex.FilmClutter.Actor;
					string name = __result.renderer != null && __result.renderer.sprite != null
						? __result.renderer.sprite.name : __result.name;
					Note("effect", Side(actor), name, __result.gameObject);
				}
				catch (Exception) { }
			}
		}
	}
}
