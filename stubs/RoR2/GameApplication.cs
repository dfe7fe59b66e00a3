// Stand-in for RoR2's RoR2Application: the game's start (content, catalogs, onLoad) and its scenes (title, lobby, stage).
using System;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;
        private string populatedScene;

        // Stand-in only: the game's start. Builds the game's content into the catalogs, Resources and Addressables
        // and the application object (with the console and one local user), lets loadPlugins load the plug-ins
        // (BepInEx's part), then fires onLoad and loads the title scene.
        public static void Boot(Action loadPlugins)
        {
            onLoad = null;
            BodyCatalog.Clear();
            MasterCatalog.Clear();
            SurvivorCatalog.Clear();
            Skills.SkillCatalog.Clear();
            EntityStateCatalog.Clear();
            LocalUserManager.Clear();
            PauseScreenController.instancesList.Clear();
            AkSoundEngine.RtpcValues.Clear();
            ContentGame.Build();
            LocalUserManager.AddUser("Player");
            var app = new GameObject("RoR2Application", typeof(RoR2Application), typeof(Console));
            DontDestroyOnLoad(app);
            loadPlugins?.Invoke();
            onLoad?.Invoke();
            SceneManager.LoadScene("title");
        }

        private void Update()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene != populatedScene)
            {
                populatedScene = scene;
                Populate(scene);
            }
            // Escape opens and closes the pause screen during a run.
            if (Run.instance != null && Input.GetKeyDown(KeyCode.Escape))
            {
                if (PauseScreenController.instancesList.Count > 0) Destroy(PauseScreenController.instancesList[0].gameObject);
                else new GameObject("PauseScreen", typeof(PauseScreenController));
            }
        }

        private static void Populate(string scene)
        {
            if (scene == "title" || scene == "lobby")
            {
                // Back in the menus: the run is over.
                if (Run.instance != null) Destroy(Run.instance.gameObject);
                foreach (PauseScreenController pause in PauseScreenController.instancesList.ToArray()) Destroy(pause.gameObject);
            }
            if (scene == "title")
                foreach (NetworkUser user in FindObjectsOfType<NetworkUser>()) Destroy(user.gameObject);
            else if (scene == "lobby") PopulateLobby();
            else if (Run.instance != null) new GameObject("Stage", typeof(Stage));
        }

        // The host's lobby: the local user's network user, the pre-game controller, the survivor icons and the display slot.
        private static void PopulateLobby()
        {
            LocalUser local = LocalUserManager.GetFirstLocalUser();
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("PreGameController", typeof(PreGameController));
            if (local != null && local.currentNetworkUser == null)
            {
                var userObject = new GameObject("NetworkUser", typeof(NetworkIdentity), typeof(NetworkUser));
                DontDestroyOnLoad(userObject);
                userObject.GetComponent<NetworkIdentity>().isLocalPlayer = true;
                NetworkUser user = userObject.GetComponent<NetworkUser>();
                user.localUser = local;
                local.currentNetworkUser = user;
                foreach (SurvivorDef first in SurvivorCatalog.orderedSurvivorDefs)
                {
                    user.CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex(first.bodyPrefab.name));
                    break;
                }
            }
            new GameObject("CharacterSelectUI", typeof(CharacterSelectController));
            var slot = new GameObject("SurvivorMannequinSlot", typeof(SurvivorMannequinSlotController));
            slot.transform.position = new Vector3(0f, 0f, 5f);
            slot.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            slot.GetComponent<SurvivorMannequinSlotController>().networkUser = local?.currentNetworkUser;
        }
    }
}
