// Stand-in for RoR2's EntityStates.SurvivorPod: the drop pod's descent, landing, release of its passenger, and rest.
using RoR2;
using UnityEngine;

namespace EntityStates.SurvivorPod
{
    // Falls straight down at descentSpeed, frame by frame (the pod is animated, not simulated), until it meets the world below it.
    public class Descent : EntityState
    {
        public static float descentSpeed = 30f;
        private float groundY;
        private bool landed;

        public override void OnEnter()
        {
            base.OnEnter();
            // The nearest world surface below that is not part of the pod itself.
            groundY = float.NegativeInfinity;
            foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 2000f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                if ((hit.collider == null || !hit.collider.transform.IsChildOf(transform)) && hit.point.y > groundY)
                    groundY = hit.point.y;
            if (float.IsNegativeInfinity(groundY)) groundY = 0f;
        }

        public override void Update()
        {
            base.Update();
            Vector3 p = transform.position;
            p.y = Mathf.Max(groundY, p.y - descentSpeed * Time.deltaTime);
            transform.position = p;
            if (p.y <= groundY && isAuthority && !landed)
            {
                landed = true;
                Util.PlaySound("Play_UI_podImpact", gameObject);
                outer.SetNextState(new Landed());
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Waits on the ground until the passenger presses a button (jump, a skill or interact).
    public class Landed : EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var seat = GetComponent<VehicleSeat>();
            var body = seat != null ? seat.currentPassengerBody : null;
            var input = body != null ? body.inputBank : null;
            if (!isAuthority) return;
            if (body == null || (input != null && (input.jump.justPressed || input.interact.justPressed || input.skill1.justPressed
                || input.skill2.justPressed || input.skill3.justPressed || input.skill4.justPressed)))
                outer.SetNextState(new Release());
        }
    }

    // Opens the door and, after exitDelay, puts the passenger out in front of the pod with a small hop.
    public class Release : EntityState
    {
        public static float exitDelay = 0.3f;
        public static float exitDistance = 2f;
        public static float exitHopSpeed = 6f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_UI_podOpen", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < exitDelay || !isAuthority) return;
            var seat = GetComponent<VehicleSeat>();
            var body = seat != null ? seat.currentPassengerBody : null;
            if (body != null)
            {
                seat.EjectPassenger();
                Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
                TeleportHelper.TeleportBody(body, transform.position + forward.normalized * exitDistance);
                if (body.characterMotor != null) body.characterMotor.velocity = Vector3.up * exitHopSpeed + forward.normalized * 2f;
            }
            outer.SetNextState(new ReleaseFinished());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The open, empty pod.
    public class ReleaseFinished : EntityState { }
}
