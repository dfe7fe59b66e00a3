// Stand-in for RoR2.UI's PauseScreenController: while a pause screen is open the game is paused.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();
        private static float savedTimeScale = 1f;

        private void OnEnable()
        {
            if (instancesList.Count == 0)
            {
                savedTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
            if (instancesList.Count == 0) Time.timeScale = savedTimeScale;
        }
    }
}
