// Stand-in for RoR2's CharacterMotor (velocity + gravity integration, ground contact, jumps, flight/anti-gravity counts) and CharacterDirection.
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity()
            => antiGravityNeutralizerCount > 0 || (environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0);
    }

    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;
        public bool CheckShouldBeFlying() => channeledFlightGranterCount > 0;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public sealed class WalkSpeedPenaltyModifier { public float penalty; }

        public Vector3 velocity, moveDirection, rootMotion;
        public float mass = 100f, airControl = 0.25f;
        public int jumpCount;
        public CharacterGravityParameters gravityParameters;
        public CharacterFlightParameters flightParameters;
        public bool isGrounded { get; private set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity() && !isFlying;
        public bool isFlying => flightParameters.CheckShouldBeFlying();

        private List<WalkSpeedPenaltyModifier> penalties;
        public WalkSpeedPenaltyModifier AddWalkSpeedPenalty(float penalty)
        {
            var m = new WalkSpeedPenaltyModifier { penalty = penalty };
            (penalties ??= new List<WalkSpeedPenaltyModifier>()).Add(m);
            return m;
        }
        public void RemoveWalkSpeedPenalty(WalkSpeedPenaltyModifier modifier) => penalties?.Remove(modifier);
        public float walkSpeedPenaltyCoefficient
        {
            get { float c = 1f; if (penalties != null) foreach (var p in penalties) c *= 1f - Mathf.Clamp01(p.penalty); return c; }
        }

        private KinematicCharacterMotor kcm;
        public KinematicCharacterMotor Motor => kcm != null && kcm.gameObject == gameObject ? kcm : (kcm = GetComponent<KinematicCharacterMotor>());
        private CharacterBody cachedBody;
        private CharacterBody body => cachedBody != null && cachedBody.gameObject == gameObject ? cachedBody : (cachedBody = GetComponent<CharacterBody>());

        private void Awake()
        {
            penalties = null;
            if (Motor == null) kcm = gameObject.AddComponent<KinematicCharacterMotor>();
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false)
        {
            Vector3 dv = force / Mathf.Max(mass, 1f);
            // A shove on the ground needs enough lift to leave it.
            if (isGrounded && dv.y > 0.1f) { isGrounded = false; Motor?.ForceUnground(0.1f); }
            velocity += dv;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody b = body;
            if (b != null && b.currentVehicle != null) { rootMotion = Vector3.zero; return; }
            bool stunned = GetComponent<SetStateOnHurt>() is SetStateOnHurt s && s != null && s.isStunned;
            bool alive = b == null || b.healthComponent == null || b.healthComponent.alive;

            // Walk: the velocity turns toward the wanted one (moveDirection x speed) at the body's acceleration.
            Vector3 wish = alive && !stunned ? moveDirection * ((b != null ? b.moveSpeed : 7f) * walkSpeedPenaltyCoefficient) : Vector3.zero;
            float accel = (b != null ? b.acceleration : 80f) * (isGrounded || isFlying ? 1f : airControl) * dt;
            if (isFlying) velocity = Vector3.MoveTowards(velocity, wish, accel);
            else
            {
                Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(wish.x, 0f, wish.z), accel);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
            if (useGravity) velocity += Physics.gravity * dt;

            float footOffset = b != null ? b.footOffset : 0f;
            Vector3 from = transform.position;
            Vector3 to = from + rootMotion + velocity * dt;
            rootMotion = Vector3.zero;
            bool unground = Motor != null && Motor.MustUnground();

            // Ground contact: the World surface under the feet (the y = 0 plane at least), probed down from
            // the body's centre so feet that start sunk into the ground are pushed back out on top of it.
            float toFoot = to.y - footOffset;
            float ground = float.NegativeInfinity;
            float probeTop = Mathf.Max(from.y, to.y) + 0.5f;
            // Ground here comes from a raycast against the World layer, with a flat floor at y = 0
            // as the fallback when nothing is hit. The game has no such built-in floor and reads
            // ground contact from the KinematicCharacterMotor's own probing.
            if (Physics.Raycast(new Vector3(to.x, probeTop, to.z), Vector3.down, out RaycastHit hit, probeTop - toFoot + 0.05f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                ground = hit.point.y;
            else if (toFoot <= 0.05f && Mathf.Max(from.y, to.y) >= -0.05f) ground = 0f;

            bool wasGrounded = isGrounded;
            if (!unground && velocity.y <= 0f && toFoot <= ground + 0.05f)
            {
                float impact = -velocity.y;
                to.y = ground + footOffset;
                velocity.y = 0f;
                isGrounded = true;
                if (!wasGrounded)
                {
                    jumpCount = 0;
                    b?.healthComponent?.TakeFallDamage(impact);
                }
            }
            else isGrounded = false;
            // This stub writes transform.position directly, so the KinematicCharacterMotor neither
            // moves the body nor resolves its collisions. In the game, the velocity is handed to
            // the KinematicCharacterMotor, which moves the body and handles collisions.
            transform.position = to;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        private float yaw;
        private bool hasYaw;

        private Transform Target()
        {
            if (targetTransform != null) return targetTransform;
            var ml = GetComponent<ModelLocator>();
            return ml != null ? ml.modelBaseTransform : null;
        }

        private float Yaw()
        {
            if (!hasYaw)
            {
                Transform t = Target();
                yaw = (t != null ? t : transform).eulerAngles.y;
                hasYaw = true;
            }
            return yaw;
        }

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, Yaw(), 0f) * Vector3.forward;
            set
            {
                Vector3 flat = new Vector3(value.x, 0f, value.z);
                if (flat.sqrMagnitude < 1e-8f) return;
                yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                hasYaw = true;
                Apply();
            }
        }

        private void Apply()
        {
            Transform t = Target();
            if (t != null) t.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void Awake() => hasYaw = false;

        private void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                float delta = Mathf.Repeat(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg - Yaw() + 180f, 360f) - 180f;
                yaw += Mathf.Clamp(delta, -turnSpeed * Time.deltaTime, turnSpeed * Time.deltaTime);
            }
            else Yaw();
            Apply();
        }
    }
}
