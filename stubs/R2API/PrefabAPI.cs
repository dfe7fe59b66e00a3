// Stand-in for R2API's PrefabAPI: clones a prefab into a new, renamed prefab kept out of the scene.
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        private static GameObject holder;

        // The clone lives under an inactive holder, so its behaviours stay asleep until the game
        // instantiates it, and it survives scene changes like any loaded prefab.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPI clones");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject clone = Object.Instantiate(g, holder.transform, false);
            clone.name = nameToSet;
            return clone;
        }
    }
}
