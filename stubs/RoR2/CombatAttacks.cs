// Stand-in for RoR2's BlastAttack, BulletAttack and BullseyeSearch (they find the hurtboxes in reach and deal damage through TakeDamage).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    internal static class AttackRules
    {
        // Live hurtboxes whose body may be hit by an attacker on the given team.
        internal static IEnumerable<HurtBox> Targets(GameObject attacker, TeamIndex team, AttackerFiltering filtering)
        {
            foreach (HurtBox hb in HurtBox.readOnlyEnabledList.ToArray())
            {
                HealthComponent hc = hb != null ? hb.healthComponent : null;
                if (hc == null || !hc.alive) continue;
                bool self = attacker != null && hc.gameObject == attacker;
                if (self && filtering == AttackerFiltering.NeverHitSelf) continue;
                if (!(self && filtering == AttackerFiltering.AlwaysHitSelf) && filtering != AttackerFiltering.AlwaysHit
                    && team != TeamIndex.None && hb.teamIndex == team) continue;
                yield return hb;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition, hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public bool crit;
        public DamageTypeCombo damageType;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        private float Falloff(float distance)
        {
            float f = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - 0.75f * f;
                case FalloffModel.SweetSpot: return f > 0.5f ? 0.25f : 1f;
                default: return 1f;
            }
        }

        // Every body (one hit each, at its nearest hurtbox) within the radius that isn't on the attacker's team.
        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (HurtBox hb in AttackRules.Targets(attacker, teamIndex, attackerFiltering))
            {
                Vector3 p = hb.ClosestPoint(position);
                float d2 = (p - position).sqrMagnitude;
                if (d2 > radius * radius) continue;
                if (nearest.TryGetValue(hb.healthComponent, out HitPoint old) && old.distanceSqr <= d2) continue;
                Vector3 n = p - position;
                nearest[hb.healthComponent] = new HitPoint
                {
                    hurtBox = hb, hitPosition = p, distanceSqr = d2,
                    hitNormal = n.sqrMagnitude > 1e-8f ? -n.normalized : Vector3.up
                };
            }
            HitPoint[] hits = nearest.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (HitPoint h in hits)
            {
                float f = Falloff(Mathf.Sqrt(h.distanceSqr));
                Vector3 away = h.hitPosition - position;
                // A centre inside the hurtbox pushes from the centre toward the hurtbox's middle.
                if (away.sqrMagnitude <= 1e-8f) away = h.hurtBox.transform.position - position;
                away = away.sqrMagnitude > 1e-8f ? away.normalized : Vector3.up;
                h.hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * f, crit = crit,
                    position = h.hitPosition, force = away * (baseForce * f) + bonusForce, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask
                });
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        /// <summary>
        /// tracerEffectPrefab, muzzleName and smartCollision are never read in this stub, so no
        /// tracer is drawn; in RoR2 the muzzle name picks where the tracer effect starts.
        /// </summary>
        public GameObject owner, weapon, hitEffectPrefab, tracerEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, force, radius, procCoefficient = 1f, maxDistance = 200f;
        public uint bulletCount = 1;
        public string muzzleName;
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask stopperMask = LayerIndex.world.mask, hitMask = LayerIndex.CommonMasks.bullet;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;

        private float Falloff(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, distance));
                case FalloffModel.Buckshot: return Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(15f, 40f, distance));
                default: return 1f;
            }
        }

        private static Vector3 Spread(Vector3 aim, float min, float max)
        {
            Vector3 dir = aim.sqrMagnitude > 1e-8f ? aim.normalized : Vector3.forward;
            if (max <= 0f) return dir;
            float angle = Random.Range(Mathf.Min(min, max), max);
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            side = Quaternion.AngleAxis(Random.Range(0f, 360f), dir) * side;
            return Quaternion.AngleAxis(angle, side) * dir;
        }

        // Each bullet flies along its ray until the stopper mask stops it, hitting the hurtboxes it touches on the way.
        public void Fire()
        {
            TeamComponent team = owner != null ? owner.GetComponent<TeamComponent>() : null;
            TeamIndex ownerTeam = team != null ? team.teamIndex : TeamIndex.None;
            bool hitsBodies = (hitMask.value & LayerIndex.entityPrecise.mask.value) != 0;
            for (uint i = 0; i < bulletCount; i++)
            {
                Vector3 dir = Spread(aimVector, minSpread, maxSpread);
                float stop = maxDistance;
                foreach (RaycastHit wall in Physics.RaycastAll(origin, dir, maxDistance, stopperMask, QueryTriggerInteraction.Ignore))
                    if (wall.distance < stop && (wall.collider == null || wall.collider.GetComponent<HurtBox>() == null)) stop = wall.distance;
                // The bodies along the ray before the wall, nearest first, one hit each; a body stops the bullet only
                // when the stopper mask holds the bodies' layer, otherwise it pierces them all.
                var hits = new List<(HurtBox hb, float t)>();
                if (hitsBodies)
                    foreach (HurtBox hb in AttackRules.Targets(owner, ownerTeam, AttackerFiltering.NeverHitSelf))
                        if (hb.Sweep(origin, dir, radius, out float t) && t <= stop) hits.Add((hb, t));
                var struck = new HashSet<HealthComponent>();
                bool pierce = (stopperMask.value & LayerIndex.entityPrecise.mask.value) == 0;
                foreach (var (hb, t) in hits.OrderBy(h => h.t))
                {
                    if (!struck.Add(hb.healthComponent)) continue;
                    Vector3 at = origin + dir * t;
                    // The hit effect is instantiated locally and destroyed after two seconds,
                    // unlike RoR2, which spawns impact effects through its EffectManager.
                    if (hitEffectPrefab != null) Object.Destroy(Object.Instantiate(hitEffectPrefab, at, Quaternion.identity), 2f);
                    hb.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = owner, inflictor = weapon, damage = damage * Falloff(t), crit = isCrit, position = at,
                        force = dir * force, procCoefficient = procCoefficient, damageType = damageType,
                        damageColorIndex = damageColorIndex, procChainMask = procChainMask
                    });
                    if (!pierce) break;
                }
                if (hitEffectPrefab != null && struck.Count == 0 && stop < maxDistance)
                    Object.Destroy(Object.Instantiate(hitEffectPrefab, origin + dir * stop, Quaternion.identity), 2f);
            }
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true, filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;

        private struct Candidate { public HurtBox hurtBox; public float distance, angle; }
        private List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            var found = new List<Candidate>();
            foreach (HurtBox hb in HurtBox.readOnlyEnabledList.ToArray())
            {
                if (hb == null || hb.healthComponent == null) continue;
                // RoR2 searches only the hurtboxes marked as bullseyes; this stub also takes every
                // hurtbox of a body that has no hurtbox group or whose group holds no bullseye.
                bool bullseye = hb.isBullseye || hb.hurtBoxGroup == null || hb.hurtBoxGroup.bullseyeCount == 0;
                if (!bullseye || !teamMaskFilter.HasTeam(hb.teamIndex)) continue;
                Vector3 to = hb.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float angle = searchDirection.sqrMagnitude > 1e-8f ? Vector3.Angle(searchDirection, to) : 0f;
                if (angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, hb.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                found.Add(new Candidate { hurtBox = hb, distance = distance, angle = angle });
            }
            switch (sortMode)
            {
                case SortMode.Distance: found = found.OrderBy(c => c.distance).ToList(); break;
                case SortMode.Angle: found = found.OrderBy(c => c.angle).ToList(); break;
                case SortMode.DistanceAndAngle: found = found.OrderBy(c => c.distance * (1f + c.angle / 90f)).ToList(); break;
            }
            if (filterByDistinctEntity)
            {
                var seen = new HashSet<HealthComponent>();
                found = found.Where(c => seen.Add(c.hurtBox.healthComponent)).ToList();
            }
            candidates = found;
        }

        public void FilterOutGameObject(GameObject gameObject)
            => candidates.RemoveAll(c => c.hurtBox == null || c.hurtBox.healthComponent == null || c.hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
