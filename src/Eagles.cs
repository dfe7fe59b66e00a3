/*
 * Holds the table of arrow-code stratagems, each pairing a strike with a display name, a use count
 * and an arrow sequence, plus a lookup by strike and three shared constants.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HalJordanRoR2
{
    // The eagle air-strike kit, called in by arrow codes.

    // One stratagem: its strike, display name, number of uses and arrow code. No code is a prefix
    // of another, so the input can tell them apart.
    internal sealed class EagleStratagem
    {
        internal EagleStratagem(EagleStrike strike, string name, int uses, params Arrow[] code)
        {
            Strike = strike;
            Name = name;
            Uses = uses;
            Code = code;
        }
        internal EagleStrike Strike { get; }
        internal string Name { get; }
        internal int Uses { get; }
        internal Arrow[] Code { get; }
    }

    internal static class EagleStratagems
    {
        /// <summary>
        /// One-letter aliases keep each code in the table short enough to read as a sequence.
        /// </summary>
        private const Arrow U = Arrow.Up, D = Arrow.Down, L = Arrow.Left, R = Arrow.Right;

        /// <summary>
        /// Every code begins with Up, and the rearm entry has zero uses.
        /// </summary>
        internal static readonly EagleStratagem[] All =
        {
            new EagleStratagem(EagleStrike.StrafingRun, "Eagle Strafing Run", 4, U, R, R),
            new EagleStratagem(EagleStrike.Airstrike, "Eagle Airstrike", 2, U, R, D, R),
            new EagleStratagem(EagleStrike.ClusterBomb, "Eagle Cluster Bomb", 4, U, R, D, D, R),
            new EagleStratagem(EagleStrike.Napalm, "Eagle Napalm Airstrike", 2, U, R, D, U),
            new EagleStratagem(EagleStrike.Smoke, "Eagle Smoke Strike", 2, U, R, U, D),
            new EagleStratagem(EagleStrike.RocketPods, "Eagle 110mm Rocket Pods", 2, U, R, U, L),
            new EagleStratagem(EagleStrike.Bomb500, "Eagle 500kg Bomb", 1, U, R, D, D, D),
            new EagleStratagem(EagleStrike.Gas, "Eagle Gas Airstrike", 2, U, R, L, R),
            new EagleStratagem(EagleStrike.Rearm, "Eagle Rearm", 0, U, U, L, U, R)
        };
        internal const float RearmSeconds = 12f;
        internal const float CallCost = 10f;
        internal const float ThrowSpeed = 32f;

        /// <summary>
        /// Get indexes All by the strike's integer value, so each entry's position in All must
        /// equal its strike's value.
        /// </summary>
        internal static EagleStratagem Get(EagleStrike strike) => All[(int)strike];
    }
}
