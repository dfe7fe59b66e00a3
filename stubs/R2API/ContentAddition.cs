// Stand-in for R2API's ContentAddition: checks what the mod adds and registers it in the game stand-in's catalogs.
using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        // Each returns false when the content is unfit or the catalog refuses it (e.g. a name already taken).
        public static bool AddBody(GameObject bodyPrefab)
            => bodyPrefab && bodyPrefab.GetComponent<CharacterBody>() && BodyCatalog.Register(bodyPrefab);

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
            => survivorDef && survivorDef.bodyPrefab && SurvivorCatalog.Register(survivorDef);

        public static bool AddSkillDef(SkillDef skillDef) => skillDef && SkillCatalog.Register(skillDef);

        public static bool AddSkillFamily(SkillFamily skillFamily)
            => skillFamily && skillFamily.variants != null && skillFamily.variants.Length > 0 && SkillCatalog.Register(skillFamily);

        // Accepts concrete EntityState types; a type already known stays registered and counts as added.
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType) && !entityStateType.IsAbstract;
            if (!wasAdded) return default;
            EntityStateCatalog.Register(entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
    }
}
