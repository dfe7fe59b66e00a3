// Stand-in for RoR2's BodyCatalog, BodyIndex and MasterCatalog (body and master prefabs by index and name).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodies = new List<GameObject>();

        // Called by R2API's ContentAddition.AddBody and by the game's own content; false for null or a taken name.
        public static bool Register(GameObject bodyPrefab)
        {
            // RoR2 fills its body catalog once from content packs when the catalogs start up,
            // while this stub lets a body be added one at a time at any moment.
            if (bodyPrefab == null || FindBodyIndex(bodyPrefab.name) != BodyIndex.None) return false;
            bodies.Add(bodyPrefab);
            return true;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int i = bodies.FindIndex(b => b != null && b.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
            => (int)bodyIndex >= 0 && (int)bodyIndex < bodies.Count ? bodies[(int)bodyIndex] : null;

        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex)
        {
            GameObject prefab = GetBodyPrefab(bodyIndex);
            return prefab != null ? prefab.GetComponents<GenericSkill>() : new GenericSkill[0];
        }

        internal static void Clear() => bodies.Clear();
    }

    public static class MasterCatalog
    {
        private static readonly List<GameObject> masters = new List<GameObject>();

        public static GameObject FindMasterPrefab(string name) => masters.Find(m => m != null && m.name == name);

        internal static void Register(GameObject masterPrefab)
        {
            if (masterPrefab != null && FindMasterPrefab(masterPrefab.name) == null) masters.Add(masterPrefab);
        }

        internal static void Clear() => masters.Clear();
    }
}
