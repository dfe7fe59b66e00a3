// Stand-in for RoR2's ItemDisplayRuleSet, ModelPanelParameters and SurvivorPodController (model display data and the drop pod).
using UnityEngine;

namespace RoR2
{
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    // Where the logbook's camera looks at a model from.
    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public float minDistance = 1f;
        public float maxDistance = 10f;
    }

    // The drop pod a survivor arrives in; its EntityStateMachine runs the EntityStates.SurvivorPod states.
    public class SurvivorPodController : MonoBehaviour
    {
        internal const float DropHeight = 90f;

        // A pod dropped from high above the landing point with the body seated in it.
        internal static SurvivorPodController Launch(GameObject podPrefab, CharacterBody passenger, Vector3 landingPosition)
        {
            GameObject pod = Instantiate(podPrefab, landingPosition + Vector3.up * DropHeight, Quaternion.identity);
            VehicleSeat seat = pod.GetComponent<VehicleSeat>();
            if (seat != null) seat.AssignPassenger(passenger.gameObject);
            return pod.GetComponent<SurvivorPodController>();
        }
    }
}
