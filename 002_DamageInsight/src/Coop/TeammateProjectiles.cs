/*
 * Mirrors projectiles between co-op players by prefab name. A Harmony prefix on Projectile.Fire
 * turns each shot owned by Local, or by a non-player character that CoopCopies traces back to
 * Local, into a TeammateEvent passed to Send. It also removes shots that a copy fires on its own.
 * Fire replays a received event on the copy, with _replaying set so the prefix lets that shot
 * through. Prefab names are resolved from the Known cache first. Failing that, the copy and any
 * addressable-loaded gear are walked breadth-first by reflection under millisecond budgets that
 * Tick and Find resume, and as a last resort every loaded Projectile is searched.
 */
using BepInEx.Configuration;
using Characters;
using Characters.Abilities.Weapons.DavyJones;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Projectiles;
using DamageInsight.Coop.Testing;
using GameResources;
using HarmonyLib;
using Services;
using Singletons;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;
using Characters.Gear.Items;
using Characters.Gear.Synergy;

using Item = Characters.Gear.Items.Item;

namespace DamageInsight.Coop
{
    // Projectiles the local player fires are sent to teammates, who replay them on the copy of that
    // player.  The prefabs are found by walking the copy's gear, a few milliseconds per frame.
    internal static class TeammateProjectiles
    {
        /// <summary>
        /// The player whose shots are sent; IsLocals matches owners against it and the prefix
        /// measures offsets from its transform.
        /// </summary>
        internal static Character Local;
        /// <summary>
        /// While this is null no shot is sent, though copies' own shots are still removed.
        /// </summary>
        internal static Action<TeammateEvent> Send;

        /// <summary>Backs off from our own Fire call loop while we replay an event.</summary>
        private static bool _replaying;

        /// <summary>
        /// Caps on one search: MaxRoots counts dequeued objects and MaxParts counts scripts read;
        /// reaching either ends the search.
        /// </summary>
        private const int MaxRoots = 6000;
        private const int MaxParts = 400000;
        /// <summary>Spread over frames.</summary>
        private const double FirstBudgetMs = 25;
        /// <summary>
        /// MissBudgetMs is spent in Find when a name is unknown but the copy's gear is unchanged;
        /// FrameBudgetMs is shared by all running searches on each Tick.
        /// </summary>
        private const double MissBudgetMs = 8;
        private const double FrameBudgetMs = 3;
        /// <summary>
        /// DeclaredOnly because FieldsOf climbs the base types itself, so each inherited field is
        /// listed once.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// State of one breadth-first walk, kept in Running so it can resume on later frames.
        /// </summary>
        private sealed class Search
        {
            public readonly string Label;
            public int Roots, Parts, Frames;
            public double Ms;
            /// <summary>
            /// Guards against cycles; an object is expanded at most once per search.
            /// </summary>
            public readonly HashSet<UnityEngine.Object> Visited = new HashSet<UnityEngine.Object>();
            public readonly Queue<UnityEngine.Object> Pending = new Queue<UnityEngine.Object>();
            /// <summary>
            /// Known.Count when the search starts, so the finish log can report how many names this
            /// search added.
            /// </summary>
            public readonly int Before = Known.Count;

            public Search(GameObject start, string label)
            {
                Label = label;
                Pending.Enqueue(start);
            }
        }

        // Machine readable: prefab name -> how often.  Only filled while CoopProbe is active.
        internal static readonly Dictionary<string, int> Sent = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// ShownFromCopy counts successful replays and Lost counts events whose prefab could not be
        /// used, both per name.
        /// </summary>
        internal static readonly Dictionary<string, int> ShownFromCopy = new Dictionary<string, int>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, int> Lost = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Reads the pool's private _poolIndex; OnFire despawns through the pool only when it is
        /// zero or more.
        /// </summary>
        private static readonly AccessTools.FieldRef<PoolObject, int> PoolIndex = AccessTools.FieldRefAccess<PoolObject, int>("_poolIndex");

