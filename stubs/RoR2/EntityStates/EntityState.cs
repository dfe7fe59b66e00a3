// Stand-in for RoR2's EntityStates: the state base classes, Idle, serializable state types and interrupt priorities.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    // Ordered: a state can be interrupted by a priority at or above its minimum.
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        /// <summary>
        /// Unity's serializer does not save a System.Type field, so in this stub the state type
        /// lives only in memory and is lost if the struct is written into an asset; RoR2's own
        /// struct keeps the type's name as a string and resolves it when read.
        /// </summary>
        [SerializeField] private Type _stateType;
        public SerializableEntityStateType(Type stateType)
        {
            if (stateType != null && !typeof(EntityState).IsAssignableFrom(stateType))
                throw new ArgumentException(stateType + " is not an EntityState.");
            _stateType = stateType;
        }
        public Type stateType => _stateType;
        public override string ToString() => _stateType?.FullName ?? "(none)";
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float age { get; set; }
        protected float fixedAge { get; set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        protected InputBankTest inputBank => outer.commonComponents.inputBank;
        protected HealthComponent healthComponent => outer.commonComponents.healthComponent;
        protected SkillLocator skillLocator => outer.commonComponents.skillLocator;
        protected ModelLocator modelLocator => outer.commonComponents.modelLocator;
        protected TeamComponent teamComponent => outer.commonComponents.teamComponent;
        // Single-player host: the body's effective authority decides; objects without a body are ours.
        protected bool isAuthority => characterBody == null || characterBody.hasEffectiveAuthority;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += GetDeltaTime(); }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected float GetDeltaTime() => Time.fixedDeltaTime;
        protected TeamIndex GetTeam() => teamComponent != null ? teamComponent.teamIndex : TeamIndex.None;

        protected Transform GetModelTransform() => modelLocator != null ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m != null ? m.GetComponent<Animator>() : null; }

        protected Ray GetAimRay() => inputBank != null ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        // Turns the body to the aim for a while: the body's aim timer keeps the main state facing the aim.
        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection != null)
            {
                Vector3 flat = Vector3.ProjectOnPlane(aimRay.direction, Vector3.up);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    characterDirection.moveVector = flat.normalized;
                    if (snap) characterDirection.forward = flat.normalized;
                }
            }
            if (characterBody != null) characterBody.SetAimTimer(duration);
        }

        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var animator = GetModelAnimator();
            if (animator != null) animator.Play(animationStateName, animator.GetLayerIndex(layerName));
        }
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            var animator = GetModelAnimator();
            if (animator == null) return;
            if (duration > 0f) animator.SetFloat(playbackRateParam, 1f / duration);
            int layer = animator.GetLayerIndex(layerName);
            if (transition > 0f) animator.CrossFadeInFixedTime(animationStateName, transition, layer);
            else animator.Play(animationStateName, layer);
        }
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (animator != null) animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            var animator = GetModelAnimator();
            if (animator == null) return;
            if (duration > 0f) animator.SetFloat(playbackRateParam, 1f / duration);
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, animator.GetLayerIndex(layerName));
        }
    }

    // A state that only waits; the usual main state of a weapon machine.
    public class Idle : EntityState { }

    // Snapshots the body's stats on entry.
    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody == null) return;
            damageStat = characterBody.damage;
            attackSpeedStat = characterBody.attackSpeed;
            critStat = characterBody.crit;
            moveSpeedStat = characterBody.moveSpeed;
        }

        /// <summary>
        /// This stub rolls a plain percentage against critStat, with no luck. The game's roll also
        /// takes luck from the body's master.
        /// </summary>
        protected bool RollCrit() => critStat > 0f && UnityEngine.Random.Range(0f, 100f) < critStat;
    }

    // A state started by a skill; knows the slot that started it and reads that slot's button.
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        protected bool IsKeyDownAuthority()
        {
            if (skillLocator == null || inputBank == null || activatorSkillSlot == null) return false;
            if (activatorSkillSlot == skillLocator.primary) return inputBank.skill1.down;
            if (activatorSkillSlot == skillLocator.secondary) return inputBank.skill2.down;
            if (activatorSkillSlot == skillLocator.utility) return inputBank.skill3.down;
            if (activatorSkillSlot == skillLocator.special) return inputBank.skill4.down;
            return false;
        }
    }
}
