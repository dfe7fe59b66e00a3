/*
 * Keeps the per-strike use stocks and the arrow-code entry for the Eagle special, split between a
 * component on the character and the skill state that drives it. EagleCallState turns movement
 * input into arrows and feeds each new one to EagleOne.Press, which filters EagleStratagems.All by
 * availability and code prefix. A completed code either starts a rearm or becomes Armed, after
 * which a throw hands off to EagleThrowState. Using up every non-rearm strike starts a timer, and
 * so does entering the Rearm code; when it expires, Update refills all stocks. OnGUI shows the
 * code list, the rearm countdown or the rearmed toast, for the local player only.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HalJordanRoR2
{
    // Eagle-1: a stock of uses per strike, 12 s rearm once all are spent.
    internal sealed class EagleOne : MonoBehaviour
    {
        /// <summary>
        /// Indexed by (int)EagleStrike, so each stratagem's Strike value must be below All.Length.
        /// </summary>
        private readonly int[] uses = new int[EagleStratagems.All.Length];
        /// <summary>
        /// -1 marks that no rearm is running; Rearming tests for a positive deadline.
        /// </summary>
        private float rearmUntil = -1f;
        private float readyToastUntil = -1f;
        private float failFlashUntil = -1f;
        /// <summary>
        /// Arrows typed so far; cleared on a mismatch and when the call state enters or exits, but
        /// not when a code completes.
        /// </summary>
        internal readonly List<Arrow> Entered = new List<Arrow>();
        private CharacterBody body;

        internal bool Entering { get; set; }
        /// <summary>
        /// Strike chosen by a completed code and waiting to be thrown; while it is set, the call
        /// state stops reading arrows.
        /// </summary>
        internal EagleStrike? Armed { get; set; }
        internal bool Rearming => rearmUntil > 0f;
        internal float RearmLeft => Mathf.Max(0f, rearmUntil - Time.time);
        internal bool Failing => Time.time < failFlashUntil;

        internal static bool Equipped(CharacterBody body)
        {
            return body != null && body.skillLocator != null && body.skillLocator.special != null
                && body.skillLocator.special.skillDef == GreenLanternSkills.EagleCall
                && GreenLanternSkills.EagleCall != null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            Refill();
        }

        internal int UsesLeft(EagleStrike strike) => uses[(int)strike];

        internal bool Available(EagleStrike strike)
        {
            // A running rearm blocks every entry, Rearm included.
            if (Rearming)
            {
                return false;
            }
            if (strike == EagleStrike.Rearm)
            {
                // Rearm is offered once any strike has been used.
                return EagleStratagems.All.Any(s => s.Strike != EagleStrike.Rearm && uses[(int)s.Strike] < s.Uses);
            }
            return uses[(int)strike] > 0;
        }

        // One arrow entered. Returns the stratagem that fires now, or null while waiting or failing.
        internal EagleStratagem Press(Arrow arrow)
        {
            Entered.Add(arrow);
            // A stratagem stays alive while it is available and its code starts with the arrows
            // entered so far.
            List<EagleStratagem> alive = EagleStratagems.All.Where(s => Available(s.Strike) && Matches(s, Entered)).ToList();
            if (alive.Count == 0)
            {
                // A dead prefix resets entry and flashes failure for 0.35 s; the next arrow begins
                // a new code.
                Entered.Clear();
                failFlashUntil = Time.time + 0.35f;
                RingAudio.PlayNamed("Strat_Fail", RingConfig.BlastVolume.Value);
                return null;
            }
            // A code fires the moment its full length is typed, and among several complete codes
            // the earliest in All wins. Example: for code Up, Right, Down, the third matching
            // arrow makes Entered.Count 3 and returns that stratagem.
            EagleStratagem complete = alive.FirstOrDefault(s => s.Code.Length == Entered.Count);
            RingAudio.PlayNamed(complete != null ? "Strat_Ready" : "Strat_Input", RingConfig.BlastVolume.Value);
            return complete;
        }

        internal static bool Matches(EagleStratagem stratagem, List<Arrow> entered)
        {
            // An empty list matches every stratagem.
            if (entered.Count > stratagem.Code.Length)
            {
                return false;
            }
            for (int i = 0; i < entered.Count; i++)
            {
                if (stratagem.Code[i] != entered[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal void Spend(EagleStrike strike)
        {
            uses[(int)strike] = Mathf.Max(0, uses[(int)strike] - 1);
            // Example: with two strikes at 1 and 0 uses, spending the first leaves both at zero
            // and starts the rearm; Rearm's own entry is ignored.
            if (EagleStratagems.All.All(s => s.Strike == EagleStrike.Rearm || uses[(int)s.Strike] == 0))
            {
                StartRearm();
            }
        }

        internal void StartRearm()
        {
            // Restarts the deadline from now, even if a rearm is already running. The Rearm code
            // comes here directly, so stocks refill after RearmSeconds whatever was left.
            rearmUntil = Time.time + EagleStratagems.RearmSeconds;
            Plugin.ModLogger.LogInfo("Eagle-1 rearming.");
        }

        private void Refill()
        {
            foreach (EagleStratagem stratagem in EagleStratagems.All)
            {
                uses[(int)stratagem.Strike] = stratagem.Uses;
            }
        }

        private void Update()
        {
            // Runs on every instance; the rearm sound plays only for the local player.
            if (rearmUntil > 0f && Time.time >= rearmUntil)
            {
                rearmUntil = -1f;
                Refill();
                readyToastUntil = Time.time + 2.2f;
                if (CorpsDamage.IsLocalPlayer(body))
                {
                    RingAudio.PlayNamed("Eagle_Rearm", RingConfig.BlastVolume.Value);
                }
                HalAutoTest.Trace("eagle rearmed");
            }
        }

        private void OnGUI()
        {
            if (!CorpsDamage.IsLocalPlayer(body) || !Equipped(body))
            {
                return;
            }
            // Priority order: entry list, then rearm countdown, then the rearmed toast.
            if (Entering || Armed.HasValue)
            {
                RingHud.DrawStratagems(this);
            }
            else if (Rearming)
            {
                // Rounded up, so 0.3 s left shows as 1 s.
                RingHud.DrawToast("EAGLE-1 REARMING", Mathf.CeilToInt(RearmLeft) + " s", 0.85f);
            }
            else if (Time.time < readyToastUntil)
            {
                // Alpha is twice the remaining time, clamped: full until the last 0.5 s, then
                // fading to zero.
                RingHud.DrawToast("EAGLE-1 REARMED", null, Mathf.Clamp01((readyToastUntil - Time.time) * 2f));
            }
        }
    }

    // Entering: movement reads the arrows; once armed, primary or the skill key throws the beacon.
    // Backing out refunds the stock. Rearm hands off and ends the state.
    internal sealed class EagleCallState : BaseSkillState
    {
        /// <summary>
        /// Applied through AddWalkSpeedPenalty for the whole state and removed in OnExit.
        /// </summary>
        private const float WalkPenalty = 0.92f;
        /// <summary>
        /// Minimum length of the move input on the aim axes before it counts as an arrow.
        /// </summary>
        private const float PressThreshold = 0.55f;
        /// <summary>
        /// One axis must carry at least 80% of the length. Side 0.5 and ahead 0.5 give a length of
        /// 0.707 and a bar of 0.566, so that diagonal reads as nothing. Side 0.3 and ahead 0.9 give
        /// 0.949 and 0.759, so that input reads as Up.
        /// </summary>
        private const float Dominance = 0.8f;
        private EagleOne eagle;
        private CharacterMotor.WalkSpeedPenaltyModifier slow;
        /// <summary>
        /// Last classified direction. An arrow is entered only when this changes, so holding a
        /// direction enters it once, and repeating it needs neutral or another direction in
        /// between.
        /// </summary>
        private Arrow? held;
        /// <summary>
        /// Set when leaving by throw or rearm, so OnExit skips the animation reset.
        /// </summary>
        private bool handedOff;
        /// <summary>
        /// Starts true so the key still held from activating the skill is not seen as a fresh
        /// press.
        /// </summary>
        private bool lastDown = true;

        public override void OnEnter()
        {
            base.OnEnter();
            eagle = GetComponent<EagleOne>();
            PlayCrossfade("Gesture, Override", "StratagemHold", 0.12f);
            // Animation and aim run on all instances; input handling below is authority-only.
            StartAimMode(2f, false);
            if (!isAuthority)
            {
                return;
            }
            if (eagle == null)
            {
                outer.SetNextStateToMain();
                return;
            }
            HalAutoTest.Trace("eagle list opened");
            eagle.Entering = true;
            eagle.Armed = null;
            eagle.Entered.Clear();
            // Seeds held with the current input so a direction already pushed when the list opens
            // is not typed as the first arrow.
            held = Classify(inputBank != null ? inputBank.moveVector : Vector3.zero);
            if (characterMotor != null)
            {
                slow = characterMotor.AddWalkSpeedPenalty(WalkPenalty);
            }
        }

        public override void Update()
        {
            base.Update();
            if (!isAuthority || eagle == null)
            {
                return;
            }
            if (!eagle.Armed.HasValue && inputBank != null)
            {
                ReadArrow(inputBank.moveVector);
            }
        }

        // Aim-relative axes, right and forward, with a deadband and dominance ratio.
        private Arrow? Classify(Vector3 move)
        {
            Vector3 forward = CorpsDamage.Flat(GetAimRay().direction, characterDirection != null ? characterDirection.forward : transform.forward);
            // With forward (0,0,1), Cross(up, forward) is (1,0,0), which is right in Unity's
            // left-handed axes.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float side = Vector3.Dot(move, right);
            float ahead = Vector3.Dot(move, forward);
            float magnitude = Mathf.Sqrt(side * side + ahead * ahead);
            if (magnitude < PressThreshold)
            {
                return null;
            }
            if (Mathf.Abs(ahead) >= Dominance * magnitude)
            {
                return ahead > 0f ? Arrow.Up : Arrow.Down;
            }
            if (Mathf.Abs(side) >= Dominance * magnitude)
            {
                return side > 0f ? Arrow.Right : Arrow.Left;
            }
            return null;
        }

        internal void ReadArrow(Vector3 move)
        {
            Arrow? read = Classify(move);
            if (read == held)
            {
                return;
            }
            held = read;
            if (read == null)
            {
                return;
            }
            EagleStratagem fired = eagle.Press(read.Value);
            HalAutoTest.Trace($"eagle arrow {read.Value} -> {string.Join("", eagle.Entered.Select(a => a.ToString()[0]))}{(fired != null ? " = " + fired.Name : "")}");
            if (fired == null)
            {
                return;
            }
            // Rearm spends no stock and refunds nothing; it starts the timer, calls
            // EagleRun.Depart and leaves the state.
            if (fired.Strike == EagleStrike.Rearm)
            {
                eagle.StartRearm();
                EagleRun.Depart(base.characterBody);
                handedOff = true;
                outer.SetNextStateToMain();
                return;
            }
            eagle.Armed = fired.Strike;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(2f, false);
            if (!isAuthority || eagle == null)
            {
                return;
            }
            EagleStrike? armed = eagle.Armed;
            bool down = IsKeyDownAuthority();
            bool press = down && !lastDown;
            lastDown = down;
            bool toggle = RingConfig.EagleToggle.Value;
            bool primaryPressed = inputBank != null && inputBank.skill1.justPressed;
            // In hold mode, releasing the skill key throws when armed and cancels when not. In
            // toggle mode, a second press does the same. Once armed, primary throws in both modes.
            bool throwNow = armed.HasValue && (toggle ? (press || primaryPressed) : !down || primaryPressed);
            bool cancel = !armed.HasValue && (toggle ? press : !down);
            if (press)
            {
                // Claims the special press so it is not taken up again by the skill slot.
                inputBank.skill4.hasPressBeenClaimed = true;
                HalAutoTest.Trace($"eagle special pressed at {fixedAge:0.00} s (armed={(armed.HasValue ? armed.Value.ToString() : "none")})");
            }
            if (throwNow)
            {
                Ray aim = GetAimRay();
                Transform hand = CombatHelpers.FindChild(this, "HandR");
                // Right hand if the model has one, else 0.4 above the body's core.
                Vector3 origin = hand != null ? hand.position : characterBody.corePosition + Vector3.up * 0.4f;
                handedOff = true;
                outer.SetNextState(new EagleThrowState
                {
                    Strike = armed.Value,
                    Origin = origin,
                    Velocity = aim.direction * EagleStratagems.ThrowSpeed + Vector3.up * 5f,
                    Seed = Random.Range(1, int.MaxValue)
                });
            }
            else if (cancel)
            {
                HalAutoTest.Trace("eagle list closed");
                // Backing out without arming returns the stock the activation took.
                activatorSkillSlot?.AddOneStock();
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (!handedOff)
            {
                PlayCrossfade("Gesture, Override", "BufferEmpty", 0.15f);
            }
            if (slow != null && characterMotor != null)
            {
                characterMotor.RemoveWalkSpeedPenalty(slow);
            }
            // Every exit path clears the entry state, so the next activation starts empty.
            if (isAuthority && eagle != null)
            {
                eagle.Entering = false;
                eagle.Armed = null;
                eagle.Entered.Clear();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }
}
