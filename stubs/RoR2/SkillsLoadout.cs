// Stand-in for RoR2's Loadout: the chosen skill variant of each body's skill slots.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public class BodyLoadoutManager
        {
            private readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
                => variants.TryGetValue((bodyIndex, skillSlot), out var v) ? v : 0u;

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
                => variants[(bodyIndex, skillSlot)] = skillVariant;

            // Stand-in hook for spawning: gives each GenericSkill of the body (in component order) its chosen variant.
            public void ApplyTo(GameObject body, BodyIndex bodyIndex)
            {
                var slots = body.GetComponents<GenericSkill>();
                for (int i = 0; i < slots.Length; i++)
                {
                    var family = slots[i].skillFamily;
                    uint v = GetSkillVariant(bodyIndex, i);
                    if (family != null && v < family.variants.Length) slots[i].SetBaseSkill(family.variants[v].skillDef);
                }
            }
        }
    }
}
