/*
 * Plays Charge Ring, flight and the dodge with the player's keys and checks the body's state
 * machines, position, speed, power and health. Each test starts through Run with an aim and then
 * sends key and stick commands, waits or single frames. State reads the current state of a named
 * EntityStateMachine on the body, and InMain, Speed and PowerSpentIn build on it and on the Ring
 * readings. Most checks give a tolerance sized for a few frames of start-up or rounding.
 */
using EntityStates;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;

using static HalJordanRoR2.Tests.TestGame;

namespace HalJordanRoR2.Tests;

// Jobs 8, 12 and 13: Charge Ring, flight and the dodge, played with the player's keys in a run.
public class MovementTests
{
    /// <summary>
    /// The default aim is straight ahead along +z.
    /// </summary>
    private static HostGame Run(string aim = "0 0 1")
    {
        var game = TestGame.Start();
        game.Command("aim " + aim);
        return game;
    }

    private static CharacterBody Body => HostGame.Body();
    private static EntityState State(string machine) => EntityStateMachine.FindByCustomName(Body.gameObject, machine).state;
    /// <summary>
    /// An exact type match, so a state derived from GenericCharacterMain does not count as main.
    /// </summary>
    private static bool InMain => State("Body").GetType() == typeof(GenericCharacterMain);
    /// <summary>
    /// Horizontal speed only: the vertical part of the velocity is projected away.
    /// </summary>
    private static float Speed => Vector3.ProjectOnPlane(Body.characterMotor.velocity, Vector3.up).magnitude;

    /// <summary>
    /// Two jump taps 0.1 s apart toggle flight, then 0.5 s lets the state change settle.
    /// </summary>
    private static void DoubleTapJump(HostGame game)
    {
        game.Command("tap Space");
        game.Wait(0.1f);
        game.Command("tap Space");
        game.Wait(0.5f);
    }

    private static float PowerSpentIn(HostGame game, float seconds)
    {
        // Measured on Ring.Available, the figure the willpower test brings to zero; a positive
        // result means power was spent.
        float before = Ring.Available;
        game.Wait(seconds);
        return before - Ring.Available;
    }

    [Fact]
    public void ChargeRingRefillsAndHealsAnchoredAndAReleaseInTheAirFlies()
    {
        var game = Run();
        // Power and health are lowered first so both have room to refill while charging.
        Ring.SpendPower(70f);
        Body.healthComponent.TakeDamage(new DamageInfo { damage = 60f, position = Body.corePosition });
        float power = Ring.Power, health = Body.healthComponent.health;
        Vector3 at = Body.footPosition;

        game.Command("press LeftShift");
        game.Wait(3f);
        Assert.IsType<RingChargeState>(State("Body"));
        // 18 power a second for 3 s is 54; the 2 of slack covers the first frames before the
        // charge takes hold.
        Assert.InRange(Ring.Power - power, 3f * 18f - 2f, 3f * 18f);
        // 5% of full health a second, beside the body's own regeneration of 1 a second.
        Assert.InRange(Body.healthComponent.health - health, 3f * 0.05f * Body.healthComponent.fullHealth, 3f * (0.05f * Body.healthComponent.fullHealth + 1f) + 0.5f);
        // Charging anchors the body in place.
        Assert.True(Vector3.Distance(at, Body.footPosition) < 0.01f);
        game.Command("release LeftShift");
        game.Wait(0.1f);
        Assert.True(InMain && !Ring.IsCharging);

        game.Command("tap Space");
        game.Wait(0.3f);
        // Shift pressed in the air after a jump makes the body hang at its height instead of
        // falling.
        game.Command("press LeftShift");
        game.Wait(0.5f);
        float height = Body.footPosition.y;
        game.Wait(1f);
        Assert.True(height > 1f && Mathf.Abs(Body.footPosition.y - height) < 0.01f, $"hangs at {height}: {Body.footPosition.y}");
        game.Command("release LeftShift");
        // Releasing the charge in the air enters flight rather than main.
        game.Wait(0.1f);
        Assert.IsType<RingFlightState>(State("Body"));
    }

