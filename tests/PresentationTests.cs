/*
 * Checks the mod's presentation by inspecting what it leaves on scene objects: the select-screen
 * display and its entrance, the drop pod and its fog, combo effects, the shield material, flight
 * trails, lean and vapor cone, footsteps, the outfit swap and the charge glow. Part searches a
 * model, inactive children included, and Found searches the scene's transforms by name prefix.
 * Alpha reads a renderer's fade value and Voices counts the mixer's playing voices. Wav writes
 * sound clips beside the mod's dll, and the tests delete them right after start-up, so they exist
 * only while the mod loads.
 */
using System;
using System.IO;
using System.Linq;
using EntityStates.SurvivorPod;
using HalHost;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

using static HalJordanRoR2.Tests.TestGame;

namespace HalJordanRoR2.Tests;

// Jobs 18, 19 and 20: the character select display, the drop pod and the body's effects, read from
// the state they leave on objects (the renderer is not rebuilt).
public class PresentationTests
{
    private static CharacterBody Body => HostGame.Body();
    private static Transform Model => Body.modelLocator.modelTransform;
    /// <summary>
    /// Includes inactive children; returns null when no part has the name.
    /// </summary>
    private static Transform Part(Component root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    /// <summary>
    /// Matches by name prefix, so "HalEntrance" counts both HalEntranceBlast and HalEntranceSmoke,
    /// and "(Clone)" names still match; FindObjectsOfType without a flag skips inactive objects.
    /// </summary>
    private static GameObject[] Found(string name) => Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith(name)).Select(t => t.gameObject).ToArray();
    private static float Alpha(Component effect)
    {
        var block = new MaterialPropertyBlock();
        // The fade is read from the renderer's property block, not from its material.
        effect.GetComponent<Renderer>().GetPropertyBlock(block);
        return block.GetFloat("_Alpha");
    }
    /// <summary>
    /// Counts the ids from 1 to 5000 that the mixer reports as playing; a rise after an event shows
    /// that new sounds started.
    /// </summary>
    private static int Voices => Enumerable.Range(1, 5000).Count(WaveMixer.IsPlaying);

    // A second of tone as a WAV file beside the mod's dll.
    private static string Wav(string relative)
    {
        string path = Path.Combine(AppContext.BaseDirectory, relative);
        // Creates the subfolders a relative path such as "DCUO/..." names before the file is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var wav = new BinaryWriter(File.Create(path));
        // One second of 16-bit mono at 44100 Hz: 44100 samples of 2 bytes each.
        int bytes = 44100 * 2;
        // A 44-byte PCM WAV header: RIFF size 36 plus the data length, a 16-byte fmt chunk, format
        // 1, one channel, 44100 Hz, 88200 bytes a second, 2-byte blocks, 16 bits.
        wav.Write("RIFF"u8); wav.Write(36 + bytes); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
        wav.Write(44100); wav.Write(88200); wav.Write((short)2); wav.Write((short)16); wav.Write("data"u8); wav.Write(bytes);
        // A sine wave with an amplitude of 8000, inside the 16-bit range of ±32767.
        for (int i = 0; i < bytes / 2; i++) wav.Write((short)(8000 * Mathf.Sin(i * 0.09f)));
        return path;
    }

    [Fact]
    public void ChoosingHalShowsHisDisplayWithItsEntranceAndAnotherSurvivorRemovesIt()
    {
        // The entrance's slam group and Kyle Chandler's appear line, supplied for this start only.
        string[] clips = { Wav("DCUO/Corps_Slam.wav"), Wav("VoicePacks/KyleChandler/Voice_Appear.wav") };
        HostGame game;
        // The clips are deleted once Start returns, so the entrance can only play them if they
        // were loaded during start-up.
        try { game = TestGame.Start(); }
        finally { foreach (string clip in clips) File.Delete(clip); }
        game.Command("lobby");
        HalSelectDisplay display = Object.FindObjectOfType<HalSelectDisplay>();
        Assert.NotNull(display);
        Assert.Equal("SurvivorMannequinSlot", display.transform.parent.name);
        int voices = Voices;
        game.Wait(0.25f);
        Assert.Empty(Found("HalEntrance"));
        game.Wait(0.1f); // lands at 0.32 s
        Assert.Single(Found("HalEntranceBlast"));
        Assert.Single(Found("HalEntranceSmoke"));
        Assert.True(Part(display, "EntranceFlash").GetComponent<Light>().intensity > 8f);
        // Two new voices: the slam and the appear line.
        Assert.Equal(voices + 2, Voices);
        // The entrance ducks the theme for a while; choosing another survivor resets this to 0.
        Assert.True(HalSelectDisplay.ThemeDuckUntil > Time.unscaledTime);
        Light flare = Part(display, "RingFlare").GetComponent<Light>();
        Assert.False(flare.enabled);
        game.Wait(1.4f); // the ring flares from 1.42 s
        Assert.True(flare.enabled && flare.intensity > 4f);

        game.Command("click 60 1020"); // Commando's icon
        // UnityEngine.Object's == reports a destroyed object as null, which Assert.Null would not
        // detect.
        Assert.True(display == null);
        Assert.Empty(Found("HalEntrance"));
        Assert.Single(Found("CommandoDisplay"));
        Assert.Equal(0f, HalSelectDisplay.ThemeDuckUntil);
    }

