/*
 * Draws the ring's heads-up display with Unity's immediate-mode GUI, from state that callers pass
 * in each time they draw. Draw, DrawToast, ThemeSwitch and DrawStratagems are the entry points.
 * Each one that paints saves GUI.color and GUI.matrix, builds its shapes from the shared Fill,
 * Line, DrawCentred and Lettering helpers, and restores both at the end. Static fields carry state
 * between frames: the eased gauge and willpower values, the low-power flicker, the bolt list with
 * its next regeneration time, and the textures and styles built on first use. EnsureStyles must
 * run before any text is measured, and each caller sets comboStyle's size itself because Draw
 * enlarges it for the combo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HalJordanRoR2
{
    // The ring's HUD, drawn with IMGUI: the power gauge with its ticks and bolts, the willpower
    // segments, the flight and combo readouts, toasts, the title-screen switch and the Eagle quiver.
    internal static class RingHud
    {
        /// <summary>
        /// Tick count around the power ring: each tick covers 360/44, about 8.2 degrees, and 1/44
        /// of the power fraction.
        /// </summary>
        private const int RingTicks = 44;
        /// <summary>
        /// Number of willpower segments; each one stands for 1/26 of a willpower fraction that runs
        /// from 0 to 1.
        /// </summary>
        private const int WillpowerSegments = 26;
        /// <summary>
        /// Below this share of max power, the gauge flickers, and when not charging it turns amber
        /// and reads LOW POWER.
        /// </summary>
        private const float LowPowerFraction = 0.2f;

        private static readonly Color Green = new Color(0.25f, 1f, 0.35f);
        private static readonly Color BrightGreen = new Color(0.75f, 1f, 0.8f);
        private static readonly Color DarkGreen = new Color(0.02f, 0.12f, 0.04f, 0.85f);
        private static readonly Color Amber = new Color(1f, 0.72f, 0.15f);
        /// <summary>
        /// Bolt polylines shared between UpdateBolts, which rebuilds them on a timer, and Draw,
        /// which redraws the same set on every repaint in between.
        /// </summary>
        private static readonly List<Vector2[]> Bolts = new List<Vector2[]>();

        private static Texture2D glow;
        private static GUIStyle labelStyle;
        private static GUIStyle numberStyle;
        private static GUIStyle comboStyle;

        /// <summary>
        /// Eased copy of the power fraction that the ring and bar show. It starts at 1, so on first
        /// display the gauge eases down from full rather than jumping.
        /// </summary>
        private static float displayedFraction = 1f;
        /// <summary>
        /// Eased copy of State.Willpower that fills the segments. It starts at 0, so they fill up
        /// on first display.
        /// </summary>
        private static float displayedWillpower;
        /// <summary>
        /// Brightness multiplier for the low-power stutter: 1 is steady, and random dips below 1
        /// recover toward 1.
        /// </summary>
        private static float flicker = 1f;

        /// <summary>
        /// Unscaled time at which UpdateBolts next rebuilds the bolts; at 0, the first call always
        /// builds a set.
        /// </summary>
        private static float nextBoltTime;
        /// <summary>
        /// Frame number of the last easing step. It starts at -1, so the first Draw always steps.
        /// </summary>
        private static int lastFrame = -1;

        /// <summary>
        /// 32-pixel upward arrow glyph, built once by ArrowTexture and rotated by DrawArrow for
        /// each direction.
        /// </summary>
        private static Texture2D arrowTexture;

        /// <summary>
        /// Per-call snapshot that Draw renders from; it keeps nothing between frames. Power over
        /// MaxPower gives the gauge fraction, and Willpower is read as a 0 to 1 fraction that fills
        /// all 26 segments and shows 100% at 1.
        /// </summary>
        internal struct State
        {
            internal float Power;
            internal float MaxPower;
            internal bool Charging;
            internal bool Flying;
            internal FlightMode FlightMode;
            internal int Combo;
            internal float ComboBonus;
            internal float ComboFreshness;   // 1 freshly landed, 0 a window away from falling over
            internal float Willpower;
            internal float BoostCooldown;    // seconds until the boost chord accepts input again
        }

        // The Lantern's emblem, drawn in the middle of the power ring and on the title switch.
        internal static Texture2D Emblem { get; set; }

        // The power gauge, bottom left: a ring of ticks around the emblem with bolts crackling
        // off it, the willpower segments and power bar beside it, the state label and
        // percentage beneath the bar, the boost readout while flying, and the combo above.
        internal static void Draw(State state)
        {
            // Everything here only paints, so Layout and input events are ignored. Drawing then
            // happens once per IMGUI pass.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Unscaled time keeps the pulses, shimmers and bolt timer moving even when game time
            // is slowed or paused.
            float time = Time.unscaledTime;
            // The divisor is at least 1, so a zero MaxPower cannot divide by zero. Example: Power
            // 30 of 120 gives 0.25, and Power 0.5 with MaxPower 0 gives 0.5.
            float target = Mathf.Clamp01(state.Power / Mathf.Max(1f, state.MaxPower));
            // The easing and flicker advance once per frame, even if Draw is painted more than
            // once in the same frame.
            if (Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                // Eases faster while charging. A climb from 0.2 to 1.0 takes about 0.53 s at 1.5
                // per second, against about 0.89 s at 0.9 per second.
                float smoothing = state.Charging ? 1.5f : 0.9f;
                displayedFraction = Mathf.MoveTowards(displayedFraction, target, Time.unscaledDeltaTime * smoothing);
                displayedWillpower = Mathf.MoveTowards(displayedWillpower, state.Willpower, Time.unscaledDeltaTime * 1.2f);
                // Under 20% power, each frame has a 12% chance of snapping flicker to 0.35 to 0.8.
                // Otherwise it climbs back at 6 per second, so a 0.35 dip is gone in about 0.11 s.
                // This test ignores charging, so a charging gauge below 20% still stutters.
                flicker = target < LowPowerFraction && UnityEngine.Random.value < 0.12f
                    ? UnityEngine.Random.Range(0.35f, 0.8f)
                    : Mathf.MoveTowards(flicker, 1f, Time.unscaledDeltaTime * 6f);
            }

            // Amber and LOW POWER need both low power and no charging, so charging back up turns
            // the gauge green again immediately.
            bool low = target < LowPowerFraction && !state.Charging;
            Color accent = low ? Amber : Green;

            // Scales every size from a 1080-pixel-tall reference, clamped to the range 0.8 to 1.6.
            // Example: 720p gives 0.67, raised to 0.8; 1440p gives 1.33; 2160p gives 2.0, capped
            // to 1.6.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
            // The left edge sits 6.25% in from the left. On 1920x1080 this gives x 120 and baseY
            // 928, which puts the ring centre at (166, 876).
            float x = Screen.width * 0.0625f;
            float baseY = Screen.height - 152f * scale;
            Vector2 centre = new Vector2(x + 46f * scale, baseY - 52f * scale);
            // The helpers leave GUI.color and GUI.matrix changed, so both are saved here and
            // restored at the end of Draw.
            Color restore = GUI.color;
            Matrix4x4 restoreMatrix = GUI.matrix;

            // The glow behind the ring pulses harder while charging.
            float pulse = state.Charging
                ? 0.7f + 0.3f * Mathf.Sin(time * 10f)
                : 0.35f + 0.12f * Mathf.Sin(time * 2.2f) + 0.3f * target;
            // The glow grows 15% while charging. Its alpha is pulse times flicker times 0.75,
            // clamped by WithAlpha: idle at half power it swings between about 0.28 and 0.46.
            DrawCentred(Glow(), centre, 170f * scale * (state.Charging ? 1.15f : 1f), WithAlpha(accent, pulse * flicker * 0.75f));

            // The ring of ticks, lit clockwise from the top up to the displayed power, with the
            // leading tick brightest.
            float radius = 47f * scale;
            for (int i = 0; i < RingTicks; i++)
            {
                // Each tick sits at the centre of its slice of the circle, so tick 0 is at 0.5/44
                // and lights once the fraction passes about 1.1%.
                float tickFraction = (i + 0.5f) / RingTicks;
                // GUI y points down, so -90 degrees is straight up on screen and rising angles run
                // clockwise.
                float degrees = -90f + tickFraction * 360f;
                bool lit = tickFraction <= displayedFraction;
                // A lit tick counts as leading while it is less than 1.5 tick widths behind the
                // fraction, so one or two ticks glow brightest. Example: at 0.61, ticks 25 and 26
                // lead.
                bool leading = lit && displayedFraction - tickFraction < 1.5f / RingTicks;
                Color tickColour = lit ? leading ? BrightGreen : accent : DarkGreen;
                if (lit)
                {
                    // Lit ticks ripple between 0.5 and 1 alpha. The phase shifts with position
                    // around the ring, so the wave travels along the lit arc.
                    tickColour.a = (0.75f + 0.25f * Mathf.Sin(time * 6f - tickFraction * 12f)) * flicker;
                }

                Vector2 direction = new Vector2(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad));
                // Each tick is a short radial stroke from 4 to 5 scaled pixels either side of the
                // 47-pixel radius.
                Line(centre + direction * (radius - 4f * scale), centre + direction * (radius + 5f * scale), 3.2f * scale, tickColour);
            }

            // The emblem fades from 0.55 alpha when empty to full when power is full, and it
            // flickers with the gauge.
            if (Emblem != null)
            {
                GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.55f, 1f, target) * flicker);
                DrawCentred(Emblem, centre, 78f * scale, GUI.color);
            }

            // UpdateBolts may or may not rebuild the bolts this call. Either way, the current list
            // is drawn, each segment as a wide dim halo under a thin bright core.
            UpdateBolts(state, target, centre, scale, time);
            foreach (Vector2[] bolt in Bolts)
            {
                for (int i = 0; i < bolt.Length - 1; i++)
                {
                    Line(bolt[i], bolt[i + 1], 6f * scale, WithAlpha(accent, 0.22f));
                    Line(bolt[i], bolt[i + 1], 2f * scale, WithAlpha(BrightGreen, 0.95f));
                }
            }

            // Willpower as a row of segments, each filling in turn.
            float barX = x + 100f * scale;
            float barWidth = 270f * scale;
            float gap = 2.5f * scale;
            // Splits 270 scaled pixels among 26 segments with 25 gaps: (270 - 62.5) / 26 is about
            // 7.98 scaled pixels per segment.
            float segmentWidth = (barWidth - gap * (WillpowerSegments - 1)) / WillpowerSegments;
            float willY = baseY - 82f * scale;
            for (int i = 0; i < WillpowerSegments; i++)
            {
                float start = (float)i / WillpowerSegments;
                // Maps the eased willpower into this segment's 1/26 slice. Example: at 0.52,
                // segment 12 is full and segment 13 gets (0.52 - 0.5) * 26 = 0.52 of its width.
                float fill = Mathf.Clamp01((displayedWillpower - start) * WillpowerSegments);
                Rect segment = new Rect(barX + i * (segmentWidth + gap), willY, segmentWidth, 9f * scale);
                Fill(segment, DarkGreen);
                if (fill > 0f)
                {
                    // The phase steps back 0.6 radians per segment, so the shimmer runs along the
                    // row.
                    float shimmer = 0.75f + 0.25f * Mathf.Sin(time * 5f - i * 0.6f);
                    Fill(new Rect(segment.x, segment.y, segment.width * fill, segment.height),
                        WithAlpha(Color.Lerp(accent, BrightGreen, 0.35f), shimmer * flicker));
                }
            }

            // The power bar, with a highlight sweeping along its filled part.
            Rect bar = new Rect(barX, willY + 15f * scale, barWidth, 16f * scale);
            // A rectangle 2 pixels larger on each side is painted first, so the dark bar covers
            // its middle and leaves an accent frame.
            Fill(new Rect(bar.x - 2f * scale, bar.y - 2f * scale, bar.width + 4f * scale, bar.height + 4f * scale), WithAlpha(accent, 0.35f));
            Fill(bar, new Color(0f, 0.04f, 0.01f, 0.9f));
            Rect filled = new Rect(bar.x, bar.y, bar.width * displayedFraction, bar.height);
            Fill(filled, WithAlpha(accent * 0.85f, flicker));
            // A pale band over the top 40% of the filled part gives the bar a lit edge.
            Fill(new Rect(filled.x, filled.y, filled.width, filled.height * 0.4f), WithAlpha(BrightGreen, 0.35f * flicker));
            if (filled.width > 4f)
            {
                // The sweep position runs from -0.15 to 1.15 of the fill, so it enters from before
                // the start and passes beyond the end. Each pass takes about 0.93 s while charging
                // and about 2.9 s otherwise.
                float sweep = Mathf.Repeat(time * (state.Charging ? 1.4f : 0.45f), 1.3f) - 0.15f;
                float sweepX = filled.x + filled.width * sweep;
                float sweepWidth = 28f * scale;
                // The rectangle starts no earlier than the fill and is clipped to the fill's right
                // end, up to 28 scaled pixels wide. Once sweepX passes the end, its width is 0 and
                // nothing shows.
                Fill(new Rect(Mathf.Max(filled.x, sweepX), filled.y, Mathf.Clamp(filled.xMax - sweepX, 0f, sweepWidth), filled.height),
                    WithAlpha(Color.white, 0.25f));
                // A 3-pixel cap at the fill's end, overhanging 2 pixels above and below, blinks at
                // the edge of the fill.
                Fill(new Rect(filled.xMax - 3f * scale, filled.y - 2f * scale, 3f * scale, filled.height + 4f * scale),
                    WithAlpha(BrightGreen, 0.7f + 0.3f * Mathf.Sin(time * 12f)));
            }

            // This has to come before labelStyle.CalcSize below, since the styles are null until
            // it first runs.
            EnsureStyles(scale);
            // Precedence: charging, then the flight mode while flying, then low power, then the
            // resting label.
            string label = state.Charging ? "CHARGING"
                : state.Flying ? state.FlightMode == FlightMode.Fast ? "FAST FLIGHT"
                    : state.FlightMode == FlightMode.Hover ? "HOVER" : "FLIGHT"
                : low ? "LOW POWER" : "RING POWER";
            float labelY = bar.yMax + 2f * scale;
            Color labelColour = low ? Amber : state.Charging ? BrightGreen : new Color(0.85f, 1f, 0.88f);
            Vector2 labelSize = labelStyle.CalcSize(new GUIContent(label));
            Lettering(new Rect(barX, labelY, labelSize.x + 8f, 30f * scale), label, labelStyle, labelColour, 0.14f, scale);
            // Uses the true target, not the eased bar, and rounds up, so any nonzero power reads
            // at least 1% and 0.995 reads 100%.
            string percent = Mathf.CeilToInt(target * 100f) + "%";
            Lettering(new Rect(barX + labelSize.x + 12f * scale, labelY, 160f * scale, 30f * scale), percent, numberStyle, labelColour, 0.14f, scale);
            if (state.Flying)
            {
                // The boost's cooldown, beside the percentage while flying.
                float after = barX + labelSize.x + 12f * scale + numberStyle.CalcSize(new GUIContent(percent)).x + 18f * scale;
                bool ready = state.BoostCooldown <= 0f;
                // The cooldown is rounded up, so 2.3 seconds shows as BOOST 3. Zero or negative
                // shows BOOST READY.
                string boost = ready ? "BOOST READY" : "BOOST " + Mathf.CeilToInt(state.BoostCooldown);
                Lettering(new Rect(after, labelY, 220f * scale, 30f * scale), boost,
                    numberStyle, ready ? BrightGreen : new Color(0.45f, 0.6f, 0.48f, 0.8f), 0.14f, scale);
            }

            // Willpower's percentage, at the right end of its segments.
            string will = "WILL " + Mathf.CeilToInt(state.Willpower * 100f) + "%";
            Color willColour = state.Willpower > 0f ? BrightGreen : new Color(0.45f, 0.6f, 0.48f, 0.8f);
            Lettering(new Rect(barX + barWidth + 8f * scale, willY - 9f * scale, 140f * scale, 26f * scale),
                will, numberStyle, willColour, 0.14f, scale);

            // The combo, above the gauge while it's live: it swells for a moment when a hit
            // lands and fades as the window runs out.
            if (state.Combo >= 2)
            {
                // The punch only applies in the first quarter of freshness. Freshness 1 gives 1.25
                // times size, 0.875 gives 1.125, and at 0.75 or below the size is normal.
                float punch = Mathf.Lerp(1f, 1.25f, Mathf.Clamp01(state.ComboFreshness * 4f - 3f));
                comboStyle.fontSize = Mathf.RoundToInt(34f * scale * punch);
                Color comboColour = Color.Lerp(new Color(0.45f, 0.8f, 0.5f, 0.8f), BrightGreen, state.ComboFreshness);
                // Example: Combo 4 with ComboBonus 0.15 reads FREEFLOW x4  +15%.
                string combo = "FREEFLOW x" + state.Combo + "  +" + Mathf.RoundToInt(state.ComboBonus * 100f) + "%";
                Lettering(new Rect(barX, willY - 46f * scale, barWidth + 160f * scale, 46f * scale),
                    combo, comboStyle, comboColour, 0.22f, scale);
            }

            // Undoes the helpers' leftover tint and any matrix change, so other IMGUI code drawn
            // afterwards is unaffected.
            GUI.matrix = restoreMatrix;
            GUI.color = restore;
        }

        // A centred banner near the top of the screen for readable events, with an optional
        // subtitle, faded by alpha.
        internal static void DrawToast(string text, string subtitle, float alpha)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
            EnsureStyles(scale);
            Color restore = GUI.color;
            Matrix4x4 restoreMatrix = GUI.matrix;

            // comboStyle is shared with Draw, which enlarges it for the combo punch, so its size
            // is reset here before measuring.
            comboStyle.fontSize = Mathf.RoundToInt(34f * scale);
            Vector2 textSize = comboStyle.CalcSize(new GUIContent(text));
            // With no subtitle, its size is zero. The banner then fits the title alone, and no
            // second line is drawn.
            Vector2 subSize = subtitle != null ? numberStyle.CalcSize(new GUIContent(subtitle)) : Vector2.zero;
            float width = Mathf.Max(textSize.x, subSize.x) + 12f * scale;
            // The text block is centred horizontally and its top sits 16% down the screen. Its
            // height is the title plus the subtitle.
            Rect rect = new Rect((Screen.width - width) / 2f, Screen.height * 0.16f, width, textSize.y + subSize.y);

            // The backing extends 26 scaled pixels to each side and 4 above and below. A 3-pixel
            // accent line runs along its bottom, and everything is multiplied by alpha so the
            // whole toast fades together.
            Rect bg = new Rect(rect.x - 26f * scale, rect.y - 4f * scale, rect.width + 52f * scale, rect.height + 8f * scale);
            DrawCentred(Glow(), bg.center, bg.width * 0.9f, WithAlpha(Green, 0.35f * alpha));
            Fill(bg, new Color(0f, 0.050f, 0.015f, 0.75f * alpha));
            Fill(new Rect(bg.x, bg.yMax - 3f * scale, bg.width, 3f * scale), WithAlpha(Green, 0.9f * alpha));

            Lettering(new Rect((Screen.width - textSize.x) / 2f, rect.y, textSize.x + 12f * scale, textSize.y),
                text, comboStyle, WithAlpha(BrightGreen, alpha), 0.22f, scale);
            if (subtitle != null)
            {
                Lettering(new Rect((Screen.width - subSize.x) / 2f, rect.y + textSize.y, subSize.x + 8f * scale, subSize.y),
                    subtitle, numberStyle, new Color(0.6f, 0.8f, 0.63f, alpha), 0.14f, scale);
            }

            GUI.matrix = restoreMatrix;
            GUI.color = restore;
        }

        // Title-screen switch for the Lantern's palette, top right, with a title, credit line
        // and key hint. Returns true on the frame it's clicked, consuming the click so the menu
        // beneath doesn't act on it.
        internal static bool ThemeSwitch(bool on, string title, string credit, string keyHint)
        {
            // Unlike the other draw calls, this one handles input events as well as Repaint, so it
            // can detect the click.
            Event current = Event.current;
            if (current == null)
            {
                return false;
            }

            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
            // The switch is 430 by 64 scaled pixels. Its right edge sits 3% of the screen width in
            // from the right, and its top 5% down.
            Rect rect = new Rect(Screen.width - 430f * scale - Screen.width * 0.03f, Screen.height * 0.05f,
                430f * scale, 64f * scale);
            bool hovered = rect.Contains(current.mousePosition);

            // Only a left-button press inside the rectangle counts. The test runs before the
            // Repaint check, because a click arrives as its own event.
            if (current.type == EventType.MouseDown && current.button == 0 && hovered)
            {
                // Marks the event used, so later IMGUI code in the same pass sees it as consumed.
                current.Use();
                return true;
            }

            // Layout and other events reach here with nothing to do, so they return false without
            // painting.
            if (current.type != EventType.Repaint)
            {
                return false;
            }

            EnsureStyles(scale);
            Color restore = GUI.color;
            Matrix4x4 restoreMatrix = GUI.matrix;
            Color accent = on ? Green : new Color(0.45f, 0.55f, 0.47f, 1f);
            DrawCentred(Glow(), rect.center, rect.width * 0.8f,
                WithAlpha(accent, on ? 0.25f + 0.08f * Mathf.Sin(Time.unscaledTime * 3f) : 0.1f));
            Fill(new Rect(rect.x - 2f * scale, rect.y - 2f * scale, rect.width + 4f * scale, rect.height + 4f * scale),
                WithAlpha(accent, hovered ? 0.8f : 0.45f));
            Fill(rect, new Color(0f, 0.05f, 0.015f, 0.92f));
            if (Emblem != null)
            {
                DrawCentred(Emblem, new Vector2(rect.x + 32f * scale, rect.center.y), 46f * scale,
                    new Color(1f, 1f, 1f, on ? 1f : 0.45f));
            }

            Vector2 titleSize = labelStyle.CalcSize(new GUIContent(title));
            Lettering(new Rect(rect.x + 62f * scale, rect.y + 4f * scale, titleSize.x + 8f * scale, 30f * scale),
                title, labelStyle, new Color(0.85f, 1f, 0.88f), 0.14f, scale);
            Lettering(new Rect(rect.x + 70f * scale + titleSize.x, rect.y + 6f * scale, 90f * scale, 26f * scale),
                keyHint, numberStyle, new Color(0.55f, 0.75f, 0.58f), 0.14f, scale);
            Lettering(new Rect(rect.x + 62f * scale, rect.y + 32f * scale, 280f * scale, 26f * scale),
                credit, numberStyle, new Color(0.55f, 0.75f, 0.58f), 0.14f, scale);

            Rect track = new Rect(rect.xMax - 92f * scale, rect.center.y - 15f * scale, 76f * scale, 30f * scale);
            Fill(track, on ? WithAlpha(Green, 0.85f) : new Color(0.12f, 0.16f, 0.13f, 1f));
            // The knob sits at the track's right end when on and its left end when off, and the ON
            // or OFF text is placed in the space on the other side.
            Fill(new Rect(on ? track.xMax - 28f * scale : track.x + 2f * scale, track.y + 2f * scale, 26f * scale, 26f * scale),
                on ? BrightGreen : new Color(0.55f, 0.6f, 0.56f, 1f));
            // Slant 0 keeps the small switch text upright.
            Lettering(new Rect(on ? track.x + 8f * scale : track.x + 32f * scale, track.y + 2f * scale, 40f * scale, 26f * scale),
                on ? "ON" : "OFF", numberStyle,
                on ? new Color(0f, 0.15f, 0.04f, 1f) : new Color(0.8f, 0.85f, 0.8f, 1f), 0f, scale);
            GUI.matrix = restoreMatrix;
            GUI.color = restore;
            return false;
        }

        // The quiver, left of centre: EAGLE-1 and its state, then each strike with its uses
        // left and its code spelled in arrows, with what's already been keyed in lit. Once a
        // strike is armed only that strike's row shows.
        internal static void DrawStratagems(EagleOne eagle)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
            EnsureStyles(scale);
            Color restore = GUI.color;
            Matrix4x4 restoreMatrix = GUI.matrix;

            float x = Screen.width * 0.025f;
            float y = Screen.height * 0.26f;
            float rowWidth = 400f * scale;
            float rowHeight = 50f * scale;

            // Header: EAGLE-1 on the left, the quiver's state on the right; amber while failing.
            bool failing = eagle.Failing;
            Rect header = new Rect(x, y, rowWidth, 34f * scale);
            Fill(header, new Color(0f, 0.05f, 0.015f, 0.85f));
            Fill(new Rect(header.x, header.yMax - 3f * scale, header.width, 3f * scale), failing ? Amber : Green);
            {
                Lettering(new Rect(header.x + 10f * scale, header.y + 3f * scale, 200f * scale, 28f * scale),
                    "EAGLE-1", labelStyle, failing ? Amber : BrightGreen, 0.14f, scale);
                // Rearming takes precedence over an armed strike. RearmLeft is rounded up, so 4.2
                // shows as REARMING 5.
                string stance = eagle.Rearming ? "REARMING " + Mathf.CeilToInt(eagle.RearmLeft)
                    : eagle.Armed != null ? "READY"
                    : "STANDING BY";
                Vector2 stanceSize = numberStyle.CalcSize(new GUIContent(stance));
                Lettering(new Rect(header.xMax - stanceSize.x - 14f * scale, header.y + 5f * scale,
                    stanceSize.x + 8f * scale, 26f * scale), stance, numberStyle, new Color(0.6f, 0.85f, 0.63f), 0.14f, scale);
            }
            y = header.yMax + 4f * scale;

            foreach (EagleStratagem stratagem in EagleStratagems.All)
            {
                // While a strike is armed, every other strike is skipped, so only the armed row is
                // drawn and y grows by one row.
                bool armed = eagle.Armed == stratagem.Strike;
                if (eagle.Armed != null && !armed)
                {
                    continue;
                }

                // A row is live only when eagle.Available and EagleOne.Matches both hold for it
                // against the codes keyed so far. Live rows draw at full brightness and show
                // progress.
                bool matching = eagle.Available(stratagem.Strike) && EagleOne.Matches(stratagem, eagle.Entered);

                // Strikes that can't be keyed right now render dim.
                float brightness = armed || matching ? 1f : 0.32f;

                Rect row = new Rect(x, y, rowWidth, rowHeight - 4f * scale);
                // Dim rows keep 66% of the backing alpha, 0.78 * (0.5 + 0.5 * 0.32), or about
                // 0.51.
                Fill(row, new Color(0f, 0.04f, 0.012f, 0.78f * (0.5f + 0.5f * brightness)));
                Fill(new Rect(row.x, row.y, 4f * scale, row.height), WithAlpha(armed ? BrightGreen : Green, matching ? 0.95f : 0.25f));
                if (armed)
                {
                    DrawCentred(Glow(), row.center, row.width * 0.9f, WithAlpha(Green, 0.18f + 0.06f * Mathf.Sin(Time.unscaledTime * 8f)));
                }

                // The name left, the uses left on the right, then the code's arrows.
                Lettering(new Rect(row.x + 12f * scale, row.y + 1f * scale, 300f * scale, 24f * scale),
                    stratagem.Name.ToUpperInvariant(), numberStyle,
                    WithAlpha(matching ? new Color(0.85f, 1f, 0.88f, 1f) : new Color(0.6f, 0.68f, 0.62f, 1f), brightness), 0.12f, scale);
                // The Rearm strike shows no uses count. A count of zero is drawn amber.
                if (stratagem.Strike != EagleStrike.Rearm)
                {
                    string count = "x" + eagle.UsesLeft(stratagem.Strike);
                    Vector2 countSize = numberStyle.CalcSize(new GUIContent(count));
                    Lettering(new Rect(row.xMax - countSize.x - 12f * scale, row.y + 1f * scale, countSize.x + 8f * scale, 24f * scale),
                        count, numberStyle, WithAlpha(eagle.UsesLeft(stratagem.Strike) > 0 ? Green : Amber, brightness), 0.12f, scale);
                }
                float arrowSize = 17f * scale;
                for (int i = 0; i < stratagem.Code.Length; i++)
                {
                    // Only on a live row, the first Entered.Count arrows light as already keyed.
                    // An armed row lights them all.
                    bool keyed = matching && i < eagle.Entered.Count;
                    Color colour = armed || keyed ? BrightGreen : matching ? new Color(0.45f, 0.7f, 0.5f, 1f) : new Color(0.4f, 0.45f, 0.42f, 1f);
                    // Arrows are spaced 23 scaled pixels apart: 17 for the arrow plus a 6-pixel
                    // gap.
                    Vector2 centre = new Vector2(row.x + 22f * scale + i * (arrowSize + 6f * scale), row.y + 34f * scale);
                    DrawArrow(stratagem.Code[i], centre, arrowSize, WithAlpha(colour, brightness));
                }

                // The next row, or the hint, starts one row height lower, so the hint always falls
                // under the last row shown.
                y += rowHeight;
            }

            // The way to throw, under the rows once a strike is armed; in toggle mode, the
            // way to close the quiver otherwise.
            if (eagle.Armed != null)
            {
                // The hint text follows the EagleToggle setting, which selects between pressing
                // special and releasing it to throw.
                string throwHint = RingConfig.EagleToggle.Value ? "PRESS SPECIAL OR PRIMARY TO THROW" : "RELEASE SPECIAL OR PRESS PRIMARY TO THROW";
                Vector2 hintSize = numberStyle.CalcSize(new GUIContent(throwHint));
                Lettering(new Rect(x + 6f * scale, y + 2f * scale, hintSize.x + 8f * scale, 26f * scale), throwHint, numberStyle,
                    WithAlpha(BrightGreen, 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f)), 0.12f, scale);
            }
            else if (RingConfig.EagleToggle.Value)
            {
                string closeHint = "PRESS SPECIAL TO CLOSE";
                Vector2 hintSize = numberStyle.CalcSize(new GUIContent(closeHint));
                Lettering(new Rect(x + 6f * scale, y + 2f * scale, hintSize.x + 8f * scale, 26f * scale), closeHint, numberStyle,
                    new Color(0.6f, 0.75f, 0.62f, 0.8f), 0.12f, scale);
            }

            GUI.matrix = restoreMatrix;
            GUI.color = restore;
        }

        // The HUD's own lettering: the same white-core, dark-green-face, black-outline macro
        // as the other labels, so nothing reads as a default GUI label in this stack.
        private static void Lettering(Rect rect, string text, GUIStyle style, Color fill, float slant, float scale)
        {
            // GUI.color also tints label text, so it is reset to white. Only the colours LogoLabel
            // sets on the style then show, not a tint left by the last Fill.
            GUI.color = Color.white;
            LogoLabel(rect, text, style, fill, slant, scale);
        }

        // An arrow for the EAGLE quiver: stem plus solid head, rotated from one upward glyph.
        private static void DrawArrow(Arrow arrow, Vector2 centre, float size, Color color)
        {
            // Up draws the glyph as is, Right and Down turn it 90 and 180 degrees clockwise, and
            // any other value turns it 270 degrees.
            float degrees = arrow == Arrow.Up ? 0f : arrow == Arrow.Right ? 90f : arrow == Arrow.Down ? 180f : 270f;
            Matrix4x4 restore = GUI.matrix;
            // The rotation is composed into GUI.matrix around the arrow's centre, so both textures
            // below are turned with it. The saved matrix is restored afterwards.
            GUIUtility.RotateAroundPivot(degrees, centre);
            // A dark shadow a pixel and a half down-right, then the arrow in its colour.
            GUI.color = new Color(0f, 0f, 0f, 0.8f * color.a);
            GUI.DrawTexture(new Rect(centre.x - size / 2f + 1.5f, centre.y - size / 2f + 1.5f, size, size), ArrowTexture());
            GUI.color = color;
            GUI.DrawTexture(new Rect(centre.x - size / 2f, centre.y - size / 2f, size, size), ArrowTexture());
            GUI.matrix = restore;
        }

        private static Texture2D ArrowTexture()
        {
            // The texture is built on the first call only, and later calls reuse the cached one.
            if (arrowTexture != null)
            {
                return arrowTexture;
            }

            // A 32-pixel square, uncompressed, with no mipmaps. Clamp wrapping keeps its edges
            // from bleeding across when it is scaled down.
            const int res = 32;
            Texture2D texture = new Texture2D(res, res, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            arrowTexture = texture;
            Color[] pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = (x + 0.5f) / res - 0.5f;
                    float dy = (y + 0.5f) / res;
                    // The head spans from 0.45 up to the tip. Its half-width narrows from 0.495 at
                    // the base to 0 at the top, and Unity shows texture row 0 at the bottom, so
                    // the point faces up.
                    bool head = dy >= 0.45f && Mathf.Abs(dx) <= (1f - dy) * 0.9f;
                    // The stem is a bar 0.26 wide, running from just above the bottom up into the
                    // head, so the two overlap with no gap.
                    bool stem = dy < 0.5f && dy > 0.04f && Mathf.Abs(dx) <= 0.13f;
                    pixels[y * res + x] = new Color(1f, 1f, 1f, head || stem ? 1f : 0f);
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static void UpdateBolts(State state, float fraction, Vector2 centre, float scale, float time)
        {
            if (time < nextBoltTime)
            {
                return;
            }

            // Bolts are rebuilt every 0.05 to 0.09 s, and the same set is redrawn in between, so
            // they jump rather than slide.
            nextBoltTime = time + UnityEngine.Random.Range(0.05f, 0.09f);
            Bolts.Clear();

            // Charging always gives 5 bolts and fast flight 3. Otherwise there is one bolt with
            // probability 0.25 + 0.35 * fraction, so 0.425 at half power.
            int count = state.Charging ? 5
                : state.Flying && state.FlightMode == FlightMode.Fast ? 3
                : UnityEngine.Random.value < 0.25f + 0.35f * fraction ? 1 : 0;
            // At 1% power or less, bolts stop unless charging.
            if (fraction <= 0.01f && !state.Charging)
            {
                count = 0;
            }

            for (int i = 0; i < count; i++)
            {
                // In GUI coordinates, 100 to 260 degrees covers the left half, from down-left
                // through left to up-left, so bolts fly away from the screen edge.
                float angle = UnityEngine.Random.Range(100f, 260f) * Mathf.Deg2Rad;
                Vector2 outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Bolts start at radius 40, just inside the 43-to-52 tick band, and end 70 to 105
                // scaled pixels out, nudged up to 10 pixels in any direction.
                Vector2 start = centre + outward * 40f * scale;
                Vector2 end = centre + outward * UnityEngine.Random.Range(70f, 105f) * scale
                    + UnityEngine.Random.insideUnitCircle * 10f * scale;

                // A jagged path from the ring outward, its inner points jittered sideways.
                Vector2 normal = new Vector2(-outward.y, outward.x);
                Vector2[] points = new Vector2[7];
                for (int p = 0; p < points.Length; p++)
                {
                    float t = (float)p / (points.Length - 1);
                    // The ends stay on the straight line and the five inner points shift up to 9
                    // scaled pixels sideways, so each bolt joins the ring and its tip cleanly.
                    float offset = p == 0 || p == points.Length - 1 ? 0f
                        : UnityEngine.Random.Range(-9f, 9f) * scale;
                    points[p] = Vector2.Lerp(start, end, t) + normal * offset;
                }
                Bolts.Add(points);
            }
        }

        private static Texture2D Glow()
        {
            if (glow != null)
            {
                return glow;
            }

            // A 64-pixel radial gradient, built once and tinted by GUI.color at every use.
            const int res = 64;
            Texture2D texture = new Texture2D(res, res, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            glow = texture;
            Color[] pixels = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = (x + 0.5f) / res * 2f - 1f;
                    float dy = (y + 0.5f) / res * 2f - 1f;
                    // Alpha is the square of one minus the distance from centre: near 1 at the
                    // middle, 0.25 at half radius, and 0 at the edge and corners.
                    float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * res + x] = new Color(1f, 1f, 1f, falloff * falloff);
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static void EnsureStyles(float scale)
        {
            // The styles are built together on first use. This has to happen inside a GUI call,
            // since MakeStyle copies GUI.skin.label.
            if (labelStyle == null)
            {
                // Try condensed caps first, fall through to anything wide-looking, and if the
                // machine has none of them Unity falls back to a built-in font anyway.
                labelStyle = MakeStyle(new[] { "Agency FB", "Bahnschrift", "Arial Narrow", "Arial" }, FontStyle.Bold);
                numberStyle = MakeStyle(new[] { "Impact", "Agency FB", "Arial Black" }, FontStyle.Normal);
                comboStyle = MakeStyle(new[] { "Haettenschweiler", "Impact", "Arial Black" }, FontStyle.Normal);
            }

            // Label and number sizes are reapplied on every call, so a change in screen height
            // takes effect. comboStyle's size is left to its callers.
            labelStyle.fontSize = Mathf.RoundToInt(21f * scale);
            numberStyle.fontSize = Mathf.RoundToInt(19f * scale);
        }

        private static GUIStyle MakeStyle(string[] fontNames, FontStyle fontStyle)
        {
            // A copy of the skin's label style with overflow and no wrapping. Text can spill past
            // its rectangle, which the shear and outline offsets rely on.
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                fontStyle = fontStyle,
                clipping = TextClipping.Overflow,
                wordWrap = false,
            };
            try
            {
                // Asks the operating system for the first installed font from the ordered list.
                // The size passed here is a base, and the style's fontSize sets the drawn size.
                style.font = Font.CreateDynamicFontFromOSFont(fontNames, 32);
            }
            catch (Exception exception)
            {
                // If creation throws, this logs a warning naming the first font in the list, and
                // the style keeps the skin's label font.
                Plugin.ModLogger.LogWarning("HUD font " + fontNames[0] + " unavailable: " + exception.Message);
            }
            return style;
        }

        // Every call shears the whole string by slant around its bottom-left corner and gets a
        // black outline so it reads off whatever is behind it, with a dark green shade offset
        // down-right beneath the fill.
        private static void LogoLabel(Rect rect, string text, GUIStyle style, Color fill, float slant, float scale)
        {
            Matrix4x4 restore = GUI.matrix;
            Matrix4x4 shear = Matrix4x4.identity;
            shear.m01 = -slant;   // matrices are column-major and GUI uses the column-vector convention: M * (x, y, 1) = (x + my, y)
            Vector3 pivot = new Vector3(rect.x, rect.yMax, 0f);
            // Shears about the rectangle's bottom-left corner: the bottom edge stays put and the
            // top moves right by slant times height. For example, 0.14 on a 30-pixel line moves it
            // 4.2 pixels. It is composed onto the saved matrix, so it stacks with any rotation
            // already active.
            GUI.matrix = restore * Matrix4x4.Translate(pivot) * shear * Matrix4x4.Translate(-pivot);

            // The outline offset is 1.6 scaled pixels, but never under one pixel.
            float outline = Mathf.Max(1f, 1.6f * scale);
            style.normal.textColor = new Color(0f, 0f, 0f, 0.9f * fill.a);
            // Eight copies at the surrounding offsets form the black outline. The centre is
            // skipped because the fill goes there.
            for (int ox = -1; ox <= 1; ox++)
            {
                for (int oy = -1; oy <= 1; oy++)
                {
                    if (ox == 0 && oy == 0)
                    {
                        continue;
                    }
                    GUI.Label(new Rect(rect.x + ox * outline, rect.y + oy * outline, rect.width, rect.height), text, style);
                }
            }

            // The shade sits one outline down and right and 1.4 outlines down, under the fill and
            // over the outline. It shares the fill's alpha so it fades with it.
            style.normal.textColor = new Color(0.02f, 0.3f, 0.08f, fill.a);
            GUI.Label(new Rect(rect.x + outline, rect.y + outline * 1.4f, rect.width, rect.height), text, style);

            // textColor is changed on the shared style for every pass, so each draw sets it again
            // rather than trusting what is left over.
            style.normal.textColor = fill;
            GUI.Label(rect, text, style);
            GUI.matrix = restore;
        }

        private static void Fill(Rect rect, Color color)
        {
            // Tinting the white texture with GUI.color gives a solid rectangle of the given
            // colour.
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
        }

        private static void DrawCentred(Texture texture, Vector2 centre, float size, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(new Rect(centre.x - size / 2f, centre.y - size / 2f, size, size), texture);
        }

        private static void Line(Vector2 from, Vector2 to, float width, Color color)
        {
            // A segment shorter than 0.01 pixels is skipped, since it has no direction to rotate
            // to and would draw nothing visible.
            Vector2 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.01f)
            {
                return;
            }

            Matrix4x4 restore = GUI.matrix;
            // Rotates around the start point to the segment's angle, then draws a horizontal bar.
            // For example, a segment going straight down rotates by 90 degrees.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            GUI.color = color;
            // The bar's length is the segment's length, and it is centred on the line across its
            // width.
            GUI.DrawTexture(new Rect(from.x, from.y - width / 2f, length, width), Texture2D.whiteTexture);
            GUI.matrix = restore;
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            // Alpha is clamped to 0..1, so callers can pass pulses that overshoot. Color is a
            // struct, so the caller's value is unchanged.
            color.a = Mathf.Clamp01(alpha);
            return color;
        }
    }
}
