// Stand-in for RoR2's InputBankTest (+ButtonState), TeamComponent, TeamIndex and TeamMask.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment, interact;
        private Vector3 aim;
        private bool hasAim;
        public Vector3 aimDirection
        {
            get => hasAim ? aim : transform.forward;
            set { if (value.sqrMagnitude > 1e-8f) { aim = value.normalized; hasAim = true; } }
        }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b != null ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static TeamMask all { get { var m = new TeamMask(); for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) m.AddTeam(t); return m; } }
        public static TeamMask allButNeutral { get { var m = all; m.RemoveTeam(TeamIndex.Neutral); return m; } }
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a |= (byte)(1 << (int)team); }
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        // Every real team but the given one and the neutral team.
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
    }

    /// <summary>
    /// The game's TeamComponent is a NetworkBehaviour that syncs its team to clients; this stub
    /// keeps the team only on the local machine.
    /// </summary>
    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = new List<TeamComponent>[(int)TeamIndex.Count];
        private static readonly ReadOnlyCollection<TeamComponent>[] readOnly = new ReadOnlyCollection<TeamComponent>[(int)TeamIndex.Count];
        private static readonly ReadOnlyCollection<TeamComponent> empty = new List<TeamComponent>().AsReadOnly();
        static TeamComponent()
        {
            for (int i = 0; i < members.Length; i++) { members[i] = new List<TeamComponent>(); readOnly[i] = members[i].AsReadOnly(); }
        }
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
            => team >= 0 && team < TeamIndex.Count ? readOnly[(int)team] : empty;

        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private bool registered;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (value == _teamIndex) return;
                Unregister();
                _teamIndex = value;
                if (isActiveAndEnabled) Register();
            }
        }
        public CharacterBody body => GetComponent<CharacterBody>();

        private void Register()
        {
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count && !members[(int)_teamIndex].Contains(this)) members[(int)_teamIndex].Add(this);
            registered = true;
        }
        private void Unregister()
        {
            foreach (var list in members) list.Remove(this);
            registered = false;
        }
        private void OnEnable() => Register();
        private void OnDisable() => Unregister();
        private void OnDestroy() { if (registered) Unregister(); }
    }
}