    [Fact]
    public void FlightTakesOffRisesSinksGlidesBoostsLandsAndLaunches()
    {
        var game = Run();
        DoubleTapJump(game);
        Assert.IsType<RingFlightState>(State("Body"));
        float y = Body.footPosition.y;
        game.Command("hold Space 1");
        Assert.InRange(Body.footPosition.y - y, 7f, 9.5f);
        y = Body.footPosition.y;
        game.Command("hold LeftControl 0.5");
        // LeftControl held in flight sinks the body.
        Assert.InRange(y - Body.footPosition.y, 2.5f, 4.5f);

        game.Command("move 0 1");
        game.Wait(1.5f);
        float slow = Speed, slowDrain = PowerSpentIn(game, 1f);
        Assert.Equal(FlightMode.Slow, Ring.CurrentFlightMode);
        game.Command("hold LeftControl 0.3"); // sprint, held past the boost tap
        game.Wait(1.5f);
        float fast = Speed, fastDrain = PowerSpentIn(game, 1f);
        Assert.Equal(FlightMode.Fast, Ring.CurrentFlightMode);
        Assert.InRange(slow, 9f, 9.2f); // 7 m/s x 1.3
        Assert.True(fast > 2f * slow, $"fast {fast} slow {slow}");
        Assert.InRange(slowDrain, 1.55f, 1.65f); // 1.25 + the passive 0.35
        Assert.InRange(fastDrain, 3.8f, 3.9f);   // 3.5 + 0.35

        game.Command("tap LeftControl");
        game.Wait(0.3f);
        // A LeftControl tap while flying fast is the sonic boost, at least 1.9 times the fast
        // speed; the next tap lands inside its cooldown and is refused with a log line.
        Assert.True(Speed > 1.9f * fast, $"boost {Speed}");
        game.Command("tap LeftControl");
        Assert.Contains("Sonic boost on cooldown", TestGame.Log(game));

        game.Command("move 0 0");
        DoubleTapJump(game);
        Assert.True(InMain);
        game.Wait(4f);
        Assert.True(Body.characterMotor.isGrounded);
        // LeftControl held while tapping jump on the ground is the launch, a short RingLaunchState
        // that hands over to flight.
        game.Command("press LeftControl");
        game.Command("tap Space");
        Assert.IsType<RingLaunchState>(State("Body"));
        game.Wait(0.4f);
        Assert.IsType<RingFlightState>(State("Body"));
        Assert.True(Body.footPosition.y > 4f && Body.characterMotor.velocity.y > 15f);
        game.Wait(3f); // descend still held: it sinks and lands on ground contact
        Assert.True(InMain && Body.characterMotor.isGrounded);
    }

