/*
 * Three separate helpers support co-op play. ReviveSound synthesizes a heartbeat, a landing chime
 * and a sticker pop into mono sample buffers, builds each Unity clip on first use and plays it
 * through the SoundManager at the configured volume. RunRejoin keeps one remembered run (host,
 * seed, host name) in memory and in a small tab-separated file. Callers check Offers before
 * suggesting a rejoin, Remember on a new run and Forget when it ends. SanctuarySync patches the
 * Essence Sanctuary with Harmony so that every player in an active session gets the same room
 * piece, derived from the run seed, room and area name, and its start event goes straight to the
 * Accepted state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Short synthesized sounds: a heartbeat while waiting for a revive, a chime when the revive
    /// lands, and a pop for stickers. Each clip is built once, on first use.
    /// </summary>
    internal static class ReviveSound
    {
        /// <summary>
        /// Samples per second for every clip; a clip's length is seconds times this, truncated, so
        /// 0.42 s gives 18522 samples.
        /// </summary>
        public const int Rate = 44_100;

       
        private const float BeatLength = 0.42f, BeatGain = 1f;

        /// <summary>
        /// Attack is the 4 ms linear fade-in shared by Thump and Bell, so no tone starts at full
        /// level; LandGain doubles as the default volume when no config entry exists.
        /// </summary>
        private const float LandLength = 0.95f, LandGain = 0.6f, Attack = 0.004f;

       
        /// <summary>
        /// BeatFloor is the heartbeat volume at zero strength, relative to full, and also serves as
        /// the pop's swell level; BeatDrive is the tanh drive Finish applies to the heartbeat.
        /// </summary>
        private const float BeatFloor = 0.8f, BeatDrive = 1.5f;

        /// <summary>
        /// Each instance is shared across plays, so Play overwrites its volume on every call.
        /// </summary>
        private static FX.SoundInfo _beat, _land, _pop; // created lazily

        /// <summary>
        /// With no config entry the volume is 0.6; any value is clamped to 0..1.
        /// </summary>
        private static float Volume =>
            UnityEngine.Mathf.Clamp01(Plugin.CoopReviveSound?.Value ?? LandGain);

        /// <summary>One heartbeat, louder the higher <paramref name="strength"/>.</summary>
        public static void Beat(float strength)
        {
            // Strength is clamped to 0..1 and maps to 80%..100% of the volume; for example, Volume
            // 0.6 and strength 0.5 give 0.6 × 0.9 = 0.54.
            float volume = Volume * UnityEngine.Mathf.Lerp(BeatFloor, 1f, UnityEngine.Mathf.Clamp01(strength));
            // A zero volume skips building too, so a muted setting never creates the clip.
            if (volume <= 0f)
            {
                return;
            }
            Guard.Run("Revive heartbeat", () =>
            {
                // If Make throws, the assignment never happens and the field stays null, so a
                // later call builds again.
                _beat ??= Make("SkulInsight_ReviveHeartbeat", BeatSamples(), 0.12f);
                Play(_beat, volume);
            });
        }

 
        public static void Landed(bool strong)
        {
            float volume = Volume * (strong ? 1f : 0.5f);
            if (volume <= 0f)
            {
                return;
            }
            Guard.Run("Revive sound", () =>
            {
                _land ??= Make("SkulInsight_ReviveLanded", LandSamples(), 0.2f);
                Play(_land, volume);
            });
        }

     
        public static void Pop()
        {
            float volume = Volume * 0.5f;
            if (volume <= 0f)
            {
                return;
            }
            Guard.Run("Sticker sound", () =>
            {
                _pop ??= Make("SkulInsight_StickerPop", PopSamples(), 0.1f);
                Play(_pop, volume);
            });    
        }

        /// <summary>
        /// A 9702-sample pop: a swell gliding from 420 to 880 Hz over the first 90 ms, then a 1320
        /// Hz bell from 60 ms with a 50 ms decay, normalized to a peak of 0.7.
        /// </summary>
        internal static float[] PopSamples()
        {
            var output = new float[(int)(Rate * 0.22)];
            Rise(output, 0f, 0.09f, 420f, 880f, BeatFloor);
            Bell(output, 1320f, 0.06f, 0.05f, 0.35f);
            return Finish(output, 0.7f);
        }

       
        private static FX.SoundInfo Make(string name, float[] samples, float uniqueTime)
        {
            // A mono clip at Rate with the stream flag off, sized to the sample count.
            var clip = UnityEngine.AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return new FX.SoundInfo(clip) { _uniqueTime = uniqueTime };
        }

   
        private static void Play(FX.SoundInfo sound, float volume)
        {
            sound._volume = volume;
            // The volume is written into the shared SoundInfo just before playing; with no
            // SoundManager instance nothing plays.
            Singletons.PersistentSingleton<SoundManager>.Instance?
                .PlaySound(sound, UnityEngine.Vector3.zero);
        }

        /// <summary>Two thumps, the second higher and weaker.</summary>
        internal static float[] BeatSamples()
        {
            // 18522 samples. The second thump starts 150 ms later, glides from higher (190→80 Hz
            // against 150→62 Hz) and sits at 0.7 of the first's level.
            var output = new float[(int)(Rate * BeatLength)];
            Thump(output, 0f, 150f, 62f, 0.035f, 0.075f, 1f);
            Thump(output, 0.15f, 190f, 80f, 0.03f, 0.055f, 0.7f);
            return Finish(output, BeatGain, BeatDrive);
        }

        internal static float[] LandSamples()
        {
            // 41895 samples: a low thump and a rising swell under the first 200 ms, with bells on
            // top.
            var output = new float[(int)(Rate * LandLength)];
            Thump(output, 0f, 170f, 55f, 0.05f, 0.13f, 1.1f);
            Rise(output, 0f, 0.2f, 300f, 1250f, 0.16f);

        
            // The bell starts step by 60 ms (30, 90, 150 ms), and the last two start together at
            // 210 ms; the 880 Hz bell is the loudest and has the longest decay.
            Bell(output, 440f, 0.03f, 0.1f, 0.55f);
            Bell(output, 554.37f, 0.09f, 0.11f, 0.6f);
            Bell(output, 659.25f, 0.15f, 0.13f, 0.7f);
            Bell(output, 880f, 0.21f, 0.24f, 1f);
            Bell(output, 1318.51f, 0.21f, 0.14f, 0.3f);
            return Finish(output, LandGain);
        }

        /// <summary>
        /// Adds, rather than writes, a gliding tone with two overtones, so calls layer on one
        /// buffer.
        /// </summary>
        private static void Thump(
            float[] output, float start, float from, float to, float sweep, float decay, float level)
        {
    
            // The start time is truncated to a sample index; t then counts seconds from that
            // start.
            int first = (int)(Rate * start);
            for (int i = first; i < output.Length; i++)
            {
                double t = (double)i / Rate - start;
                // Linear ramp over Attack, times exponential decay; for example, with decay 0.075
                // the envelope is about 0.26 at 0.1 s.
                double env = Math.Min(1, t / Attack) * Math.Exp(-t / decay);
                // The envelope is below 1e-4 only after about 9.2 decay constants, so short clips
                // usually run to their end; the Attack check keeps the first sample, where env is
                // 0, from stopping the loop.
                if (env < 0.0001 && t > Attack)
                {
                    break;
                }
                // Integral of a frequency that falls exponentially from `from` to `to` with time
                // constant `sweep`, so the pitch glides without phase jumps.
                double phase = 2 * Math.PI * (to * t + (from - to) * sweep * (1 - Math.Exp(-t / sweep)));
                output[i] += (float)(level * env
                    * (Math.Sin(phase) + 0.45 * Math.Sin(2 * phase) + 0.2 * Math.Sin(3 * phase)));
            }
        }


        /// <summary>
        /// The same envelope and early stop as Thump, but at a fixed frequency with weaker
        /// overtones (0.3 and 0.12).
        /// </summary>
        private static void Bell(float[] output, float freq, float start, float decay, float level)
        {
            int first = (int)(Rate * start);
            for (int i = first; i < output.Length; i++)
            {
                double t = (double)i / Rate - start;
                double env = Math.Min(1, t / Attack) * Math.Exp(-t / decay);
                if (env < 0.0001 && t > Attack)
                {
                    break;
                }
                double phase = 2 * Math.PI * freq * t;
                output[i] += (float)(level * env
                    * (Math.Sin(phase) + 0.3 * Math.Sin(2 * phase) + 0.12 * Math.Sin(3 * phase)));
            }
        }

        private static void Rise(
            float[] output, float start, float length, float from, float to, float level)
        {
            // Unlike Thump and Bell, the loop runs for a fixed length and stops at the buffer's
            // end if that comes first.
            int first = (int)(Rate * start), count = (int)(Rate * length);
            double phase = 0;
            for (int i = 0; i < count && first + i < output.Length; i++)
            {
                double p = (double)i / count; // the sweep runs while the rise swells
                // The frequency rises with p², slowly at first; accumulating phase per sample
                // keeps the sweep continuous.
                phase += 2 * Math.PI * (from + (to - from) * p * p) / Rate;
                // A half-sine envelope swells to full level at mid-length and returns to zero.
                output[first + i] += (float)(level * Math.Sin(Math.PI * p) * Math.Sin(phase));
            }
        }

        /// <summary>Fade the last 10 ms out, then scale to peak at <paramref name="gain"/>, driven soft when <paramref name="drive"/> is set.</summary>
        private static float[] Finish(float[] output, float gain, float drive = 0f)
        {
            // At 44100 Hz, 441 samples are 10 ms; a buffer shorter than this would index below
            // zero.
            int count = output.Length, fade = 441; // 10 ms, too short to hear the cut
            for (int i = 0; i < fade; i++)
            {
                // Linear ramp: the last sample is multiplied by 0, and the one 440 from the end by
                // 440/441.
                output[count - 1 - i] *= (float)i / fade;
            }
            float peak = 0f;
            foreach (float value in output)
            {
                peak = Math.Max(peak, Math.Abs(value));
            }
            // A silent buffer is returned unscaled, which avoids dividing by a zero peak.
            if (peak <= 0f)
            {
                return output;
            }
            // Dividing by tanh(drive) keeps the peak at exactly gain; with drive 1.5 a sample at
            // half the peak becomes tanh(0.75)/tanh(1.5) ≈ 0.70 of gain, so quiet parts are
            // lifted.
            double norm = drive > 0f ? Math.Tanh(drive) : 1;
            for (int i = 0; i < count; i++)
            {
                double normalized = output[i] / peak;
                output[i] = (float)(gain * (drive > 0f ? Math.Tanh(drive * normalized) / norm : normalized));
            }
            return output;
        }
    }

    /// <summary>
    /// Holds at most one remembered run, cached after the first read and mirrored to a file under
    /// ModData.Root unless PathOverride is set.
    /// </summary>
    internal static class RunRejoin
    {
        /// <summary>
        /// Parse returns null for any text whose first field is not exactly this.
        /// </summary>
        private const string Version = "1";

        private const string FileName = "coop_rejoin.txt";

        /// <summary>
        /// The host and the seed of the run that was in play when the session ended, or null.
        /// Loaded once and kept.
        /// </summary>
        private static Place _place;

        /// <summary>
        /// Set before the read is tried, so a failed read is not repeated until Reload.
        /// </summary>
        private static bool _loaded;

        /// <summary>When set, the file is read from and written to this path instead.</summary>
        internal static string PathOverride;
        private static string FilePath => PathOverride ?? Path.Combine(ModData.Root, FileName);

        /// <summary>The remembered run's encoding: version, host, seed and host name, tab-separated.</summary>
        public static string Format(Place place) => string.Join(
            "\t", Version,
            place.Host.ToString(System.Globalization.CultureInfo.InvariantCulture),
            place.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            (place.HostName ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '));

        /// <summary>The remembered run's decoding; malformed data is no run at all.</summary>
        public static Place Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // The split stops at four pieces, so any tab left in the name stays inside it; Trim
            // also drops trailing spaces from the name.
            var pieces = text.Trim('\r', '\n', ' ').Split(new[] { '\t' }, 4);
            // The host must be plain digits (no sign or whitespace) and nonzero; the seed may
            // carry a sign. For example, "1\t5\t-42\tHost" gives Host 5, Seed -42 and HostName
            // "Host".
            if (pieces.Length < 3 || pieces[0] != Version
                || !ulong.TryParse(pieces[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out ulong host) || host == 0
                || !int.TryParse(pieces[2], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out int seed))
            {
                return null;
            }
            return new Place { Host = host, Seed = seed, HostName = pieces.Length > 3 ? pieces[3] : "" };
        }

        /// <summary>The remembered run, or null when there is none.</summary>
        public static Place Current
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    try
                    {
                        // A missing file means no run; unreadable or malformed content also ends
                        // as null.
                        _place = File.Exists(FilePath) ? Parse(File.ReadAllText(FilePath)) : null;
                    }
                    catch (Exception exception)
                    {
                        Plugin.Log?.LogWarning("[Coop] the remembered run could not be read: " + exception.Message);
                        _place = null;
                    }
                }
                return _place;
            }
        }

        /// <summary>Offer it only when that very run is the one in play, so the game underneath is the game it was.</summary>
        public static bool Offers(Place place, int? runSeedNow, bool sessionLive) =>
            place != null && place.Host != 0 && !sessionLive
            && runSeedNow.HasValue && runSeedNow.Value == place.Seed;

 
        public static void Remember(ulong host, string hostName, int seed)
        {
            if (host == 0)
            {
                return;
            }
            var place = new Place { Host = host, HostName = hostName ?? "", Seed = seed };
            // Reading Current loads the file first, so an unchanged run writes and logs nothing.
            if (place.Equals(Current))
            {
                return; // nothing new to write
            }
            // Memory is updated before the write, so a failed write still leaves the run
            // remembered for this session.
            _place = place;
            try
            {
                File.WriteAllText(FilePath, Format(place));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[Coop] the run could not be remembered: " + exception.Message);
            }
            Plugin.Log?.LogInfo(FormattableString.Invariant(
                $"[Coop] remembered the run with {place.HostName} (seed {seed}) for a rejoin after a crash"));
            Trace("rejoin-remembered", place.HostName, seed);
        }

        /// <summary>None left: the run ended, or the player went back on purpose.</summary>
        public static void Forget(string why)
        {
            // Going through Current loads the file first, so a run remembered in an earlier
            // session is also deleted.
            if (Current == null)
            {
                return;
            }
            _place = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("[Coop] the remembered run could not be removed: " + exception.Message);
            }
            Plugin.Log?.LogInfo("[Coop] forgot the remembered run: " + why);
            Trace("rejoin-forgotten", why, double.NaN);
        }

        /// <summary>Read it again from wherever the file points now.</summary>
        internal static void Reload()
        {
            // The next read of Current loads again from FilePath, which picks up a changed
            // PathOverride.
            _loaded = false;
            _place = null;
        }

        /// <summary>
        /// A replaceable hook; by default it writes a CoopTrace line whose other fields are left as
        /// -1, null or NaN.
        /// </summary>
        internal static Action<string, string, double> Trace = (kind, what, amount) =>
            CoopTrace.Write(kind, 0u, -1, null, what, amount, double.NaN, double.NaN, -1);

        /// <summary>One run worth coming back to: who had it and how to ask that game for it again.</summary>
        public sealed class Place : IEquatable<Place>
        {
            public ulong Host;
            public int Seed;
            public string HostName = "";

            /// <summary>
            /// Two places are equal only when host, seed and host name all match, including case.
            /// </summary>
            public bool Equals(Place other) =>
                other != null && other.Host == Host && other.Seed == Seed && other.HostName == HostName;

            public override bool Equals(object obj) => Equals(obj as Place);
            /// <summary>
            /// Equal places share host and seed, so they always get the same hash.
            /// </summary>
            public override int GetHashCode() => Host.GetHashCode() ^ Seed;
        }
    }
}

namespace DamageInsight.Coop
{
    using DamageInsight.Coop.Rules;
    using HarmonyLib;
    using Level.EssenceSanctuary;
    using Runnables;
    using Runnables.States;
    using Data;

    [HarmonyPatch(typeof(Area), "Initialize")]
    internal static class SanctuarySync
    {
        /// <summary>In a co-op session, builds the sanctuary area's room piece from the shared pick
        /// instead of the game's own; anything missing leaves it to the game.</summary>
        private static bool Prefix(Area __instance)
        {
            try
            {
                // A Harmony prefix: returning true runs the game's own Initialize, and returning
                // false replaces it.
                if (CoopWorld.Current?.Active != true)
                {
                    return true;
                }
                var rooms = __instance._roomsForThisArea;
                if (rooms == null || rooms.Length == 0)
                {
                    return true;
                }
                // The index comes from Pick, so every player with the same run seed, room and area
                // name gets the same room piece.
                int index = Pick(GameData.Save.instance.randomSeed, CoopWorld.CurrentRoom(), __instance.name, rooms.Length);
                var room = rooms[index];
                if (room == null)
                {
                    return true;
                }
                // This repeats what the skipped original would do with the chosen piece: create it
                // under the area and initialize it with the area's tilemap and state machine.
                __instance._room = UnityEngine.Object.Instantiate(room, __instance.transform);
                __instance._room.Initialize(__instance._baseTilemap, __instance._machine);
                CoopTrace.Write("sanctuary-room", CoopWorld.CurrentRoom(), index, __instance.name, room.name,
                    rooms.Length, double.NaN, double.NaN, -1);
                return false;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[Coop] Essence Sanctuary room piece: " + exception.Message + " (the game's own pick)");
                return true;
            }
        }

        /// <summary>Whether this runnable is the "Event Start" of a map that holds a sanctuary area.</summary>
        internal static bool IsStart(Runnable run)
        {
            // The event must be named "Event Start", sit under "Events", and belong to a Map that
            // contains an Area, inactive ones included.
            if (run != null && run.name == "Event Start" && run.transform.parent != null
                && run.transform.parent.name == "Events")
            {
                return run.GetComponentInParent<Level.Map>()?.GetComponentInChildren<Area>(true) != null;
            }
            return false;
        }

        /// <summary>Moves the event's state machine to its "Accepted" state, unless it is there already.</summary>
        private static void Accepted(Runnable start)
        {
            // "State" is looked up as a sibling of "Events"; if any object along the path is
            // missing, nothing changes.
            var root = start.transform.parent.parent;
            var machine = root != null ? root.Find("State")?.GetComponent<StateMachine>() : null;
            var accepted = machine != null ? machine.transform.Find("Accepted")?.GetComponent<State>() : null;
            if (accepted != null && machine.currentState != accepted)
            {
                machine.TransitTo(accepted);
            }
        }

        /// <summary>The room piece for a sanctuary area, picked the same for every player in a
        /// session: from the run's seed, the room and the area's name, so one run, room or area
        /// tells one pick from another.</summary>
        internal static int Pick(int runSeed, uint room, string area, int count)
        {
            // A count of 0 or 1, or a negative one, always gives index 0.
            if (count <= 1)
            {
                return 0;
            }
            // FNV-1a over the area name's characters, using its 32-bit offset basis and prime, so
            // different names spread to different seeds.
            uint hash = 2166136261u;
            foreach (char c in area ?? "")
            {
                hash = (hash ^ c) * 16777619u;
            }
            var random = CoopRandom.ForRoom(runSeed, (int)(room ^ hash), CoopRandom.Purpose.SanctuaryRoom);
            // Min keeps the index below count even if the generator returns 1.0; with count 3, a
            // draw of 0.7 gives index 2.
            return Math.Min(count - 1, (int)(random.NextDouble() * count));
        }

        /// <summary>
        /// Patches InvokeUnityEvent.Run so the sanctuary start is coordinated through SharedScenes
        /// in a co-op session.
        /// </summary>
        [HarmonyPatch(typeof(InvokeUnityEvent), "Run")]
        public static class StartPatch
        {
            private static bool Prefix(InvokeUnityEvent __instance)
            {
                try
                {
                    if (CoopWorld.Current?.Active != true || !IsStart(__instance))
                    {
                        return true;
                    }
                    // Only an explicit false from SharedScenes stops the event; with no
                    // SharedScenes it proceeds.
                    if (SharedScenes.Current?.RunnableStarting(__instance) == false)
                    {
                        return false;
                    }
                    // The machine is moved to Accepted before the event's own Run continues.
                    Accepted(__instance);
                    CoopTrace.Write("sanctuary-start", CoopWorld.CurrentRoom(), -1, null, null,
                        double.NaN, double.NaN, double.NaN, -1);
                    return true;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("[Coop] Essence Sanctuary start: " + exception.Message);
                    return true;
                }
            }
        }
    }
}
