/*
 * Runs as an entity state in two phases that share fixedAge. OnEnter shortens the charge delay by
 * attack speed and shows a charge effect. FixedUpdate switches to firing once that delay has
 * passed. While firing, the authority side pays out damage ticks through an accumulator and spends
 * ring power on each fixed step. Update re-aims the laser visual every frame from its own
 * world-only raycast. OnExit removes whichever effects exist, so leaving during the charge or
 * during the beam cleans up either way.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Held skill: after a short charge the ring projects a solid beam along the aim ray,
    // ticking damage and draining ring power while the input is held.
    internal sealed class RingBeamFire : BaseSkillState
    {
        /// <summary>
        /// Only this delay is divided by attack speed, in OnEnter. The beam limits and tick rate
        /// are not, so faster attack speed shortens only the wind-up.
        /// </summary>
        private const float ChargeTime = 0.35f;
        private const float MinimumBeam = 0.4f;
        private const float MaximumBeam = 3f;
        /// <summary>
        /// Ticks per second. With TickCoefficient 0.45 the beam deals 4.5 times damageStat per
        /// second, or about 13.5 times over the 3 s maximum.
        /// </summary>
        private const float TickRate = 10f;
        private const float TickCoefficient = 0.45f;
        private const float TickProc = 0.3f;
        private const float Range = 120f;
        private const float Radius = 1.1f;
        /// <summary>
        /// Spent in proportion to fixed-step time, so a full 3 s beam costs 18 power.
        /// </summary>
        private const float PowerPerSecond = 6f;

        private Transform muzzle = null!;
        private RingPowerController ring = null!;
        private GameObject? chargeEffect;
        private GameObject? laser;
        private Transform? laserEnd;
        private float chargeTime;
        private bool firing;
        private float beamAge;
        private float tick;
        private float burstTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            muzzle = CombatHelpers.FindChild(this, "HandR") ?? transform;
            ring = GetComponent<RingPowerController>();
            // Example: attack speed 1.4 gives 0.35 / 1.4 = 0.25 s. The 0.1 floor caps the delay at
            // 3.5 s for very low or zero attack speed.
            chargeTime = ChargeTime / Mathf.Max(0.1f, attackSpeedStat);
            StartAimMode(2f);
            PlayCrossfade("Gesture, Override", "RingBeamHold", 0.1f);
            if (RingBeamAssets.Charge != null)
                chargeEffect = Object.Instantiate(RingBeamAssets.Charge, muzzle.position, muzzle.rotation, muzzle);
            ConstructEffects.SpawnBurst(muzzle.position, 0.8f, chargeTime);
            // Only the authority leaves early, and only when less than one unit of power remains.
            // Without a ring component the check is skipped and the skill goes ahead.
            if (isAuthority && ring != null && ring.Available < 1f)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Gives the visual endpoint only: the hit point on world geometry within Range, or else
        /// the point Range metres along the aim. FireTick's own bullets decide the damage.
        /// </summary>
        private Vector3 BeamEnd(out Ray aim)
        {
            aim = GetAimRay();
            return Physics.Raycast(aim, out var wall, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? wall.point
                : aim.GetPoint(Range);
        }

        // The beam is placed every rendered frame, not just on fixed updates.
        public override void Update()
        {
            base.Update();
            if (laser == null) return;
            var end = BeamEnd(out var aim);
            laser.transform.SetPositionAndRotation(muzzle.position, Quaternion.LookRotation(end - muzzle.position));
            if (laserEnd != null) laserEnd.position = end;
            // Bursts at the endpoint are paced by elapsed time, one per 0.08 s. A frame longer
            // than that still yields just one burst.
            burstTimer -= Time.deltaTime;
            if (burstTimer <= 0f)
            {
                burstTimer = 0.08f;
                ConstructEffects.SpawnBurst(end, 1.6f, 0.16f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(2f);
            // This runs on every instance, not only the authority, so each client shows the laser.
            // StartBeam sets firing, so the beam starts once.
            if (!firing && fixedAge >= chargeTime) StartBeam();
            if (!firing) return;
            var dt = GetDeltaTime();
            beamAge += dt;
            // beamAge advances on every instance, but damage, power spending and ending the state
            // happen only on the authority.
            if (!isAuthority) return;
            tick -= dt;
            // tick starts at zero, so the first firing step fires at once. After that the
            // accumulator keeps the long-run rate at 10 per second and fires several ticks in one
            // step when dt exceeds 0.1 s.
            while (tick <= 0f)
            {
                tick += 1f / TickRate;
                FireTick();
            }
            ring?.SpendPower(PowerPerSecond * dt);
            // Releasing ends the beam once the minimum has passed; it also ends at the
            // maximum length or when the ring is empty.
            if ((!IsKeyDownAuthority() && beamAge >= MinimumBeam) || beamAge >= MaximumBeam ||
                (ring != null && ring.Available <= 0f))
                outer.SetNextStateToMain();
        }

        private void StartBeam()
        {
            firing = true;
            if (chargeEffect != null) Object.Destroy(chargeEffect);
            if (RingBeamAssets.Laser != null)
            {
                laser = Object.Instantiate(RingBeamAssets.Laser, muzzle.position, muzzle.rotation);
                var locator = laser.GetComponent<ChildLocator>();
                laserEnd = locator != null ? locator.FindChild("LaserEnd") : null;
            }
            RoR2.Util.PlaySound(RingBeamAssets.FireSound, gameObject);
            RoR2.Util.PlaySound(RingBeamAssets.LoopSound, gameObject);
            if (CorpsDamage.IsLocalPlayer(characterBody))
                RingAudio.PlayBlast();
            GetComponent<HalMotion>()?.Punch(0.8f);
            HalAutoTest.Trace($"ring beam firing (laser={laser != null}, end={laserEnd != null})");
        }

        /// <summary>
        /// Each tick re-reads the aim ray and fires one zero-spread bullet, 1.1 m thick, that world
        /// geometry stops. Crit is rolled separately for each tick.
        /// </summary>
        private void FireTick()
        {
            var aim = GetAimRay();
            var attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aim.origin,
                aimVector = aim.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1u,
                damage = damageStat * TickCoefficient,
                force = Range,
                procCoefficient = TickProc,
                maxDistance = Range,
                radius = Radius,
                smartCollision = true,
                stopperMask = LayerIndex.world.mask,
                hitMask = LayerIndex.CommonMasks.bullet,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = DamageType.Generic,
                hitEffectPrefab = null,
                tracerEffectPrefab = null,
            };
            attack.Fire();
        }

        public override void OnExit()
        {
            if (chargeEffect != null) Object.Destroy(chargeEffect);
            if (laser != null) Object.Destroy(laser);
            // The stop sound pairs with the loop started in StartBeam, so it plays only if the
            // beam actually began.
            if (firing) RoR2.Util.PlaySound(RingBeamAssets.StopSound, gameObject);
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
