// Stand-in for RoR2's EntityStates.TitanMonster laser states, whose configuration assets name their fields.
using UnityEngine;

namespace EntityStates.TitanMonster
{
    public class ChargeMegaLaser : BaseState
    {
        public static GameObject effectPrefab;
    }

    public class FireMegaLaser : BaseState
    {
        public static GameObject laserPrefab;
        public static string playAttackSoundString;
        public static string playLoopSoundString;
        public static string stopLoopSoundString;
    }
}
