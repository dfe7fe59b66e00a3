/*
 * Draws green streaks off the power ring and both feet, plus a wider pelvis glow, as trail
 * renderers parented to the model's child bones. Start finds the body, the ring controller and the
 * model's child locator, and builds the trails. Each LateUpdate measures how fast this transform
 * moves, smooths that speed, and decides which trails emit and how long and wide they are. The
 * green trail material is made once and kept in static fields shared by every instance, and
 * Preload can make it before play starts.
 */
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    /// <summary>
    /// Streaks off the power ring and the boots, plus a faint core glow.
    /// </summary>
    internal sealed class FlightTrail : MonoBehaviour
    {
        private const string TrailMaterialKey = "RoR2/Base/Common/VFX/matGenericTrail.mat";
        private static Material trailMaterial;
        private static bool materialTried;

        /// <summary>
        /// One width per streak, in the same order as the streaks built in Start (Ring, FootL,
        /// FootR), because LateUpdate scales them by index.
        /// </summary>
        private readonly float[] streakWidths = { 0.05f, 0.06f, 0.06f };

        private CharacterBody body;
        private RingPowerController ring;
        private TrailRenderer[] streaks;
        private TrailRenderer glow;
        /// <summary>
        /// With the flag below, lets the first LateUpdate only record the position, so the spawn
        /// jump is never read as speed.
        /// </summary>
        private Vector3 lastPosition;
        private float speed;
        private bool initialised;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ring = GetComponent<RingPowerController>();
            Transform model = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
            ChildLocator locator = model != null ? model.GetComponent<ChildLocator>() : null;
            // A disabled component gets no LateUpdate, which relies on streaks and ring being set
            // and does not check them again.
            if (locator == null || ring == null || !LoadMaterial()) { enabled = false; return; }
            // A bone the locator lacks leaves a null slot here, and LateUpdate skips it.
            streaks = new[]
            {
                CreateTrail(locator.FindChild("Ring"), streakWidths[0], 0.9f),
                CreateTrail(locator.FindChild("FootL"), streakWidths[1], 0.75f),
                CreateTrail(locator.FindChild("FootR"), streakWidths[2], 0.75f)
            };
            glow = CreateTrail(locator.FindChild("Pelvis"), 0.3f, 0.22f);
        }

        private void LateUpdate()
        {
            Vector3 position = transform.position;
            if (!initialised)
            {
                initialised = true;
                lastPosition = position;
                return;
            }
            // A zero frame time, such as a paused frame, would otherwise divide by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float instant = (position - lastPosition).magnitude / dt;
            // Exponential smoothing with a 0.1 s time constant, the same at any frame rate: at dt
            // = 0.016 the weight is about 0.148, so each frame closes roughly 15% of the gap to
            // the measured speed.
            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-dt / 0.1f));
            lastPosition = position;

            bool flying = ring.IsFlying && speed > 4f;
            bool fast = flying && ring.CurrentFlightMode == FlightMode.Fast;
            // Maps smoothed speed 4..24 to 0..1: at 14 units/s stretch is 0.5, giving a trail time
            // of 0.315 s and widths at 0.95 of their base.
            float stretch = Mathf.Clamp01((speed - 4f) / 20f);

            for (int i = 0; i < streaks.Length; i++)
            {
                TrailRenderer trail = streaks[i];
                if (trail == null) { continue; }
                // Turning emitting off stops new points, while points already laid fade out over
                // the trail's time.
                trail.emitting = flying;
                trail.time = Mathf.Lerp(0.18f, 0.45f, stretch);
                trail.widthMultiplier = streakWidths[i] * Mathf.Lerp(0.7f, 1.2f, stretch);
            }
            if (glow != null)
            {
                glow.emitting = fast;
                glow.time = Mathf.Lerp(0.15f, 0.3f, stretch);
            }
        }

        /// <summary>
        /// Returns null when the bone is missing, and starts the trail not emitting so nothing is
        /// drawn until LateUpdate decides.
        /// </summary>
        private TrailRenderer CreateTrail(Transform anchor, float width, float alpha)
        {
            if (anchor == null) { return null; }
            var holder = new GameObject("FlightTrail_" + anchor.name);
            holder.transform.SetParent(anchor, false);
            var trail = holder.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = 0.3f;
            trail.minVertexDistance = 0.06f;
            // Tapers from full width at the head to nothing at the tail.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            trail.widthMultiplier = width;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.75f, 1f, 0.8f), 0f),
                    new GradientColorKey(new Color(0.2f, 1f, 0.35f), 0.35f),
                    new GradientColorKey(new Color(0.05f, 0.6f, 0.15f), 1f)
                },
                new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.6f, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
            trail.alignment = LineAlignment.View;
            trail.textureMode = LineTextureMode.Stretch;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = false;
            return trail;
        }

        /// <summary>
        /// Tries to make the material only once. A failed attempt stays cached, so later calls
        /// return false without trying again.
        /// </summary>
        private static bool LoadMaterial()
        {
            if (!materialTried)
            {
                materialTried = true;
                trailMaterial = FreeflowAura.GreenCopy(TrailMaterialKey, "matFlightTrailGreen",
                    new[]
                    {
                        new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                        new GradientColorKey(new Color(0.05f, 0.55f, 0.12f), 0.35f),
                        new GradientColorKey(new Color(0.3f, 1f, 0.42f), 0.7f),
                        new GradientColorKey(new Color(0.85f, 1f, 0.88f), 1f)
                    },
                    new Color(0.7f, 1f, 0.75f, 1f));
            }
            return trailMaterial != null;
        }

        /// <summary>
        /// Warm the green-repaint cache before gameplay.
        /// </summary>
        internal static void Preload() => LoadMaterial();
    }
}
