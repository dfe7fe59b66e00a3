// Stand-in for RoR2's HealthComponent (health, shield, regen, armor, TakeDamage with its events, ignite and root, Heal, death, godMode).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health, shield;
        public bool godMode;
        private bool initialized, dead;
        private float lastHitTime = float.NegativeInfinity;
        public GameObject lastHitAttacker { get; private set; }

        private CharacterBody cachedBody;
        public CharacterBody body => cachedBody != null && cachedBody.gameObject == gameObject ? cachedBody : (cachedBody = GetComponent<CharacterBody>());

        public float fullHealth => body != null ? body.maxHealth : 100f;
        public float fullShield => body != null ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield;
        public bool alive => !dead && health > 0f;
        private const float ShieldRechargeDelay = 7f, SafeFallSpeed = 38f;

        // Full health (and shield) when the body first comes to life.
        internal void InitHealth()
        {
            if (initialized || body == null || body.maxHealth <= 0f) return;
            initialized = true;
            health = fullHealth;
            shield = fullShield;
        }

        private void Awake()
        {
            if (health <= 0f) initialized = false;
            dead = false;
            InitHealth();
        }

        private void FixedUpdate()
        {
            if (!alive || !NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            if (body != null && body.regen > 0f) health = Mathf.Min(health + body.regen * dt, fullHealth);
            if (shield < fullShield && Time.fixedTime - lastHitTime >= ShieldRechargeDelay)
                shield = Mathf.Min(shield + fullShield * 0.5f * dt, fullShield);
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored here, and no healing bonus is applied, whereas
        /// the game's Heal raises the amount for the body's healing-boost items.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || !NetworkServer.active) return;
            if (godMode || (body != null && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)))
            {
                damageInfo.rejected = true;
                return;
            }
            DamageType type = damageInfo.damageType.damageType;
            CharacterBody attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= attackerBody != null ? attackerBody.critMultiplier : 2f;
            float armor = body != null && (type & DamageType.BypassArmor) == 0 ? body.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            amount = Mathf.Max(amount, 0f);

            float combinedBefore = combinedHealth;
            // Damage is taken from shield first and then from health. The game's HealthComponent
            // also keeps a barrier pool that soaks damage before shield, and this stub has none.
            float toShield = Mathf.Min(shield, amount);
            shield -= toShield;
            health -= amount - toShield;
            if ((type & DamageType.NonLethal) != 0 && health < 1f) health = Mathf.Min(1f, combinedBefore);
            lastHitTime = Time.fixedTime;
            lastHitAttacker = damageInfo.attacker;

            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor != null && damageInfo.force != Vector3.zero) motor.ApplyForce(damageInfo.force);
            else if (motor == null && GetComponent<Rigidbody>() is Rigidbody rb && rb != null) rb.velocity += damageInfo.force / Mathf.Max(rb.mass, 1f);

            var report = new DamageReport(damageInfo, this, amount, combinedBefore);
            GetComponent<SetStateOnHurt>()?.OnTakeDamageServer(report);
            if (health > 0f && body != null)
            {
                if (report.damageType.Has(DamageType.IgniteOnHit)) Burn.Ignite(body, damageInfo.attacker);
                if (report.damageType.Has(DamageType.LunarSecondaryRootOnHit)) body.AddTimedBuff(RoR2Content.Buffs.LunarSecondaryRoot, 3f);
            }
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f) Die(report);
        }

        // Kills the body outright (as a master's TrueKill does).
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType, damage = combinedHealth, position = transform.position };
            float before = combinedHealth;
            health = shield = 0f;
            Die(new DamageReport(info, this, before, before));
        }

        private void Die(DamageReport report)
        {
            if (dead) return;
            health = 0f;
            dead = true;
            GlobalEventManager.OnCharacterDeath(report);
            // The corpse stays a moment, then the body goes away.
            Destroy(gameObject, 2f);
        }

        // Landing harder than a safe fall hurts, unless the body ignores fall damage; fall damage never kills.
        internal void TakeFallDamage(float impactSpeed)
        {
            if (body == null || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0 || impactSpeed <= SafeFallSpeed) return;
            float fraction = Mathf.Clamp01((impactSpeed - SafeFallSpeed) / 60f) * 0.6f;
            TakeDamage(new DamageInfo
            {
                attacker = null, damage = fullCombinedHealth * fraction, position = body.footPosition,
                damageType = DamageType.NonLethal | DamageType.FallDamage | DamageType.BypassArmor
            });
        }
    }
}
