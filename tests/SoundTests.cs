using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HalHost;
using RoR2;
using Xunit;

namespace HalJordanRoR2.Tests;

// The device stand-in writes what the mixer plays, in real time, to waveout.wav in the current folder; the
// tests step the game without waiting and sleep where the mixer has to play something out. The tests link the
// mod from their own folder, so that is where it looks for its sounds; each test removes the ones it made.
public class SoundTests : IDisposable
{
    private const int Rate = 44100, Window = Rate / 20;
    private static readonly string Plugins = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    private readonly List<string> made = new();

    [Fact]
    public void EffectsReachTheDeviceWhenTheSkillsPlayThemAtTheirVolumes()
    {
        Tone("RingBlast.wav", 1000, 0.3f);
        Tone("RingQuickCharge.wav", 500, 0.2f);
        var game = TestGame.Start();
        RingConfig.BlastVolume.Value = 0.5f;
        RingConfig.LoopChargeClip.Value = true;
        RoR2.Console.instance.SubmitCmd(null, "volume_sfx 50");
        game.Command("run");
        int blast = Now();
        game.Command("tap Mouse1");
        Thread.Sleep(500);
        int charge = Now();
        game.Command("press LeftShift");
        game.Wait(0.1f);
        Thread.Sleep(600);
        int released = Now();
        game.Command("release LeftShift");
        game.Wait(0.1f);
        Thread.Sleep(200);

        short[] pcm = Output();
        Assert.True(Silent(pcm, 0, blast), "silence before the blast");
        int onset = Onset(pcm, 1000, blast);
        Assert.InRange(onset - blast, 0, Rate * 15 / 100);
        Assert.Equal(0.5f * 0.5f * 0.5f, Level(pcm, onset + Window, 1000), 0.01f); // the tone x Ring Blast Volume x volume_sfx
        Assert.True(Silent(pcm, onset + Rate * 35 / 100, charge), "silence after it");
        int hum = Onset(pcm, 500, charge);
        Assert.InRange(hum - charge, 0, Rate * 15 / 100);
        int humming = Enumerable.Range(0, (released - hum) / Window).Count(i => Math.Abs(Level(pcm, hum + i * Window, 500) - 0.25f) < 0.02f);
        Assert.True(humming >= 9, "the 0.2 s clip loops while the key is held"); // 0.45 s at the tone x Quick Charge Volume x volume_sfx
        Assert.True(Silent(pcm, released + Rate / 10, pcm.Length / 2), "the hum ends at release");
    }

    [Fact]
    public void VoicePackAndSoundSetAddTheirRowsAndPlayTheirLinesByEvent()
    {
        Tone("VoicePacks/KyleChandler/Voice_Spawn.wav", 1500, 0.3f, 22050, 1);
        Tone("VoicePacks/KyleChandler/Voice_Aggro.wav", 1700, 0.3f);
        Tone("VoicePacks/KyleChandler/Voice_Cool.wav", 1900, 0.3f);
        Tone("DCUO/Corps_Punch_1.wav", 2100, 0.05f, amplitude: 0.1f);
        Tone("Punch_0_0.wav", 800, 0.05f, amplitude: 0.1f);
        var game = TestGame.Start();
        Assert.Contains("voice=1, soundSets=2.", TestGame.Log(game));
        game.Command("loadout 0 0 0 0 0 1"); // the Kyle Chandler voice, the Corps sound set
        game.Command("run");
        Assert.True(Hears(1500), "the spawn line");
        // Aggro comes at the third hit of a fresh fight at a chance of 0.6, and any line holds the next back for
        // 2.5 s, so each is tried again until it comes.
        int tries = 0;
        do
        {
            game.Command("spawn LemurianMaster 0 0 3");
            game.Command("hold Mouse0 1.5");
            game.Command("wait 25");
        } while (!Hears(1700) && ++tries < 8);
        Assert.True(Hears(1700), "the fresh fight's line at combo 3");
        var freeflow = HostGame.Body().GetComponent<FreeflowController>();
        tries = 0;
        do
        {
            game.Command("wait 3"); // the combo resets
            for (int foe = 0; foe < 8 && freeflow.Combo < 20; foe++)
            {
                game.Command("spawn GolemMaster 0 0 3");
                game.Command("hold Mouse0 2.5");
            }
        } while (!Hears(1900) && ++tries < 4);
        Assert.True(Hears(1900), "the line at combo 20");
        Assert.True(Hears(2100) && !Heard(Output(), 800), "punches from the Corps set");
        Assert.Contains("Green Lantern loadout: voice=KyleChandler, sounds=Corps", TestGame.Log(game));
    }

