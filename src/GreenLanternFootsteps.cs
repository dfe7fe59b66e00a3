using System;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // Footsteps driven by the Run/Sprint animator states: a FootstepHandler configured from the
    // Commando's plays the sounds and dust, while this component decides when each foot plants
    // from the state's normalized time. Footstep calls are caught; a failure disables the component.
    internal sealed class GreenLanternFootsteps : MonoBehaviour
    {
        internal struct Settings
        {
            // everything from the source FootstepHandler params except should-play (their mod's choice)
            internal string Step, Lift, SprintStep, SprintLift;
            internal bool Dust;
            internal GameObject DustPrefab;
            /// <summary>
            /// Adds the handler first, because this component's Awake looks it up on the same
            /// model.
            /// </summary>
            internal void Apply(GameObject model)
            {
                var handler = model.AddComponent<FootstepHandler>();
                handler.baseFootstepString = Step;
                handler.baseFootliftString = Lift;
                handler.sprintFootstepOverrideString = SprintStep;
                handler.sprintFootliftOverrideString = SprintLift;
                handler.enableFootstepDust = Dust;
                handler.footstepDustPrefab = DustPrefab;
                model.AddComponent<GreenLanternFootsteps>();
                Plugin.ModLogger.LogInfo($"Green Lantern footsteps: step={Step}, sprint={SprintStep ?? "none"}, dust={Dust && DustPrefab != null}.");
            }
        }

        internal static Settings Capture(FootstepHandler source)
        {
            if (source == null)
            {
                Plugin.ModLogger.LogWarning("Commando has no FootstepHandler; Green Lantern uses Play_Player_footstep without dust.");
                // Only the step sound is set, leaving lift, sprint sounds and dust unset.
                return new Settings { Step = "Play_Player_footstep" };
            }
            return new Settings
            {
                Step = source.baseFootstepString,
                Lift = source.baseFootliftString,
                SprintStep = source.sprintFootstepOverrideString,
                SprintLift = source.sprintFootliftOverrideString,
                Dust = source.enableFootstepDust,
                DustPrefab = source.footstepDustPrefab,
            };
        }

        // Cycle phases at which the left and right foot plant.
        private const float LeftPlant = 0.25f;
        private const float RightPlant = 0.75f;
        private Animator animator;
        private FootstepHandler handler;
        private int lastState;
        private float lastPhase = -1f;

        private void Awake()
        {
            animator = GetComponent<Animator>();
            handler = GetComponent<FootstepHandler>();
        }

        private static readonly int RunState = Animator.StringToHash("Run");
        private static readonly int SprintState = Animator.StringToHash("Sprint");

        private void Update()
        {
            if (animator == null || handler == null)
            {
                return;
            }
            var state = animator.GetCurrentAnimatorStateInfo(0);
            int hash = state.shortNameHash;
            // Phase is tracked only while the state stays Run or Sprint. Any change or other state
            // resets tracking, so a plant isn't triggered by the phase jump at the switch.
            if (hash != lastState || (hash != RunState && hash != SprintState))
            {
                lastState = hash;
                lastPhase = -1f; // state switch: anchor at the next frame's phase
                return;
            }
            // Looping states have normalizedTime above 1, so only the fraction is the cycle phase.
            float phase = Mathf.Repeat(state.normalizedTime, 1f);
            // The first frame after a reset only records the phase, with no step.
            if (lastPhase >= 0f)
            {
                if (Crossed(lastPhase, phase, LeftPlant)) Step("FootL");
                if (Crossed(lastPhase, phase, RightPlant)) Step("FootR");
            }
            lastPhase = phase;
        }

        private void Step(string foot)
        {
            try
            {
                handler.Footstep(foot, null);
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogWarning($"Green Lantern footsteps disabled: {e}");
                // Disabling stops further footsteps from failing every frame.
                enabled = false;
            }
        }

        // Whether the mark lies between last frame's phase and this frame's, modulo 1,
        // including across the wrap from the end of one cycle to the start of the next.
        private static bool Crossed(float from, float to, float mark)
        {
            // The interval is half-open, (from, to]. Going from 0.9 to 0.1 wraps past the end, so
            // it counts a mark at 0.05 but not one at 0.25.
            return to >= from ? from < mark && mark <= to : mark > from || mark <= to;
        }
    }
}
