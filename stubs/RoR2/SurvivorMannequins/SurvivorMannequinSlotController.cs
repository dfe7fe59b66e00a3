// Stand-in for RoR2.SurvivorMannequins' SurvivorMannequinSlotController: shows the display of the survivor a lobby user picked.
using UnityEngine;

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        private SurvivorDef shown;
        private GameObject display;

        private void Update()
        {
            SurvivorDef picked = networkUser != null
                ? SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(networkUser.bodyIndexPreference)) : null;
            if (picked == shown && (display != null || picked == null || picked.displayPrefab == null)) return;
            shown = picked;
            if (display != null) Destroy(display);
            display = picked != null && picked.displayPrefab != null ? Instantiate(picked.displayPrefab, transform, false) : null;
        }
    }
}
