// Stand-in for RoR2's CharacterMaster, MasterSummon and PlayerCharacterMasterController (who owns a body, and the player's controls).
using UnityEngine;

namespace RoR2
{
    // Owns a body: spawns it from bodyPrefab on its team, with its loadout.
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        internal Loadout loadout = new Loadout();
        private CharacterBody body;

        public CharacterBody GetBody() => body;

        /// <summary>
        /// The body is only instantiated here, not spawned on the network as the game does on the
        /// server.
        /// </summary>
        internal CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyPrefab == null) return null;
            if (body != null) Destroy(body.gameObject);
            GameObject instance = Instantiate(bodyPrefab, position, rotation);
            loadout.bodyLoadoutManager.ApplyTo(instance, BodyCatalog.FindBodyIndex(bodyPrefab.name));
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = instance.GetComponent<TeamComponent>();
            if (team != null) team.teamIndex = teamIndex;
            return body;
        }

        // Kills the body for good and removes the master.
        public void TrueKill()
        {
            if (body != null && body.healthComponent != null && body.healthComponent.alive) body.healthComponent.Suicide();
            Destroy(gameObject);
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        /// <summary>
        /// The team member limit is never checked here, so ignoreTeamMemberLimit has no effect; in
        /// the game a full team stops the summon unless that flag is set.
        /// </summary>
        public CharacterMaster Perform()
        {
            CharacterMaster prefabMaster = masterPrefab != null ? masterPrefab.GetComponent<CharacterMaster>() : null;
            if (prefabMaster == null) return null;
            CharacterMaster master = Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    // The player's keys and mouse into the body's input bank: move and aim each frame, buttons each fixed step.
    [DefaultExecutionOrder(-1000)]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        internal NetworkUser networkUser;
        private CharacterMaster master;
        private Vector3 lastMouse;
        private bool hasMouse;

        private void Awake() => master = GetComponent<CharacterMaster>();

        private InputBankTest Bank()
        {
            CharacterBody body = master != null ? master.GetBody() : null;
            return body != null ? body.inputBank : null;
        }

        private void Update()
        {
            InputBankTest bank = Bank();
            CameraRigController rig = networkUser != null && networkUser.localUser != null ? networkUser.localUser.cameraRigController : null;
            if (rig != null)
            {
                // The mouse turns the camera; its movement since the last frame, 0.2 degrees a pixel.
                Vector3 mouse = Input.mousePosition;
                if (hasMouse)
                {
                    rig.yaw += (mouse.x - lastMouse.x) * 0.2f;
                    rig.pitch = Mathf.Clamp(rig.pitch - (mouse.y - lastMouse.y) * 0.2f, -80f, 80f);
                }
                lastMouse = mouse;
                hasMouse = true;
            }
            if (bank == null) return;
            Quaternion heading = Quaternion.Euler(0f, rig != null ? rig.yaw : 0f, 0f);
            var move = new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S));
            bank.moveVector = heading * Vector3.ClampMagnitude(move, 1f);
            if (rig != null) bank.aimDirection = rig.aimDirection;
        }

        private void FixedUpdate()
        {
            InputBankTest bank = Bank();
            if (bank == null) return;
            // Each button is a fixed key read through UnityEngine.Input; the game reads the
            // player's bindings through Rewired.
            bank.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            bank.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            bank.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            bank.skill4.PushState(Input.GetKey(KeyCode.R));
            bank.jump.PushState(Input.GetKey(KeyCode.Space));
            bank.sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            bank.interact.PushState(Input.GetKey(KeyCode.E));
            bank.activateEquipment.PushState(Input.GetKey(KeyCode.Q));
        }

        private static float Axis(KeyCode positive, KeyCode negative)
            => (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
    }
}
