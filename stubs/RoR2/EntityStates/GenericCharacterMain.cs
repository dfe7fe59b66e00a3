// Stand-in for RoR2's EntityStates.GenericCharacterMain: a body's main state (input -> movement, facing, sprint, jumps, skills).
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        private static readonly int IsMovingParam = Animator.StringToHash("isMoving");
        private static readonly int IsSprintingParam = Animator.StringToHash("isSprinting");
        private static readonly int IsGroundedParam = Animator.StringToHash("isGrounded");

        private Vector3 moveVector;
        private Vector3 aimDirection;
        private bool jumpInputReceived;
        private bool sprintInputReceived;
        private Animator modelAnimator;

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
        }

        // Inputs are read at the fixed rate the input bank's buttons are pushed at.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inputBank != null)
            {
                moveVector = inputBank.moveVector;
                aimDirection = inputBank.aimDirection;
                jumpInputReceived = inputBank.jump.justPressed;
                sprintInputReceived = inputBank.sprint.down;
            }
            else
            {
                moveVector = Vector3.zero;
                jumpInputReceived = sprintInputReceived = false;
            }
            HandleMovements();
            ProcessJump();
            PerformSkillInputs();
            UpdateAnimationParameters();
        }

        public virtual void HandleMovements()
        {
            if (!isAuthority) return;
            if (characterMotor != null) characterMotor.moveDirection = moveVector;
            Vector3 flatMove = Vector3.ProjectOnPlane(moveVector, Vector3.up);
            Vector3 flatAim = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            if (characterBody != null)
            {
                // Sprint starts from the key and stops when standing still or moving against the aim.
                if (sprintInputReceived) characterBody.isSprinting = true;
                if (characterBody.isSprinting && (flatMove.sqrMagnitude < 0.01f
                    || (flatAim.sqrMagnitude > 0.0001f && Vector3.Dot(flatAim.normalized, flatMove.normalized) < 0f)))
                    characterBody.isSprinting = false;
            }
            if (characterDirection != null)
            {
                bool aiming = characterBody != null && characterBody.shouldAim && !characterBody.isSprinting;
                characterDirection.moveVector = aiming && flatAim.sqrMagnitude > 0.0001f ? flatAim.normalized : flatMove;
            }
        }

        // A jump press spends one of the body's jumps: upward speed of jumpPower, off the ground.
        public virtual void ProcessJump()
        {
            if (!isAuthority || !jumpInputReceived || characterMotor == null || characterBody == null) return;
            jumpInputReceived = false;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            if (characterMotor.Motor != null) characterMotor.Motor.ForceUnground(0.1f);
            Vector3 v = characterMotor.velocity;
            // Only the upward speed is set here, with no sound or effect; the game's jump also
            // plays jump effects and can change horizontal speed.
            v.y = characterBody.jumpPower;
            characterMotor.velocity = v;
            characterMotor.jumpCount++;
        }

        // Each held skill button tries its slot; a must-key-press skill needs a press not yet claimed.
        private void PerformSkillInputs()
        {
            if (!isAuthority || inputBank == null || skillLocator == null) return;
            if (TryFire(skillLocator.primary, inputBank.skill1.down, inputBank.skill1.hasPressBeenClaimed)) inputBank.skill1.hasPressBeenClaimed = true;
            if (TryFire(skillLocator.secondary, inputBank.skill2.down, inputBank.skill2.hasPressBeenClaimed)) inputBank.skill2.hasPressBeenClaimed = true;
            if (TryFire(skillLocator.utility, inputBank.skill3.down, inputBank.skill3.hasPressBeenClaimed)) inputBank.skill3.hasPressBeenClaimed = true;
            if (TryFire(skillLocator.special, inputBank.skill4.down, inputBank.skill4.hasPressBeenClaimed)) inputBank.skill4.hasPressBeenClaimed = true;
        }

        private static bool TryFire(GenericSkill slot, bool down, bool claimed)
            => down && slot != null && (!slot.mustKeyPress || !claimed) && slot.ExecuteIfReady();

        protected virtual void UpdateAnimationParameters()
        {
            if (modelAnimator == null) return;
            modelAnimator.SetBool(IsMovingParam, characterMotor != null && Vector3.ProjectOnPlane(characterMotor.velocity, Vector3.up).sqrMagnitude > 0.01f);
            modelAnimator.SetBool(IsSprintingParam, characterBody != null && characterBody.isSprinting);
            modelAnimator.SetBool(IsGroundedParam, characterMotor == null || characterMotor.isGrounded);
        }
    }
}
