/*
 * Drives the HUD through the host's command script and reads back what GUI.Recorded captured:
 * label text and colour, texture sizes and rotations, and screen rects. Labels, Percent and Label
 * all query that record, and Arrows turns each stick direction into one short press and release.
 */
using System.IO;
using System.Linq;
using HalHost;
using UnityEngine;
using Xunit;

namespace HalJordanRoR2.Tests;

public class HudTests
{
    /// <summary>
    /// Distinct texts of every recorded Label draw, so a label drawn on many frames appears once.
    /// </summary>
    private static string[] Labels() => GUI.Recorded.Where(d => d.kind == "Label").Select(d => d.text).Distinct().ToArray();
    /// <summary>
    /// Only labels longer than the sign alone that start with a digit and end in % qualify, which
    /// leaves out "WILL 40%"; Single throws unless exactly one distinct label matches.
    /// </summary>
    private static int Percent() => int.Parse(Labels().Single(t => t.Length > 1 && t.EndsWith("%") && char.IsDigit(t[0])).TrimEnd('%'));
    /// <summary>
    /// Last gives the most recent draw of that text, so colours and rects are read as they were
    /// last drawn.
    /// </summary>
    private static GUI.Drawn Label(string text) => GUI.Recorded.Last(d => d.text == text);

    private static void Arrows(HostGame game, params string[] moves)
    {
        foreach (string move in moves)
            foreach (string line in new[] { "move " + move, "wait 0.15", "move 0 0", "wait 0.1" })
                game.Command(line);
    }

    [Fact]
    public void PowerGaugeShowsPowerWillpowerAndComboAndFallsWhenPowerIsSpent()
    {
        var game = TestGame.Start();
        game.Command("spawn LemurianMaster 0 0 2");
        game.Command("hold Mouse0 2.5");
        int before = Percent();
        Assert.Contains("RING POWER", Labels());
        // Labels show their own colour, untinted by the bar fills drawn before them.
        Assert.Equal(new Color(0.85f, 1f, 0.88f), Label("RING POWER").color);
        Assert.Contains(Labels(), t => t.StartsWith("FREEFLOW x"));
        Assert.Contains(Labels(), t => t.StartsWith("WILL ") && t != "WILL 0%");
        // 26 willpower segments, and a fill over the ones the hits have earned.
        Assert.True(GUI.Recorded.Count(d => d.kind == "Texture" && d.screenRect.height == 9f) > 26);

        game.Command("tap R");
        game.Command("wait 1.5");
        Assert.True(Percent() < before, $"{Percent()}% after the special, {before}% before");
    }

    [Fact]
    public void EagleListLightsTheArrowsEnteredAndTheRearmToastFades()
    {
        var game = TestGame.Start();
        game.Command("loadout 0 0 0 5");
        game.Command("tap R");
        Arrows(game, "0 1", "1 0", "0 -1");
        Assert.Contains("EAGLE-1", Labels());
        Assert.Contains("EAGLE 500KG BOMB", Labels());
        Assert.Contains("x1", Labels());
        // Up, Right, Down lit on the four rows whose codes start so.
        var lit = GUI.Recorded.Where(d => d.texture != null && d.texture.width == 32 && d.color == new Color(0.75f, 1f, 0.8f, 1f)).ToList();
        // Four codes begin Up Right Down, with three lit arrows each: 4 × 3 = 12.
        Assert.Equal(12, lit.Count);
        // Rotations in degrees: Up is drawn at 0, Right at 90, Down at 180.
        Assert.Equal(new[] { 0f, 90f, 180f }, lit.Take(3).Select(d => (float)System.Math.Round(d.rotation)));

        Arrows(game, "1 0");          // Airstrike armed
        game.Command("tap Mouse0");   // thrown
        game.Command("wait 1");
        game.Command("tap R");
        Arrows(game, "0 1", "0 1", "-1 0", "0 1", "1 0");
        Assert.Contains("EAGLE-1 REARMING", Labels());
        // The wait passes the twelve-second refill; the toast's alpha at that point is the
        // baseline, and it must drop within 1.7 s and be gone by 2.2 s.
        game.Command("wait 12.1");
        float fresh = Label("EAGLE-1 REARMED").color.a;
        Assert.Equal(new Color(0.75f, 1f, 0.8f, fresh), Label("EAGLE-1 REARMED").color);
        game.Command("wait 1.7");
        Assert.True(Label("EAGLE-1 REARMED").color.a < fresh);
        game.Command("wait 0.5");
        Assert.DoesNotContain("EAGLE-1 REARMED", Labels());
    }

    [Fact]
    public void PauseScreenThemeSwitchClickTogglesThemeInRunsAndTheConfig()
    {
        var game = TestGame.Start();
        game.Command("run");
        game.Command("tap Escape");
        // Escape pauses with a time scale of 0; the second Escape below restores 1.
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("EASY LOVER", Labels());
        Rect on = Label("ON").screenRect;
        // Clicks the centre of the rect where the ON label was last drawn.
        game.Command($"click {on.center.x} {on.center.y}");
        game.Command("wait 0.2");
        Assert.False(RingConfig.PlayThemeInRuns.Value);
        Assert.Equal(new Color(0.8f, 0.85f, 0.8f, 1f), Label("OFF").color);
        Assert.Equal(new Color(0.85f, 1f, 0.88f), Label("EASY LOVER").color);
        Assert.Contains("EASY LOVER: OFF", Labels());
        Assert.Contains("Play Theme In Runs = false",
            File.ReadAllText(Path.Combine(game.Root, "BepInEx", "config", MyPluginInfo.PLUGIN_GUID + ".cfg")));
        game.Command("tap Escape");
        Assert.Equal(1f, Time.timeScale);
    }
}
