/*
 * Four skill states for a melee and ring-power character. ConstructStrike takes its combo step,
 * target, damage multiplier and last-variant memory from a shared FreeflowController, and it reads
 * a dodge timestamp to detect a counter. It then strikes at once or lunges first, lands one hit
 * partway through a duration scaled by attack speed, freezes the animator on contact, and returns
 * to main. When the body is high in the air it hands off at once to PlungeStrike, a dive whose
 * landing blast grows with the height fallen. ConstructSlam fires one blast partway through its
 * duration, and RingBlastFire repeats a power-costing bullet on a timer while the key is held.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    /// <summary>
    /// Ring construct strike. Lunges onto a distant target first, then swings the next step of
    /// the combo. A strike right after a dodge becomes a finisher; one right after sprinting on
    /// the ground becomes a running strike.
    /// </summary>
    internal class ConstructStrike : BaseSkillState
    {
        /// <summary>
        /// Scaled by attack speed in OnEnter. For example, at attack speed 1.5 the strike lasts 0.3
        /// s and the hit lands at 0.32 × 0.3 = 0.096 s of strike age.
        /// </summary>
        private const float BaseDuration = 0.45f;
        private const float HitFraction = 0.32f;
        /// <summary>
        /// A target farther than this starts a lunge, and the lunge ends once the distance drops to
        /// this or below.
        /// </summary>
        private const float StrikeRange = 3.2f;
        private const float LungeSpeed = 42f;
        /// <summary>
        /// At 42 m/s a lunge capped at 0.5 s covers at most about 21 m before the strike begins
        /// anyway.
        /// </summary>
        private const float MaxLungeTime = 0.5f;
        /// <summary>
        /// Hit-stop lengths: a normal contact freezes for 0.06 s and a stance-break critical for
        /// 0.16 s.
        /// </summary>
        private const float HitPause = 0.06f;
        private const float CriticalPause = 0.16f;
        private const float BlastRadius = 2.6f;
        private const float StrikeCrossfade = 0.08f;
        /// <summary>
        /// Multiplied by Deg2Rad and the frame delta, this caps the facing turn per tick during a
        /// lunge.
        /// </summary>
        private const float TurnDegreesPerSecond = 1080f;
        internal const float CounterWindow = 0.45f;   // seconds after a dodge ends
        /// <summary>
        /// Counter and running multipliers never stack, because running requires that the strike is
        /// not a counter.
        /// </summary>
        private const float CounterDamage = 1.5f;
        private bool counter;
        private const float RunningWindow = 0.2f;     // seconds after sprint counts
        private const float RunningDamage = 1.35f;
        private const float RunningPush = 14f;
        /// <summary>
        /// The running strike looks for the Hands variant whose State equals this name.
        /// </summary>
        private const string RunningState = "Light_RH_10";
        private bool running;
        /// <summary>
        /// Set when the plunge takes over, so that FixedUpdate and OnExit skip all strike logic.
        /// </summary>
        private bool handedOff;

        /// <summary>Plunge when airborne — the dive handles the swing end to end.</summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // Checked before any field is set, so a handed-off state leaves freeflow, animator and
            // the rest at their defaults.
            if (PlungeStrike.CanPlunge(characterBody))
            {
                handedOff = true;
                outer.SetNextState(new PlungeStrike());
                return;
            }
            freeflow = GetComponent<FreeflowController>();
            animator = GetModelAnimator();
            duration = BaseDuration / attackSpeedStat;
            // Without a freeflow controller every strike is step 0. The step indexes the six-entry
            // tables below, so it must stay within 0–5.
            step = freeflow != null ? freeflow.NextStep() : 0;

            // A strike right after a dodge goes straight into a finisher.
            var input = GetComponent<HalDodgeInput>();
            // For example, a dodge that ended 0.3 s ago is inside the 0.45 s window and makes a
            // counter. A counter also rules out a running strike.
            counter = input != null && Time.time - input.LastDodgeEnded < CounterWindow;
            if (counter)
            {
                // Step 5 is the finisher: Hammer construct, coefficient 4, a 1.3× larger blast,
                // Stun1s and a finisher-pool variant.
                step = 5;
                ConstructEffects.SpawnBurst(characterBody.corePosition, 2.2f, 0.25f);
            }

            // Just sprinted and on their feet — running strike
            running = !counter && freeflow != null
                      && Time.time - freeflow.LastSprintTime < RunningWindow
                      && (characterMotor == null || characterMotor.isGrounded);
            HalAutoTest.Trace($"strike step {step} counter={counter} running={running} " +
                              $"sinceSprint={(freeflow != null ? Time.time - freeflow.LastSprintTime : -1f):0.00} " +
                              $"grounded={characterMotor?.isGrounded}");
            // Default anchor for this step; BeginStrike replaces it when a variant is picked.
            anchor = CombatHelpers.FindChild(this, Anchors[step]);
            StartAimMode(2f);

            // Only the authority acquires a target and decides to lunge. Other instances, and any
            // without freeflow, start striking at once, which also keeps the freeflow use in the
            // lunge branch non-null.
            if (isAuthority && freeflow != null)
            {
                target = freeflow.AcquireTarget(GetAimRay(), RingConfig.LungeRange.Value);
                lunging = target != null && DistanceTo(target) > StrikeRange;
            }
            if (lunging)
            {
                // Cleared again when the lunge ends in UpdateLunge or when the state exits in
                // OnExit.
                freeflow.OverridingMovement = true;
                PlayCrossfade("FullBody, Override", "Lunge", 0.1f);
                Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            }
            else
            {
                BeginStrike();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The next state is already queued on the machine, so nothing else runs.
            if (handedOff) return;
            if (lunging)
            {
                UpdateLunge();
                return;
            }
            // While hit-stop runs, strikeAge does not advance, so each pause lengthens the whole
            // strike. The animator speed returns to 1 on the tick the timer runs out.
            if (pauseTimer > 0f)
            {
                pauseTimer -= GetDeltaTime();
                if (animator != null) animator.speed = pauseTimer > 0f ? 0f : 1f;  // frame freeze
                // Holds the character still during the freeze on the authority, which owns
                // movement.
                if (isAuthority && characterMotor != null) characterMotor.velocity = Vector3.zero;
                return;
            }
            strikeAge += GetDeltaTime();
            // hasHit limits each strike to a single Hit call.
            if (!hasHit && strikeAge >= duration * HitFraction)
            {
                hasHit = true;
                Hit();
            }

            // Only the authority ends the state; other instances follow its transition.
            if (isAuthority && strikeAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (handedOff)
            {
                base.OnExit();
                return;
            }
            // Restores animation speed in case the state is left during a hit freeze.
            if (animator != null) animator.speed = 1f;
            if (freeflow != null) freeflow.OverridingMovement = false;
            // Leaving before any strike began means only the lunge animation played, so the
            // override layer is cleared.
            if (!striking) PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Any state may cancel the strike once it is 60% done; a duration of 0.45 s opens at 0.27
        /// s. During a lunge striking is false, so the priority stays at Skill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => striking && strikeAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.Skill;

        private void UpdateLunge()
        {
            lungeTime += GetDeltaTime();
            // The lunge ends when the target is gone or dead, after 0.5 s, or once it is in reach.
            // Velocity is then cut to 15%, so 42 m/s becomes 6.3 m/s before the strike begins.
            if (target == null || target.healthComponent == null || !target.healthComponent.alive
                || lungeTime > MaxLungeTime || DistanceTo(target) <= StrikeRange)
            {
                lunging = false;
                freeflow.OverridingMovement = false;
                if (characterMotor != null) characterMotor.velocity *= 0.15f;
                BeginStrike();
                return;
            }
            Vector3 toTarget = target.transform.position - characterBody.corePosition;
            // Velocity aims from core to the target's transform, vertical included, so the lunge
            // can climb or drop.
            if (characterMotor != null) characterMotor.velocity = toTarget.normalized * LungeSpeed;
            // Facing turns only in the horizontal plane, and it is skipped when the target is
            // almost straight above or below (flat length under 0.1).
            Vector3 flat = Vector3.ProjectOnPlane(toTarget, Vector3.up);
            if (characterDirection != null && flat.sqrMagnitude > 0.01f)
                characterDirection.forward = Vector3.RotateTowards(
                    characterDirection.forward, flat.normalized,
                    TurnDegreesPerSecond * Mathf.Deg2Rad * GetDeltaTime(), 0f);
        }

        /// <summary>
        /// The four tables below are indexed by step 0–5, with index 5 the finisher. Animations is
        /// used only when no rigged variant exists.
        /// </summary>
        private static readonly string[] Animations =
        {
            "Strike1", "Strike2", "Strike3", "Strike4", "Strike5", "Strike6"
        };
        private static readonly ConstructKind[] Kinds =
        {
            ConstructKind.Fist, ConstructKind.Glove, ConstructKind.Mace,
            ConstructKind.Bat, ConstructKind.Sword, ConstructKind.Hammer
        };
        /// <summary>
        /// Damage coefficients per step, which feed the blast damage formula in Hit.
        /// </summary>
        private static readonly float[] Coefficients = { 2.2f, 2.2f, 2.6f, 2.8f, 3f, 4f };
        /// <summary>
        /// Initial anchor bone names per step, used to place the construct when no variant supplies
        /// one.
        /// </summary>
        private static readonly string[] Anchors = { "Ring", "HandL", "Ring", "HandL", "Ring", "Ring" };

        protected FreeflowController freeflow;
        protected Animator animator;
        private Transform anchor;
        private StrikeLibrary.Variant variant;
        private HurtBox target;
        protected int step;
        private float duration;
        private bool lunging;
        private bool striking;
        private bool hasHit;
        private float lungeTime;
        private float strikeAge;
        private float pauseTimer;

        private void BeginStrike()
        {
            striking = true;
            strikeAge = 0f;
            // A missing motor counts as grounded, just as it does in the running check.
            bool onFeet = characterMotor == null || characterMotor.isGrounded;
            // A squared magnitude above 0.04 means the move input is longer than 0.2.
            bool moving = inputBank != null && inputBank.moveVector.sqrMagnitude > 0.04f;
            // Running uses the running variant when the pool has it, else a regular pick
            bool upperBody = !running && (!onFeet || moving);
            // Non-running strikes use PickVariant, upper-body when airborne or moving. Running
            // strikes take the RunningState hand variant if the pools exist and contain it, and
            // otherwise fall back to a full-body PickVariant.
            variant = !running ? PickVariant(upperBody)
                      : (StrikeLibrary.For(animator) is { } pools
                         ? System.Linq.Enumerable.FirstOrDefault(pools.Hands, v => v.State == RunningState)
                         : null) ?? PickVariant(false);
            // Adds 14 units of velocity along the flattened strike direction, on top of the
            // current motion.
            if (running && isAuthority && characterMotor != null)
                characterMotor.velocity += Vector3.ProjectOnPlane(StrikeDirection(), Vector3.up).normalized * RunningPush;
            if (variant != null)
            {
                anchor = CombatHelpers.FindChild(this, variant.Anchor);
                // Upper-body hand strikes play on the gesture layer so the legs keep moving. The
                // full-body layer is first cleared so it does not mask the gesture.
                string layer = upperBody && !variant.IsKick ? "Gesture, Override" : "FullBody, Override";
                if (layer == "Gesture, Override") PlayCrossfade("FullBody, Override", "BufferEmpty", 0.1f);
                PlayCrossfade(layer, variant.State, "Strike.playbackRate", duration, StrikeCrossfade);
            }
            else
            {
                // Fallback when no pools are available: the fixed animation for this step.
                PlayCrossfade("FullBody, Override", Animations[step], "Strike.playbackRate", duration, StrikeCrossfade);
            }
            HalAutoTest.Trace($"strike variant {variant?.State ?? Animations[step]} (step {step})");
            // Kicks form no construct. The anchor from the variant is used only for the kick
            // burst in Hit.
            if (variant == null || !variant.IsKick)
            {
                // The default KindFor ignores the variant and maps the step through Kinds, and
                // subclasses may override it. The finisher construct is scaled 1.3 instead of 1.1
                // and lasts 90% of the strike.
                var kind = KindFor(step, variant);
                ConstructEffects.SpawnConstruct(kind, anchor, StrikeDirection(), duration * 0.9f,
                                                step == 5 ? 1.3f : 1.1f);
                OnConstructFormed(kind);
            }
            // Player-controlled authority uses the character's own swing sound, and every other
            // case a generic one.
            if (isAuthority && characterBody.isPlayerControlled) RingAudio.PlaySwing();
            else Util.PlaySound("Play_loader_m1_swing", gameObject);
        }

        /// <summary>
        /// Overridable hooks: construct choice, a callback after a construct forms, and a callback
        /// after a player's finisher connects.
        /// </summary>
        protected virtual ConstructKind KindFor(int strikeStep, StrikeLibrary.Variant strikeVariant)
            => Kinds[strikeStep];
        protected virtual void OnConstructFormed(ConstructKind kind) { }
        protected virtual void OnFinisherLanded() { }

        /// <summary>Random pick from the character's rigged pools, avoiding back-to-back repeats.</summary>
        protected virtual StrikeLibrary.Variant PickVariant(bool upperBody)
        {
            // Returns null when there are no pools, no freeflow or no hand variants, and
            // BeginStrike then uses the Animations table.
            var pools = StrikeLibrary.For(animator);
            if (pools == null || freeflow == null || pools.Hands.Count == 0) return null;
            // The roll comes from the strike count and step, not a random source. For example,
            // StrikeCount 3 at step 1 mixes 3 × 7919 + 1 = 23758.
            uint roll = StrikeLibrary.Mix((uint)(freeflow.StrikeCount * 7919 + step));
            // Finisher hits pick from the finisher set; some full-body hits kick instead
            var pool = step == 5 && pools.Finishers.Count > 0
                       ? pools.Finishers
                       : !upperBody && pools.Kicks.Count > 0 && roll % 100 < 22 ? pools.Kicks : pools.Hands;
            // Step 5 uses the finisher set when it is non-empty. Otherwise a full-body strike
            // kicks when a non-empty kick set exists and roll % 100 < 22, and every other case
            // uses the hands. A chosen pool is never empty, so the modulo is safe.
            int index = (int)(StrikeLibrary.Mix(roll) % (uint)pool.Count);
            // On a repeat of the previous hash the next entry is taken, wrapping at the end (index
            // 3 of 4 becomes 0). A pool of one may repeat.
            if (pool.Count > 1 && pool[index].Hash == freeflow.LastVariant) index = (index + 1) % pool.Count;
            freeflow.LastVariant = pool[index].Hash;
            return pool[index];
        }

        private void Hit()
        {
            Vector3 dir = StrikeDirection();
            // The blast and burst centre sit 1.7 m ahead of the core along the strike direction.
            Vector3 center = characterBody.corePosition + dir * 1.7f;
            ConstructEffects.SpawnBurst(center, step == 5 ? 2.4f : 1.4f, 0.28f);
            GetComponent<HalMotion>()?.Punch(step == 5 ? 1.6f : 1f);

            // A kick's extra burst appears at the limb anchor taken from the variant.
            if (variant != null && variant.IsKick && anchor != null)
                ConstructEffects.SpawnBurst(anchor.position, 1.8f, 0.3f);

            // Effects play on every instance, but only the authority fires damage.
            if (!isAuthority) return;
            // Damage is damageStat × Coefficients[step] × config multiplier × freeflow multiplier
            // × 1.5 for a counter or 1.35 for a running strike. With damageStat 12 at step 2,
            // running, and multipliers of 1, that is 12 × 2.6 × 1.35 = 42.12. Step 3 adds a 1400
            // upward bonus force, and step 5 has radius 3.38 and stuns.
            var blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = center,
                radius = BlastRadius * (step == 5 ? 1.3f : 1f),
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damageStat * Coefficients[step] * RingConfig.ConstructDamageMultiplier.Value
                             * (freeflow != null ? freeflow.DamageMultiplier : 1f)
                             * (counter ? CounterDamage : running ? RunningDamage : 1f),
                baseForce = 900f,
                bonusForce = dir * 600f + (step == 3 ? Vector3.up * 1400f : Vector3.zero),
                crit = RollCrit(),
                procCoefficient = 1f,
                damageType = step == 5 ? DamageType.Stun1s : DamageType.Generic,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default
            };
            var result = blast.Fire();
            // Hit-stop and stance effects apply only when something was hit; a critical overwrites
            // the pause with the longer one.
            if (result.hitCount > 0)
            {
                freeflow?.RegisterHits(result.hitCount);
                pauseTimer = HitPause;
                foreach (var health in StanceBreak.Targets(result))
                {
                    // TryCritical receives 2.5× the blast's base damage. When it returns false,
                    // stance builds by 3 for finishers, counters and running strikes, and by 1
                    // otherwise.
                    if (StanceBreak.TryCritical(health, characterBody, blast.baseDamage * 2.5f))
                    {
                        pauseTimer = CriticalPause;
                        GetComponent<HalMotion>()?.Punch(2f);
                        HalVoice.Attack(0.6f);
                    }
                    else
                    {
                        StanceBreak.Add(health, (step == 5 || counter || running) ? 3f : 1f);
                    }
                }
                // Non-players get a generic impact. For players, the finisher sound, voice line
                // and OnFinisherLanded hook run only at step 5, so AI finishers never invoke the
                // hook.
                if (!characterBody.isPlayerControlled) Util.PlaySound("Play_loader_m1_impact", gameObject);
                else if (step == 5)
                {
                    RingAudio.PlayFinisher();
                    HalVoice.Attack(0.4f);
                    OnFinisherLanded();
                }
                else RingAudio.PlayPunch();
            }
        }

        private Vector3 StrikeDirection()
        {
            // Points at the target when one is locked, otherwise along the aim. A near-zero vector
            // falls back to the current facing.
            Vector3 toTarget = target != null ? target.transform.position - characterBody.corePosition : GetAimRay().direction;
            return toTarget.sqrMagnitude > 0.001f ? toTarget.normalized : characterDirection.forward;
        }

        private float DistanceTo(HurtBox hurtBox)
            => Vector3.Distance(characterBody.corePosition, hurtBox.transform.position);
    }

    /// <summary>
    /// Air finisher — dive straight down until the ground arrests the fall. The landing blast
    /// scales with the height fallen. Fall damage is ignored for the duration of the dive.
    /// </summary>
    internal sealed class PlungeStrike : BaseSkillState
    {
        /// <summary>
        /// Plunge needs open air: no world geometry within 3 m below the feet.
        /// </summary>
        private const float MinimumHeight = 3f;
        private const float DiveSpeed = 38f;
        private const float MaxDiveTime = 2.5f;
        private const float Recovery = 0.3f;

        private const float Radius = 7f;
        private const float BaseCoefficient = 5f;
        /// <summary>Extra damage coefficient per metre fallen.</summary>
        private const float CoefficientPerMetre = 0.12f;
        /// <summary>
        /// Fall height is capped at 30 m for the damage bonus.
        /// </summary>
        private const float MaxBonusMetres = 30f;

        private float startHeight;
        private float landedAt = -1f;
        private bool addedFallImmunity;

        /// <summary>
        /// False for a null body or missing motor, when grounded, when the ring controller reports
        /// flying, or when ground is within MinimumHeight below.
        /// </summary>
        internal static bool CanPlunge(CharacterBody body)
        {
            var motor = body != null ? body.characterMotor : null;
            var power = body != null ? body.GetComponent<RingPowerController>() : null;
            if (motor != null)
            {
                // Repeats the same raycast only for the trace output; the returned decision casts
                // again.
                HalAutoTest.Trace($"plunge check: grounded={motor.isGrounded} flying={power?.IsFlying} " +
                    $"groundWithin3m={Physics.Raycast(body.footPosition, Vector3.down, MinimumHeight, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)}");
            }
            return motor != null && !motor.isGrounded
                   && !(power != null && power.IsFlying)
                   && !Physics.Raycast(body.footPosition, Vector3.down, MinimumHeight,
                                       LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Feet height at the start of the dive, compared at landing to measure the fall.
            startHeight = characterBody.footPosition.y;
            PlayCrossfade("FullBody, Override", "Slam", "Slam.playbackRate", 0.55f, 0.1f);
            // The fist construct is given the full maximum dive time as its lifetime.
            ConstructEffects.SpawnConstruct(ConstructKind.Fist, CombatHelpers.FindRing(this),
                                            Vector3.down, MaxDiveTime, 1.7f);
            if (isAuthority && characterBody.isPlayerControlled) RingAudio.PlaySwing();
            // The flag is added only if it was absent, and addedFallImmunity lets OnExit remove
            // only what this state added, so earlier immunity survives.
            if ((characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == CharacterBody.BodyFlags.None)
            {
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                addedFallImmunity = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority drives the dive and calls Land, so landing effects and the blast
            // run there alone.
            if (!isAuthority) return;
            if (landedAt < 0f)
            {
                // Send it into the ground — strong downward pull, damped horizontal drift
                Vector3 v = characterMotor.velocity;
                // Vertical speed is forced to −38 every tick while horizontal drift keeps 85% per
                // tick.
                characterMotor.velocity = new Vector3(v.x * 0.85f, -DiveSpeed, v.z * 0.85f);
                // Landing happens on ground contact or after 2.5 s in the air. The 0.3 s recovery
                // then counts from that moment.
                if (characterMotor.isGrounded || fixedAge > MaxDiveTime) Land();
            }
            else if (fixedAge - landedAt >= Recovery)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (addedFallImmunity) characterBody.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        private void Land()
        {
            landedAt = fixedAge;
            // Negative falls clamp to 0 and long falls to 30 m. A 20 m fall gives coefficient 5 +
            // 0.12 × 20 = 7.4, and the cap gives 8.6.
            float fallen = Mathf.Clamp(startHeight - characterBody.footPosition.y, 0f, MaxBonusMetres);
            Vector3 pos = characterBody.footPosition;
            ConstructEffects.SpawnBurst(pos, 7f, 0.4f);
            ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 0.6f, frequency = 20f },
                                                  0.35f, 30f, true);
            GetComponent<HalMotion>()?.Punch(1.8f);
            if (characterBody.isPlayerControlled) RingAudio.PlaySlam();
            // The sweet-spot falloff blast's result goes straight to StanceBreak.AddFromBlast with
            // an amount of 6.
            StanceBreak.AddFromBlast(new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = pos,
                radius = Radius,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                baseDamage = damageStat * (BaseCoefficient + CoefficientPerMetre * fallen)
                             * RingConfig.ConstructDamageMultiplier.Value,
                baseForce = 1200f,
                bonusForce = Vector3.up * 1500f,
                crit = RollCrit(),
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default
            }.Fire(), 6f);
        }
    }

    /// <summary>Secondary — construct slam: a hammer blow on the ground ahead.</summary>
    internal sealed class ConstructSlam : BaseSkillState
    {
        private const float BaseDuration = 0.95f;
        private const float HitFraction = 0.42f;
        private const float Radius = 9f;
        private const float Coefficient = 9f;

        private float duration;
        private bool hasHit;
        private Vector3 forward;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, attack speed 2 shortens the slam to 0.475 s, with the hit at about 0.2
            // s.
            duration = BaseDuration / attackSpeedStat;
            // The aim is flattened to the ground plane. Aiming nearly straight up or down gives a
            // near-zero vector, so the current facing is used instead.
            forward = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = characterDirection.forward;

            StartAimMode(2f);
            PlayCrossfade("FullBody, Override", "Slam", "Slam.playbackRate", duration, 0.12f);
            // The hammer appears above the core and lasts until 0.35 s after the hit.
            ConstructEffects.SpawnSlamHammer(characterBody.corePosition + Vector3.up * 1.6f + forward * 0.3f,
                                             forward, duration * HitFraction + 0.35f, 2.6f);
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            if (isAuthority && characterBody.isPlayerControlled) RingAudio.PlaySlam();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Slam runs on every instance for its effects, and damage inside it is gated to the
            // authority.
            if (!hasHit && fixedAge >= duration * HitFraction)
            {
                hasHit = true;
                Slam();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        private void Slam()
        {
            // The blast is centred 4 m ahead of the feet with a 9 m radius and no falloff.
            Vector3 center = characterBody.footPosition + forward * 4f;
            ConstructEffects.SpawnBurst(center, 7f, 0.4f);
            Util.PlaySound("Play_loader_R_shock", gameObject);
            if (!isAuthority) return;
            if (characterBody.isPlayerControlled) RingAudio.PlayPunch();
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = center,
                radius = Radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damageStat * Coefficient * RingConfig.ConstructDamageMultiplier.Value,
                baseForce = 1200f,
                bonusForce = Vector3.up * 2000f,
                crit = RollCrit(),
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default
            }.Fire();
        }
    }

    /// <summary>Secondary — ring power blast: repeating beam while held, paid from ring power.</summary>
    internal sealed class RingBlastFire : BaseSkillState
    {
        private const float Range = 200f;
        private RingPowerController ring;
        private Transform muzzle;
        private float interval;
        private float timer;

        public override void OnEnter()
        {
            base.OnEnter();
            ring = GetComponent<RingPowerController>();
            muzzle = CombatHelpers.FindRing(this);
            // Attack speed quickens the beam stream
            interval = Mathf.Max(0.05f, RingConfig.RingBlastInterval.Value)
                       / Mathf.Sqrt(Mathf.Max(attackSpeedStat, 0.01f));
            // The interval above is the config interval floored at 0.05 s, divided by the square
            // root of attack speed; 0.2 s at attack speed 4 becomes 0.1 s. The state ends at once
            // when ring power cannot cover one shot.
            if (isAuthority && ring != null && ring.Available < RingConfig.RingBlastCost.Value)
            {
                outer.SetNextStateToMain();
                return;
            }
            // Without a ring controller elapsed equals the interval, so the first shot fires
            // immediately. Otherwise the wait is whatever remains since the last blast, which
            // stops re-pressing the key from firing faster than the interval.
            float elapsed = ring != null ? Time.time - ring.LastBlastTime : interval;
            timer = Mathf.Max(0f, interval - elapsed);
            if (timer <= 0f)
            {
                Fire();
                timer = interval;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                // The stream stops when the key is released or power drops below one shot's cost.
                if (!IsKeyDownAuthority() || (ring != null && ring.Available < RingConfig.RingBlastCost.Value))
                {
                    outer.SetNextStateToMain();
                    return;
                }
            }
            timer -= GetDeltaTime();
            if (timer <= 0f)
            {
                // Adding the interval rather than resetting keeps an even cadence, with at most
                // one shot per tick.
                timer += interval;
                Fire();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        private void Fire()
        {
            // Stored on the shared controller so that the next entry into this state can honour
            // the interval.
            if (ring != null) ring.LastBlastTime = Time.time;
            Ray aim = GetAimRay();
            StartAimMode(aim, 2f);
            PlayAnimation("Gesture, Override", "FirePistol, Right");

            // The visual bolt runs from the ring to the first world or entity hit along the aim,
            // while the damaging bullet starts at the aim origin.
            Vector3 origin = muzzle != null ? muzzle.position : aim.origin;
            Vector3 end = aim.GetPoint(Range);
            if (Physics.Raycast(aim, out RaycastHit hit, Range,
                                LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                                QueryTriggerInteraction.Ignore))
                end = hit.point;

            ConstructEffects.SpawnBolt(origin, end);
            ConstructEffects.SpawnBurst(origin, 0.35f, 0.12f);
            ConstructEffects.SpawnBurst(end, 0.9f, 0.2f);
            if (!isAuthority) return;
            if (characterBody.isPlayerControlled) RingAudio.PlayBlast();

            // Power is spent on the authority only, just before the bullet fires.
            ring?.SpendPower(RingConfig.RingBlastCost.Value);
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                minSpread = 0f,
                maxSpread = characterBody.spreadBloomAngle,
                bulletCount = 1,
                damage = damageStat * RingConfig.RingBlastDamage.Value,
                force = 250f,
                muzzleName = "Ring",
                isCrit = RollCrit(),
                radius = 0.45f,
                smartCollision = true,
                procCoefficient = 1f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = Range,
                stopperMask = LayerIndex.world.mask,
                damageColorIndex = DamageColorIndex.Default
            };
            bullet.Fire();
            // Bloom added after each shot widens the next shot's maxSpread, which reads
            // spreadBloomAngle, so held fire grows less accurate.
            characterBody.AddSpreadBloom(0.4f);
        }
    }
}
