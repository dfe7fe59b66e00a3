using System.IO;
using System.Linq;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;

namespace HalJordanRoR2.Tests;

public class EagleTests
{
    // A run with Eagle-1 in the special slot (slot 3, variant 5), then the script lines.
    private static HostGame Run(string root, params string[] lines)
    {
        var game = TestGame.Start(root);
        foreach (string line in lines.Prepend("loadout 0 0 0 5").Append("run")) game.Command(line);
        return game;
    }

    // Taps each key in turn: R is special, W A S D the arrows (aim is straight ahead).
    private static void Keys(HostGame game, string keys)
    {
        foreach (string key in keys.Split(' ')) game.Command("tap " + key);
    }

    private static CharacterBody[] Foes() => TeamComponent.GetTeamMembers(TeamIndex.Monster).Select(t => t.body).ToArray();
    private static EagleOne Eagle => HostGame.Body().GetComponent<EagleOne>();

    [Fact]
    public void AirstrikeCodeThrowsTheBeaconAndTheRunBombsAcrossTheHeading()
    {
        var game = Run(null, "spawn LemurianMaster 13 0 16", "spawn LemurianMaster -11.5 0 16", "aim 0 -0.12 1");
        RingPowerController ring = HostGame.Body().GetComponent<RingPowerController>();
        Keys(game, "R W D S D");
        Assert.Equal(EagleStrike.Airstrike, Eagle.Armed);
        float power = ring.Power;
        Keys(game, "R");
        Assert.Equal(1, Eagle.UsesLeft(EagleStrike.Airstrike));
        Assert.Equal(power - 10f, ring.Power, 0.1f);

        Transform beacon = Object.FindObjectOfType<EagleBeacon>().transform;
        int frames = 0;
        while (beacon.position.y > 0.01f) game.Frame();
        while (Object.FindObjectOfType<EagleRun>() == null) { game.Frame(); frames++; }
        Assert.InRange(frames * HostGame.FrameTime, 1.4f, 1.6f);
        Assert.InRange(beacon.position.z, 15f, 21f);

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
        try { game = Run(null); }
        finally { File.Delete(clip); }
        GenericSkill special = HostGame.Body().skillLocator.special;
        Keys(game, "R W");
        Assert.Equal(0, special.stock);
        Keys(game, "R");
        Assert.Equal(1, special.stock);
        Assert.False(Eagle.Entering);

        Keys(game, "R");
        int voices = Enumerable.Range(1, 5000).Count(WaveMixer.IsPlaying);
        Keys(game, "S S");
        Assert.Empty(Eagle.Entered);
        Assert.True(Eagle.Failing);
        Assert.True(Enumerable.Range(1, 5000).Count(WaveMixer.IsPlaying) > voices);
        Keys(game, "W D S D");
        Assert.Equal(EagleStrike.Airstrike, Eagle.Armed);
    }

    [Fact]
    public void RearmOnlyAfterAUseAndRefillsAfterTwelveSeconds()
    {
        var game = Run(null, "aim 0 -0.12 1");
        Keys(game, "R W W");
        Assert.Empty(Eagle.Entered);
        Keys(game, "R R W D S D R");
        game.Wait(2f);
        Keys(game, "R W W A W D");
        Assert.True(Eagle.Rearming);
        Assert.False(Eagle.Entering);
        game.Wait(11.5f);
        Assert.Equal(1, Eagle.UsesLeft(EagleStrike.Airstrike));
        game.Wait(0.6f);
        Assert.False(Eagle.Rearming);
        Assert.All(EagleStratagems.All, s => Assert.Equal(s.Uses, Eagle.UsesLeft(s.Strike)));
    }

    [Fact]
    public void SmokeCloaksHalAndSlowsFoesAndGasTurnsFoesOnEachOther()
    {
        var game = Run(null, "spawn LemurianMaster 2 0 2", "spawn LemurianMaster 2 0 16", "spawn LemurianMaster -2 0 16", "aim 0 -1 0.25");
        CharacterBody[] foes = Foes();
        Keys(game, "R W D W S R");
        game.Wait(3.5f);
        Assert.True(HostGame.Body().HasBuff(RoR2Content.Buffs.Cloak));
        Assert.True(foes[0].HasBuff(RoR2Content.Buffs.Slow50));
        Assert.False(foes[1].HasBuff(RoR2Content.Buffs.Slow50));

        game.Command("aim 0 -0.12 1");
        Keys(game, "R W D A D R");
        game.Wait(3.5f);
        var ai = foes.Select(f => f.master.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy.gameObject).ToArray();
        Assert.Equal(new[] { null, foes[2].gameObject, foes[1].gameObject }, ai);
        Assert.True(foes[1].healthComponent.health < foes[1].healthComponent.fullHealth);
    }

    [Fact]
    public void RocketPodsAimAtTheHealthiestFoeNearTheBeacon()
    {
        var game = Run(null, "spawn LemurianMaster 8 0 16", "spawn GolemMaster -2 0 17", "aim 0 -0.12 1");
        Keys(game, "R W D W A R");
        game.Wait(3.5f);
        CharacterBody[] foes = Foes();
        Assert.Equal(foes[0].healthComponent.fullHealth, foes[0].healthComponent.health);
        Assert.True(foes[1].healthComponent.health < foes[1].healthComponent.fullHealth - 100f);
    }
}