        /// <summary>
        /// Once 500 distinct names are held, nothing is counted at all, including names already
        /// present.
        /// </summary>
        private static void Tally(Dictionary<string, int> counts, string name)
        {
            if (!CoopProbe.On || counts.Count >= 500)
                return;
            counts.TryGetValue(name, out int n);
            counts[name] = n + 1;
        }

        /// <summary>
        /// True during a replay, otherwise only for owners that do not belong to a copy.
        /// </summary>
        internal static bool Shown(Character owner) => _replaying || !CoopCopies.BelongsToCopy(owner);

        private static bool IsLocals(Character owner)
        {
            if (Local == null || owner == null)
                return false;
            if (owner == Local)
                return true;
            // Another player-type character is never treated as local, even if CoopCopies maps it
            // somewhere.
            if (owner.type == Character.Type.Player)
                return false;
            return CoopCopies.PlayerBehind(owner) == Local;
        }

        /// <summary>
        /// Replays one received shot on the copy; returns true only if a projectile was spawned and
        /// fired.
        /// </summary>
        internal static bool Fire(Character copy, TeammateEvent e)
        {
            if (copy == null || e == null || e.ProjectileName.Length == 0)
                return false;
            Projectile prefab = Find(copy, e.ProjectileName);
            // A prefab without a reusable pool cannot be spawned, so it counts as lost too.
            if (prefab == null || prefab.reusable == null)
            {
                Tally(Lost, e.ProjectileName);
                // Lost is tallied on every miss, but the log and trace appear only once per name.
                if (MissingLogged.Add(e.ProjectileName))
                {
                    Plugin.Log.LogInfo("[Coop] teammate projectile not found on this game: " + e.ProjectileName);
                    CoopTrace.Write("teammate-shot-missing", CoopWorld.CurrentRoom(), -1, null, e.ProjectileName, double.NaN, double.NaN, double.NaN, -1);
                }
                return false;
            }
            // Makes the OnFire prefix pass this shot instead of removing it as a copy's shot, and
            // makes Shown return true.
            _replaying = true;
            try
            {
                // The offset was measured from the sender's character, so it is added to the
                // copy's position: a shot 1.5 right of the sender, with the copy at x 10, spawns
                // at x 11.5.
                UnityEngine.Vector3 at = copy.transform.position + new UnityEngine.Vector3(e.OffsetX, e.OffsetY, 0f);
                Projectile shot = prefab.reusable.Spawn(at, true).GetComponent<Projectile>();
                if (shot == null)
                    return false;
                // Only x and y come from the sender; the spawned object's own z scale is kept.
                shot.transform.localScale = new UnityEngine.Vector3(e.ScaleX, e.ScaleY, shot.transform.localScale.z);
                shot.Fire(copy, 0f, e.Direction, (e.Flags & ShotFlags.FlipX) != 0, (e.Flags & ShotFlags.FlipY) != 0, e.SpeedMultiplier, null, e.Delay);
                Tally(ShownFromCopy, e.ProjectileName);
                return true;
            }
            catch (Exception ex)
            {
                // The "!" key keeps failures to fire logged once, separately from the not-found
                // message for the same name.
                if (MissingLogged.Add("!" + e.ProjectileName))
                    Plugin.Log.LogWarning("[Coop] teammate projectile " + e.ProjectileName + " not fired: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early return when the spawned object has no
                // Projectile.
                _replaying = false;
            }
        }

        /// <summary>
        /// Names already logged, once as missing and once, with "!", as failed to fire.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab name to projectile; entries whose object was destroyed are dropped or replaced on
        /// the next lookup.
        /// </summary>
        private static readonly Dictionary<string, Projectile> Known = new Dictionary<string, Projectile>(StringComparer.Ordinal);
        /// <summary>
        /// Copy to the GearKey seen at its last scan, so Find rescans only when the copy's weapons
        /// change.
        /// </summary>
        private static readonly Dictionary<Character, string> Scanned = new Dictionary<Character, string>();
        /// <summary>
        /// Name to the realtime of the last FromMemory search, for its 20 second throttle.
        /// </summary>
        private static readonly Dictionary<string, float> MemoryTried = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>What a character actually holds comes from its own prefab, loaded through the
        /// addressables the game uses.</summary>
        private static readonly Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>> GearLoads =
            new Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>>(StringComparer.Ordinal);
        // In case a caller ever drops the reference the request object came from.
        private static readonly List<object> GearRequests = new List<object>();
        /// <summary>
        /// GearLoads keys already handed to Scan, whether their load succeeded or not.
        /// </summary>
        private static readonly HashSet<string> GearScanned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the loaded prefab only when its load finished and succeeded; null while pending,
        /// failed or never requested.
        /// </summary>
        internal static GameObject LoadedGear(string name)
        {
            if (name == null || !GearLoads.TryGetValue(name, out var h) || !h.IsDone || h.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                return null;
            return h.Result;
        }

        /// <summary>
        /// Starts addressable loads for each item and the essence in the loadout, looked up by name
        /// in GearResource; names requested before are skipped even if their load failed.
        /// </summary>
        internal static void LoadGear(Loadout loadout)
        {
            GameResources.GearResource gear = GearResource.instance;
            if (loadout == null || gear == null)
                return;
            foreach (string name in loadout.Items ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(name) || GearLoads.ContainsKey(name))
                    continue;
                // A name with no matching reference starts nothing and is tried again on the next
                // LoadGear.
                ItemRequest request = FindReference(gear.items, name)?.LoadAsync();
                if (request != null)
                {
                    GearLoads[name] = request.handle;
                    GearRequests.Add(request);
                }
            }
            if (!string.IsNullOrEmpty(loadout.Essence) && !GearLoads.ContainsKey(loadout.Essence))
            {
                EssenceRequest request = FindReference(gear.essences, loadout.Essence)?.LoadAsync();
                if (request != null)
                {
                    GearLoads[loadout.Essence] = request.handle;
                    GearRequests.Add(request);
                }
            }
            // Picks up at most one load that has already finished; later ones are scanned from
            // Tick or Find.
            ScanLoadedGear();
        }

        /// <summary>Inscriptions are loaded the same way, one GameObject prefab per keyword.</summary>
        private static void LoadInscriptions(Item item)
        {
            // The inscription settings come from the local player's inventory; without them
            // nothing is loaded.
            InscriptionSettingsByKey settings = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?._synergySettings?.settings;
            if (item == null || settings == null)
                return;
            foreach (var key in new[] { item.keyword1, item.keyword2 })
            {
                // The "inscription " prefix keeps these keys apart from gear names in the shared
                // GearLoads, so ScanLoadedGear scans them like gear.
                string name = "inscription " + key;
                if (GearLoads.ContainsKey(name))
                    continue;
                UnityEngine.AddressableAssets.AssetReference reference = settings[key]?.reference;
                if (reference != null && reference.RuntimeKeyIsValid())
                    GearLoads[name] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
            }
        }

        /// <summary>
        /// Linear search returning the first reference whose name matches exactly, or null.
        /// </summary>
        private static T FindReference<T>(IEnumerable<T> references, string name) where T : GearReference
        {
            if (references != null)
                foreach (T reference in references)
                    if (reference != null && reference.name == name)
                        return reference;
            return null;
        }

        /// <summary>
        /// Scans at most one finished load per call, oldest unscanned first, marking it scanned
        /// even when the load failed.
        /// </summary>
        private static void ScanLoadedGear()
        {
            // GearScanned only ever holds GearLoads keys, so equal counts mean nothing is left to
            // scan.
            if (GearLoads.Count == GearScanned.Count)
                return;
            foreach (var pair in GearLoads)
            {
                if (GearScanned.Contains(pair.Key) || !pair.Value.IsDone)
                    continue;
                GearScanned.Add(pair.Key);
                GameObject prefab = pair.Value.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded ? pair.Value.Result : null;
                if (prefab != null)
                {
                    Scan(prefab, "teammate's " + pair.Key);
                    LoadInscriptions(prefab.GetComponent<Item>());
                }
                // Leaving here also ends the enumeration of GearLoads before it could resume after
                // LoadInscriptions added entries to it.
                break; // one per frame
            }
        }

        /// <summary>
        /// Per type, the fields FieldsOf judged able to lead to a prefab.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> RelevantFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Each call scans at most one finished gear load and then advances running searches within
        /// FrameBudgetMs.
        /// </summary>
        internal static void Tick()
        {
            ScanLoadedGear();
            if (Running.Count > 0)
                ContinueSearches(FrameBudgetMs);
        }

        private static void ScanCopy(Character copy)
        {
            Scan(copy.gameObject, "teammate copy's");
        }

        /// <summary>
        /// Unfinished searches in start order; ContinueSearches always advances the first one.
        /// </summary>
        private static readonly List<Search> Running = new List<Search>();
        private static readonly Stopwatch Watch = new Stopwatch();

        /// <summary>Last resort: any loaded projectile of that name, a prefab before a copy in a scene.
        /// Asked at most once every 20 seconds per name.</summary>
        private static Projectile FromMemory(string name)
        {
            float now = Time.realtimeSinceStartup;
            if (MemoryTried.TryGetValue(name, out float at) && now - at < 20f)
                return null;
            // The whole table is dropped rather than trimmed, which only lets names be searched
            // again sooner.
            if (MemoryTried.Count > 200)
                MemoryTried.Clear();
            MemoryTried[name] = now;

            Projectile found = null;
            foreach (Projectile candidate in Resources.FindObjectsOfTypeAll<Projectile>())
            {
                // Names are compared through Loadout.PrefabName, as in Remember, so cached and
                // received names match.
                if (candidate == null || candidate.reusable == null || Loadout.PrefabName(candidate.name) != name)
                    continue;
                found = candidate;
                // A match in a scene is kept only until a prefab turns up, which ends the loop.
                if (!candidate.gameObject.scene.IsValid())
                    break; // prefab, not a copy in a scene
            }
            if (found != null)
            {
                Known[name] = found;
                Plugin.Log.LogInfo("[Coop] teammate projectile found in memory: " + name);
                CoopTrace.Write("teammate-shot-memory", CoopWorld.CurrentRoom(), -1, null, name, double.NaN, double.NaN, double.NaN, -1);
            }
            return found;
        }

        /// <summary>
        /// Builds a key from the instance IDs of the weapon slots, 0 for an empty slot: IDs 120 and
        /// -54 give "120,-54,". Returns "" when the copy has no weapon inventory.
        /// </summary>
        private static string GearKey(Character copy)
        {
            Characters.Gear.Weapons.Weapon[] weapons = copy.playerComponents?.inventory?.weapon?.weapons;
            if (weapons == null)
                return "";
            StringBuilder b = new StringBuilder();
            foreach (Characters.Gear.Weapons.Weapon w in weapons)
                b.Append(w != null ? w.GetInstanceID() : 0).Append(',');
            return b.ToString();
        }

        /// <summary>
        /// Lookup order: finished gear loads, the Known cache, a rescan of the copy if its weapons
        /// changed or else more time for running searches, Known again, and finally FromMemory.
        /// </summary>
        private static Projectile Find(Character copy, string name)
        {
            ScanLoadedGear();
            if (Known.TryGetValue(name, out Projectile p))
            {
                // Unity's null check, so a destroyed prefab is removed and looked up again.
                if (p != null)
                    return p;
                Known.Remove(name);
            }

            // The gear seen here can have changed since the last scan, for example when the host's
            // choices arrive after the character was already ready, or when a weapon is swapped.
            // Scanning again only reports what was not known before, so this stays cheap.
            string key = GearKey(copy);
            if (!Scanned.TryGetValue(copy, out string scanned) || scanned != key)
            {
                // With more than eight copies tracked the table is emptied, so every copy is
                // rescanned on its next miss.
                if (Scanned.Count > 8)
                    Scanned.Clear();
                Scanned[copy] = key;
                ScanCopy(copy);
            }
            else
                ContinueSearches(MissBudgetMs);

            if (Known.TryGetValue(name, out p) && p != null)
                return p;
            return FromMemory(name);
        }

        /// <summary>
        /// The new search gets FirstBudgetMs at once; if it does not finish, it stays in Running
        /// for Tick and Find.
        /// </summary>
        private static void Scan(GameObject start, string label)
        {
            if (start == null)
                return;
            var search = new Search(start, label);
            Running.Add(search);
            if (Step(search, FirstBudgetMs))
                Running.Remove(search);
        }

        private static void ContinueSearches(double budgetMs)
        {
            // One stopwatch for the whole call, so all searches together share budgetMs.
            Watch.Restart();
            while (Running.Count > 0)
            {
                double left = budgetMs - Watch.Elapsed.TotalMilliseconds;
                // Each search gets what is left: with 3 ms, a search finishing in 1.2 ms is
                // removed and the next gets about 1.8 ms.
                if (left <= 0 || !Step(Running[0], left))
                    break; // budget spent; the rest waits for the next frame
                Running.RemoveAt(0);
            }
        }

        /// <summary>
        /// Dequeues objects breadth-first until the queue empties, a cap is hit or the budget is
        /// spent, then returns whether the search is finished. The budget is checked only between
        /// objects, so one large GameObject can overrun it.
        /// </summary>
        private static bool Step(Search search, double budgetMs)
        {
            var watch = Stopwatch.StartNew();
            search.Frames++;
            while (search.Pending.Count > 0 && search.Roots < MaxRoots && search.Parts < MaxParts && watch.Elapsed.TotalMilliseconds < budgetMs)
            {
                UnityEngine.Object item = search.Pending.Dequeue();
                // Destroyed objects and objects seen before in this search are skipped; the same
                // object can be queued twice before its first visit.
                if (item == null || !search.Visited.Add(item))
                    continue;
                search.Roots++;
                if (item is ScriptableObject so)
                {
                    search.Parts++;
                    Follow(search, so);
                }
                else if (item is GameObject go)
                {
                    // Inactive children are included. Each script's GameObject is marked visited
                    // so a child referenced elsewhere is not expanded again.
                    foreach (MonoBehaviour c in go.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (c == null)
                            continue;
                        search.Parts++;
                        search.Visited.Add(c.gameObject);
                        Follow(search, c);
                    }
                }
            }
            search.Ms += watch.Elapsed.TotalMilliseconds;

            // Reaching a cap counts as finished; what is still queued is dropped, and the log says
            // how many.
            bool done = search.Pending.Count == 0 || search.Roots >= MaxRoots || search.Parts >= MaxParts;
            if (done)
                Plugin.Log.LogInfo("[Coop] " + search.Label + " projectiles: " + (Known.Count - search.Before) + " new, " + Known.Count + " known "
                    + $"({search.Roots} prefabs, {search.Parts} scripts, {search.Ms:0} ms in {search.Frames} frame{(search.Frames == 1 ? "" : "s")}"
                    + (search.Pending.Count > 0 ? $", stopped with {search.Pending.Count} left)" : ")"));
            return done;
        }

        /// <summary>
        /// Queues each live Unity reference found in holder's fields: a projectile is remembered
        /// and its GameObject queued, a ScriptableObject is queued as is, and other objects are
        /// queued only when they are not in a scene.
        /// </summary>
        private static void Follow(Search search, object holder)
        {
            foreach (UnityEngine.Object r in ReferencesIn(holder, 0))
            {
                UnityEngine.Object target;
                if (r is Projectile p)
                {
                    Remember(p);
                    target = p.gameObject;
                }
                else if (r is ScriptableObject so)
                    target = so;
                else
                {
                    // Alive lets through only GameObjects, MonoBehaviours and ScriptableObjects,
                    // and the last are handled above, so the cast to Component cannot fail.
                    GameObject go = r as GameObject ?? ((Component)r).gameObject;
                    if (go == null)
                        continue;
                    // Objects that live in a scene are not prefabs and are left out.
                    if (go.scene.IsValid())
                        continue;
                    target = go;
                }
                // Checking here keeps the queue short; Step checks again because duplicates can be
                // queued before the first copy is visited.
                if (!search.Visited.Contains(target))
                    search.Pending.Enqueue(target);
            }
        }

        /// <summary>
        /// Records the projectile under its prefab name unless a live one is already known, so the
        /// first one found wins; empty names are ignored.
        /// </summary>
        private static void Remember(Projectile projectile)
        {
            string name = Loadout.PrefabName(projectile.name);
            if (name.Length > 0 && !(Known.TryGetValue(name, out Projectile old) && old != null))
                Known[name] = projectile;
        }

        [HarmonyPatch(typeof(Projectile), "Fire")]
        public static class OnFire
        {
            /// <summary>
            /// Returning false skips the game's Fire for that projectile.
            /// </summary>
            static bool Prefix(Projectile __instance, Character owner, float direction, bool flipX, bool flipY, float speedMultiplier, float delay)
            {
                // Replayed shots and incomplete calls go straight to the original.
                if (_replaying || owner == null || __instance == null)
                    return true;
                try
                {
                    // A copy's own shot is recorded as a known prefab and removed before it fires,
                    // so only shots replayed through Fire appear on copies.
                    if (CoopCopies.BelongsToCopy(owner))
                    {
                        Remember(__instance);
                        PoolObject pool = __instance.reusable;
                        if (pool != null && PoolIndex.Invoke(pool) >= 0)
                            pool.Despawn();
                        else
                            __instance.gameObject.SetActive(false);
                        return false;
                    }

                    // The prefab is also remembered here, so the sender's own shots fill Known.
                    if (Send != null && IsLocals(owner))
                    {
                        Remember(__instance);
                        // The position relative to the character it came from, so it fits any size copy.
                        UnityEngine.Vector3 rel = __instance.transform.position - Local.transform.position;
                        UnityEngine.Vector3 scale = __instance.transform.localScale;
                        string name = Loadout.PrefabName(__instance.name);
                        Send(TeammateEvent.ForProjectile(name,
                            rel.x, rel.y, direction,
                            (flipX ? ShotFlags.FlipX : ShotFlags.None) | (flipY ? ShotFlags.FlipY : ShotFlags.None),
                            speedMultiplier, scale.x, scale.y, delay));
                        Tally(Sent, name);
                    }
                }
                catch (Exception e)
                {
                    // An error here still lets the original Fire run.
                    Plugin.Log.LogWarning("[Coop] projectile not handled: " + e.Message);
                }
                return true;
            }
        }

        // A copy must not change the cannon ball count or the HUD that belong to the weapon's owner.
        [HarmonyPatch(typeof(Characters.Operations.Customs.DavyJones.FireCannonBall), "Run", new Type[] { typeof(Character) })]
        public static class NoCopyCannonBall
        {
            static bool Prefix(Character owner) => !CoopCopies.IsCopy(owner);
        }

        [HarmonyPatch(typeof(Characters.Abilities.Weapons.DavyJones.DavyJonesPassive), "UpdateHUD")]
        public static class NoCopyCannonHud
        {
            /// <summary>
            /// With no copies everything runs; otherwise only when the owner is set and is not a
            /// copy, so a null owner is skipped.
            /// </summary>
            static bool Prefix(DavyJonesPassive __instance) => CoopCopies.Count == 0 || (__instance._owner != null && !CoopCopies.IsCopy(__instance._owner));
        }

        [HarmonyPatch(typeof(Characters.Abilities.Weapons.DavyJones.DavyJonesPassive.Instance), "OnAttach")]
        public static class NoCopyCannonHudShow
        {
            /// <summary>
            /// OnAttach and OnDetach are skipped together for copies, so a copy never shows or
            /// hides the cannon HUD.
            /// </summary>
            static bool Prefix(DavyJonesPassive.Instance __instance) => !CoopCopies.IsCopy(__instance.owner);
        }

        [HarmonyPatch(typeof(Characters.Abilities.Weapons.DavyJones.DavyJonesPassive.Instance), "OnDetach")]
        public static class NoCopyCannonHudHide
        {
            static bool Prefix(DavyJonesPassive.Instance __instance) => !CoopCopies.IsCopy(__instance.owner);
        }

        /// <summary>
        /// Types the walk keeps as references instead of entering their fields.
        /// </summary>
        internal static bool Followed(Type type) =>
            type == typeof(GameObject) || typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type);

