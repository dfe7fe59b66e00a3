/*
 * Finds a named child on the state's model through its ChildLocator, falling back to the model
 * root, or null when there is no model.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Small shared helpers for the combat skills.
    internal static class CombatHelpers
    {
        internal static Transform FindRing(EntityState state) => FindChild(state, "Ring");

        internal static Transform FindChild(EntityState state, string childName)
        {
            var modelLocator = state.outer != null ? state.outer.commonComponents.modelLocator : null;
            var root = modelLocator != null ? modelLocator.modelTransform : null;
            var locator = root != null ? root.GetComponent<ChildLocator>() : null;
            var child = locator != null ? locator.FindChild(childName) : null;
            // A missing child yields the model root rather than null.
            return child != null ? child : root;
        }

    }
}
