/*
 * Caches animator parameter hashes for ring flight and adjusts a character motor's flight and
 * anti-gravity granter counts by a signed delta, writing the changed parameters back through the
 * motor's property. RingFlightState adds one of each on entry and removes one on exit, so each add
 * needs a matching removal.
 */
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Animator parameter hashes for ring flight, and helpers for the motor's
    // flight and anti-gravity granters.
    internal static class RingAnimator
    {
        internal static readonly int IsFlying = Animator.StringToHash("isFlying");
        internal static readonly int IsCharging = Animator.StringToHash("isCharging");
        internal static readonly int FlightSpeed = Animator.StringToHash("flightSpeed");

        // Granters are counted, not assigned, so overlapping sources stack.
        internal static void AddAntiGravity(CharacterMotor motor, int delta)
        {
            CharacterGravityParameters p = motor.gravityParameters;
            p.channeledAntiGravityGranterCount += delta;
            motor.gravityParameters = p;
        }

        internal static void AddFlight(CharacterMotor motor, int delta)
        {
            CharacterFlightParameters p = motor.flightParameters;
            p.channeledFlightGranterCount += delta;
            motor.flightParameters = p;
        }

        /// <summary>
        /// Reports whether the animator's controller defines the hashed parameter, so callers can
        /// skip setting parameters the model lacks.
        /// </summary>
        internal static bool Has(Animator animator, int hash)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
                return false;
            foreach (var parameter in animator.parameters)
                if (parameter.nameHash == hash)
                    return true;
            return false;
        }
    }
}
