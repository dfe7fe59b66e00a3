// Stand-in for RoR2's PreGameController, Run, Stage and TeleportHelper: the lobby's launch, the run and its stages.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    // The lobby's game: "host" opens the lobby, StartLaunch begins the run.
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        internal static void Host() => SceneManager.LoadScene("lobby");

        public void StartLaunch()
        {
            if (Run.instance != null) return;
            // A plain Run is made and the gamemode name is only stored; the game instantiates the
            // chosen game mode's Run prefab.
            var run = new GameObject("Run", typeof(Run)).GetComponent<Run>();
            DontDestroyOnLoad(run.gameObject);
            run.gameModeName = Console.instance?.FindConVar("gamemode")?.GetString() ?? "ClassicRun";
            SceneManager.LoadScene(Run.FirstStage);
        }
    }

    // Lives from launch until the game goes back to the menus; the players' masters live with it.
    public class Run : MonoBehaviour
    {
        /// <summary>
        /// The first stage is always this scene here; the game picks it from its group of
        /// first-stage scenes.
        /// </summary>
        internal const string FirstStage = "golemplains";
        public static Run instance { get; private set; }
        internal string gameModeName;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    // The current stage: spawns each player's body (in its drop pod when the body has one).
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        internal static readonly Vector3 SpawnPoint = Vector3.zero;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Start()
        {
            int slot = 0;
            // Players stand in a row from the origin, 3 units apart along x, so the third is at
            // (6, 0, 0); the game uses the stage's spawn points.
            foreach (NetworkUser user in FindObjectsOfType<NetworkUser>())
                SpawnPlayer(user, SpawnPoint + Vector3.right * 3f * slot++);
        }

        private static void SpawnPlayer(NetworkUser user, Vector3 position)
        {
            if (user.master == null)
            {
                var masterObject = new GameObject("PlayerMaster", typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
                masterObject.transform.SetParent(Run.instance != null ? Run.instance.transform : null, false);
                user.master = masterObject.GetComponent<CharacterMaster>();
                user.master.teamIndex = TeamIndex.Player;
                masterObject.GetComponent<PlayerCharacterMasterController>().networkUser = user;
            }
            CharacterMaster master = user.master;
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
            if (user.localUser != null) master.loadout = user.localUser.userProfile.loadout;
            CharacterBody body = master.SpawnBody(position, Quaternion.identity);
            if (body == null) return;
            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            if (identity != null) identity.isLocalPlayer = user.isLocalPlayer;
            if (body.preferredPodPrefab != null)
                SurvivorPodController.Launch(body.preferredPodPrefab, body, position);
            if (user.localUser != null)
            {
                var cameraObject = new GameObject("Main Camera", typeof(Camera), typeof(CameraRigController));
                CameraRigController rig = cameraObject.GetComponent<CameraRigController>();
                rig.sceneCam = cameraObject.GetComponent<Camera>();
                rig.target = body.gameObject;
                user.localUser.cameraRigController = rig;
            }
        }
    }

    public static class TeleportHelper
    {
        // Moves the body so that its feet stand at the given point; its velocity is kept.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (body == null) return;
            Vector3 offset = body.transform.position - body.footPosition;
            Vector3 position = targetFootPosition + offset;
            KinematicCharacterMotor motor = body.characterMotor != null ? body.characterMotor.Motor : null;
            if (motor != null) motor.SetPosition(position);
            else body.transform.position = position;
        }
    }
}
