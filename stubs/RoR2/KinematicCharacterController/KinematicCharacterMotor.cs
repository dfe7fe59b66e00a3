// Stand-in for KinematicCharacterController's KinematicCharacterMotor: the forced-unground timer the character motor reads, SetPosition.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        private float ungroundTime;

        // Ground snapping and probing are suspended for `time` seconds so the character can leave the ground.
        public void ForceUnground(float time = 0.1f) => ungroundTime = time;
        public bool MustUnground() => ungroundTime > 0f;
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        private void FixedUpdate() => ungroundTime = Mathf.Max(ungroundTime - Time.fixedDeltaTime, 0f);
    }
}
