using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace HalJordanRoR2
{
    /// <summary>
    /// Kinetic effects for flight: dust at the moment of take-off, and the sonic boom when a dash breaks the
    /// speed of sound.
    /// </summary>
    internal static class FlightFx
    {
        /// <summary>
        /// Loaded at most once; stays null if the load failed, and every caller then skips the
        /// dust.
        /// </summary>
        private static Material smoke;
        private static bool smokeTried;

        /// <summary>
        /// Dust, debris and rings on take-off, grounded under the given foot position.
        /// </summary>
        internal static void Takeoff(Vector3 foot)
        {
            // Ground the effect so the ring and dust sit on the floor and dust up from it.
            const float groundProbeDistance = 2f;
            // Cast from half a unit above the foot so a foot resting on or just inside the floor
            // still hits it; the ray reaches 2 units, so floor up to 1.5 units below the foot
            // counts.
            Vector3 from = foot + Vector3.up * 0.5f;
            // With no floor in reach, as in mid-air, the effects stay at the foot; on a hit they
            // are lifted 0.04 so the ring does not fight the floor surface for depth.
            Vector3 shockPosition = Physics.Raycast(from, Vector3.down, out RaycastHit hit, groundProbeDistance,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * 0.04f : foot;

            // Two expanding, fading rings lifting off the floor.
            ShockRing.Spawn(shockPosition, Vector3.up, 6.5f, 0.45f, 0.5f);
            // The second ring sits 0.05 higher than the first so the two flat discs do not overlap
            // in depth.
            ShockRing.Spawn(shockPosition + Vector3.up * 0.05f, Vector3.up, 3.2f, 0.3f, 0.3f);

            // The constructs pop apart with the lift-off...
            ConstructEffects.SpawnBurst(shockPosition + Vector3.up * 0.25f, 1.3f, 0.22f);

            // ...and the dust and debris thrown up from the ground.
            SpawnDust(shockPosition);

            // Everything nearby feels the take-off, not just the pilot doing it.
            CorpsDamage.Shake(shockPosition, 0.7f, 0.3f, 30f);
        }

        /// <summary>
        /// The vapour cone trailing the pilot along the line of travel, with rings behind him, a burst
        /// ahead of him and a camera shake.
        /// </summary>
        internal static void SonicBoom(CharacterBody body, Vector3 direction)
        {
            Vector3 at = body.corePosition;
            // A near-zero direction cannot be normalised, and would give the rings and cone a zero
            // normal; world forward stands in for it.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            VaporCone.Spawn(body, direction, 0.5f);

            // Two rings left behind the pilot, and a burst just ahead of him.
            ShockRing.Spawn(at - direction * 0.6f, direction, 5f, 0.4f, 0.6f);
            // The smaller ring sits a unit further back than the larger, reading as an older ring
            // left along the path.
            ShockRing.Spawn(at - direction * 1.6f, direction, 2.6f, 0.3f, 0.4f);
            ConstructEffects.SpawnBurst(at + direction * 0.6f, 1.5f, 0.18f);
            CorpsDamage.Shake(at, 0.9f, 0.35f, 40f);
        }

        private static Material Smoke()
        {
            // The flag, not the null check, guards the load, so a missing material is tried once
            // rather than on every take-off.
            if (!smokeTried)
            {
                smokeTried = true;
                try
                {
                    // WaitForCompletion blocks until the asset is loaded, so the first take-off
                    // may hitch.
                    smoke = Addressables.LoadAssetAsync<Material>(
                        "RoR2/Base/Common/VFX/matGenericSmoke.mat").WaitForCompletion();
                }
                catch (Exception ex)
                {
                    Plugin.ModLogger.LogWarning("Take-off dust could not load the smoke material: " + ex.Message);
                }
            }
            return smoke;
        }

        /// <summary>
        /// Dust off the ground and debris off the surface, both laid flat over the foot position.
        /// </summary>
        private static void SpawnDust(Vector3 ground)
        {
            Material material = Smoke();
            // Without the material no particles are made at all, rather than drawing them with no
            // material.
            if (material == null) { return; }
            // Both emitters are children of this holder, so destroying it removes both.
            var holder = new GameObject("TakeoffDust") { transform = { position = ground } };

            // The ring of dust blown out along the ground just as he rises.
            Burst(holder.transform, material, 34, new ParticleSystem.MinMaxCurve(0.55f, 1.0f),
                new ParticleSystem.MinMaxCurve(5f, 9f), new ParticleSystem.MinMaxCurve(0.45f, 0.9f),
                new Color(0.62f, 0.58f, 0.52f, 0.5f), new Color(0.46f, 0.43f, 0.39f, 0.42f),
                ParticleSystemShapeType.Circle, new Vector3(90f, 0f, 0f), 0.35f, -0.04f,
                grow: 2.2f, maxScreen: 0.45f);

            // The debris itself: a small, dark burst of rock and grit snapping up and falling back,
            // much quicker than the dust.
            Burst(holder.transform, material, 22, new ParticleSystem.MinMaxCurve(0.5f, 0.85f),
                new ParticleSystem.MinMaxCurve(4f, 8.5f), new ParticleSystem.MinMaxCurve(0.04f, 0.085f),
                new Color(0.24f, 0.21f, 0.18f, 1f), new Color(0.35f, 0.31f, 0.26f, 1f),
                ParticleSystemShapeType.Cone, new Vector3(-90f, 0f, 0f), 0.3f, 1.8f,
                grow: 1.0f, maxScreen: 0.1f);
            // Two seconds covers the longest dust lifetime, 1.0 s, after the 0.2 s burst.
            Object.Destroy(holder, 2f);
        }

        private static void Burst(Transform parent, Material material, short count,
            ParticleSystem.MinMaxCurve lifetime, ParticleSystem.MinMaxCurve speed,
            ParticleSystem.MinMaxCurve size, Color colourA, Color colourB,
            ParticleSystemShapeType shapeType, Vector3 shapeRotation, float radius, float gravity,
            float grow, float maxScreen)
        {
            // The shape type is the only thing that tells dust from debris here, and it also
            // switches the velocity limit below.
            var emitter = new GameObject(shapeType == ParticleSystemShapeType.Circle ? "Dust" : "Debris");
            emitter.transform.SetParent(parent, false);
            var system = emitter.AddComponent<ParticleSystem>();
            // A new ParticleSystem may already be playing; it is stopped and cleared so the
            // settings below apply before the one Play at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.duration = 0.2f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = new ParticleSystem.MinMaxGradient(colourA, colourB);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // World space keeps the particles where they were thrown while the holder stays put.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            // Eight spare slots over the burst count so no particle of the burst is dropped.
            main.maxParticles = count + 8;

            // One puff, loosed with the lift-off.
            ParticleSystem.EmissionModule emission = system.emission;
            // No steady emission; the single burst at time zero is the whole effect.
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, count) });

            // The dust runs out in a flat circle along the floor; the debris goes up in a cone.
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = shapeType;
            shape.rotation = shapeRotation;
            shape.radius = radius;
            // The cone angle only matters to the debris; the circle shape ignores it.
            shape.angle = 35f;

            // The dust is slowed as it spreads, so it hugs the ground instead of climbing.
            ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
            // Only the dust is damped; the debris keeps its speed so gravity of 1.8 pulls it back
            // down fast.
            limit.enabled = shapeType == ParticleSystemShapeType.Circle;
            limit.limit = 1.2f;
            limit.dampen = 0.12f;

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Particles start at 0.7 of their size and end at grow times it: dust to 2.2, debris
            // to 1.0.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.7f, 1f, grow));
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
            colour.color = fade;

            ParticleSystemRenderer componentRenderer = emitter.GetComponent<ParticleSystemRenderer>();
            componentRenderer.sharedMaterial = material;
            componentRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Caps on-screen size: 0.45 of the screen for dust, 0.1 for debris, so close-up
            // particles do not fill the view.
            componentRenderer.maxParticleSize = maxScreen;
            system.Play();
        }
    }
}
