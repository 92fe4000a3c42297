using System;
using System.Collections.Generic;
using System.IO;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The boss fight films are kept in the Codex folder. Moving or copying that folder (a save slot
    /// switch or copy, on any thread) waits until no film is being written.
    /// </summary>
    public static class FightRecorder
    {
        private static readonly object Writing = new object();

        public static void WhileNoFilmIsSaved(Action action)
        {
            lock (Writing) action();
        }

        /// <summary>The slot changes: no film of the old slot is being recorded (recording is not part of this code), so nothing is dropped.</summary>
        public static void ForgetSlot()
        {
        }
    }

    /// <summary>The Codex's animated pictures. The slot switch asks each Codex part to drop what it
    /// holds for the old slot; this one holds nothing between openings.</summary>
    public static class CodexAnimations
    {
        public static void ForgetSlot()
        {
        }
    }

    /// <summary>The boss moves' notes. Nothing of them is kept per slot.</summary>
    public static class MoveHints
    {
        public static void ForgetSlot()
        {
        }
    }

    /// <summary>The run's film. Nothing of it is kept per slot.</summary>
    public static class RunRecorder
    {
        public static void ForgetSlot()
        {
        }
    }

    /// <summary>The picture of each Codex page (the game's icon of the gear, ability or inscription), kept once looked up.</summary>
    public static class CodexPortraits
    {
        private static readonly Dictionary<string, Sprite> Known = new Dictionary<string, Sprite>();

        /// <summary>The page's picture; null when the game has none.</summary>
        public static Sprite Of(CodexEntry entry)
        {
            if (entry == null) return null;
            if (Known.TryGetValue(entry.Id, out Sprite known)) return known;
            Sprite sprite = null;
            try
            {
                switch (entry.Category)
                {
                    case CodexCategory.Skulls:
                    case CodexCategory.Items:
                    case CodexCategory.Essences:
                        var gear = CodexCatalog.GearOf(entry);
                        sprite = gear?.icon ?? gear?.thumbnail;
                        break;
                    case CodexCategory.DarkAbilities:
                        var dark = CodexCatalog.DarkOf(entry);
                        sprite = dark?.icon ?? dark?.thumbnail;
                        break;
                    case CodexCategory.Elites:
                        sprite = CodexElites.Icon(entry);
                        break;
                    case CodexCategory.Inscriptions:
                        if (Enum.TryParse(entry.Key, out Inscription.Key key)) sprite = Inscription.GetActiveIcon(key);
                        break;
                }
            }
            catch (Exception) { }
            Known[entry.Id] = sprite;
            return sprite;
        }

        /// <summary>The slot changes: the pictures are looked up again.</summary>
        public static void ForgetSlot() => Known.Clear();
    }

    /// <summary>Brings the Codex folder now in place up to date before it is read.</summary>
    public static class CodexMigrations
    {
        /// <summary>A progress file whose writing was cut off (only its new copy is there) is finished.</summary>
        public static void Run()
        {
            string folder = CodexTracker.Folder;
            if (string.IsNullOrEmpty(folder)) return;
            string path = Path.Combine(folder, CodexProgress.FileName);
            try
            {
                if (!File.Exists(path) && File.Exists(path + ".tmp")) File.Move(path + ".tmp", path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Codex: the folder could not be brought up to date: " + e.Message);
            }
        }
    }
}
