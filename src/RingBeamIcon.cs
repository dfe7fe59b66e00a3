/*
 * Paints a 128-pixel square icon in code. Each pixel's colour is built up additively in UV space
 * from a dark green vignette, a beam that widens away from an emitter point, and a ring plus glow
 * around that point. The result is clamped and packed into a sprite pivoted at its centre. Any
 * exception is logged as a warning and yields null.
 */
using UnityEngine;

namespace HalJordanRoR2
{
    internal static class RingBeamIcon
    {
        private const int Size = 128;

        internal static Sprite? Create()
        {
            try
            {
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Skill_RingBeam" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[Size * Size];
                var emitter = new Vector2(0.27f, 0.30f);
                // About (0.78, 0.62), so the beam heads up and to the right, since texture row 0
                // is the bottom.
                var fire = new Vector2(1f, 0.8f).normalized;
                for (var y = 0; y < Size; y++)
                {
                    for (var x = 0; x < Size; x++)
                    {
                        var uv = new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size);
                        // Brightest at the centre, reaching zero at distance 1 / 1.3 ≈ 0.77, so
                        // the corners (about 0.71 away) keep roughly 8 percent.
                        var vignette = 1f - Mathf.Clamp01((uv - new Vector2(0.5f, 0.5f)).magnitude * 1.3f);
                        var c = new Color(0.01f, 0.08f + 0.10f * vignette, 0.03f + 0.03f * vignette, 1f);
                        var along = Vector2.Dot(uv - emitter, fire);
                        var across = Mathf.Abs(Vector2.Dot(uv - emitter, new Vector2(-fire.y, fire.x)));
                        if (along > 0f)
                        {
                            // Width grows with distance along the beam: 0.05 at the emitter, 0.08
                            // at along 0.5. The core uses 0.35 of that width for a bright centre
                            // line.
                            var width = 0.05f + along * 0.06f;
                            var beam = Mathf.Exp(-(across / width) * (across / width) * 1.6f);
                            var core = Mathf.Exp(-(across / (width * 0.35f)) * (across / (width * 0.35f)));
                            c += new Color(0.15f, 0.85f, 0.3f) * beam + new Color(0.6f, 0.4f, 0.55f) * core;
                        }
                        var d = (uv - emitter).magnitude;
                        // A Gaussian band peaking at d = 0.11 from the emitter with a 0.022
                        // falloff draws the ring outline.
                        var ring = Mathf.Exp(-Mathf.Pow((d - 0.11f) / 0.022f, 2f));
                        c += new Color(0.25f, 1f, 0.4f) * ring;
                        c += new Color(0.5f, 1f, 0.6f) * Mathf.Exp(-Mathf.Pow(d / 0.05f, 2f));
                        // The additive terms can exceed 1, so each channel is clamped and alpha is
                        // forced opaque.
                        pixels[y * Size + x] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception ex)
            {
                Plugin.ModLogger.LogWarning("Ring Beam icon could not be drawn: " + ex.Message);
                return null;
            }
        }
    }

}