    [Fact]
    public void GreenPodFallsFoggingLandsReleasesAndTheGamesPodWhenOff()
    {
        var game = TestGame.Start();
        game.Command("launch");
        game.Wait(0.5f);
        SurvivorPodController pod = Object.FindObjectOfType<SurvivorPodController>();
        Assert.Equal("GreenLanternPod(Clone)", pod.name);
        Assert.Contains("turned green.", TestGame.Log(game));
        Renderer shell = Part(pod, "mdlEscapePod").GetComponent<Renderer>();
        Color color = shell.sharedMaterial.GetColor("_Color");
        Assert.True(color.g > color.r && color.g > color.b);
        Assert.IsType<Descent>(pod.GetComponent<EntityStateMachine>().state);
        Assert.Same(pod.GetComponent<VehicleSeat>(), Body.currentVehicle);
        ParticleSystem fog = Part(pod, "GreenLanternFog").GetComponent<ParticleSystem>();
        // While falling, the fog emits 60 particles a second.
        Assert.Equal(60f, fog.emission.rateOverTime.constant);
        Assert.True(fog.particleCount > 10);

        while (!(pod.GetComponent<EntityStateMachine>().state is Landed)) game.Frame();
        game.Wait(0.1f);
        Assert.InRange(fog.emission.rateOverTime.constant, 27f, 28f); // at rest it eases from 28 a second toward 6
        game.Command("run"); // taps jump: the pod opens and the body steps out
        Assert.IsType<ReleaseFinished>(pod.GetComponent<EntityStateMachine>().state);
        Assert.Null(Body.currentVehicle);
        game.Command("move 0 1");
        game.Wait(1f);
        // A second of walking forward carries the body more than 6 m from the opened pod.
        Assert.True(Vector3.Distance(Body.footPosition, pod.transform.position) > 6f);

        string cfg = Path.Combine(game.Root, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg");
        // Turns the green pod off in the saved config, then starts again on the same root so the
        // setting is read at start.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Green Drop Pod = true", "Green Drop Pod = false"));
        game = TestGame.Start(game.Root);
        game.Command("run");
        pod = Object.FindObjectOfType<SurvivorPodController>();
        Assert.Equal("SurvivorPod(Clone)", pod.name);
        // With the option off, the game's own pod is used, with no fog component and its stock
        // material.
        Assert.Null(pod.GetComponent<PodGreenFog>());
        Assert.Equal("matEscapePod", Part(pod, "mdlEscapePod").GetComponent<Renderer>().sharedMaterial.name);
    }

    [Fact]
    public void FreeflowAuraAndArcsFollowTheComboAndTheShieldOverlayTurnsGreen()
    {
        var game = TestGame.Start();
        // A low cap, so the top combo stage is reached within four hits.
        RingConfig.ComboMaxStacks.Value = 4;
        game.Command("spawn GolemMaster 0 0 3");
        FreeflowController freeflow = Body.GetComponent<FreeflowController>();
        ParticleSystem flames = Part(Model, "FreeflowFlames").GetComponent<ParticleSystem>();
        Light arcLight = Part(Model, "FreeflowLightningLight").GetComponent<Light>();
        game.Command("press Mouse0");
        while (freeflow.Combo < 1) game.Frame();
        game.Wait(0.1f);
        // One hit gives no flames; they start at two hits, and the lightning and its light start
        // only at four.
        Assert.Equal(0, flames.particleCount);
        while (freeflow.Combo < 2) game.Frame();
        game.Wait(0.2f);
        Assert.True(flames.particleCount > 0);
        Assert.Equal(0f, arcLight.intensity);
        while (freeflow.Combo < 4) game.Frame();
        game.Wait(0.2f);
        Assert.InRange(arcLight.intensity, 1.5f, 3.5f);
        Assert.Contains(Model.GetComponentsInChildren<LineRenderer>(), l => l.name.StartsWith("FreeflowLightning") && l.enabled);
        game.Command("release Mouse0");
        game.Wait(4f); // the combo resets 2.5 s after the last hit
        Assert.Equal(0f, arcLight.intensity);
        Assert.Equal(0, flames.particleCount);

        Renderer suit = Part(Model, "GreenLanternBody").GetComponent<Renderer>();
        game.Command("shield 30");
        // The green shield overlay is added as a second material; names are compared with the
        // "(Hopoo)" text stripped.
        Assert.Equal(new[] { "matGreenLanternSuit", "matEnergyShieldGreen" }, suit.sharedMaterials.Select(m => m.name.Replace("(Hopoo)", "")));
        // 40 damage is more than the 30 shield, so the shield breaks and the overlay is gone after
        // one frame.
        Body.healthComponent.TakeDamage(new DamageInfo { damage = 40f, position = Body.corePosition });
        game.Frame();
        Assert.Single(suit.sharedMaterials);
    }

    [Fact]
    public void TakeOffTrailBoomAndLeanInFlight()
    {
        var game = TestGame.Start();
        game.Command("run");
        Transform root = Part(Model, "Bip001");
        Quaternion standing = root.localRotation;
        // LeftControl held with a jump tap is the launch, leaving two shock rings and one dust
        // cloud.
        game.Command("press LeftControl");
        game.Command("tap Space");
        game.Wait(0.2f);
        Assert.Equal(2, Found("ShockRing").Length);
        Assert.Single(Found("TakeoffDust"));
        game.Command("release LeftControl");
        game.Wait(0.5f);
        Assert.Empty(Found("ShockRing"));
        TrailRenderer[] trails = Model.GetComponentsInChildren<TrailRenderer>();
        Assert.Equal(4, trails.Length);
        Assert.True(trails[0].emitting && !trails[3].emitting); // rising fast, the glow only in the fast glide
        game.Wait(2f);
        Assert.All(trails, t => Assert.False(t.emitting)); // hovering

        game.Command("move 0 1");
        game.Command("hold LeftControl 0.3"); // the fast glide: the body leans into the push
        // The lean is measured on the rig's root bone against its standing rotation and must pass
        // 10 degrees.
        Assert.True(Quaternion.Angle(standing, root.localRotation) > 10f);
        game.Wait(1.5f);
        Assert.All(trails, t => Assert.True(t.emitting));
        // A LeftControl tap while gliding fast is the boost: a vapor cone and two more shock
        // rings.
        game.Command("tap LeftControl");
        VaporCone cone = Object.FindObjectOfType<VaporCone>();
        Assert.Equal(2, Found("ShockRing").Length);
        float alpha = Alpha(cone);
        game.Wait(0.3f);
        // The cone's _Alpha falls under a quarter of its first value within 0.3 s, and the cone is
        // destroyed by 0.6 s.
        Assert.True(Alpha(cone) < alpha / 4f);
        game.Wait(0.3f);
        Assert.True(cone == null);
        Assert.Empty(Found("ShockRing"));

        game.Command("move 0 0");
        game.Wait(30f); // a long hover: the pose comes back each frame instead of piling up
        Assert.All(trails, t => Assert.False(t.emitting));
        // The right hand's height above the feet shows the rig is still in its hover pose after 30
        // s.
        Assert.InRange(Part(Model, "Bip001 R Hand").position.y - Body.footPosition.y, 1.3f, 1.6f);
    }

    [Fact]
    public void FootstepsOnTheRunCycleOutfitWithPowerAndChargeGlowWhileHeld()
    {
        var game = TestGame.Start();
        game.Command("run");
        // Cleared so only the sounds from this walk are counted.
        Util.playedSounds.Clear();
        game.Command("move 0 1");
        game.Wait(2.1f); // three Run cycles of 0.7 s: a plant at a quarter and three quarters of each
        game.Command("move 0 0");
        float[] steps = Util.playedSounds.Where(s => s.soundString == "Play_player_footstep").Select(s => s.time).ToArray();
        Assert.Equal(6, steps.Length);
        // Gaps of 0.35 s: half of each 0.7 s cycle.
        Assert.All(steps.Zip(steps.Skip(1), (x, y) => y - x), gap => Assert.Equal(0.35f, gap, 0.02f));

        // Spending 200 power swaps the suit for the civilian outfit.
        Ring.SpendPower(200f);
        game.Frame();
        Assert.True(Part(Model, "GreenLanternCivilian").gameObject.activeSelf);
        Assert.False(Part(Model, "GreenLanternBody").gameObject.activeSelf);
        game.Command("press LeftShift");
        game.Wait(0.2f);
        // At 0.2 s there is one glow and the battery shows, still in civilian clothes; by 1 s a
        // second glow has appeared and the suit is back.
        Assert.Single(Found("LanternChargeGlow"));
        Assert.True(Part(Model, "GreenLanternBattery").gameObject.activeSelf);
        Assert.True(Part(Model, "GreenLanternCivilian").gameObject.activeSelf);
        game.Wait(0.8f);
        Assert.Equal(2, Found("LanternChargeGlow").Length); // the palm met the ground
        Assert.False(Part(Model, "GreenLanternCivilian").gameObject.activeSelf);
        Assert.True(Part(Model, "GreenLanternBody").gameObject.activeSelf);
        game.Command("release LeftShift");
        game.Wait(0.5f);
        Assert.Empty(Found("LanternChargeGlow"));
        Assert.False(Part(Model, "GreenLanternBattery").gameObject.activeSelf);
    }
}