        /// <summary>
        /// Other Unity objects, such as non-script components or assets, are never followed.
        /// </summary>
        private static bool Alive(object item)
        {
            if (!(item is GameObject || item is MonoBehaviour || item is ScriptableObject))
                return false;
            return (UnityEngine.Object)item != null; // destroyed objects read as null
        }

        /// <summary>
        /// Lazily yields the live Unity references reachable through value's fields, entering plain
        /// objects to depth 4, five levels in all. Collections give at most 64 items, and fields
        /// that throw on read are skipped. Only the depth limit stops cycles among plain objects.
        /// </summary>
        private static IEnumerable<UnityEngine.Object> ReferencesIn(object value, int depth)
        {
            if (value == null || depth > 4)
                yield break;
            foreach (FieldInfo f in FieldsOf(value.GetType()))
            {
                object fieldValue;
                try { fieldValue = f.GetValue(value); } catch { continue; }
                switch (fieldValue)
                {
                    case null:
                        break;
                    case UnityEngine.Object u:
                        if (Alive(u)) yield return u;
                        break;
                    // Strings are IEnumerable too, but are excluded so their characters are not
                    // walked.
                    case IEnumerable list when !(fieldValue is string):
                        int n = 0;
                        foreach (object item in list)
                        {
                            if (++n > 64)
                                break;
                            if (item is UnityEngine.Object o)
                            {
                                if (Alive(o)) yield return o;
                            }
                            else if (item != null)
                                foreach (UnityEngine.Object inner in ReferencesIn(item, depth + 1))
                                    yield return inner;
                        }
                        break;
                    default:
                        // A plain class or boxed struct is entered one level deeper.
                        foreach (UnityEngine.Object inner in ReferencesIn(fieldValue, depth + 1))
                            yield return inner;
                        break;
                }
            }
        }