    [Fact]
    public void ThemePlaysThroughMciInSelectAndRunsOverTheGameMusicAndThePauseScreenHoldsTheMixer()
    {
        File.WriteAllBytes(Made("CharacterSelectTheme.mp3"), new byte[64]); // MCI's stand-in does not decode
        // The charge clip rises from 0.1 to 0.6 over its 0.2 s, so a sample's value tells its place in the clip.
        Wav(Made("RingQuickCharge.wav"), 8820, (f, c) => 0.1f + f / 8820f * 0.5f);
        var game = TestGame.Start();
        RingConfig.LoopChargeClip.Value = true;
        RoR2.Console.instance.SubmitCmd(null, "volume_music 80");
        game.Command("lobby");
        game.Wait(0.6f); // character select is looked for every 0.5 s
        Theme("playing", 600, 0f);
        game.Command("point 60 1020"); // hovering Commando's icon
        Theme("paused", 600, 80f);
        game.Command("point 960 540"); // nothing hovered: the selection, Green Lantern, decides
        Theme("playing", 600, 0f);
        game.Command("click 60 1020");
        game.Command("point 960 540");
        Theme("paused", 600, 80f);
        game.Command("run"); // chooses Green Lantern again
        Theme("playing", 250, 0f);
        game.Command("tap F7");
        Theme("paused", 250, 80f);
        Assert.False(RingConfig.PlayThemeInRuns.Value);
        game.Command("tap F7");
        Theme("playing", 250, 0f);

        game.Command("press LeftShift");
        game.Wait(0.1f);
        Thread.Sleep(300);
        game.Command("tap Escape");
        int paused = Now();
        Thread.Sleep(400);
        game.Command("tap Escape");
        Thread.Sleep(200);
        game.Command("release LeftShift");
        short[] left = Output().Where((_, i) => i % 2 == 0).ToArray();
        int resumed = Array.FindIndex(left, paused + Rate / 10, s => s != 0);
        int held = Array.FindLastIndex(left, resumed - 1, s => s != 0);
        Assert.InRange(resumed - held, Rate * 3 / 10, Rate); // held while the pause screen was open
        float Place(short s) => (s / 32767f - 0.1f) / 0.5f * 8820f;
        Assert.InRange(Place(left[resumed]) - Place(left[held]), 0f, 3f); // the next sample of the clip, not its start
    }

    [Theory]
    [InlineData(1, 8, 1, 22050)]
    [InlineData(1, 16, 2, 44100)]
    [InlineData(1, 24, 1, 48000)]
    [InlineData(3, 32, 2, 11025)]
    [InlineData(0xFFFE, 16, 2, 32000)]
    public void WavFormatsDecodeToStereoAt44kHz(int format, int bits, int channels, int rate)
    {
        // A 0.1 s ramp from -0.5 to 0.5, inverted on a right channel.
        string file = Made("Ramp.wav");
        Wav(file, rate / 10, (f, c) => (c == 0 ? 1 : -1) * (f * 10f / rate - 0.5f), rate, channels, bits, format);
        WaveMixer.Clip clip = WaveMixer.Load(file);
        Assert.Equal(0.1f, clip.Seconds, 0.001f);
        for (int f = 0; f < clip.Frames; f += 400)
        {
            Assert.Equal(f / 4410f - 0.5f, clip.Samples[f * 2] / 32767f, 0.02f);
            Assert.Equal((channels == 1 ? 1 : -1) * (f / 4410f - 0.5f), clip.Samples[f * 2 + 1] / 32767f, 0.02f);
        }
    }

