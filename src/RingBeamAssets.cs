/*
 * Loads the Stone Titan's Mega Laser state configurations through Addressables, takes the laser
 * and charge effect prefabs and three sound event names from their serialized fields, and turns
 * each prefab into a green, smaller copy. Load does all of this at once on the calling thread. An
 * exception there is only logged: properties set before it keep their values, and the rest stay
 * null. Field and Text look up a serialized field by its name, Green builds each copy, and
 * Describe sums up the laser for the log line.
 */
using System;
using System.Linq;
using EntityStates.TitanMonster;
using HG.GeneralSerializer;
using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace HalJordanRoR2
{
    /// <summary>
    /// Ring Beam's visuals and sounds: the Stone Titan's Mega Laser and its charge effect,
    /// recolored green and scaled down, with the laser state's own sound events.
    /// </summary>
    internal static class RingBeamAssets
    {
        private const string FireConfig = "RoR2/Base/Titan/EntityStates.TitanMonster.FireMegaLaser.asset";
        private const string ChargeConfig = "RoR2/Base/Titan/EntityStates.TitanMonster.ChargeMegaLaser.asset";
        private const string LaserKey = "RoR2/Base/Titan/LaserTitan.prefab";

        /// <summary>The scale applied to the copied effect's root.</summary>
        private const float BeamScale = 0.3f;

        /// <summary>The factor applied to each copied line's width.</summary>
        private const float LineScale = 1.1f;

        /// <summary>
        /// Null when the source prefab is absent, because Green returns null for a null source.
        /// </summary>
        internal static GameObject Laser { get; private set; }
        internal static GameObject Charge { get; private set; }
        /// <summary>
        /// Null when the configuration failed to load or lacks that field.
        /// </summary>
        internal static string FireSound { get; private set; }
        internal static string LoopSound { get; private set; }
        internal static string StopSound { get; private set; }

        internal static void Load()
        {
            try
            {
                // WaitForCompletion blocks until the asset is loaded, so every value below is
                // ready before the log line.
                var firing = Addressables.LoadAssetAsync<EntityStateConfiguration>(FireConfig).WaitForCompletion();
                var charging = Addressables.LoadAssetAsync<EntityStateConfiguration>(ChargeConfig).WaitForCompletion();
                // The Titan's LaserTitan prefab is used when the fire configuration has no
                // laserPrefab field, or its value is not a GameObject.
                var source = Field<GameObject>(firing, "laserPrefab")
                             ?? Addressables.LoadAssetAsync<GameObject>(LaserKey).WaitForCompletion();
                Laser = Green(source, "HalRingBeamLaser");
                // The charge effect has no fallback, so Charge stays null when the field is
                // missing.
                Charge = Green(Field<GameObject>(charging, "effectPrefab"), "HalRingBeamCharge");
                FireSound = Text(firing, "playAttackSoundString");
                LoopSound = Text(firing, "playLoopSoundString");
                StopSound = Text(firing, "stopLoopSoundString");
                Plugin.ModLogger.LogInfo($"Ring Beam from the Stone Titan: laser=" +
                    $"{source?.name} ({Describe(Laser)}), charge={Charge?.name}, " +
                    $"sounds {FireSound} / {LoopSound} / {StopSound}.");
            }
            catch (Exception ex)
            {
                Plugin.ModLogger.LogWarning("Ring Beam could not load the Stone Titan's laser: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first field whose name matches, cast to T; a value of another type also
        /// yields null.
        /// </summary>
        private static T Field<T>(EntityStateConfiguration config, string name) where T : UnityEngine.Object
        {
            if (config == null) return null;
            foreach (SerializedField field in config.serializedFieldsCollection.serializedFields)
                if (field.fieldName == name) return field.fieldValue.objectValue as T;
            return null;
        }

        /// <summary>
        /// Same lookup as Field, but reads the field's string value instead of an object reference.
        /// </summary>
        private static string Text(EntityStateConfiguration config, string name)
        {
            if (config == null) return null;
            foreach (SerializedField field in config.serializedFieldsCollection.serializedFields)
                if (field.fieldName == name) return field.fieldValue.stringValue;
            return null;
        }

        /// <summary>
        /// A green, scaled-down copy of an effect prefab, with its screen flash removed, its shake
        /// and lights toned down, and each of its objects written to the log.
        /// </summary>
        private static GameObject Green(GameObject source, string name)
        {
            if (source == null) return null;
            GameObject copy = source.InstantiateClone(name, false);
            GreenLanternPod.Recolor(copy);
            // Shrink the copy, widen its lines slightly and set their colors to the ring's green.
            copy.transform.localScale *= BeamScale;
            foreach (LineRenderer line in copy.GetComponentsInChildren<LineRenderer>(true))
            {
                line.widthMultiplier *= LineScale;
                // Each end keeps its original alpha, so any fade along the line survives the
                // recolor.
                line.startColor = new Color(0.12f, 0.85f, 0.22f, line.startColor.a);
                line.endColor = new Color(0.12f, 0.85f, 0.22f, line.endColor.a);
            }
            // The prefab's full-screen post-process flash is removed.
            foreach (Transform overlay in copy.GetComponentsInChildren<Transform>(true)
                                              .Where(t => t.name == "PostProcess").ToList())
                UnityEngine.Object.DestroyImmediate(overlay.gameObject);
            foreach (ShakeEmitter shake in copy.GetComponentsInChildren<ShakeEmitter>(true))
            {
                // A quarter of the shake strength over 40% of the reach; a 100-unit radius becomes
                // 40.
                shake.wave.amplitude *= 0.25f;
                shake.radius *= 0.4f;
            }
            // Particles follow the scaled hierarchy.
            foreach (var particle in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                // Without Hierarchy scaling, particles would ignore the 0.3 root scale and stay
                // full size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Logs each object's scale and component types, and for lines their width and
            // world-space flag.
            foreach (var transform in copy.GetComponentsInChildren<Transform>(true))
                Plugin.ModLogger.LogInfo($"  {name}/{transform.name} scale={transform.localScale} [" +
                    string.Join("+", transform.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name)) +
                    $"]{(transform.GetComponent<LineRenderer>() is { } r ? $" width={r.widthMultiplier:0.00} world={r.useWorldSpace}" : "")}");
            // A light range of 10 becomes 4.5.
            foreach (Light light in copy.GetComponentsInChildren<Light>(true)) light.range *= 0.45f;
            return copy;
        }

        /// <summary>
        /// Counts the prefab's lines and particle systems and reports whether its ChildLocator
        /// finds a LaserEnd child.
        /// </summary>
        private static string Describe(GameObject prefab)
        {
            if (prefab == null) return "none";
            ChildLocator locator = prefab.GetComponent<ChildLocator>();
            return $"{prefab.GetComponentsInChildren<LineRenderer>(true).Length} lines, " +
                   $"{prefab.GetComponentsInChildren<ParticleSystem>(true).Length} particle systems, " +
                   $"end={(locator != null && locator.FindChild("LaserEnd") != null)}";
        }
    }
}
