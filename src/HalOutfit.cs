/*
 * Swaps the character between its suit and a civilian model by watching the ring's power each
 * frame. Start gathers the suit parts, the civilian object and an optional chest light from the
 * model, and turns the component off if a needed piece is missing. Update compares the ring's
 * power with two thresholds, and Wear toggles the objects and plays the flare, sound and log line.
 * The Civilian flag alone decides which switch can happen next.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2
{
    // The suit comes off when the ring's charge runs out and goes back on once
    // the ring holds a small share of its full charge again. The suit is the
    // character's meshes (aura included); the civilian is a sibling object
    // shown in their place.
    internal sealed class HalOutfit : MonoBehaviour
    {
        private const float EmptyPower = 0.01f;
        /// <summary>
        /// With a full charge of 100, the suit returns at 5 power. The gap between this and
        /// EmptyPower keeps the outfit from flipping every frame near zero.
        /// </summary>
        private const float SuitUpFraction = 0.05f;   // of full charge

        private CharacterBody body;
        private RingPowerController ring;
        /// <summary>
        /// Parallel to worn: worn[i] records whether suits[i] was active when the suit came off.
        /// </summary>
        private GameObject[] suits = new GameObject[0];
        private bool[] worn = new bool[0];
        private GameObject civilian;
        private Light chestLight;
        internal bool Civilian { get; private set; }

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            ring = GetComponent<RingPowerController>();
            Transform model = GetComponent<ModelLocator>()?.modelTransform;
            if (model == null)
            {
                enabled = false;
                return;
            }
            List<GameObject> suitParts = new List<GameObject>();
            // Passing true includes inactive children, so parts that start hidden, such as the
            // civilian, are still found. Each suit part with a listed name is kept, but for the
            // civilian and the light the last match wins.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "GreenLanternBody":
                    case "GreenLanternAura":
                    case "GreenLanternLanterns":
                    case "GreenLanternAuraLanterns":
                        suitParts.Add(t.gameObject);
                        break;
                    case "GreenLanternCivilian":
                        civilian = t.gameObject;
                        break;
                    case "GreenLanternChestLight":
                        chestLight = t.GetComponent<Light>();
                        break;
                }
            }
            suits = suitParts.ToArray();
            worn = new bool[suits.Length];
            // Update and Wear use all three without null checks, so the component stops here
            // instead.
            if (civilian == null || suits.Length == 0 || ring == null)
            {
                enabled = false;
            }
        }

        private void Update()
        {
            // Only the player controlling this body hears the line.
            bool local = body.hasEffectiveAuthority && body.isPlayerControlled;
            // The Civilian check makes each switch fire once, on the frame the threshold is
            // crossed, not on every frame spent below or above it.
            if (!Civilian && ring.Power <= EmptyPower)
            {
                Wear(civilian: true);
                if (local)
                {
                    HalVoice.Play("Voice_Empty", 1f, 20f);
                }
            }
            else if (Civilian && ring.Power >= RingConfig.MaxPower.Value * SuitUpFraction)
            {
                Wear(civilian: false);
            }
        }

        private void Wear(bool civilian)
        {
            Civilian = civilian;
            for (int i = 0; i < suits.Length; i++)
            {
                if (civilian)
                {
                    // The state is saved before hiding, so putting the suit back on restores only
                    // the parts that were showing, and a hidden aura stays hidden.
                    worn[i] = suits[i].activeSelf;
                    suits[i].SetActive(false);
                }
                else
                {
                    suits[i].SetActive(worn[i]);
                }
            }
            this.civilian.SetActive(civilian);
            if (chestLight != null)
            {
                chestLight.enabled = !civilian;
            }
            // The ring flares as the charge goes either way.
            ConstructEffects.SpawnBurst(body.corePosition, civilian ? 1.8f : 3f, civilian ? 0.35f : 0.5f);
            if (CorpsDamage.IsLocalPlayer(body))
            {
                if (civilian)
                {
                    // Falls back to Cage_Dissolve when no Wall_Despawn clip is loaded.
                    RingAudio.PlayNamed(RingAudio.HasNamed("Wall_Despawn") ? "Wall_Despawn" : "Cage_Dissolve", RingConfig.BlastVolume.Value);
                }
                else
                {
                    RingAudio.PlayBoost();
                }
            }
            Plugin.ModLogger.LogInfo($"Green Lantern outfit: {(civilian ? "civilian (ring out of power)" : "suit")} at {ring.Power:0.0} power.");
            HalAutoTest.Trace($"outfit {(civilian ? "civilian" : "suit")} at power {ring.Power:0.0}");
        }
    }
}
