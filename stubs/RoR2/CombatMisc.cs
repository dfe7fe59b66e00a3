// Stand-in for RoR2's LayerIndex, Util, buffs (BuffDef, BuffIndex, BuffCatalog, RoR2Content.Buffs), ShakeEmitter/Wave, DestroyOnTimer, effect components and CharacterAI.BaseAI.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    // The game's layers by name; the numbers come from the physics stand-in's layer table.
    public struct LayerIndex
    {
        public readonly int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        private LayerIndex(string name) => intVal = LayerMask.NameToLayer(name);

        public static readonly LayerIndex world = new LayerIndex("World");
        public static readonly LayerIndex entityPrecise = new LayerIndex("EntityPrecise");

        public static class CommonMasks
        {
            // What bullets collide with: the level and the bodies' hurtboxes.
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public static class Util
    {
        public struct PlayedSound { public string soundString; public GameObject gameObject; public float time; public uint id; }
        // Stand-in only: every sound event posted, in order (the host and tests read it).
        public static readonly List<PlayedSound> playedSounds = new List<PlayedSound>();
        private static uint nextSoundId;

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            // No Wwise event is posted, unlike the game, which returns the playing id from the
            // sound engine; here the id is a counter that starts at 1, and once the record passes
            // 4096 entries the oldest 1024 are dropped.
            uint id = ++nextSoundId;
            playedSounds.Add(new PlayedSound { soundString = soundString, gameObject = gameObject, time = Time.time, id = id });
            if (playedSounds.Count > 4096) playedSounds.RemoveRange(0, 1024);
            return id;
        }

        // A raycast that skips the colliders belonging to the given body (its own hurtboxes and children).
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (found && hit.distance >= hitInfo.distance) continue;
                if (bodyObject != null && hit.collider != null)
                {
                    HurtBox hb = hit.collider.GetComponent<HurtBox>();
                    if ((hb != null && hb.healthComponent != null && hb.healthComponent.gameObject == bodyObject)
                        || hit.collider.transform.IsChildOf(bodyObject.transform)) continue;
                }
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// The master argument is ignored in this stub, so luck never rerolls the chance, unlike
        /// the game, which applies the master's luck to the roll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null)
            => percentChance > 0f && (percentChance >= 100f || Random.Range(0f, 100f) < percentChance);
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack, isDebuff;
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        // Gives a buff its index (the game's content packs do this at load).
        internal static BuffDef Register(BuffDef def)
        {
            if (def.buffIndex == BuffIndex.None) { def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); }
            return def;
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            private static BuffDef Make(string name, bool debuff)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = debuff;
                return BuffCatalog.Register(def);
            }
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false);
            public static readonly BuffDef Slow = Make("bdSlow", true);
            public static readonly BuffDef Slow50 = Make("bdSlow50", true);
            public static readonly BuffDef Cloak = Make("bdCloak", false);
            // Set by igniting hits (the burn ticks while it lasts) and by rooting hits (no walking while it lasts).
            public static readonly BuffDef OnFire = Make("bdOnFire", true);
            public static readonly BuffDef LunarSecondaryRoot = Make("bdLunarSecondaryRoot", true);
        }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
    }

    // A camera shake source: keeps its wave, duration and radius (no camera is shaken here); gone after its duration.
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay = true;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.amplitudeTimeDecay = amplitudeTimeDecay;
            Destroy(go, duration);
            return s;
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;
        private void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }

    // The game's effect bookkeeping on effect prefabs (pooling and lifetime); nothing in the stand-in reads it.
    public class EffectComponent : MonoBehaviour { }
    public class EffectManagerHelper : MonoBehaviour { }
}

namespace RoR2.CharacterAI
{
    // A master's AI: keeps an enemy (the nearest live body of another team), walks its body toward it and attacks in reach.
    [DefaultExecutionOrder(-950)]
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public HurtBox bestHurtBox;
            public CharacterBody characterBody => gameObject != null ? gameObject.GetComponent<CharacterBody>() : null;
        }

        public Target currentEnemy = new Target();
        public float enemyAttention;
        private const float fullVision = 60f, attackRange = 4f, stopRange = 2.5f;

        private void Awake() => currentEnemy = new Target();

        // A switched-off AI lets go of its body's controls.
        private void OnDisable()
        {
            CharacterMaster master = GetComponent<CharacterMaster>();
            InputBankTest bank = master != null && master.GetBody() != null ? master.GetBody().inputBank : null;
            if (bank == null) return;
            bank.moveVector = Vector3.zero;
            bank.skill1.PushState(false);
        }

        /// <summary>
        /// Unlike the game's BaseAI, which picks its actions from AISkillDriver components, this
        /// stub only walks toward the enemy until within 2.5 units and holds the primary skill
        /// within 4. Attention counts down each tick, and a nearer enemy is looked for only once it
        /// reaches zero or the current one has died.
        /// </summary>
        private void FixedUpdate()
        {
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master != null ? master.GetBody() : null;
            if (body == null || body.inputBank == null || body.healthComponent == null || !body.healthComponent.alive) return;
            InputBankTest bank = body.inputBank;
            enemyAttention = Mathf.Max(enemyAttention - Time.fixedDeltaTime, 0f);
            CharacterBody enemy = currentEnemy.characterBody;
            if (enemy == null || enemy.healthComponent == null || !enemy.healthComponent.alive) { enemy = null; currentEnemy.gameObject = null; }
            if (enemy == null || enemyAttention <= 0f) enemy = FindEnemy(body) ?? enemy;
            if (enemy != null && enemy.gameObject != currentEnemy.gameObject) { currentEnemy.gameObject = enemy.gameObject; currentEnemy.bestHurtBox = enemy.mainHurtBox; }
            if (enemy == null) { bank.moveVector = Vector3.zero; bank.skill1.PushState(false); return; }

            Vector3 to = enemy.corePosition - body.corePosition;
            Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
            bank.aimDirection = to;
            bank.moveVector = flat.magnitude > stopRange ? flat.normalized : Vector3.zero;
            bank.skill1.PushState(to.magnitude <= attackRange);
        }

        private CharacterBody FindEnemy(CharacterBody self)
        {
            TeamIndex team = self.teamComponent != null ? self.teamComponent.teamIndex : TeamIndex.None;
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            CharacterBody best = null;
            float bestDistance = fullVision;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (b == null || b == self || b.teamComponent == null || !enemies.HasTeam(b.teamComponent.teamIndex)) continue;
                if (b.healthComponent == null || !b.healthComponent.alive) continue;
                float d = (b.corePosition - self.corePosition).magnitude;
                if (d < bestDistance) { best = b; bestDistance = d; }
            }
            return best;
        }
    }
}