    [Fact]
    public void TrailingNumberJoinsAFileToItsGroup()
    {
        Tone("DCUO/Corps_Punch_1.wav", 800, 0.1f);
        Tone("DCUO/Corps_Punch_02.wav", 800, 0.2f);
        foreach (string name in new[] { "DCUO/Corps_Blast_Big", "DCUO/_3", "DCUO/Voice_Spawn", "DCUO/Kilowog_1", "VoicePacks/KyleChandler/Voice_Spawn_1" })
            Tone(name + ".wav", 800, 0.1f);
        TestGame.Start();
        Assert.Equal(new[] { 0.1f, 0.2f }, new[] { RingAudio.NamedLength("Corps_Punch"), RingAudio.NamedLength("Corps_Punch") }.Order());
        Assert.False(RingAudio.HasNamed("Corps_Punch_1"));
        Assert.True(RingAudio.HasNamed("Corps_Blast_Big") && RingAudio.HasNamed("_3"));
        Assert.False(RingAudio.HasNamed("Voice_Spawn") || RingAudio.HasNamed("Kilowog") || RingAudio.HasNamed("Kilowog_1"));
        Assert.True(RingAudio.HasNamed("KyleChandler:Voice_Spawn") && RingAudio.HasVoicePack("KyleChandler"));
    }

    [Fact]
    public void MissingOrBrokenFilesLeaveTheirPoolsEmptyAndTheGameGoesOn()
    {
        File.WriteAllText(Made("RingBlast.wav"), "not a sound");
        var game = TestGame.Start();
        game.Command("lobby");
        game.Command("run");
        game.Command("tap Mouse1");
        Thread.Sleep(200);
        string log = TestGame.Log(game);
        Assert.Contains($"Could not load sound {Path.Combine(Plugins, "RingBlast.wav")}: not a RIFF file", log);
        Assert.Contains($"Ring audio file not found: {Path.Combine(Plugins, "CharacterSelectTheme.mp3")}", log);
        Assert.Contains("theme=False, finisher=False, slam=False, blasts=0, punches=0,", log);
        Assert.Equal(263, mciSendString("status haljordan_menu mode", null, 0, IntPtr.Zero)); // not open
        Assert.True(Silent(Output(), 0, Now()));
        Assert.False(AkSoundEngine.RtpcValues.ContainsKey("Volume_MSX"), "the game music stays up with no theme to play");
        Assert.Equal("GreenLanternRingBlast", HostGame.Body().skillLocator.secondary.skillDef.skillName);
    }

    public SoundTests() => ForgetSounds();

    public void Dispose()
    {
        foreach (string file in made) File.Delete(file);
        foreach (string folder in new[] { "VoicePacks", "DCUO" })
            if (Directory.Exists(Path.Combine(Plugins, folder))) Directory.Delete(Path.Combine(Plugins, folder), true);
        ForgetSounds();
    }

