/*
 * Flies a thrown marker under gravity, sphere-casting each frame until it strikes world geometry
 * or a hurtbox that is not the thrower's. If four seconds of flight pass first, it lands at the
 * point CorpsDamage.Ground returns. Landing builds a collider-less green cylinder beam and may pin
 * the beacon to the struck hurtbox. From then on Update pulses the beam and light, calls EagleRun
 * once after 1.5 s and destroys the beacon at 5 s, with OnDestroy removing the separate beam
 * object. Instances must come from Spawn, which fills the fields Update reads.
 */
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // The visible ball on a green ground beam. Drop point indicator, relay between throw and arrival;
    // on landing it marks the point, follows an enemy it hit, then calls the eagle in.
    internal sealed class EagleBeacon : MonoBehaviour
    {
        /// <summary>
        /// Timed from touchdown (landedAge), not from the throw.
        /// </summary>
        private const float CallDelay = 1.5f;
        /// <summary>
        /// Checked only in Fly, so it caps how long an unlanded beacon keeps flying.
        /// </summary>
        private const float MaxFlight = 4f;
        /// <summary>
        /// Unity's cylinder primitive is 2 units tall at scale 1, so a y scale of BeamHeight / 2
        /// gives a 45-unit beam, and centring it BeamHeight / 2 up puts its base at the beacon.
        /// </summary>
        private const float BeamHeight = 45f;
        /// <summary>
        /// Cached shader IDs for the MaterialPropertyBlock in Land, which tints this beam without
        /// altering the shared material.
        /// </summary>
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int AlphaProperty = Shader.PropertyToID("_Alpha");

        private CharacterBody owner;
        private bool authority;
        private EagleStrike strike;
        private int seed;
        private Vector3 velocity;
        /// <summary>
        /// Owner's foot position at the moment of the throw, handed to EagleRun together with the
        /// landing point.
        /// </summary>
        private Vector3 thrownFrom;
        private bool landed;
        private float age;
        private float landedAge;
        /// <summary>
        /// Guards the call so EagleRun.Spawn runs once, even though Update keeps running until the
        /// 5 s removal.
        /// </summary>
        private bool called;
        private GameObject ball;
        private GameObject beam;
        private Light glow;
        private Transform follow;
        /// <summary>
        /// Landing point in the hurtbox's local space; TransformPoint re-applies it each frame so
        /// the beacon rides along with the target.
        /// </summary>
        private Vector3 followOffset;

        internal static void Spawn(CharacterBody owner, bool authority, EagleStrike strike, Vector3 origin, Vector3 velocity, int seed)
        {
            GameObject holder = new GameObject("EagleBeacon");
            holder.transform.position = origin;
            EagleBeacon beacon = holder.AddComponent<EagleBeacon>();
            beacon.owner = owner;
            beacon.authority = authority;
            beacon.strike = strike;
            beacon.seed = seed;
            beacon.velocity = velocity;
            beacon.thrownFrom = owner != null ? owner.footPosition : origin;
            beacon.ball = ConstructEffects.SpawnShell(origin, 0.32f);
            if (beacon.ball != null)
            {
                // World position is kept, so the shell stays at origin and then moves with the
                // holder.
                beacon.ball.transform.SetParent(holder.transform, true);
            }
            beacon.glow = ConstructEffects.AddLight(holder, 4f, 3f);
            CorpsDamage.Sound(owner, "Eagle_Beacon", RingConfig.BlastVolume.Value);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (!landed)
            {
                Fly(dt);
                return;
            }
            landedAge += dt;
            if (follow != null)
            {
                // If the followed object is destroyed, Unity's null check turns true and the
                // beacon stays where it was last placed.
                transform.position = follow.TransformPoint(followOffset);
            }
            if (beam != null)
            {
                // Pulse swings between 0.5 and 1.0 about every 0.45 s (period 2π/14), so the
                // beam's width varies from 0.08 to 0.16.
                float pulse = 0.75f + 0.25f * Mathf.Sin(landedAge * 14f);
                beam.transform.SetPositionAndRotation(transform.position + Vector3.up * (BeamHeight / 2f), Quaternion.identity);
                beam.transform.localScale = new Vector3(0.16f * pulse, BeamHeight / 2f, 0.16f * pulse);
            }
            if (glow != null)
            {
                // Same phase as the beam; intensity runs from 1 to 5.
                glow.intensity = 3f + 2f * Mathf.Sin(landedAge * 14f);
            }
            if (!called && landedAge >= CallDelay)
            {
                called = true;
                EagleRun.Spawn(owner, authority, strike, transform.position, thrownFrom, seed);
            }
            // Lingers 3.5 s after the call; destroying the holder then triggers OnDestroy for the
            // beam.
            if (landedAge >= 5f)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (beam != null)
            {
                Destroy(beam);
            }
        }

        private void Fly(float dt)
        {
            Vector3 from = transform.position;
            velocity += Physics.gravity * dt;
            Vector3 step = velocity * dt;
            // Casts a sphere of radius 0.2 along this frame's step, reaching 0.05 beyond it,
            // against world and precise entity layers and ignoring triggers. A hit on the
            // thrower's own hurtbox is disregarded and the beacon moves the full step.
            if (Physics.SphereCast(from, 0.2f, step.normalized, out RaycastHit hit,
                step.magnitude + 0.05f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore) && !IsOwner(hit.collider))
            {
                Land(hit.point, hit.collider);
                return;
            }
            transform.position = from + step;
            if (age >= MaxFlight)
            {
                Land(CorpsDamage.Ground(transform.position, 2f, 60f), null);
            }
        }

        private bool IsOwner(Collider collider)
        {
            // Colliders without a HurtBox, such as world geometry, never count as the owner.
            HurtBox box = collider.GetComponent<HurtBox>();
            return owner != null && box != null && box.healthComponent != null
                && box.healthComponent.gameObject == owner.gameObject;
        }

        private void Land(Vector3 point, Collider collider)
        {
            landed = true;
            transform.position = point;
            // Only hurtbox hits are followed; ground hits and the timeout landing (null collider)
            // stay fixed.
            HurtBox hurtBox = collider != null ? collider.GetComponent<HurtBox>() : null;
            if (hurtBox != null)
            {
                follow = hurtBox.transform;
                followOffset = follow.InverseTransformPoint(point);
            }
            beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removed so the beam does not block characters or casts.
            Destroy(beam.GetComponent<Collider>());
            beam.name = "EagleBeaconBeam";
            beam.transform.position = point + Vector3.up * (BeamHeight / 2f);
            Material material = ConstructEffects.Material;
            // Without the shared material the beam keeps the primitive's default look.
            if (material != null)
            {
                Renderer renderer = beam.GetComponent<Renderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor(ColorProperty, new Color(0.08f, 0.7f, 0.16f));
                block.SetFloat(AlphaProperty, 0.6f);
                renderer.SetPropertyBlock(block);
            }
            ConstructEffects.SpawnBurst(point, 1.6f, 0.25f);
            HalAutoTest.Trace($"eagle beacon landed at {point} ({(hurtBox != null ? "on an enemy" : "on the ground")})");
        }
    }
}
