/*
 * Decides each frame whether a theme song should play and how loud, and shows on-screen toasts and
 * a pause-screen switch for it. Update tracks scene changes and throttles the search for the
 * character-select controller. On select, the choice follows the hovered or selected survivor. In
 * a run, it follows the local user's body preference and a config toggle. The result goes to
 * RingAudio.SetTheme, and the game's music RTPC is ducked while the theme plays. Static state
 * persists across frames, and Shutdown releases the duck.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace HalJordanRoR2;

/// <summary>
/// EASY LOVER fires the moment Green Lantern is hovered on the character-select screen, and
/// toggles in runs through the toggle key or the pause-screen switch.
/// </summary>
internal static class GreenLanternTheme
{
    /// <summary>
    /// The Wwise RTPC that SetDuck writes to mute or restore the game's music.
    /// </summary>
    private const string MusicRtpc = "Volume_MSX";
    /// <summary>
    /// Default toast lifetime in unscaled seconds.
    /// </summary>
    private const float ToastSeconds = 2.2f;
    private const string SongTitle = "EASY LOVER";
    private const string SongCredit = "PHILIP BAILEY & PHIL COLLINS";

    /// <summary>
    /// Reused for every raycast so hover checks do not allocate a list each frame.
    /// </summary>
    private static readonly List<RaycastResult> Hits = [];
    /// <summary>
    /// These reflection lookups may come back null. Callers use ?. and fall back, to the previous
    /// selection or to EventSystem.current.
    /// </summary>
    private static readonly FieldInfo CurrentSurvivorField =
        typeof(CharacterSelectController).GetField("currentSurvivorDef", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly FieldInfo EventSystemField =
        typeof(CharacterSelectController).GetField("eventSystem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    private static CharacterSelectController controller;
    private static float nextLookup;
    private static PointerEventData pointer;
    private static EventSystem pointerSystem;
    /// <summary>
    /// Remembers the last duck state so the RTPC is only written when it changes.
    /// </summary>
    private static bool ducked;
    private static string lastScene;
    private static float lookupDeadline;
    private static bool lastPlay;
    private static string toastText;
    private static string toastSubtitle;
    private static float toastUntil;
    /// <summary>
    /// The run for which the start-of-run toast has already been shown, so it appears once per run.
    /// </summary>
    private static Run hintedRun;
    /// <summary>
    /// Cached lookup result. It stays None, and is retried, until the body catalog knows the body.
    /// </summary>
    private static BodyIndex greenLanternBody = BodyIndex.None;

    internal static SurvivorDef GreenLanternDef { get; set; }

    internal static void Update()
    {
        var scene = SceneManager.GetActiveScene().name;
        // On a scene change the cached controller is cleared and a search window opens. For
        // example, entering a scene at t=100 searches at t=100, 100.5 and so on until t=108, then
        // stops until the next scene change.
        if (scene != lastScene)
        {
            lastScene = scene;
            controller = null;
            lookupDeadline = Time.unscaledTime + 8f;
            nextLookup = 0f;
            Plugin.ModLogger.LogInfo($"Scene changed to '{scene}'.");
        }

        if (controller == null && Time.unscaledTime < lookupDeadline && Time.unscaledTime >= nextLookup)
        {
            // FindObjectOfType scans the scene, so it runs at most every half second.
            controller = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            nextLookup = Time.unscaledTime + 0.5f;
            if (controller != null)
                Plugin.ModLogger.LogInfo($"Character select found in scene '{scene}'.");
        }

        bool hasRun = Run.instance != null;
        bool inSelect = GreenLanternDef != null && controller != null && controller.isActiveAndEnabled;
        if (inSelect && RingConfig.ThemeToggleKey.Value.IsDown())
        {
            RingConfig.MenuMusicEnabled.Value = !RingConfig.MenuMusicEnabled.Value;
            ShowToast($"EASY LOVER: {(RingConfig.MenuMusicEnabled.Value ? "ON" : "OFF")}", $"CHARACTER SELECT  -  {SongCredit}");
            Plugin.ModLogger.LogInfo($"Character select theme switched {(RingConfig.MenuMusicEnabled.Value ? "on" : "off")}.");
        }

        // The in-run toggle key is ignored while the select screen is active, so one key press
        // never flips both settings.
        if (hasRun && !inSelect && PlayingGreenLantern())
        {
            if (RingConfig.ThemeToggleKey.Value.IsDown())
                ToggleInRuns();
            // The start-of-run toast waits until no select controller is cached.
            if (hintedRun != Run.instance && controller == null)
            {
                hintedRun = Run.instance;
                bool on = RingConfig.PlayThemeInRuns.Value;
                ShowToast(on ? "NOW PLAYING: EASY LOVER" : "EASY LOVER: OFF", $"{SongCredit}  -  {KeyHint()} TO TURN {(on ? "OFF" : "ON")}", 4f);
            }
        }

        bool shouldPlay = false;
        float gain = RingConfig.MenuMusicVolume.Value;
        string why = "";
        if (inSelect)
        {
            SurvivorDef hovered = HoveredSurvivor();
            var selected = CurrentSurvivorField?.GetValue(controller) as SurvivorDef;
            // A hovered icon takes priority, and the selection counts only when nothing is
            // hovered. For example, hovering Commando while Green Lantern is selected stops the
            // theme.
            shouldPlay = RingConfig.MenuMusicEnabled.Value &&
                         (hovered != null ? hovered == GreenLanternDef : selected == GreenLanternDef);
            // While the select display ducks the theme, EASY LOVER drops to 20%.
            if (Time.unscaledTime < HalSelectDisplay.ThemeDuckUntil)
                gain *= 0.2f;
            why = $"character select: hovered={hovered?.cachedName ?? "none"}, selected={selected?.cachedName ?? "none"}";
        }
        else if (hasRun)
        {
            // Outside both select and a run, shouldPlay stays false and the theme stops.
            shouldPlay = RingConfig.PlayThemeInRuns.Value && PlayingGreenLantern();
            gain = RingConfig.ThemeVolumeInRuns.Value;
            why = $"run: playingGreenLantern={PlayingGreenLantern()}, toggle={RingConfig.PlayThemeInRuns.Value}";
        }

        // Logs only on transitions, not every frame.
        if (shouldPlay != lastPlay)
            Plugin.ModLogger.LogInfo($"Green Lantern theme {(shouldPlay ? "playing" : "paused")} ({why}).");
        lastPlay = shouldPlay;
        RingAudio.SetTheme(shouldPlay, gain);
        // Game music is ducked only while the theme is actually open in RingAudio, not merely
        // requested.
        SetDuck(shouldPlay && RingConfig.DuckGameMusic.Value && RingAudio.ThemeOpen);
    }

    internal static void OnGUI()
    {
        // The switch only appears while a pause screen exists in a run as Green Lantern, and a
        // click toggles the same setting as the key.
        if (Run.instance != null && PauseScreenController.instancesList.Count > 0 && PlayingGreenLantern() &&
            RingHud.ThemeSwitch(RingConfig.PlayThemeInRuns.Value, SongTitle, SongCredit, $"[{KeyHint()}]"))
            ToggleInRuns();

        if (toastText == null || Time.unscaledTime > toastUntil) return;
        float remain = toastUntil - Time.unscaledTime;
        // Opacity fades over the last 0.4 s; with 0.2 s left, 0.2 / 0.4 gives 0.5.
        RingHud.DrawToast(toastText, toastSubtitle, Mathf.Clamp01(remain / 0.4f));
    }

    private static void ToggleInRuns()
    {
        RingConfig.PlayThemeInRuns.Value = !RingConfig.PlayThemeInRuns.Value;
        ShowToast($"EASY LOVER: {(RingConfig.PlayThemeInRuns.Value ? "ON" : "OFF")}", SongCredit);
        Plugin.ModLogger.LogInfo($"Green Lantern theme in runs switched {(RingConfig.PlayThemeInRuns.Value ? "on" : "off")}.");
    }

    private static string KeyHint()
    {
        KeyboardShortcut key = RingConfig.ThemeToggleKey.Value;
        // With no key bound, the hint points the player to the mod options instead.
        return key.MainKey == KeyCode.None ? "MOD OPTIONS" : key.ToString().ToUpperInvariant();
    }

    internal static void Shutdown()
    {
        SetDuck(false);
    }

    private static void ShowToast(string text, string subtitle, float seconds = ToastSeconds)
    {
        toastText = text;
        toastSubtitle = subtitle;
        toastUntil = Time.unscaledTime + seconds;
    }

    private static bool PlayingGreenLantern()
    {
        if (greenLanternBody == BodyIndex.None)
            greenLanternBody = BodyCatalog.FindBodyIndex(GreenLanternSurvivor.BodyName);
        NetworkUser local = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        // False when there is no local user or the body is not yet in the catalog.
        return local != null && greenLanternBody != BodyIndex.None && local.bodyIndexPreference == greenLanternBody;
    }

    /// <summary>What the cursor is over right now, found by raycasting the current frame.</summary>
    private static SurvivorDef HoveredSurvivor()
    {
        // Uses the controller's own event system when reflection finds it, and otherwise the
        // current one.
        EventSystem system = EventSystemField?.GetValue(controller) as EventSystem ?? EventSystem.current;
        if (system == null) return null;
        // The pointer is rebuilt only when the event system changes, because PointerEventData is
        // tied to one system.
        if (pointer == null || pointerSystem != system)
        {
            pointer = new PointerEventData(system);
            pointerSystem = system;
        }
        pointer.position = Input.mousePosition;
        Hits.Clear();
        system.RaycastAll(pointer, Hits);
        // The first hit that sits under a survivor icon decides the result.
        foreach (RaycastResult hit in Hits)
        {
            var icon = hit.gameObject != null ? hit.gameObject.GetComponentInParent<SurvivorIconController>() : null;
            if (icon != null) return icon.survivorDef;
        }

        // Keyboard/controller navigation highlights an icon without the cursor over it.
        GameObject selected = system.currentSelectedGameObject;
        var selectedIcon = selected != null ? selected.GetComponentInParent<SurvivorIconController>() : null;
        return selectedIcon != null ? selectedIcon.survivorDef : null;
    }

    private static void SetDuck(bool duck)
    {
        if (duck == ducked) return;
        ducked = duck;
        // Ducking sets the RTPC to 0. Undoing it restores the game's music volume times 100, so
        // 0.8 becomes 80.
        AkSoundEngine.SetRTPCValue(MusicRtpc, duck ? 0f : RingAudio.GameVolume("volume_music") * 100f);
    }
}
