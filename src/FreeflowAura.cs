/*
 * Draws a green aura of flame and smoke particles, plus lightning arcs at full combo, over a
 * character's skeleton while its freeflow combo is live. Start resolves bone pairs on the model
 * and builds two world-space particle systems with emission off, plus optional line renderers and
 * a light. Each frame Update reads Combo and Freshness from the FreeflowController on the same
 * object, eases an intensity toward a target and spends fractional per-second budgets on
 * single-particle Emit calls at weighted random body points. The materials are static, loaded once
 * through LoadMaterials, and shared by every instance.
 */
using R2API;
using RoR2;
using RoR2.Audio;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HalJordanRoR2
{
    /// <summary>
    /// Needs a CharacterBody with a model and a FreeflowController on the same GameObject; Start
    /// disables the component when either is absent.
    /// </summary>
    internal sealed class FreeflowAura : MonoBehaviour
    {
        // Fresh copies of the game's fire, smoke and lightning materials, recolored green by
        // swapping their Remap ramp for a green gradient and setting a pale green tint.
        private const string FireMaterialKey = "RoR2/Base/Common/VFX/matGenericFire.mat";
        internal const string SmokeMaterialKey = "RoR2/Base/Common/VFX/matGenericSmoke.mat";
        private const string LightningMaterialKey = "RoR2/Base/Common/VFX/matLightningLongBlue.mat";
        /// <summary>
        /// Number of line renderers, each drawn through ArcPoints positions that include both
        /// endpoints.
        /// </summary>
        private const int ArcCount = 5;
        private const int ArcPoints = 8;
        /// <summary>
        /// Average emissions per second at intensity 1; Update scales them, e.g. at intensity 0.5
        /// and 60 fps flames gain 34 × 0.5 / 60 ≈ 0.28 per frame, so one spawns every three to four
        /// frames.
        /// </summary>
        private const float FlamesPerSecond = 34f;
        private const float SmokePerSecond = 9f;

        // Bone pairs the particles spawn between: the torso plus each limb. The radius is how far
        // beyond the bone line a particle may start; the weight sets how often a segment is picked.
        private static readonly (string From, string To, float Radius, float Weight)[] Segments =
        {
            ("Bip001 Pelvis",     "Bip001 Spine1",    0.16f, 3f), // torso core
            ("Bip001 Spine1",     "Bip001 Head",      0.13f, 2f), // collar through head
            ("Bip001 L UpperArm", "Bip001 L Forearm", 0.06f, 1f),
            ("Bip001 L Forearm",  "Bip001 L Hand",    0.05f, 1.1f), // + fists
            ("Bip001 R UpperArm", "Bip001 R Forearm", 0.06f, 1f),
            ("Bip001 R Forearm",  "Bip001 R Hand",    0.05f, 1.6f), // punching hand burns most
            ("Bip001 L Thigh",    "Bip001 L Calf",    0.08f, 1f),
            ("Bip001 L Calf",     "Bip001 L Foot",    0.06f, 0.7f),
            ("Bip001 R Thigh",    "Bip001 R Calf",    0.08f, 1f),
            ("Bip001 R Calf",     "Bip001 R Foot",    0.06f, 0.7f),
        };

        private CharacterBody body;
        private FreeflowController freeflow;
        /// <summary>
        /// Only pairs whose two bones were both found; their weights sum into totalWeight for
        /// RandomBodyPoint's pick.
        /// </summary>
        private readonly List<(Transform from, Transform to, float radius, float weight)> segments =
            new List<(Transform, Transform, float, float)>();
        private float totalWeight;
        private ParticleSystem flames;
        private ParticleSystem smoke;
        /// <summary>
        /// Eased 0..1 level that scales the emission rates; it falls back to 0 once the aura ends.
        /// </summary>
        private float intensity;
        /// <summary>
        /// Fractional particles carried between frames, so rates below one per frame still emit
        /// over time.
        /// </summary>
        private float flameBudget;
        private float smokeBudget;
        /// <summary>
        /// Used only to log on/off transitions once.
        /// </summary>
        private bool wasActive;
        private static Material flameMaterial;
        private static Material smokeMaterial;
        private static Material lightningMaterial;
        /// <summary>
        /// Set on the first LoadMaterials call, so a failed load is not attempted again and every
        /// instance shares the outcome.
        /// </summary>
        private static bool materialsTried;

        // Small camera-facing neon arcs jumping between body points, with a green light pulse,
        // re-rolled on a short cadence while the combo is at its maximum.
        private readonly List<LineRenderer> arcs = new List<LineRenderer>();
        private readonly Vector3[] arcPositions = new Vector3[ArcPoints]; // SetPositions copies before returning
        private Light arcLight;
        /// <summary>
        /// Time.time at which the arcs are next re-rolled.
        /// </summary>
        private float nextArcTime;
        /// <summary>
        /// Edge detector so arcs and light are hidden once when lightning switches off, not every
        /// frame.
        /// </summary>
        private bool lightningWasActive;

        /// <summary>
        /// Returns early and disables the component when the model, the controller or the
        /// flame/smoke materials are missing, so Update never runs against nulls.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            freeflow = GetComponent<FreeflowController>();
            var model = body?.modelLocator != null ? body.modelLocator.modelTransform : null;
            if (model == null || freeflow == null || !LoadMaterials())
            {
                enabled = false;
                return;
            }

            // Maps every name in the hierarchy, inactive objects included, to its Transform; with
            // a duplicate name the later one found wins.
            var bones = new Dictionary<string, Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                bones[t.name] = t;
            }
            foreach (var (from, to, radius, weight) in Segments)
            {
                if (bones.TryGetValue(from, out var a) && bones.TryGetValue(to, out var b))
                {
                    segments.Add((a, b, radius, weight));
                    totalWeight += weight;
                }
            }
            // With no segments RandomBodyPoint would have nothing to pick from, so the effect
            // stops here.
            if (segments.Count == 0)
            {
                Plugin.ModLogger.LogWarning("Freeflow aura found no skeleton bones; effect disabled.");
                enabled = false;
                return;
            }

            // Flames rise and shrink as they fade.
            flames = CreateSystem(model, "FreeflowFlames", flameMaterial,
                minLife: 0.35f, maxLife: 0.6f, minSize: 0.1f, maxSize: 0.22f, gravity: -0.12f,
                color: new Color(1f, 1f, 1f, 0.9f),
                size: new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.15f)));
            // Smoke is slow and billowy and grows as it drifts.
            smoke = CreateSystem(model, "FreeflowSmoke", smokeMaterial,
                minLife: 1.0f, maxLife: 1.6f, minSize: 0.30f, maxSize: 0.55f, gravity: -0.04f,
                color: new Color(1f, 1f, 1f, 0.28f),
                size: new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.5f)));

            // Without the lightning material the arc list stays empty and arcLight null, which
            // UpdateLightning tolerates.
            if (lightningMaterial != null)
            {
                CreateLightning(model);
            }
        }

        private void Update()
        {
            // Needs at least FreeflowCombo hits, a hit recent enough to be fresh, and no cloak.
            bool active = freeflow.Combo >= FreeflowController.FreeflowCombo
                          && freeflow.Freshness > 0f && !body.hasCloakBuff;
            if (active != wasActive)
            {
                wasActive = active;
                Plugin.ModLogger.LogInfo(
                    $"Freeflow aura {(active ? "on" : "off")} (combo {freeflow.Combo}).");
            }
            float target = 0f;
            if (active)
            {
                // Worked example: Combo 2 with ComboMaxStacks 10 gives Lerp(0.6, 1, 0.2) = 0.68;
                // Freshness 0.1 gives 0.5, so target is 0.34. Freshness above 0.2 leaves the full
                // combo scale.
                float comboScale = Mathf.Lerp(0.6f, 1f,
                    Mathf.Clamp01(freeflow.Combo / (float)RingConfig.ComboMaxStacks.Value));
                target = comboScale * Mathf.Clamp01(freeflow.Freshness / 0.2f);
            }
            // Lightning needs the aura active and the combo at or above the maximum stack count.
            UpdateLightning(active && freeflow.Combo >= RingConfig.ComboMaxStacks.Value);
            // Moves at most 3 per second, so going from 0 to 1, or back, takes about a third of a
            // second.
            intensity = Mathf.MoveTowards(intensity, target, Time.deltaTime * 3f);

            // Clearing the budgets keeps a leftover fraction from bursting out when the aura
            // resumes.
            if (intensity <= 0.001f)
            {
                flameBudget = smokeBudget = 0f;
                return;
            }
            flameBudget += FlamesPerSecond * intensity * Time.deltaTime;
            smokeBudget += SmokePerSecond * intensity * Time.deltaTime;
            // Only whole particles are emitted; the fraction stays for the next frame.
            while (flameBudget >= 1f)
            {
                Emit(flames, Random.Range(0.5f, 1.1f), 0.35f);
                flameBudget -= 1f;
            }
            while (smokeBudget >= 1f)
            {
                Emit(smoke, Random.Range(0.15f, 0.4f), 0.25f);
                smokeBudget -= 1f;
            }
        }

        /// <summary>
        /// Velocity is an upward rise plus a random offset up to spread; the shape module is off,
        /// so the position comes only from RandomBodyPoint.
        /// </summary>
        private void Emit(ParticleSystem system, float rise, float spread)
        {
            var velocity = Vector3.up * rise + Random.insideUnitSphere * spread;
            var ep = new ParticleSystem.EmitParams
            {
                position = RandomBodyPoint(),
                velocity = velocity,
                applyShapeToPosition = false,
            };
            system.Emit(ep, 1);
        }

        /// <summary>
        /// Weighted pick: with all ten pairs found the total is 13.1; a roll of 4 leaves 1 after
        /// the torso's 3 and −1 after the collar's 2, selecting the collar. The last segment is the
        /// fallback if rounding leaves pick just above zero. The point is uniform along the bone
        /// line, then offset within the segment's radius.
        /// </summary>
        private Vector3 RandomBodyPoint()
        {
            float pick = Random.value * totalWeight;
            var chosen = segments[segments.Count - 1];
            foreach (var seg in segments)
            {
                pick -= seg.weight;
                if (pick <= 0f)
                {
                    chosen = seg;
                    break;
                }
            }
            var point = Vector3.Lerp(chosen.from.position, chosen.to.position, Random.value);
            return point + Random.insideUnitSphere * chosen.radius;
        }

        // Line renderers for the arcs, drawn camera-facing with the recolored lightning material,
        // plus a point light on the upper torso that pulses with them.
        private void CreateLightning(Transform model)
        {
            // Tapers each arc from full width at its start to 0.15 at its end; the widthMultiplier
            // set on each re-roll scales it.
            var arcWidth = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.5f, 0.75f),
                new Keyframe(1f, 0.15f));
            for (int i = 0; i < ArcCount; i++)
            {
                var go = new GameObject("FreeflowLightning" + i);
                // Parented to the model so they go away with it, while world-space positions keep
                // the transform from moving the points.
                go.transform.SetParent(model, false);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true; // positions are world-space body points
                line.positionCount = ArcPoints;
                line.widthCurve = arcWidth;
                line.textureMode = LineTextureMode.Stretch;
                line.alignment = LineAlignment.View;
                line.sharedMaterial = lightningMaterial;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Hidden until UpdateLightning enables them.
                line.enabled = false;
                arcs.Add(line);
            }
            var lightGo = new GameObject("FreeflowLightningLight");
            // Attached to the end bone of the first resolved segment, so the light follows the
            // body.
            lightGo.transform.SetParent(segments[0].to, false);
            arcLight = lightGo.AddComponent<Light>();
            arcLight.type = LightType.Point;
            arcLight.color = new Color(0.35f, 1f, 0.45f);
            arcLight.range = 4f;
            arcLight.intensity = 0f;
            arcLight.shadows = LightShadows.None;
        }

        // Each enabled arc runs between two random body points (or, half the time and whenever
        // the two points are too close, outward from the torso), with interior points jittered
        // sideways along a sine envelope.
        private void UpdateLightning(bool on)
        {
            // Only switching off needs work here; switching on falls through to a re-roll.
            if (on != lightningWasActive)
            {
                lightningWasActive = on;
                Plugin.ModLogger.LogInfo($"Freeflow lightning {(on ? "on" : "off")} (combo {freeflow.Combo}).");
                if (!on)
                {
                    foreach (var line in arcs) line.enabled = false;
                    if (arcLight != null) arcLight.intensity = 0f;
                }
            }
            if (!on || arcs.Count == 0 || Time.time < nextArcTime)
            {
                return;
            }
            // Re-rolls every 50–90 ms, about 11–20 times a second; in between, the arcs keep their
            // world positions while the body moves.
            nextArcTime = Time.time + Random.Range(0.05f, 0.09f);

            // Midpoint of the first segment, used as the point outward arcs head away from.
            Vector3 center = Vector3.Lerp(segments[0].from.position, segments[0].to.position, 0.5f);
            foreach (var line in arcs)
            {
                // Each arc is shown with a 75% chance per re-roll, about 3.75 of the 5 on average.
                line.enabled = Random.value < 0.75f;
                if (!line.enabled)
                {
                    continue;
                }
                Vector3 from = RandomBodyPoint();
                Vector3 to = RandomBodyPoint();
                // A squared distance of 0.06 means the points are closer than about 0.245 units.
                if (Random.value < 0.5f || (to - from).sqrMagnitude < 0.06f)
                {
                    // Reach outward from the torso instead.
                    var heading = (from - center).normalized + Random.onUnitSphere * 0.8f + Vector3.up * 0.3f;
                    // Outward arcs run 0.4–0.9 units along a heading away from the center,
                    // randomized and tilted upward.
                    to = from + heading.normalized * Random.Range(0.4f, 0.9f);
                }

                Vector3 chord = to - from;
                float length = chord.magnitude;
                // The Max guard avoids dividing by zero when the two points coincide.
                Vector3 dir = chord / Mathf.Max(length, 0.001f);
                for (int i = 0; i < ArcPoints; i++)
                {
                    // t runs 0, 1/7 … 1; sin(t·π) is zero at both ends, so the endpoints stay put
                    // and the middle jitters most, by up to 0.2 × length, e.g. about 0.097 for a
                    // 0.5-unit arc near t = 0.43.
                    float t = i / (float)(ArcPoints - 1);
                    // The cross product with a random direction gives a sideways offset
                    // perpendicular to the chord.
                    Vector3 perp = Vector3.Cross(dir, Random.onUnitSphere).normalized;
                    arcPositions[i] = Vector3.Lerp(from, to, t)
                        + perp * Mathf.Sin(t * Mathf.PI) * Random.Range(-0.2f, 0.2f) * length;
                }
                line.SetPositions(arcPositions);
                line.widthMultiplier = Random.Range(0.035f, 0.07f);
            }
            if (arcLight != null)
            {
                // The light flickers to a new brightness on every re-roll.
                arcLight.intensity = Random.Range(1.5f, 3.5f);
            }
        }

        /// <summary>
        /// Triggers the one-time load if needed; null whenever the flame or smoke copy failed, even
        /// if the flame copy itself succeeded.
        /// </summary>
        internal static Material SharedFlameMaterial => LoadMaterials() ? flameMaterial : null;

        /// <summary>
        /// Lets the blocking Addressables load run before the first aura starts.
        /// </summary>
        internal static void Preload()
        {
            LoadMaterials();
        }

        private static bool LoadMaterials()
        {
            // Later calls return the cached outcome; the lightning copy is optional and never
            // counts toward success.
            if (materialsTried)
            {
                return flameMaterial != null && smokeMaterial != null;
            }
            materialsTried = true;
            // Flames: dark base, full neon body and a white-hot tip.
            flameMaterial = GreenCopy(FireMaterialKey, "matFreeflowFlame", new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.02f, 0.30f, 0.06f), 0.30f),
                    new GradientColorKey(new Color(0.20f, 1.00f, 0.32f), 0.65f), // full-neon body
                    new GradientColorKey(new Color(0.80f, 1.00f, 0.85f), 1f),   // white-hot tip
                },
                tint: new Color(0.7f, 1f, 0.75f, 1f));
            // The game's smoke recolored through a darker green ramp.
            smokeMaterial = GreenCopy(SmokeMaterialKey, "matFreeflowSmoke", new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.03f, 0.18f, 0.06f), 0.45f),
                    new GradientColorKey(new Color(0.18f, 0.55f, 0.24f), 1f),
                },
                tint: new Color(0.55f, 0.9f, 0.6f, 1f));
            // The arcs: a brighter green ramp ending in a pale core.
            lightningMaterial = GreenCopy(LightningMaterialKey, "matFreeflowLightning", new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.05f, 0.60f, 0.12f), 0.35f),
                    new GradientColorKey(new Color(0.35f, 1.00f, 0.45f), 0.7f),
                    new GradientColorKey(new Color(0.9f, 1f, 0.92f), 1f),       // bright core tip
                },
                tint: new Color(0.75f, 1f, 0.8f, 1f));
            return flameMaterial != null && smokeMaterial != null;
        }

        // Copying keeps the original's textures, motion and alpha while swapping in a green
        // remap ramp and tint.
        internal static Material GreenCopy(string key, string name, GradientColorKey[] ramp, Color tint)
        {
            Material original = null;
            try
            {
                // WaitForCompletion blocks until the asset loads; an exception is logged and ends
                // in the null path below.
                original = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion();
            }
            catch (System.Exception e)
            {
                Plugin.ModLogger.LogWarning($"Freeflow aura could not load {key}: {e.Message}");
            }
            if (original == null)
            {
                Plugin.ModLogger.LogWarning($"Freeflow aura: {key} not found; effect disabled.");
                return null;
            }
            // Cloning leaves the game's shared material untouched.
            var material = new Material(original) { name = name };
            // Shaders without _RemapTex keep their own coloring and only receive the tint.
            if (material.HasProperty("_RemapTex"))
            {
                material.SetTexture("_RemapTex", RampTexture(name + "Ramp", ramp));
            }
            // _TintColor is preferred; _Color is the fallback, and a shader with neither stays
            // untinted.
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", tint);
            }
            else if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", tint);
            }
            Plugin.ModLogger.LogInfo(
                $"Freeflow aura material {name} from {original.name} (shader {original.shader.name}, remap={material.HasProperty("_RemapTex")}).");
            return material;
        }

        // 256x8 ramp (all rows identical) along intensity, with alpha rising to opaque by
        // a third of the way up.
        internal static Texture2D RampTexture(string name, GradientColorKey[] keys)
        {
            var gradient = new Gradient();
            gradient.SetKeys(keys, new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.35f),
                new GradientAlphaKey(1f, 1f),
            });
            const int width = 256;
            const int rows = 8;
            var texture = new Texture2D(width, rows, TextureFormat.RGBA32, false) { name = name };
            // Clamp keeps lookups at the ends of the ramp from wrapping onto the opposite, black
            // end.
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[width * rows];
            for (int x = 0; x < width; x++)
            {
                // Dividing by width − 1 puts column 0 at 0 and column 255 at exactly 1, e.g.
                // column 128 samples 0.502.
                var color = gradient.Evaluate(x / (float)(width - 1));
                for (int y = 0; y < rows; y++)
                {
                    // Row-major layout: row y starts at y × 256.
                    pixels[y * width + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true); // immutable: the material uses it for its lifetime
            return texture;
        }

        private static ParticleSystem CreateSystem(
            Transform parent, string name, Material material,
            float minLife, float maxLife, float minSize, float maxSize, float gravity,
            Color color, AnimationCurve size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space leaves particles where they spawned as the body moves, matching the
            // world positions Emit supplies.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            // Each Emit call supplies the particle's velocity.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = color;
            // A negative modifier makes particles drift upward.
            main.gravityModifier = gravity;
            // The cap is well above need: about 34 × 0.6 ≈ 20 flames and 9 × 1.6 ≈ 15 smoke puffs
            // alive at once.
            main.maxParticles = 250;

            var emission = system.emission;
            emission.enabled = false; // scripted bursts only
            var shape = system.shape;
            shape.enabled = false; // we position particles ourselves

            var alpha = new Gradient();
            // Fades in over the first 15% of life, eases to 0.6 by 60%, then fades out, multiplied
            // by the start color's alpha.
            alpha.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.6f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            var colorOverLife = system.colorOverLifetime;
            colorOverLife.enabled = true;
            colorOverLife.color = alpha;

            var sizeOverLife = system.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // A multiplier of 1 takes the curve as is, e.g. flames end at 0.15 of their start
            // size.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, size);

            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            // Random spin between −1.5 and 1.5 radians per second per particle.
            rotation.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);

            // Wisps linger instead of all racing upward together.
            var drag = system.limitVelocityOverLifetime;
            drag.enabled = true;
            drag.drag = 1.5f;
            // Emitted speeds stay under about 1.45 (rise 1.1 plus spread 0.35), so the limit of 50
            // is never reached.
            drag.limit = 50f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // With emission off, playing produces nothing until Emit is called.
            system.Play();
            return system;
        }
    }
}
