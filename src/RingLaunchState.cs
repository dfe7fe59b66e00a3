using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // A short rooted push-off, then an upward launch that hands over to
    // RingFlightState.
    internal sealed class RingLaunchState : BaseState
    {
        /// <summary>
        /// Timeline: rooted until 0.1 s, launched at 0.1 s, flight takes over at 0.22 s, well
        /// before the 0.52 s clip ends.
        /// </summary>
        private const float ClipLength = 0.52f;
        private const float PushOff = 0.1f;   // weight on the legs before the engines roar
        private const float HandOver = 0.22f; // end on the clip's last push, still near the floor
        /// <summary>
        /// Seconds, measured on RingFlightState's fixedAge, during which that state keeps the
        /// launch's upward speed.
        /// </summary>
        private const float CarryVertical = 0.4f;   // the ascent budget handed to RingFlightState

        private bool launched;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("FullBody, Override", "FlightLaunch",
                "Dodge.playbackRate", ClipLength, 0f);
            // A launch is straight up from standing.
            if (isAuthority && characterMotor != null)
                characterMotor.velocity = Vector3.zero;
            if (characterDirection != null && inputBank != null)
            {
                Vector3 horizontalAim = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up);
                if (horizontalAim.sqrMagnitude > 0.0001f)
                    characterDirection.forward = horizontalAim.normalized;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!launched)
            {
                // Zeroing every tick holds him in place against gravity and leftover motion until
                // the push-off ends.
                if (fixedAge < PushOff)
                {
                    // The pre-launch gather: stand rooted while the clip winds up.
                    if (isAuthority && characterMotor != null)
                        characterMotor.velocity = Vector3.zero;
                    return;
                }
                // Set before Launch so it runs once, even though the hand-over check below runs on
                // later ticks.
                launched = true;
                Launch();
            }
            // HandOver is later than PushOff, so the launch velocity is applied before flight
            // takes over.
            if (isAuthority && fixedAge >= HandOver)
                outer.SetNextState(new RingFlightState { CarryVertical = CarryVertical });
        }

        private void Launch()
        {
            FlightFx.Takeoff(characterBody.footPosition);
            if (isAuthority && characterMotor != null)
            {
                // Break ground contact so the upward velocity isn't eaten by grounding.
                characterMotor.Motor.ForceUnground(PushOff);
                Vector3 forward = characterDirection != null
                    ? characterDirection.forward : Vector3.zero;
                // Mostly straight up, with 2 m/s along the facing set on entry.
                characterMotor.velocity = Vector3.up * RingConfig.FastTakeoffSpeed.Value
                    + forward * 2f;
            }
            // Launch sound, falling back to the eagle sound when the jet sound is missing.
            if (isAuthority && characterBody.isPlayerControlled)
            {
                RingAudio.PlayNamed(RingAudio.HasNamed("Jet_Boom") ? "Jet_Boom" : "Eagle_Boom",
                    RingConfig.BlastVolume.Value * 0.85f);
                RingAudio.PlayBoost();   // the hand-over to the ride: engine flare
            }
            HalAutoTest.Trace($"fast take-off from {characterBody.footPosition}");
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Skill-priority or higher interrupts can cut the launch short.
            return InterruptPriority.Skill;
        }
    }
}
