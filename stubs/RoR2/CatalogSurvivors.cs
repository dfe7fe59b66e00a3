// Stand-in for RoR2's SurvivorDef, SurvivorCatalog and ViewablesCatalog (the survivors offered in the lobby).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public string cachedName;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();

        // Called by R2API's ContentAddition.AddSurvivorDef and by the game's own content. A def needs a
        // registered body; a def or body already listed is refused.
        public static bool Register(SurvivorDef def)
        {
            if (def == null || def.bodyPrefab == null || BodyCatalog.FindBodyIndex(def.bodyPrefab.name) == BodyIndex.None
                || survivors.Any(s => s == def || s.bodyPrefab == def.bodyPrefab)) return false;
            survivors.Add(def);
            return true;
        }

        // The lobby order: by desiredSortPosition, hidden ones left out.
        internal static IEnumerable<SurvivorDef> orderedSurvivorDefs
            => survivors.Where(s => s != null && !s.hidden).OrderBy(s => s.desiredSortPosition);

        internal static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab)
            => bodyPrefab == null ? null : survivors.FirstOrDefault(s => s.bodyPrefab == bodyPrefab);

        internal static void Clear() => survivors.Clear();
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}
