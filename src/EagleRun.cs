/*
 * Plays one air strike from start to finish. EagleRun.Spawn builds a run whose jet follows a fixed
 * curve set by the run's own age. Plan fills a time-sorted event list, and Update fires each entry
 * once the age passes its time. Bombs and rockets are handed to EagleBomb, which moves a shell
 * from its release point to the ground and then calls the impact action it was given. Napalm,
 * smoke and gas impacts leave an EagleZone that pulses every half second until its lifetime ends.
 * Blasts need the authority flag, buffs and AI retargeting need NetworkServer.active, and effects
 * play everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace HalJordanRoR2 {
    /// <summary>
    /// A jet flies the thrown course over the target and delivers the chosen strike: cannon fire, bombs,
    /// cluster bomblets, rockets, napalm, smoke or gas.
    /// </summary>
    internal sealed class EagleRun : MonoBehaviour {
        private const float PassHeight = 10f;
        /// <summary>
        /// Parabola factor for height: 95 units out at the start of the run the jet is 10 + 0.0035
        /// × 95² ≈ 41.6 up, and it climbs back the same way after the pass.
        /// </summary>
        private const float DiveCurve = 0.0035f;
        private const float RunLength = 95f;
        private const float Speed = 105f;
        /// <summary>
        /// Equals RunLength / Speed (95 / 105), so at this age the jet is directly over the target;
        /// every scheduled event is timed as an offset from it.
        /// </summary>
        private const float OverTarget = 0.9047619f;

        /// <summary>
        /// Character credited with damage and used for sounds and team checks; may be null, which
        /// most uses check.
        /// </summary>
        private CharacterBody owner;
        /// <summary>
        /// When false the run only shows effects; every blast is skipped.
        /// </summary>
        private bool authority;
        private EagleStrike strike;
        private Vector3 target;
        /// <summary>
        /// Horizontal heading of the pass, from the throw point toward the target.
        /// </summary>
        private Vector3 dir;
        /// <summary>
        /// Horizontal perpendicular to dir (Cross(up, forward) gives +x, to the right), used to
        /// spread strikes across the path.
        /// </summary>
        private Vector3 side;
        /// <summary>
        /// Seeded once per run so the points drawn in Plan follow from the seed; any added or
        /// reordered Range call shifts every later draw.
        /// </summary>
        private System.Random random;
        private ConstructActor jet;
        /// <summary>
        /// Seconds since spawn; drives both the jet pose and the event timeline, so they stay in
        /// step at any frame rate.
        /// </summary>
        private float age;
        private float contrail;
        /// <summary>
        /// Pending (time, action) pairs, sorted by time at the end of Plan and consumed from the
        /// front in Update.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> events = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Time.time of the last bomblet sound; starting at -1 lets the first bomblet always play.
        /// </summary>
        private float lastBomblet = -1f;

        /// <summary>
        /// The jet's transform, or null when no actor was spawned.
        /// </summary>
        internal Transform Jet => jet != null ? jet.transform : null;

        /// <summary>The jet only has to agree with the ground while it shares the sky with it.</summary>
        private Vector3 JetPosition(float t) {
            // Signed distance along dir from the target: -95 at t = 0, 0 at OverTarget, positive
            // once the jet has passed.
            float along = Speed * (t - OverTarget);
            return target + dir * along + Vector3.up * (PassHeight + DiveCurve * along * along);
        }

        private Quaternion JetRotation(float t) {
            // 0.007 is twice DiveCurve, the slope of the height curve, so the nose follows the
            // flight path; at t = 0 the look vector is dir plus -0.665 up, nosing down toward the
            // target.
            float along = Speed * (t - OverTarget);
            return Quaternion.LookRotation(dir + Vector3.up * (0.007f * along), Vector3.up);
        }

        /// <summary>
        /// Fixes heading, random stream and starting pose, schedules every event through Plan and
        /// plays the opening sound; from then on the run lives on its own Update until it destroys
        /// itself.
        /// </summary>
        internal static void Spawn(
            CharacterBody owner, bool authority, EagleStrike strike, Vector3 target, Vector3 thrownFrom, int seed) {
            GameObject instance = new GameObject("EagleRun");
            EagleRun run = instance.AddComponent<EagleRun>();
            run.owner = owner;
            run.authority = authority;
            run.strike = strike;
            run.target = target;
            // Heading comes from the throw direction, falling back to the owner's facing, or world
            // forward with no owner.
            run.dir = CorpsDamage.Flat(target - thrownFrom, owner != null && owner.characterDirection != null ? owner.characterDirection.forward : Vector3.forward);
            run.side = Vector3.Cross(Vector3.up, run.dir);
            run.random = new System.Random(seed);
            // Placed at JetPosition(0), 95 units before the target; if no actor comes back the
            // events still fire with no visible jet.
            run.jet = ConstructEffects.SpawnActor(
                ConstructKind.DC_Jet, run.JetPosition(0f), run.JetRotation(0f), 2.1095238f, 2f, 20f, 8f);
            if (run.jet != null) {
                run.jet.Brightness = 0.5f;
            }
            run.Plan();
            CorpsDamage.Sound(owner, RingAudio.HasNamed("Eagle_Flyby") ? "Eagle_Flyby" : "Jet_Strike", RingConfig.BlastVolume.Value);
            // Without a named flyby clip, the local owner also hears the boost sound.
            if (!RingAudio.HasNamed("Eagle_Flyby") && CorpsDamage.IsLocalPlayer(owner)) {
                RingAudio.PlayBoost();
            }
            HalAutoTest.Trace($"eagle run: {EagleStratagems.Get(strike).Name} at {target}");
        }

        /// <summary>A jet leaving from behind the owner, climbing away along its heading.</summary>
        internal static void Depart(CharacterBody owner) {
            if (owner == null) {
                return;
            }
            Vector3 heading = owner.characterDirection != null ? owner.characterDirection.forward : Vector3.forward;
            Vector3 start = owner.corePosition + Vector3.up * 6f - heading * 4f;
            // Adding 0.7 up to a flat forward heading and normalising gives about (0, 0.57, 0.82),
            // a climb of roughly 35°.
            Vector3 outbound = (heading + Vector3.up * 0.7f).normalized;
            ConstructActor gone = ConstructEffects.SpawnActor(
                ConstructKind.DC_Jet, start, Quaternion.LookRotation(outbound, Vector3.up), 2.2f, 2f, 20f, 8f);
            if (gone != null) {
                gone.Brightness = 0.5f;
                // This jet moves only through EagleDeparture; nothing in the run keeps a reference
                // to it.
                gone.gameObject.AddComponent<EagleDeparture>().Direction = outbound;
            }
            CorpsDamage.Sound(owner, "Eagle_Boom", RingConfig.BlastVolume.Value);
            CorpsDamage.Sound(owner, "Eagle_Rearm", RingConfig.BlastVolume.Value);
            HalVoice.Play("Voice_Aggro", 0.5f, 10f);
        }

        /// <summary>
        /// Adding order doesn't matter because Plan sorts once at its end; anything added after
        /// that sort would sit unsorted.
        /// </summary>
        private void At(float time, Action action) {
            events.Add(new KeyValuePair<float, Action>(time, action));
        }

        private float Range(float min, float max) {
            // Uniform in [min, max), since NextDouble never returns 1.
            return min + (float)random.NextDouble() * (max - min);
        }

        private Vector3 GroundAt(Vector3 point) {
            return CorpsDamage.Ground(point, 8f, 40f);
        }

        /// <summary>
        /// Every ground point except rocket targets is fixed here at spawn, not when its event
        /// fires. Times are offsets from OverTarget; OverTarget - 0.05 fires 0.05 s before the
        /// pass.
        /// </summary>
        private void Plan() {
            At(OverTarget - 0.05f, () => CorpsDamage.Sound(owner, "Eagle_Boom", RingConfig.BlastVolume.Value * 0.8f));
            switch (strike) {
                case EagleStrike.StrafingRun:
                    // 24 rounds walk from 8 before to 19.6 past the target (-8 + 23 × 1.2), 0.026
                    // s apart, each up to 0.8 off the line.
                    for (int i = 0; i < 24; i++) {
                        float along = -8f + i * 1.2f;
                        Vector3 point = GroundAt(target + dir * along + side * Range(-0.8f, 0.8f));
                        // i is used only for the time, evaluated now; the closure keeps this
                        // iteration's own point.
                        At(OverTarget - 0.32f + i * 0.026f, () => Cannon(point));
                    }
                    At(OverTarget - 0.32f, () => CorpsDamage.Sound(owner, "Eagle_Cannon", RingConfig.BlastVolume.Value));
                    break;
                case EagleStrike.Airstrike:
                    // Five bombs across the path at -10, -5, 0, 5 and 10, released 0.05 s apart,
                    // each falling 0.5 s.
                    for (int i = 0; i < 5; i++) {
                        Vector3 point = GroundAt(target + side * ((i - 2) * 5f) + dir * Range(-1f, 1f));
                        Drop(OverTarget - 0.08f + i * 0.05f, point, 0.5f, 0.55f, () =>
                            Explode(point, 6f, 6f, DamageType.Stun1s, "Eagle_Bomb", 7f));
                    }
                    break;
                case EagleStrike.ClusterBomb:
                    for (int i = 0; i < 26; i++) {
                        // A cluster, not a line: an even disc taken along the direction and across it.
                        float across = Range(-1f, 1f);
                        // Bounding ahead by √(1 − across²) keeps each draw inside the unit circle
                        // before it is stretched to 9 across and 5 along; across 0.6 limits ahead
                        // to ±0.8, a point up to 5.4 sideways and 4 along.
                        float ahead = Range(-1f, 1f) * Mathf.Sqrt(1f - across * across);
                        Vector3 point = GroundAt(target + side * (across * 9f) + dir * (ahead * 5f));
                        // Release offset and fall time are both random, so bomblets land between
                        // OverTarget + 0.35 and OverTarget + 0.82 s.
                        Drop(OverTarget - 0.1f + Range(0f, 0.12f), point, Range(0.45f, 0.8f), 0.25f, () =>
                            Explode(point, 3.2f, 1.6f, DamageType.Generic, "Eagle_Bomblet", 3.4f, 0.35f));
                    }
                    break;
                case EagleStrike.Napalm:
                    for (int i = 0; i < 4; i++) {
                        // Four canisters at -8.25, -2.75, 2.75 and 8.25 across the path; each also
                        // leaves a burning zone of radius 4.8 lasting 8 s.
                        Vector3 point = GroundAt(target + side * ((i - 1.5f) * 5.5f));
                        Drop(OverTarget - 0.06f + i * 0.05f, point, 0.5f, 0.5f, () => {
                            Explode(point, 5f, 3f, DamageType.IgniteOnHit, "Eagle_Napalm", 6f);
                            EagleZone.Spawn(owner, authority, EagleZone.Kind.Napalm, point, 4.8f, 8f);
                        });
                    }
                    At(OverTarget + 0.6f, () => CorpsDamage.Sound(owner, "Eagle_Burn", RingConfig.BlastVolume.Value));
                    break;
                case EagleStrike.Smoke:
                    for (int i = 0; i < 5; i++) {
                        // Same -10 to 10 spacing as the airstrike; each shell leaves a smoke zone
                        // of radius 5.5 lasting 15 s.
                        Vector3 point = GroundAt(target + side * ((i - 2) * 5f));
                        Drop(OverTarget - 0.06f + i * 0.04f, point, 0.5f, 0.45f, () => {
                            ConstructEffects.SpawnBurst(point, 3f, 0.3f);
                            EagleZone.Spawn(owner, authority, EagleZone.Kind.Smoke, point, 5.5f, 15f);
                        });
                    }
                    At(OverTarget + 0.5f, () => CorpsDamage.Sound(owner, "Eagle_Smoke", RingConfig.BlastVolume.Value));
                    break;
                case EagleStrike.RocketPods:
                    for (int i = 0; i < 4; i++) {
                        // Copies i so each closure keeps its own shot number; capturing the loop
                        // variable would give every rocket the final value 4.
                        int shot = i;
                        // Four rockets 0.09 s apart from 0.55 s before the pass; each picks its
                        // target only when it fires.
                        At(OverTarget - 0.55f + i * 0.09f, () => Rocket(shot));
                    }
                    break;
                case EagleStrike.Bomb500: {
                    Vector3 point = GroundAt(target);
                    // A burst at the ground point as the bomb is released, 0.8 s before it lands
                    // there.
                    At(OverTarget - 0.05f, () => ConstructEffects.SpawnBurst(point, 5f, 0.6f));
                    Drop(OverTarget - 0.05f, point, 0.8f, 1.1f, () => {
                        Explode(point, 14f, 22f, DamageType.Stun1s, "Eagle_BigBomb", 16f, 1f, BlastAttack.FalloffModel.SweetSpot);
                        for (int i = 0; i < 6; i++) {
                            // Six bursts 7 units out, 60° apart plus up to 30° of turn; these
                            // draws happen at impact, after all of Plan's.
                            float bearing = i * 60f + Range(0f, 30f);
                            ConstructEffects.SpawnBurst(point + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * 7f, 7f, 0.6f);
                        }
                        CorpsDamage.Shake(point, 2f, 0.8f, 90f);
                    });
                    break;
                }
                case EagleStrike.Gas: {
                    Vector3 point = GroundAt(target);
                    Drop(OverTarget - 0.05f, point, 0.55f, 0.6f, () => {
                        ConstructEffects.SpawnBurst(point, 5f, 0.35f);
                        CorpsDamage.Sound(owner, "Eagle_Gas", RingConfig.BlastVolume.Value);
                        // The gas zone lasts 10 seconds.
                        EagleZone.Spawn(owner, authority, EagleZone.Kind.Gas, point, 8f, 10f);
                    });
                    break;
                }
            }
            // The sort lets Update look only at the front: the boom is added first, yet the
            // strafing rounds start earlier. List.Sort is not stable, so equal times, such as
            // Bomb500's burst and release, may fire in either order.
            events.Sort((a, b) => a.Key.CompareTo(b.Key));
        }

        private void Update() {
            age += Time.deltaTime;
            contrail -= Time.deltaTime;
            // Contrail puffs every 0.018 s, 4 units behind the nose, until age ≈ 1.81 s, when the
            // jet is 95 past the target.
            if (contrail <= 0f && age < RunLength / Speed + OverTarget) {
                contrail = 0.018f;
                ConstructEffects.SpawnBurst(JetPosition(age) - JetRotation(age) * Vector3.forward * 4f, 1.2f, 0.45f);
            }
            if (jet != null) {
                jet.transform.position = JetPosition(age);
                // Adds a roll of up to 8° swaying with sin(3 × age) on top of the path-following
                // rotation.
                jet.transform.rotation = JetRotation(age) * Quaternion.Euler(0f, 0f, Mathf.Sin(age * 3f) * 8f);
            }
            // A long frame can fire several due events at once, still in time order.
            while (events.Count > 0 && events[0].Key <= age) {
                Action action = events[0].Value;
                // Removed before running, so a throwing action is logged once instead of blocking
                // the queue and failing every frame.
                events.RemoveAt(0);
                try {
                    action();
                } catch (Exception e) {
                    Plugin.ModLogger.LogWarning("Eagle run event failed: " + e.Message);
                }
            }
            // Ends 0.5 s after the jet is 95 past the target (age ≈ 2.31 s) and only once the
            // queue is empty; shells and zones already spawned live on their own objects.
            if (events.Count == 0 && age > OverTarget + RunLength / Speed + 0.5f) {
                Destroy(gameObject);
            }
        }

        /// <summary>A shell released from the jet at the given time, falling onto the point.</summary>
        private void Drop(float time, Vector3 point, float fall, float scale, Action impact) {
            // The release point uses the scheduled time rather than the current age, so a late
            // frame does not move where the shell starts; it appears 1.2 below that point.
            At(time, () => EagleBomb.Spawn(JetPosition(time) - Vector3.up * 1.2f, point, fall, scale, impact));
        }

        private void Cannon(Vector3 point) {
            // Unlike Drop, the bolt starts just under where the jet is now.
            ConstructEffects.SpawnBolt(JetPosition(age) - Vector3.up, point);
            ConstructEffects.SpawnBurst(point, 1.8f, 0.18f);
            if (authority) {
                // Radius 3, coefficient 1, proc 0.5, with force dir × 500 pushing along the flight
                // path.
                CorpsDamage.Blast(owner, point, 3f, 1f, DamageType.Generic, dir * 500f, 0.5f);
            }
        }

        /// <summary>
        /// Shared impact for bombs, bomblets, napalm and rockets. Shake strength is radius × 0.1
        /// capped at 1.2 and reaches radius × 5, so Bomb500's radius 14 gives 1.2 (capped from 1.4)
        /// out to 70.
        /// </summary>
        private void Explode(
            Vector3 point, float radius, float coefficient, DamageType type, string sound, float burst, float proc = 1f,
            BlastAttack.FalloffModel falloff = BlastAttack.FalloffModel.None) {
            ConstructEffects.SpawnBurst(point, burst, 0.45f);
            CorpsDamage.Shake(point, Mathf.Min(1.2f, radius * 0.1f), 0.35f, radius * 5f);
            if (sound == "Eagle_Bomblet") {
                // Bomblets land in quick succession; their sounds are throttled.
                if (Time.time - lastBomblet > 0.07f) {
                    lastBomblet = Time.time;
                    PlaySound(sound, 0.8f);
                }
            } else {
                PlaySound(sound, 1f);
            }
            if (authority) {
                // Upward force grows with radius: 3.2 gives 384, 14 gives 1680.
                int hit = CorpsDamage.Blast(owner, point, radius, coefficient, type, Vector3.up * (radius * 120f), proc, falloff);
                // Non-bomblet blasts that hit something are traced; the 26 bomblets stay out of
                // the log.
                if (hit > 0 && sound != "Eagle_Bomblet") {
                    HalAutoTest.Trace($"eagle {strike} blast at {point} hits {hit}");
                }
            }
        }

        private void PlaySound(string group, float scale) {
            // Only the local player's own audio.
            if (!CorpsDamage.IsLocalPlayer(owner)) {
                return;
            }
            // Falls back to the generic slam sound when no clip by that name is loaded.
            if (RingAudio.HasNamed(group)) {
                RingAudio.PlayNamed(group, RingConfig.BlastVolume.Value * scale);
            } else {
                RingAudio.PlaySlam();
            }
        }

        /// <summary>A rocket aimed at the healthiest enemy near the target, or at the ground there.</summary>
        private void Rocket(int shot) {
            // Chosen at firing time, within 14 of the target, so rockets follow enemies that moved
            // after spawn.
            Vector3 point = BiggestEnemyNear(target, 14f) ?? GroundAt(target);
            // Even shots leave from the right of the jet, odd ones from the left, 1.2 out and 0.8
            // below.
            Vector3 muzzle = JetPosition(age) - Vector3.up * 0.8f + side * (shot % 2 == 0 ? 1.2f : -1.2f);
            PlaySound("Eagle_Rocket", 0.9f);
            EagleBomb.Spawn(muzzle, point,
                Mathf.Clamp((point - muzzle).magnitude / 90f, 0.25f, 0.8f), 0.3f,
                () => Explode(point, 4.5f, 5f, DamageType.Generic, "Eagle_Bomb", 5f), true);
        }

        /// <summary>
        /// Searches the Monster, Void and Lunar teams, skipping the owner's team and dead bodies;
        /// returns null without an owner team or without a match inside the radius.
        /// </summary>
        private Vector3? BiggestEnemyNear(Vector3 point, float radius) {
            if (owner == null || owner.teamComponent == null) {
                return null;
            }
            CharacterBody best = null;
            foreach (TeamComponent member in
                TeamComponent.GetTeamMembers(TeamIndex.Monster)
                    .Concat(TeamComponent.GetTeamMembers(TeamIndex.Void))
                    .Concat(TeamComponent.GetTeamMembers(TeamIndex.Lunar))) {
                CharacterBody body = member != null ? member.body : null;
                if (body == null || body.teamComponent.teamIndex == owner.teamComponent.teamIndex
                    || body.healthComponent == null || !body.healthComponent.alive
                    || (body.corePosition - point).sqrMagnitude > radius * radius) {
                    continue;
                }
                // Strictly greater, so among equal health the first one listed wins.
                if (best == null || body.healthComponent.fullCombinedHealth > best.healthComponent.fullCombinedHealth) {
                    best = body;
                }
            }
            return best != null ? best.corePosition : (Vector3?)null;
        }
    }

    /// <summary>A single weapon on its way: a lifted shell covering its own fall time, still carrying its fuse.</summary>
    internal sealed class EagleBomb : MonoBehaviour {
        private Vector3 from;
        private Vector3 to;
        private float fall;
        private float age;
        private float trail;
        private bool rocket;
        private Action impact;

        /// <summary>
        /// Falls back to a bare object when no shell model comes back, so timing and impact still
        /// happen.
        /// </summary>
        internal static void Spawn(Vector3 from, Vector3 to, float fall, float scale, Action impact, bool rocket = false) {
            GameObject instance = ConstructEffects.SpawnShell(from, scale) ?? new GameObject("EagleBomb");
            EagleBomb bomb = instance.AddComponent<EagleBomb>();
            bomb.from = from;
            bomb.to = to;
            // Floored at 0.05 s so the division in Update never uses zero.
            bomb.fall = Mathf.Max(0.05f, fall);
            bomb.rocket = rocket;
            bomb.impact = impact;
        }

        private void Update() {
            age += Time.deltaTime;
            // Clamped, so a long frame cannot carry the shell past its target.
            float t = Mathf.Clamp01(age / fall);
            float eased = rocket ? t : t * t; // a shell speeds into the ground; a rocket holds its line
            // With t² a shell falling 0.5 s has covered a quarter of its path at 0.25 s, not half.
            transform.position = Vector3.LerpUnclamped(from, to, eased);
            transform.rotation = Quaternion.LookRotation(to - from);
            trail -= Time.deltaTime;
            if (trail <= 0f) {
                trail = rocket ? 0.03f : 0.06f;
                ConstructEffects.SpawnBurst(transform.position, rocket ? 0.9f : 0.6f, 0.15f);
            }
            if (t >= 1f) {
                // Runs once: the object is destroyed after this frame's updates, so Update does
                // not reach here again.
                impact?.Invoke();
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// A napalm field, gas cloud, or smoke screen left in place by the jet that laid it. Napalm burns, gas
    /// poisons and confuses enemies, smoke cloaks allies and slows everyone else.
    /// </summary>
    internal sealed class EagleZone : MonoBehaviour {
        internal enum Kind { Napalm, Smoke, Gas }
        /// <summary>
        /// Seconds between damage or buff pulses.
        /// </summary>
        private const float Tick = 0.5f;

        private CharacterBody owner;
        private bool authority;
        private Kind kind;
        private float radius;
        private float lifetime;
        private float age;
        /// <summary>
        /// Starts at 0, so the first pulse comes on the first Update.
        /// </summary>
        private float tick;
        /// <summary>
        /// Null when no fog material is available; every use checks.
        /// </summary>
        private ParticleSystem cloud;

        internal static void Spawn(
            CharacterBody owner, bool authority, Kind kind, Vector3 position, float radius, float lifetime) {
            GameObject instance = new GameObject("EagleZone_" + kind);
            instance.transform.position = position;
            EagleZone zone = instance.AddComponent<EagleZone>();
            zone.owner = owner;
            zone.authority = authority;
            zone.kind = kind;
            zone.radius = radius;
            zone.lifetime = lifetime;
            Material cloudMaterial = PodGreenFog.FogMaterial();
            if (cloudMaterial != null) {
                // Colour, particle count and emission depend on kind; smoke is densest, 14 per
                // second and 28 up front against 9 and 16.
                Color color = kind == Kind.Gas ? new Color(0.8f, 1f, 0.3f, 0.32f)
                    : kind == Kind.Napalm ? new Color(0.55f, 1f, 0.35f, 0.55f)
                    : new Color(0.45f, 0.55f, 0.5f, 0.38f);
                zone.cloud = PodGreenFog.CreateFog(
                    zone.transform, cloudMaterial, radius * 0.6f, radius * 0.45f, radius * 0.9f,
                    color, kind == Kind.Smoke ? 90 : 60, kind == Kind.Napalm ? 0.3f : 1.2f);
                ParticleSystem.EmissionModule emission = zone.cloud.emission;
                emission.rateOverTime = kind == Kind.Smoke ? 14f : 9f;
                zone.cloud.Emit(kind == Kind.Smoke ? 28 : 16);
            }
            if (kind == Kind.Napalm) {
                // Only napalm carries a light, reaching twice the zone radius.
                ConstructEffects.AddLight(zone.gameObject, radius * 2f, 3f);
            }
        }

        private void Update() {
            age += Time.deltaTime;
            // Emission stops but the object stays 5 s so particles already out can fade; disabling
            // the component ends pulses and keeps Destroy from being called every frame.
            if (age >= lifetime) {
                if (cloud != null) {
                    ParticleSystem.EmissionModule emission = cloud.emission;
                    emission.rateOverTime = 0f;
                }
                Destroy(gameObject, 5f);
                enabled = false;
                return;
            }
            // A per-frame chance of deltaTime × 8 gives about eight flame puffs a second, at a
            // random bearing and distance up to the radius, 0.4 up.
            if (kind == Kind.Napalm && UnityEngine.Random.value < Time.deltaTime * 8f) {
                ConstructEffects.SpawnBurst(
                    transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(0f, radius) + Vector3.up * 0.4f,
                    UnityEngine.Random.Range(0.8f, 1.6f), 0.35f);
            }
            tick -= Time.deltaTime;
            if (tick > 0f) {
                return;
            }
            // Adding the interval instead of resetting keeps any overshoot, so pulses average one
            // per 0.5 s at any frame rate.
            tick += Tick;
            switch (kind) {
                case Kind.Napalm:
                    if (authority) {
                        // An 8 s napalm zone pulses at ages 0, 0.5 … 7.5, sixteen ignite blasts at
                        // coefficient 0.45.
                        CorpsDamage.Blast(owner, transform.position, radius, 0.45f, DamageType.IgniteOnHit, Vector3.zero, 0.2f);
                    }
                    break;
                case Kind.Gas:
                    if (authority) {
                        CorpsDamage.Blast(owner, transform.position, radius, 0.3f, DamageType.PoisonOnHit, Vector3.zero, 0.25f);
                    }
                    // Retargeting follows NetworkServer.active, while the poison pulse follows the
                    // authority flag.
                    if (NetworkServer.active) {
                        Confuse();
                    }
                    break;
                case Kind.Smoke:
                    if (NetworkServer.active) {
                        Shroud();
                    }
                    break;
            }
        }

        /// <summary>
        /// Distance is measured in 3D from the zone centre to each core position, so height counts;
        /// bodies of every team are yielded lazily.
        /// </summary>
        private IEnumerable<CharacterBody> BodiesInside() {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
                if (body == null || body.healthComponent == null || !body.healthComponent.alive) {
                    continue;
                }
                if ((body.corePosition - transform.position).sqrMagnitude <= radius * radius) {
                    yield return body;
                }
            }
        }

        /// <summary>Cloaks the owner's team inside the smoke and slows everyone else there.</summary>
        private void Shroud() {
            // Without an owner team, the Player team counts as friendly.
            TeamIndex team = owner != null && owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.Player;
            // ToList takes a copy, so buffs are applied while looping over that copy rather than
            // the live instance list.
            foreach (CharacterBody body in BodiesInside().ToList()) {
                if (body.teamComponent != null && body.teamComponent.teamIndex == team) {
                    // 0.8 s outlasts the 0.5 s pulse, so a body staying inside never loses the
                    // buff and drops it at most 0.8 s after leaving or after the zone ends.
                    body.AddTimedBuff(RoR2Content.Buffs.Cloak, 0.8f);
                } else {
                    body.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.8f);
                }
            }
        }

        /// <summary>Turns each enemy inside the cloud that has a target on the nearest other enemy inside it.</summary>
        private void Confuse() {
            TeamIndex team = owner != null && owner.teamComponent != null ? owner.teamComponent.teamIndex : TeamIndex.Player;
            // Only non-friendly bodies with a master are candidates, since the AI is looked up
            // through the master.
            List<CharacterBody> bodies = BodiesInside().Where(body => body.teamComponent != null
                && body.teamComponent.teamIndex != team && body.master != null).ToList();
            foreach (CharacterBody body in bodies) {
                RoR2.CharacterAI.BaseAI ai = body.master.GetComponent<RoR2.CharacterAI.BaseAI>();
                // Enemies with no current target are left alone.
                if (ai == null || ai.currentEnemy == null) {
                    continue;
                }
                // Nearest other candidate; with two enemies inside, each is set on the other, and
                // a lone enemy gets null, clearing its target.
                CharacterBody other = bodies.Where(e => e != body).OrderBy(e => (e.corePosition - body.corePosition).sqrMagnitude).FirstOrDefault();
                ai.currentEnemy.gameObject = other != null ? other.gameObject : null;
                ai.currentEnemy.bestHurtBox = other != null ? other.mainHurtBox : null;
                ai.enemyAttention = 1f;
            }
        }
    }

    /// <summary>The jet turning for home: straight ahead and climbing.</summary>
    internal sealed class EagleDeparture : MonoBehaviour {
        internal Vector3 Direction;

        private void Update() {
            // Direction comes from Depart already normalised, so the jet moves 70 units per
            // second.
            transform.position += Direction * (70f * Time.deltaTime);
        }
    }
}
