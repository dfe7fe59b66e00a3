/*
 * Runs the Green Lantern skills in a freshly started host game and checks the numbers that come
 * out. Each test drives the game with text commands such as spawn, hold, tap and wait. It collects
 * the damage reports that Play returns and compares their damage with Player.damage scaled by
 * skill coefficients. It also checks how Ring power and willpower move, and which state the
 * "Weapon" state machine is in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;

using static HalJordanRoR2.Tests.TestGame;

namespace HalJordanRoR2.Tests;

public class RunTests
{
    [Fact]
    public void ConstructComboLungesBuildsFreeflowBreaksStanceThenCrits()
    {
        // The golem stands 6 m ahead on z, so a 0.2 s hold must carry the player more than 2 m
        // forward to reach it.
        var game = TestGame.Start();
        game.Command("spawn GolemMaster 0 0 6");
        float start = Player.footPosition.z;
        var hits = Play(game, "hold Mouse0 0.2");
        Assert.True(Player.footPosition.z - start > 2f, "lunged to the foe");
        hits.AddRange(Play(game, "hold Mouse0 2.3"));
        // Hit i deals its coefficient times 1 + 0.03 per earlier hit; the sixth, for example, is 4
        // × 1.15 = 4.6 times Player.damage.
        float[] coefficients = { 2.2f, 2.2f, 2.6f, 2.8f, 3f, 4f };
        for (int i = 0; i < 6; i++)
            Assert.Equal(Player.damage * coefficients[i] * (1f + 0.03f * i), hits[i].damageDealt, 0.01f);
        Assert.Contains("Stance broken: Stone Golem.", TestGame.Log(game));
        // The broken foe takes the next strike and a critical of 2.5 times it, doubled by the crit.
        Assert.True(hits[7].damageInfo.crit);
        // 2.5 for the broken foe times 2 for the crit gives 5 times the seventh hit.
        Assert.Equal(hits[6].damageDealt * 5f, hits[7].damageDealt, 0.01f);
    }

    /// <summary>
    /// Each row gives the foe's distance, the inputs, and the expected coefficient; the plunge adds
    /// 0.12 per metre fallen, so 5 + 0.72 = 5.72.
    /// </summary>
    [Theory]
    [InlineData(4f, new[] { "tap LeftAlt", "wait 0.5", "tap Mouse0" }, 4f * 1.5f)]                          // counter finisher
    [InlineData(12f, new[] { "move 0 1", "press LeftControl", "wait 0.8", "tap Mouse0" }, 2.2f * 1.35f)]   // running strike
    [InlineData(4f, new[] { "tap Space", "wait 0.5", "tap Mouse0" }, 5f + 0.12f * 6f)]                    // plunge, ~6 m fallen
    public void StrikeAfterDodgeSprintOrFromTheAirTakesItsVariant(float distance, string[] commands, float coefficient)
    {
        var game = TestGame.Start();
        game.Command($"spawn GolemMaster 0 0 {distance}");
        // The trailing wait lets the strike land before the reports are gathered.
        var hits = Play(game, commands.Append("wait 0.6").ToArray());
        // Assert.Single requires exactly one hit; the half-damage tolerance allows for a plunge's
        // height varying.
        Assert.Equal(Player.damage * coefficient, Assert.Single(hits).damageDealt, Player.damage * 0.5f);
    }

    [Fact]
    public void RingBlastHitsAndPaysPowerPerBolt()
    {
        var game = TestGame.Start();
        game.Command("spawn LemurianMaster 0 0 15");
        game.Command("aim 0 0 1");
        // Power and time are taken before the hold so the passive drain over the measured span can
        // be taken out of the expected power.
        float power = Ring.Power, time = Time.time;
        var hits = Play(game, "hold Mouse1 2");
        Assert.Equal(5, hits.Count);
        Assert.All(hits, h => Assert.Equal(Player.damage * RingConfig.RingBlastDamage.Value, h.damageDealt, 0.01f));
        float passive = RingConfig.PassiveDrainPerSecond.Value * (Time.time - time);
        // Expected power is the start, less one blast cost per hit (five), less drain per second
        // times the elapsed time.
        Assert.Equal(power - hits.Count * RingConfig.RingBlastCost.Value - passive, Ring.Power, 0.02f);
    }

    [Fact]
    public void PowerDrainsIdleRefusesAnUnaffordableSpecialAndWillpowerFades()
    {
        var game = TestGame.Start();
        // A 25 cap on power leaves room for one special, not two.
        RingConfig.MaxPower.Value = 25f;
        game.Command("spawn GolemMaster 0 0 4");
        float power = Ring.Power;
        game.Command("wait 10");
        Assert.Equal(power - 10f * RingConfig.PassiveDrainPerSecond.Value, Ring.Power, 0.02f);

        // One special is paid for; the next is refused, its stock held at 0 after the cooldown.
        game.Command("tap R");
        // Power below SpecialCost means a second cast cannot be paid for.
        Assert.True(Ring.Power < RingConfig.SpecialCost.Value);
        game.Command("wait 9");
        // The 9 s wait outlasts the cooldown, yet the stock stays 0 while power cannot pay.
        Assert.Equal(0, Player.skillLocator.special.stock);
        game.Command("hold R 1");
        Assert.IsNotType<ConstructSlam>(EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state);

        // Hits give willpower, which pays the drain before power and fades after WillpowerFadeDelay.
        game.Command("hold Mouse0 1");
        game.Command("wait 0.5");
        float will = Ring.Willpower;
        power = Ring.Power;
        // More than three hits' willpower has been banked by the one-second combo.
        Assert.True(will > 3f * RingConfig.WillpowerPerHit.Value);
        game.Command("wait 3");
        Assert.Equal(will - 3f * RingConfig.PassiveDrainPerSecond.Value, Ring.Willpower, 0.02f);
        // Power does not move while willpower covers the drain.
        Assert.Equal(power, Ring.Power);
        game.Command("wait 3");
        // After the fade delay, willpower falls faster than the drain alone would take it.
        Assert.True(Ring.Willpower < will - 3f * RingConfig.WillpowerFadePerSecond.Value);
    }

    [Fact]
    public void ComboAndBlastWithNoEnemyInReachDealNoDamage()
    {
        var game = TestGame.Start();
        // stderr is captured so that any error the game writes while striking at nothing fails the
        // test.
        TextWriter stderr = System.Console.Error;
        var errors = new StringWriter();
        System.Console.SetError(errors);
        try
        {
            // With no foe spawned, the combo still enters ConstructStrike but must report no hits.
            Assert.Empty(Play(game, "run", "press Mouse0", "wait 1"));
            Assert.IsType<ConstructStrike>(EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state);
            Assert.Empty(Play(game, "release Mouse0", "press Mouse1", "wait 1"));
            Assert.IsType<RingBlastFire>(EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state);
        }
        finally { System.Console.SetError(stderr); }
        Assert.Equal("", errors.ToString());
    }
}
