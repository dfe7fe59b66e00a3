/*
 * Declares the named choices the program uses: three flight speeds, the four arrows that spell a
 * call code, dodge moves, construct shapes and strike types. Arrow, DodgeKind and EagleStrike each
 * store their value in a single byte.
 */
namespace HalJordanRoR2
{
    internal enum FlightMode { Hover, Slow, Fast }

    /// <summary>
    /// The arrows that make up an eagle call code.
    /// </summary>
    internal enum Arrow : byte { Up, Down, Left, Right }

    internal enum DodgeKind : byte
    {
        RollForward, RollBack, RollLeft, RollRight, Backstep, AirDash,
    }

    internal enum ConstructKind
    {
        Fist, Glove, Hammer, Mace, Sword, Bat,
        DC_LightFist, DC_ClosedHand, DC_RobotHand, DC_RobotHandL, DC_KilowogFist, DC_KilowogHand,
        DC_GloveSpring, DC_Hammer, DC_Buzzsaw, DC_Rifle, DC_GrenadeLauncher, DC_Tank, DC_Jet,
        DC_SpikeWall, DC_Cage, Car,
    }

    internal enum EagleStrike : byte
    {
        StrafingRun, Airstrike, ClusterBomb, Napalm, Smoke, RocketPods, Bomb500, Gas, Rearm,
    }
}
