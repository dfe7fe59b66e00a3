/*
 * Clones a pod prefab, recolours its materials, lights, particle systems and line renderers toward
 * one green hue, and attaches a component that surrounds the pod with green fog. Create clones the
 * prefab, Recolor walks every child component, and Tint maps each colour onto the green at the
 * same brightness. GreenFor keeps its material copies in a static cache shared by every call.
 * PodGreenFog builds its particle system in Start, then sets the emission rate each frame from the
 * pod's measured speed; its fog material is made once and shared by all pods.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Builds Green Lantern's travel pod: a clone of the pod prefab he is given,
    // with every material, light, particle system and line renderer turned green
    // and a green fog attached.
    internal static class GreenLanternPod
    {
        /// <summary>
        /// Target hue for Tint and for lights; Tint scales it by a colour's brightest channel, so
        /// only the hue is fixed.
        /// </summary>
        private static readonly Color Green = new Color(0.35f, 1f, 0.45f);

        // Green copies of source materials, so each material is copied only once.
        private static readonly Dictionary<Material, Material> GreenCopies = new Dictionary<Material, Material>();

        /// <summary>
        /// Returns null with a warning when there is no source pod. Recolouring happens before the
        /// fog component is added, and the fog's particle system only exists once Start runs, so
        /// Recolor never touches it.
        /// </summary>
        internal static GameObject Create(GameObject original)
        {
            if (original == null)
            {
                Plugin.ModLogger.LogWarning("Green Lantern has no preferred pod to recolour.");
                return null;
            }

            // The clone is a new prefab, so every later edit lands on the copy and the source pod
            // keeps its colours.
            GameObject pod = PrefabAPI.InstantiateClone(original, "GreenLanternPod");
            var recoloured = Recolor(pod);
            pod.AddComponent<PodGreenFog>();
            Plugin.ModLogger.LogInfo(
                $"Green Lantern pod from {original.name}: {recoloured.materials} materials, {recoloured.lights} lights and {recoloured.particleSystems} particle systems turned green.");
            return pod;
        }

        // Every renderer, light and particle system under the pod turned green, with
        // how many of each. Renderers get green copies of their shared materials, so
        // the source materials are not edited.
        internal static (int materials, int lights, int particleSystems) Recolor(GameObject root)
        {
            int materials = 0;
            // Passing true also includes inactive children, so hidden parts of the pod are
            // recoloured too.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // This array is a copy, so the new materials only take effect when it is assigned
                // back after the loop.
                Material[] shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    // Null slots are left as they are and not counted. The count is per slot, so
                    // one material used by two renderers counts twice, even though it is copied
                    // only once.
                    Material green = GreenFor(shared[i]);
                    if (green == null)
                    {
                        continue;
                    }
                    shared[i] = green;
                    materials++;
                }
                renderer.sharedMaterials = shared;
            }

            int lights = 0;
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Green;
                lights++;
            }

            int particleSystems = 0;
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Only the constant colour is read, so a gradient or two-colour start becomes one
                // flat green colour.
                main.startColor = new ParticleSystem.MinMaxGradient(Tint(main.startColor.color, 1f));
                particleSystems++;
            }
            // Line renderers are recoloured but are not part of the returned counts.
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = Tint(line.startColor, 1f);
                line.endColor = Tint(line.endColor, 1f);
            }

            return (materials, lights, particleSystems);
        }

        // The green copy of a material, or null when there is no material.
        private static Material GreenFor(Material material)
        {
            if (material == null)
            {
                return null;
            }
            // The cache is keyed by source material and lasts for the process, so a later pod
            // reuses the same copy and logs nothing.
            if (GreenCopies.TryGetValue(material, out Material copy))
            {
                return copy;
            }

            // The copy takes the source's shader and property values, so only the properties set
            // below change.
            copy = new Material(material) { name = material.name + "Green" };
            // Shaders with a remap texture get a new ramp running from black through dark green to
            // a pale green.
            if (copy.HasProperty("_RemapTex"))
            {
                copy.SetTexture("_RemapTex", FreeflowAura.RampTexture(copy.name + "Ramp", new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.04f, 0.45f, 0.12f), 0.4f),
                    new GradientColorKey(new Color(0.3f, 1f, 0.42f), 0.75f),
                    new GradientColorKey(new Color(0.85f, 1f, 0.88f), 1f),
                }));
            }
            // _Color is tinted at 0.85 and keeps some of its own hue; the others are turned fully
            // green. Properties the shader lacks are skipped.
            foreach ((string property, float strength) in new (string name, float strength)[]
            {
                ("_Color", 0.85f),
                ("_TintColor", 1f),
                ("_EmColor", 1f),
                ("_EmissionColor", 1f),
            })
            {
                if (copy.HasProperty(property))
                {
                    copy.SetColor(property, Tint(copy.GetColor(property), strength));
                }
            }

            // Logged only when a copy is first made, since cached copies return earlier.
            Plugin.ModLogger.LogInfo($"Material {material.name} ({material.shader.name}) turned green.");
            GreenCopies[material] = copy;
            return copy;
        }

        // strength 1 paints the colour itself in the green, 0 leaves it alone.
        private static Color Tint(Color color, float strength)
        {
            // Example: (0.8, 0.2, 0.2, a 0.5) has brightness 0.8, giving (0.28, 0.8, 0.36, 0.5).
            // At strength 0.85 the result is about (0.36, 0.71, 0.34, 0.5). Alpha is kept, and
            // black stays black.
            float brightness = Mathf.Max(color.r, color.g, color.b);
            var tinted = new Color(Green.r * brightness, Green.g * brightness, Green.b * brightness, color.a);
            return Color.Lerp(color, tinted, strength);
        }
    }

    // Green fog around the pod. It pours while the pod is moving, bursts once when
    // the pod comes to rest, and then tapers off while it lingers.
    internal sealed class PodGreenFog : MonoBehaviour
    {
        private const float FallingRate = 60f;
        private const float LandedRate = 28f;
        private const float LingerRate = 6f;
        private const float TaperSeconds = 25f;
        private const int LandingBurst = 50;

        /// <summary>
        /// Shared by every pod; stays null if the copy could not be made.
        /// </summary>
        private static Material fogMaterial;
        /// <summary>
        /// Set on the first attempt, so a failed copy is not retried for each new pod.
        /// </summary>
        private static bool fogTried;

        private ParticleSystem fog;
        private Vector3 lastPosition;
        private float age;
        /// <summary>
        /// Negative means the pod has not come to rest yet.
        /// </summary>
        private float landedAt = -1f;

        private void Start()
        {
            // Without a material the component disables itself, so Update never runs with no fog
            // system.
            Material material = FogMaterial();
            if (material == null)
            {
                enabled = false;
                return;
            }
            fog = CreateFog(transform, material);
            // Seeded here so the first frame's speed is measured from the pod's real position.
            lastPosition = transform.position;
        }

        private void Update()
        {
            // The floor keeps the speed division finite on frames where no time passes.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            age += dt;
            float speed = (transform.position - lastPosition).magnitude / dt;
            lastPosition = transform.position;
            // Example: moving 0.1 units in 0.016 s is 6.25 units/s, which counts as falling.
            bool falling = speed > 3f;

            // The half-second wait keeps the first stationary frames from counting as a landing.
            // Because landedAt is then set, the burst fires at most once, even if the pod moves
            // again.
            if (!falling && landedAt < 0f && age > 0.5f)
            {
                landedAt = Time.time;
                fog.Emit(LandingBurst);
            }

            var emission = fog.emission;
            // Example: 12.5 s after landing the taper is halfway, giving 17 per second. From 25 s
            // on the rate stays at 6, and it goes back to 60 whenever the pod moves faster than
            // the threshold.
            emission.rateOverTime = falling
                ? FallingRate
                : landedAt < 0f
                    ? LandedRate
                    : Mathf.Lerp(LandedRate, LingerRate, Mathf.Clamp01((Time.time - landedAt) / TaperSeconds));
        }

        /// <summary>
        /// Builds the material lazily on the first call, then returns the cached result, which may
        /// be null.
        /// </summary>
        internal static Material FogMaterial()
        {
            if (!fogTried)
            {
                fogTried = true;
                fogMaterial = FreeflowAura.GreenCopy(
                    "RoR2/Base/Common/VFX/matGenericSmoke.mat",
                    "matPodGreenFog",
                    new[]
                    {
                        new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                        new GradientColorKey(new Color(0.05f, 0.35f, 0.1f), 0.35f),
                        new GradientColorKey(new Color(0.25f, 0.9f, 0.38f), 0.75f),
                        new GradientColorKey(new Color(0.65f, 1f, 0.72f), 1f),
                    },
                    new Color(0.6f, 1f, 0.68f, 1f));
            }
            return fogMaterial;
        }

        // A light green smoke puff around the parent, drifting slowly upwards.
        internal static ParticleSystem CreateFog(
            Transform parent,
            Material material,
            float radius = 1.6f,
            float sizeMin = 2.4f,
            float sizeMax = 4.8f,
            Color? tint = null,
            int maxParticles = 200,
            float height = 0.6f)
        {
            // The fog sits on its own child object at the given height above the parent, so it
            // follows the parent's transform.
            var obj = new GameObject("GreenLanternFog");
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = new Vector3(0f, height, 0f);
            var particles = obj.AddComponent<ParticleSystem>();
            // Clears anything the new system may have started, so only the settings below apply.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            // Simulating in world space leaves puffs behind as the pod moves, which makes a trail
            // while falling.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // With no tint, the fog uses a light green at alpha 0.7.
            main.startColor = tint ?? new Color(0.45f, 1f, 0.55f, 0.7f);
            main.maxParticles = maxParticles;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            // Settle: a whisper of drift and a gentle lift.
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

            // Wind shear from noise.
            var noise = particles.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.25f;
            noise.scrollSpeed = 0.15f;
            noise.octaveCount = 2;

            var rotation = particles.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);

            var size = particles.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier grows from 0.55 to 1.5 over a puff's life, so a puff starting at
            // 4.8 grows from about 2.6 to 7.2.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(1f, 1.5f)));

            // Alpha rises from 0 to 0.75 in the first fifth of a puff's life, then falls to 0, so
            // puffs fade in and out rather than popping.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.7f, 0.9f, 0.75f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.75f, 0.2f),
                    new GradientAlphaKey(0.45f, 0.65f),
                    new GradientAlphaKey(0f, 1f),
                });
            var color = particles.colorOverLifetime;
            color.enabled = true;
            color.color = gradient;

            // This is the renderer Unity adds along with the particle system.
            var renderer = obj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Playback starts only once the system is fully set up, since play-on-awake was turned
            // off.
            particles.Play();
            return particles;
        }
    }
}
