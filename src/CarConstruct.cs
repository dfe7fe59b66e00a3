/*
 * A ring-made car that first rides at Hal's side and is then set loose to drive itself, blowing up
 * on an enemy, a wall, a passed target or a timeout. The casting skill creates it through Spawn
 * and then calls Follow every frame to hold it at the seat. Release hands it to Update, which
 * accelerates, steers and probes ahead until Explode runs. Explode sets the exploded flag, which
 * stops both Follow and Update. Effects play on every instance, but only the authority instance
 * deals blast damage.
 */
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // The ring's car: it rides with Hal, then runs on alone and explodes where it strikes.
    internal sealed class CarConstruct : MonoBehaviour
    {
        /// <summary>
        /// Speed grows by 30 per second from the release speed up to this cap. For example, a car
        /// released at 30 reaches 44 after about 0.47 s.
        /// </summary>
        private const float MaxSpeed = 44f;
        /// <summary>
        /// Seconds of free running before a forced explosion. Age only advances after Release.
        /// </summary>
        private const float RunTime = 1.8f;
        /// <summary>
        /// Radius of the sphere swept ahead each frame to find enemies and walls.
        /// </summary>
        private const float HitRadius = 1.3f;
        private const float BlastRadius = 10f;
        private const float BlastCoefficient = 25f;

        private CharacterBody owner;
        private bool authority;
        private ConstructActor actor;
        private bool released;
        private Vector3 direction;
        private float speed;
        private HurtBox target;
        private float age;
        /// <summary>
        /// Starts at zero, so the first Exhaust call emits a puff at once.
        /// </summary>
        private float exhaustTimer;
        private bool exploded;

        internal static CarConstruct Spawn(CharacterBody owner, bool authority, Vector3 position, Vector3 direction)
        {
            // When SpawnActor returns null, a bare GameObject carries the component instead, and
            // Explode destroys it directly rather than dissolving an actor.
            var actor = ConstructEffects.SpawnActor(ConstructKind.Car, position, Quaternion.LookRotation(direction, Vector3.up), 6f, 1f, BlastRadius, 5f);
            var go = actor != null ? actor.gameObject : new GameObject("CrashCourseCar");
            go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction, Vector3.up));
            if (actor != null) actor.Brightness = 0.22f;
            var car = go.AddComponent<CarConstruct>();
            car.owner = owner;
            car.authority = authority;
            car.actor = actor;
            car.direction = direction;
            CorpsDamage.Sound(owner, RingAudio.HasNamed("Tank_Spawn") ? "Tank_Spawn" : "Wall_Spawn", RingConfig.BlastVolume.Value);
            ConstructEffects.SpawnBurst(position + Vector3.up * 0.8f, 3.5f, 0.35f);
            return car;
        }

        internal void Follow(Vector3 position, Vector3 heading)
        {
            // Calls that arrive after release or explosion are ignored, so the skill cannot snap a
            // running car back to the seat.
            if (released || exploded) return;
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(heading, Vector3.up));
            Exhaust();
        }

        internal void Release(Vector3 heading, float startSpeed, HurtBox aimTarget)
        {
            released = true;
            speed = startSpeed;
            target = aimTarget;
            // Aims flat at a still-living target, otherwise keeps the heading Hal was driving.
            direction = TargetAlive ? CorpsDamage.Flat(target.transform.position - transform.position, heading) : heading;
            CorpsDamage.Sound(owner, RingAudio.HasNamed("Eagle_Flyby") ? "Eagle_Flyby" : "Jet_Strike", RingConfig.BlastVolume.Value * 0.8f);
        }

        private void Exhaust()
        {
            // Emits one puff per 0.06 s, 2.3 m behind and 0.4 m up. A frame longer than that still
            // gives only one puff.
            exhaustTimer -= Time.deltaTime;
            if (exhaustTimer <= 0f)
            {
                exhaustTimer = 0.06f;
                ConstructEffects.SpawnBurst(transform.position - transform.forward * 2.3f + Vector3.up * 0.4f, 0.9f, 0.25f);
            }
        }

        private void Update()
        {
            if (!released || exploded) return;
            var dt = Time.deltaTime;
            age += dt;
            speed = Mathf.Min(MaxSpeed, speed + 30f * dt);
            // chase a living target until it is about to be hit
            if (TargetAlive)
            {
                var toTarget = CorpsDamage.Flat(target.transform.position - transform.position, direction);
                // Turns at most 8 radians per second toward the target.
                direction = Vector3.RotateTowards(direction, toTarget, 8f * dt, 0f);
                var dist = Vector3.Distance(target.transform.position, transform.position + Vector3.up * 0.7f);
                // Explodes within 3.5 m, or once the car has come inside 8 m and is now more than
                // 0.5 m farther than its closest approach, meaning it has passed the target.
                // Example: closest 5.0, now 5.6, so it explodes. Closest is updated after this
                // test, so the test compares against earlier frames.
                if (dist < 3.5f || (closest < 8f && dist > closest + 0.5f))
                {
                    Explode(target.transform.position);
                    return;
                }
                closest = Mathf.Min(closest, dist);
            }
            var step = speed * dt;
            var origin = transform.position + Vector3.up * 0.8f;
            var mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            // The cast reaches 2.2 m past this frame's step, so it sees contacts slightly before
            // reaching them.
            foreach (var hit in Physics.SphereCastAll(origin, HitRadius, direction, step + 2.2f, mask, QueryTriggerInteraction.Ignore))
            {
                var hurt = hit.collider.GetComponent<HurtBox>();
                // Only a living hurtbox on a different team from the owner counts. With no owner,
                // no hit counts as an enemy.
                var enemy = hurt != null && hurt.healthComponent != null && hurt.healthComponent.alive
                    && owner != null && hurt.healthComponent.body != null && hurt.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;
                // Only steep surfaces count as walls, those with a normal less than 0.6 toward up,
                // so floors and ramps don't trigger. Zero-distance hits, from shapes already
                // overlapping at the start of the cast, are skipped.
                var wall = hurt == null && Vector3.Dot(hit.normal, Vector3.up) < 0.6f && hit.distance > 0f;
                if (enemy || wall)
                {
                    // Falls back to a point along the cast when the hit reports no contact point.
                    Explode(hit.point != Vector3.zero ? hit.point : origin + direction * hit.distance);
                    return;
                }
            }
            var next = transform.position + direction * step;
            next = CorpsDamage.Ground(next, 2f, 6f);
            transform.SetPositionAndRotation(next, Quaternion.LookRotation(direction, Vector3.up));
            Exhaust();
            if (age >= RunTime) Explode(transform.position + Vector3.up * 0.6f);
        }

        /// <summary>
        /// Starts at MaxValue so the passed-target test cannot fire before a real distance has been
        /// recorded.
        /// </summary>
        private float closest = float.MaxValue;

        private bool TargetAlive
            => target != null && target.healthComponent != null && target.healthComponent.alive;

        private void Explode(Vector3 point)
        {
            exploded = true;
            ConstructEffects.SpawnBurst(point, 13f, 0.7f);
            // Seven secondary bursts placed 51° apart (357° in all) at random radii of 2.5–6 m and
            // heights of 0–2.5 m.
            for (var i = 0; i < 7; i++)
            {
                var offset = Quaternion.Euler(0f, i * 51f, 0f) * Vector3.forward * Random.Range(2.5f, 6f);
                ConstructEffects.SpawnBurst(point + offset + Vector3.up * Random.Range(0f, 2.5f), Random.Range(4f, 7f), 0.6f);
            }
            CorpsDamage.Shake(point, 2.2f, 0.9f, 90f);
            CorpsDamage.Sound(owner, RingAudio.HasNamed("Eagle_BigBomb") ? "Eagle_BigBomb" : "Jet_Boom", RingConfig.BlastVolume.Value);
            CorpsDamage.Sound(owner, "Jet_Boom", RingConfig.BlastVolume.Value * 0.8f);
            EagleZone.Spawn(owner, authority, EagleZone.Kind.Napalm, CorpsDamage.Ground(point, 3f, 8f), 6f, 6f);
            // Only the authority instance applies damage. Every instance shows the effects and
            // sound.
            if (authority)
            {
                // Knockback throws victims up (2500) and along the car's travel (1500). With no
                // falloff, everything in the 10 m radius takes the full coefficient.
                var hits = CorpsDamage.Blast(owner, point, BlastRadius, BlastCoefficient, DamageType.IgniteOnHit | DamageType.Stun1s,
                    Vector3.up * 2500f + direction * 1500f, 1f, BlastAttack.FalloffModel.None);
                HalAutoTest.Trace("crash course: the car exploded at " + point + " after " + age.ToString("0.00") + " s, hits " + hits);
            }
            // The actor dissolves over 0.25 s; a bare fallback object is destroyed after 0.3 s.
            if (actor != null) actor.Dissolve(0.25f);
            else Destroy(gameObject, 0.3f);
        }
    }
}