        /// <summary>Fields that can lead to a prefab, inherited ones included, cached per type.</summary>
        internal static FieldInfo[] FieldsOf(Type type)
        {
            if (RelevantFields.TryGetValue(type, out FieldInfo[] cached))
                return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    Type ft = f.FieldType;
                    if (f.IsLiteral || ft.IsPrimitive || ft.IsEnum || ft == typeof(string)
                        || typeof(Delegate).IsAssignableFrom(ft) || ft.IsPointer
                        || ft == typeof(Vector2) || ft == typeof(Vector3) || ft == typeof(Color) || ft == typeof(Quaternion))
                        continue;
                    if (!(Followed(ft) || (ft.IsArray && ft.GetElementType() is Type e && Opened(e))))
                    {
                        if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
                            continue;
                        if (ft.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(ft))
                        {
                            Type[] args = ft.GetGenericArguments();
                            if (args.Length != 1 || !Opened(args[0]))
                                continue;
                        }
                        else if (!ft.IsSerializable && !ft.IsValueType)
                            continue;
                    }
                    list.Add(f);
                }
            // The assignment caches the array and returns it.
            return RelevantFields[type] = list.ToArray();
        }

        /// <summary>
        /// True for followed types and for any plain type that might hold them; other Unity
        /// objects, primitives, enums and strings are excluded.
        /// </summary>
        private static bool Opened(Type t) => Followed(t)
                                 || (!typeof(UnityEngine.Object).IsAssignableFrom(t) && !t.IsPrimitive && !t.IsEnum && t != typeof(string));
    }
}
