// Stand-in for RoR2's model side of a body: ModelLocator, ChildLocator, CharacterModel, HurtBox, HurtBoxGroup, ModelSkinController, SkinDef, FootstepHandler.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int Count => transformPairs?.Length ?? 0;
        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < Count; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < Count ? transformPairs[childIndex].transform : null;
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        [Serializable]
        public struct LightInfo { public Light light; public Color defaultColor; }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public bool autoPopulateLightInfos = true;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public int invisibilityCount;
        private bool hidden;

        private void Awake()
        {
            hidden = false;
            darkened.Clear();
            darkenedRenderers.Clear();
            if (autoPopulateLightInfos)
            {
                var lights = GetComponentsInChildren<Light>();
                baseLightInfos = new LightInfo[lights.Length];
                for (int i = 0; i < lights.Length; i++) baseLightInfos[i] = new LightInfo { light = lights[i], defaultColor = lights[i].color };
            }
        }

        // A cloaked or invisible body's renderers and lights go dark until it shows again (as they were).
        private readonly List<Behaviour> darkened = new List<Behaviour>();
        private readonly List<Renderer> darkenedRenderers = new List<Renderer>();
        // The overlay laid over the renderers while the body has shield (the game content builds it).
        internal static Material energyShieldMaterial;
        private bool shielded;

        private void LateUpdate()
        {
            // On a change, each renderer that takes overlays gets its own material followed by the overlay.
            bool shield = body != null && body.healthComponent != null && body.healthComponent.shield > 0f && energyShieldMaterial != null;
            if (shield != shielded)
            {
                shielded = shield;
                foreach (var info in baseRendererInfos)
                    if (info.renderer != null && !info.ignoreOverlays)
                        info.renderer.sharedMaterials = shield ? new[] { info.renderer.sharedMaterial, energyShieldMaterial } : new[] { info.renderer.sharedMaterial };
            }
            bool hide = invisibilityCount > 0 || (body != null && body.hasCloakBuff);
            if (hide == hidden) return;
            hidden = hide;
            // While cloaked, the body's renderers and lights are switched off outright, whereas
            // the game keeps a cloaked body drawn with a cloak material.
            if (hide)
            {
                foreach (var info in baseRendererInfos)
                    if (info.renderer != null && info.renderer.enabled) { info.renderer.enabled = false; darkenedRenderers.Add(info.renderer); }
                foreach (var info in baseLightInfos)
                    if (info.light != null && info.light.enabled) { info.light.enabled = false; darkened.Add(info.light); }
                return;
            }
            foreach (var r in darkenedRenderers) if (r != null) r.enabled = true;
            foreach (var l in darkened) if (l != null) l.enabled = true;
            darkenedRenderers.Clear();
            darkened.Clear();
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        private static readonly List<HurtBox> live = new List<HurtBox>();
        internal static readonly ReadOnlyCollection<HurtBox> readOnlyEnabledList = live.AsReadOnly();

        public HealthComponent healthComponent;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex
        {
            get
            {
                var team = healthComponent != null ? healthComponent.GetComponent<TeamComponent>() : null;
                return team != null ? team.teamIndex : TeamIndex.None;
            }
        }

        private void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        private void OnDisable() => live.Remove(this);

        // The hurtbox's solid: its collider when it has one, otherwise a sphere of the body's radius.
        internal Vector3 ClosestPoint(Vector3 point)
        {
            Collider c = collider;
            if (c != null && c.enabled) return c.ClosestPoint(point);
            float r = healthComponent != null && healthComponent.body != null ? healthComponent.body.radius : 0.5f;
            Vector3 d = point - transform.position;
            return d.magnitude <= r ? point : transform.position + d.normalized * r;
        }

        // Distance along a ray at which a sphere of the given radius first touches the hurtbox.
        internal bool Sweep(Vector3 origin, Vector3 direction, float radius, out float distance)
        {
            Collider c = collider;
            Vector3 d = direction.normalized;
            if ((ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius) { distance = 0f; return true; }
            if (c != null && c.enabled) return c.Sweep(origin, d, radius, out distance);
            float r = healthComponent != null && healthComponent.body != null ? healthComponent.body.radius : 0.5f;
            return Collider.RaySphere(origin, d, transform.position, r + radius, out distance);
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();

        // Puts the skin's materials on the given model's own renderers: each found by its path under rootObject.
        public void Apply(GameObject modelObject)
        {
            var infos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                Renderer r = infos[i].renderer;
                if (r != null && rootObject != null && modelObject != null && r.transform.IsChildOf(rootObject.transform))
                {
                    string path = null;
                    for (Transform t = r.transform; t != rootObject.transform; t = t.parent) path = path == null ? t.name : t.name + "/" + path;
                    Transform found = path == null ? modelObject.transform : modelObject.transform.Find(path);
                    r = infos[i].renderer = found != null ? (Renderer)found.GetComponent(r.GetType()) : null;
                }
                if (r == null) continue;
                r.sharedMaterial = infos[i].defaultMaterial;
                r.shadowCastingMode = infos[i].defaultShadowCastingMode;
            }
            var model = modelObject != null ? modelObject.GetComponent<CharacterModel>() : null;
            if (model != null) model.baseRendererInfos = infos;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || skins[skinIndex] == null) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }

        // A body not given a skin by its loadout wears the first one.
        private void Start() { if (currentSkinIndex < 0) ApplySkin(0); }
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString, baseFootliftString, sprintFootstepOverrideString, sprintFootliftOverrideString;
        public bool enableFootstepDust;
        public GameObject footstepDustPrefab;

        private CharacterBody Body() { var m = GetComponent<CharacterModel>(); return m != null ? m.body : null; }

        // A foot plants: its sound (the sprint one while sprinting), and dust at the foot.
        public void Footstep(string childName, GameObject footstepEffect)
        {
            CharacterBody body = Body();
            bool sprint = body != null && body.isSprinting;
            string sound = sprint && !string.IsNullOrEmpty(sprintFootstepOverrideString) ? sprintFootstepOverrideString : baseFootstepString;
            if (!string.IsNullOrEmpty(sound)) Util.PlaySound(sound, body != null ? body.gameObject : gameObject);
            var locator = GetComponent<ChildLocator>();
            Transform foot = locator != null ? locator.FindChild(childName) : null;
            GameObject dust = footstepEffect != null ? footstepEffect : enableFootstepDust ? footstepDustPrefab : null;
            if (foot != null && dust != null) Destroy(Instantiate(dust, foot.position, Quaternion.identity), 2f);
        }
    }
}
