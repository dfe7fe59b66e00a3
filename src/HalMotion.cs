using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    /// <summary>
    /// Procedural body motion layered over the clips: how the body sits while it is moving,
    /// drifting, climbing or coming in to land, and a glance in the aim direction. Written after
    /// the animation pass each frame.
    /// </summary>
    internal sealed class HalMotion : MonoBehaviour
    {
        /// <summary>
        /// A damped spring for each animated quantity. Value lags its target, and Velocity can be
        /// pushed directly for impulses.
        /// </summary>
        private struct Spring
        {
            internal float Value;
            internal float Velocity;

            internal void Step(float target, float frequency, float damping, float dt)
            {
                // The frequency is in Hz. At 2 Hz, for example, ω ≈ 12.57, so the stiffness term
                // is about 158 times the error.
                var angularFrequency = 2f * Mathf.PI * frequency;
                // Semi-implicit Euler around a spring pulling towards the target - critically damped
                // at 1, and underdamped below that.
                Velocity += (angularFrequency * angularFrequency * (target - Value)
                           - 2f * damping * angularFrequency * Velocity) * dt;
                // Position is updated from the velocity just computed, which keeps the step stable
                // at the frame deltas capped by MaxDelta.
                Value += Velocity * dt;
            }
        }

        /// <summary>
        /// A frame rate hitch is not a lean.
        /// </summary>
        private const float MaxDelta = 0.05f;
        /// <summary>
        /// The fight stance stays for 3.5s after the last strike.
        /// </summary>
        private const float GuardSeconds = 3.5f;
        private const float RollCooldown = 0.9f;
        private const float RollSideSpeed = 5f;
        /// <summary>
        /// The spin moves the root around a circle of 0.35 units, not around a fixed point.
        /// </summary>
        private const float RollArcRadius = 0.35f;

        private readonly Transform[] thighs = new Transform[2];
        private readonly Transform[] calves = new Transform[2];
        private readonly Transform[] upperArms = new Transform[2];
        private readonly Transform[] forearms = new Transform[2];

        private CharacterBody body;
        private RingPowerController ring;
        private FreeflowController freeflow;
        private Transform modelBase;
        private Animator animator;
        private Transform root;
        private Transform spine;
        private Transform spine1;
        private Transform head;
        private int fullBodyLayer = -1;
        private int gestureLayer = -1;
        private int bufferEmptyHash;
        private bool hasIdleMix;
        private float idleVariant;
        private float nextIdleSwitch;

        private Vector3 lastPosition;
        private Vector3 velocity;
        private Vector3 acceleration;
        private float lastHeading;
        private float yawRate;
        private bool initialised;

        private bool wasGrounded = true;
        private float lastSideTime = -10f;
        private float lastRollTime = -10f;
        // Set through <see cref="Brace"/>; while it runs the lean and the spin hold back.
        private float braceUntil = -10f;

        private Spring pitch, roll, aimYaw, aimPitch, aimWeight;
        private Spring dip;
        private Spring legBack, legSide, armBack, armSide, limbWeight;
        private Spring spin;
        private float spinTarget;
        private float lastSideSign;

        internal void Brace(float seconds)
        {
            // Taking the larger end time means a short brace never shortens a longer one that is
            // already running.
            braceUntil = Mathf.Max(braceUntil, Time.time + seconds);
        }

        /// <summary>
        /// Braced uses the game clock, so it keeps counting while the component is disabled.
        /// </summary>
        private bool Braced => Time.time < braceUntil;

        /// <summary>
        /// What the springs are reading, for tracing.
        /// </summary>
        internal string DebugState =>
            $"braced={Braced} pitch={pitch.Value:0.0} roll={roll.Value:0.0} legBack={legBack.Value:0.0} legSide={legSide.Value:0.0} "
            + $"armBack={armBack.Value:0.0} armSide={armSide.Value:0.0} spin={spin.Value:0} spinVel={spin.Velocity:0}";

        /// <summary>
        /// A shove: the body whips back, a little rolled off to one side so no two flinches are
        /// identical. The springs settle it over a few tenths of a second.
        /// </summary>
        internal void Punch(float strength)
        {
            // Units are degrees per second. A strength of 1 gives 50°/s of backward pitch and up
            // to ±15°/s of roll.
            pitch.Velocity += 50f * strength;
            roll.Velocity += UnityEngine.Random.Range(-15f, 15f) * strength;
        }

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ring = GetComponent<RingPowerController>();
            freeflow = GetComponent<FreeflowController>();

            var model = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
            modelBase = body != null && body.modelLocator != null ? body.modelLocator.modelBaseTransform : null;
            animator = model != null ? model.GetComponent<Animator>() : null;
            if (model == null || modelBase == null || animator == null)
            {
                // Without a model or an animator there is nothing to pose, so LateUpdate is
                // switched off by disabling the component.
                enabled = false;
                return;
            }

            // The search includes inactive children, so bones that are hidden at spawn are still
            // found.
            foreach (var bone in model.GetComponentsInChildren<Transform>(true))
            {
                switch (bone.name)
                {
                    case "Bip001": root = bone; break;
                    case "Bip001 Spine": spine = bone; break;
                    case "Bip001 Spine1": spine1 = bone; break;
                    case "Bip001 Head": head = bone; break;
                    case "Bip001 L Thigh": thighs[0] = bone; break;
                    case "Bip001 R Thigh": thighs[1] = bone; break;
                    case "Bip001 L Calf": calves[0] = bone; break;
                    case "Bip001 R Calf": calves[1] = bone; break;
                    case "Bip001 L UpperArm": upperArms[0] = bone; break;
                    case "Bip001 R UpperArm": upperArms[1] = bone; break;
                    case "Bip001 L Forearm": forearms[0] = bone; break;
                    case "Bip001 R Forearm": forearms[1] = bone; break;
                }
            }

            // Apply uses every one of these bones without checking for null, so all of them are
            // required.
            if (root == null || spine == null || spine1 == null || head == null
                || thighs[0] == null || thighs[1] == null || calves[0] == null || calves[1] == null
                || upperArms[0] == null || upperArms[1] == null || forearms[0] == null || forearms[1] == null)
            {
                Plugin.ModLogger.LogWarning("HalMotion: skeleton bones not found; procedural motion disabled.");
                enabled = false;
                return;
            }

            // Keep animating off-screen, so the bones this writes over are always fresh.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
            gestureLayer = animator.GetLayerIndex("Gesture, Override");
            bufferEmptyHash = Animator.StringToHash("BufferEmpty");

            // The idle variation is driven from here; a bundle without the parameter skips it.
            foreach (var parameter in animator.parameters)
            {
                // Parameters are checked up front, because setting a missing float on the animator
                // would log a warning every frame.
                hasIdleMix |= parameter.name == "idleMix";
            }

            nextIdleSwitch = Time.time + UnityEngine.Random.Range(8f, 14f);

            // The glance and the limb bends start fully on.
            aimWeight.Value = 1f;
            limbWeight.Value = 1f;
        }

        private void LateUpdate()
        {
            // Capped at 0.05s. A longer frame would otherwise feed the springs a large step and a
            // false acceleration.
            var dt = Mathf.Min(Time.deltaTime, MaxDelta);
            if (dt <= 0f)
            {
                return;
            }

            SampleMomentum(dt);

            var alive = body.healthComponent == null || body.healthComponent.alive;
            var flying = ring != null && ring.IsFlying;
            var charging = ring != null && ring.IsCharging;
            // A body without a motor counts as grounded.
            var grounded = body.characterMotor == null || body.characterMotor.isGrounded;
            var fullBodyActive = LayerActive(fullBodyLayer);
            var gestureActive = LayerActive(gestureLayer);
            UpdateIdleMix(dt);

            // Body axes, so the lean stays relative to where the model is facing rather than
            // drifting off with the world.
            var forward = modelBase.forward;
            var right = modelBase.right;
            var up = modelBase.up;

            var horizontalVelocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
            var speed = horizontalVelocity.magnitude;
            var braced = Braced;

            // What the body should be leaning out of, before the spring that makes it do so.
            var forwardAcceleration = braced ? 0f : Vector3.Dot(acceleration, forward);
            var sideAcceleration = braced ? 0f : Vector3.Dot(acceleration, right);
            var sideVelocity = Vector3.Dot(velocity, right);
            float targetPitch, targetRoll, pitchFrequency, pitchDamping;

            // Death and charging win over flight, so a body that is dead or charging while flying
            // still settles upright.
            if (!alive || charging)
            {
                // Down or charging - no lean.
                targetPitch = 0f;
                targetRoll = 0f;
                pitchFrequency = 2f;
                pitchDamping = 1f;
            }
            else if (flying)
            {
                // Nose down in proportion to how steeply the flight climbs or falls, scaled by the
                // flight mode, plus a push from the forward acceleration. Banking follows the turn
                // rate, the sideways drift and the sideways acceleration.
                var flightMode = ring.CurrentFlightMode;
                var divePitch = flightMode == FlightMode.Fast ? 1f : flightMode == FlightMode.Slow ? 0.55f : 0.3f;
                // The climb angle comes from vertical speed against horizontal speed, with speed
                // floored at 0.5 so hovering does not flip the body to 90°. In Fast mode a 45°
                // dive pitches the nose by about 45°, and in the remaining mode by 13.5°.
                targetPitch = -(Mathf.Atan2(velocity.y, Mathf.Max(speed, 0.5f)) * Mathf.Rad2Deg) * divePitch
                            + Mathf.Clamp(forwardAcceleration * (flightMode == FlightMode.Fast ? 0.32f : 0.8f), -16f, 16f);
                var yawBankGain = flightMode == FlightMode.Fast ? 0.18f : 0.13f;
                targetRoll = Mathf.Clamp(yawRate * yawBankGain, -38f, 38f) + Mathf.Clamp(sideVelocity * 1.4f, -14f, 14f)
                           + Mathf.Clamp(sideAcceleration * 0.45f, -9f, 9f);
                pitchFrequency = 2f;
                pitchDamping = 0.86f;
            }
            else if (grounded)
            {
                targetPitch = Mathf.Clamp(forwardAcceleration * 1.1f, -10f, 12f);
                // Grounded roll grows with turn rate times speed. For example, 180°/s at 7 u/s
                // gives about 6°, before any sideways acceleration is added.
                targetRoll = Mathf.Clamp(yawRate * speed * 0.0048f + sideAcceleration * 0.45f, -14f, 14f);
                pitchFrequency = 1.8f;
                pitchDamping = 0.78f;
            }
            else
            {
                // A jump or a fall with no flight behind it; the legs and arms carry most of this.
                targetPitch = Mathf.Clamp(forwardAcceleration * 0.55f, -10f, 10f);
                targetRoll = Mathf.Clamp(sideAcceleration * 0.55f, -10f, 10f);
                pitchFrequency = 1.4f;
                pitchDamping = 0.7f;
            }

            pitch.Step(targetPitch, pitchFrequency, pitchDamping, dt);
            roll.Step(targetRoll, pitchFrequency, pitchDamping, dt);

            // The limb bends step aside while a full-body clip plays, and half way under a gesture.
            limbWeight.Step(!alive || charging || fullBodyActive ? 0f : gestureActive ? 0.5f : 1f, 3f, 1f, dt);

            // The legs trail the lean only in the air; the arms trail it everywhere, at a quarter
            // on the ground.
            var limbsActive = flying || !grounded;
            // On the ground the leg targets are multiplied to zero, so the legs only return to
            // rest.
            var legScale = limbsActive ? 1f : 0f;
            var armScale = limbsActive ? 1f : 0.25f;
            legBack.Step(Mathf.Clamp((forwardAcceleration * 0.45f - pitch.Velocity * 0.035f) * legScale, -9f, 9f), 3.2f, 0.85f, dt);
            legSide.Step(Mathf.Clamp((-sideAcceleration * 0.4f + roll.Velocity * 0.025f) * legScale, -8f, 8f), 3.2f, 0.85f, dt);
            armBack.Step(Mathf.Clamp((forwardAcceleration * 0.28f - pitch.Velocity * 0.025f) * armScale, -7f, 7f), 3.4f, 0.86f, dt);
            armSide.Step(Mathf.Clamp((-sideAcceleration * 0.25f + roll.Velocity * 0.015f) * armScale, -6f, 6f), 3.4f, 0.86f, dt);

            // The dip fires only on the frame the body becomes grounded, and only when flight did
            // not bring it down. A landing at 19 u/s or faster hits the 0.95 cap.
            if (grounded && !wasGrounded && !flying)
            {
                var landingSpeed = Mathf.Max(0f, -velocity.y);
                dip.Velocity -= Mathf.Clamp(landingSpeed * 0.05f, 0f, 0.95f);
            }
            wasGrounded = grounded;
            dip.Step(0f, 2.4f, 0.62f, dt);
            // The clamp holds the settle to 0.2 units down and lets it bounce back only 0.04 above
            // rest.
            dip.Value = Mathf.Clamp(dip.Value, -0.2f, 0.04f);

            var aimDirection = body.inputBank != null ? body.inputBank.aimDirection : forward;
            var horizontalAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            var yaw = horizontalAim.sqrMagnitude > 0.001f
                ? Vector3.SignedAngle(Vector3.ProjectOnPlane(forward, Vector3.up), horizontalAim, Vector3.up)
                : 0f;
            // The clamp guards Asin against aim vectors whose y goes just past ±1.
            var aimPitchAngle = Mathf.Asin(Mathf.Clamp(aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
            aimYaw.Step(Mathf.Clamp(yaw, -70f, 70f), 2.5f, 0.9f, dt);
            aimPitch.Step(Mathf.Clamp(aimPitchAngle, -60f, 60f), 2.5f, 0.9f, dt);
            aimWeight.Step(!alive || charging ? 0f : fullBodyActive ? 0.3f : gestureActive ? 0.45f : 1f, 3f, 1f, dt);

            // Barrel roll: sideways speed measured across the aim heading.
            // This is the aim's right-hand side, the same axis the air dash uses to pick its spin
            // direction.
            var aimRight = horizontalAim.sqrMagnitude > 0.001f ? Vector3.Cross(Vector3.up, horizontalAim.normalized) : right;
            UpdateBarrelRoll(flying, speed, Vector3.Dot(velocity, aimRight), dt);

            // Down and settled - nothing left to write.
            if (!alive && Mathf.Abs(pitch.Value) + Mathf.Abs(roll.Value) < 0.05f)
            {
                return;
            }

            Apply(flying, grounded, forward, right, up);
        }

        /// <summary>
        /// Rotates the bones the animator wrote this frame; every other bone in the rig keeps the
        /// clip's motion.
        /// </summary>
        private void Apply(bool flying, bool grounded, Vector3 forward, Vector3 right, Vector3 up)
        {
            var bodySpin = spin.Value;
            var braced = Braced;
            if (Mathf.Abs(bodySpin) > 0.01f && !braced)
            {
                // Swing the root along an arc as it spins, so the turn carries the whole shape
                // instead of spinning about a fixed point.
                var sweep = bodySpin * Mathf.Deg2Rad;
                // A spin of 90° moves the root 0.35 right and 0.35 up. A whole turn brings it back
                // to where it started.
                root.position += (right * Mathf.Sin(sweep) + up * (1f - Mathf.Cos(sweep))) * RollArcRadius;
            }

            // Standing, most of the lean goes to the spine rather than the root; flying or in the
            // air, the whole body leans.
            var amount = flying || !grounded ? 1f : 0.1f;
            // Spin is folded into the roll axis, so a barrel roll turns about the body's forward
            // axis.
            Rotate(root, pitch.Value * amount, -roll.Value * amount - bodySpin, right, forward);
            if (amount < 1f)
            {
                // Standing, the remaining 90% is split between the two spine bones at half each,
                // so about 45% of the lean lands on each.
                var keep = 1f - amount;
                Rotate(spine, pitch.Value * keep * 0.5f, -roll.Value * keep * 0.5f, right, forward);
                Rotate(spine1, pitch.Value * keep * 0.5f, -roll.Value * keep * 0.5f, right, forward);
            }

            // The torso carries some of the springs' overshoot.
            Rotate(spine1, -pitch.Velocity * 0.008f, roll.Velocity * 0.008f, right, forward);

            // The head takes a little of the roll back.
            head.rotation = Quaternion.AngleAxis(roll.Value * amount * 0.4f, forward) * head.rotation;

            // The landing dip, on the root so the whole figure settles together.
            root.position += Vector3.up * dip.Value;
            // The dip also curls the spine: a 0.2 drop bends it forward by 14°.
            spine.rotation = Quaternion.AngleAxis(-dip.Value * 70f, right) * spine.rotation;

            // Limbs tuck in while the body spins fast, but not while braced.
            var tuck = braced ? 0f : Mathf.Clamp01(Mathf.Abs(spin.Velocity) / 700f);
            var limbScale = limbWeight.Value;
            for (var side = 0; side < 2; side++)
            {
                var thigh = thighs[side];
                // The roll axis is built from the thigh-to-calf direction, so a leg swinging
                // sideways keeps to the plane it was posed in.
                var thighDirection = (calves[side].position - thigh.position).normalized;
                var rollAxis = Vector3.Cross(right, thighDirection);
                thigh.rotation = Quaternion.AngleAxis(legBack.Value * limbScale - tuck * 45f, right)
                               * Quaternion.AngleAxis(legSide.Value * limbScale * (side == 0 ? 1f : 0.85f), rollAxis)
                               * thigh.rotation;
                // Knees bend with the tuck.
                calves[side].rotation = Quaternion.AngleAxis(tuck * 65f, right) * calves[side].rotation;

                var upperArm = upperArms[side];
                var upperArmDirection = (forearms[side].position - upperArm.position).normalized;
                var armRollAxis = Vector3.Cross(right, upperArmDirection);
                // Arms swing out to either side with the tuck.
                var armSign = side == 0 ? -1f : 1f;
                upperArm.rotation = Quaternion.AngleAxis(armBack.Value * limbScale, right)
                                  * Quaternion.AngleAxis(armSide.Value * limbScale + tuck * 35f * armSign, armRollAxis)
                                  * upperArm.rotation;
            }

            // A glance along the aim, shared out over the spine, the upper spine and the head;
            // flying, it pitches less.
            var glance = aimWeight.Value;
            if (glance > 0.01f)
            {
                // The glance weight is 1 with no clip on top, 0.45 under a gesture and 0.3 under a
                // full-body clip.
                var glancePitchScale = flying ? 0.6f : 1f;
                var headYaw = aimYaw.Value * glance;
                var headPitch = aimPitch.Value * glance * glancePitchScale;
                spine.rotation = Quaternion.AngleAxis(headYaw * 0.15f, up) * Quaternion.AngleAxis(-headPitch * 0.1f, right)
                               * spine.rotation;
                spine1.rotation = Quaternion.AngleAxis(headYaw * 0.25f, up) * Quaternion.AngleAxis(-headPitch * 0.2f, right)
                                * spine1.rotation;
                // The head gets 45% of the glance and is clamped to ±45° yaw and ±35° pitch, so a
                // wide aim does not twist the neck past a natural range.
                head.rotation = Quaternion.AngleAxis(Mathf.Clamp(headYaw * 0.45f, -45f, 45f), up)
                              * Quaternion.AngleAxis(Mathf.Clamp(-headPitch * 0.45f, -35f, 35f), right)
                              * head.rotation;
            }
        }

        /// <summary>
        /// Pitch about the body's right axis and roll about its forward axis, in world space, so a
        /// leaning bone bends the way the body faces.
        /// </summary>
        private static void Rotate(Transform bone, float pitchDegrees, float rollDegrees, Vector3 right, Vector3 forward)
        {
            // Pitch is applied after roll, on top of whatever the clip wrote this frame.
            bone.rotation = Quaternion.AngleAxis(pitchDegrees, right)
                          * Quaternion.AngleAxis(rollDegrees, forward)
                          * bone.rotation;
        }

        private void SampleMomentum(float dt)
        {
            var position = transform.position;
            // The model's heading, flattened onto the ground.
            var heading = Vector3.SignedAngle(Vector3.forward,
                Vector3.ProjectOnPlane(modelBase.forward, Vector3.up), Vector3.up);

            // The first frame only records a baseline, so no velocity is computed from a stale
            // position.
            if (!initialised)
            {
                initialised = true;
                lastPosition = position;
                lastHeading = heading;
                return;
            }

            var rawVelocity = (position - lastPosition) / dt;
            // Any jump above 100 u/s is treated as a teleport.
            if (rawVelocity.sqrMagnitude > 100f * 100f)
            {
                // Teleport-sized, not a velocity - keep the last one.
                rawVelocity = velocity;
            }
            var previousVelocity = velocity;
            // Smoothed over about 0.08s, so a single-frame jump does not kick the springs.
            velocity = Vector3.Lerp(velocity, rawVelocity, 1f - Mathf.Exp(-dt / 0.08f));
            acceleration = Vector3.Lerp(acceleration, (velocity - previousVelocity) / dt, 1f - Mathf.Exp(-dt / 0.1f));

            // DeltaAngle wraps across ±180°, so turning through south does not read as a 360°
            // spin.
            yawRate = Mathf.Lerp(yawRate, Mathf.DeltaAngle(lastHeading, heading) / dt, 1f - Mathf.Exp(-dt / 0.08f));

            lastPosition = position;
            lastHeading = heading;
        }

        /// <summary>
        /// True while the layer is mid-fade or playing anything other than <c>BufferEmpty</c>.
        /// </summary>
        private bool LayerActive(int layer)
        {
            if (layer < 0)
            {
                return false;
            }

            // A layer with no transition that rests on BufferEmpty counts as free.
            return animator.IsInTransition(layer) || animator.GetCurrentAnimatorStateInfo(layer).shortNameHash != bufferEmptyHash;
        }

        /// <summary>
        /// Swaps the idle variant every few seconds, and holds the fight stance during a combo and
        /// for a while after the last strike.
        /// </summary>
        private void UpdateIdleMix(float dt)
        {
            if (!hasIdleMix)
            {
                return;
            }

            if (Time.time >= nextIdleSwitch)
            {
                // The variant toggles between 0 and 1; 2 is kept for the fight stance.
                idleVariant = idleVariant > 0.5f ? 0f : 1f;
                nextIdleSwitch = Time.time + UnityEngine.Random.Range(8f, 14f);
            }

            var fightStance = freeflow != null && (freeflow.Combo > 0 || Time.time - freeflow.LastStrikeTime < GuardSeconds);
            // The 0.35s damping on SetFloat blends idle changes instead of snapping between them.
            animator.SetFloat("idleMix", fightStance ? 2f : idleVariant, 0.35f, dt);
        }

        internal void BarrelRoll(float side)
        {
            // A whole turn towards the given side.
            lastRollTime = Time.time;
            // Each call adds a full turn on top of any spin already in progress, so dashes in
            // quick succession stack their turns.
            spinTarget += 360f * (side >= 0f ? 1f : -1f);
        }

        /// <summary>
        /// Strafing one way and then quickly the other while flying adds a full turn to the spin.
        /// </summary>
        private void UpdateBarrelRoll(bool flying, float speed, float sideSpeed, float dt)
        {
            // A strafe counts only above 5 u/s sideways, while flying at more than 6 u/s overall.
            // It triggers when the direction reverses within 0.6s, and at most once every 0.9s.
            if (flying && speed > 6f && Mathf.Abs(sideSpeed) > RollSideSpeed)
            {
                var sign = Mathf.Sign(sideSpeed);
                if (lastSideSign != 0f && sign != lastSideSign && Time.time - lastSideTime < 0.6f && Time.time - lastRollTime > RollCooldown)
                {
                    lastRollTime = Time.time;
                    spinTarget += 360f * sign;
                }
                lastSideSign = sign;
                lastSideTime = Time.time;
            }

            // Braced, the spin settles faster and with less overshoot.
            if (Braced)
            {
                spin.Step(spinTarget, 3.2f, 0.95f, dt);
            }
            else
            {
                spin.Step(spinTarget, 1.8f, 0.68f, dt);
            }

            // Settled: fold the turns back to zero so the values stay small.
            if (Mathf.Abs(spinTarget) >= 360f && Mathf.Abs(spin.Value - spinTarget) < 1f && Mathf.Abs(spin.Velocity) < 10f)
            {
                spin.Value -= spinTarget;
                spinTarget = 0f;
            }
        }
    }
}
