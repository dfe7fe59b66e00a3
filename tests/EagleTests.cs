/*
 * Plays the Eagle-1 special through the host's command script and checks its stratagem codes, the
 * beacon throw, the strikes, the refund and the rearm timer. Each test starts a game with Run and
 * drives it with Keys taps, single frames and waits. Landed steps the game until the thrown
 * EagleBeacon is down, and SpawnNear places foes relative to that point, so strike checks measure
 * from where the beacon came to rest. Eagle reads the EagleOne component off the current body each
 * time it is used.
 */
using System.IO;
using System.Linq;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;

using static HalJordanRoR2.Tests.TestGame;

namespace HalJordanRoR2.Tests;

public class EagleTests
{
    // A run with Eagle-1 in the special slot (slot 3, variant 5), then the script lines.
    private static HostGame Run(string root, params string[] lines)
    {
        var game = TestGame.Start(root);
        // Prepend and Append put the loadout first and "run" last, so Run(null, "aim 0 -0.12 1")
        // sends loadout, aim, run in that order: script lines take effect before the run starts.
        foreach (string line in lines.Prepend("loadout 0 0 0 5").Append("run")) game.Command(line);
        return game;
    }

    // Taps each key in turn: R is special, W A S D the arrows (aim is straight ahead).
    private static void Keys(HostGame game, string keys)
    {
        foreach (string key in keys.Split(' ')) game.Command("tap " + key);
    }

    private static EagleOne Eagle => HostGame.Body().GetComponent<EagleOne>();

    // Steps until the thrown beacon is on the ground; where it landed.
    private static Vector3 Landed(HostGame game)
    {
        Transform beacon = Object.FindObjectOfType<EagleBeacon>().transform;
        // The 300-frame cap bounds the wait; if the beacon is still above 0.01 by then, its
        // airborne position is returned as is.
        for (int i = 0; i < 300 && beacon.position.y > 0.01f; i++) game.Frame();
        return beacon.position;
    }

    // A foe standing at that offset from the beacon.
    private static void SpawnNear(HostGame game, string master, Vector3 beacon, float x, float z)
    {
        // Subtracting the body's foot position makes the point relative to the body's feet, which
        // is the form the spawn command is given; y is sent as 0.
        Vector3 at = beacon + new Vector3(x, 0f, z) - HostGame.Body().footPosition;
        game.Command(System.FormattableString.Invariant($"spawn {master} {at.x} 0 {at.z}"));
    }

    [Fact]
    public void AirstrikeCodeThrowsTheBeaconAndTheRunBombsAcrossTheHeading()
    {
        var game = Run(null, "aim 0 -0.12 1");
        RingPowerController ring = HostGame.Body().GetComponent<RingPowerController>();
        // R opens the entry and W D S D (Up Right Down Right) arms the Airstrike; nothing is
        // thrown yet.
        Keys(game, "R W D S D");
        Assert.Equal(EagleStrike.Airstrike, Eagle.Armed);
        float power = ring.Power;
        Keys(game, "R");
        Assert.Equal(1, Eagle.UsesLeft(EagleStrike.Airstrike));
        Assert.Equal(power - 10f, ring.Power, 0.1f);

        Vector3 beacon = Landed(game);
        float landed = Time.time;
        Assert.True(beacon.z > 5f);
        // With the aim along +z, x offsets of ±12.5 put one foe on each side of the heading,
        // across the run's line.
        SpawnNear(game, "LemurianMaster", beacon, 12.5f, 0f);
        SpawnNear(game, "LemurianMaster", beacon, -12.5f, 0f);
        while (Object.FindObjectOfType<EagleRun>() == null) game.Frame();
        Assert.InRange(Time.time - landed, 1.4f, 1.6f);

        game.Wait(1.6f);
        foreach (CharacterBody foe in Foes())
        {
            Assert.InRange(foe.healthComponent.health, 1f, 79f);
            Assert.True(foe.GetComponent<SetStateOnHurt>().isStunned);
        }
    }

