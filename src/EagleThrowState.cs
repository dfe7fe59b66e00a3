/*
 * Plays a short overhand throw and spawns the beacon on each instance that runs the state. Strike,
 * origin, velocity and seed are serialized so remote copies build the same beacon. Only the
 * authority spends a use and ring power, and it returns to main after 0.38 s.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace HalJordanRoR2
{
    // One overhand toss of the beacon; spends a use of the armed strike.
    internal sealed class EagleThrowState : BaseState
    {
        private const float Duration = 0.38f;
        internal EagleStrike Strike;
        internal Vector3 Origin;
        internal Vector3 Velocity;
        internal int Seed;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("Gesture, Override", "ThrowGrenade");
            StartAimMode(1f, false);
            EagleBeacon.Spawn(characterBody, isAuthority, Strike, Origin, Velocity, Seed);
            if (!isAuthority)
            {
                return;
            }
            // Authority-only, so a use and the power cost are deducted once rather than on every
            // copy.
            GetComponent<EagleOne>()?.Spend(Strike);
            GetComponent<RingPowerController>()?.SpendPower(EagleStratagems.CallCost);
            if (characterBody.isPlayerControlled)
            {
                RingAudio.PlaySwing();
                HalVoice.Attack(0.6f);
            }
            HalAutoTest.Trace("eagle beacon thrown: " + EagleStratagems.Get(Strike).Name);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // 0.228 s is 60% of Duration; before it, only PrioritySkill or higher can interrupt.
            return fixedAge < 0.228f ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Fields are read back in the same order; the strike is sent as a byte, so its values
            // must fit 0 to 255.
            writer.Write((byte)Strike);
            writer.Write(Origin);
            writer.Write(Velocity);
            writer.Write(Seed);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Strike = (EagleStrike)reader.ReadByte();
            Origin = reader.ReadVector3();
            Velocity = reader.ReadVector3();
            Seed = reader.ReadInt32();
        }
    }
}
