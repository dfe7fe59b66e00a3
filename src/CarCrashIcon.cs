/*
 * Paints the skill icon in code: a 128-pixel texture with a dark green radial background, a glow
 * at upper right, and a side-view car blended on top. Returns the sprite, or logs a warning and
 * returns null if anything throws.
 */
using UnityEngine;

namespace HalJordanRoR2
{
    internal static class CarCrashIcon
    {
        private const int Size = 128;

        internal static Sprite Create()
        {
            try
            {
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Skill_CrashCourse" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var pix = new Color[Size * Size];
                for (var y = 0; y < Size; y++)
                    for (var x = 0; x < Size; x++)
                    {
                        // Samples pixel centres, so coordinates run from 1/256 to 255/256.
                        var uv = new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size);
                        // The value is 1 at the centre and falls to 0 at a radius of 1/1.3 ≈ 0.77.
                        var circle = 1f - Mathf.Clamp01((uv - new Vector2(0.5f, 0.5f)).magnitude * 1.3f);
                        var color = new Color(0.01f, 0.07f + 0.10f * circle, 0.03f, 1f);
                        // A soft glow: at a distance of about 0.17 (squared 0.03) it is e⁻¹ ≈
                        // 0.37.
                        var burst = Mathf.Exp(-(uv - new Vector2(0.72f, 0.62f)).sqrMagnitude / 0.03f);
                        color += new Color(0.35f, 0.95f, 0.40f) * burst;
                        // a race car seen from the side: low body, cabin, two light green wheels
                        var body = uv.x > 0.12f && uv.x < 0.78f && uv.y > 0.30f && uv.y < 0.44f;
                        // The cabin narrows as it rises. At its top (y = 0.56) it spans x from
                        // 0.376 to 0.548.
                        var cabin = uv.y >= 0.44f && uv.y < 0.56f
                            && uv.x > 0.28f + (uv.y - 0.44f) * 0.8f && uv.x < 0.62f - (uv.y - 0.44f) * 0.6f;
                        var wheels = (uv - new Vector2(0.26f, 0.29f)).magnitude < 0.07f
                            || (uv - new Vector2(0.64f, 0.29f)).magnitude < 0.07f;
                        if (body || cabin) color = Color.Lerp(color, new Color(0.20f, 0.90f, 0.35f), 0.75f);
                        if (wheels) color = Color.Lerp(color, new Color(0.60f, 1.00f, 0.65f), 0.85f);
                        // The glow is added on top of the base colour and can push channels past
                        // 1, so each channel is clamped.
                        pix[y * Size + x] = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1f);
                    }
                tex.SetPixels(pix);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception ex)
            {
                Plugin.ModLogger.LogWarning("Crash Course icon could not be drawn: " + ex.Message);
                return null;
            }
        }
    }
}
