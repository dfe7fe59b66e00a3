/*
 * Keeps one body's ring meter, which is Power plus a Willpower reserve that is spent first, and
 * turns player input into flight, launch and boost requests on the body's "Body" state machine. On
 * the authority, FixedUpdate drains the meter, fades willpower and strips stock from skills the
 * meter can't pay for. It then reads jump presses for jump-descend launches and double-tap flight
 * toggles. Update watches descend key edges for launch requests and boost taps and drives the wind
 * sound. RingFlightState calls DrainFlight each tick and sets IsFlying and CurrentFlightMode,
 * which feed the toggle, the boost and the HUD.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // One per body. It owns the ring's meter and locks skills the meter can't pay for.
    [DefaultExecutionOrder(32000)]
    internal sealed class RingPowerController : MonoBehaviour
    {
        /// <summary>
        /// HasFlightPower requires Available above this, so flight can't start on a nearly empty
        /// meter; once flying, DrainFlight only ends it at zero.
        /// </summary>
        private const float MinimumFlightPower = 1f;
        private CharacterBody body;
        private SkillLocator skillLocator;
        private EntityStateMachine bodyStateMachine;
        private FreeflowController freeflow;
        /// <summary>
        /// Fixed-clock time of the last unpaired jump press for the double-tap test; the -10 start
        /// and resets keep a first press from pairing with an old one.
        /// </summary>
        private float lastJumpPressTime = -10f;
        /// <summary>
        /// Time.time when descend went down, read by DescendHeldFor and the boost tap window.
        /// </summary>
        private float descendDownAt = -10f;
        /// <summary>
        /// Time.time of the last jump press, set in FixedUpdate and read by Update's 0.15 s launch
        /// window.
        /// </summary>
        private float lastJumpAt = -10f;
        private bool descendDown;
        /// <summary>
        /// Set by Update and consumed on the next FixedUpdate, which tries the launch once.
        /// </summary>
        private bool launchRequested;
        /// <summary>
        /// Time.time at which the next boost may fire; starting at 0 leaves the first boost ready.
        /// </summary>
        private float boostReadyAt;
        private Renderer[] auraRenderers = new Renderer[0];
        private Light[] lights = Array.Empty<Light>();
        /// <summary>
        /// Base intensities, index-matched to lights, so dimming scales from the original value
        /// instead of compounding frame to frame.
        /// </summary>
        private float[] lightIntensities = Array.Empty<float>();
        private MaterialPropertyBlock auraBlock;
        private GameObject lantern;
        /// <summary>
        /// Grow progress of the lantern prop from 0 to 1, eased toward 1 while charging.
        /// </summary>
        private float lanternScale;
        internal float LastBlastTime { get; set; } = -100f;
        private Vector3 lanternBaseScale = Vector3.one;
        private float wind;
        /// <summary>
        /// True once Update has set the wind level, so StopWind only resets wind this controller
        /// has driven.
        /// </summary>
        private bool ownsWind;
        /// <summary>
        /// Motor jump count seen in the last Update, so the jump sound plays once per new jump.
        /// </summary>
        private int lastJumpCount;
        /// <summary>
        /// Static, so one override replaces the descend key for every controller; null falls back
        /// to the configured key.
        /// </summary>
        internal static bool? DescendOverride { get; set; }
        internal static bool DescendHeld => DescendOverride ??
            Input.GetKey(RingConfig.DescendKey.Value);

        /// <summary>
        /// Seconds descend has been held, or 0 while released.
        /// </summary>
        internal float DescendHeldFor => descendDown ? Time.time - descendDownAt : 0f;
        internal float BoostCooldownLeft => Mathf.Max(0f, boostReadyAt - Time.time);
        internal float Power { get; private set; }
        internal float Willpower { get; private set; }
        /// <summary>
        /// Max(1, ...) guards against a zero or tiny configured maximum; e.g. 30 of 60 gives 0.5.
        /// </summary>
        internal float WillpowerFraction => Mathf.Clamp01(Willpower / Mathf.Max(1f, RingConfig.MaxWillpower.Value));
        /// <summary>
        /// Everything spendable; Spend takes from Willpower first, then Power.
        /// </summary>
        internal float Available => Power + Willpower;
        internal bool IsCharging { get; private set; }
        internal bool IsFlying { get; set; }
        internal FlightMode CurrentFlightMode { get; set; }
        internal float PowerFraction => Mathf.Clamp01(Power / Mathf.Max(1f, RingConfig.MaxPower.Value));
        internal bool HasFlightPower => Available > MinimumFlightPower;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skillLocator = GetComponent<SkillLocator>();
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Awake throws when any required piece is missing, because later methods use body,
            // skillLocator.utility and the state machine without null checks.
            if (body == null || skillLocator == null || skillLocator.utility == null || bodyStateMachine == null)
                throw new InvalidOperationException("Hal's ring requires CharacterBody, SkillLocator with a utility slot, and a Body state machine.");
            // The player spawns with the ring fully charged.
            Power = RingConfig.MaxPower.Value;
        }

        private void Start()
        {
            // The utility slot becomes the ring charge.
            skillLocator.utility.SetSkillOverride(this, Plugin.RingChargeSkillDef,
                GenericSkill.SkillOverridePriority.Contextual);
            // Activation costs for the secondary and special are charged through this event;
            // OnDestroy removes the handler.
            body.onSkillActivatedAuthority += OnSkillActivatedAuthority;
            freeflow = GetComponent<FreeflowController>();
            Transform model = body.modelLocator != null ? body.modelLocator.modelTransform : null;
            if (model != null)
            {
                // The true argument includes inactive renderers; each one whose name has the aura
                // prefix gets _Power set in LateUpdate.
                auraRenderers = model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r.name.StartsWith("GreenLanternAura")).ToArray();
                lantern = model.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "GreenLanternBattery")?.gameObject;
                // The Freeflow aura's arc light is FreeflowAura's to drive, so it is not dimmed here.
                lights = model.GetComponentsInChildren<Light>(true)
                    .Where(l => (lantern == null || !l.transform.IsChildOf(lantern.transform)) && l.name != "FreeflowLightningLight").ToArray();
                // Captured once; LateUpdate multiplies these by a scale each frame.
                lightIntensities = lights.Select(l => l.intensity).ToArray();
            }
            auraBlock = new MaterialPropertyBlock();
            if (lantern != null)
            {
                lanternBaseScale = lantern.transform.localScale;
                // Hidden until charging; LateUpdate activates it and grows it from zero.
                lantern.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (body != null)
                body.onSkillActivatedAuthority -= OnSkillActivatedAuthority;
            // Ends the charge hum when the body goes away mid-charge.
            if (IsCharging && body != null && body.hasEffectiveAuthority)
                RingAudio.EndCharge();
            StopWind();
        }

        private void OnDisable()
        {
            StopWind();
            // Removing the override with the same source, skill and priority used in Start gives
            // the utility slot back its own skill.
            if (skillLocator != null && skillLocator.utility != null && Plugin.RingChargeSkillDef != null)
                skillLocator.utility.UnsetSkillOverride(this, Plugin.RingChargeSkillDef,
                    GenericSkill.SkillOverridePriority.Contextual);
        }

        private void FixedUpdate()
        {
            // Meter, skill locks and input run only where this body has authority.
            if (!body.hasEffectiveAuthority)
                return;

            // Charging pauses the passive drain; the drain still comes out of Willpower first
            // through Spend.
            if (!IsCharging)
                Spend(RingConfig.PassiveDrainPerSecond.Value * Time.fixedDeltaTime);
            // Willpower bleeds off once it hasn't been gained for a while.
            if (Willpower > 0f && Time.time - lastWillpowerGain > RingConfig.WillpowerFadeDelay.Value)
                Willpower = Mathf.Max(0f, Willpower - RingConfig.WillpowerFadePerSecond.Value * Time.fixedDeltaTime);

            // Per-shot secondaries are exempt from the activation-cost lock.
            if (skillLocator.secondary == null || !GreenLanternSkills.PaysPerShot(skillLocator.secondary.skillDef))
                LockUnaffordableSkill(skillLocator.secondary, RingConfig.SecondaryCost.Value);
            // A cost of 0 for on-throw specials makes the lock a no-op.
            LockUnaffordableSkill(skillLocator.special, GreenLanternSkills.PaysOnThrow(skillLocator.special.skillDef) ? 0f : RingConfig.SpecialCost.Value);

            // Take-off waits for FixedUpdate so the velocity write lands with the
            // rest of this tick's physics and the launch runs on the fixed clock.
            var input = body.inputBank;
            if (launchRequested)
            {
                launchRequested = false;
                // A launch that starts resets the double-tap timer so this jump can't pair with
                // the next press; a refused launch falls through to normal jump handling.
                if (StartLaunch())
                {
                    lastJumpPressTime = -10f;
                    return;
                }
            }
            // Everything below needs a fresh jump press from a player.
            if (!(body.isPlayerControlled && input != null && input.jump.justPressed))
                return;
            lastJumpAt = Time.time;

            // Jump-descend is the other half of the launch gesture: jumping while
            // holding descend on the ground takes off at once.
            if (DescendHeld && body.characterMotor != null && body.characterMotor.isGrounded && StartLaunch())
            {
                lastJumpPressTime = -10f;
                return;
            }

            // Two jump presses within the double-tap window toggle flight.
            float now = Time.fixedTime;
            // With a 0.3 s window, presses at 2.0 and 2.25 pair and toggle; a third at 2.4 starts
            // a new pair because the timestamp was reset.
            if (now - lastJumpPressTime <= RingConfig.DoubleTapWindow.Value)
            {
                lastJumpPressTime = -10f;
                if (IsFlying)
                    StopFlight();
                else if (!IsCharging && HasFlightPower)
                    StartFlight();
                else
                    Plugin.ModLogger.LogInfo($"Flight double-tap ignored; power={Power:0.0}, charging={IsCharging}.");
                return;
            }
            // An unpaired press becomes the first tap of a possible pair.
            lastJumpPressTime = now;
        }

        private void Update()
        {
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled || body.characterMotor == null)
                return;
            var motor = body.characterMotor;
            // Comparing counts plays the sound once per new jump, even across several frames.
            if (motor.jumpCount > lastJumpCount)
                RingAudio.PlayJump();
            lastJumpCount = motor.jumpCount;
            // Pressing descend right after a jump near the ground requests a launch;
            // a quick tap of descend in flight is the boost.
            bool descend = DescendHeld;
            // Press edge: record the time and, if a jump came under 0.15 s ago near the ground
            // while not flying, queue a launch for FixedUpdate.
            if (descend && !descendDown)
            {
                descendDown = true;
                descendDownAt = Time.time;
                if (!IsFlying && Time.time - lastJumpAt < 0.15f && NearGround())
                    launchRequested = true;
            }
            else if (!descend && descendDown)
            {
                descendDown = false;
                // Release edge: a hold no longer than BoostTapWindow counts as a tap; TryBoost
                // itself checks flight, fast mode and cooldown.
                if (Time.time - descendDownAt <= RingConfig.BoostTapWindow.Value)
                    TryBoost();
            }
            // Wind rises with airborne speed and peaks in the fast glide.
            float target = 0f;
            // e.g. airborne at 17.5 m/s gives 0.35 + 0.5 = 0.85; grounded and not flying gives 0.
            if (!motor.isGrounded || IsFlying)
                target = IsFlying && CurrentFlightMode == FlightMode.Fast
                    ? 1f : Mathf.Clamp01(0.35f + motor.velocity.magnitude / 35f);
            // Rises at 2.5 per second and falls at 1.5, so 0 to 0.85 takes about 0.34 s.
            wind = Mathf.MoveTowards(wind, target, Time.deltaTime * (target > wind ? 2.5f : 1.5f));
            ownsWind = true;
            RingAudio.SetWind(wind);
        }

        private void StopWind()
        {
            if (ownsWind)
            {
                ownsWind = false;
                wind = 0f;
                RingAudio.SetWind(0f);
            }
        }

        // The aura dims with the meter.
        private static readonly int PowerProperty = Shader.PropertyToID("_Power");

        private void LateUpdate()
        {
            float fraction = PowerFraction;
            foreach (var aura in auraRenderers)
            {
                aura.GetPropertyBlock(auraBlock);
                // Charging shows the aura at full strength regardless of the meter.
                auraBlock.SetFloat(PowerProperty, IsCharging ? 1f : fraction);
                aura.SetPropertyBlock(auraBlock);
            }
            // e.g. at half power the lights run at 0.625 of their base; charging overdrives them
            // to 1.4.
            float lightScale = IsCharging ? 1.4f : Mathf.Lerp(0.25f, 1f, fraction);
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null)
                    lights[i].intensity = lightIntensities[i] * lightScale;
            if (lantern != null)
            {
                // Grow into the physical gesture rather than letting the prop snap awake.
                lanternScale = Mathf.MoveTowards(lanternScale, IsCharging ? 1f : 0f,
                    Time.deltaTime * 5f);
                // At 5 per second the prop takes 0.2 s to grow or shrink fully, and it is
                // deactivated once the scale reaches zero.
                bool lit = lanternScale > 0.001f;
                if (lantern.activeSelf != lit)
                    lantern.SetActive(lit);
                // SmoothStep eases the start and end of the growth.
                if (lit)
                    lantern.transform.localScale = lanternBaseScale *
                        Mathf.SmoothStep(0f, 1f, lanternScale);
            }
        }

        private void OnGUI()
        {
            // The HUD draws only for a player-controlled body this client has authority over.
            if (body == null || !body.hasEffectiveAuthority || !body.isPlayerControlled)
                return;
            // ComboBonus is the extra damage as a fraction, e.g. a multiplier of 1.25 shows as
            // 0.25.
            var state = new RingHud.State
            {
                Power = Power,
                MaxPower = RingConfig.MaxPower.Value,
                Charging = IsCharging,
                Flying = IsFlying,
                FlightMode = CurrentFlightMode,
                Combo = freeflow != null ? freeflow.Combo : 0,
                ComboBonus = freeflow != null ? freeflow.DamageMultiplier - 1f : 0f,
                ComboFreshness = freeflow != null ? freeflow.Freshness : 0f,
                Willpower = WillpowerFraction,
                BoostCooldown = BoostCooldownLeft
            };
            RingHud.Draw(state);
        }

        // Returns false when the battery ran dry this tick.
        internal bool DrainFlight(float deltaTime, FlightMode mode)
        {
            // Fast and slow have their own drain rates; any other mode uses the hover rate.
            float rate = mode == FlightMode.Fast
                ? RingConfig.FastFlightDrainPerSecond.Value
                : mode == FlightMode.Slow
                    ? RingConfig.SlowFlightDrainPerSecond.Value
                    : RingConfig.HoverDrainPerSecond.Value;
            Spend(rate * deltaTime);
            // Flight continues while any Willpower or Power remains, even below
            // MinimumFlightPower.
            return Available > 0f;
        }

        internal void BeginRingCharge()
        {
            // While set, passive drain stops, LateUpdate brightens the aura and shows the lantern,
            // and flight and launch requests are refused.
            IsCharging = true;
            // Audible confirmation of the gesture.
            if (body.hasEffectiveAuthority && body.isPlayerControlled)
                RingAudio.BeginCharge();
        }

        internal void ContinueRingCharge(float deltaTime)
        {
            // Clamped at MaxPower; charging doesn't refill Willpower.
            Power = Mathf.Min(RingConfig.MaxPower.Value, Power + RingConfig.ChargePerSecond.Value * deltaTime);
        }

        internal void EndRingCharge()
        {
            // The guard makes a second call harmless, so release and cancel paths can both end the
            // charge.
            if (!IsCharging)
                return;
            IsCharging = false;
            // For release and cancel alike: whatever else happens, the hum stops.
            if (body.hasEffectiveAuthority && body.isPlayerControlled)
                RingAudio.EndCharge();
        }

        private void StartFlight()
        {
            // Only the normal character loop may hand off; never interrupt the charge windup.
            if (bodyStateMachine.state is EntityStates.GenericCharacterMain && !(bodyStateMachine.state is RingFlightState))
                bodyStateMachine.SetNextState(new RingFlightState());
        }

        // Jump plus descend near the ground. The launch state hands over to
        // flight once it has pushed off.
        private bool StartLaunch()
        {
            // Same hand-off rule as StartFlight, plus meter and charge checks; false lets the
            // caller treat the jump as ordinary.
            if (IsFlying || IsCharging || !HasFlightPower ||
                !(bodyStateMachine.state is EntityStates.GenericCharacterMain) ||
                bodyStateMachine.state is RingFlightState)
                return false;
            bodyStateMachine.SetNextState(new RingLaunchState());
            return true;
        }

        // Grounded, or with world geometry just below the feet.
        private bool NearGround()
        {
            var motor = body.characterMotor;
            if (motor == null)
                return false;
            if (motor.isGrounded)
                return true;
            // The ray starts 0.1 m above the feet and reaches 1.2 m below them, ignoring triggers.
            return Physics.Raycast(body.footPosition + Vector3.up * 0.1f, Vector3.down,
                1.3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Only takes stock away; a cost of 0 or a null slot never locks.
        /// </summary>
        private void LockUnaffordableSkill(GenericSkill skill, float cost)
        {
            // A skill the meter can't pay for loses its stock.
            if (skill != null && cost > 0f && Available < cost && skill.stock > 0)
                skill.stock = 0;
        }

        /// <summary>
        /// Entry point for other code to charge the meter, in the same Willpower-first order.
        /// </summary>
        internal void SpendPower(float amount)
        {
            Spend(amount);
        }

        internal void GainWillpower(float amount)
        {
            // Non-positive amounts are ignored, so they can't refresh the fade timer.
            if (amount <= 0f)
                return;
            Willpower = Mathf.Min(RingConfig.MaxWillpower.Value, Willpower + amount);
            // Restarts the WillpowerFadeDelay countdown checked in FixedUpdate.
            lastWillpowerGain = Time.time;
        }

        private float lastWillpowerGain = -100f;

        private void Spend(float amount)
        {
            // e.g. Willpower 3, Power 50, amount 5: 3 comes from Willpower and 2 from Power,
            // leaving 0 and 48; Power stops at 0 on overspend.
            float fromWillpower = Mathf.Min(Willpower, amount);
            Willpower -= fromWillpower;
            Power = Mathf.Max(0f, Power - (amount - fromWillpower));
        }

        // A quick descend tap during flight.
        internal void TryBoost()
        {
            // Needs the body in RingFlightState; the pattern match also yields the instance to
            // boost.
            if (!(bodyStateMachine.state is RingFlightState flight))
                return;
            // Only the fast glide can boost.
            if (CurrentFlightMode != FlightMode.Fast)
                return;
            if (Time.time < boostReadyAt)
            {
                Plugin.ModLogger.LogInfo($"Sonic boost on cooldown ({BoostCooldownLeft:0.0} s).");
                return;
            }
            // The cooldown starts before the boost runs.
            boostReadyAt = Time.time + RingConfig.BoostCooldown.Value;
            flight.StartBoost();
        }

        private void StopFlight()
        {
            // Returning to main ends flight; RingFlightState's exit releases the granters and
            // clears IsFlying.
            if (bodyStateMachine.state is RingFlightState)
                bodyStateMachine.SetNextStateToMain();
        }

        /// <summary>
        /// Charges activation costs; Spend floors Power at 0, so an overspend empties the meter
        /// rather than going negative.
        /// </summary>
        private void OnSkillActivatedAuthority(GenericSkill skill)
        {
            // Skills that pay per shot or on throw are charged elsewhere.
            if (skill == skillLocator.secondary)
            {
                if (!GreenLanternSkills.PaysPerShot(skill.skillDef))
                    Spend(RingConfig.SecondaryCost.Value);
            }
            else if (skill == skillLocator.special)
            {
                if (!GreenLanternSkills.PaysOnThrow(skill.skillDef))
                    Spend(RingConfig.SpecialCost.Value);
            }
        }
    }
}
