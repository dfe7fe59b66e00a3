using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HalJordanRoR2
{
    /// <summary>
    /// Adds a separate "Dodge" state machine to the hero, so a dodge can run beside the weapon and
    /// body machines rather than replacing their states.
    /// </summary>
    internal static class HalDodge
    {
        internal const string MachineName = "Dodge";

        internal static void Setup(GameObject bodyPrefab)
        {
            // The state has to be registered with the content system before any machine can
            // network it; a failed registration stops setup here instead of failing later on a
            // client.
            ContentAddition.AddEntityState(typeof(HalDodgeState), out var added);
            if (!added)
            {
                throw new InvalidOperationException("R2API did not register Hal's dodge state.");
            }

            // The machine idles until HalDodgeInput hands it a HalDodgeState, and falls back to
            // Idle once the dodge ends.
            var machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = MachineName;
            machine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            machine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            var network = bodyPrefab.GetComponent<NetworkStateMachine>();
            // The network machine's list is reached by reflection because the field is not public.
            // Without the new machine in that list the dodge state would not be sent to other
            // players.
            var field = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (network == null || field == null)
            {
                throw new InvalidOperationException("The Green Lantern body has no NetworkStateMachine for the dodge.");
            }

            // A missing list counts as empty. The array is rebuilt with the new machine at the
            // end, so the machines already there keep their positions.
            var machines = (EntityStateMachine[])(field.GetValue(network) ?? Array.Empty<EntityStateMachine>());
            field.SetValue(network, machines.Concat(new[] { machine }).ToArray());
            // The input component looks up this machine by name in Start, so the machine has to
            // exist before the component runs.
            bodyPrefab.AddComponent<HalDodgeInput>();
        }
    }

    /// <summary>
    /// A quick side step: a roll, a back step or, in flight, an air dash.
    /// </summary>
    internal sealed class HalDodgeState : BaseState
    {
        /// <summary>
        /// Times are in seconds and distances in world units. Only the back step uses a fixed
        /// distance; the roll and the air dash read theirs from config.
        /// </summary>
        private const float RollDuration = 0.62f;
        private const float BackstepDuration = 0.42f;
        private const float BackstepDistance = 3.2f;
        /// <summary>
        /// This value is used both as the back step's invulnerability and as the lifetime of the
        /// burst effect for every kind.
        /// </summary>
        private const float BackstepInvulnerability = 0.22f;
        private const float AirDashDuration = 0.4f;

        // One clip per kind, and extra takes a roll picks half the time. A take missing from the
        // Animator component - an old bundle - drops back to the kind's own clip.
        private static readonly string[] ExtraRolls = { "Dodge_Roll_F2", "Dodge_Roll_F3" };
        /// <summary>
        /// The entries follow the order of DodgeKind, and each kind indexes its own clip with
        /// (int)Kind. Reordering either one plays the wrong clip.
        /// </summary>
        private static readonly string[] Animations =
        {
            "Dodge_Roll_F", "Dodge_Roll_B", "Dodge_Roll_L", "Dodge_Roll_R", "Dodge_Backstep"
        };

        internal Vector3 Direction;
        internal DodgeKind Kind;

        private float duration;
        private float peakSpeed;
        /// <summary>
        /// The roll kinds must come first in DodgeKind, ahead of Backstep and AirDash, for this
        /// check to hold.
        /// </summary>
        private bool IsRoll => Kind <= DodgeKind.RollRight;

        public override void OnEnter()
        {
            base.OnEnter();
            if (Kind != DodgeKind.AirDash)
            {
                // Every kind except the air dash is flattened, so a ground dodge never pushes up
                // or down.
                Direction = Vector3.ProjectOnPlane(Direction, Vector3.up);
            }

            // A direction that is near zero, or that became zero after flattening, falls back to
            // straight behind the current facing.
            Direction = Direction.sqrMagnitude > 0.0001f ? Direction.normalized : -characterDirection.forward;

            var distance = Kind == DodgeKind.Backstep ? BackstepDistance : RingConfig.DodgeDistance.Value;
            duration = Kind == DodgeKind.Backstep ? BackstepDuration : Kind == DodgeKind.AirDash ? AirDashDuration : RollDuration;
            // With a distance of 8 and a roll of 0.62s, the peak is 2.5 * 8 / 0.62 ≈ 32.3 units/s.
            // A move speed of 10.5 scales that by 1.5, the cap, and anything at or below 7 leaves
            // it at 1.
            peakSpeed = 2.5f * distance / duration * Mathf.Clamp(moveSpeedStat / 7f, 1f, 1.5f);

            // In the air the body spins into the dash; on the ground the dodge clip plays.
            if (Kind == DodgeKind.AirDash)
            {
                // The sign of the dot with this vector (up × aim) picks which way the spin turns.
                var aimRight = Vector3.Cross(Vector3.up, GetAimRay().direction);
                GetComponent<HalMotion>()?.BarrelRoll(Vector3.Dot(Direction, aimRight));
            }
            else
            {
                // Any gesture is cleared first, so an arm clip does not play over the roll.
                PlayAnimation("Gesture, Override", "BufferEmpty");
                var animation = RollAnimation();
                HalAutoTest.Trace($"dodge {Kind} plays {animation}");
                // The clip is stretched to 1.15 times the dodge, which leaves its tail for the
                // crossfade out.
                PlayCrossfade("FullBody, Override", animation, "Dodge.playbackRate", duration * 1.15f, 0.06f);
            }
            // The effect plays on every instance; everything after the authority check runs only
            // where the body is controlled.
            ConstructEffects.SpawnBurst(characterBody.footPosition + Vector3.up * 0.6f, 1.3f, BackstepInvulnerability);

            if (!isAuthority)
            {
                return;
            }

            if (characterBody.isPlayerControlled)
            {
                RingAudio.PlayJump();
            }

            var invulnerability = Kind == DodgeKind.Backstep ? BackstepInvulnerability : RingConfig.DodgeInvulnerability.Value;
            // The buff is applied only by the authority, which keeps it from being added twice.
            characterBody.AddTimedBuffAuthority(RoR2.RoR2Content.Buffs.HiddenInvincibility.buffIndex, invulnerability);

            if (IsRoll)
            {
                // The aim timer is zeroed so the aim does not turn the body back before the roll
                // ends.
                characterBody.SetAimTimer(0f);
                // The roll direction becomes the heading, so nothing swings mid-roll.
                characterDirection.forward = Direction;
            }

            if (characterMotor != null && Kind != DodgeKind.AirDash)
            {
                // Horizontal speed is zeroed so the motor's own momentum does not add to the dodge
                // push. Vertical speed stays, so gravity still works.
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            }
        }

        /// <summary>
        /// One of the extra roll takes, or failing that the clip for the kind.
        /// </summary>
        private string RollAnimation()
        {
            var animator = GetModelAnimator();
            var layer = animator != null ? animator.GetLayerIndex("FullBody, Override") : -1;
            // Only a roll, on a model that has the full-body layer, goes on to pick an extra take,
            // and it does so half the time.
            if (!IsRoll || layer < 0 || UnityEngine.Random.value < 0.5f)
            {
                return Animations[(int)Kind];
            }

            var animation = ExtraRolls[UnityEngine.Random.Range(0, ExtraRolls.Length)];
            // A take that is not in this animator falls back to the kind's clip, so the crossfade
            // never targets a missing state.
            if (!animator.HasState(layer, Animator.StringToHash(animation)))
            {
                return Animations[(int)Kind];
            }

            return animation;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                return;
            }

            // A hard push that levels off to nothing rather than a constant speed. The integral of
            // Mathf.Pow(1 - t, 1.5) over the duration is 0.4, so the 2.5 factor on the peak lands
            // the dodge on the configured distance.
            var normalized = Mathf.Clamp01(fixedAge / duration);
            var curvedSpeed = peakSpeed * Mathf.Pow(1f - normalized, 1.5f);
            if (characterMotor != null)
            {
                // The push goes through root motion, so the motor still handles collision.
                characterMotor.rootMotion += Direction * (curvedSpeed * GetDeltaTime());
                if (Kind != DodgeKind.AirDash)
                {
                    // Ground dodges clear horizontal velocity on every tick, so input cannot steer
                    // them while they run.
                    characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                }
            }

            if (IsRoll && characterDirection != null)
            {
                // The heading is forced again on every tick, because other code may turn the body
                // during the roll.
                characterDirection.forward = Direction;
            }

            if (fixedAge >= duration)
            {
                // At normalized 1 the speed has already reached zero, so switching state here
                // causes no jump.
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Ended early: drop the override back out so the aim layer takes over again.
            if (Kind != DodgeKind.AirDash && fixedAge < duration)
            {
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.12f);
            }

            var input = GetComponent<HalDodgeInput>();
            if (input != null)
            {
                // Recorded on every instance that has the input component, whether the dodge ended
                // normally or was cut short.
                input.LastDodgeEnded = Time.time;
            }

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only death can interrupt a dodge, so weapon or stun states cannot cut it off.
            return InterruptPriority.Death;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The direction and kind are written so remote copies can flatten, animate and spawn
            // effects the same way. The kind fits in one byte.
            writer.Write(Direction);
            writer.Write((byte)Kind);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Direction = reader.ReadVector3();
            Kind = (DodgeKind)reader.ReadByte();
        }
    }

    internal sealed class HalDodgeInput : MonoBehaviour
    {
        /// <summary>
        /// A press is kept for 0.18s, so a dodge pressed just before it becomes allowed still goes
        /// off.
        /// </summary>
        private const float BufferSeconds = 0.18f;
        private const float Recovery = 0.12f;

        private CharacterBody body;
        private RingPowerController ring;
        private EntityStateMachine dodgeMachine;
        private EntityStateMachine weaponMachine;
        private float bufferedUntil = -1f;
        private float readyAt;

        internal float LastDodgeEnded { get; set; } = -10f;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ring = GetComponent<RingPowerController>();
            dodgeMachine = EntityStateMachine.FindByCustomName(gameObject, HalDodge.MachineName);
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        /// <summary>
        /// Buffers a dodge as if the dodge key had been pressed.
        /// </summary>
        internal void RequestDodge()
        {
            bufferedUntil = Time.time + BufferSeconds;
        }

        private void Update()
        {
            // Only the local controlling player reads keys. A paused game (timeScale 0) is
            // ignored, so presses made during a pause do not get buffered.
            if (body == null || dodgeMachine == null || !body.hasEffectiveAuthority
                || !body.isPlayerControlled || Time.timeScale <= 0f)
            {
                return;
            }

            if (RingConfig.DodgeKey.Value.IsDown())
            {
                bufferedUntil = Time.time + BufferSeconds;
            }

            // Only while a press is buffered, no dodge is running and the last one has recovered.
            if (Time.time > bufferedUntil || dodgeMachine.state is HalDodgeState || Time.time < readyAt)
            {
                return;
            }

            // A dodge that cannot be paid for, or that is pressed while charging, stays buffered
            // until the buffer runs out.
            if (ring != null && (ring.IsCharging || ring.Available < RingConfig.DodgeCost.Value))
            {
                return;
            }

            // A null weapon state counts the same as Idle and is passed through.
            if (weaponMachine != null && !(weaponMachine.state is Idle) && weaponMachine.state != null)
            {
                // A weapon state that outranks a skill interrupt keeps the dodge waiting; anything
                // lighter is ended first.
                if (weaponMachine.state.GetMinimumInterruptPriority() > InterruptPriority.Skill)
                {
                    return;
                }

                weaponMachine.SetNextStateToMain();
            }

            // The buffer is cleared and the recovery set before the state starts, so the same
            // press cannot fire twice.
            bufferedUntil = -1f;
            readyAt = Time.time + Recovery;
            // Power is spent on the dodge input's side, before the state change.
            ring?.SpendPower(RingConfig.DodgeCost.Value);

            dodgeMachine.SetNextState(new HalDodgeState
            {
                Direction = DodgeDirection(out var kind),
                Kind = kind
            });
        }

        /// <summary>
        /// Where the player is pushing. Flying, it is an air dash; with no push on the ground, a back
        /// step; otherwise a roll, put into one of the four sides by its angle from the aim.
        /// </summary>
        private Vector3 DodgeDirection(out DodgeKind kind)
        {
            var movement = body.inputBank != null ? body.inputBank.moveVector : Vector3.zero;
            var aim = body.inputBank != null ? body.inputBank.aimDirection : transform.forward;

            // Flying, the dash goes along the move input if it is pushed far enough, otherwise
            // along the flattened aim.
            if (ring != null && ring.IsFlying)
            {
                kind = DodgeKind.AirDash;
                // 0.04 is a squared length of 0.2, so light stick drift does not steer the dash. A
                // flight move vector may include vertical movement.
                return movement.sqrMagnitude > 0.04f ? movement.normalized : Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
            }

            var flat = Vector3.ProjectOnPlane(movement, Vector3.up);
            if (flat.sqrMagnitude < 0.04f)
            {
                kind = DodgeKind.Backstep;
                // An aim pointing straight up or down flattens to zero here. OnEnter then falls
                // back to behind the facing.
                return -Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
            }

            // The angle is signed about up, so a push to the right of the aim is positive. For
            // example, 90° gives RollRight and -100° gives RollLeft.
            var angle = Vector3.SignedAngle(Vector3.ProjectOnPlane(aim, Vector3.up).normalized,
                flat.normalized, Vector3.up);
            kind = Mathf.Abs(angle) <= 45f ? DodgeKind.RollForward
                : Mathf.Abs(angle) >= 135f ? DodgeKind.RollBack
                : angle < 0f ? DodgeKind.RollLeft : DodgeKind.RollRight;

            return flat.normalized;
        }
    }
}