    [Fact]
    public void DodgeRollsByStickBackstepsAirDashesCostsPowerAndIsInvulnerable()
    {
        var game = Run("1 0 0");
        // Stick and the way the roll goes, with the aim along +x.
        (string stick, DodgeKind kind, Vector3 way, float distance)[] dodges =
        {
            ("0 1", DodgeKind.RollForward, Vector3.right, 5.5f), ("-1 0", DodgeKind.RollLeft, Vector3.forward, 5.5f),
            ("1 0", DodgeKind.RollRight, Vector3.back, 5.5f), ("0 -1", DodgeKind.RollBack, -Vector3.right, 5.5f),
            ("0 0", DodgeKind.Backstep, -Vector3.right, 3.2f),
        };
        foreach (var d in dodges)
        {
            Vector3 from = Body.footPosition;
            float power = Ring.Power;
            game.Command("move " + d.stick);
            game.Command("tap LeftAlt");
            game.Command("move 0 0");
            Assert.Equal(d.kind, Assert.IsType<HalDodgeState>(State("Dodge")).Kind);
            // Each dodge costs 4 power.
            Assert.InRange(power - Ring.Power, 4f, 4.1f);
            // A hit in the invulnerable part does no damage; the same hit after the dodges does (below).
            float health = Body.healthComponent.health;
            Body.healthComponent.TakeDamage(new DamageInfo { damage = 30f, position = Body.corePosition });
            // The hit lands during the dodge's invulnerable part, so health is unchanged.
            Assert.Equal(health, Body.healthComponent.health);
            game.Wait(1f);
            Vector3 moved = Body.footPosition - from;
            // The distance may fall 0.35 short of, or run 0.1 over, the expected 5.5 m roll or 3.2
            // m backstep, and the direction must be within 1 degree.
            Assert.InRange(moved.magnitude, d.distance - 0.35f, d.distance + 0.1f);
            Assert.True(Vector3.Angle(moved, d.way) < 1f, $"{d.kind} went {moved}");
        }
        float before = Body.healthComponent.health;
        Body.healthComponent.TakeDamage(new DamageInfo { damage = 30f, position = Body.corePosition });
        // The same hit after the dodges does harm, so the unchanged health above came from the
        // dodge and not from the hit.
        Assert.True(Body.healthComponent.health < before);

        DoubleTapJump(game);
        Vector3 start = Body.footPosition;
        game.Command("tap LeftAlt");
        Assert.Equal(DodgeKind.AirDash, Assert.IsType<HalDodgeState>(State("Dodge")).Kind);
        game.Wait(1f);
        // In flight the dodge is an air dash along the aim, about 5 m on +x.
        Assert.InRange((Body.footPosition - start).x, 4.5f, 5.6f);
    }

    [Fact]
    public void DodgeIsRefusedWhileChargingAndWithoutThePowerItCosts()
    {
        var game = Run();
        Vector3 at = Body.footPosition;
        game.Command("press LeftShift");
        game.Wait(0.2f);
        // The dodge pressed mid-charge is refused; waiting 0.3 s lets the buffered press lapse so
        // it does not fire on release.
        game.Command("tap LeftAlt");
        game.Wait(0.3f); // past the press buffer
        game.Command("release LeftShift");
        game.Wait(0.3f);
        Assert.Equal(at, Body.footPosition);

        // Leaves 3 power, under the 4 a dodge costs.
        Ring.SpendPower(Ring.Power - 3f);
        game.Command("tap LeftAlt");
        game.Wait(0.5f);
        Assert.IsType<Idle>(State("Dodge"));
        Assert.Equal(at, Body.footPosition);
        // Power stays near 3, so the refused dodge spent nothing.
        Assert.InRange(Ring.Power, 2.5f, 3f);
    }

    [Fact]
    public void FlightRunsOnWillpowerWhenPowerIsEmptyAndEndsWhenBothReachZero()
    {
        var game = Run();
        game.Command("spawn GolemMaster 0 0 3");
        // Spends everything available, so any willpower afterwards comes only from the combo hits.
        Ring.SpendPower(Ring.Available);
        game.Command("hold Mouse0 2"); // combo hits on the golem give willpower
        Assert.Equal(0f, Ring.Power);
        Assert.True(Ring.Willpower > 5f, $"willpower {Ring.Willpower}");

        DoubleTapJump(game);
        Assert.IsType<RingFlightState>(State("Body"));
        game.Command("hold Space 0.5");
        // At most 600 frames for willpower to run out and flight to end.
        for (int i = 0; i < 600 && !InMain; i++) game.Frame();
        // Flight ends where the body is, still above 2 m, instead of carrying on to a landing.
        Assert.True(InMain && Body.footPosition.y > 2f, "flight ended in the air");
        Assert.Equal(0f, Ring.Available);
        Assert.Contains("Flight stopped; power=0.0.", TestGame.Log(game));
    }
}
