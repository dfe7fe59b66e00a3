using System.Collections.Generic;
using UnityEngine;

namespace HalJordanRoR2
{
    // Hal the man, not the ring: voice lines from the chosen voice pack,
    // deliberately few, with a short gap between any two and a cooldown per
    // group.
    internal static class HalVoice
    {
        private const float Gap = 2.5f;             // minimum between any two lines
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        /// <summary>
        /// Starting at -99 means the first line is never blocked by the gap.
        /// </summary>
        private static float lastAny = -99f;

        internal static bool Enabled { get; set; }  // chosen skill is the voice-bearing variant
        internal static string Pack { get; set; }   // "KyleChandler", or null

        internal static string GroupFor(string group) => Pack == null ? null : Pack + ":" + group;

        // Attack lines, at the given chance.
        internal static void Attack(float chance = 0.4f)
        {
            Play("Voice_Attack", chance, 5f);
        }

        internal static void Play(string group, float chance, float cooldown)
        {
            // Stays silent while the game is paused.
            if (!Enabled || Time.timeScale <= 0f)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now - lastAny < Gap
                || (LastPlayed.TryGetValue(group, out float last) && now - last < cooldown)
                || Random.value > chance)
            {
                return;
            }
            Say(group, now);
        }

        // A named line played as given; the gap runs until the line ends.
        internal static void Signature(string group)
        {
            if (RingAudio.HasNamed(group))
            {
                // Stamps the time at the line's end, so the gap and cooldown run from when it
                // finishes.
                RingAudio.PlayNamedVoice(group, RingConfig.VoiceVolume.Value, out float seconds);
                Say(group, Time.unscaledTime + seconds);
                if (HalAutoTest.Running)
                {
                    Plugin.ModLogger.LogInfo($"HALTEST voice line {group}");
                }
            }
        }

        // Skips the chance, gap and cooldown checks.
        internal static void Force(string group)
        {
            // Force still records the time, so it holds back the lines that follow.
            if (Enabled)
            {
                Say(group, Time.unscaledTime);
            }
        }

        private static void Say(string group, float now)
        {
            lastAny = now;
            LastPlayed[group] = now;
            // Qualified names with a colon record timing only; plain group names are prefixed with
            // the pack before playing, and nothing plays when there is no pack.
            string packGroup = group.Contains(":") ? null : GroupFor(group);
            if (packGroup != null && RingAudio.HasNamed(packGroup))
            {
                RingAudio.PlayNamed(packGroup, RingConfig.VoiceVolume.Value);
                if (HalAutoTest.Running)
                {
                    Plugin.ModLogger.LogInfo($"HALTEST voice line {packGroup}");
                }
            }
        }
    }
}
