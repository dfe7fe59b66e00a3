using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // A player-paced flight mode that drains power and returns to
    // GenericCharacterMain on landing or an empty battery.
    internal sealed class RingFlightState : GenericCharacterMain
    {
        // Long enough to be airborne; short enough that a tap-launch
        // doesn't read as a failure.
        private const float MinimumAirTime = 0.35f;

        private const float LandProbeDistance = 0.3f;

        // Playback length of the boost clip.
        private const float BoostClip = 0.44f;
        /// <summary>
        /// Starts below zero so fixedAge &lt; boostUntil is false until StartBoost runs.
        /// </summary>
        private float boostUntil = -1f;

        private RingPowerController ring;
        private FreeflowController freeflow;
        private EagleOne eagle;
        private Animator animator;
        private bool hasFlightParameters;
        private FlightMode mode;

        // Seconds after entry during which the upward speed carried in from a
        // launch is kept instead of being overwritten by the flight controls.
        internal float CarryVertical { get; set; }

        public override void OnEnter()
        {
            base.OnEnter();
            ring = GetComponent<RingPowerController>();
            freeflow = GetComponent<FreeflowController>();
            eagle = GetComponent<EagleOne>();
            animator = GetModelAnimator();
            // Checked once on entry; later SetBool and SetFloat calls are skipped when the
            // controller lacks the flight parameters.
            hasFlightParameters = RingAnimator.Has(animator, RingAnimator.IsFlying);
            if (hasFlightParameters)
                animator.SetBool(RingAnimator.IsFlying, true);
            if (ring != null)
                ring.IsFlying = true;
            if (characterMotor != null)
            {
                // Flight and anti-gravity granters hold him up for the state's life.
                RingAnimator.AddFlight(characterMotor, 1);
                RingAnimator.AddAntiGravity(characterMotor, 1);
                // Break ground contact and start with a small lift so he
                // doesn't stay planted.
                if (isAuthority)
                {
                    // The upward floor is a Max, so a faster climb carried in from RingLaunchState
                    // is kept rather than cut to 4 m/s.
                    characterMotor.Motor.ForceUnground(0.1f);
                    Vector3 velocity = characterMotor.velocity;
                    velocity.y = Mathf.Max(velocity.y, 4f);
                    characterMotor.velocity = velocity;
                }
            }
            // CarryVertical is zero on a double-tap entry and positive only when a launch handed
            // over, which already played its sound.
            if (isAuthority && characterBody.isPlayerControlled && CarryVertical <= 0f)
                RingAudio.PlayBoost();   // a launch plays its own shot (RingLaunchState)
            Plugin.ModLogger.LogInfo($"Flight started; power={(ring != null ? ring.Power : 0f):0.0}.");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || characterMotor == null)
                return;

            // Touching ground ends flight once the minimum air time has passed.
            if (fixedAge > MinimumAirTime && IsTouchingGround())
            {
                // Returning skips this tick's drain, so the exit tick is not charged.
                outer.SetNextStateToMain();
                return;
            }

            // Drains every authority tick, hover included; DrainFlight is false once Power and
            // Willpower are both spent.
            if (ring == null || !ring.DrainFlight(GetDeltaTime(), mode))
                outer.SetNextStateToMain();
        }

        public override void HandleMovements()
        {
            if (!isAuthority || characterMotor == null || inputBank == null)
                return;

            // Freeflow may take over movement.
            if (freeflow != null && freeflow.OverridingMovement)
            {
                // Only the steer input is cleared; velocity is left to the freeflow controller.
                characterMotor.moveDirection = Vector3.zero;
                return;
            }

            // The eagle's entry ignores the stick.
            Vector3 move = eagle != null && eagle.Entering
                ? Vector3.zero : inputBank.moveVector;
            Vector3 aim = inputBank.aimDirection;
            Vector3 horizontalForward = Vector3.ProjectOnPlane(aim, Vector3.up);
            // Aiming straight up or down leaves no horizontal part, so the body's facing stands in
            // rather than a zero vector.
            horizontalForward = horizontalForward.sqrMagnitude > 0.0001f
                ? horizontalForward.normalized
                : characterDirection.forward;
            // Forward stick follows the view's pitch, so pushing toward the aim
            // climbs or dives; sideways and backward input stay flat.
            float move_dot_forward = Vector3.Dot(move, horizontalForward);
            // The part of the stick across the view, which is never pitched.
            Vector3 move_side = move - horizontalForward * move_dot_forward;
            // The clamp keeps Asin from returning NaN when float error puts aim.y just past ±1.
            float pitchAsked = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f))
                * Mathf.Rad2Deg;   // + up, - down
            // The deadzone only trims downward pitch. With a 10° deadzone, aiming 25° down dives
            // at 15°, and aiming 8° down flies level.
            if (pitchAsked < 0f)
                pitchAsked = Mathf.Min(0f, pitchAsked + RingConfig.LookDownDeadzone.Value);
            float pitchAngle = pitchAsked * Mathf.Deg2Rad;
            Vector3 thrust = horizontalForward * Mathf.Cos(pitchAngle) + Vector3.up * Mathf.Sin(pitchAngle);
            // Backward stick stays flat, so pulling back never climbs or dives.
            Vector3 desired = move_dot_forward > 0f
                ? thrust * move_dot_forward + move_side : horizontalForward * move_dot_forward + move_side;
            // Capped at length 1 but not scaled up, so a partly pushed stick still flies slower.
            if (desired.sqrMagnitude > 1f)
                desired.Normalize();

            // Sprint is the fast glide, unless the stick is idle or points back
            // against the view.
            bool sprint = characterBody.isSprinting || inputBank.sprint.down;
            Vector3 horizontal = Vector3.ProjectOnPlane(move, Vector3.up);
            // A dot below -0.2 means the stick points more than about 101° away from the view.
            if (horizontal.sqrMagnitude < 0.01f || Vector3.Dot(horizontalForward, horizontal.normalized) < -0.2f)
                sprint = false;
            // While boosting, sprint is forced and an idle stick flies along the nose.
            bool boosting = fixedAge < boostUntil;
            if (boosting)
            {
                sprint = true;
                // Below half deflection counts as idle for the boost.
                if (desired.sqrMagnitude < 0.25f)
                    desired = thrust;
            }
            characterBody.isSprinting = sprint;

            bool fast = sprint;
            // With moveSpeed 7, a fast multiplier of 2 and a boost multiplier of 1.5, the target
            // is 21 m/s.
            float speed = characterBody.moveSpeed
                * (fast ? RingConfig.FastFlightSpeedMultiplier.Value
                    : RingConfig.SlowFlightSpeedMultiplier.Value)
                * (boosting ? RingConfig.BoostSpeedMultiplier.Value : 1f);
            // In the fast glide, descend only counts once held past the boost tap
            // window, so a boost tap doesn't dip.
            bool descend = RingPowerController.DescendHeld
                && (!fast || ring == null
                    || ring.DescendHeldFor >= RingConfig.BoostTapWindow.Value);
            // Jump climbs and descend sinks; holding both cancels to 0.
            float vertical = (inputBank.jump.down ? 1f : 0f) - (descend ? 1f : 0f);
            Vector3 velocity = desired * speed + Vector3.up * (vertical * RingConfig.VerticalFlightSpeed.Value);
            // During the carry window the motor's current upward speed is a floor, so a launch
            // climb is not braked. RingLaunchState passes 0.4 s.
            if (fixedAge < CarryVertical)
                velocity.y = Mathf.Max(velocity.y, characterMotor.velocity.y);
            // Boosting reaches its target four times as fast; the fast glide turns a little more
            // slowly than the slow mode.
            float acceleration = RingConfig.FlightAcceleration.Value * (boosting ? 4f : fast ? 0.8f : 1f);
            // Setting velocity is intentional: this state replaces grounded air control,
            // while the motor still owns collision and terrain contact resolution.
            characterMotor.velocity = Vector3.MoveTowards(
                characterMotor.velocity, velocity, acceleration * GetDeltaTime());
            // moveDirection is in units of moveSpeed; the floor avoids dividing by zero when
            // moveSpeed is 0.
            characterMotor.moveDirection = velocity / Mathf.Max(characterBody.moveSpeed, 0.01f);
            Vector3 lateral = Vector3.ProjectOnPlane(characterMotor.velocity, Vector3.up);
            FlightMode previous = mode;
            // Slow needs over 1 m/s of lateral speed or vertical input; anything less is Hover.
            // The mode sets the drain rate in the next FixedUpdate and the animator blend.
            mode = !fast
                ? (lateral.magnitude > 1f || Mathf.Abs(vertical) > 0f
                    ? FlightMode.Slow : FlightMode.Hover)
                : FlightMode.Fast;
            if (ring != null)
                ring.CurrentFlightMode = mode;
            // Entering the fast glide flares the engines.
            if (characterBody.isPlayerControlled && mode == FlightMode.Fast && previous != FlightMode.Fast)
                RingAudio.PlayBoost();

            if (characterDirection != null)
            {
                // Face the aim while a skill is held, otherwise the direction of travel.
                bool heldInput = inputBank.skill1.down || inputBank.skill2.down || inputBank.skill4.down;
                // The travel direction is used only above 1 m/s lateral, so near-hover drift
                // doesn't spin him.
                characterDirection.moveVector = !heldInput && lateral.sqrMagnitude > 1f
                    ? lateral.normalized : horizontalForward;
            }
        }

        public override void ProcessJump()
        {
            // The flight controls own jump input while airborne (motor.Jump must not resolve an air jump).
        }

        // The sonic boost: a burst along the current heading with its clip,
        // effects and sounds.
        internal void StartBoost()
        {
            if (characterMotor == null)
                return;
            // The end is kept on fixedAge's clock, which HandleMovements compares against.
            boostUntil = fixedAge + RingConfig.BoostDuration.Value;

            Vector3 was = characterMotor.velocity;
            // Below 1 m/s the velocity gives no reliable heading, so the aim is used.
            Vector3 dir = was.sqrMagnitude > 1f ? was.normalized : inputBank.aimDirection;
            // Never slower than most of the boosted fast-glide speed.
            float fastSpeed = characterBody.moveSpeed
                * RingConfig.FastFlightSpeedMultiplier.Value
                * RingConfig.BoostSpeedMultiplier.Value;
            // Speed is raised, never lowered. With moveSpeed 7, multipliers 2 and 1.5, the floor
            // is 21 × 0.85 = 17.85 m/s.
            characterMotor.velocity = dir * Mathf.Max(was.magnitude, fastSpeed * 0.85f);
            PlayAnimation("FullBody, Override", "FlyBoost",
                "Dodge.playbackRate", BoostClip, 0f);

            // Brace through the boost and roll toward the side he was drifting.
            Vector3 right = Vector3.Cross(Vector3.up, inputBank.aimDirection).normalized;
            HalMotion motion = GetComponent<HalMotion>();
            if (motion != null)
            {
                motion.Brace(RingConfig.BoostDuration.Value + 0.6f);
                // Aiming straight up or down makes right a zero vector, so the dot is 0 and the
                // roll goes to +1.
                motion.BarrelRoll(Vector3.Dot(was, right) >= 0f ? 1f : -1f);
            }
            FlightFx.SonicBoom(characterBody, dir);
            // Falls back to the eagle sound when the jet sound is missing.
            if (characterBody.isPlayerControlled)
            {
                RingAudio.PlayNamed(RingAudio.HasNamed("Jet_Boom") ? "Jet_Boom" : "Eagle_Boom",
                    RingConfig.BlastVolume.Value);
                RingAudio.PlayBoost();   // the engines flare as the ram lands
            }
            HalAutoTest.Trace($"sonic boost at {characterBody.corePosition}, " +
                              $"{was.magnitude:0.0} -> {characterMotor.velocity.magnitude:0.0} m/s");
        }

        // Blends the flight speed parameter by mode.
        protected override void UpdateAnimationParameters()
        {
            base.UpdateAnimationParameters();
            if (!hasFlightParameters)
                return;
            // Targets are 1, 0.45 and 0, damped over 0.18 s so mode changes blend.
            float speed = mode == FlightMode.Fast ? 1f
                : mode == FlightMode.Slow ? 0.45f : 0f;
            animator.SetFloat(RingAnimator.FlightSpeed, speed, 0.18f, Time.deltaTime);
        }

        public override void OnExit()
        {
            if (characterMotor != null)
            {
                // Removes exactly the granters OnEnter added, under the same null check, so the
                // counts return to where they were.
                RingAnimator.AddFlight(characterMotor, -1);
                RingAnimator.AddAntiGravity(characterMotor, -1);
            }
            if (hasFlightParameters)
                animator.SetBool(RingAnimator.IsFlying, false);
            if (ring != null)
            {
                ring.IsFlying = false;
                Plugin.ModLogger.LogInfo($"Flight stopped; power={ring.Power:0.0}.");
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Any interrupt may end flight; OnExit still removes the granters.
            return InterruptPriority.Any;
        }

        private bool IsTouchingGround()
        {
            if (characterMotor.isGrounded)
                return true;

            // Rising means airborne; otherwise probe just below the feet.
            if (characterMotor.velocity.y > 0.5f)
                return false;

            // The ray starts 0.1 m above the feet and reaches 0.3 m below them, and runs only when
            // not climbing faster than 0.5 m/s.
            return Physics.Raycast(characterBody.footPosition + Vector3.up * 0.1f,
                Vector3.down, 0.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
