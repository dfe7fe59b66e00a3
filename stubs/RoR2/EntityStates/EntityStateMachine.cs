// Stand-in for RoR2's EntityStateMachine (named state machine: next state, main state, interrupt priority) and NetworkStateMachine.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public CommonComponentCache commonComponents;

        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }

        // The components states read, looked up once when the machine wakes.
        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public InputBankTest inputBank;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;
            public ModelLocator modelLocator;
            public TeamComponent teamComponent;
            public Rigidbody rigidbody;

            public CommonComponentCache(GameObject go)
            {
                characterBody = go.GetComponent<CharacterBody>();
                characterMotor = go.GetComponent<CharacterMotor>();
                characterDirection = go.GetComponent<CharacterDirection>();
                inputBank = go.GetComponent<InputBankTest>();
                healthComponent = go.GetComponent<HealthComponent>();
                skillLocator = go.GetComponent<SkillLocator>();
                modelLocator = go.GetComponent<ModelLocator>();
                teamComponent = go.GetComponent<TeamComponent>();
                rigidbody = go.GetComponent<Rigidbody>();
            }
        }

        private void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            state = null;
            nextState = null;
        }

        private void Start()
        {
            // Again at Start, so components added after this one on a body built in code are seen too.
            commonComponents = new CommonComponentCache(gameObject);
            if (state == null && nextState == null)
            {
                var initial = Instantiate(initialStateType);
                if (initial != null) SetState(initial);
            }
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            state?.Update();
        }

        private void OnDestroy()
        {
            // The running state gets its exit, so what it added (counts, effects) is undone.
            var last = state;
            state = null;
            nextState = null;
            last?.OnExit();
        }

        private static EntityState Instantiate(SerializableEntityStateType type)
            => type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : null;

        // Queued; entered at the start of the machine's next fixed step.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) throw new ArgumentNullException(nameof(newNextState));
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            var main = Instantiate(mainStateType);
            if (main != null) SetNextState(main);
        }

        // Exits the current state and enters the new one at once.
        public void SetState(EntityState newState)
        {
            if (newState == null) throw new ArgumentNullException(nameof(newState));
            if (ReferenceEquals(nextState, newState)) nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        // The pending state, when there is one, is what an interrupt has to beat.
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        internal bool HasPendingState() => nextState != null;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (gameObject == null) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
    }

    // Holds the body's machines whose states would be sent to other players; the single-player host has none to send to.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
