/*
 * Tracks healing orbs dropped on the current map: Dropped records each with its size and heal,
 * Touched marks it taken, and Tick reads the player's health and watches for a new map. On a map
 * change Close files the untaken small orbs with RunJournal as missed heals. All state is static,
 * so one map is tracked at a time.
 */
namespace DamageInsight.History;

using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Lang;
using UnityEngine;

public static class HealOrbs
{
    static readonly List<Orb> Orbs = new();
    static Level.Map? _map;
    /// <summary>
    /// -1 until the first live tick; Close files nothing while _max is not above 0.
    /// </summary>
    static double _hp = -1, _max = -1;
    static double _healFactor = 1;
    static float _clearedAt = -1;
    static bool _reminded;
    private static string[]? _sizeNames;

    sealed class Orb
    {
        public Level.Potion? Potion;
        public int Size;
        public int Heal;
        public bool Taken;
    }

    public static void Dropped(Level.Potion potion)
    {
        // Drops are not tracked while the codex tracker is paused.
        if (potion == null || Codex.CodexTracker.Paused) return;
        var size = SizeOf(potion);
        Orbs.Add(new Orb { Potion = potion, Size = size, Heal = potion._healAmount });
        UI.HealOrbLook.Attach(potion, size);
    }

    // Taken when touched by someone not at full health, or by one with an ability that makes use of it.
    public static void Touched(Level.Potion potion, Characters.Character? character)
    {
        if (potion == null || character == null) return;
        var o = Orbs.FirstOrDefault(o => o.Potion == potion);
        if (o == null) return;
        if (character.health.percent != 1 || character.ability.GetInstance<Characters.Abilities.Savable.LifeChange>() != null
            || character.ability.GetInstance<Characters.Abilities.Upgrades.Glutton>() != null)
            o.Taken = true;
    }

    public static void Tick(Characters.Character? player)
    {
        var map = Level.Map.Instance;
        // Close runs before _map changes, so the old map's orbs are judged with the last health
        // read.
        if (map != _map) { Close(false); _map = map; _reminded = false; _clearedAt = -1; }
        if (player == null || player.health == null || player.health.dead) return;
        _hp = player.health.currentHealth;
        _max = player.health.maximumHealth;
        _healFactor = player.stat.GetFinal(Characters.Stat.Kind.TakingHealAmount);
        Remind(player);
    }

    // The small orbs left behind when the map is left or the player dies.
    public static void Close(bool died)
    {
        if (Orbs.Count == 0) return;
        // Only size 0 counts, the smallest or an unknown size; a heal of 10 with a factor of 1.5
        // counts as 15.
        var heals = Orbs.Where(o => !o.Taken && o.Size == 0).Select(o => o.Heal * _healFactor).ToList();
        Orbs.Clear();
        if (_max <= 0 || heals.Count == 0) return;
        // A death counts hp as 0, so the whole of max is the gap.
        var (n, hp) = HealOrbMath.Missed(heals, died ? 0 : _hp, _max);
        if (n > 0) RunJournal.AddHealsMissed(n, hp);
    }

    public static void Forget() => Orbs.Clear();

    // A lost orb goes to the screen once. Whether it was missed is decided where the run is judged.
    static void Remind(Characters.Character player)
    {
        if (_reminded || Plugin.HealOrbReminder?.Value == false || _hp >= _max - 0.5) return;
        var waves = _map?.waveContainer;
        if (waves == null || waves.enemyWaves == null || waves.enemyWaves.Length == 0 || waves.state != Level.EnemyWaveContainer.State.Cleared)
        { _clearedAt = -1; return; }
        var n = Orbs.Count(o => !o.Taken && o.Potion != null);
        if (n == 0) return;
        // The 1.5 seconds run from the first tick seen cleared; the clock resets whenever the
        // waves are not cleared.
        if (_clearedAt < 0) _clearedAt = Time.time;
        if (Time.time - _clearedAt < 1.5f) return;
        _reminded = true;
        Singletons.Singleton<Services.Service>.Instance?.floatingTextSpawner?.SpawnBuff(
            Loc.P("{0} healing orb left!", "{0} healing orbs left!", n), player.transform.position + Vector3.up * 2.4f, "#7CF59A");
    }

    // Resolved by the game's own resources; an unknown size counts as the smallest.
    static int SizeOf(Level.Potion potion)
    {
        if (_sizeNames == null)
        {
            var c = GameResources.CommonResource.instance;
            // Read once and cached; index 0 is small, 1 medium, 2 large, and with no resources
            // every orb is size 0.
            _sizeNames = c == null ? new string[0] : new[] { c.smallPotion?.name ?? "", c.mediumPotion?.name ?? "", c.largePotion?.name ?? "" };
        }
        var i = Array.IndexOf(_sizeNames, potion.name);
        return i >= 0 ? i : 0;
    }
}
