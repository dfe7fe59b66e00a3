/*
 * Runs a scripted solo session as a self-test when a command line flag is present. Start is one
 * long coroutine: it skips the intro, hosts a run, sets a loadout, captures the character select
 * screen, launches the run, then steps through test sequences that each log results and save
 * numbered screenshots. Sequences steer the body only by writing TestInput's fields, which
 * TestInput copies into the body's input bank while a hook stops the player's own controller.
 * Damage the body deals is summed per label in damageBySource under whatever currentSource holds
 * at that moment. RestoreLoadout puts the profile's loadout and the intro setting back, both at
 * the end of Start and in OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using EntityStates.SurvivorPod;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HalJordanRoR2
{
    /// <summary>
    /// A development self-test, enabled by a command line flag.
    /// </summary>
    /// <remarks>
    /// Launch the game with --hal-autotest to get a BepInEx\HalTest folder: it starts a solo run,
    /// drives the character, spawns enemies, and saves screenshots of the pod descent, the skills,
    /// the dodge directions and the flight modes.
    /// </remarks>
    internal sealed class HalAutoTest : MonoBehaviour
    {
        /// <summary>
        /// Matched as a prefix, so any --hal-autotest-only=... argument also starts the test; the
        /// -only= forms are built by appending to this string.
        /// </summary>
        private const string Flag = "--hal-autotest";

        /// <summary>
        /// Set once in Start to a HalTest folder under the BepInEx root; every screenshot path is
        /// built from it.
        /// </summary>
        private string folder;
        /// <summary>
        /// Incremented before each capture, so the first file is 01_label.png and names sort in the
        /// order they were taken.
        /// </summary>
        private int shot;
        /// <summary>
        /// The player's body, assigned once the run has started; Update records frame times and
        /// OnDamage counts damage only while it is set.
        /// </summary>
        private CharacterBody body;
        /// <summary>
        /// Every sequence writes its movement, aim and button fields to steer the body; it is
        /// created in Start together with the body assignment.
        /// </summary>
        private TestInput input;
        /// <summary>
        /// One (body, slot, previous variant) entry per slot that SetLoadout wrote; null means
        /// nothing is waiting to be restored.
        /// </summary>
        private (BodyIndex, int, uint)[] savedLoadout;
        /// <summary>
        /// The intro_skip value from before the test; null both before it is saved and after
        /// RestoreLoadout has put it back.
        /// </summary>
        private string savedIntroSkip;
        /// <summary>
        /// Keyed by the currentSource label in force when each hit landed; a label that never dealt
        /// damage has no entry, and TryGetValue then reads it as 0.
        /// </summary>
        private readonly Dictionary<string, float> damageBySource = new Dictionary<string, float>();
        /// <summary>
        /// Damage dealt before any section sets a label is filed under "none".
        /// </summary>
        private string currentSource = "none";

        /// <summary>
        /// True from the first step of Start until the test finishes; the static form lets Trace
        /// check it without an instance.
        /// </summary>
        internal static bool Running { get; private set; }

        internal static void Trace(string message)
        {
            // Outside the self-test each call costs only this check and writes nothing.
            if (Running)
            {
                Plugin.ModLogger.LogInfo("HALTEST trace " + message);
            }
        }

        /// <summary>
        /// Adds the self-test to the host when the command line asks for it.
        /// </summary>
        internal static void StartIfRequested(GameObject host)
        {
            // The array also holds the executable path; it simply fails the prefix test.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Any(a => a.StartsWith(Flag, StringComparison.Ordinal)))
            {
                // Adding the component is what starts the test: Unity runs its IEnumerator Start
                // as a coroutine.
                host.AddComponent<HalAutoTest>();
                Plugin.ModLogger.LogWarning("HALTEST self-test requested: a solo run will start automatically.");
            }
        }

        /// <summary>
        /// Every line carries the HALTEST prefix so the test's output can be picked out of the
        /// shared BepInEx log.
        /// </summary>
        private void Log(string message) => Plugin.ModLogger.LogInfo("HALTEST " + message);

        /// <summary>
        /// Each yield of another IEnumerator makes Unity run that routine to its end before this
        /// one resumes, which is how WaitFor, Guarded and the sequences chain into one timeline.
        /// </summary>
        private IEnumerator Start()
        {
            // Set before any waiting so that Trace calls made while the game loads are already
            // logged.
            Running = true;
            folder = Path.Combine(Paths.BepInExRootPath, "HalTest");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);

            // Screenshots from earlier runs are removed so the folder always shows the latest capture.
            foreach (string file in Directory.GetFiles(folder, "*.png"))
            {
                File.Delete(file);
            }

            // Subscribed for the component's whole life and removed only in OnDestroy, so damage
            // is counted from here until the object is destroyed.
            GlobalEventManager.onServerDamageDealt += OnDamage;

            // Wait for the game to finish loading first.
            yield return WaitFor(() => RoR2.Console.instance != null, 120f, "the console");

            // FindConVar can return null, so the save and override below happen only when the
            // variable exists.
            RoR2.ConVar.BaseConVar introSkip = RoR2.Console.instance.FindConVar("intro_skip");
            if (introSkip != null)
            {
                savedIntroSkip = introSkip.GetString();
                introSkip.SetString("1");
            }

            // If the intro is still playing after four seconds, the title scene is loaded directly.
            float introSince = -1f;
            // Real time is used so a paused or scaled clock cannot stall the wait; after 600 s the
            // loop gives up and the sequence continues regardless.
            float giveUp = Time.realtimeSinceStartup + 600f;
            while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "title"
                   && Time.realtimeSinceStartup < giveUp)
            {
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "intro")
                {
                    // The first frame spent in the intro scene records when it began; the
                    // four-second test runs from there.
                    if (introSince < 0f)
                    {
                        introSince = Time.realtimeSinceStartup;
                    }
                    else if (Time.realtimeSinceStartup - introSince > 4f)
                    {
                        Log("skipping the intro");
                        RoR2.Console.instance.SubmitCmd(null, "set_scene title", false);
                        // float.MaxValue makes the elapsed time hugely negative from now on, so
                        // the scene command is submitted only once even if the intro scene is
                        // still active on later frames.
                        introSince = float.MaxValue;
                    }
                }

                // Waits one frame before checking the scene again.
                yield return null;
            }

            // Give the title screen time to settle first.
            yield return new WaitForSeconds(4f);
            // The whole command string is passed inside transition_command, so the game mode and
            // the host command run together as one transition.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            // Both conditions are needed: the body preference calls further down go through
            // currentNetworkUser, which can still be null when the lobby scene first loads.
            yield return WaitFor(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "lobby"
                                       && LocalUserManager.GetFirstLocalUser()?.currentNetworkUser != null, 60f, "character select");
            yield return new WaitForSeconds(3f);

            // This same user is used for the loadout, the body preference, the body lookup and the
            // final restore.
            LocalUser user = LocalUserManager.GetFirstLocalUser();

            BodyIndex halIndex = BodyCatalog.FindBodyIndex("GreenLanternBody");
            // Logs whether the voice pack, its skill option and its select line are available, as
            // three booleans.
            Log($"voice packs: KyleChandler={RingAudio.HasVoicePack("KyleChandler")}, " +
                $"Kyle Chandler option={GreenLanternSkills.VoiceKyle != null}, " +
                $"select line={RingAudio.HasNamed("KyleChandler:Voice_Appear")}");

            // The player's saved loadout for Hal is changed for the test and put back when it ends.
            SetLoadout(user, halIndex, new uint[] { 1u, 2u, 0u, 1u, 0u, 1u });

            // Another survivor is picked first, so Hal's display is seen to change rather than
            // merely appear.
            user.currentNetworkUser.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
            // A timeout here only logs and moves on, so the test continues even if the other
            // survivor's display never replaces Hal's.
            yield return WaitFor(() => UnityEngine.Object.FindObjectOfType<HalSelectDisplay>() == null, 5f, "another survivor's display");
            yield return new WaitForSeconds(1f);
            user.currentNetworkUser.CallCmdSetBodyPreference(halIndex);
            // Waits up to five seconds for Hal's display component to appear after the preference
            // changes back.
            yield return WaitFor(() => UnityEngine.Object.FindObjectOfType<HalSelectDisplay>() != null, 5f, "Hal's select display");

            HalSelectDisplay display = UnityEngine.Object.FindObjectOfType<HalSelectDisplay>();
            // The animator is looked up once; every later state check reuses it and reads false
            // when it is missing.
            var displayAnimator = display != null ? display.GetComponentInChildren<Animator>() : null;
            // One frame passes first so the animator has begun its state before it is read.
            yield return null;
            Log($"select display: present={display != null}, state SelectEntrance={displayAnimator != null && displayAnimator.GetCurrentAnimatorStateInfo(0).IsName("SelectEntrance")}");

            // The shots are spread out: a screenshot blocks the GPU, and several back to back would
            // make the entrance stutter on screen.
            yield return new WaitForSecondsRealtime(0.15f);
            // Counted from the frame after the display appeared, these shots fall at about 0.15,
            // 0.45 and 0.85 s of real time, then the pose check runs at about 1.65 s.
            Shot("character_select_entrance_drop");
            yield return new WaitForSecondsRealtime(0.3f);
            Shot("character_select_entrance_blast");
            yield return new WaitForSecondsRealtime(0.4f);
            Shot("character_select_entrance_smoke");
            yield return new WaitForSecondsRealtime(0.8f);
            Log($"select display: state SelectPose={displayAnimator != null && displayAnimator.GetCurrentAnimatorStateInfo(0).IsName("SelectPose")}");
            if (display != null)
            {
                Log($"select display at {display.transform.position}, scale {display.transform.lossyScale}");
                // The true argument includes renderers on inactive objects, so hidden parts are
                // listed along with their active and enabled flags.
                foreach (Renderer r in display.GetComponentsInChildren<Renderer>(true))
                {
                    Log($"  renderer {r.name}: active={r.gameObject.activeInHierarchy} enabled={r.enabled} " +
                        $"visible={r.isVisible} bounds={r.bounds.center} size={r.bounds.size}");
                }
            }

            // Taken straight after the pose check; three seconds later the idle state is checked
            // and a second select shot is taken.
            Shot("character_select_pose");
            yield return new WaitForSeconds(3f);
            Log($"select display: state SelectIdle={displayAnimator != null && displayAnimator.GetCurrentAnimatorStateInfo(0).IsName("SelectIdle")}");
            Shot("character_select");

            // The loadout is shown on the 'Skills' tab.
            HGButton skillsTab = UnityEngine.Object.FindObjectsOfType<HGButton>()
                .FirstOrDefault(b => b.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(t => t.text.Trim() == "Skills"));
            // The tab is the first HGButton with a child text that, once trimmed, reads exactly
            // "Skills"; with none found the skills shot is skipped and only a log line is written.
            if (skillsTab != null)
            {
                skillsTab.onClick.Invoke();
                yield return new WaitForSeconds(1.5f);
                Shot("character_select_skills");
            }
            else
            {
                Log("no Skills tab found");
            }

            // Under --hal-autotest-only=select this stops at the character select screen.
            if (Environment.GetCommandLineArgs().Any(a => a == Flag + "-only=select"))
            {
                // The argument must match exactly, so --hal-autotest-only=select stops here, while
                // --hal-autotest-only=select,eagle goes on into the run.
                yield return new WaitForSeconds(6f);
                Log("done");
                // Cleared before the restore and the quit, so Trace stops logging for the
                // remaining second.
                Running = false;
                RestoreLoadout(user);
                yield return new WaitForSeconds(1f);
                // Quitting destroys the component, and OnDestroy then calls RestoreLoadout again;
                // with the saved state already cleared that second call changes nothing.
                UnityEngine.Application.Quit();
                yield break;
            }

            RoR2.PreGameController.instance.StartLaunch();

            // Waits up to two minutes for a stage and for the user's body to exist.
            yield return WaitFor(() => Stage.instance != null && user.cachedBody != null, 120f, "the run");
            body = user.cachedBody;
            // TestInput's Awake runs during AddComponent and installs the hooks that stop the
            // player's controller, so from here on only the test's input moves the body.
            input = gameObject.AddComponent<TestInput>();
            // Both helpers sit on the same host object as the test, so they are destroyed with it.
            gameObject.AddComponent<ShotCamera>();
            input.Body = body;
            // God mode keeps the body alive through the combat sections, where the enemies' hits
            // would otherwise count against it.
            body.healthComponent.godMode = true;
            Log($"run started on {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}; body={body.name}, " +
                $"primary={body.skillLocator.primary.skillDef.skillName}, secondary={body.skillLocator.secondary.skillDef.skillName}, " +
                $"special={body.skillLocator.special.skillDef.skillName}");

            // Under --hal-autotest-only=name,... only the named sections run after the pod and arena.
            string[] only = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith(Flag + "-only=", StringComparison.Ordinal))
                ?.Substring((Flag + "-only=").Length).Split(',');

            // The pod and arena steps run in every mode; Guarded ends only the failing sequence,
            // so a failure in one still lets the rest run.
            yield return Guarded(PodTest(), "pod");
            yield return Guarded(MoveToArena(), "arena");

            // With no section list the full suite runs; CombatTests itself ends with the ring
            // beam, eagle, outfit, crash course and willpower tests, so only flightmoves needs to
            // be named to run.
            if (only == null)
            {
                yield return Guarded(DodgeTests(), "dodges");
                yield return Guarded(FlightTests(), "flight");
                Log($"before combat: flying={body.GetComponent<RingPowerController>().IsFlying} grounded={body.characterMotor.isGrounded}");
                yield return Guarded(CombatTests(user), "combat");
            }
            else
            {
                // Sections run in this fixed order whatever order they are listed in, so
                // "eagle,ringbeam" runs the ring beam first; names not checked here are ignored.
                Log("only: " + string.Join(", ", only));
                if (only.Contains("ringbeam"))
                {
                    yield return Guarded(RingBeamTest(), "ring beam");
                }

                if (only.Contains("eagle"))
                {
                    yield return Guarded(EagleTests(), "eagle");
                }

                if (only.Contains("outfit"))
                {
                    yield return Guarded(OutfitTest(), "outfit");
                }

                if (only.Contains("car"))
                {
                    yield return Guarded(CarTest(), "crash course");
                }

                if (only.Contains("willpower"))
                {
                    yield return Guarded(WillpowerTest(), "willpower");
                }

                if (only.Contains("flightmoves"))
                {
                    yield return Guarded(FlightMovesTest(), "flightmoves");
                }
            }

            // Frame times over the whole test, so a stutter shows up here rather than needing
            // catching by eye.
            List<float> times = frameTimes.OrderBy(t => t).ToList();
            // The list is a sorted copy, so indexes give order statistics: with 1000 frames the
            // median is element 500, the 95th percentile element 950 and the worst element 999.
            if (times.Count > 0)
            {
                Log($"frame time over the test: median {times[times.Count / 2] * 1000f:0.0} ms, " +
                    $"95th {times[(int)(times.Count * 0.95f)] * 1000f:0.0} ms, " +
                    $"worst {times[times.Count - 1] * 1000f:0.0} ms ({times.Count} frames)");
            }

            // Prints each label's total rounded to whole numbers, for example "primary=1234,
            // counter=56".
            Log("damage by source: " + string.Join(", ", damageBySource.Select(p => $"{p.Key}={p.Value:0}")));
            Log("done");
            Running = false;
            RestoreLoadout(user);
            yield return new WaitForSeconds(1f);
            UnityEngine.Application.Quit();
        }

        private void Update()
        {
            if (body != null)
            {
                // Unscaled time, so slow motion or a paused clock does not hide a long frame;
                // recording starts once the run's body exists.
                frameTimes.Add(Time.unscaledDeltaTime);
            }
        }

        /// <summary>
        /// Field initialisers run when the component is built, so declaring this after Update does
        /// not matter.
        /// </summary>
        private readonly List<float> frameTimes = new List<float>();

        private void OnDestroy()
        {
            // Unsubscribing here stops the static event from calling into a destroyed component.
            GlobalEventManager.onServerDamageDealt -= OnDamage;

            // The player's loadout and intro setting are put back on the way out.
            RestoreLoadout(LocalUserManager.GetFirstLocalUser());
        }

        private void OnDamage(DamageReport report)
        {
            if (body != null && report.attackerBody == body)
            {
                // TryGetValue sets total to 0 for a new label, so the first hit creates the entry:
                // hits of 12 and 30 under "primary" leave 42.
                damageBySource.TryGetValue(currentSource, out float total);
                damageBySource[currentSource] = total + report.damageDealt;
            }
        }

        // --- Sequences ---

        private IEnumerator Guarded(IEnumerator routine, string name)
        {
            // Steps the routine by hand because C# does not allow a yield return inside a try
            // block that has a catch clause; only MoveNext sits in the try, and the yield happens
            // outside it.
            while (true)
            {
                bool next;
                try
                {
                    next = routine.MoveNext();
                }
                catch (Exception e)
                {
                    // The exception ends only this routine; the sequence that yielded it resumes
                    // with its next step.
                    Log($"{name} failed: {e}");
                    yield break;
                }

                if (!next)
                {
                    yield break;
                }

                object current = routine.Current;
                // A nested routine is wrapped in its own Guarded under the same name, so a failure
                // inside a WaitFor or a tap ends only that helper and the enclosing sequence
                // carries on; any other value, such as a wait object or null, goes straight to
                // Unity.
                yield return current is IEnumerator nested ? Guarded(nested, name) : current;
            }
        }

        private IEnumerator PodTest()
        {
            // Only the first pod found is followed; without one the pod test ends after logging.
            var pod = UnityEngine.Object.FindObjectsOfType<SurvivorPodController>().FirstOrDefault();
            Log($"pod: {(pod != null ? pod.name : "none")}, fog={pod != null && pod.GetComponentInChildren<PodGreenFog>() != null}");
            if (pod == null)
            {
                yield break;
            }

            // The descent is captured as it happens, with Hal's position logged through it.
            EntityStateMachine podMachine = pod.GetComponent<EntityStateMachine>();
            // Up to thirty half-second steps, fifteen seconds in all, ending early once the pod's
            // machine reaches its Landed state or the pod or body has been destroyed.
            for (int i = 0; i < 30 && pod != null && body != null && !(podMachine?.state is Landed); i++)
            {
                Log($"drop t={i * 0.5f:0.0}: podState={podMachine?.state?.GetType().Name} pod={pod.transform.position} " +
                    $"hal={body.transform.position} health={body.healthComponent.health:0} alive={body.healthComponent.alive} " +
                    $"seat={body.currentVehicle != null}");
                // The fourth step, 1.5 s into the descent, is the one captured.
                if (i == 3)
                {
                    Shot("pod_descent");
                }

                yield return new WaitForSeconds(0.5f);
            }

            // Unity's overloaded equality reports destroyed objects as null, so these checks catch
            // a pod or body removed during the drop.
            if (pod == null || body == null || !body.healthComponent.alive)
            {
                Log("the drop ended without a landing");
                yield break;
            }

            yield return new WaitForSeconds(0.8f);
            Shot("pod_landed");

            // The game's own release state ejects Hal, and the test waits until he has left the pod.
            podMachine.SetNextState(new Release());
            // Waits up to ten seconds for the body to have no vehicle.
            yield return WaitFor(() => body.currentVehicle == null, 10f, "Hal leaving the pod");
            yield return new WaitForSeconds(1.5f);

            // Walks against the flattened aim direction for 1.4 s, then stands for 0.8 s before
            // the fog shot.
            input.Move = -Forward();
            yield return new WaitForSeconds(1.4f);
            input.Move = Vector3.zero;
            yield return new WaitForSeconds(0.8f);
            Shot("pod_fog");
            yield return new WaitForSeconds(0.5f);
        }

        private IEnumerator MoveToArena()
        {
            // Looks for flat, open ground around the landing: the candidate whose surroundings vary
            // least in height, or the landing spot if none qualifies.
            Vector3 origin = body.footPosition;
            // Stays at the landing spot, with a score of float.MaxValue, when no candidate
            // qualifies; the log then prints that value.
            Vector3 best = origin;
            float bestScore = float.MaxValue;
            // Six rings at radii 0, 12, 24, 36, 48 and 60 m with twelve spokes each; ring 0 has
            // radius zero, so all of its spokes test the landing point itself.
            for (int ring = 0; ring < 6; ring++)
            {
                for (int spoke = 0; spoke < 12; spoke++)
                {
                    // Spokes are 30° apart, and each ring is turned by a further 15° per ring
                    // index, so neighbouring rings sample between each other's spokes.
                    float heading = spoke * 30f + ring * 15f;
                    Vector3 candidate = origin + Quaternion.AngleAxis(heading, Vector3.up) * Vector3.forward * (12f * ring);
                    if (!Ground(candidate, out Vector3 point))
                    {
                        continue;
                    }

                    float spread = 0f;
                    int open = 0;
                    // Eight probes 14 m out at 45° steps; a probe counts as open when it finds
                    // walkable ground within 4 m of the candidate's height, and spread keeps the
                    // largest such difference.
                    for (int step = 0; step < 8; step++)
                    {
                        if (Ground(point + Quaternion.AngleAxis(step * 45f, Vector3.up) * Vector3.forward * 14f, out Vector3 ground)
                            && Mathf.Abs(ground.y - point.y) < 4f)
                        {
                            open++;
                            spread = Mathf.Max(spread, Mathf.Abs(ground.y - point.y));
                        }
                    }

                    // At least seven of the eight probes must be open; the lowest spread wins, and
                    // with the strict comparison a tie keeps the candidate found first.
                    if (open >= 7 && spread < bestScore)
                    {
                        bestScore = spread;
                        best = point;
                    }
                }
            }

            // Placed half a metre above the chosen ground point so the body does not start inside
            // the surface.
            TeleportHelper.TeleportBody(body, best + Vector3.up * 0.5f);
            yield return new WaitForSeconds(1f);
            Log($"arena: {best} (height spread {bestScore:0.0} m, {(best - origin).magnitude:0} m from the landing)");
        }

        private static bool Ground(Vector3 point, out Vector3 ground)
        {
            // Casts down from 30 m above the point over 80 m, so surfaces from 30 m above to 50 m
            // below it are found; a normal y above 0.8 accepts slopes up to about 36.9 degrees.
            if (Physics.Raycast(point + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.8f)
            {
                ground = hit.point;
                return true;
            }

            // On a miss the input point is handed back unchanged, which SpawnEnemies relies on as
            // its fallback position.
            ground = point;
            return false;
        }

        private IEnumerator DodgeTests()
        {
            HalDodgeInput dodge = body.GetComponent<HalDodgeInput>();
            // The dodge runs in the body's state machine named "Dodge"; each step waits on that
            // machine's state.
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Dodge");
            // NaN marks the backstep, which is tested with no movement input at all.
            foreach ((string label, float angle) in new[] { ("forward", 0f), ("left", -90f), ("right", 90f), ("back", 180f), ("backstep", float.NaN) })
            {
                // Unity turns clockwise seen from above for positive angles about up, so +90° from
                // the flattened aim is the body's right and -90° its left.
                input.Move = float.IsNaN(angle) ? Vector3.zero : Quaternion.AngleAxis(angle, Vector3.up) * Forward();
                // A short wait lets the movement input take hold before the dodge is requested.
                yield return new WaitForSeconds(0.25f);

                Vector3 start = body.footPosition;
                float power = Power();
                dodge.RequestDodge();

                // The state's own record of which way it chose is logged as well, so a direction
                // that reports the wrong distance can be told apart from a measuring error.
                yield return WaitFor(() => machine.state is HalDodgeState, 1f, "the dodge");
                // Scaled game time measured from the first frame the dodge state is seen, so the
                // duration ignores the frames before it began.
                float began = Time.time;
                // Read on that first frame, while the state object still exists to report its
                // kind.
                DodgeKind? kind = (machine.state as HalDodgeState)?.Kind;

                // Invulnerability is read from the buffs the body carries.
                yield return new WaitForSeconds(0.1f);
                // The early check falls 0.1 s into the dodge, the late one just after it ends.
                bool invulnerableEarly = body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                yield return new WaitForSeconds(0.12f);
                Shot("dodge_" + label);

                // Waits up to two seconds for the dodge state to leave the machine.
                yield return WaitFor(() => !(machine.state is HalDodgeState), 2f, "the dodge ending");
                float duration = Time.time - began;

                bool invulnerableLate = body.HasBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);

                input.Move = Vector3.zero;
                // A short settle lets the body stop before the displacement is measured.
                yield return new WaitForSeconds(0.35f);

                Vector3 offset = body.footPosition - start;
                // Distance is horizontal only; the height uses an explicit sign, so 0.3 prints as
                // +0.30 and -0.3 as -0.30.
                Log($"dodge {label}: kind={kind} distance={new Vector3(offset.x, 0f, offset.z).magnitude:0.00} m " +
                    $"height={offset.y:+0.00;-0.00} duration={duration:0.00} s invulnerable@0.1s={invulnerableEarly} " +
                    $"invulnerable@end={invulnerableLate} power {power:0.0}->{Power():0.0}");
                yield return new WaitForSeconds(0.4f);
            }

            // A dodge requested right after a primary attack, to check that it cancels the strike.
            input.Skill1 = true;
            // The strike is held for 0.25 s and the dodge is requested the moment it is released.
            yield return new WaitForSeconds(0.25f);
            input.Skill1 = false;

            input.Move = Quaternion.AngleAxis(-90f, Vector3.up) * Forward();
            dodge.RequestDodge();
            yield return new WaitForSeconds(0.2f);
            // Logged 0.2 s after the request: whether the Dodge machine is dodging, and which
            // state the "Weapon" machine holds.
            Log($"dodge cancel from a strike: dodging={machine.state is HalDodgeState}, weapon={EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state?.GetType().Name}");

            yield return new WaitForSeconds(0.8f);
            input.Move = Vector3.zero;
        }

        private IEnumerator FlightTests()
        {
            // A double tap on jump takes off.
            RingPowerController ring = body.GetComponent<RingPowerController>();
            // Per DoubleTapJump's summary, two quick taps toggle flight; the wait after it allows
            // two seconds for IsFlying to become true.
            yield return DoubleTapJump();
            yield return WaitFor(() => ring.IsFlying, 2f, "flight");
            Log($"flight started: {ring.IsFlying}");

            // Holds jump for 1.8 s before the forward flight is measured.
            input.Jump = true;
            yield return new WaitForSeconds(1.8f);
            input.Jump = false;
            input.Move = Forward();
            yield return new WaitForSeconds(1.5f);
            // Horizontal speed only, so climbing or sinking does not inflate the reading.
            Log($"slow flight speed {Flat(body.characterMotor.velocity):0.0} m/s");

            input.Sprint = true;
            yield return new WaitForSeconds(1.5f);
            Log($"fast flight speed {Flat(body.characterMotor.velocity):0.0} m/s");
            Shot("flight_fast");

            // The same dodge key used on the ground also sidesteps in the sky.
            input.Move = Quaternion.AngleAxis(90f, Vector3.up) * Forward();
            // Measured from the transform rather than the feet, as a straight-line distance that
            // includes vertical motion, across the 0.2 s and 0.4 s waits.
            Vector3 start = body.transform.position;
            body.GetComponent<HalDodgeInput>().RequestDodge();
            yield return new WaitForSeconds(0.2f);
            Shot("air_dash");
            yield return new WaitForSeconds(0.4f);
            Log($"air dash: moved {(body.transform.position - start).magnitude:0.0} m in 0.6 s while flying={ring.IsFlying}");

            input.Sprint = false;
            input.Move = Vector3.zero;

            // Double taps until flight ends, then wait for the landing.
            for (int attempt = 0; attempt < 3 && ring.IsFlying; attempt++)
            {
                // Up to three double taps, checking IsFlying before each, so it stops as soon as
                // flight ends.
                yield return DoubleTapJump();
                yield return new WaitForSeconds(0.3f);
            }

            // Waits up to eight seconds for the motor to report ground contact.
            yield return WaitFor(() => body.characterMotor.isGrounded, 8f, "landing");
            yield return new WaitForSeconds(0.5f);
            Log($"after flight: flying={ring.IsFlying} grounded={body.characterMotor.isGrounded}");

            // The flight carried the body away, so flat ground is found again around its new
            // position before combat.
            yield return MoveToArena();
        }

        private IEnumerator CombatTests(LocalUser user)
        {
            // Four lemurians placed 9 m ahead; with SpawnEnemies' 14° spacing they stand at -21,
            // -7, 7 and 21 degrees from the aim.
            var enemies = SpawnEnemies("LemurianMaster", 4, 9f);
            yield return new WaitForSeconds(1.5f);

            // Primary, held for four seconds.
            currentSource = "primary";
            // The label is set before the press, so every hit from the held attack is filed under
            // "primary".
            input.Skill1 = true;
            // Held four seconds in all, with the shot taken 1.6 s in.
            yield return new WaitForSeconds(1.6f);
            Shot("corps_arsenal");
            yield return new WaitForSeconds(2.4f);
            input.Skill1 = false;
            Log($"primary: freeflow combo {body.GetComponent<FreeflowController>().Combo}");

            // Each section kills its group and spawns a fresh one, so the damage and the shots of
            // one section are not mixed with leftover enemies.
            CleanEnemies(enemies);
            enemies = SpawnEnemies("LemurianMaster", 3, 6f);
            yield return new WaitForSeconds(1.2f);
            HalDodgeInput dodge = body.GetComponent<HalDodgeInput>();
            input.Move = Forward();
            dodge.RequestDodge();
            // Waits 0.66 s after the dodge request before the counter press.
            yield return new WaitForSeconds(0.66f);

            // A strike right after the dodge.
            currentSource = "counter";
            input.Move = Vector3.zero;
            input.Skill1 = true;
            // Compared with the controller's LastDodgeEnded in the log, giving how many seconds
            // after the dodge ended the strike was pressed.
            float pressedAt = Time.time;
            yield return new WaitForSeconds(0.12f);
            input.Skill1 = false;
            yield return new WaitForSeconds(0.2f);
            Shot("dodge_counter");
            yield return new WaitForSeconds(0.5f);
            damageBySource.TryGetValue("counter", out float counter);
            Log($"counter: damage {counter:0}, " +
                $"seconds since the dodge ended at the press={pressedAt - dodge.LastDodgeEnded:0.00}");

            CleanEnemies(enemies);
            enemies = SpawnEnemies("LemurianMaster", 3, 9f);
            yield return new WaitForSeconds(1.2f);
            // Sprints forward for half a second so the strike is made while running.
            input.Move = Forward();
            input.Sprint = true;
            yield return new WaitForSeconds(0.5f);
            currentSource = "running";
            input.Skill1 = true;
            yield return new WaitForSeconds(0.12f);
            input.Skill1 = false;
            input.Sprint = false;
            input.Move = Vector3.zero;
            yield return new WaitForSeconds(0.25f);
            Shot("running_attack");
            yield return new WaitForSeconds(1.2f);
            damageBySource.TryGetValue("running", out float running);
            Log($"running attack: damage {running:0}");

            CleanEnemies(enemies);
            enemies = SpawnEnemies("LemurianMaster", 4, 5f);
            yield return new WaitForSeconds(1.2f);

            // Plunge: the attack is used in the air above the enemies, and the dive and the
            // landing are both filmed.
            Vector3 high = body.footPosition + Forward() * 5f + Vector3.up * 14f;
            // 14 m above a point 5 m ahead of the feet, which puts the body over the close group
            // spawned 5 m away.
            TeleportHelper.TeleportBody(body, high);
            yield return new WaitForSeconds(0.15f);
            currentSource = "plunge";
            input.Skill1 = true;
            yield return new WaitForSeconds(0.12f);
            input.Skill1 = false;
            yield return new WaitForSeconds(0.2f);
            // Checked 0.32 s after the press, while the "Weapon" machine should be in the plunge
            // strike.
            bool plunging = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state is PlungeStrike;
            Shot("plunge_dive");
            // Waits up to four seconds for the body to reach the ground.
            yield return WaitFor(() => body.characterMotor.isGrounded, 4f, "the plunge landing");
            yield return new WaitForSeconds(0.1f);
            Shot("plunge_landing");
            yield return new WaitForSeconds(0.6f);
            damageBySource.TryGetValue("plunge", out float plunge);
            Log($"plunge: started={plunging} damage {plunge:0} health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}");

            CleanEnemies(enemies);
            enemies = SpawnEnemies("GolemMaster", 1, 6f); // Stone Golem
            yield return new WaitForSeconds(1.5f);
            currentSource = "stance";
            // Primary is held for eight seconds against the single golem.
            input.Skill1 = true;
            yield return new WaitForSeconds(8f);
            input.Skill1 = false;
            Shot("stance_break");
            yield return new WaitForSeconds(0.6f);
            damageBySource.TryGetValue("stance", out float stance);
            Log($"stance: damage {stance:0}");

            // Secondary, held for two seconds at the nearest enemy of a fresh group: the golem does not outlive the stance test.
            CleanEnemies(enemies);
            enemies = SpawnEnemies("LemurianMaster", 4, 11f);
            yield return new WaitForSeconds(1.2f);
            // Power is refilled before each skill so a cost paid in an earlier section does not
            // block this one.
            Refill();
            currentSource = "rifle";
            // Aim is fixed on the nearest living enemy for the whole hold; clearing it afterwards
            // hands aim back to the camera direction.
            input.Aim = AimAtNearest();
            input.Skill2 = true;
            yield return new WaitForSeconds(1f);
            Shot("construct_rifle");
            yield return new WaitForSeconds(1f);
            input.Skill2 = false;
            input.Aim = null;

            // Grenade launcher, used twice.
            yield return WithSkill(body.skillLocator.secondary, GreenLanternSkills.GrenadeLauncher, "grenades", 2,
                () => input.Skill2 = true, () => input.Skill2 = false);

            // Each special skill in turn, against a fresh group.
            foreach (SkillDef special in new[] { GreenLanternSkills.TankBarrage, GreenLanternSkills.JetStrike, GreenLanternSkills.SpikeWall,
                                                 GreenLanternSkills.PowerCage, GreenLanternSkills.HammerSlam })
            {
                // A new group for every special, so each skill's damage and shots start from a
                // fresh set of targets.
                CleanEnemies(enemies);
                enemies = SpawnEnemies("LemurianMaster", 4, 11f);
                yield return new WaitForSeconds(1.2f);
                // The label drops "GreenLantern" from the skill name, so a skill named
                // GreenLanternX is logged and captured as X.
                yield return WithSkill(body.skillLocator.special, special, special.skillName.Replace("GreenLantern", ""), 1,
                    () => input.Skill4 = true, () => input.Skill4 = false);
            }

            CleanEnemies(enemies);

            // Each runs under its own Guarded, so a failure in one of them still lets the later
            // ones run.
            yield return Guarded(RingBeamTest(), "ring beam");
            yield return Guarded(EagleTests(), "eagle");
            yield return Guarded(OutfitTest(), "outfit");
            yield return Guarded(CarTest(), "crash course");
            yield return Guarded(WillpowerTest(), "willpower");
        }

        private IEnumerator EagleTests()
        {
            // The Eagle call is put on the special slot: a tap opens the code list, the arrows enter
            // a code and a second tap throws the beacon.
            GenericSkill special = body.skillLocator.special;
            EagleOne eagle = body.GetComponent<EagleOne>();
            // The test component itself is the override source, and the same source is passed when
            // the override is removed at the end.
            special.SetSkillOverride(this, GreenLanternSkills.EagleCall, GenericSkill.SkillOverridePriority.Replacement);
            yield return new WaitForSeconds(0.3f);
            Log($"eagle: gravity {Physics.gravity.y:0.0} m/s², throw speed {EagleStratagems.ThrowSpeed} m/s");

            List<CharacterMaster> enemies = null;
            // Every strike except Rearm gets a pass; Rearm is exercised separately after the loop.
            foreach (EagleStratagem stratagem in EagleStratagems.All.Where(s => s.Strike != EagleStrike.Rearm))
            {
                CleanEnemies(enemies);
                // Kills every monster-team body, not just the last group, so earlier leftovers
                // cannot be hit by this strike.
                foreach (CharacterBody left in TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).Where(b => b != null && b.master != null).ToList())
                {
                    left.master.TrueKill();
                }

                yield return new WaitForSeconds(0.5f);
                // RocketPods and Bomb500 get two golems; every other strike gets four lemurians,
                // all 13 m ahead.
                enemies = SpawnEnemies(stratagem.Strike == EagleStrike.RocketPods || stratagem.Strike == EagleStrike.Bomb500 ? "GolemMaster" : "LemurianMaster",
                                       stratagem.Strike == EagleStrike.RocketPods || stratagem.Strike == EagleStrike.Bomb500 ? 2 : 4, 13f);
                yield return new WaitForSeconds(1.2f);
                Refill();
                string label = "eagle_" + stratagem.Strike;
                currentSource = label;
                // Masters whose bodies are gone are dropped, so the centre and the aim use living
                // targets only.
                List<CharacterBody> targets = enemies.Select(m => m != null ? m.GetBody() : null).Where(b => b != null).ToList();

                // The throw is aimed to come down on the middle of the group.
                input.Aim = targets.Count > 0
                    ? LobAim(body.inputBank.aimOrigin, targets.Aggregate(Vector3.zero, (sum, b) => sum + b.footPosition) / targets.Count)
                    : AimAtNearest();

                // Stock is topped up so the special can be used however recently it was.
                special.stock = special.maxStock;
                // Read before the code is entered, then compared with the count after the strike.
                int before = eagle.UsesLeft(stratagem.Strike);
                if (targets.Count > 0)
                {
                    Vector3 centre = targets.Aggregate(Vector3.zero, (sum, b) => sum + b.footPosition) / targets.Count;
                    // The logged pitch is the arcsine of the aim's vertical part, so an aim with y
                    // = 0.5 shows 30°.
                    Log($"{label}: Hal {body.footPosition}, enemies at {centre} ({Vector3.Distance(body.footPosition, centre):0.0} m), " +
                        $"aim pitch {Mathf.Asin(Mathf.Clamp(input.Aim.Value.y, -1f, 1f)) * Mathf.Rad2Deg:0.0}°");
                }
                yield return TapSpecial();
                // Read right after the first tap to show that a tap opens the code list.
                bool opened = eagle.Entering;
                yield return EnterCode(stratagem.Code);

                // Compared before the throw, while the armed strike is still the one the code
                // selected.
                bool armed = eagle.Armed == stratagem.Strike;
                Shot(label + "_code");
                yield return TapSpecial();
                Log($"{label}: list opened by a tap={opened}, still open after the throw tap={eagle.Entering}");

                // Time for the beacon to land, then for the run to appear.
                yield return new WaitForSeconds(1.05f);
                Shot(label + "_beacon");
                // Waits up to four seconds for an EagleRun object to exist.
                yield return WaitFor(() => UnityEngine.Object.FindObjectOfType<EagleRun>() != null, 4f, "the Eagle run");
                yield return new WaitForSeconds(0.8f);

                // The camera follows the jet from behind for two frames.
                ShotCamera.From = body;
                // From is left set afterwards; ShotCamera only acts while Target is non-null, so
                // clearing Target two frames later ends the override.
                ShotCamera.Target = UnityEngine.Object.FindObjectOfType<EagleRun>()?.Jet;
                Shot(label + "_run");
                yield return null;
                yield return null;
                ShotCamera.Target = null;
                yield return new WaitForSeconds(0.55f);
                Shot(label + "_strike");

                // Napalm, gas and smoke get 3.5 s to take effect; every other strike gets 1.5 s.
                yield return new WaitForSeconds(stratagem.Strike == EagleStrike.Napalm || stratagem.Strike == EagleStrike.Gas || stratagem.Strike == EagleStrike.Smoke ? 3.5f : 1.5f);
                if (stratagem.Strike == EagleStrike.Smoke)
                {
                    // The smoke marks rather than damages; the slow on the targets is what to look for.
                    Log($"eagle smoke: enemies slowed={enemies.Count(m => m.GetBody() != null && m.GetBody().HasBuff(RoR2.RoR2Content.Buffs.Slow50))}");
                }
                input.Aim = null;

                damageBySource.TryGetValue(label, out float total);
                Log($"{label}: armed={armed} uses {before}->{eagle.UsesLeft(stratagem.Strike)} damage {total:0}");
            }

            CleanEnemies(enemies);

            // A wrong code, then a tap to close the list, checking the special's stock after.
            special.stock = special.maxStock;
            // A wrong code: the list is opened and two Down arrows are entered.
            yield return TapSpecial();
            yield return EnterCode(new[] { Arrow.Down, Arrow.Down });
            Log($"eagle wrong code: entered after a wrong arrow={eagle.Entered.Count}");
            yield return TapSpecial();
            yield return new WaitForSeconds(0.2f);
            // The closing tap's effect on the list and on the special's stock is read after a 0.2
            // s pause.
            Log($"eagle close: list open after the closing tap={eagle.Entering}, special stock={special.stock}");

            // Rearming.
            special.stock = special.maxStock;
            yield return TapSpecial();
            // The rearm code is looked up from the stratagem table rather than written out here.
            yield return EnterCode(EagleStratagems.Get(EagleStrike.Rearm).Code);
            Shot("eagle_rearm");
            Log($"eagle rearm: rearming={eagle.Rearming} ({eagle.RearmLeft:0.0} s)");
            // Waits up to fifteen seconds for the rearm to finish before the use counts are read.
            yield return WaitFor(() => !eagle.Rearming, 15f, "the Eagle rearm");
            Log($"eagle rearmed: 500kg uses={eagle.UsesLeft(EagleStrike.Bomb500)}, airstrike uses={eagle.UsesLeft(EagleStrike.Airstrike)}");

            special.UnsetSkillOverride(this, GreenLanternSkills.EagleCall, GenericSkill.SkillOverridePriority.Replacement);
        }

        /// <summary>
        /// The direction to throw at so that a ball launched at 32 m/s with a 5 m/s upward kick comes
        /// down over the target: the flatter arc if its path is clear of the world, otherwise a high lob.
        /// </summary>
        private static Vector3 LobAim(Vector3 from, Vector3 target)
        {
            // Works in the vertical plane through the target: flat is the horizontal direction and
            // distance the horizontal range to it.
            Vector3 flat = Vector3.ProjectOnPlane(target - from, Vector3.up);
            float distance = flat.magnitude;
            flat.Normalize();
            // With up x flat this points to the right of flat, so rotating by -pitch about it
            // tilts the aim upward for positive pitches.
            Vector3 right = Vector3.Cross(Vector3.up, flat);

            Vector3 Aim(float pitch) => Quaternion.AngleAxis(-pitch, right) * flat;

            // How far along the flat direction a ball launched at the given pitch reaches the target's
            // height.
            float Reach(float pitch, out bool clear)
            {
                clear = true;
                // The launch velocity adds a fixed 5 m/s upward to the aimed throw speed.
                Vector3 velocity = Aim(pitch) * EagleStratagems.ThrowSpeed + Vector3.up * 5f;
                Vector3 position = from;
                // Euler integration at 0.02 s steps, at most 300 steps, so arcs longer than six
                // seconds count as never landing.
                for (int i = 0; i < 300; i++)
                {
                    Vector3 next = position + velocity * 0.02f;
                    velocity += Physics.gravity * 0.02f;
                    float along = Vector3.ProjectOnPlane(next - from, Vector3.up).magnitude;

                    // Coming down past the target is the shot's end rather than a wall in its way,
                    // which matters where the target stands above the ring rather than below it.
                    if (velocity.y < 0f && next.y <= target.y + 0.3f)
                    {
                        return along;
                    }

                    // Wall checks stop 1.5 m short of the target's range, so ground or scenery at
                    // the target itself does not mark the arc as blocked.
                    if (along < distance - 1.5f && Physics.Linecast(position, next, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        clear = false;
                    }

                    position = next;
                }

                // Because this value makes the miss huge, a pitch whose arc never comes down is
                // chosen only if no pitch in the range comes down.
                return float.MaxValue;
            }

            // The pitch in the range whose arc lands nearest the target, and whether that arc is clear.
            float Solve(float low, float high, out bool clear)
            {
                float best = low;
                float bestMiss = float.MaxValue;
                clear = false;
                // Quarter-degree steps: the flat range from -30 to 44.75 tries 300 pitches and the
                // high range from 45 to 80 tries 141, each simulated in full.
                for (float pitch = low; pitch <= high; pitch += 0.25f)
                {
                    float miss = Mathf.Abs(Reach(pitch, out bool arcClear) - distance);
                    // The strict comparison keeps the lowest pitch among equal misses.
                    if (miss < bestMiss)
                    {
                        bestMiss = miss;
                        best = pitch;
                        // Clearance is kept for the best pitch only, so clear describes the arc
                        // that was chosen.
                        clear = arcClear;
                    }
                }

                return best;
            }

            float flatPitch = Solve(-30f, 44.75f, out bool flatClear);
            // A blocked flat arc switches to the best high lob, whose own clearance is not
            // checked.
            float chosenPitch = flatClear ? flatPitch : Solve(45f, 80f, out _);
            return Aim(chosenPitch);
        }

        private IEnumerator TapSpecial()
        {
            // Held 0.12 s so the press spans several fixed updates, where TestInput pushes button
            // states, then released for 0.18 s so the next tap is seen as a fresh press.
            input.Skill4 = true;
            yield return new WaitForSeconds(0.12f);
            input.Skill4 = false;
            yield return new WaitForSeconds(0.18f);
        }

        private IEnumerator RingBeamTest()
        {
            GenericSkill secondary = body.skillLocator.secondary;
            // Same override pattern as the specials: the test is the source, and the override is
            // removed when the test ends.
            secondary.SetSkillOverride(this, GreenLanternSkills.RingBeam, GenericSkill.SkillOverridePriority.Replacement);
            List<CharacterMaster> enemies = SpawnEnemies("LemurianMaster", 4, 12f);
            yield return new WaitForSeconds(1.2f);
            Refill();
            RingPowerController ring = body.GetComponent<RingPowerController>();
            // Read after Refill, so it starts from full power.
            float before = ring.Power;
            currentSource = "ring_beam";
            input.Aim = AimAtNearest();
            secondary.stock = secondary.maxStock;
            input.Skill2 = true;
            // Held 1.5 s in total, with the shot 0.6 s in.
            yield return new WaitForSeconds(0.6f);
            Shot("ring_beam");
            yield return new WaitForSeconds(0.9f);

            // The weapon state is logged after the release to check that the beam has ended.
            input.Skill2 = false;
            yield return new WaitForSeconds(0.4f);
            input.Aim = null;
            damageBySource.TryGetValue("ring_beam", out float beam);
            Log($"ring beam: damage {beam:0}, power {before:0}->{ring.Power:0}, " +
                $"weapon state now " + EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state?.GetType().Name);
            CleanEnemies(enemies);
            secondary.UnsetSkillOverride(this, GreenLanternSkills.RingBeam, GenericSkill.SkillOverridePriority.Replacement);
        }

        private IEnumerator CarTest()
        {
            // Enemies left from earlier tests are cleared before the targets go in.
            foreach (CharacterBody left in TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).Where(b => b != null && b.master != null).ToList())
            {
                // Clears every monster-team body so only the targets placed below stand in the
                // car's path.
                left.master.TrueKill();
            }

            yield return new WaitForSeconds(0.5f);

            GenericSkill special = body.skillLocator.special;
            special.SetSkillOverride(this, GreenLanternSkills.CrashCourse, GenericSkill.SkillOverridePriority.Replacement);

            // A golem and some lemurians ahead to crash into.
            List<CharacterMaster> enemies = SpawnEnemies("GolemMaster", 1, 24f)
                .Concat(SpawnEnemies("LemurianMaster", 3, 22f)).ToList();
            // One golem 24 m ahead and three lemurians 22 m ahead.
            yield return new WaitForSeconds(1.2f);
            Refill();
            currentSource = "crash_course";

            // Feet position at the press, against which the horizontal drive distance is measured.
            Vector3 start = body.footPosition;
            input.Aim = AimAtNearest();
            special.stock = special.maxStock;
            input.Skill4 = true;
            yield return new WaitForSeconds(0.12f);
            input.Skill4 = false;

            // Counted from the press, the four shots fall at about 0.92, 1.47, 2.07 and 3.67
            // seconds.
            yield return new WaitForSeconds(0.8f);
            Shot("crash_course_drive");
            yield return new WaitForSeconds(0.55f);
            Shot("crash_course_bail");
            yield return new WaitForSeconds(0.6f);
            Shot("crash_course_crash");
            yield return new WaitForSeconds(1.6f);
            Shot("crash_course_after");
            input.Aim = null;

            damageBySource.TryGetValue("crash_course", out float car);
            Log($"crash course: drove {Flat(body.footPosition - start):0.0} m, damage {car:0}, " +
                $"health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}, " +
                $"state now {EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state?.GetType().Name}");

            CleanEnemies(enemies);
            special.UnsetSkillOverride(this, GreenLanternSkills.CrashCourse, GenericSkill.SkillOverridePriority.Replacement);
        }

        private IEnumerator WillpowerTest()
        {
            RingPowerController ring = body.GetComponent<RingPowerController>();

            Refill();
            // Reflection with NonPublic reaches a setter that is not public; when no such property
            // exists the null-conditional skips the call.
            typeof(RingPowerController)
                .GetProperty(nameof(RingPowerController.Willpower), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(ring, 0f);
            List<CharacterMaster> enemies = SpawnEnemies("LemurianMaster", 3, 6f);
            yield return new WaitForSeconds(1.2f);

            currentSource = "willpower";
            // Primary is held 2.5 s against three close enemies to build willpower from zero.
            input.Skill1 = true;
            yield return new WaitForSeconds(2.5f);
            input.Skill1 = false;
            int combo = body.GetComponent<FreeflowController>().Combo;
            Shot("willpower_built");
            Log($"willpower: built {ring.Willpower:0.0} from a {combo}-hit combo");

            // Spending draws on willpower before power: 50 willpower against a 30 draw leaves 20,
            // and a further 40 takes those 20 and 20 power.
            CleanEnemies(enemies);
            Refill();
            // Set to 50 with power full, to trace the spending order described above.
            typeof(RingPowerController)
                .GetProperty(nameof(RingPowerController.Willpower), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(ring, 50f);
            float powerBefore = ring.Power;

            ring.SpendPower(30f);
            Log($"willpower: spend 30 with 50 willpower -> willpower {ring.Willpower:0.0}, power {powerBefore:0.0}->{ring.Power:0.0}");
            ring.SpendPower(40f);
            // The expected values printed here follow the worked example in the comment above.
            Log($"willpower: spend 40 more -> willpower {ring.Willpower:0.0}, power {ring.Power:0.0} (expected 0 and {powerBefore - 20f:0.0})");

            // Then idle past the fade delay to see willpower fade.
            typeof(RingPowerController)
                .GetProperty(nameof(RingPowerController.Willpower), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(ring, 30f);
            // Set to 30, then the wait runs two seconds past the configured fade delay, so a delay
            // of 3 s gives a five-second wait.
            yield return new WaitForSeconds(RingConfig.WillpowerFadeDelay.Value + 2f);
            Log($"willpower: after {RingConfig.WillpowerFadeDelay.Value + 2f:0} s without hits it faded to {ring.Willpower:0.0}");
        }

        private IEnumerator OutfitTest()
        {
            var outfit = body.GetComponent<HalOutfit>();
            var ring = body.GetComponent<RingPowerController>();
            // Without an enabled outfit component the outfit test is skipped with a log line.
            if (outfit == null || !outfit.enabled)
            {
                Log("outfit: no civilian mesh in this build");
                yield break;
            }

            // The suit is filmed from the front.
            ShotCamera.From = body;
            // A temporary object 3 m ahead of the body's facing and 0.2 m up gives ShotCamera a
            // target; it is destroyed once the shot has been taken.
            var suitTarget = new GameObject("SuitFaceTarget");
            suitTarget.transform.position = body.corePosition + body.characterDirection.forward * 3f + Vector3.up * 0.2f;
            // A frame passes before the target is assigned and another before the shot, so
            // ShotCamera's LateUpdate has moved the camera by the time it is captured.
            yield return null;
            ShotCamera.Target = suitTarget.transform;
            yield return null;
            Shot("suit_front");
            yield return null;
            yield return null;
            ShotCamera.Target = null;
            UnityEngine.Object.Destroy(suitTarget);

            // The skin in use is logged.
            ModelSkinController skinController = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // The index is clamped to at least 0, so an index of -1 reads the first skin's name
            // token; with no controller or no skins it logs "none".
            Log($"suit: skin {skinController?.currentSkinIndex} of {skinController?.skins?.Length} ({(skinController != null && skinController.skins.Length > 0 ? skinController.skins[Mathf.Max(0, skinController.currentSkinIndex)].nameToken : "none")})");

            // Power is drained to show the civilian outfit, set to three percent, then refilled to
            // bring the suit back.
            ring.SpendPower(RingConfig.MaxPower.Value * 2f);
            yield return new WaitForSeconds(0.6f);
            // Read 0.6 s after the drain, once the outfit has had time to switch.
            bool civilian = outfit.Civilian;

            Shot("outfit_civilian");
            ShotCamera.From = body;
            var faceTarget = new GameObject("OutfitFaceTarget");
            faceTarget.transform.position = body.corePosition + body.characterDirection.forward * 3f + Vector3.up * 0.2f;
            yield return null;
            ShotCamera.Target = faceTarget.transform;
            yield return null;
            Shot("outfit_civilian_back");
            yield return null;
            yield return null;
            ShotCamera.Target = null;
            UnityEngine.Object.Destroy(faceTarget);
            // Three percent of the configured maximum: with a maximum of 100 that leaves 3.
            typeof(RingPowerController)
                .GetProperty(nameof(RingPowerController.Power), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(ring, RingConfig.MaxPower.Value * 0.03f);
            yield return new WaitForSeconds(0.4f);
            bool stillCivilianAt3 = outfit.Civilian;

            // Back to full power, then 0.4 s before the suit shot.
            Refill();
            yield return new WaitForSeconds(0.4f);
            Shot("outfit_suit");

            Log($"outfit: civilian at 0%={civilian}, still civilian at 3%={stillCivilianAt3}, suit again at 100%={!outfit.Civilian}");
        }

        /// <summary>
        /// Enters the arrows one at a time as movement input, relative to the flattened aim direction.
        /// </summary>
        private IEnumerator EnterCode(IEnumerable<Arrow> code)
        {
            foreach (Arrow arrow in code)
            {
                // Recomputed for each arrow from the current aim, so the arrows follow the body's
                // facing at the time each is entered.
                Vector3 forward = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, forward);
                // Up and Down use the flattened aim, Right its right-hand side; every other value,
                // Left included, maps to the left.
                input.Move = arrow switch
                {
                    Arrow.Up => forward,
                    Arrow.Down => -forward,
                    Arrow.Right => right,
                    _ => -right,
                };
                // Each arrow is held 0.09 s then released 0.09 s, so consecutive arrows register
                // as separate inputs.
                yield return new WaitForSeconds(0.09f);
                input.Move = Vector3.zero;
                yield return new WaitForSeconds(0.09f);
            }
        }

        private IEnumerator WithSkill(GenericSkill slot, SkillDef skill, string label, int uses,
                                      Action press, Action release)
        {
            // The 0.3 s wait gives the override time to take effect before the first use.
            slot.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Replacement);
            yield return new WaitForSeconds(0.3f);

            for (int i = 0; i < uses; i++)
            {
                // Each use starts with full power, stock and a fresh aim at the nearest living
                // enemy, so a miss or a cost from the previous use does not carry over.
                Refill();
                currentSource = label;
                input.Aim = AimAtNearest();
                slot.stock = slot.maxStock;
                press();
                yield return new WaitForSeconds(0.15f);
                release();

                // Two frames of the explosion, well apart in time so they show growth.
                yield return new WaitForSeconds(0.45f);
                // With the 0.15 s press the two frames fall about 0.6 and 1.3 seconds after the
                // press, named for example grenades_0a and grenades_0b.
                Shot($"{label}_{i}a");
                yield return new WaitForSeconds(0.7f);
                Shot($"{label}_{i}b");
                // Each use takes about 2.9 seconds before the next begins.
                yield return new WaitForSeconds(1.6f);
            }

            input.Aim = null;
            damageBySource.TryGetValue(label, out float total);
            Log($"{label}: damage {total:0}");
            // Removed with the same source and skill it was set with.
            slot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Replacement);
        }

        private IEnumerator FlightMovesTest()
        {
            RingPowerController ring = body.GetComponent<RingPowerController>();
            CharacterMotor motor = body.characterMotor;
            // Waits up to five seconds for the body to stand on the ground before the take-off.
            yield return WaitFor(() => motor.isGrounded, 5f, "standing");

            // Take-off from a standing start.
            Vector3 start = body.footPosition;

            // Descend is held while jump is tapped.
            RingPowerController.DescendOverride = true;
            yield return new WaitForSeconds(0.1f);
            // Jump is tapped for 0.06 s while descend is forced on.
            input.Jump = true;
            yield return new WaitForSeconds(0.06f);
            input.Jump = false;
            RingPowerController.DescendOverride = false;
            // Read right after the tap to log which state the "Body" machine chose.
            EntityState takeoffState = EntityStateMachine.FindByCustomName(body.gameObject, "Body")?.state;
            Log($"take-off: state {takeoffState?.GetType().Name}");
            yield return new WaitForSeconds(0.08f);
            Shot("takeoff_kneel_shockwave");
            yield return new WaitForSeconds(0.2f);
            Shot("takeoff_launch");
            yield return new WaitForSeconds(0.5f);
            // The 0.84 s is the sum of the waits after the jump press: 0.06 + 0.08 + 0.2 + 0.5.
            Log($"take-off: rose {body.footPosition.y - start.y:0.0} m in 0.84 s, " +
                $"flying={ring.IsFlying}, vy={motor.velocity.y:0.0}");

            // Sprint flight forward.
            Vector3 flightForward = Forward();
            // Aim and movement both point along the starting flat forward, so the flight heads
            // straight along it.
            input.Aim = flightForward;
            input.Move = flightForward;
            input.Sprint = true;
            yield return new WaitForSeconds(1.5f);

            // Full speed including vertical motion, the baseline the boost is compared against.
            float before = motor.velocity.magnitude;
            Log($"boost: fast flight {before:0.0} m/s, mode={ring.CurrentFlightMode}, cooldown={ring.BoostCooldownLeft:0.0}, " +
                $"sprintDown={body.inputBank.sprint.down} isSprinting={body.isSprinting} move={body.inputBank.moveVector} aim={body.inputBank.aimDirection} " +
                $"state=" + EntityStateMachine.FindByCustomName(body.gameObject, "Body")?.state?.GetType().Name);

            // A short tap on descend in fast flight, aimed a little upwards, for the boost.
            input.Aim = (flightForward + Vector3.up * 0.35f).normalized;
            RingPowerController.DescendOverride = true;
            yield return new WaitForSeconds(0.08f);
            RingPowerController.DescendOverride = false;

            // The motion state is sampled over the boost.
            HalMotion motion = body.GetComponent<HalMotion>();
            // Samples 0.06, 0.18, 0.30, 0.42 and 0.54 s after the tap, with shots taken on the
            // first three only.
            for (int sample = 0; sample < 5; sample++)
            {
                yield return new WaitForSeconds(sample == 0 ? 0.06f : 0.12f);
                Log($"boost motion +{0.06f + sample * 0.12f:0.00} s: {motion?.DebugState}");
                if (sample < 3)
                {
                    Shot($"sonic_boost_{sample}");
                }
            }

            // Brings the total to 0.6 s after the tap before the speed is compared with the
            // baseline.
            yield return new WaitForSeconds(0.06f);
            Log($"boost: {before:0.0} -> {motor.velocity.magnitude:0.0} m/s, cooldown={ring.BoostCooldownLeft:0.0}");
            yield return new WaitForSeconds(1.2f);
            Log($"boost over: {motor.velocity.magnitude:0.0} m/s");

            // A second tap while the boost is on cooldown.
            RingPowerController.DescendOverride = true;
            yield return new WaitForSeconds(0.08f);
            RingPowerController.DescendOverride = false;
            yield return new WaitForSeconds(0.3f);
            Log($"second tap on cooldown: {motor.velocity.magnitude:0.0} m/s, cooldown={ring.BoostCooldownLeft:0.0}");
            // Back to the plain forward aim for the climb.
            input.Aim = flightForward;

            // Climb for a second, then hold descend in fast flight.
            input.Jump = true;
            yield return new WaitForSeconds(1f);
            input.Jump = false;
            yield return new WaitForSeconds(0.2f);
            // Height at the start of the held descend, against which the 0.8 s drop is measured.
            float height = body.footPosition.y;
            RingPowerController.DescendOverride = true;
            yield return new WaitForSeconds(0.5f);
            Log($"held descend: held {ring.DescendHeldFor:0.00} s, vy={motor.velocity.y:0.0}, mode={ring.CurrentFlightMode}, speed={motor.velocity.magnitude:0.0}");
            yield return new WaitForSeconds(0.3f);
            // Descend was forced on for 0.8 s before this final assignment.
            RingPowerController.DescendOverride = null;
            Log($"held descend in fast flight: dropped {height - body.footPosition.y:0.0} m in 0.8 s");

            input.Sprint = false;
            input.Move = Vector3.zero;
            input.Aim = null;

            // Double taps until flight ends, then wait for the landing.
            for (int attempt = 0; attempt < 3 && ring.IsFlying; attempt++)
            {
                yield return DoubleTapJump();
                yield return new WaitForSeconds(0.3f);
            }

            // Up to ten seconds for the landing.
            yield return WaitFor(() => motor.isGrounded, 10f, "landing");
        }

        /// <summary>Two quick jump taps, which toggle flight.</summary>
        private IEnumerator DoubleTapJump()
        {
            // Two 0.05 s presses separated by 0.1 s gaps, then 0.15 s more, so the helper lasts
            // about 0.45 s.
            for (int tap = 0; tap < 2; tap++)
            {
                input.Jump = true;
                yield return new WaitForSeconds(0.05f);
                input.Jump = false;
                yield return new WaitForSeconds(0.1f);
            }

            yield return new WaitForSeconds(0.15f);
        }

        // --- Enemies and targets ---

        private List<CharacterMaster> SpawnEnemies(string masterName, int count, float distance)
        {
            var spawned = new List<CharacterMaster>();
            GameObject prefab = MasterCatalog.FindMasterPrefab(masterName);
            // Spawning needs an active network server; without it, or without the prefab, an empty
            // list is returned after a log line.
            if (prefab == null || !NetworkServer.active)
            {
                Log($"could not spawn {masterName}");
                return spawned;
            }

            for (int i = 0; i < count; i++)
            {
                // Spaced 14° apart and centred on the aim: three enemies sit at -14, 0 and 14
                // degrees, and four at -21, -7, 7 and 21.
                float spread = ((i - (count - 1) / 2f) * 14f);
                Vector3 direction = Quaternion.AngleAxis(spread, Vector3.up) * Forward() * distance;
                Vector3 ground;
                // The hit flag is ignored: on a miss Ground hands back the unadjusted point, so
                // the enemy is placed there.
                Ground(body.footPosition + direction, out ground);
                // Each enemy faces back toward the body, ignores the team size limit, and is
                // placed half a metre above the ground point.
                CharacterMaster master = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = ground + Vector3.up * 0.5f,
                    rotation = Quaternion.LookRotation(-direction),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();

                // A failed summon is simply left out, so the list can hold fewer than count
                // masters.
                if (master != null)
                {
                    // The AI is switched off so the enemies stand still.
                    foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
                    {
                        ai.enabled = false;
                    }

                    spawned.Add(master);
                }
            }

            return spawned;
        }

        private static void CleanEnemies(List<CharacterMaster> enemies)
        {
            // A null list is treated as empty, and masters already destroyed are skipped through
            // Unity's null check.
            foreach (CharacterMaster master in (enemies ?? new List<CharacterMaster>()).Where(m => m != null))
            {
                master.TrueKill();
            }
        }

        private Vector3? AimAtNearest()
        {
            // Nearest living monster by distance between core positions; FirstOrDefault gives null
            // when there are none.
            TeamComponent target = TeamComponent.GetTeamMembers(TeamIndex.Monster)
                .Where(t => t.body != null && t.body.healthComponent.alive)
                .OrderBy(t => (t.body.corePosition - body.corePosition).sqrMagnitude).FirstOrDefault();
            // The direction runs from the aim origin to the target's core; null makes TestInput
            // fall back to the camera direction.
            return target != null ? (target.body.corePosition - body.inputBank.aimOrigin).normalized : (Vector3?)null;
        }

        private Vector3 Forward()
        {
            Vector3 flat = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up);
            // A horizontal length of 0.1 or less means the aim is within about 5.7° of straight up
            // or down, where the projection has no usable direction, so the body's own forward is
            // used.
            return flat.sqrMagnitude > 0.01f ? flat.normalized : body.transform.forward;
        }

        /// <summary>
        /// Reads 0 when the body has no ring controller.
        /// </summary>
        private float Power() => body.GetComponent<RingPowerController>()?.Power ?? 0f;

        private void Refill()
        {
            RingPowerController ring = body.GetComponent<RingPowerController>();
            // Writes Power through reflection, as the willpower and outfit steps do, setting it to
            // the configured maximum.
            typeof(RingPowerController).GetProperty(nameof(RingPowerController.Power), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(ring, RingConfig.MaxPower.Value);
        }

        private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

        private void Shot(string label)
        {
            string path = Path.Combine(folder, $"{++shot:00}_{label}.png");
            // Unity takes the capture at the end of the frame, so the file appears shortly after
            // this call returns.
            ScreenCapture.CaptureScreenshot(path);
            Log("screenshot " + path);
        }

        // --- Helpers ---

        private IEnumerator WaitFor(Func<bool> condition, float timeout, string what)
        {
            // Real time, so the timeout holds even when game time is paused or scaled.
            float end = Time.realtimeSinceStartup + timeout;
            // A condition that already holds ends the wait at once, without waiting a frame.
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end)
                {
                    // A timeout only logs and ends the wait normally, so the caller carries on as
                    // if the condition had been met.
                    Log("timed out waiting for " + what);
                    yield break;
                }

                yield return null;
            }
        }

        private void SetLoadout(LocalUser user, BodyIndex bodyIndex, uint[] variants)
        {
            Loadout.BodyLoadoutManager manager = user.userProfile.loadout.bodyLoadoutManager;
            // Each slot's current variant is read before anything is written, for slots 0 up to
            // the array's length.
            savedLoadout = variants.Select((v, slot) => (bodyIndex, slot, manager.GetSkillVariant(bodyIndex, slot))).ToArray();
            for (int slot = 0; slot < variants.Length; slot++)
            {
                manager.SetSkillVariant(bodyIndex, slot, variants[slot]);
            }

            // Called after all slots are written so the profile handles the change once.
            user.userProfile.OnLoadoutChanged();
        }

        private void RestoreLoadout(LocalUser user)
        {
            // The intro setting is restored separately, so it is put back even when no loadout was
            // saved.
            if (savedIntroSkip != null)
            {
                // Null-conditional because this also runs from OnDestroy, when the console may
                // already be gone.
                RoR2.Console.instance?.FindConVar("intro_skip")?.SetString(savedIntroSkip);
                savedIntroSkip = null;
            }

            // Nothing is restored without a saved loadout or a user profile; since savedLoadout is
            // cleared after use, repeat calls return here.
            if (savedLoadout == null || user?.userProfile == null)
            {
                return;
            }

            foreach ((BodyIndex bodyIndex, int slot, uint variant) in savedLoadout)
            {
                user.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, slot, variant);
            }

            user.userProfile.OnLoadoutChanged();
            savedLoadout = null;
            Log("player loadout restored");
        }

        /// <summary>
        /// Points the scene camera at a target from behind a body, after the camera rig has placed it.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        internal sealed class ShotCamera : MonoBehaviour
        {
            /// <summary>
            /// Static, so test code can set it without a reference to the component; while it is
            /// null the camera is left to the rig.
            /// </summary>
            internal static Transform Target;
            internal static CharacterBody From;

            private void LateUpdate()
            {
                // Without a local user, camera rig or scene camera the override is skipped.
                Camera camera = LocalUserManager.GetFirstLocalUser()?.cameraRigController?.sceneCam;
                if (Target == null || From == null || camera == null)
                {
                    return;
                }

                // From 8 m behind and 2.5 m above the body, looking at the target.
                Vector3 flat = Vector3.ProjectOnPlane(Target.position - From.corePosition, Vector3.up).normalized;
                Vector3 position = From.corePosition + Vector3.up * 2.5f - flat * 8f;
                // Looks at the target from that position, so the target stays centred whatever its
                // height.
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(Target.position - position));
            }
        }

        /// <summary>
        /// Holds the test's input and copies it into the body's input bank; the early execution
        /// order runs its Update before scripts at the default order in the same frame.
        /// </summary>
        [DefaultExecutionOrder(-500)]
        internal sealed class TestInput : MonoBehaviour
        {
            /// <summary>
            /// Until the test sets this, Update and FixedUpdate return without writing anything.
            /// </summary>
            internal CharacterBody Body;
            internal Vector3 Move;
            /// <summary>
            /// Null means aim follows the scene camera's forward.
            /// </summary>
            internal Vector3? Aim;
            internal bool Jump;
            internal bool Sprint;
            internal bool Skill1;
            internal bool Skill2;
            internal bool Skill4;

            /// <summary>
            /// Static and made only once per process through ??=, so a second TestInput does not
            /// add duplicate hooks; the active flag decides whether they skip.
            /// </summary>
            private static Hook playerInputHook;
            private static Hook playerFixedInputHook;
            private static bool active;

            private void Awake()
            {
                // Set before the hooks exist, so the player's controller is skipped from the first
                // frame they are active.
                active = true;

                // The player's own input controller is skipped for the whole test, so it does not
                // overwrite the test's input.
                MethodInfo skip = typeof(TestInput).GetMethod(nameof(SkipPlayerInput), BindingFlags.NonPublic | BindingFlags.Static);
                playerInputHook ??= new Hook(
                    typeof(PlayerCharacterMasterController).GetMethod("Update", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                    skip);

                // Its FixedUpdate is skipped too, where it has one.
                MethodInfo fixedUpdate = typeof(PlayerCharacterMasterController)
                    .GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // FixedUpdate is looked up by name; when the type has none, no hook is made and
                // the field stays null.
                playerFixedInputHook ??= fixedUpdate != null ? new Hook(fixedUpdate, skip) : null;
            }

            /// <summary>
            /// The same detour serves both hooks: the original method runs only when no TestInput
            /// is active.
            /// </summary>
            private static void SkipPlayerInput(Action<PlayerCharacterMasterController> orig, PlayerCharacterMasterController self)
            {
                if (!active)
                {
                    orig(self);
                }
            }

            private void Update()
            {
                InputBankTest inputs = Body != null ? Body.inputBank : null;
                if (inputs == null)
                {
                    return;
                }

                // Looked up every frame, since the camera rig can change while the test runs.
                CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;

                // Movement and aim, with the camera's direction when no aim is set.
                inputs.moveVector = Move;
                // With no aim set and no camera available, the input bank keeps its previous aim
                // direction.
                inputs.aimDirection = Aim ?? (rig != null && rig.sceneCam != null ? rig.sceneCam.transform.forward : inputs.aimDirection);
                if (Sprint)
                {
                    // Only ever sets sprinting on; clearing Sprint just stops it being forced
                    // here.
                    Body.isSprinting = true;
                }
            }

            /// <summary>
            /// The button states are pushed at the fixed rate the skills read them at.
            /// </summary>
            private void FixedUpdate()
            {
                InputBankTest inputs = Body != null ? Body.inputBank : null;
                if (inputs == null)
                {
                    return;
                }

                // Movement is written again at the fixed rate so it is in place for fixed-step
                // code as well.
                inputs.moveVector = Move;
                inputs.jump.PushState(Jump);
                inputs.sprint.PushState(Sprint);
                inputs.skill1.PushState(Skill1);
                inputs.skill2.PushState(Skill2);
                inputs.skill4.PushState(Skill4);
            }

            private void OnDestroy()
            {
                // The hooks stay installed but pass every call through once no TestInput is
                // active.
                active = false;
            }
        }
    }
}
