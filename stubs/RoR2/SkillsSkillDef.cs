// Stand-in for RoR2.Skills' SkillDef (what a skill does, its stocks and cooldown) and SkillFamily (a loadout slot's variants).
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool fullRestockOnAssign = true;
        public bool mustKeyPress;
        public bool isCombatSkill = true;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;

        // The state a use of this skill starts; a skill state learns which slot started it.
        internal EntityState InstantiateNextState(GenericSkill slot)
        {
            var type = activationState.stateType;
            if (type == null) return null;
            var state = (EntityState)Activator.CreateInstance(type);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = slot;
            return state;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = Array.Empty<Variant>();

        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
