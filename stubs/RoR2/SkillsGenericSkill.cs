// Stand-in for RoR2's GenericSkill (a body's skill slot: stocks, cooldown, overrides, activation) and SkillLocator.
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        // Higher wins; among equals the latest override wins.
        public enum SkillOverridePriority { Contextual = 3, Replacement = 4 }

        public string skillName;
        public string loadoutTitleToken;
        public bool hideInCharacterSelect;
        [SerializeField] private SkillFamily _skillFamily;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public int stock { get; set; }
        public int maxStock { get; private set; }
        public float rechargeStopwatch { get; private set; }
        /// <summary>
        /// The interval here is the skill's base recharge interval alone, floored at zero, while
        /// the game's GenericSkill also applies the body's cooldown scale and flat cooldown
        /// reduction to it.
        /// </summary>
        public float finalRechargeInterval => skillDef != null ? Mathf.Max(0f, skillDef.baseRechargeInterval) : 0f;
        public bool mustKeyPress => skillDef != null && skillDef.mustKeyPress;

        private List<(object source, SkillDef def, SkillOverridePriority priority)> overrides;
        private EntityStates.EntityState launchedState;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            overrides = new List<(object, SkillDef, SkillOverridePriority)>();
            var variants = _skillFamily != null ? _skillFamily.variants : null;
            baseSkill = variants != null && variants.Length > 0 ? variants[0].skillDef : null;
            skillDef = null;
            Refresh();
        }

        private void FixedUpdate()
        {
            RunRecharge(Time.fixedDeltaTime);
            // Sprinting ends a running state of a skill that sprinting cancels.
            if (skillDef != null && skillDef.canceledFromSprinting && characterBody != null && characterBody.isSprinting
                && launchedState != null && stateMachine != null && stateMachine.state == launchedState)
            {
                launchedState = null;
                stateMachine.SetNextStateToMain();
            }
        }

        // Stand-in hook (the loadout's choice for this slot): the skill used when no override applies.
        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides == null) overrides = new List<(object, SkillDef, SkillOverridePriority)>();
            if (overrides.Contains((source, skillDef, priority))) return;
            overrides.Add((source, skillDef, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides == null || !overrides.Remove((source, skillDef, priority))) return;
            Refresh();
        }

        private void Refresh()
        {
            SkillDef target = baseSkill;
            int best = int.MinValue;
            if (overrides != null)
                foreach (var o in overrides)
                    if ((int)o.priority >= best) { best = (int)o.priority; target = o.def; }
            if (target == skillDef && target != null) return;
            skillDef = target;
            launchedState = null;
            stateMachine = null;
            FindStateMachine();
            maxStock = skillDef != null ? skillDef.baseMaxStock : 0;
            rechargeStopwatch = 0f;
            stock = skillDef == null ? 0 : skillDef.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
        }

        private EntityStateMachine FindStateMachine()
        {
            if (stateMachine == null && skillDef != null)
                stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            return stateMachine;
        }

        // Recharges rechargeStock per interval while below maxStock; with beginSkillCooldownOnSkillEnd it waits for the skill's state to end.
        public void RunRecharge(float dt)
        {
            if (skillDef == null || stock >= maxStock || skillDef.rechargeStock <= 0)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (skillDef.beginSkillCooldownOnSkillEnd && launchedState != null && stateMachine != null
                && (stateMachine.state == launchedState || stateMachine.nextState == launchedState))
                return;
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            while (stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
                rechargeStopwatch = interval > 0f ? rechargeStopwatch - interval : 0f;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }

        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);

        public bool IsReady() => skillDef != null && stock >= skillDef.requiredStock;

        public bool CanExecute()
        {
            if (!IsReady() || skillDef.activationState.stateType == null) return false;
            var machine = FindStateMachine();
            return machine != null && !machine.HasPendingState() && machine.CanInterruptState(skillDef.interruptPriority);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        // Starts the skill's state on its machine, spends the stock and tells the body.
        private void OnExecute()
        {
            var next = skillDef.InstantiateNextState(this);
            if (!stateMachine.SetInterruptState(next, skillDef.interruptPriority)) return;
            launchedState = next;
            if (skillDef.cancelSprintingOnActivation && characterBody != null) characterBody.isSprinting = false;
            stock -= skillDef.stockToConsume;
            if (characterBody != null) characterBody.OnSkillActivated(this);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill FindSkill(string skillName)
        {
            foreach (var skill in GetComponents<GenericSkill>())
                if (skill.skillName == skillName) return skill;
            return null;
        }
    }
}