    /// <summary>The mod keeps its sounds in statics for its one start in a game; a test's start must not inherit them.</summary>
    private static void ForgetSounds()
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        foreach (FieldInfo field in new[] { (typeof(RingAudio), "Named"), (typeof(RingAudio), "Opened"), (typeof(RingAudio), "LastVolume"),
                     (typeof(HalVoice), "LastPlayed"), (typeof(WaveMixer), "Voices") }.Select(f => f.Item1.GetField(f.Item2, Static)))
        {
            object collection = field.GetValue(null);
            lock (collection) field.FieldType.GetMethod("Clear").Invoke(collection, null);
        }
        typeof(RingAudio).GetField("themeStarted", Static).SetValue(null, false);
        typeof(HalVoice).GetField("lastAny", Static).SetValue(null, -99f);
    }

    private void Theme(string mode, int volume, float music)
    {
        string Status(string what)
        {
            var text = new StringBuilder(32);
            return mciSendString("status haljordan_menu " + what, text, text.Capacity, IntPtr.Zero) == 0 ? text.ToString() : null;
        }
        // Without the game thread fallback, MCI commands run on the mod's worker thread.
        Assert.True(SpinWait.SpinUntil(() => Status("mode") == mode && Status("volume") == volume.ToString(), 1000), $"theme {mode} at {volume}: {Status("mode")} at {Status("volume")}");
        Assert.Equal(music, AkSoundEngine.RtpcValues["Volume_MSX"], 0.01f);
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

    private string Made(string file)
    {
        made.Add(Path.Combine(Plugins, file));
        Directory.CreateDirectory(Path.GetDirectoryName(made[^1]));
        return made[^1];
    }

    private void Tone(string file, float hz, float seconds, int rate = Rate, int channels = 2, float amplitude = 0.5f)
        => Wav(Made(file), (int)(seconds * rate), (f, c) => amplitude * MathF.Sin(2f * MathF.PI * hz * f / rate), rate, channels);

    /// <summary>A WAV of PCM (format 1: 8, 16 or 24-bit), float (3) or WAVE_FORMAT_EXTENSIBLE PCM (0xFFFE), after an odd-sized chunk.</summary>
    private static void Wav(string path, int frames, Func<int, int, float> wave, int rate = Rate, int channels = 2, int bits = 16, int format = 1)
    {
        using var w = new BinaryWriter(File.Create(path));
        int block = channels * bits / 8;
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[4]);
        w.Write("fmt "u8); w.Write(format == 0xFFFE ? 40 : 16); w.Write((short)format); w.Write((short)channels);
        w.Write(rate); w.Write(rate * block); w.Write((short)block); w.Write((short)bits);
        if (format == 0xFFFE) { w.Write((short)22); w.Write((short)bits); w.Write(3); w.Write((short)1); w.Write(new byte[14]); }
        w.Write("data"u8); w.Write(frames * block);
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
            {
                float v = wave(f, c);
                if (format == 3) w.Write(v);
                else if (bits == 8) w.Write((byte)(128 + v * 127));
                else if (bits == 24) { int i = (int)(v * 8388607); w.Write((byte)i); w.Write((short)(i >> 8)); }
                else w.Write((short)(v * 32767));
            }
    }

    /// <summary>The device's output so far, 16-bit stereo interleaved.</summary>
    private static short[] Output()
    {
        byte[] bytes = File.ReadAllBytes("waveout.wav");
        var pcm = new short[(bytes.Length - 44) / 4 * 2];
        Buffer.BlockCopy(bytes, 44, pcm, 0, pcm.Length * 2);
        return pcm;
    }

    private static int Now() => (int)((new FileInfo("waveout.wav").Length - 44) / 4);

    /// <summary>A tone's level (0 to 1 of full scale) in the left channel over the 50 ms from frame start (Goertzel).</summary>
    private static float Level(short[] pcm, int start, float hz)
    {
        double k = 2 * Math.Cos(2 * Math.PI * hz / Rate), s1 = 0, s2 = 0;
        for (int i = start; i < start + Window && i * 2 < pcm.Length; i++) (s1, s2) = (pcm[i * 2] + k * s1 - s2, s1);
        return (float)(2 * Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - k * s1 * s2)) / Window / 32768);
    }

    private static int Onset(short[] pcm, float hz, int from)
    {
        for (int at = from; at * 2 < pcm.Length; at += Rate / 200)
            if (Level(pcm, at, hz) > 0.05f) return at;
        return int.MaxValue;
    }

    private static bool Heard(short[] pcm, float hz) => Onset(pcm, hz, 0) != int.MaxValue;

    /// <summary>Whether the tone is heard within a second: the mixer plays in real time.</summary>
    private static bool Hears(float hz) => SpinWait.SpinUntil(() => Heard(Output(), hz), 1000);

    private static bool Silent(short[] pcm, int from, int to) => pcm.Skip(from * 2).Take((to - from) * 2).All(s => Math.Abs((int)s) < 2);
}
