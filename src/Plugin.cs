/*
 * Sets up a Green Lantern survivor mod and holds the helpers its combat uses. Awake binds config,
 * starts audio, builds the Charge Ring skill and registers the ring states. It then loads the
 * asset bundle that sits beside the DLL and, only if that works, registers the survivor and the
 * optional settings page. The Unity callbacks pass each frame's update and GUI work to the audio
 * and theme helpers, and OnDestroy shuts them down. RingChargeState anchors the body while the
 * utility key is held, healing on the server and refilling ring power on the authority.
 * StanceBreak tracks poise for each target on the server, and StrikeLibrary caches strike
 * animation pools for each controller.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HalJordanRoR2
{
    /// <summary>
    /// Identity constants. They feed the BepInPlugin attribute, and the GUID is also the mod id for
    /// every settings option added in RiskOfOptionsCompat.
    /// </summary>
    internal static class MyPluginInfo
    {
        internal const string PLUGIN_GUID = "HalJordanRoR2";
        internal const string PLUGIN_NAME = "HalJordanRoR2";
        internal const string PLUGIN_VERSION = "1.0.0";
    }

    /// <summary>
    /// The R2API content, language and prefab plugins are hard dependencies. RiskOfOptions is soft,
    /// so this plugin still loads without it, which is why Awake checks Available before calling
    /// it.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(R2API.ContentManagement.R2APIContentManager.PluginGUID)]
    [BepInDependency(LanguageAPI.PluginGUID)]
    [BepInDependency(PrefabAPI.PluginGUID)]
    [BepInDependency(RiskOfOptionsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake. StanceBreak and StrikeLibrary log through it, so they rely on
        /// Awake having run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource ModLogger;
        /// <summary>The shared Charge Ring utility; GreenLanternSurvivor.Register gives it this hero's icon and name.</summary>
        internal static SkillDef RingChargeSkillDef;

        /// <summary>
        /// Order matters here. Config is bound before anything reads RingConfig, and the skill def
        /// exists before GreenLanternSurvivor.Register needs it. A missing bundle returns early:
        /// the skill and states stay registered, but the survivor, the settings page and
        /// HalAutoTest are skipped.
        /// </summary>
        private void Awake()
        {
            ModLogger = Logger;
            RingConfig.Bind(Config);
            // The directory of this plugin's DLL. Both the audio files and the asset bundle are
            // looked up there.
            string folder = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            RingAudio.Initialize(folder);
            RingChargeSkillDef = CreateRingChargeSkill();
            // The ring's states run on the networked Body machine, so each must be registered.
            ContentAddition.AddEntityState(typeof(RingFlightState), out _);
            ContentAddition.AddEntityState(typeof(RingLaunchState), out _);
            // LoadFromFile gives null when the file is missing or unreadable, which the check
            // below catches.
            AssetBundle bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(folder, "greenlanternassets"));
            if (bundle == null)
            {
                ModLogger.LogError("greenlanternassets was not found beside the plug-in; Green Lantern is not registered.");
                return;
            }
            GreenLanternSurvivor.Register(bundle);
            // The icon can be null if the bundle lacks the asset. Register only builds a sprite
            // when it is not null.
            if (RiskOfOptionsCompat.Available) RiskOfOptionsCompat.Register(bundle.LoadAsset<Texture2D>("GreenLantern_Icon"));
            HalAutoTest.StartIfRequested(gameObject);
        }

        private void Update()
        {
            RingAudio.Update();
            GreenLanternTheme.Update();
        }

        /// <summary>
        /// Runs every GUI pass, so the theme helper may draw or handle events several times per
        /// frame.
        /// </summary>
        private void OnGUI() => GreenLanternTheme.OnGUI();

        /// <summary>
        /// Tears down in the reverse order of startup: the theme first, then the audio it may use.
        /// </summary>
        private void OnDestroy()
        {
            GreenLanternTheme.Shutdown();
            RingAudio.Shutdown();
        }

        /// <summary>
        /// One stock with one consumed per press. mustKeyPress means holding the key does not start
        /// the charge again after it ends; a fresh press is needed. Sprinting cannot cancel the
        /// charge, but starting it stops a sprint.
        /// </summary>
        private static SkillDef CreateRingChargeSkill()
        {
            var skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = "RingCharge";
            skillDef.skillName = "RingCharge";
            skillDef.skillNameToken = "RING_CHARGE_NAME";
            skillDef.skillDescriptionToken = "RING_CHARGE_DESCRIPTION";
            // The charge anchors the whole body, so it runs on the "Body" machine and is held, not repeated.
            skillDef.activationState = ContentAddition.AddEntityState(typeof(RingChargeState), out _);
            skillDef.activationStateMachineName = "Body";
            skillDef.interruptPriority = InterruptPriority.Skill;
            skillDef.baseMaxStock = 1;
            skillDef.baseRechargeInterval = 0f;
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;
            skillDef.mustKeyPress = true;
            skillDef.isCombatSkill = false;
            skillDef.canceledFromSprinting = false;
            skillDef.cancelSprintingOnActivation = true;
            // Throwing here aborts Awake, so the bundle, the survivor and the options never load.
            if (!ContentAddition.AddSkillDef(skillDef))
                throw new InvalidOperationException("R2API rejected the RingCharge SkillDef.");
            LanguageAPI.Add(skillDef.skillDescriptionToken,
                "Hold to summon the power battery: refill <style=cIsUtility>ring power</style> and heal while anchored. Release in the air to fly.");
            return skillDef;
        }

        /// <summary>One default skin drawn from the model's own renderers.</summary>
        internal static void ConfigureHalSkin(ModelSkinController controller, CharacterModel model, string name)
        {
            // The skin reuses the model's baseRendererInfos array, so it shows the model exactly
            // as it is set up. It replaces any existing skins with this single one. For example,
            // name "Hal" gives skin.name "HalDefault" and the token "HAL_DEFAULT_SKIN_NAME".
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name + "Default";
            skin.nameToken = name.ToUpperInvariant() + "_DEFAULT_SKIN_NAME";
            skin.rootObject = model.gameObject;
            skin.rendererInfos = model.baseRendererInfos;
            controller.skins = new[] { skin };
            LanguageAPI.Add(skin.nameToken, "Default");
        }

        /// <summary>The bundle's material on the game's standard shader, glowing at the given strength.</summary>
        internal static Material ToHopooMaterial(Material source, float emission)
        {
            // A null source returns null, so callers must allow a missing material.
            if (source == null) return null;
            // Works on a copy, so the material inside the bundle is never altered; the copy keeps
            // the source's name.
            var material = new Material(source) { name = source.name };
            material.shader = Shader.Find("Hopoo Games/Deferred/Standard");
            material.SetColor("_Color", source.color);
            material.SetTexture("_MainTex", source.mainTexture);
            // Emission reuses the albedo texture and color, so the glow follows the base look,
            // scaled by _EmPower.
            material.SetTexture("_EmTex", source.mainTexture);
            material.SetColor("_EmColor", source.color);
            material.SetFloat("_EmPower", emission);
            return material;
        }
    }

    /// <summary>
    /// The charge's glow on Hal's hand: the ring lights when the charge begins, the whole hand once
    /// the palm meets the ground, and both go out when it ends.
    /// </summary>
    internal sealed class LanternChargeFx : MonoBehaviour
    {
        private Light ringGlow;
        private Light handGlow;

        /// <summary>
        /// Calls End first, so a second Begin never stacks lights, and a hand glow left from a
        /// previous charge is cleared too.
        /// </summary>
        internal void Begin()
        {
            End();
            ringGlow = Glow("Ring", 1.5f, 2f);
        }

        internal void Contact()
        {
            // Creates the hand glow at most once per charge. If the anchor was not found it stays
            // null and a later Contact tries again.
            if (handGlow == null) handGlow = Glow("HandR", 3f, 4f);
        }

        internal void End()
        {
            // Destroys the holder GameObjects made in Glow, not just their Light components.
            if (ringGlow != null) Destroy(ringGlow.gameObject);
            if (handGlow != null) Destroy(handGlow.gameObject);
            ringGlow = handGlow = null;
        }

        /// <summary>
        /// Walks from ModelLocator to the model transform, then to its ChildLocator and the named
        /// child; if any link is missing it returns null and no light is made. The holder is
        /// parented with worldPositionStays false, so it sits at the anchor's origin.
        /// </summary>
        private Light Glow(string childName, float range, float intensity)
        {
            ModelLocator modelLocator = GetComponent<ModelLocator>();
            ChildLocator children = modelLocator != null && modelLocator.modelTransform != null
                ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform anchor = children != null ? children.FindChild(childName) : null;
            if (anchor == null) return null;
            var holder = new GameObject("LanternChargeGlow");
            holder.transform.SetParent(anchor, false);
            return ConstructEffects.AddLight(holder, range, intensity);
        }
    }

    /// <summary>
    /// The skills' display names in the lettering font that the bundle may carry; without it the
    /// names stay plain.
    /// </summary>
    internal static class LogoLettering
    {
        /// <summary>
        /// Stays null until Load finds a font, and Name passes text through unchanged while it is
        /// null.
        /// </summary>
        private static string fontName;

        internal static void Load(AssetBundle bundle)
        {
            Font font = bundle != null ? bundle.LoadAsset<Font>("LogoLettering") : null;
            fontName = font != null ? font.name : null;
        }

        /// <summary>
        /// With a loaded font whose name is F, Name("Blast") returns
        /// &lt;font="F"&gt;Blast&lt;/font&gt;; without a font it returns "Blast".
        /// </summary>
        internal static string Name(string text) => fontName == null ? text : $"<font=\"{fontName}\">{text}</font>";
    }

    /// <summary>
    /// A held state on the Body machine. OnEnter sets things up, FixedUpdate heals, anchors and
    /// refills, and OnExit undoes each change OnEnter made.
    /// </summary>
    internal sealed class RingChargeState : BaseState
    {
        private RingPowerController ring;
        private Animator animator;
        private bool hasChargeParameter;
        private bool antiGravity;
        private LanternChargeFx lanternFx;
        private bool struck;

        /// <summary>
        /// If the ring controller or motor is missing, the authority goes back to main. Other
        /// clients just return with ring null, which the later null checks rely on. Anti-gravity is
        /// added only when airborne, and the antiGravity flag records this so OnExit removes
        /// exactly what was added.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            ring = GetComponent<RingPowerController>();
            if (ring == null || characterMotor == null)
            {
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            ring.BeginRingCharge();
            lanternFx = GetComponent<LanternChargeFx>();
            lanternFx?.Begin();
            animator = GetModelAnimator();
            hasChargeParameter = RingAnimator.Has(animator, RingAnimator.IsCharging);
            // SetBool runs only when RingAnimator.Has reported the parameter, and OnExit clears it
            // under the same flag.
            if (hasChargeParameter) animator.SetBool(RingAnimator.IsCharging, true);
            if (!characterMotor.isGrounded)
            {
                RingAnimator.AddAntiGravity(characterMotor, 1);
                antiGravity = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The palm meets the ground after the arm has cocked - only then
            // does contact light the whole hand.
            if (!struck && fixedAge >= 0.84f)
            {
                struck = true;
                lanternFx?.Contact();
            }
            // Healing runs on the server only. For example, fullHealth 500 at 4 percent per second
            // gives 20 per second, or 0.4 per 0.02-second tick. A zero or negative setting heals
            // nothing.
            if (NetworkServer.active && ring != null && healthComponent != null && healthComponent.alive)
            {
                float heal = healthComponent.fullHealth * RingConfig.ChargeHealPercentPerSecond.Value * 0.01f
                    * GetDeltaTime();
                if (heal > 0f) healthComponent.Heal(heal, default(ProcChainMask), false);
            }
            // Everything below drives input and movement, so only the authority runs it.
            if (!isAuthority || ring == null || characterMotor == null) return;
            // Keep holding the charge key: stay anchored, recharging.
            if (inputBank == null || !inputBank.skill3.down)
            {
                // Released early: a flyer lifts off on its ring; others just stand up.
                if (!characterMotor.isGrounded && ring.HasFlightPower)
                {
                    // Leaving for flight requires being airborne and ring.HasFlightPower; on the
                    // ground or without power the state returns to main.
                    outer.SetNextState(new RingFlightState());
                    return;
                }
                outer.SetNextStateToMain();
                return;
            }
            // Anchored: bleed off momentum while pouring power into the ring.
            characterMotor.velocity = Vector3.MoveTowards(characterMotor.velocity, Vector3.zero,
                60f * GetDeltaTime());
            characterMotor.moveDirection = Vector3.zero;
            ring.ContinueRingCharge(GetDeltaTime());
        }

        /// <summary>
        /// Each undo is guarded by a flag or a null check, because OnEnter may have bailed out
        /// before setting things up.
        /// </summary>
        public override void OnExit()
        {
            if (ring != null) ring.EndRingCharge();
            lanternFx?.End();
            if (hasChargeParameter) animator.SetBool(RingAnimator.IsCharging, false);
            if (antiGravity && characterMotor != null) RingAnimator.AddAntiGravity(characterMotor, -1);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts of Skill priority or higher can replace the charge.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    internal static class RiskOfOptionsCompat
    {
        internal const string Guid = "com.rune580.riskofoptions";
        private const string PageName = "Green Lantern";
        /// <summary>
        /// True when BepInEx's Chainloader has a loaded plugin with RiskOfOptions' GUID.
        /// </summary>
        internal static bool Available => Chainloader.PluginInfos.ContainsKey(Guid);

        // Kept out-of-line: the RiskOfOptions baselib references resolve lazily, so
        // inlining this body into Awake would throw even when the method is never called.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register(Texture2D icon)
        {
            // Every option goes under this plugin's GUID on the one "Green Lantern" page.
            ModSettingsManager.SetModDescription(
                "Green Lantern (Hal Jordan). Main theme: \"Easy Lover\" by Philip Bailey & Phil Collins. Turn it on or off, set its toggle key, and set sound volumes.",
                MyPluginInfo.PLUGIN_GUID, PageName);
            // The sprite covers the whole texture with a centered pivot.
            if (icon != null)
                ModSettingsManager.SetModIcon(
                    Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f)),
                    MyPluginInfo.PLUGIN_GUID, PageName);

            ModSettingsManager.AddOption(new CheckBoxOption(RingConfig.PlayThemeInRuns,
                new CheckBoxConfig { name = "Play Easy Lover In Runs" }), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.ThemeVolumeInRuns, Percent("Easy Lover Volume In Runs")),
                MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new KeyBindOption(RingConfig.ThemeToggleKey,
                new KeyBindConfig { name = "Easy Lover Toggle Key" }), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new CheckBoxOption(RingConfig.MenuMusicEnabled,
                new CheckBoxConfig { name = "Play Easy Lover In Character Select" }), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.MenuMusicVolume, Percent("Easy Lover Volume In Character Select")),
                MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new CheckBoxOption(RingConfig.DuckGameMusic,
                new CheckBoxConfig { name = "Mute Game Music Under Easy Lover" }), MyPluginInfo.PLUGIN_GUID, PageName);

            ModSettingsManager.AddOption(new KeyBindOption(RingConfig.DodgeKey,
                new KeyBindConfig { name = "Dodge Key" }), MyPluginInfo.PLUGIN_GUID, PageName);
            // Dodge cost runs from 0 to 15, shown with at most one decimal place.
            ModSettingsManager.AddOption(new SliderOption(RingConfig.DodgeCost,
                new SliderConfig { min = 0f, max = 15f, FormatString = "{0:0.#}" }), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.DodgeDistance,
                new SliderConfig { min = 2f, max = 10f, FormatString = "{0:0.#} m" }), MyPluginInfo.PLUGIN_GUID, PageName);
            // Percent(null) leaves SliderConfig.name unset for these four volume sliders.
            ModSettingsManager.AddOption(new SliderOption(RingConfig.PunchVolume, Percent(null)), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.BlastVolume, Percent(null)), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.FlightVolume, Percent(null)), MyPluginInfo.PLUGIN_GUID, PageName);
            ModSettingsManager.AddOption(new SliderOption(RingConfig.QuickChargeVolume, Percent(null)), MyPluginInfo.PLUGIN_GUID, PageName);
        }

        private static SliderConfig Percent(string name)
        {
            // Values range from 0 to 1 and show as whole percents, so 0.5 reads "50%".
            var config = new SliderConfig { min = 0f, max = 1f, FormatString = "{0:0%}" };
            if (name != null) config.name = name;
            return config;
        }
    }


    // A victim's poise recovers over time.
    internal static class StanceBreak
    {
        /// <summary>
        /// Poise added per hit kind. A normal target with threshold 6 breaks after six Strikes, two
        /// Heavies or one Plunge.
        /// </summary>
        internal const float Strike = 1f;
        internal const float Heavy = 3f;
        internal const float Plunge = 6f;
        internal const float Special = 2f;
        internal const float CriticalMultiplier = 2.5f;
        /// <summary>
        /// After 3 seconds without a hit, poise drains at 3 per second. A break lasts 3 seconds.
        /// </summary>
        private const float RecoverDelay = 3f;
        private const float RecoverPerSecond = 3f;
        private const float BrokenSeconds = 3f;

        private sealed class Stance
        {
            internal float Value;
            internal float LastHit;
            internal float BrokenUntil;
        }
        /// <summary>
        /// Static and keyed by HealthComponent, so entries last across targets until Add prunes
        /// them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<HealthComponent, Stance> Stances =
            new System.Collections.Generic.Dictionary<HealthComponent, Stance>();

        /// <summary>
        /// A null body returns MaxValue and can never break. Champions and bosses need 20, elites
        /// 9, and everything else 6.
        /// </summary>
        internal static float Threshold(CharacterBody body)
        {
            if (body == null) return float.MaxValue;
            if (body.isChampion || body.isBoss) return 20f;
            return body.isElite ? 9f : 6f;
        }

        internal static bool IsBroken(HealthComponent health)
            => health != null && Stances.TryGetValue(health, out Stance s) && Time.time < s.BrokenUntil;

        // Blast crowds register once each.
        internal static int AddFromBlast(BlastAttack.Result result, float amount)
        {
            // Returns how many distinct targets broke; clients always get 0.
            if (!NetworkServer.active || result.hitPoints == null) return 0;
            return System.Linq.Enumerable.Count(Targets(result), health => Add(health, amount));
        }
        internal static System.Collections.Generic.IEnumerable<HealthComponent> Targets(BlastAttack.Result result)
        {
            if (result.hitPoints == null) return System.Linq.Enumerable.Empty<HealthComponent>();
            // Distinct makes a target with several hurtboxes in the blast count once.
            return System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(result.hitPoints, h => h.hurtBox != null && h.hurtBox.healthComponent != null),
                h => h.hurtBox.healthComponent));
        }

        internal static bool Add(HealthComponent health, float amount)
        {
            if (!NetworkServer.active || health == null || !health.alive || health.body == null) return false;
            // Once there are more than 256 entries, destroyed or dead targets are removed. ToList
            // copies the keys first, so the dictionary is not changed while it is being read.
            if (Stances.Count > 256)
                foreach (HealthComponent dead in System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(Stances.Keys, h => h == null || !h.alive)))
                    Stances.Remove(dead);
            if (!Stances.TryGetValue(health, out Stance s)) Stances[health] = s = new Stance();
            float now = Time.time;
            // While broken, new poise is ignored and LastHit is not updated.
            if (now < s.BrokenUntil) return false;
            // For example, Value 5, last hit at t=10 and now t=14: elapsed is 14-10-3=1, so Value
            // drops to 2 and a Strike raises it to 3, still under 6. Hits within 3 seconds get no
            // recovery.
            float elapsed = now - s.LastHit - RecoverDelay;
            if (elapsed > 0f) s.Value = Mathf.Max(0f, s.Value - elapsed * RecoverPerSecond);
            s.LastHit = now;
            s.Value += amount;
            if (s.Value < Threshold(health.body)) return false;
            // A break resets poise, stuns for BrokenSeconds and spawns a burst at the body's core.
            s.Value = 0f;
            s.BrokenUntil = now + BrokenSeconds;
            SetStateOnHurt.SetStunOnObject(health.gameObject, BrokenSeconds);
            ConstructEffects.SpawnBurst(health.body.corePosition, 3.2f, 0.45f);
            Plugin.ModLogger.LogInfo($"Stance broken: {health.body.GetDisplayName()}.");
            return true;
        }

        // While broken, the next strike lands hard and the break resolves.
        internal static bool TryCritical(HealthComponent health, CharacterBody attacker, float damage)
        {
            // IsBroken proves an entry exists. Zeroing BrokenUntil uses up the break, so only one
            // critical lands per break.
            if (!NetworkServer.active || !IsBroken(health) || attacker == null) return false;
            Stances[health].BrokenUntil = 0f;
            HalAutoTest.Trace($"critical hit on {health.body.GetDisplayName()} for {damage:0}");
            // The blow is a crit with no knockback, generic type and weak-point damage color,
            // credited to the attacker.
            health.TakeDamage(new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = damage,
                crit = true,
                position = health.body.corePosition,
                force = Vector3.zero,
                procCoefficient = 1f,
                damageType = DamageType.Generic,
                damageColorIndex = DamageColorIndex.WeakPoint
            });
            ConstructEffects.SpawnBurst(health.body.corePosition, 4.5f, 0.5f);
            ShakeEmitter.CreateSimpleShakeEmitter(health.body.corePosition,
                new Wave { amplitude = 0.7f, frequency = 18f, cycleOffset = 0f }, 0.3f, 25f, true);
            return true;
        }
    }

    // Animation clips are a library. A strike names a pool instead of a clip, so new
    // clips join the rotation by existing in the controller - no mod update required.
    internal static class StrikeLibrary
    {
        /// <summary>
        /// Scanned once per controller; each later call with the same controller gets the cached
        /// pools.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RuntimeAnimatorController, Pools> Cache =
            new System.Collections.Generic.Dictionary<RuntimeAnimatorController, Pools>();

        private static readonly string[] Limbs = new[] { "RH", "LH", "LF", "RF" };
        internal sealed class Variant
        {
            internal string State;
            internal int Hash;
            internal string Limb;
            internal bool IsKick => Limb == "LF" || Limb == "RF";

            // The moving limb's anchor point on the model.
            internal string Anchor => Limb == "RH" ? "Ring" : Limb == "LH" ? "HandL"
                : Limb == "LF" ? "FootL" : "FootR";
        }

        /// <summary>
        /// Probes states named Category_Limb_NN on the "FullBody, Override" layer from 01 up to 59.
        /// Each category and limb pair stops at its first gap: if Light_RH_01 and _02 exist but _03
        /// does not, _04 is never checked. A missing layer caches empty pools.
        /// </summary>
        internal static Pools For(Animator animator)
        {
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller == null) return null;
            if (Cache.TryGetValue(controller, out Pools cached)) return cached;

            var pools = new Pools();
            int layer = animator.GetLayerIndex("FullBody, Override");
            if (layer >= 0)
            {
                foreach (string category in new[] { "Light", "Finisher", "Corps", "Corps_Finisher" })
                    foreach (string limb in Limbs)
                        for (int i = 1; i < 60; i++)
                        {
                            // The index is padded to two digits, so i=1 gives "Light_RH_01".
                            string state = $"{category}_{limb}_{i:00}";
                            int hash = Animator.StringToHash(state);
                            if (!animator.HasState(layer, hash)) break;
                            var variant = new Variant { State = state, Hash = hash, Limb = limb };
                            (category == "Corps" ? pools.CorpsHands
                                : category == "Corps_Finisher" ? pools.CorpsFinishers
                                : category == "Finisher" ? pools.Finishers
                                : variant.IsKick ? pools.Kicks : pools.Hands).Add(variant);
                        }
            }

            // Cached even when every pool is empty, so a controller without the states is never
            // scanned again.
            Cache[controller] = pools;
            Plugin.ModLogger.LogInfo($"Freeflow strike pools: hands={pools.Hands.Count}, kicks={pools.Kicks.Count}, " +
                $"finishers={pools.Finishers.Count}, corpsHands={pools.CorpsHands.Count}, corpsFinishers={pools.CorpsFinishers.Count}.");
            return pools;
        }

        internal sealed class Pools
        {
            internal readonly System.Collections.Generic.List<Variant> Hands = new System.Collections.Generic.List<Variant>();
            internal readonly System.Collections.Generic.List<Variant> Kicks = new System.Collections.Generic.List<Variant>();
            internal readonly System.Collections.Generic.List<Variant> Finishers = new System.Collections.Generic.List<Variant>();
            internal readonly System.Collections.Generic.List<Variant> CorpsHands = new System.Collections.Generic.List<Variant>();
            internal readonly System.Collections.Generic.List<Variant> CorpsFinishers = new System.Collections.Generic.List<Variant>();
        }

        /// <summary>
        /// Three xor-shift steps with two multiplications between them. uint multiplication wraps
        /// modulo 2^32 in the default unchecked context, so any input gives a uint without an
        /// overflow error, and the same input always gives the same output.
        /// </summary>
        internal static uint Mix(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d;
            x ^= x >> 15; x *= 0x846ca68b;
            x ^= x >> 16;
            return x;
        }
    }
}
