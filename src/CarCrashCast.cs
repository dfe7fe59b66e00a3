/*
 * A skill state in which Hal drives a ring-made car toward an aimed enemy, leaps out, and lets the
 * car run on to crash. OnEnter picks a target, faces it and spawns the car at a seat offset.
 * Update keeps the car glued to that seat until the bail-out. On the authority side, FixedUpdate
 * first runs Drive, which moves Hal by root motion and decides when to bail. After the bail it
 * times a landing roll and returns to the main state. OnExit releases the car if no bail happened,
 * so the car is never left parked.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Crash Course: the Car. The ring forms a green racer around Hal, Hal drives it toward the
    // target, then close to it he hops out, the car runs on and blows up where it strikes
    // (CarConstruct). Hal rolls out of the crash himself.
    internal sealed class CarCrashCast : BaseSkillState
    {
        private const float FormTime = 0.30f;
        private const float MaxDrive = 2.2f;     // give-up time so a stuck car does not drive forever
        private const float TopSpeed = 30f;
        private const float Acceleration = 42f;
        private const float TurnRate = 1.6f;
        /// <summary>
        /// The bail distance grows with speed. At the top speed of 30 Hal bails within 11 + 30 ×
        /// 0.12 = 14.6 m of the target.
        /// </summary>
        private const float BailDistance = 11f;
        /// <summary>
        /// Seconds after the bail before the state ends.
        /// </summary>
        private const float AfterBail = 1.05f;
        private const float Range = 75f;
        private const float SeatForward = 0.20f;
        private const float SeatSide = 0.40f;

        private CarConstruct car;
        private Vector3 direction;
        private HurtBox target;
        private float speed;
        private bool bailed;
        private bool rolled;
        private float bailAge;
        private Vector3 lastPosition;

        public override void OnEnter()
        {
            base.OnEnter();
            var aim = GetAimRay();
            direction = CorpsDamage.Flat(aim.direction, characterDirection.forward);
            target = FindTarget(aim);
            if (target != null)
                direction = CorpsDamage.Flat(target.transform.position - characterBody.footPosition, direction);
            characterDirection.forward = direction;
            PlayAnimation("Gesture, Override", "BufferEmpty");
            PlayCrossfade("FullBody, Override", "CarSeat", 0.1f);
            car = CarConstruct.Spawn(characterBody, isAuthority, SeatOrigin(), direction);
            if (isAuthority && characterBody.isPlayerControlled)
                HalVoice.Signature("SamRivers:Voice_Car");
            lastPosition = characterBody.footPosition;
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            if (!isAuthority) return;
            // The 3 s of invincibility covers the longest drive (0.3 s form plus 2.2 s) and part
            // of the bail leap.
            characterBody.AddTimedBuffAuthority(RoR2Content.Buffs.HiddenInvincibility.buffIndex, 3f);
            if (characterBody.isPlayerControlled)
                HalVoice.Attack(0.8f);
            HalAutoTest.Trace("crash course: target=" + (target != null ? target.healthComponent.body.GetDisplayName() : "none")
                + " distance=" + (target != null ? Vector3.Distance(target.transform.position, characterBody.footPosition) : 0f).ToString("0.0") + " m");
        }

        private Vector3 SeatOrigin()
        {
            // Crossing up with the heading gives the right-hand side, so the seat sits 0.4 m right
            // of and 0.2 m ahead of Hal's feet.
            var side = Vector3.Cross(Vector3.up, direction);
            return CorpsDamage.Ground(characterBody.footPosition + side * SeatSide + direction * SeatForward, 1.5f, 4f);
        }

        private HurtBox FindTarget(Ray aim)
        {
            // Looks for enemies within 75 m and 35° of the aim, ignoring line of sight, sorted by
            // angle. The first living result is the one closest to the aim line.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(teamComponent.teamIndex),
                filterByLoS = false,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = Range,
                maxAngleFilter = 35f,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            foreach (var hit in search.GetResults())
                if (hit != null && hit.healthComponent != null && hit.healthComponent.alive) return hit;
            return null;
        }

        public override void Update()
        {
            base.Update();
            // Runs every frame on all instances so the car tracks the seat smoothly. Movement
            // itself happens in FixedUpdate.
            if (!bailed && car != null) car.Follow(SeatOrigin(), direction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var dt = GetDeltaTime();
            if (!bailed)
            {
                Drive(dt);
                return;
            }
            bailAge += dt;
            // The roll starts once Hal lands after 0.32 s, or at 0.6 s regardless of landing.
            if (!rolled && ((bailAge > 0.32f && characterMotor.isGrounded) || bailAge > 0.6f))
            {
                rolled = true;
                PlayCrossfade("FullBody, Override", "Dodge_Roll_L", "Dodge.playbackRate", 0.62f, 0.05f);
            }
            if (bailAge >= AfterBail) outer.SetNextStateToMain();
        }

        private void Drive(float dt)
        {
            if (fixedAge < FormTime)
            {
                // the ring-form beat: nothing moves, the car materialises on the form
                characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
                return;
            }
            speed = Mathf.Min(TopSpeed, speed + Acceleration * dt);
            var hasTarget = target != null && target.healthComponent != null && target.healthComponent.alive;
            if (hasTarget)
            {
                var toTarget = CorpsDamage.Flat(target.transform.position - characterBody.footPosition, direction);
                direction = Vector3.RotateTowards(direction, toTarget, TurnRate * dt, 0f);
            }
            // All horizontal motion comes from root motion at the drive speed. Velocity is cleared
            // so nothing else pushes Hal sideways.
            characterMotor.rootMotion += direction * (speed * dt);
            characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);
            characterDirection.forward = direction;
            // Measures how far the feet actually moved since the last tick, guarding against a
            // zero delta time.
            var groundSpeed = Vector3.ProjectOnPlane(characterBody.footPosition - lastPosition, Vector3.up).magnitude / Mathf.Max(dt, 0.0001f);
            lastPosition = characterBody.footPosition;
            var closeToTarget = hasTarget
                && Vector3.Distance(target.transform.position, characterBody.footPosition) <= BailDistance + speed * 0.12f;
            // Blocked means the car covers less than a quarter of its intended speed after 0.9 s.
            // At 30 that is under 7.5 m/s.
            var blocked = fixedAge > FormTime + 0.6f && groundSpeed < speed * 0.25f;
            if (closeToTarget || blocked || fixedAge >= FormTime + MaxDrive)
                Bail(closeToTarget ? "close to the target" : blocked ? "blocked" : "out of road");
        }

        private void Bail(string reason)
        {
            bailed = true;
            // The negated cross product points left, matching the left-hand roll that follows.
            var side = -Vector3.Cross(Vector3.up, direction);
            car?.Release(direction, speed, target);
            characterMotor.Motor.ForceUnground(0.1f);
            // The motor is ungrounded first so the launch isn't snapped back down. Hal leaps 9 m/s
            // left, 8 m/s up, and forward at 35% of the drive speed.
            characterMotor.velocity = side * 9f + direction * (speed * 0.35f) + Vector3.up * 8f;
            PlayCrossfade("FullBody, Override", "CarBailout", "Dodge.playbackRate", 0.32f, 0.05f);
            if (characterBody.isPlayerControlled)
                RingAudio.PlayJump();
            HalAutoTest.Trace("crash course: bailed out at " + speed.ToString("0.0") + " m/s (" + reason + ")");
        }

        public override void OnExit()
        {
            // Leaving before the bail, which the Death interrupt priority allows, still launches
            // the car, at 15 m/s or more.
            if (!bailed && car != null) car.Release(direction, Mathf.Max(speed, 15f), target);
            // Clears the full-body pose unless the roll was reached and the state ran its full
            // time.
            if (!rolled || bailAge < AfterBail)
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => (bailed && bailAge > 0.5f) ? InterruptPriority.Skill : InterruptPriority.Death;
    }
}
