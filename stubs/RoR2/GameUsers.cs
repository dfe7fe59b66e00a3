// Stand-in for RoR2's local users and their profiles, network users and the camera rig that follows the player.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;

        internal static LocalUser AddUser(string name)
        {
            var user = new LocalUser { userProfile = new UserProfile { name = name } };
            localUsers.Add(user);
            return user;
        }

        internal static void Clear() => localUsers.Clear();
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;

        internal CharacterMaster cachedMaster => currentNetworkUser != null ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster != null ? cachedMaster.GetBody() : null;
    }

    public class UserProfile
    {
        internal string name;
        public Loadout loadout = new Loadout();
        internal event Action onLoadoutChanged;

        public void OnLoadoutChanged() => onLoadoutChanged?.Invoke();
    }

    // The player's presence in a lobby or run: the survivor picked and, in a run, the master.
    public class NetworkUser : NetworkBehaviour
    {
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        internal LocalUser localUser;
        internal CharacterMaster master;

        public void CallCmdSetBodyPreference(BodyIndex newBodyIndexPreference)
        {
            // Only a body that a survivor offers can be picked.
            if (SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(newBodyIndexPreference)) != null)
                bodyIndexPreference = newBodyIndexPreference;
        }
    }

    // Keeps the scene camera behind and above the followed body, looking along the player's aim.
    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        internal GameObject target;
        internal float pitch = 10f, yaw;
        internal float distance = 8f, height = 1.5f;

        internal Vector3 aimDirection => Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;

        private void LateUpdate()
        {
            if (sceneCam == null || target == null) return;
            CharacterBody body = target.GetComponent<CharacterBody>();
            Vector3 pivot = (body != null ? body.corePosition : target.transform.position) + Vector3.up * height;
            Quaternion look = Quaternion.Euler(pitch, yaw, 0f);
            sceneCam.transform.SetPositionAndRotation(pivot - look * Vector3.forward * distance, look);
        }
    }
}
