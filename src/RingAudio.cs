using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    /// <summary>
    /// Audio for the ring. WAV effects and voice lines play through the mixer. The character-select
    /// theme, and the charge clip when its WAV is missing, play as MP3s through Windows MCI.
    /// Every MCI command runs on one worker thread. If that thread cannot open the files, the
    /// commands run on the game thread instead.
    /// </summary>
    internal static class RingAudio
    {
        /// <summary>
        /// MCI aliases name the open devices in every command string. They must match the literal
        /// aliases in the play, stop and resume commands below.
        /// </summary>
        private const string ChargeAlias = "haljordan_charge";
        private const string ThemeAlias = "haljordan_menu";
        private const uint ApartmentThreaded = 0x2; // COINIT_APARTMENTTHREADED
        private static System.Threading.Thread worker;
        private static readonly Queue<Action> Pending = new Queue<Action>();
        private static readonly AutoResetEvent Signal = new AutoResetEvent(false);
        /// <summary>
        /// The last volume sent per alias, on the 0-1000 scale. An unchanged volume sends no MCI
        /// command.
        /// </summary>
        private static readonly Dictionary<string, int> LastVolume = new Dictionary<string, int>();
        /// <summary>
        /// The aliases that opened successfully. It is read from the game thread and written on the
        /// worker, so every access takes a lock on it.
        /// </summary>
        private static readonly HashSet<string> Opened = new HashSet<string>();
        private static volatile bool running;
        /// <summary>
        /// Set once the worker has given up. From then on Enqueue runs each action at once on the
        /// caller's thread.
        /// </summary>
        private static volatile bool synchronous;

        // WAV sounds go through the mixer; the MP3s keep their MCI devices.
        private static WaveMixer.Clip chargeClip;
        private static WaveMixer.Clip slamClip;
        private static WaveMixer.Clip windClip;
        private static WaveMixer.Clip finisherClip;
        private static SoundPool blastVariants;
        private static SoundPool punchVariants;
        private static SoundPool boostVariants;
        private static SoundPool swingVariants;
        private static SoundPool jumpVariants;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr reserved, uint coInit);

        /// <summary>
        /// Runs the mixer setup and WAV decoding on the caller's thread first. The MCI files are
        /// opened afterwards on the worker, which blocks this call for up to 15 seconds.
        /// </summary>
        internal static void Initialize(string pluginDirectory)
        {
            Func<string, string> path = file => Path.Combine(pluginDirectory, file);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            WaveMixer.Start();
            LoadEffects(path);
            long mixerReady = stopwatch.ElapsedMilliseconds;
            // Set before Start so the worker loop does not exit after its first pass.
            running = true;
            worker = new Thread(WorkerLoop) { IsBackground = true, Name = "HalJordanRingAudio" };
            // Prefer an STA worker; if that cannot be requested, the thread runs in its default apartment.
            try { worker.SetApartmentState(ApartmentState.STA); }
            catch (Exception ex) { Plugin.ModLogger.LogWarning("Could not request an STA audio thread: " + ex.Message); }
            worker.Start();
            // Open the MCI files before any sound needs them.
            var openDone = new ManualResetEvent(false);
            Enqueue(() => { OpenMci(path); openDone.Set(); });
            // If the wait times out, the open may still finish later on the worker. The Opened
            // check below only sees what has completed by now.
            if (!openDone.WaitOne(TimeSpan.FromSeconds(15))) Plugin.ModLogger.LogWarning("Theme audio did not finish opening within 15 seconds.");
            bool opened;
            lock (Opened) { opened = Opened.Count > 0; }
            // An empty Opened set also results when both MP3 files are simply absent. In that case
            // the game-thread retry opens nothing either.
            if (!opened)
            {
                // Nothing opened on the worker: stop it and send every MCI command from the game thread.
                Plugin.ModLogger.LogWarning("Theme audio could not open files on its worker thread; using the game thread instead.");
                // Clearing running and signalling lets the worker drain its queue and leave its
                // loop. Only then does synchronous route later commands to this thread.
                running = false;
                Signal.Set();
                worker.Join(TimeSpan.FromSeconds(2));
                synchronous = true;
                // Retried here on the game thread, so the theme and charge fallback open in the
                // caller's apartment instead.
                OpenMci(path);
            }
            Plugin.ModLogger.LogInfo(string.Format(
                "Ring audio ready in {0} ms: mixer={1}, charge={2}, " +
                "wind={3}, theme={4}, finisher={5}, slam={6}, " +
                "blasts={7}, punches={8}, boosts={9}, swings={10}, " +
                "jumps={11}, dcuoGroups={12} ({13} files).",
                mixerReady, WaveMixer.Ready,
                chargeClip != null ? string.Format("wav {0:0.0} s", chargeClip.Seconds) : (IsOpen(ChargeAlias) ? "mp3" : "none"),
                windClip != null, IsOpen(ThemeAlias), finisherClip != null, slamClip != null,
                blastVariants.Count, punchVariants.Count, boostVariants.Count, swingVariants.Count,
                jumpVariants.Count, Named.Count, Named.Values.Sum(pool => pool.Count)));
        }

        /// <summary>
        /// Whether the named Corps_* sound groups, when present, replace the default effects.
        /// </summary>
        internal static bool CorpsSounds { get; set; }

        internal static bool HasNamed(string group)
            => Named.TryGetValue(group, out SoundPool pool) && pool.Count > 0;

        internal static void PlayNamed(string group, float volume)
        {
            if (Named.TryGetValue(group, out SoundPool pool)) PlayFrom(pool, volume);
        }

        /// <summary>
        /// Plays a clip and returns its voice plus its length in seconds, so a caller can stop it
        /// when its part of a longer animation ends rather than letting it ride into the next one.
        /// The voice is -1 when nothing played (no clip, or the game is paused).
        /// </summary>
        internal static int PlayNamedVoice(string group, float volume, out float seconds)
        {
            seconds = 0f;
            // Returns -1 while the game is paused, so nothing starts during a pause. StopVoice
            // treats -1 as nothing to stop.
            if (!Named.TryGetValue(group, out SoundPool pool) || pool.Count == 0 || Time.timeScale <= 0f) return -1;
            WaveMixer.Clip clip = pool.Next();
            seconds = clip.Seconds;
            // WaveMixer.Play gives 0 for a sound it dropped (mixer not ready), which played nothing.
            int voice = WaveMixer.Play(clip, SfxVolume(volume), false);
            return voice > 0 ? voice : -1;
        }

        /// <summary>
        /// Negative voices are ignored, which covers the -1 returned by PlayNamedVoice.
        /// </summary>
        internal static void StopVoice(int voice) { if (voice >= 0) WaveMixer.StopVoice(voice); }

        /// <summary>The length of one clip from a group, in seconds; 0 when there is none.</summary>
        internal static float NamedLength(string group)
            => Named.TryGetValue(group, out SoundPool pool) && pool.Count > 0 ? pool.Next().Seconds : 0f;

        // Named sound groups: each WAV file is playable under its name, a trailing _number dropped,
        // so numbered files become variants of one group. Voice pack files carry their folder's
        // name as a prefix (Pack:Name).
        private static readonly Dictionary<string, SoundPool> Named = new Dictionary<string, SoundPool>();

        private static void LoadEffects(Func<string, string> path)
        {
            // A missing file yields null, and SoundPool.Add drops nulls. Each pool holds only the
            // files that exist, and a pool can be empty.
            WaveMixer.Clip Decoded(string file) => File.Exists(path(file)) ? WaveMixer.Load(path(file)) : null;
            chargeClip = Decoded("RingQuickCharge.wav");
            slamClip = Decoded("RingSlam.wav");
            windClip = Decoded("WindLoop.wav");
            finisherClip = Decoded("PunchFinisher.wav");

            blastVariants = new SoundPool();
            blastVariants.Add(Decoded("RingBlast.wav"));
            punchVariants = new SoundPool();
            // Nine files in all: Punch_0_0 through Punch_2_2, sequence major.
            for (int sequence = 0; sequence < 3; sequence++)
            for (int beat = 0; beat < 3; beat++)
                punchVariants.Add(Decoded(string.Format("Punch_{0}_{1}.wav", sequence, beat)));
            boostVariants = new SoundPool();
            swingVariants = new SoundPool();
            jumpVariants = new SoundPool();
            for (int variant = 0; variant < 3; variant++)
            {
                boostVariants.Add(Decoded(string.Format("Boost_{0}.wav", variant)));
                swingVariants.Add(Decoded(string.Format("Swing_{0}.wav", variant)));
                jumpVariants.Add(Decoded(string.Format("Jump_{0}.wav", variant)));
            }
            foreach (string name in new[] { "Strat_Input", "Strat_Ready", "Strat_Fail" })
            {
                var pool = new SoundPool();
                pool.Add(Decoded(name + ".wav"));
                Named[name] = pool;
            }
            // The ThemeIntro group is added only when its file exists, so HasNamed("ThemeIntro")
            // shows whether it was supplied.
            if (File.Exists(path("ThemeIntro.wav")))
            {
                var pool = new SoundPool();
                pool.Add(Decoded("ThemeIntro.wav"));
                Named["ThemeIntro"] = pool;
            }
            string packs = path("VoicePacks");
            if (Directory.Exists(packs))
                foreach (string directory in Directory.GetDirectories(packs))
                    LoadGroups(directory, Path.GetFileName(directory) + ":");
            string dcuo = path("DCUO");
            if (!Directory.Exists(dcuo)) return;
            // DCUO files use no prefix, and Voice_ and Kilowog files are excluded from them.
            LoadGroups(dcuo, string.Empty, name => !name.StartsWith("Voice_", StringComparison.Ordinal)
                && !name.StartsWith("Kilowog", StringComparison.Ordinal));
        }

        /// <summary>Whether a voice pack folder supplied any Voice_ sounds.</summary>
        internal static bool HasVoicePack(string pack)
            => Named.Keys.Any(k => k.StartsWith(pack + ":Voice_", StringComparison.Ordinal));

        private static void LoadGroups(string directory, string prefix, Func<string, bool> include = null)
        {
            // Files load in ordinal name order, so each group's variants keep the same order on
            // every machine and culture.
            foreach (string file in Directory.GetFiles(directory, "*.wav").OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (include != null && !include(name)) continue;
                // Only a trailing all-digit segment is dropped. "Punch_02" joins the group
                // "Punch", while "Voice_Hello" stays whole. A name like "_3" keeps its underscore,
                // because cut must be above 0.
                int cut = name.LastIndexOf('_');
                string group = prefix + (cut > 0 && int.TryParse(name.Substring(cut + 1), out _)
                    ? name.Substring(0, cut) : name);
                if (!Named.TryGetValue(group, out SoundPool pool))
                {
                    pool = new SoundPool();
                    Named[group] = pool;
                }
                // A load that returns null is dropped by Add, but the group entry stays with Count
                // 0. That is why HasNamed and Corps check Count.
                pool.Add(WaveMixer.Load(file));
            }
        }

        /// <summary>Anything that fails to open is skipped, and the mod keeps working without it.</summary>
        private static void OpenMci(Func<string, string> path)
        {
            OpenNow(ThemeAlias, path("CharacterSelectTheme.mp3"));
            // The charge clip stays on MCI only as the fallback for a failed WAV load.
            if (chargeClip == null) OpenNow(ChargeAlias, path("RingQuickCharge.mp3"));
        }

        internal static void Shutdown()
        {
            List<string> aliases;
            // A snapshot is taken under the lock so the closes below do not iterate a set the
            // worker may be changing.
            lock (Opened) aliases = new List<string>(Opened);
            // Close commands are queued before running is cleared. The worker drains the whole
            // queue before it tests running again, so they still execute.
            foreach (string alias in aliases) Send("close " + alias, logErrors: false);
            running = false;
            Signal.Set();
            // The worker wakes at least every 250 ms. The two-second join bounds how long shutdown
            // can block.
            worker?.Join(TimeSpan.FromSeconds(2));
            WaveMixer.Stop();
            charging = themePlaying = false;
            chargeVoice = windVoice = 0;
        }

        internal static void PlayBlast()
            => PlayFrom(Corps("Corps_Blast") ?? blastVariants, RingConfig.BlastVolume.Value);

        internal static void PlayPunch()
            => PlayFrom(Corps("Corps_Punch") ?? punchVariants, RingConfig.PunchVolume.Value);

        internal static void PlayBoost()
            => PlayFrom(Corps("Corps_Boost") ?? boostVariants, RingConfig.FlightVolume.Value);

        internal static void PlaySwing()
            => PlayFrom(Corps("Corps_Swing") ?? swingVariants, RingConfig.PunchVolume.Value);

        internal static void PlayJump()
            => PlayFrom(jumpVariants, RingConfig.FlightVolume.Value);
        /// <summary>
        /// A named Corps clip takes priority when it exists; otherwise the single WAV is used. A
        /// null result makes PlayOne do nothing.
        /// </summary>
        internal static void PlayFinisher() => PlayOne(Corps("Corps_Finisher")?.Next() ?? finisherClip, RingConfig.PunchVolume.Value);
        internal static void PlaySlam() => PlayOne(Corps("Corps_Slam")?.Next() ?? slamClip, RingConfig.BlastVolume.Value);

        /// <summary>The named Corps sound for a play, when the switch is on and it exists.</summary>
        private static SoundPool Corps(string group)
            => CorpsSounds && Named.TryGetValue(group, out SoundPool pool) && pool.Count > 0 ? pool : null;

        /// <summary>
        /// These flags are only touched from the game thread; the worker only ever runs queued MCI
        /// strings.
        /// </summary>
        private static bool charging, paused, themePlaying, themeStarted, restartTheme;
        private static int chargeVoice, windVoice;

        internal static void BeginCharge()
        {
            // Charging is recorded even when the charge sound is disabled, so EndCharge and Update
            // still see a consistent state.
            charging = true;
            if (!RingConfig.QuickChargeEnabled.Value) return;
            bool loop = RingConfig.LoopChargeClip.Value;
            if (chargeClip != null)
            {
                // Any earlier charge voice is stopped first, so repeated BeginCharge calls never
                // stack loops.
                WaveMixer.StopVoice(chargeVoice);
                chargeVoice = WaveMixer.Play(chargeClip, SfxVolume(RingConfig.QuickChargeVolume.Value), loop);
                return;
            }
            if (!IsOpen(ChargeAlias)) return;
            ApplyVolume(ChargeAlias, RingConfig.QuickChargeVolume.Value);
            Send(loop ? "play haljordan_charge from 0 repeat" : "play haljordan_charge from 0");
        }

        internal static void EndCharge()
        {
            // The guard makes EndCharge idempotent, so the MCI stop is not sent on every call.
            if (!charging) return;
            charging = false;
            if (chargeClip != null) { WaveMixer.StopVoice(chargeVoice); chargeVoice = 0; return; }
            Send("stop haljordan_charge", false);
        }

        /// <summary>
        /// One looping wind voice while diving, its volume following the given intensity; it stops
        /// when the intensity drops to nearly zero.
        /// </summary>
        internal static void SetWind(float intensity)
        {
            if (windClip == null) return;
            // Intensities at or below 0.01 count as silence and free the looping voice instead of
            // playing it near zero volume.
            if (intensity <= 0.01f)
            {
                if (windVoice != 0) { WaveMixer.StopVoice(windVoice); windVoice = 0; }
                return;
            }
            float volume = SfxVolume(intensity * RingConfig.FlightVolume.Value);
            // A new voice is also started when the old one has ended on its own, so the wind
            // recovers after the mixer drops it.
            if (windVoice == 0 || !WaveMixer.IsPlaying(windVoice)) windVoice = WaveMixer.Play(windClip, volume, true);
            else WaveMixer.SetVolume(windVoice, volume);
        }

        /// <summary>
        /// Starts the theme over from the top: at once when it is playing, otherwise on its next start.
        /// </summary>
        internal static void RestartTheme()
        {
            if (!IsOpen(ThemeAlias)) return;
            // themeStarted is set so a later SetTheme resume does not replay from the top.
            if (themePlaying) { Send("play haljordan_menu from 0 repeat"); themeStarted = true; }
            else restartTheme = true;
            Plugin.ModLogger.LogInfo($"Green Lantern theme restarted for Hal's intro (playing={themePlaying}).");
        }

        /// <summary>Whether the theme's MP3 opened, so that it can play at all.</summary>
        internal static bool ThemeOpen => IsOpen(ThemeAlias);

        internal static void SetTheme(bool play, float volume)
        {
            if (!IsOpen(ThemeAlias)) return;
            // The volume is re-applied on every call while playing, so changes to the game's
            // volume settings reach MCI. ApplyVolume skips values that have not changed.
            if (play) ApplyVolume(ThemeAlias, volume, ThemeChannel());
            // Play and pause commands are sent only on a change of state, not every frame.
            if (play == themePlaying) return;
            themePlaying = play;
            if (play)
            {
                // `from 0 repeat` plays looping from the top; resume continues a paused theme
                // unless a restart was asked for.
                Send(themeStarted && !restartTheme ? "resume haljordan_menu" : "play haljordan_menu from 0 repeat");
                themeStarted = true;
                restartTheme = false;
            }
            else Send("pause " + ThemeAlias);
        }

        /// <summary>Pauses and resumes the sounds with the game.</summary>
        internal static void Update()
        {
            bool pausedNow = Time.timeScale <= 0f;
            // Acts only on transitions, so the mixer and MCI get one pause or resume per change.
            if (pausedNow == paused) return;
            paused = pausedNow;
            WaveMixer.SetPaused(pausedNow);
            // Only the MP3 charge needs an MCI pause; the mixer handles every WAV voice.
            if (charging && chargeClip == null)
                Send((pausedNow ? "pause " : "resume ") + ChargeAlias, logErrors: false);
        }

        /// <summary>
        /// A null channel makes ApplyVolume scale the theme by master volume alone.
        /// </summary>
        private static string ThemeChannel() => RingConfig.ThemeFollowsMusicVolume.Value ? "volume_music" : null;

        private static void PlayFrom(SoundPool pool, float volume) { if (pool != null && pool.Count > 0) PlayOne(pool.Next(), volume); }

        private static void PlayOne(WaveMixer.Clip clip, float volume)
        {
            if (clip != null && Time.timeScale > 0f) WaveMixer.Play(clip, SfxVolume(volume), false);
        }

        // The effect's own volume, scaled by the game's master and sound-effect volumes.
        private static float SfxVolume(float volume)
            => Mathf.Clamp01(volume) * GameVolume("volume_master") * GameVolume("volume_sfx");

        private static bool IsOpen(string alias)
        {
            lock (Opened) return Opened.Contains(alias);
        }

        private static void ApplyVolume(string alias, float volume, string channelConVar = "volume_sfx")
        {
            float channel = channelConVar != null ? GameVolume(channelConVar) : 1f;
            // The result is on MCI's 0-1000 scale. For example, volume 0.8 with master at 50 and
            // the channel at 100 gives 0.8 × 0.5 × 1 × 1000 = 400.
            int mciVolume = Mathf.RoundToInt(Mathf.Clamp01(volume) * GameVolume("volume_master") * channel * 1000f);
            if (LastVolume.TryGetValue(alias, out int previous) && previous == mciVolume) return;
            LastVolume[alias] = mciVolume;
            Send($"setaudio {alias} volume to {mciVolume}", logErrors: false);
        }

        /// <summary>A game volume ConVar as a 0-1 fraction; absent or unreadable reads as full volume.</summary>
        internal static float GameVolume(string conVarName)
        {
            var conVar = RoR2.Console.instance != null ? RoR2.Console.instance.FindConVar(conVarName) : null;
            if (conVar == null || !float.TryParse(conVar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out float percent)) return 1f;
            // ConVars hold percentages: "75" reads as 0.75, and values above 100 clamp to 1.
            return Mathf.Clamp01(percent / 100f);
        }

        private static void Send(string command, bool logErrors = true)
            => Enqueue(() => SendNow(command, logErrors));

        private static void Enqueue(Action action)
        {
            // In synchronous mode the action runs inline on the caller, since no worker remains to
            // drain the queue.
            if (synchronous) { action(); return; }
            lock (Pending) Pending.Enqueue(action);
            Signal.Set();
        }

        private static void WorkerLoop()
        {
            // Initialize COM as apartment-threaded before any MCI command runs, and log what the thread got.
            int coInit = CoInitializeEx(IntPtr.Zero, ApartmentThreaded);
            Plugin.ModLogger.LogInfo($"Theme audio thread: apartment={Thread.CurrentThread.GetApartmentState()}, CoInitializeEx=0x{coInit:X8}.");
            do
            {
                // The 250 ms timeout lets the loop notice that running was cleared even if a
                // signal is missed.
                Signal.WaitOne(250);
                while (true)
                {
                    Action action;
                    lock (Pending)
                    {
                        // The lock is held only to dequeue, so Enqueue is never blocked while a
                        // slow MCI command runs.
                        if (Pending.Count == 0) break;
                        action = Pending.Dequeue();
                    }
                    // A failing command is logged and skipped, so one bad action cannot end the
                    // worker.
                    try { action(); }
                    catch (Exception ex) { Plugin.ModLogger.LogWarning("Ring audio command failed: " + ex.Message); }
                }
            } while (running);
        }

        private static bool OpenNow(string alias, string path)
        {
            if (!File.Exists(path))
            {
                Plugin.ModLogger.LogWarning("Ring audio file not found: " + path);
                return false;
            }
            // Any previous device under the same alias is closed first, so a second OpenMci does
            // not fail on a duplicate alias. Its own failure is expected and not logged.
            SendNow("close " + alias, logErrors: false);
            // The quotes keep a plugin path that contains spaces in one MCI argument.
            if (!SendNow($"open \"{path}\" type mpegvideo alias {alias}", true)) return false;
            lock (Opened) Opened.Add(alias);
            return true;
        }

        /// <summary>Runs one MCI command, logging MCI's own text for a failed one when asked to.</summary>
        private static bool SendNow(string command, bool logErrors)
        {
            int error = mciSendString(command, null, 0, IntPtr.Zero);
            if (error == 0) return true;
            if (logErrors)
            {
                var text = new StringBuilder(256);
                mciGetErrorString(error, text, text.Capacity);
                Plugin.ModLogger.LogWarning($"MCI '{command}' failed ({error}): {text}");
            }
            return false;
        }

        /// <summary>Clips of one sound; each pick avoids repeating the previous clip.</summary>
        private sealed class SoundPool
        {
            private readonly List<WaveMixer.Clip> clips = new List<WaveMixer.Clip>();
            private int last = -1;

            internal int Count => clips.Count;

            internal void Add(WaveMixer.Clip clip)
            {
                if (clip != null) clips.Add(clip);
            }

            internal WaveMixer.Clip Next()
            {
                if (clips.Count == 0) return null;
                int index = 0;
                if (clips.Count > 1)
                {
                    // Range's upper bound is exclusive, so this picks from Count-1 slots. Indices
                    // at or past the last pick shift up by one. With three clips and last 1, a 0
                    // stays 0 and a 1 becomes 2, so the previous clip never repeats.
                    index = UnityEngine.Random.Range(0, clips.Count - 1);
                    if (index >= last && last >= 0) index++;
                }
                last = index;
                return clips[index];
            }
        }
    }
}