    [Fact]
    public void ClosingUnarmedRefundsAndAWrongCodeClearsTheEntryWithTheFailSound()
    {
        // The mod reads its sounds beside its own dll: a fail clip there for this start only.
        string clip = Path.Combine(System.AppContext.BaseDirectory, "Strat_Fail.wav");
        using (var wav = new BinaryWriter(File.Create(clip)))
        {
            int bytes = 44100 * 2;
            wav.Write("RIFF"u8); wav.Write(36 + bytes); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
            wav.Write(44100); wav.Write(88200); wav.Write((short)2); wav.Write((short)16); wav.Write("data"u8); wav.Write(bytes);
            for (int i = 0; i < bytes / 2; i++) wav.Write((short)(8000 * Mathf.Sin(i * 0.09f)));
        }
        HostGame game;
        // The clip is deleted once Start returns, so the fail sound must be loaded during start-up
        // for the check below to hear it.
        try { game = Run(null); }
        finally { File.Delete(clip); }
        GenericSkill special = HostGame.Body().skillLocator.special;
        Keys(game, "R W");
        Assert.Equal(0, special.stock);
        // Closing with R before any code is armed gives back the stock the opened entry took.
        Keys(game, "R");
        Assert.Equal(1, special.stock);
        Assert.False(Eagle.Entering);

        Keys(game, "R");
        int voices = Enumerable.Range(1, 5000).Count(WaveMixer.IsPlaying);
        Keys(game, "S S");
        Assert.Empty(Eagle.Entered);
        Assert.True(Eagle.Failing);
        Assert.True(Enumerable.Range(1, 5000).Count(WaveMixer.IsPlaying) > voices);
        // The entry stays open after a failed code, so the airstrike code typed straight after
        // arms without another R.
        Keys(game, "W D S D");
        Assert.Equal(EagleStrike.Airstrike, Eagle.Armed);
        foreach (int voice in Enumerable.Range(1, 5000)) WaveMixer.StopVoice(voice); // the device quiet for the next test
    }

    [Fact]
    public void RearmOnlyAfterAUseAndRefillsAfterTwelveSeconds()
    {
        var game = Run(null, "aim 0 -0.12 1");
        // Before any use, W W (the start of the rearm code W W A W D) is not kept in the entry.
        Keys(game, "R W W");
        Assert.Empty(Eagle.Entered);
        Keys(game, "R R W D S D R");
        game.Wait(2f);
        // Once a use has been spent, the rearm code W W A W D is accepted, the entry closes and
        // the refill timer starts.
        Keys(game, "R W W A W D");
        Assert.True(Eagle.Rearming);
        Assert.False(Eagle.Entering);
        // At 11.5 s the airstrike still has only its one remaining use; 0.6 s later, past twelve
        // seconds, every stratagem is back at full uses.
        game.Wait(11.5f);
        Assert.Equal(1, Eagle.UsesLeft(EagleStrike.Airstrike));
        game.Wait(0.6f);
        Assert.False(Eagle.Rearming);
        Assert.All(EagleStratagems.All, s => Assert.Equal(s.Uses, Eagle.UsesLeft(s.Strike)));
    }

    [Fact]
    public void SmokeCloaksHalAndSlowsFoesAndGasTurnsFoesOnEachOther()
    {
        var game = Run(null, "spawn LemurianMaster 2 0 2", "aim 0 -1 0.25");
        Keys(game, "R W D W S R");
        game.Wait(5.5f);
        Assert.True(HostGame.Body().HasBuff(RoR2Content.Buffs.Cloak));
        Assert.False(HostGame.Body().HasBuff(RoR2Content.Buffs.Slow50));
        Assert.True(Foes()[0].HasBuff(RoR2Content.Buffs.Slow50));

        game.Command("aim 0 -0.12 1");
        Keys(game, "R W D A D R");
        Vector3 beacon = Landed(game);
        SpawnNear(game, "LemurianMaster", beacon, 2f, 0f);
        SpawnNear(game, "LemurianMaster", beacon, -2f, 0f);
        game.Wait(3.5f);
        CharacterBody[] foes = Foes();
        var ai = foes.Select(f => f.master.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy.gameObject).ToArray();
        // The first foe, away from the gas, has no target; the two gassed foes each target the
        // other.
        Assert.Equal(new[] { null, foes[2].gameObject, foes[1].gameObject }, ai);
        Assert.True(foes[1].healthComponent.health < foes[1].healthComponent.fullHealth);
    }

    [Fact]
    public void RocketPodsAimAtTheHealthiestFoeNearTheBeacon()
    {
        var game = Run(null, "aim 0 -0.12 1");
        Keys(game, "R W D W A R");
        Vector3 beacon = Landed(game);
        SpawnNear(game, "LemurianMaster", beacon, 6f, 0f);
        // The golem, 2 m from the beacon, is the healthier foe; the pods must leave the lemurian
        // at 6 m untouched and take over 100 health from the golem.
        SpawnNear(game, "GolemMaster", beacon, -2f, 0f);
        game.Wait(3.5f);
        CharacterBody[] foes = Foes();
        Assert.Equal(foes[0].healthComponent.fullHealth, foes[0].healthComponent.health);
        Assert.True(foes[1].healthComponent.health < foes[1].healthComponent.fullHealth - 100f);
    }
}
