// Stand-in for RoR2's damage records: DamageInfo, DamageType(+Combo), DamageColorIndex, DamageReport, ProcChainMask, GlobalEventManager, the burn of igniting hits, SetStateOnHurt.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        /// <summary>
        /// These bit values are the stub's own and don't line up with the game's DamageType flags,
        /// so raw numbers can't be carried between them.
        /// </summary>
        Generic = 0, NonLethal = 1, BypassArmor = 2, Stun1s = 4, IgniteOnHit = 8, PoisonOnHit = 16,
        LunarSecondaryRootOnHit = 32, FallDamage = 64, Silent = 128
    }

    public struct DamageTypeCombo
    {
        /// <summary>
        /// Holds only the base flags; RoR2's combo also carries the extended damage type and the
        /// damage source.
        /// </summary>
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
        public bool Has(DamageType type) => (damageType & type) == type && type != 0;
        public override string ToString() => damageType.ToString();
    }

    public enum DamageColorIndex { Default, Bleed, Heal, Item, Fragile, WeakPoint, Poison, CritHeal, DeathMark }

    /// <summary>
    /// Empty here, so nothing records which procs a hit has already set off, unlike RoR2's mask of
    /// proc types.
    /// </summary>
    public struct ProcChainMask
    {
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public readonly DamageTypeCombo damageType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            damageType = damageInfo.damageType;
            attacker = damageInfo.attacker;
            victimBody = victim != null ? victim.body : null;
            attackerBody = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            victimMaster = victimBody != null ? victimBody.master : null;
            attackerMaster = attackerBody != null ? attackerBody.master : null;
            victimTeamIndex = Team(victimBody);
            attackerTeamIndex = Team(attackerBody);
        }

        private static TeamIndex Team(CharacterBody b) => b != null && b.teamComponent != null ? b.teamComponent.teamIndex : TeamIndex.None;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onDeathProcServer;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void OnCharacterDeath(DamageReport report)
        {
            onDeathProcServer?.Invoke(report);
            onCharacterDeathGlobal?.Invoke(report);
        }
    }

    // The burn of an igniting hit: while the body is OnFire it takes a quarter of its igniter's damage every half second.
    internal sealed class Burn : MonoBehaviour
    {
        private const float Tick = 0.5f, Duration = 3f, ShareOfDamage = 0.25f;
        private GameObject attacker;
        private float damage, next;

        internal static void Ignite(CharacterBody body, GameObject attacker)
        {
            Burn burn = body.GetComponent<Burn>();
            if (burn == null) { burn = body.gameObject.AddComponent<Burn>(); burn.next = Tick; }
            CharacterBody from = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            burn.attacker = attacker;
            burn.damage = (from != null ? from.damage : 0f) * ShareOfDamage;
            body.AddTimedBuff(RoR2Content.Buffs.OnFire, Duration);
        }

        private void FixedUpdate()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            if (body == null || !body.HasBuff(RoR2Content.Buffs.OnFire)) { Destroy(this); return; }
            if ((next -= Time.fixedDeltaTime) > 0f) return;
            next += Tick;
            body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, position = body.corePosition, procCoefficient = 0f });
        }
    }

    // Stuns a body when it's hit by a stunning attack (or told to): its state machines drop back to
    // their main states and it can't move or act until the stun wears off.
    [DefaultExecutionOrder(-900)]
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true;
        private float stunLeft;
        internal bool isStunned => stunLeft > 0f;

        public static void SetStunOnObject(GameObject target, float duration)
        {
            var s = target != null ? target.GetComponent<SetStateOnHurt>() : null;
            if (s != null) s.SetStun(duration);
        }

        /// <summary>
        /// RoR2 puts the target machine into a stun state and the idle machines into Idle; this
        /// stub sends them all to their main states and clears movement and skill input every
        /// FixedUpdate until the stun ends.
        /// </summary>
        public void SetStun(float duration)
        {
            if (!canBeStunned || duration <= 0f) return;
            var health = GetComponent<HealthComponent>();
            if (health != null && !health.alive) return;
            stunLeft = Mathf.Max(stunLeft, duration);
            if (targetStateMachine != null) targetStateMachine.SetNextStateToMain();
            foreach (var m in idleStateMachine) if (m != null) m.SetNextStateToMain();
            var motor = GetComponent<CharacterMotor>();
            if (motor != null) motor.moveDirection = Vector3.zero;
        }

        internal void OnTakeDamageServer(DamageReport report)
        {
            // Only Stun1s stuns here; the game's handler also freezes and hit-stuns bodies on
            // heavy hits.
            if (report.damageType.Has(DamageType.Stun1s)) SetStun(1f);
        }

        private void FixedUpdate()
        {
            if (stunLeft <= 0f) return;
            stunLeft = Mathf.Max(stunLeft - Time.fixedDeltaTime, 0f);
            var bank = GetComponent<InputBankTest>();
            if (bank != null) { bank.moveVector = Vector3.zero; bank.skill1.down = bank.skill2.down = bank.skill3.down = bank.skill4.down = false; }
        }
    }
}
