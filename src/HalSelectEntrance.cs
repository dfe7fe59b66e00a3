/*
 * Builds green copies of two game effects for the character-select screen and plays them when the
 * model appears. Load fetches each prefab through Addressables and Clone turns it into a
 * recoloured, non-lasting copy, which Tame or Shrink then cuts down to select-screen size.
 * HalSelectDisplay runs a short timeline on unscaled time: at LandTime it spawns both effects,
 * bursts, a flash light and, for the local picker, sounds and voice. Afterwards it drives a flare
 * light on the ring hand. Load must run first, because a null Blast or Smoke makes Play return
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace HalJordanRoR2
{
    // Hal's character-select entrance effects: Acrid's display spawn blast and
    // Bandit's smoke bomb, cloned from the game's own prefabs and recoloured
    // into the ring's green.
    internal static class SelectEntranceFx
    {
        private const float BlastScale = 0.2f;  // scale of the spawn and loop effects
        /// <summary>
        /// Applied only to particle systems whose parent is CrocoLeapExplosion, as start-speed and
        /// start-size multipliers.
        /// </summary>
        private const float BlastSpeed = 0.4f;
        private const float BlastSize = 0.5f;
        /// <summary>
        /// A cap on each renderer's maximum particle size, as a share of the screen. Mathf.Min
        /// means a cap already lower is kept.
        /// </summary>
        private const float MaxScreenSize = 0.12f;
        private const float SmokeScale = 0.25f;  // Bandit's smoke, small enough for a character select
        private const float MaxSmokeScreenSize = 0.3f;   // Any puff up to this share of the screen

        /// <summary>
        /// Stays null if loading fails; Play and HalSelectDisplay accept that.
        /// </summary>
        internal static GameObject Blast { get; private set; }
        internal static GameObject Smoke { get; private set; }

        internal static void Load()
        {
            // The blast: Acrid's display spawn effect, recoloured green.
            Blast = Clone("RoR2/Base/Croco/CrocoDisplaySpawnEffect.prefab", "HalEntranceBlast");
            // Taming has its own try, so an error in it still leaves Blast set, untamed or
            // part-tamed, and the smoke is still loaded.
            try
            {
                if (Blast != null)
                {
                    Tame(Blast);
                }
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogWarning($"Character select entrance: could not tame Acrid's splash: {e}");
            }
            // Bandit's smoke bomb, recoloured and scaled down.
            Smoke = Clone("RoR2/Base/Bandit2/Bandit2SmokeBomb.prefab", "HalEntranceSmoke");
            try
            {
                if (Smoke != null)
                {
                    Shrink(Smoke, SmokeScale);
                }
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogWarning($"Character select entrance: could not shrink Bandit's smoke: {e}");
            }
            Plugin.ModLogger.LogInfo($"Character select entrance: blast={Blast != null}, smoke={Smoke != null}.");
        }

        // Smaller and slower, without the floor mesh and the billboard, and no
        // particle larger than a small share of the screen.
        private static void Tame(GameObject blast)
        {
            // The list is a snapshot taken before the loop destroys objects, so the hierarchy can
            // change while it is walked.
            foreach (Transform t in blast.GetComponentsInChildren<Transform>(true).ToList())
            {
                if (t.name == "SpawnFX" || t.name == "LoopFX")
                {
                    // Scaling these transforms scales everything beneath them too, with BlastScale
                    // 0.2 leaving a fifth of the size.
                    t.localScale *= BlastScale;
                }
                else if (t.name == "FloorMesh" || t.name == "Billboard, Directional")
                {
                    // DestroyImmediate removes the objects at once, so the particle and decal
                    // passes below no longer find anything under them, as a deferred Destroy would
                    // leave them in place until frame end.
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            foreach (ParticleSystem ps in blast.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.transform.parent != null && ps.transform.parent.name == "CrocoLeapExplosion")
                {
                    var main = ps.main;
                    main.startSpeedMultiplier *= BlastSpeed;
                    main.startSizeMultiplier *= BlastSize;
                }
                var r = ps.GetComponent<ParticleSystemRenderer>();
                r.maxParticleSize = Mathf.Min(r.maxParticleSize, MaxScreenSize);
            }
            // Acrid's decals get green copies of their materials.
            foreach (Component d in blast.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "Decal"))
            {
                // The decal is matched by type name, and its Material fields are found by
                // reflection, public or not. The code needs no compile-time reference to that
                // type.
                foreach (var f in d.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(f => f.FieldType == typeof(Material)))
                {
                    var m = f.GetValue(d) as Material;
                    if (m == null)
                    {
                        continue;
                    }
                    // The copy is recoloured and written back into the field, so the game's own
                    // material, shared with the real Acrid effect, stays unchanged.
                    var clone = new Material(m) { name = m.name + "Lantern" };
                    foreach (string prop in new[] { "_Color", "_TintColor" })
                    {
                        if (clone.HasProperty(prop))
                        {
                            // Only RGB is replaced; the original alpha is kept, so the decal's
                            // transparency is the same.
                            clone.SetColor(prop, new Color(0.1f, 0.85f, 0.25f, clone.GetColor(prop).a));
                        }
                    }
                    f.SetValue(d, clone);
                    Plugin.ModLogger.LogInfo($"Character select entrance: puddle {m.name} ({m.shader.name}) turned Lantern green.");
                }
            }
        }

        // Bandit's smoke bomb, only smaller: the very same particles, lights
        // and shake - scaling, not imitation.
        private static void Shrink(GameObject root, float scale)
        {
            // With SmokeScale 0.25, the root becomes a quarter of its size.
            root.transform.localScale *= scale;
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling makes each particle system follow the root's reduced scale,
                // not just its own transform.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                {
                    // Particles simulated in world space move free of the transform's scale, so
                    // their start speed is cut by the same factor.
                    main.startSpeedMultiplier *= scale;
                }
                var r = ps.GetComponent<ParticleSystemRenderer>();
                r.maxParticleSize = Mathf.Min(r.maxParticleSize, MaxSmokeScreenSize);
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                // Light range shrinks by the square root: for a scale of 0.25 the range halves
                // instead of dropping to a quarter.
                l.range *= Mathf.Sqrt(scale);
            }
            foreach (ShakeEmitter s in root.GetComponentsInChildren<ShakeEmitter>(true))
            {
                s.radius *= scale;
            }
            // Puffs too close together merge into one white blob: less light per
            // puff where they stack, and the dark green shows through again.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                Color c = main.startColor.color;
                // White (1, 1, 1, a) becomes (0.45, 0.45, 0.45, a). Whatever start-colour mode the
                // system had is replaced by this one constant colour.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r * 0.45f, c.g * 0.45f, c.b * 0.45f, c.a));
            }
            // Tinted materials get a deep green tint, keeping their alpha.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // The sharedMaterials getter returns an array copy, so the edited array must be
                // assigned back, as done after the loop.
                Material[] shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] != null && shared[i].HasProperty("_TintColor"))
                    {
                        float alpha = shared[i].GetColor("_TintColor").a;
                        // The copy changes this effect alone, not the game's original smoke
                        // material.
                        shared[i] = new Material(shared[i]) { name = shared[i].name + "Deep" };
                        shared[i].SetColor("_TintColor", new Color(0.05f, 0.5f, 0.14f, alpha));
                    }
                }
                r.sharedMaterials = shared;
            }
        }

        // A remap ramp from black to Lantern green on every material that has one.
        private static void Deepen(GameObject root)
        {
            // One ramp texture per call, shared by every matching material under this root. Its
            // four keys run from black at 0 through dark green at 0.35 and Lantern green at 0.7 to
            // pale green at 1.
            Texture2D ramp = FreeflowAura.RampTexture(
                root.name + "Ramp",
                new[]
                {
                    new GradientColorKey(new Color(0.00f, 0.00f, 0.00f), 0.0f),
                    new GradientColorKey(new Color(0.02f, 0.30f, 0.08f), 0.35f),
                    new GradientColorKey(new Color(0.08f, 0.75f, 0.22f), 0.7f),
                    new GradientColorKey(new Color(0.35f, 1.00f, 0.45f), 1.0f),
                });
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] != null && shared[i].HasProperty("_RemapTex"))
                    {
                        // Copied before the ramp is set, so the source prefab's material keeps its
                        // own ramp.
                        shared[i] = new Material(shared[i]) { name = shared[i].name + "Entrance" };
                        shared[i].SetTexture("_RemapTex", ramp);
                    }
                }
                r.sharedMaterials = shared;
            }
        }

        // An instance of the prefab, removed after eight seconds.
        internal static GameObject Play(GameObject prefab, Vector3 position)
        {
            if (prefab == null)
            {
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            // Clone strips the effect's own timers, so this eight-second destroy is what removes
            // each instance.
            UnityEngine.Object.Destroy(instance, 8f);
            return instance;
        }

        private static GameObject Clone(string key, string name)
        {
            try
            {
                // WaitForCompletion blocks until the asset is loaded, so Load finishes with both
                // prefabs ready or null.
                AsyncOperationHandle<GameObject> op = Addressables.LoadAssetAsync<GameObject>(key);
                GameObject res = op.WaitForCompletion();
                if (res == null)
                {
                    return null;
                }
                // The false leaves the clone unregistered with the network, since it only plays
                // locally on the select screen.
                GameObject instance = PrefabAPI.InstantiateClone(res, name, false);
                // Recoloured green, without the game's effect lifetime components.
                GreenLanternPod.Recolor(instance);
                Deepen(instance);
                // Any component missing from the prefab comes back null and is skipped below.
                foreach (Component c in new Component[] {
                    instance.GetComponent<EffectManagerHelper>(),
                    instance.GetComponent<EffectComponent>(),
                    instance.GetComponent<DestroyOnTimer>(),
                })
                {
                    if (c != null)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }
                return instance;
            }
            catch (Exception e)
            {
                // Any failure while loading or recolouring gives a null prefab and only a warning
                // with the exception message.
                Plugin.ModLogger.LogWarning($"Character select entrance could not load {key}: {e.Message}");
                return null;
            }
        }
    }

    // Character-select display: the blast and the smoke land a moment after
    // the model appears, then the ring hand flares for a few seconds.
    internal sealed class HalSelectDisplay : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time until which the theme is to be ducked under the appear line. It is set in
        /// Land and cleared when this display is destroyed with that line started.
        /// </summary>
        internal static float ThemeDuckUntil { get; private set; }

        /// <summary>
        /// Seconds of unscaled age: the effects land at 0.32, and the flare rises from 1.42 to 1.7,
        /// holds until 2.97 and is gone at 3.37.
        /// </summary>
        private const float LandTime = 0.32f;
        private const float PoseStart = 0.92f;
        private const float FlareIn = 1.42f;
        private const float FlarePeak = 1.7f;
        private const float FlareOut = 2.97f;
        private const float FlareGone = 3.37f;
        private const float FlareIntensity = 5f;

        /// <summary>
        /// May hold nulls, as Play returns null for a prefab that failed to load.
        /// </summary>
        private readonly List<GameObject> effects = new List<GameObject>();
        private bool landed;
        private Light impactLight;
        private Light flare;
        private float age;
        /// <summary>
        /// -1 means no line was started; a handle of 0 or more comes from RingAudio.PlayNamedVoice.
        /// </summary>
        private int appearVoice = -1;
        private int introVoice = -1;

        /// <summary>
        /// Leaving the screen mid-entrance removes the effects at once instead of waiting out their
        /// eight seconds, and cuts any voice line.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject e in effects)
            {
                if (e != null)
                {
                    UnityEngine.Object.Destroy(e);
                }
            }
            if (appearVoice >= 0)
            {
                RingAudio.StopVoice(appearVoice);
                ThemeDuckUntil = 0f;
            }
            RingAudio.StopVoice(introVoice);
        }

        private void Start()
        {
            // The finger is preferred, with the hand as a fallback. If neither is found there is
            // no flare, and Update stops after the landing light.
            Transform hand = Find(transform, "Bip001 R Finger2") ?? Find(transform, "Bip001 R Hand");
            if (hand == null)
            {
                return;
            }
            GameObject g = new GameObject("RingFlare");
            // False keeps the light at the hand's own origin, so it follows the ring as the model
            // animates.
            g.transform.SetParent(hand, false);
            flare = g.AddComponent<Light>();
            flare.type = LightType.Point;
            flare.color = new Color(0.30f, 1.00f, 0.40f);
            flare.range = 2.2f;
            flare.intensity = 0f;
            flare.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Unscaled time keeps the timeline running even when the game's time scale is zero.
            age += Time.unscaledDeltaTime;
            if (!landed && age >= LandTime)
            {
                landed = true;
                Land();
            }
            if (impactLight != null)
            {
                // Fades linearly from 14 at landing to 0 over 0.6 seconds: at age 0.62 it is 14 ×
                // 0.5 = 7, and Max holds it at 0 afterwards.
                impactLight.intensity = Mathf.Max(0f, 14f * (1f - (age - LandTime) / 0.60f));
            }
            if (flare == null)
            {
                return;
            }
            // Dark, flare, hold, and out again - flicker while the ring is on.
            float level;
            if (age < FlareIn || age > FlareGone)
            {
                level = 0f;
            }
            else if (age < FlarePeak)
            {
                // Eases from 0 to 1 over the 0.28 seconds between FlareIn and FlarePeak.
                level = Mathf.SmoothStep(0f, 1f, (age - FlareIn) / (FlarePeak - FlareIn));
            }
            else if (age < FlareOut)
            {
                // Starts at 1 at the peak and settles toward 0.75; the sine adds a ±0.05 flicker.
                // At 2.97 the decay term is about 0.25 × e^-3.81, roughly 0.005.
                level = 0.75f + 0.25f * Mathf.Exp(-(age - FlarePeak) * 3f) + 0.05f * Mathf.Sin(age * 23f);
            }
            else
            {
                // Eases from 0.8 down to 0 over the 0.4 seconds to FlareGone.
                level = 0.8f * (1f - Mathf.SmoothStep(0f, 1f, (age - FlareOut) / (FlareGone - FlareOut)));
            }
            flare.intensity = FlareIntensity * level;
            // Below 0.001 the light is switched off, not left on at near-zero intensity.
            flare.enabled = level > 0.001f;
        }

        private void Land()
        {
            Vector3 at = transform.position;
            effects.Add(SelectEntranceFx.Play(SelectEntranceFx.Blast, at));
            // The smoke sits 0.3 above the feet so it billows around the model.
            effects.Add(SelectEntranceFx.Play(SelectEntranceFx.Smoke, at + Vector3.up * 0.3f));
            ConstructEffects.SpawnBurst(at + Vector3.up * 0.2f, 3.6f, 0.45f);
            ConstructEffects.SpawnBurst(at + Vector3.up * 0.6f, 1.6f, 0.3f);
            // A short flash of light at the landing, fading out in Update.
            GameObject flashObj = new GameObject("EntranceFlash");
            flashObj.transform.SetParent(transform, false);
            flashObj.transform.localPosition = Vector3.up * 0.8f;
            impactLight = ConstructEffects.AddLight(flashObj, 8f, 14f);
            // The flash object goes after 0.7 seconds, just after its 0.6-second fade. Once
            // destroyed, impactLight compares equal to null, so Update stops touching it.
            UnityEngine.Object.Destroy(flashObj, 0.7f);
            // Sounds only for the local player who picked him.
            if (PickedByLocalPlayer())
            {
                // With a Corps_Slam clip only that plays; without it, Eagle_Boom and PlaySlam play
                // together.
                RingAudio.PlayNamed(RingAudio.HasNamed("Corps_Slam") ? "Corps_Slam" : "Eagle_Boom", RingConfig.BlastVolume.Value);
                if (!RingAudio.HasNamed("Corps_Slam"))
                {
                    RingAudio.PlaySlam();
                }
                // The theme restarts when the menu music is on; otherwise only
                // its intro line plays.
                if (RingConfig.MenuMusicEnabled.Value)
                {
                    RingAudio.RestartTheme();
                }
                else if (RingAudio.HasNamed("ThemeIntro"))
                {
                    // The handle is kept so OnDestroy can stop the line if the player leaves
                    // early.
                    introVoice = RingAudio.PlayNamedVoice("ThemeIntro", RingConfig.VoiceVolume.Value, out _);
                    if (HalAutoTest.Running)
                    {
                        Plugin.ModLogger.LogInfo("HALTEST voice line ThemeIntro (theme off)");
                    }
                }
                const string appearLine = "KyleChandler:Voice_Appear";
                // VoiceOn must come first: without it, a missing VoiceKyle (null) would equal
                // VoicePick's null result and pass the check.
                if (VoiceOn() && VoicePick() == GreenLanternSkills.VoiceKyle && RingAudio.HasNamed(appearLine))
                {
                    appearVoice = RingAudio.PlayNamedVoice(appearLine, RingConfig.VoiceVolume.Value, out float seconds);
                    if (appearVoice >= 0)
                    {
                        // The duck lasts exactly as long as the line reported by PlayNamedVoice.
                        ThemeDuckUntil = Time.unscaledTime + seconds;
                        if (HalAutoTest.Running)
                        {
                            Plugin.ModLogger.LogInfo($"HALTEST voice line {appearLine} ({seconds:0.0} s)");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A model outside a mannequin slot counts as local. A slot with no network user does not.
        /// </summary>
        private bool PickedByLocalPlayer()
        {
            SurvivorMannequinSlotController slot = GetComponentInParent<SurvivorMannequinSlotController>();
            return slot == null || (slot.networkUser != null && slot.networkUser.isLocalPlayer);
        }

        /// <summary>
        /// Reads the voice slot from the first local user's saved profile loadout, as no live body
        /// exists on the select screen. A missing profile, body, slot or variant, or any exception,
        /// gives null.
        /// </summary>
        private static SkillDef VoicePick()
        {
            try
            {
                Loadout loadout = LocalUserManager.GetFirstLocalUser()?.userProfile?.loadout;
                BodyIndex bi = BodyCatalog.FindBodyIndex("GreenLanternBody");
                if (loadout == null || bi == BodyIndex.None)
                {
                    return null;
                }
                GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bi);
                // The voice slot is found by its skill name; its position in the body's slot array
                // is the index the loadout manager expects.
                int idx = Array.FindIndex(slots, s => s.skillName == "GreenLanternVoice");
                if (idx < 0)
                {
                    return null;
                }
                uint variantIndex = loadout.bodyLoadoutManager.GetSkillVariant(bi, idx);
                SkillFamily.Variant[] variants = slots[idx].skillFamily.variants;
                // A stored variant index beyond the family's variants gives null, not an
                // out-of-range read.
                return variantIndex < variants.Length ? variants[(int)variantIndex].skillDef : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool VoiceOn() => GreenLanternSkills.VoiceKyle != null;

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first match in that
        /// order.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            foreach (Transform c in root)
            {
                Transform t = Find(c, name);
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
