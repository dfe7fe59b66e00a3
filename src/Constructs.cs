/*
 * Ring constructs and the skill states that make them. Each cast state plays a full-body animation
 * and, at a trigger time divided by attack speed, picks a point on the ground or along the aim and
 * calls a construct's static Spawn. Spawn takes an actor from ConstructEffects, attaches a
 * behaviour to it and stores the owner and the authority flag. From then on each construct runs
 * its own timeline in Update. Bursts, shakes and sounds happen on every instance, but
 * CorpsDamage.Blast runs only where authority is true, so damage is dealt once. The rifle and
 * launcher states keep a held construct in the right hand, re-aim it every frame and release it on
 * exit, and the launcher hands each shot to ConstructGrenade.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HalJordanRoR2
{
    // Constructs formed by the ring and the weapons built from them.

    // A jet flown along its launch direction until it strikes the world or its flight
    // time runs out, then exploding.
    internal sealed class JetConstruct : MonoBehaviour
    {
        /// <summary>
        /// At 55 units per second with a 1 second cap, the jet travels at most about 55 units, then
        /// bursts at its nose if nothing stopped it sooner.
        /// </summary>
        private const float Speed = 55f;
        private const float FlightTime = 1f;
        /// <summary>
        /// Collision is tested from a point this far ahead of the jet's origin, and the trail is
        /// spawned the same distance behind it, so both follow the model's front and back rather
        /// than its centre.
        /// </summary>
        private const float NoseLength = 3.25f;
        /// <summary>
        /// Pass blasts and trail bursts fire roughly every 0.08 s, about a dozen over a full
        /// flight. The counter is checked once per frame, so low frame rates give fewer.
        /// </summary>
        private const float TickInterval = 0.08f;
        private const float PassRadius = 4.5f;
        private const float PassCoefficient = 2f;
        private const float ExplosionRadius = 9f;
        private const float ExplosionCoefficient = 6f;

        private CharacterBody owner;
        /// <summary>
        /// Every instance moves and shows effects, but only the one with this set calls
        /// CorpsDamage.Blast.
        /// </summary>
        private bool authority;
        private ConstructActor actor;
        private Vector3 direction;
        private float age;
        private float tick;
        /// <summary>
        /// Explode sets this before anything else, so later Update calls return at once while the
        /// actor dissolves.
        /// </summary>
        private bool exploded;

        /// <summary>
        /// Places the actor 3.65 units along the normalized direction from origin, facing along it.
        /// If ConstructEffects returns no actor, nothing is attached and no sound plays.
        /// </summary>
        internal static void Spawn(CharacterBody owner, bool authority, Vector3 origin, Vector3 direction)
        {
            direction = direction.normalized;
            ConstructActor actor = ConstructEffects.SpawnActor(ConstructKind.DC_Jet, origin + direction * 3.65f,
                Quaternion.LookRotation(direction, Vector3.up), 2f, 1f, 12f, 6f);
            if (actor == null) return;
            JetConstruct jet = actor.gameObject.AddComponent<JetConstruct>();
            jet.owner = owner;
            jet.authority = authority;
            jet.actor = actor;
            jet.direction = direction;
            CorpsDamage.Sound(owner, "Jet_Strike", RingConfig.BlastVolume.Value);
        }

        private void Update()
        {
            if (exploded) return;
            float delta = Time.deltaTime;
            age += delta;
            float distance = Speed * delta;
            Vector3 nose = transform.position + direction * NoseLength;
            // The ray covers this frame's move plus 0.2, cast from the nose against the world
            // layer only. Characters therefore never stop the jet; they are caught only by the
            // blasts.
            if (Physics.Raycast(nose, direction, out RaycastHit hit, distance + 0.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Explode(hit.point);
                return;
            }
            // This is checked after the ray, so on a frame where both apply, the world hit point
            // wins over the nose.
            if (age >= FlightTime)
            {
                Explode(nose);
                return;
            }
            // The jet moves only after both checks pass, so it never advances on the frame it
            // explodes.
            transform.position += direction * distance;
            // Adds a rolling wobble about the flight axis: sin(age*6)*18 swings between -18 and 18
            // degrees, with a period of about 1.05 s.
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.Euler(0f, 0f, Mathf.Sin(age * 6f) * 18f);
            tick -= delta;
            if (tick <= 0f)
            {
                // Adding the interval instead of resetting keeps the cadence when a frame
                // overshoots. Because tick starts at zero, the first pass fires on the first
                // frame.
                tick += TickInterval;
                ConstructEffects.SpawnBurst(transform.position - direction * NoseLength, 1.2f, 0.25f);
                if (authority)
                {
                    // Each pass hits within 4.5 units of the jet's centre and pushes foes along
                    // the flight and upward. The hit count feeds only the trace.
                    int hits = CorpsDamage.Blast(owner, transform.position, PassRadius, PassCoefficient, DamageType.Generic, direction * 1500f + Vector3.up * 600f, 0.5f);
                    if (hits > 0) HalAutoTest.Trace($"jet pass at {transform.position} hits {hits}");
                }
            }
        }

        private void Explode(Vector3 point)
        {
            exploded = true;
            ConstructEffects.SpawnBurst(point, ExplosionRadius, 0.5f);
            CorpsDamage.Shake(point, 0.8f, 0.4f, 40f);
            CorpsDamage.Sound(owner, "Jet_Boom", RingConfig.BlastVolume.Value);
            if (authority)
            {
                // The final blast is wider, stronger and stuns: radius 9, coefficient 6, and it
                // throws targets straight up.
                int hits = CorpsDamage.Blast(owner, point, ExplosionRadius, ExplosionCoefficient, DamageType.Stun1s, Vector3.up * 1500f, 1f);
                HalAutoTest.Trace($"jet exploded at {point} after {age:0.00} s, hits {hits}");
            }
            actor.Dissolve(0.25f);
        }
    }

    // A wall that forms, pushes forward along the ground knocking foes back until it
    // meets a wall, holds for a moment, then dissolves.
    internal sealed class SpikeWallConstruct : MonoBehaviour
    {
        /// <summary>
        /// Timeline from spawn: forming until 0.18 s, pushing until 0.93 s, holding until 1.23 s,
        /// then dissolving. At 18 units per second, a full push covers up to 13.5 units.
        /// </summary>
        private const float FormTime = 0.18f;
        private const float PushSpeed = 18f;
        private const float PushTime = 0.75f;
        private const float HoldAfterPush = 0.30f;
        private const float TickInterval = 0.1f;
        private const float WallScale = 1.4f;
        private const float HitRadius = 3.6f;
        private const float HitCoefficient = 1.6f;

        private CharacterBody owner;
        private bool authority;
        private ConstructActor actor;
        private Vector3 forward;
        private float age;
        private float tick;
        /// <summary>
        /// Used only to play the push sound once, on the first frame after forming.
        /// </summary>
        private bool pushing;
        private bool done;

        internal static void Spawn(CharacterBody owner, bool authority, Vector3 position, Vector3 forward)
        {
            ConstructActor actor = ConstructEffects.SpawnActor(ConstructKind.DC_SpikeWall, position, Quaternion.LookRotation(forward, Vector3.up),
                1.63f, WallScale, 9f, 4f);
            if (actor == null) return;
            SpikeWallConstruct wall = actor.gameObject.AddComponent<SpikeWallConstruct>();
            wall.owner = owner;
            wall.authority = authority;
            wall.actor = actor;
            wall.forward = forward;
            CorpsDamage.Sound(owner, "Wall_Spawn", RingConfig.BlastVolume.Value);
        }

        private void Update()
        {
            if (done) return;
            float delta = Time.deltaTime;
            age += delta;
            // While forming, the wall neither moves nor hits.
            if (age < FormTime) return;
            if (!pushing)
            {
                pushing = true;
                CorpsDamage.Sound(owner, "Wall_Push", RingConfig.BlastVolume.Value);
            }

            if (age < FormTime + PushTime)
            {
                float step = PushSpeed * delta;
                // The probe starts 1 unit above the base and reaches this frame's step plus 1.
                // Only surfaces whose normal has y below 0.5, steeper than 60 degrees, count as a
                // wall, so slopes and floors let the wall keep sliding.
                if (Physics.Raycast(transform.position + Vector3.up, forward, out RaycastHit hit, step + 1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hit.normal.y < 0.5f)
                {
                    // Jumping age to the end of the push starts the 0.3 s hold from the moment of
                    // contact. The damage tick below still runs on this frame.
                    age = FormTime + PushTime; // it reached a wall
                }
                else
                {
                    Vector3 next = transform.position + forward * step;
                    // The next point is passed through CorpsDamage.Ground before being applied,
                    // rather than used straight along forward.
                    transform.position = CorpsDamage.Ground(next, 2.5f, 6f);
                }

                tick -= delta;
                if (tick <= 0f)
                {
                    tick += TickInterval;
                    // The hit centre sits WallScale up and 0.9 ahead, on the wall's leading face,
                    // and the knockback is mostly forward. Damage is dealt only while pushing,
                    // never during the hold.
                    if (authority) CorpsDamage.Blast(owner, transform.position + Vector3.up * WallScale + forward * 0.9f, HitRadius, HitCoefficient,
                        DamageType.Generic, forward * 3000f + Vector3.up * 700f, 0.6f);
                }
                // Returning here keeps the dissolve check from running until the push window has
                // passed.
                return;
            }

            if (age >= FormTime + PushTime + HoldAfterPush)
            {
                // Setting done stops all further updates, so the despawn sound and Dissolve happen
                // once.
                done = true;
                CorpsDamage.Sound(owner, "Wall_Despawn", RingConfig.BlastVolume.Value);
                actor.Dissolve(0.4f);
            }
        }
    }

    // The cage: it holds whatever is inside when it forms, then crushes it with a
    // stunning blast.
    internal sealed class CageConstruct : MonoBehaviour
    {
        /// <summary>
        /// The crush comes 3.5 s after forming. Its radius of 3.8 against the trap's 3.4 means a
        /// target held near the edge is still inside the crush.
        /// </summary>
        private const float HoldTime = 3.5f;
        private const float TrapRadius = 3.4f;
        private const float TrapCoefficient = 1.5f;
        private const float CrushRadius = 3.8f;
        private const float CrushCoefficient = 4f;

        private CharacterBody owner;
        private bool authority;
        private ConstructActor actor;
        private float age;
        private bool crushed;

        internal static void Spawn(CharacterBody owner, bool authority, Vector3 position)
        {
            ConstructActor actor = ConstructEffects.SpawnActor(ConstructKind.DC_Cage, position, Quaternion.identity, 4f, 1f, 8f, 4f);
            if (actor == null) return;
            CageConstruct cage = actor.gameObject.AddComponent<CageConstruct>();
            cage.owner = owner;
            cage.authority = authority;
            cage.actor = actor;
            // The forming burst is drawn 0.6 wider than the trap radius, 4 units in all.
            ConstructEffects.SpawnBurst(position + Vector3.up * 1.3f, TrapRadius + 0.6f, 0.3f);
            CorpsDamage.Sound(owner, "Cage_Form", RingConfig.BlastVolume.Value);
            // Anyone already inside is held on the spot.
            if (authority) CorpsDamage.Blast(owner, position + Vector3.up * 1.3f, TrapRadius, TrapCoefficient, DamageType.LunarSecondaryRootOnHit, Vector3.zero, 1f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The flag makes the crush fire once. Age keeps growing afterwards but has no further
            // effect.
            if (crushed || age < HoldTime) return;
            crushed = true;
            // Uses the same centre as the trap blast, 1.3 units above the cage's base.
            Vector3 point = transform.position + Vector3.up * 1.3f;
            ConstructEffects.SpawnBurst(point, 6f, 0.4f);
            CorpsDamage.Shake(point, 0.4f, 0.25f, 25f);
            CorpsDamage.Sound(owner, "Cage_Dissolve", RingConfig.BlastVolume.Value);
            if (authority) CorpsDamage.Blast(owner, point, CrushRadius, CrushCoefficient, DamageType.Stun1s, Vector3.up * 600f, 1f);
            actor.Dissolve(0.35f);
        }
    }

    // What the launcher throws: a grenade that flies under gravity and bursts on impact
    // or at the end of its life.
    internal sealed class ConstructGrenade : MonoBehaviour
    {
        /// <summary>
        /// Gravity is applied by hand in Update, not by the physics engine, so this value alone
        /// shapes the arc.
        /// </summary>
        private const float Gravity = 26f;
        private const float MaxLife = 3f;
        private const float Radius = 6f;
        private const float Coefficient = 4.2f;

        private CharacterBody owner;
        private bool authority;
        private Vector3 velocity;
        private float age;

        internal static void Launch(CharacterBody owner, bool authority, Vector3 from, Vector3 velocity)
        {
            GameObject shell = ConstructEffects.SpawnShell(from, 0.42f);
            // With no shell, no grenade exists and nothing is thrown.
            if (shell == null) return;
            ConstructGrenade grenade = shell.AddComponent<ConstructGrenade>();
            grenade.owner = owner;
            grenade.authority = authority;
            grenade.velocity = velocity;
        }

        private void Update()
        {
            float delta = Time.deltaTime;
            age += delta;
            // Velocity gets gravity before the step is taken, so each frame moves by the
            // already-updated velocity.
            velocity += Vector3.down * (Gravity * delta);
            Vector3 step = velocity * delta;
            Vector3 start = transform.position;
            // Life is checked before the ray, so at 3 s the grenade bursts where it is, even in
            // mid air.
            if (age >= MaxLife)
            {
                Explode(start);
                return;
            }
            // The mask includes precise entity colliders as well as the world, so the grenade
            // bursts on characters too. The ray length equals this frame's step, so a large step
            // cannot skip past a surface.
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            Ray ray = new Ray(start, step);
            if (owner != null ? Util.CharacterRaycast(owner.gameObject, ray, out RaycastHit hit, step.magnitude, mask, QueryTriggerInteraction.Ignore)
                : Physics.Raycast(ray, out hit, step.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                Explode(hit.point);
                return;
            }
            transform.position = start + step;
            // Visual spin only; the flight path ignores rotation.
            transform.Rotate(720f * delta, 360f * delta, 0f, Space.Self);
        }

        private void Explode(Vector3 point)
        {
            // The burst is drawn at 90 percent of the damage radius, 5.4 units.
            ConstructEffects.SpawnBurst(point, Radius * 0.9f, 0.35f);
            CorpsDamage.Shake(point, 0.3f, 0.2f, 20f);
            CorpsDamage.Sound(owner, "Grenade_Impact", RingConfig.BlastVolume.Value);
            if (authority)
            {
                CorpsDamage.Blast(owner, point, Radius, Coefficient, DamageType.Generic, Vector3.up * 800f, 1f, BlastAttack.FalloffModel.SweetSpot);
            }
            // The shell is destroyed outright rather than dissolved, since it was made by
            // SpawnShell and holds no ConstructActor.
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    // The fist itself: whichever construct the hands were shaped into for each step.
    internal sealed class CorpsStrike : ConstructStrike
    {
        // Right first, then left - LightFist, Spring and the like are the right hand; the bare hand
        // and its cousins are the left.
        private static readonly ConstructKind[] RightHand =
        {
            ConstructKind.DC_LightFist, ConstructKind.DC_RobotHand, ConstructKind.DC_GloveSpring,
            ConstructKind.DC_Buzzsaw, ConstructKind.DC_Hammer, ConstructKind.DC_KilowogFist
        };
        /// <summary>
        /// Both tables hold six entries indexed by strike step, so steps run 0 to 5; step 5 is also
        /// the finisher step in PickVariant. The left table repeats the closed hand and the robot
        /// left hand.
        /// </summary>
        private static readonly ConstructKind[] LeftHand =
        {
            ConstructKind.DC_ClosedHand, ConstructKind.DC_RobotHandL, ConstructKind.DC_ClosedHand,
            ConstructKind.DC_RobotHandL, ConstructKind.DC_ClosedHand, ConstructKind.DC_KilowogHand
        };

        /// <summary>
        /// A variant whose Limb is "LH" reads the left table; a null variant or any other limb
        /// reads the right one.
        /// </summary>
        protected override ConstructKind KindFor(int strikeStep, StrikeLibrary.Variant strikeVariant)
        {
            return strikeVariant != null && strikeVariant.Limb == "LH" ? LeftHand[strikeStep] : RightHand[strikeStep];
        }

        /// <summary>
        /// Only full-body strikes with a pool set and a freeflow tracker can take a library
        /// variant. Upper-body strikes, or missing pools or tracker, fall through to the base
        /// choice.
        /// </summary>
        protected override StrikeLibrary.Variant PickVariant(bool upperBody)
        {
            StrikeLibrary.Pools pools = StrikeLibrary.For(animator);
            if (!upperBody && pools != null && freeflow != null)
            {
                List<StrikeLibrary.Variant> list = step == 5 ? pools.CorpsFinishers : pools.CorpsHands;
                // The roll depends only on the strike count and step, so the same combo position
                // always rolls the same. Multiplying by 104729 spreads consecutive counts apart
                // before mixing.
                uint roll = StrikeLibrary.Mix((uint)(freeflow.StrikeCount * 104729 + step));
                // At step 5 a finisher is taken on 45 of 100 rolls; other steps take a hand
                // variant on 30. Example: a roll of 1237 leaves 37, which takes a variant at step
                // 5 but not at step 2.
                if (list.Count > 0 && roll % 100 < (step == 5 ? 45 : 30))
                {
                    // The index comes from mixing the roll again, so it is not tied to the
                    // percentage test. If the pick matches the last variant used, there is no
                    // reroll: the base choice is used for this strike and LastVariant stays
                    // unchanged.
                    StrikeLibrary.Variant pick = list[(int)(StrikeLibrary.Mix(roll) % (uint)list.Count)];
                    if (pick.Hash != freeflow.LastVariant)
                    {
                        freeflow.LastVariant = pick.Hash;
                        return pick;
                    }
                }
            }
            return base.PickVariant(upperBody);
        }

        protected override void OnConstructFormed(ConstructKind kind)
        {
            if (kind == ConstructKind.DC_Buzzsaw) CorpsDamage.Sound(characterBody, "Buzzsaw", RingConfig.PunchVolume.Value);
        }
    }

    // Two weapons held in the right hand.

    // The rifle: single shots for as long as the button is held, each spending ring power.
    internal sealed class ConstructRifleFire : BaseSkillState
    {
        /// <summary>
        /// Range bounds both the drawn bolt's end point and the bullet's maximum distance.
        /// </summary>
        private const float Range = 200f;
        private const float Barrel = 0.75f;
        private const float GestureInterval = 0.5f;
        private RingPowerController ring;
        private HeldConstruct rifle;
        private float interval;
        private float timer; // a pull that lands inside the ring's beat waits for it rather than jamming
        /// <summary>
        /// A value of -1 marks that no gesture has played yet in this state.
        /// </summary>
        private float lastGesture = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            ring = GetComponent<RingPowerController>();
            // The interval shrinks with the square root of attack speed: 0.2 s at attack speed 4
            // becomes 0.1 s. The configured value is floored at 0.05 s and attack speed at 0.01.
            interval = Mathf.Max(0.05f, RingConfig.RifleInterval.Value) / Mathf.Sqrt(Mathf.Max(attackSpeedStat, 0.01f));
            // If power is short of one shot, the authority leaves before the rifle is spawned.
            // Rifle then stays null, and the null-conditional calls skip it.
            if (isAuthority && ring != null && ring.Available < RingConfig.RifleShotCost.Value) { outer.SetNextStateToMain(); return; }
            rifle = ConstructEffects.SpawnHeld(ConstructKind.DC_Rifle, CombatHelpers.FindChild(this, "HandR"), GetAimRay().direction);
            // Wait is the time since the ring's last shot, which Fire stamps. With no ring, wait
            // equals the interval, so the first shot is immediate. Example: a 0.3 s interval and a
            // shot 0.1 s ago give a 0.2 s first wait.
            float wait = ring != null ? Time.time - ring.LastBlastTime : interval;
            timer = Mathf.Max(0f, interval - wait);
            if (timer <= 0f) { Fire(); timer = interval; }
        }

        public override void Update()
        {
            base.Update();
            rifle?.Aim(GetAimRay().direction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                // Only the authority ends the state, when the button is released or power drops
                // below one shot. Other instances keep ticking until the state change reaches
                // them.
                if (!IsKeyDownAuthority() || (ring != null && ring.Available < RingConfig.RifleShotCost.Value))
                {
                    outer.SetNextStateToMain();
                    return;
                }
            }
            timer -= GetDeltaTime();
            // Adding the interval back keeps the cadence when a fixed step overshoots. At most one
            // shot fires per fixed step.
            if (timer <= 0f) { timer += interval; Fire(); }
        }

        public override void OnExit()
        {
            rifle?.Release();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        private void Fire()
        {
            // Stamping the ring lets the next entry into this state compute its wait from this
            // shot.
            if (ring != null) ring.LastBlastTime = Time.time;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f, false);
            // The arm gesture replays at most every 0.5 s of state age, and always on the first
            // shot.
            if (fixedAge - lastGesture >= GestureInterval || lastGesture < 0f)
            {
                lastGesture = fixedAge;
                PlayAnimation("Gesture, Override", "FirePistol, Right");
            }
            rifle?.Aim(aim.direction);
            rifle?.Kick();
            // Without a held rifle, the bolt starts at the ring instead.
            Vector3 muzzle = rifle != null ? rifle.Muzzle(Barrel) : CombatHelpers.FindRing(this).position;
            Vector3 end = CorpsDamage.AimPoint(characterBody, aim, Range);
            ConstructEffects.SpawnBolt(muzzle, end);
            ConstructEffects.SpawnBurst(muzzle, 0.3f, 0.08f);
            ConstructEffects.SpawnBurst(end, 0.6f, 0.15f);
            // The bolt and bursts show on every instance. The sound, the power cost and the real
            // bullet belong to the authority only.
            if (!isAuthority) return;
            CorpsDamage.Sound(characterBody, "Rifle", RingConfig.BlastVolume.Value);
            ring?.SpendPower(RingConfig.RifleShotCost.Value);
            // The bullet flies from the aim origin, not the muzzle, so the drawn bolt is only
            // visual. Spread follows the body's bloom, which each shot raises by 0.25.
            BulletAttack bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                minSpread = 0f,
                maxSpread = characterBody.spreadBloomAngle,
                bulletCount = 1u,
                damage = damageStat * RingConfig.RifleDamage.Value,
                force = 120f,
                muzzleName = "HandR",
                isCrit = RollCrit(),
                radius = 0.3f,
                smartCollision = true,
                procCoefficient = 0.7f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = Range,
                stopperMask = LayerIndex.world.mask
            };
            bullet.damageColorIndex = DamageColorIndex.Default;
            bullet.Fire();
            characterBody.AddSpreadBloom(0.25f);
        }
    }

    // The launcher: one lobbed grenade per cast from the right hand; the 0.4 s base duration sets
    // the pace.
    internal sealed class GrenadeLauncherFire : BaseSkillState
    {
        private const float BaseDuration = 0.4f;
        private const float Barrel = 0.65f;
        /// <summary>
        /// Launch velocity is the aim times 34 plus 3 upward. Aimed level, gravity of 26 brings the
        /// grenade back to launch height after about 0.23 s, roughly 7.8 units out.
        /// </summary>
        private const float LaunchSpeed = 34f;
        private const float Loft = 3f;

        private HeldConstruct launcher;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: 0.4 s at attack speed 2 gives 0.2 s between casts.
            duration = BaseDuration / attackSpeedStat;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f, false);
            PlayAnimation("Gesture, Override", "FirePistol, Right");
            launcher = ConstructEffects.SpawnHeld(ConstructKind.DC_GrenadeLauncher, CombatHelpers.FindChild(this, "HandR"), aim.direction);
            launcher?.Kick();
            Vector3 muzzle = launcher != null ? launcher.Muzzle(Barrel) : CombatHelpers.FindRing(this).position;
            // Every instance launches its own grenade with its own authority flag, so all players
            // see it fly, but only the authority's copy deals damage.
            ConstructGrenade.Launch(characterBody, isAuthority, muzzle, aim.direction * LaunchSpeed + Vector3.up * Loft);
            ConstructEffects.SpawnBurst(muzzle, 0.5f, 0.12f);
            CorpsDamage.Sound(characterBody, "Grenade_Launch", RingConfig.BlastVolume.Value);
        }

        public override void Update()
        {
            base.Update();
            launcher?.Aim(GetAimRay().direction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The launcher stays in hand for the whole duration and is released in OnExit.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            launcher?.Release();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Full-body casts that form a construct at their trigger time, scaled by attack speed.
    internal abstract class CorpsCast : BaseSkillState
    {
        /// <summary>
        /// Set once on entry, so turning during the cast does not move where the construct forms.
        /// </summary>
        protected Vector3 Forward { get; private set; }
        /// <summary>
        /// Ensures Trigger runs once per cast.
        /// </summary>
        private bool triggered;
        private float duration;

        protected abstract string Animation { get; }
        protected abstract float BaseDuration { get; }
        protected abstract float TriggerTime { get; }
        protected abstract void Trigger();

        public override void OnEnter()
        {
            base.OnEnter();
            // Both the duration and the trigger time are divided by attack speed. A 1.3 s cast
            // triggering at 0.55 s becomes 0.65 s, triggering at 0.275 s, at attack speed 2.
            duration = BaseDuration / attackSpeedStat;
            Ray aim = GetAimRay();
            Forward = CorpsDamage.Flat(aim.direction, characterDirection != null ? characterDirection.forward : transform.forward);
            StartAimMode(2f, false);
            PlayCrossfade("FullBody, Override", Animation, "DCUO.playbackRate", duration, 0.12f);
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            // The voice line plays only for a player-controlled body, and only on its authority.
            if (isAuthority && characterBody.isPlayerControlled) HalVoice.Attack();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Trigger runs on every instance, not just the authority; subclasses pass isAuthority
            // on, so only one copy deals damage. If the state ends before this time, no construct
            // forms.
            if (!triggered && fixedAge >= TriggerTime / attackSpeedStat)
            {
                triggered = true;
                Trigger();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Leaving before 90 percent of the duration blends the full-body layer out, so the
            // cast animation does not keep playing.
            if (fixedAge < duration * 0.9f) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Anything can interrupt the cast only once it has triggered and 70 percent of the
        /// duration has passed. For example, 1.5 s at attack speed 1 becomes cancellable from 1.05
        /// s.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => triggered && fixedAge >= duration * 0.7f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }

    // A tank construct formed on the ground ahead.
    internal sealed class TankBarrageCast : CorpsCast
    {
        protected override string Animation => "DC_RingConstruct";
        protected override float BaseDuration => 1.5f;
        protected override float TriggerTime => 0.4f;
        protected override void Trigger()
        {
            // The tank forms 3.4 units ahead of the feet, at the point CorpsDamage.Ground returns
            // for it.
            Vector3 position = CorpsDamage.Ground(characterBody.footPosition + Forward * 3.4f, 3f, 14f);
            TankConstruct.Spawn(characterBody, isAuthority, position, Forward);
        }
    }

    // The jet, launched along the aim. The pitch is clamped to -12 to 30 degrees so a
    // near-vertical aim still sends it forward rather than straight up or down.
    internal sealed class JetStrikeCast : CorpsCast
    {
        private const float MinPitch = -12f;
        private const float MaxPitch = 30f;

        protected override string Animation => "DC_ConstructPunch";
        protected override float BaseDuration => 1.3f;
        protected override float TriggerTime => 0.55f;
        protected override void Trigger()
        {
            Vector3 aim = GetAimRay().direction;
            Vector3 forward = CorpsDamage.Flat(aim, Forward);
            // The asin of the aim's y gives its pitch in degrees; y is clamped first so rounding
            // past 1 cannot yield NaN. Example: y of 0.8 gives about 53 degrees, which is clamped
            // to 30.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg, MinPitch, MaxPitch);
            // Cross(up, forward) is the rightward axis. Turning by minus the pitch about it lifts
            // forward for a positive pitch, so a 30 degree pitch sends the jet 30 degrees upward.
            Vector3 direction = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, forward)) * forward;
            // The jet starts 0.3 above the core, and its own Spawn moves it another 3.65 along the
            // direction.
            JetConstruct.Spawn(characterBody, isAuthority, characterBody.corePosition + Vector3.up * 0.3f, direction);
            GetComponent<HalMotion>()?.Punch(1.4f);
        }
    }

    // The wall: formed just ahead on the ground and pushed forward.
    internal sealed class SpikeWallCast : CorpsCast
    {
        protected override string Animation => "DC_BlockPush";
        protected override float BaseDuration => 1.2f;
        protected override float TriggerTime => 0.42f;
        protected override void Trigger()
        {
            // The wall forms 1.8 units ahead of the feet, closer than the tank's 3.4.
            Vector3 position = CorpsDamage.Ground(characterBody.footPosition + Forward * 1.8f, 3f, 14f);
            SpikeWallConstruct.Spawn(characterBody, isAuthority, position, Forward);
            GetComponent<HalMotion>()?.Punch(1.2f);
        }
    }

    // The cage: formed on the ground at the aimed point, closing on whatever is there
    // when it is cast.
    internal sealed class PowerCageCast : CorpsCast
    {
        private const float Range = 45f;

        protected override string Animation => "DC_RingConstruct";
        protected override float BaseDuration => 1.5f;
        protected override float TriggerTime => 0.4f;
        protected override void Trigger()
        {
            // The cage forms at the aimed point, up to 45 units away, then is passed through
            // CorpsDamage.Ground.
            Vector3 aimPoint = CorpsDamage.AimPoint(characterBody, GetAimRay(), Range);
            CageConstruct.Spawn(characterBody, isAuthority, CorpsDamage.Ground(aimPoint, 2f, 20f));
        }
    }
}
