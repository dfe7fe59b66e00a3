// Stand-in for RoR2.UI's CharacterSelectController and SurvivorIconController: survivor icons, Overview/Skills tabs with loadout rows, the pick.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        private SurvivorDef currentSurvivorDef;
        private EventSystem eventSystem;
        private bool showingSkills;
        private GameObject loadoutPanel;
        private SurvivorDef panelSurvivor;
        private bool panelStale;

        private void Awake()
        {
            eventSystem = FindObjectOfType<EventSystem>();
            // A row of icons along the bottom of the screen, 80 px each, in the catalog's order.
            int i = 0;
            foreach (SurvivorDef def in SurvivorCatalog.orderedSurvivorDefs)
            {
                GameObject icon = Element(transform, "SurvivorIcon" + (def.cachedName ?? def.bodyPrefab.name),
                    new Rect(20f + 90f * i++, 20f, 80f, 80f), null);
                icon.AddComponent<SurvivorIconController>().survivorDef = def;
                icon.GetComponent<HGButton>().onClick.AddListener(() =>
                    LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex(def.bodyPrefab.name)));
            }
            Element(transform, "OverviewTab", new Rect(20f, Screen.height - 60f, 120f, 40f), "Overview")
                .GetComponent<HGButton>().onClick.AddListener(() => showingSkills = false);
            Element(transform, "SkillsTab", new Rect(150f, Screen.height - 60f, 120f, 40f), "Skills")
                .GetComponent<HGButton>().onClick.AddListener(() => showingSkills = true);
        }

        private void OnEnable()
        {
            UserProfile profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
            if (profile != null) profile.onLoadoutChanged += MarkStale;
        }

        private void OnDisable()
        {
            UserProfile profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
            if (profile != null) profile.onLoadoutChanged -= MarkStale;
        }

        private void MarkStale() => panelStale = true;

        // A clickable element: an image over the given screen area, a button and, with a label, its text.
        private static GameObject Element(Transform parent, string name, Rect area, string label)
        {
            var element = new GameObject(name, typeof(Image), typeof(HGButton));
            element.transform.SetParent(parent, false);
            element.GetComponent<Image>().screenRect = area;
            if (label != null) Text(element.transform, label);
            return element;
        }

        private static void Text(Transform parent, string text)
        {
            var label = new GameObject("Label", typeof(TextMeshProUGUI));
            label.transform.SetParent(parent, false);
            label.GetComponent<TextMeshProUGUI>().text = text;
            label.GetComponent<TextMeshProUGUI>().raycastTarget = false;
        }

        private static string Token(string token)
            => token != null && R2API.LanguageAPI.Tokens.TryGetValue(token, out string text) ? text : token;

        private void Update()
        {
            NetworkUser user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            currentSurvivorDef = user != null
                ? SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(user.bodyIndexPreference)) : null;
            SurvivorDef wanted = showingSkills ? currentSurvivorDef : null;
            if (wanted == panelSurvivor && !panelStale) return;
            panelSurvivor = wanted;
            panelStale = false;
            if (loadoutPanel != null) Destroy(loadoutPanel);
            loadoutPanel = wanted != null ? LoadoutPanel(wanted) : null;
        }

        // One row per skill slot shown in character select: its title and a button per variant, the chosen one marked.
        private GameObject LoadoutPanel(SurvivorDef survivor)
        {
            var panel = new GameObject("LoadoutPanel");
            panel.transform.SetParent(transform, false);
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(survivor.bodyPrefab.name);
            UserProfile profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            int row = 0;
            for (int slot = 0; slot < slots.Length; slot++)
            {
                if (slots[slot].hideInCharacterSelect || slots[slot].skillFamily == null) continue;
                float y = Screen.height - 120f - 60f * row++;
                var rowObject = new GameObject("Row" + slots[slot].skillName);
                rowObject.transform.SetParent(panel.transform, false);
                Text(rowObject.transform, Token(slots[slot].loadoutTitleToken) ?? slots[slot].skillName);
                uint chosen = profile != null ? profile.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slot) : 0u;
                var variants = slots[slot].skillFamily.variants;
                for (int v = 0; v < variants.Length; v++)
                {
                    string name = Token(variants[v].skillDef != null ? variants[v].skillDef.skillNameToken : null);
                    int slotIndex = slot;
                    uint variant = (uint)v;
                    Element(rowObject.transform, "Variant" + v, new Rect(200f + 130f * v, y, 120f, 50f), v == chosen ? "[" + name + "]" : name)
                        .GetComponent<HGButton>().onClick.AddListener(() =>
                        {
                            if (profile == null) return;
                            profile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, slotIndex, variant);
                            profile.OnLoadoutChanged();
                        });
                }
            }
            return panel;
        }
    }
}
