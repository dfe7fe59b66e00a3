/*
 * Checks each skill variant by starting a game with a loadout command and spawning foes at given
 * positions. The last of the loadout's four numbers picks the special variant, as "0 0 0
 * {variant}" shows. The tests then hold or tap the skill keys, frame by frame where timing
 * matters. They assert on the damage reports, on construct objects found by name prefix, on buffs
 * or stun seen on the target, and on the Ring power spent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;

using static HalJordanRoR2.Tests.TestGame;

namespace HalJordanRoR2.Tests;

public class SkillTests
{
    /// <summary>
    /// Foes are spawned after the loadout is set, and the aim points along +z so that foes placed
    /// at positive z are in front.
    /// </summary>
    private static HostGame Start(string loadout, params string[] spawns)
    {
        var game = TestGame.Start();
        game.Command("loadout " + loadout);
        foreach (string spawn in spawns) game.Command("spawn " + spawn);
        game.Command("aim 0 0 1");
        return game;
    }


    /// <summary>
    /// Only root transforms are searched, and a prefix match lets any suffix on the instance name
    /// through.
    /// </summary>
    private static IEnumerable<GameObject> TopLevel(string prefix) => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name.StartsWith(prefix)).Select(t => t.gameObject);

    private static bool Seen(string prefix) => TopLevel(prefix).Any();

    [Fact]
    public void CorpsArsenalStrikesWithTheCorpsConstructs()
    {
        // The golem stands 6 m ahead and the Lemurian 8 m behind; only the golem may be struck.
        var game = Start("1 0 0 0", "GolemMaster 0 0 6", "LemurianMaster 0 0 -8");
        var hits = Play(game, "press Mouse0", "wait 0.45");
        Assert.True(Seen("Construct_DC_LightFist"));
        hits.AddRange(Play(game, "wait 1.5", "release Mouse0"));
        Assert.True(hits.Count >= 4 && hits.All(h => h.victimBody.name.StartsWith("GolemBody")));
        // The Lemurian's health still reads 80, so nothing reached behind the player.
        Assert.Equal(80f, Foes()[1].healthComponent.health);
    }

    [Fact]
    public void SecondaryAlternatesPierceShootAndBurst()
    {
        // Ring Beam: ten ticks a second through both Lemurians in line, about 6 power a second, over after 3 s.
        var game = Start("0 1 0 0", "LemurianMaster 0 0 8", "LemurianMaster 0 0 14");
        game.Command("press Mouse1");
        game.Command("wait 0.5");
        float power = Ring.Power;
        var hits = Play(game, "wait 1");
        // 20 hits are ten ticks through each of the two Lemurians.
        Assert.Equal(20, hits.Count);
        Assert.Equal(10, hits.Count(h => h.victim == Foes()[1].healthComponent));
        // The beam's 6 power a second plus one second of passive drain, with a 0.15 tolerance.
        Assert.Equal(power - 6f - RingConfig.PassiveDrainPerSecond.Value, Ring.Power, 0.15f);
        game.Command("wait 1.75");
        // These two checks bracket the beam's end: still firing at 3.25 s after the press, Idle
        // 0.2 s later.
        Assert.Equal("RingBeamFire", EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state.GetType().Name);
        game.Command("wait 0.2");
        Assert.Equal("Idle", EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state.GetType().Name);

        // Construct Rifle: one rifle in the hand for the whole hold, a shot each interval, each dealing its damage and paying its cost.
        game = Start("0 2 0 0", "LemurianMaster 0 0 10");
        power = Ring.Power;
        var formed = new List<float>();
        hits = Hold(game, 1.2f, () => TopLevel("Construct_DC_Rifle"), formed);
        // Only one rifle object appears during the whole hold.
        Assert.Single(formed);
        Assert.Equal(5, hits.Count);
        // A crit doubles the rifle's damage, so either value passes.
        Assert.All(hits, h => Assert.Equal(Player.damage * RingConfig.RifleDamage.Value * (h.damageInfo.crit ? 2f : 1f), h.damageDealt, 0.01f));
        // Five shots' cost plus 1.2 s of drain.
        Assert.Equal(power - 5 * RingConfig.RifleShotCost.Value - 1.2f * RingConfig.PassiveDrainPerSecond.Value, Ring.Power, 0.05f);

        // Grenade Launcher, held: one lobbed shell per 0.4 s cast until the three stocks are spent; they burst on the ground by two Lemurians, the third is out of their radius.
        game = Start("0 3 0 0", "LemurianMaster 0 0 31", "LemurianMaster 3 0 33", "LemurianMaster 0 0 44");
        CharacterBody[] foes = Foes();
        game.Command("aim 0 0.25 1");
        var lobbed = new List<float>();
        // Shells are counted as ConstructGrenade components, noting the time each first appears.
        hits = Hold(game, 1.2f, () => UnityEngine.Object.FindObjectsOfType<ConstructGrenade>().Select(g => g.gameObject), lobbed);
        Assert.Equal(3, lobbed.Count);
        // Skip(1).Zip pairs each lob time with the one before, so gap.First - gap.Second is the
        // spacing, about 0.42 s.
        Assert.All(lobbed.Skip(1).Zip(lobbed), gap => Assert.Equal(0.42f, gap.First - gap.Second, 0.03f));
        Assert.Equal(0, Player.skillLocator.secondary.stock);
        hits.AddRange(Play(game, "wait 1"));
        // Only the two near Lemurians are hit; ordering by x gives foes[0] at x 0 before foes[1]
        // at x 3.
        Assert.Equal(new[] { foes[0], foes[1] }, hits.Select(h => h.victimBody).Distinct().OrderBy(b => b.footPosition.x));
    }

    // Holds the secondary for the given time, one frame a step, noting the time each new watched object appears.
    private static List<DamageReport> Hold(HostGame game, float seconds, Func<IEnumerable<GameObject>> watch, List<float> appeared)
    {
        // The set makes each watched object record its time only on the frame it first appears.
        var seen = new HashSet<GameObject>();
        var hits = Play(game, "press Mouse1");
        // The step count is the hold time divided by HostGame.FrameTime, rounded; each "wait 0"
        // counts as one step.
        for (int i = 0; i < Mathf.RoundToInt(seconds / HostGame.FrameTime); i++)
        {
            hits.AddRange(Play(game, "wait 0"));
            foreach (GameObject shown in watch()) if (seen.Add(shown)) appeared.Add(Time.time);
        }
        hits.AddRange(Play(game, "release Mouse1"));
        return hits;
    }

    /// <summary>
    /// Each row gives the special's variant, the construct's name prefix, the golem's and the
    /// Lemurian's positions, and the marks the golem must show; the Lemurian is placed out of
    /// reach.
    /// </summary>
    [Theory]
    [InlineData(0, "Construct_Hammer", "0 0 4", "0 0 -10", "stunned")] // Hammer Construct
    [InlineData(1, "Construct_DC_Tank", "0 0 16", "10 0 16", "4shells")] // Tank Barrage
    [InlineData(2, "Construct_DC_Jet", "0 0 60", "15 0 20", "stunned")] // Jet Strike, exploding at the end of its flight
    [InlineData(3, "Construct_DC_SpikeWall", "0 0 6", "8 0 4", "pushed")] // Spike Wall
    [InlineData(4, "Construct_DC_Cage", "0 0 10", "6 0 10", "rooted stunned")] // Power Cage
    [InlineData(6, "Construct_Car", "0 0 30", "-12 0 30", "invulnerable burning")] // Crash Course
    public void SpecialsFormTheirConstructAndHitOnlyWhatTheyReach(int variant, string construct, string golem, string lemurian, string marks)
    {
        var game = Start($"0 0 0 {variant}", "GolemMaster " + golem, "LemurianMaster " + lemurian);
        CharacterBody target = Foes()[0];
        float power = Ring.Power, z = target.footPosition.z;
        var seen = new HashSet<string>();
        var hits = Play(game, "tap R");
        // 300 steps of 0.016 s run about 4.8 s, long enough for each special to form, hit and end.
        for (int i = 0; i < 300; i++)
        {
            hits.AddRange(Play(game, "wait 0.016"));
            if (target.GetComponent<SetStateOnHurt>().isStunned) seen.Add("stunned");
            if (target.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot)) seen.Add("rooted");
            if (target.HasBuff(RoR2Content.Buffs.OnFire)) seen.Add("burning");
            if (Player.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) seen.Add("invulnerable");
            if (Seen(construct)) seen.Add("formed");
        }
        // Pushed means the golem moved more than 2 m along z from where it stood.
        if (target.footPosition.z - z > 2f) seen.Add("pushed");
        // The tank's barrage is recognised by exactly four hits.
        if (hits.Count == 4) seen.Add("4shells");
        // Every expected mark, plus "formed", must have been seen; extra marks do not fail the
        // test.
        Assert.Subset(seen, marks.Split(' ').Append("formed").ToHashSet());
        Assert.All(hits, h => Assert.Same(target, h.victimBody));
        // One special's cost plus about 5 s of drain; the 0.3 tolerance covers the 4.8 s actually
        // stepped.
        Assert.Equal(power - RingConfig.SpecialCost.Value - 5f * RingConfig.PassiveDrainPerSecond.Value, Ring.Power, 0.3f);
    }

    [Fact]
    public void HeldSecondariesDoNothingWhenThePowerCannotPay()
    {
        foreach (string loadout in new[] { "0 1 0 0", "0 2 0 0" })
        {
            var game = Start(loadout, "LemurianMaster 0 0 8");
            // Only 0.1 power is left, too little for a held secondary.
            Ring.SpendPower(Ring.Power - 0.1f);
            Assert.Empty(Play(game, "hold Mouse1 1"));
            // The secondary never leaves Idle when power cannot pay for it.
            Assert.Equal("Idle", EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon").state.GetType().Name);
        }
    }
}
