// Stand-in for RoR2's CharacterBody (stats from base/level/buffs, timed buffs, body flags, positions, master link) and VehicleSeat.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 2, ImmuneToExecutes = 4, SprintAnyDirection = 8 }

        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public GameObject preferredPodPrefab;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public bool isChampion, isBoss, isElite;
        public Transform aimOriginTransform, coreTransform;

        // Base stats and their growth per level; RecalculateStats turns them into the live stats below.
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseMaxShield;
        public float baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f, sprintingSpeedMultiplier = 1.45f;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public int baseJumpCount = 1;
        /// <summary>
        /// Here level is a plain field that anyone may set; in RoR2 it is a read-only property
        /// driven by the team's experience.
        /// </summary>
        public float level = 1f;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float critMultiplier { get; private set; } = 2f;

        public GameObject masterObject;
        public CharacterMaster master
        {
            get => masterObject != null ? masterObject.GetComponent<CharacterMaster>() : null;
            set => masterObject = value != null ? value.gameObject : null;
        }
        public bool isPlayerControlled => master != null && master.GetComponent<PlayerCharacterMasterController>() != null;
        // Single-player host: the server owns every body.
        public bool hasEffectiveAuthority => NetworkServer.active;
        public VehicleSeat currentVehicle { get; internal set; }

        private bool sprinting;
        public bool isSprinting
        {
            get => sprinting;
            // Sprinting recalculates stats at once here, whereas RoR2 marks the stats dirty and
            // recalculates them on its next fixed update.
            set { if (sprinting == value) return; sprinting = value; RecalculateStats(); }
        }

        private float aimTimer;
        public bool shouldAim => aimTimer > 0f;
        public void SetAimTimer(float duration) => aimTimer = duration;

        private float spreadBloom;
        private const float MaxBloomAngle = 4f, BloomDecayPerSecond = 1.5f;
        public float spreadBloomAngle => spreadBloom * MaxBloomAngle;
        public void AddSpreadBloom(float value) => spreadBloom = Mathf.Clamp01(spreadBloom + value);

        public event Action<GenericSkill> onSkillActivatedAuthority;
        // Called by GenericSkill when it activates.
        public void OnSkillActivated(GenericSkill skill) { if (hasEffectiveAuthority) onSkillActivatedAuthority?.Invoke(skill); }

        private HealthComponent hc; private CharacterMotor cm; private InputBankTest ib; private SkillLocator sl;
        private ModelLocator ml; private TeamComponent tc; private CharacterDirection cd;
        private T Get<T>(ref T c) where T : Component => c != null && c.gameObject == gameObject ? c : (c = GetComponent<T>());
        public HealthComponent healthComponent => Get(ref hc);
        public CharacterMotor characterMotor => Get(ref cm);
        public InputBankTest inputBank => Get(ref ib);
        public SkillLocator skillLocator => Get(ref sl);
        public ModelLocator modelLocator => Get(ref ml);
        public TeamComponent teamComponent => Get(ref tc);
        public CharacterDirection characterDirection => Get(ref cd);

        public HurtBox mainHurtBox
        {
            get
            {
                Transform model = modelLocator != null ? modelLocator.modelTransform : null;
                HurtBoxGroup group = model != null ? model.GetComponent<HurtBoxGroup>() : null;
                return group != null ? group.mainHurtBox : null;
            }
        }

        // The body's capsule (if any) gives its radius and where its feet and centre are.
        public float radius { get { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; } }
        internal float footOffset
        {
            get
            {
                var c = GetComponent<CapsuleCollider>();
                return c != null ? c.height * 0.5f - c.center.y : 0f;
            }
        }
        public Vector3 footPosition => transform.position + Vector3.down * footOffset;
        public Vector3 corePosition
        {
            get
            {
                if (coreTransform != null) return coreTransform.position;
                var c = GetComponent<CapsuleCollider>();
                return c != null ? transform.TransformPoint(c.center) : transform.position + Vector3.up;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform != null ? aimOriginTransform.position : corePosition;

        public bool RollCrit() => Util.CheckRoll(crit, master);

        /// <summary>
        /// Only tokens added through LanguageAPI are known here, with the token or the object's
        /// name as the fallback; RoR2 looks the token up in its Language tables, which include the
        /// game's own text.
        /// </summary>
        public string GetDisplayName()
            => baseNameToken != null && R2API.LanguageAPI.Tokens.TryGetValue(baseNameToken, out var text) ? text : baseNameToken ?? name;

        // Buffs: a count per BuffIndex; timed ones keep a timer each and drop their stack when it runs out.
        private int[] buffs;
        private List<(BuffIndex index, float left)> timedBuffs;
        private int[] Buffs => buffs != null && buffs.Length >= BuffCatalog.buffCount ? buffs : (buffs = Grow(buffs));
        private static int[] Grow(int[] old) { var a = new int[Math.Max(BuffCatalog.buffCount, 1)]; old?.CopyTo(a, 0); return a; }

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < Buffs.Length ? Buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def != null ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);

        public void AddBuff(BuffIndex index)
        {
            BuffDef def = BuffCatalog.GetBuffDef(index);
            if (def == null) return;
            int[] b = Buffs;
            if (def.canStack || b[(int)index] == 0) b[(int)index]++;
            RecalculateStats();
        }
        public void RemoveBuff(BuffIndex index)
        {
            if (GetBuffCount(index) <= 0) return;
            Buffs[(int)index]--;
            RecalculateStats();
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def != null) AddTimedBuff(def.buffIndex, duration); }
        /// <summary>
        /// There is no server check here, unlike RoR2, where AddTimedBuff is server-only and only
        /// logs a warning when called on a client.
        /// </summary>
        public void AddTimedBuff(BuffIndex index, float duration)
        {
            BuffDef def = BuffCatalog.GetBuffDef(index);
            if (def == null) return;
            timedBuffs ??= new List<(BuffIndex, float)>();
            if (!def.canStack)
            {
                // A non-stacking buff just has its timer refreshed to the longer of the two.
                int i = timedBuffs.FindIndex(t => t.index == index);
                if (i >= 0) { timedBuffs[i] = (index, Mathf.Max(timedBuffs[i].left, duration)); return; }
                if (HasBuff(index)) return;
            }
            timedBuffs.Add((index, duration));
            AddBuff(index);
        }
        /// <summary>
        /// This calls AddTimedBuff directly; RoR2 sends the request on to the server when the
        /// caller is not the server.
        /// </summary>
        public void AddTimedBuffAuthority(BuffIndex index, float duration) => AddTimedBuff(index, duration);

        public void RecalculateStats()
        {
            float lv = Mathf.Max(level, 1f) - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            maxShield = baseMaxShield;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            float speed = baseMoveSpeed;
            if (HasBuff(RoR2Content.Buffs.Slow50)) speed *= 0.5f;
            if (HasBuff(RoR2Content.Buffs.Slow)) speed *= 0.6f;
            if (HasBuff(RoR2Content.Buffs.LunarSecondaryRoot)) speed = 0f;
            if (sprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = speed;
            // Health grows along with its maximum (a level-up heals the difference).
            if (healthComponent != null && oldMax > 0f && maxHealth > oldMax && healthComponent.alive) healthComponent.health += maxHealth - oldMax;
        }

        private void Awake()
        {
            buffs = null;
            timedBuffs = null;
            RecalculateStats();
            healthComponent?.InitHealth();
        }

        private void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        private void OnDisable() => instances.Remove(this);

        private void Start()
        {
            RecalculateStats();
            healthComponent?.InitHealth();
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(aimTimer - dt, 0f);
            spreadBloom = Mathf.Max(spreadBloom - BloomDecayPerSecond * dt, 0f);
            if (timedBuffs == null) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.left -= dt;
                if (t.left > 0f) { timedBuffs[i] = t; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.index);
            }
        }
    }

    // A seat a body rides in (the drop pod's): while seated the body is carried along with the seat.
    public class VehicleSeat : MonoBehaviour
    {
        public Transform seatPosition;
        public CharacterBody currentPassengerBody { get; private set; }

        public void AssignPassenger(GameObject passenger)
        {
            var body = passenger != null ? passenger.GetComponent<CharacterBody>() : null;
            if (body == null || currentPassengerBody != null) return;
            currentPassengerBody = body;
            body.currentVehicle = this;
            SnapPassenger();
        }

        public void EjectPassenger()
        {
            if (currentPassengerBody == null) return;
            var body = currentPassengerBody;
            currentPassengerBody = null;
            body.currentVehicle = null;
            if (body.characterMotor != null) body.characterMotor.velocity = Vector3.zero;
        }

        private void SnapPassenger()
        {
            if (currentPassengerBody == null) return;
            Transform seat = seatPosition != null ? seatPosition : transform;
            currentPassengerBody.transform.position = seat.position;
            if (currentPassengerBody.characterMotor != null) currentPassengerBody.characterMotor.velocity = Vector3.zero;
        }

        private void LateUpdate() => SnapPassenger();
        private void FixedUpdate() => SnapPassenger();
        private void OnDestroy() => EjectPassenger();
    }
}
