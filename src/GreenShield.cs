/*
 * Start looks up the body's health and character model once and turns the component off if either
 * is missing. LateUpdate then scans the model's base renderers each frame while a shield is up,
 * plus the frame it drops. It swaps in any material GreenFor returns, and GreenFor builds and
 * caches those copies for all instances.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HalJordanRoR2;

// Overlays Hal with a green energy shield while he carries one. The energy shield materials found on
// the model's renderers are swapped for all-green copies of the same material; Void variants are left
// as they are. The copies are cached for the session.
[DefaultExecutionOrder(32100)]
sealed class GreenShield : MonoBehaviour
{
    /// <summary>
    /// Maps each material seen to its green copy, or to null when none is needed, so the name
    /// checks and copying happen once per material.
    /// </summary>
    static readonly Dictionary<Material, Material> GreenCopies = new();
    readonly List<Material> buffer = new();

    CharacterModel model;
    HealthComponent health;
    /// <summary>
    /// Shield state from the previous frame, so the pass also runs on the frame the shield reaches
    /// zero.
    /// </summary>
    bool hadShield;

    void Start()
    {
        var body = GetComponent<CharacterBody>();
        health = body ? body.healthComponent : null;
        model = body && body.modelLocator && body.modelLocator.modelTransform
            ? body.modelLocator.modelTransform.GetComponent<CharacterModel>()
            : null;
        if (!model || !health)
        {
            enabled = false;
        }
    }

    void LateUpdate()
    {
        bool hasShield = health.shield > 0f;
        if (!hasShield && !hadShield)
        {
            return;
        }
        hadShield = hasShield;

        CharacterModel.RendererInfo[] infos = model.baseRendererInfos;
        for (int i = 0; i < infos.Length; i++)
        {
            Renderer renderer = infos[i].renderer;
            if (!renderer)
            {
                continue;
            }
            // Refills the reused list instead of allocating a new array for each renderer every
            // frame.
            renderer.GetSharedMaterials(buffer);
            bool changed = false;
            for (int j = 0; j < buffer.Count; j++)
            {
                Material green = GreenFor(buffer[j]);
                if (green)
                {
                    buffer[j] = green;
                    changed = true;
                }
            }
            if (changed)
            {
                // Writes back only when a swap happened, so untouched renderers keep their arrays.
                renderer.sharedMaterials = buffer.ToArray();
            }
        }
    }

    static Material GreenFor(Material material)
    {
        if (!material)
        {
            return null;
        }
        if (GreenCopies.TryGetValue(material, out Material cached))
        {
            return cached;
        }

        Material copy = null;
        // Only shield materials are copied; a name with the prefix that also contains Void is
        // skipped and cached as null.
        if (material.name.StartsWith("matEnergyShield") && !material.name.Contains("Void"))
        {
            copy = new Material(material) { name = material.name + "Green" };
            if (copy.HasProperty("_RemapTex"))
            {
                copy.SetTexture("_RemapTex", FreeflowAura.RampTexture("matEnergyShieldGreenRamp", new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.04f, 0.50f, 0.12f), 0.4f),
                    new GradientColorKey(new Color(0.30f, 1.00f, 0.42f), 0.75f),
                    new GradientColorKey(new Color(0.85f, 1.00f, 0.88f), 1f),
                }));
            }
            foreach (string tintProp in new[] { "_TintColor", "_Color", "_EmColor" })
            {
                if (copy.HasProperty(tintProp))
                {
                    Color tint = copy.GetColor(tintProp);
                    // Replaces the hue with a fixed green but keeps the source alpha.
                    copy.SetColor(tintProp, new Color(0.35f, 1f, 0.45f, tint.a));
                }
            }
            Plugin.ModLogger.LogInfo($"Green shield overlay made from {material.name} (shader {material.shader.name}).");
        }
        GreenCopies[material] = copy;
        if (copy)
        {
            // The copy maps to null, so a renderer already showing it gets no new copy and is not
            // marked changed.
            GreenCopies[copy] = null;
        }
        return copy;
    }
}
