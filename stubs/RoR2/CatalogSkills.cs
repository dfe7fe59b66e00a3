// Stand-in for RoR2's SkillCatalog and EntityStateCatalog (skills, families and states known to the game).
using System;
using System.Collections.Generic;

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        private static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        private static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();


        // Called by R2API's ContentAddition; false for null or one already listed.
        public static bool Register(SkillDef skillDef)
        {
            if (skillDef == null || skillDefs.Contains(skillDef)) return false;
            skillDefs.Add(skillDef);
            return true;
        }

        public static bool Register(SkillFamily skillFamily)
        {
            if (skillFamily == null || skillFamilies.Contains(skillFamily)) return false;
            skillFamilies.Add(skillFamily);
            return true;
        }

        internal static void Clear() { skillDefs.Clear(); skillFamilies.Clear(); }
    }
}

namespace RoR2
{
    public static class EntityStateCatalog
    {
        private static readonly List<Type> stateTypes = new List<Type>();

        public static IReadOnlyList<Type> allStateTypes => stateTypes;

        // Called by R2API's ContentAddition.AddEntityState; only EntityState subclasses that can be made, once each.
        public static bool Register(Type stateType)
        {
            if (stateType == null || stateType.IsAbstract || !typeof(EntityStates.EntityState).IsAssignableFrom(stateType)
                || stateTypes.Contains(stateType)) return false;
            stateTypes.Add(stateType);
            return true;
        }

        internal static void Clear() => stateTypes.Clear();
    }
}
