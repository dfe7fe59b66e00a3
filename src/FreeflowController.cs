/*
 * Tracks a character's melee combo. NextStep cycles a six-step strike sequence that restarts after
 * a pause; RegisterHits adds one to Combo for each strike that hit something and grants willpower
 * to a RingPowerController; Update clears Combo after ComboResetSeconds without a hit. Freshness
 * and DamageMultiplier are derived from Combo and the last hit time. AcquireTarget locks the best
 * enemy in a cone, and Update drops it once it dies.
 */
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using HalJordanRoR2;

namespace HalJordanRoR2
{
    internal sealed class FreeflowController : MonoBehaviour
    {
        /// <summary>
        /// NextStep returns steps 0 through 5.
        /// </summary>
        internal const int StepCount = 6;
        // Combo (hits landed) at which the freeflow aura turns on.
        internal const int FreeflowCombo = 2;
        private const float StepResetSeconds = 1.1f;
        private const float LockAngle = 40f;
        private CharacterBody body;
        private RingPowerController ring;
        /// <summary>
        /// Starting at −1 with times ten seconds back makes the first NextStep return 0.
        /// </summary>
        private int step = -1;
        private float lastStrikeTime = -10f;
        private float lastHitTime = -10f;

        internal int Combo { get; private set; }
        internal int StrikeCount { get; private set; }
        internal int LastVariant { get; set; }
        internal float LastStrikeTime => lastStrikeTime;
        internal RoR2.HurtBox LockedTarget { get; private set; }
        internal bool OverridingMovement { get; set; }
        // Last time the body was sprinting.
        internal float LastSprintTime { get; private set; } = -10f;
        /// <summary>
        /// Worked example: with ComboResetSeconds 2 and 0.5 s since the last hit, 1 − 0.25 = 0.75.
        /// </summary>
        internal float Freshness => Combo <= 0
            ? 0f
            : Mathf.Clamp01(1f - (Time.time - lastHitTime) / RingConfig.ComboResetSeconds.Value);
        /// <summary>
        /// Worked example: Combo 3 with 0.1 per hit gives 1.3; stacks beyond ComboMaxStacks add
        /// nothing.
        /// </summary>
        internal float DamageMultiplier =>
            1f + Mathf.Min(Combo, RingConfig.ComboMaxStacks.Value) * RingConfig.ComboDamagePerHit.Value;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Update()
        {
            if (body != null && body.isSprinting) LastSprintTime = Time.time;
            if (Combo > 0 && Time.time - lastHitTime > RingConfig.ComboResetSeconds.Value)
            {
                Combo = 0;
            }
            if (LockedTarget != null
                && (LockedTarget.healthComponent == null || !LockedTarget.healthComponent.alive))
            {
                LockedTarget = null;
            }
        }

        // Advances the strike sequence, restarting it after a pause.
        internal int NextStep()
        {
            // A gap over 1.1 s restarts at 0; otherwise the step wraps, so step 5 is followed by
            // 0.
            step = Time.time - lastStrikeTime > StepResetSeconds ? 0 : (step + 1) % StepCount;
            lastStrikeTime = Time.time;
            StrikeCount++;
            return step;
        }

        internal void RegisterHits(int hitCount)
        {
            if (hitCount <= 0)
            {
                return;
            }
            Combo += 1; // per strike, regardless of how many targets it hit
            lastHitTime = Time.time;
            // The RingPowerController is looked up on first use and cached.
            ring = ring != null ? ring : GetComponent<RingPowerController>();
            // The combo bonus stops growing at 20, e.g. Combo 5 grants WillpowerPerHit + 5 ×
            // WillpowerComboBonus.
            ring?.GainWillpower(
                RingConfig.WillpowerPerHit.Value
                + Mathf.Min(Combo, 20) * RingConfig.WillpowerComboBonus.Value);
        }

        internal HurtBox AcquireTarget(Ray aimRay, float range)
        {
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = true,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = range,
                maxAngleFilter = LockAngle,
                sortMode = BullseyeSearch.SortMode.None,
                filterByDistinctEntity = true,
            };
            search.RefreshCandidates();
            // Removes the caster from the candidates.
            search.FilterOutGameObject(gameObject);
            // Ranked by distance × (1 + angle/40): a target 10 units off at 20° scores 15 and
            // loses to one 12 units away dead ahead, which scores 12.
            LockedTarget = search.GetResults()
            .Where(h => h != null && h.healthComponent != null && h.healthComponent.alive)
            .OrderBy(h =>
            {
                var toward = h.transform.position - aimRay.origin;
                var angle = Vector3.Angle(aimRay.direction, toward);
                return toward.magnitude * (1f + angle / LockAngle);
            })
            .FirstOrDefault();
            return LockedTarget;
        }
    }
}
