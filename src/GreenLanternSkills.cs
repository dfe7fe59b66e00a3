/*
 * Builds every SkillDef for this character, registers them with R2API along with their language
 * strings, and then puts them into a body prefab's skill slots. Create must run before Apply.
 * Create fills the static SkillDef properties, and Apply reads them to build one SkillFamily per
 * slot, dropping any property that stayed null because optional constructs or audio were absent.
 * Make and MakePassive build and register each SkillDef. SetFamily wraps a list of SkillDefs in a
 * registered family and writes it into a GenericSkill's private field through reflection, and
 * AddRow adds extra GenericSkill components for the voice and sound set rows. PaysPerShot and
 * PaysOnThrow compare a SkillDef against the stored instances so other code can decide how ring
 * power is charged.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HalJordanRoR2
{
    /// <summary>
    /// The Green Lantern skill set: the ring, the construct combos and the construct machines
    /// of the Green Lantern Corps.
    /// </summary>
    internal static class GreenLanternSkills
    {
        /// <summary>GenericSkill slot names for the character select loadout rows.</summary>
        internal const string VoiceSlotName = "GreenLanternVoice";

        /// <summary>
        /// Slot name for the sound set row. AddRow strips "GreenLantern" from it, so
        /// "GreenLanternSoundSet" becomes "SoundSet" and SetFamily names the family
        /// "GreenLanternSoundSetFamily".
        /// </summary>
        internal const string SoundSetSlotName = "GreenLanternSoundSet";

        /// <summary>The voice pack with Kyle Chandler's lines.</summary>
        internal const string KylePack = "KyleChandler";

        /// <summary>The primary: lock on and lunge to the nearest enemy, constructing strikes along the way.</summary>
        internal static SkillDef ConstructCombo { get; private set; }

        /// <summary>The secondary: the ring's own energy blast.</summary>
        internal static SkillDef RingBlast { get; private set; }

        /// <summary>The secondary: the ring focused into a held piercing beam.</summary>
        internal static SkillDef RingBeam { get; private set; }

        /// <summary>The special: a giant construct hammer slam.</summary>
        internal static SkillDef HammerSlam { get; private set; }

        /// <summary>The primary: the Corps construct arsenal combo.</summary>
        internal static SkillDef CorpsArsenal { get; private set; }

        /// <summary>The secondary: the construct rifle firing rapid ring bolts.</summary>
        internal static SkillDef ConstructRifle { get; private set; }

        /// <summary>The secondary: the construct grenade launcher.</summary>
        internal static SkillDef GrenadeLauncher { get; private set; }

        /// <summary>The special: the construct tank firing shells at the aim.</summary>
        internal static SkillDef TankBarrage { get; private set; }

        /// <summary>The special: the construct jet tearing along the aim.</summary>
        internal static SkillDef JetStrike { get; private set; }

        /// <summary>The special: a construct spike wall driven forward.</summary>
        internal static SkillDef SpikeWall { get; private set; }

        /// <summary>The special: enemies caged at the aim, crushed later.</summary>
        internal static SkillDef PowerCage { get; private set; }

        /// <summary>The ultimate: the Eagle-1 stratagem construct airstrike.</summary>
        internal static SkillDef EagleCall { get; private set; }

        /// <summary>The ultimate: the construct muscle car ram, bail-out explosion and last fire.</summary>
        internal static SkillDef CrashCourse { get; private set; }

        /// <summary>A character select voice loadout option. Null without the Kyle Chandler voice pack.</summary>
        internal static SkillDef VoiceKyle { get; private set; }

        /// <summary>The classic sound set loadout option. Null without the Corps sounds.</summary>
        internal static SkillDef SoundsClassic { get; private set; }

        /// <summary>The Corps sound set loadout option. Null without the Corps sounds.</summary>
        internal static SkillDef SoundsCorps { get; private set; }

        /// <summary>Whether a skill spends ring power once per discharge even on a miss.</summary>
        internal static bool PaysPerShot(SkillDef skillDef)
        {
            // The comparison is by reference against the stored instances. The null check matters
            // because ConstructRifle stays null when the Corps loadouts are skipped, and without
            // it a null argument would compare equal to that property and return true.
            return skillDef != null
                   && (skillDef == RingBlast || skillDef == ConstructRifle || skillDef == RingBeam);
        }

        /// <summary>Whether a skill pays its ring power on the throw.</summary>
        internal static bool PaysOnThrow(SkillDef skillDef)
        {
            // The null check keeps a null argument from matching EagleCall before Create has
            // assigned it.
            return skillDef != null
                   && skillDef == EagleCall;
        }

        /// <summary>
        /// Registers the states, effects and SkillDefs.
        /// </summary>
        internal static void Create(AssetBundle bundle, Texture2D fallbackIcon)
        {
            // Tries the named texture, then the fallback name, then the caller's fallbackIcon, and
            // returns null only when all three are missing. The sprite spans the whole texture
            // with its pivot at the centre. CreateEagle and CreateCorps receive this as a
            // two-argument delegate, so they must always pass a fallback name themselves.
            Sprite Icon(string name, string fallback = null)
            {
                var texture = bundle.LoadAsset<Texture2D>(name)
                              ?? (fallback != null ? bundle.LoadAsset<Texture2D>(fallback) : null)
                              ?? fallbackIcon;
                // Reaching null here means the bundle had neither name and fallbackIcon was null
                // too, so the SkillDef simply gets no icon.
                return texture == null ? null : Sprite.Create(
                    texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }

            // Loaded first so that every LogoLettering.Name call further down runs after it.
            LogoLettering.Load(bundle);
            // PlungeStrike is not the activation state of any SkillDef built here, so it is
            // registered on its own. Make registers activation states itself.
            ContentAddition.AddEntityState(typeof(PlungeStrike), out _);
            // A zero recharge with mustKeyPress false means holding the button keeps re-entering
            // the state. InterruptPriority.Any lets other skills cut into the combo.
            ConstructCombo = Make("GreenLanternConstructCombo", "GREEN_LANTERN_PRIMARY",
                typeof(ConstructStrike), Icon("Skill_Primary"),
                0f, false, InterruptPriority.Any);
            // The trailing false is cancelSprint, so firing bolts does not stop a sprint.
            RingBlast = Make("GreenLanternRingBlast", "GREEN_LANTERN_SECONDARY",
                typeof(RingBlastFire), Icon("Skill_Secondary"), 0f, false, InterruptPriority.Skill, false);
            RingBeamAssets.Load();
            SelectEntranceFx.Load();
            // When RingBeamIcon.Create returns null, the beam shares the Skill_Secondary icon. Its
            // 6 second cooldown and mustKeyPress true mean each beam needs a fresh press.
            RingBeam = Make("GreenLanternRingBeam", "GREEN_LANTERN_RING_BEAM",
                typeof(RingBeamFire), RingBeamIcon.Create() ?? Icon("Skill_Secondary"), 6f, true, InterruptPriority.Skill);
            // An 8 second cooldown at PrioritySkill, so lower priority states cannot interrupt the
            // slam.
            HammerSlam = Make("GreenLanternHammerSlam", "GREEN_LANTERN_SPECIAL",
                typeof(ConstructSlam), Icon("Skill_Special"), 8f, true, InterruptPriority.PrioritySkill);

            // The shared ring charge skill gets this character's own icon and name.
            var chargeIcon = Icon("Skill_Utility");
            // The icon is overwritten only when one was found, so the shared skill keeps whatever
            // icon it already had. Plugin.RingChargeSkillDef may be null, which is why both this
            // block and the next guard it.
            if (chargeIcon != null && Plugin.RingChargeSkillDef != null)
            {
                Plugin.RingChargeSkillDef.icon = chargeIcon;
            }

            if (Plugin.RingChargeSkillDef != null)
            {
                // Overrides the display name through the shared skill's existing name token rather
                // than a new token.
                LanguageAPI.Add(Plugin.RingChargeSkillDef.skillNameToken,
                    LogoLettering.Name("Charge Ring"));
            }

            // These strings are only shown to players, and nothing here reads their numbers back.
            // If a state's damage or duration changes, the matching description has to be edited
            // by hand.
            LanguageAPI.Add("GREEN_LANTERN_PRIMARY_NAME", LogoLettering.Name("Construct Combo"));
            LanguageAPI.Add("GREEN_LANTERN_PRIMARY_DESCRIPTION",
                "Lock on to the enemy nearest your aim and <style=cIsUtility>lunge</style> to them, striking with a new willpower " +
                "construct every hit: fist, glove, mace, bat, sword and hammer for <style=cIsDamage>220-400% damage</style>. " +
                "Landing hits builds <style=cIsDamage>Freeflow</style>, increasing damage.");
            LanguageAPI.Add("GREEN_LANTERN_SECONDARY_NAME", LogoLettering.Name("Ring Blast"));
            LanguageAPI.Add("GREEN_LANTERN_SECONDARY_DESCRIPTION",
                "Fire green energy bolts from the ring for <style=cIsDamage>110% damage</style>. Hold to keep firing. " +
                "Each bolt costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_RING_BEAM_NAME", LogoLettering.Name("Ring Beam"));
            LanguageAPI.Add("GREEN_LANTERN_RING_BEAM_DESCRIPTION",
                "Charge the ring and pour out a piercing beam for <style=cIsDamage>450% damage per second</style>, " +
                "held for up to <style=cIsUtility>3 seconds</style>. Drains <style=cIsUtility>ring power</style> while it fires.");
            LanguageAPI.Add("GREEN_LANTERN_SPECIAL_NAME", LogoLettering.Name("Hammer Construct"));
            LanguageAPI.Add("GREEN_LANTERN_SPECIAL_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Form a giant hammer and slam it down for <style=cIsDamage>900% damage</style> around the impact. " +
                "Costs <style=cIsUtility>ring power</style>.");
            // Passes the local Icon function as a delegate, so the Eagle-1 SkillDef is built with
            // the same lookup and fallback rules.
            CreateEagle(Icon);

            // An 18 second recharge, the longest of any skill made here.
            CrashCourse = Make("GreenLanternCrashCourse", "GREEN_LANTERN_CRASH_COURSE",
                typeof(CarCrashCast), CarCrashIcon.Create() ?? Icon("Skill_Special"), 18f, true, InterruptPriority.PrioritySkill);
            LanguageAPI.Add("GREEN_LANTERN_CRASH_COURSE_NAME", LogoLettering.Name("Crash Course"));
            LanguageAPI.Add("GREEN_LANTERN_CRASH_COURSE_DESCRIPTION",
                "<style=cIsDamage>Ultimate. Stunning. Ignite.</style> Form a construct muscle car and floor it at the enemy you aim at, " +
                "<style=cIsUtility>invulnerable at the wheel</style>. Bail out at the last moment: the car ploughs on and explodes for " +
                "<style=cIsDamage>2500% damage</style>, leaving the ground burning. Costs <style=cIsUtility>ring power</style>.");

            // The Corps loadouts need the DC Universe Online constructs in the bundle.
            if (!ConstructEffects.HasCorps)
            {
                // When the constructs are absent, the Corps SkillDef properties stay null.
                // SetFamily later filters them out of the families, and PaysPerShot can then never
                // match ConstructRifle.
                Plugin.ModLogger.LogInfo("Corps loadouts unavailable: the " +
                    "bundle has no DC Universe Online constructs.");
            }
            else
            {
                CreateCorps(Icon);
            }

            // The title token is added even when no voice row will be created.
            LanguageAPI.Add("GREEN_LANTERN_LOADOUT_VOICE", "Voice");
            // Without this pack VoiceKyle stays null, and Apply then adds no voice row at all.
            if (RingAudio.HasVoicePack(KylePack))
            {
                // No fallback name is given, so a missing Hud_Emblem texture falls straight to
                // fallbackIcon.
                VoiceKyle = MakePassive("GreenLanternVoiceKyle",
                    "GREEN_LANTERN_VOICE_KYLE", Icon("Hud_Emblem"));
                LanguageAPI.Add("GREEN_LANTERN_VOICE_KYLE_NAME", LogoLettering.Name("Kyle Chandler"));
                LanguageAPI.Add("GREEN_LANTERN_VOICE_KYLE_DESCRIPTION",
                    "Hal calls out with Kyle Chandler's lines from Lanterns when he arrives, lands a finisher or a construct special, " +
                    "gets hurt, takes down an elite or a boss, and falls, and says when his ring is out of charge. " +
                    "<style=cStack>Your own clips.</style>");
            }

            // The sound set row chooses between the mod's own sounds and the Corps sounds.
            if (RingAudio.HasNamed("Corps_Punch"))
            {
                // Both options are created together, so SoundsCorps is non-null whenever
                // SoundsClassic is. Apply relies on that when it checks only SoundsClassic.
                SoundsClassic = MakePassive("GreenLanternSoundsClassic",
                    "GREEN_LANTERN_SOUNDS_CLASSIC", Icon("Skill_Primary"));
                SoundsCorps = MakePassive("GreenLanternSoundsCorps",
                    "GREEN_LANTERN_SOUNDS_CORPS", Icon("Skill_DC_Corps", "Skill_Primary"));
                LanguageAPI.Add("GREEN_LANTERN_LOADOUT_SOUNDS", "Sound Set");
                LanguageAPI.Add("GREEN_LANTERN_SOUNDS_CLASSIC_NAME", LogoLettering.Name("Classic"));
                LanguageAPI.Add("GREEN_LANTERN_SOUNDS_CLASSIC_DESCRIPTION",
                    "The mod's own punches, swings, ring blasts and flight boosts.");
                LanguageAPI.Add("GREEN_LANTERN_SOUNDS_CORPS_NAME", LogoLettering.Name("Corps"));
                LanguageAPI.Add("GREEN_LANTERN_SOUNDS_CORPS_DESCRIPTION",
                    "Construct, impact, ring blast, slam and boost sounds from the Light powers of DC Universe Online.");
            }
        }

        /// <summary>The Eagle-1 ultimate, stratagem codes and the throw state that flies the requested construct.</summary>
        private static void CreateEagle(Func<string, string, Sprite> icon)
        {
            // A 1.5 second recharge at PrioritySkill, and the icon falls back to Skill_Special
            // when the jet icon is absent.
            EagleCall = Make("GreenLanternEagleOne", "GREEN_LANTERN_EAGLE",
                typeof(EagleCallState), icon("Skill_DC_Jet", "Skill_Special"), 1.5f, true, InterruptPriority.PrioritySkill);

            // EagleThrowState is entered by other code rather than as this SkillDef's activation
            // state, so it needs its own registration.
            ContentAddition.AddEntityState(typeof(EagleThrowState), out _);
            LanguageAPI.Add("GREEN_LANTERN_EAGLE_NAME", LogoLettering.Name("Eagle-1"));
            LanguageAPI.Add("GREEN_LANTERN_EAGLE_DESCRIPTION",
                "Hold, enter a stratagem code with the <style=cIsUtility>movement keys</style>, " +
                "then release to throw the beacon: the construct F-16 flies in with " +
                "<style=cIsDamage>Strafing Run, Airstrike, Cluster Bomb, Napalm, Smoke, " +
                "110mm Rocket Pods, 500kg Bomb</style> or <style=cIsDamage>Gas</style>. " +
                "Each has a few uses; <style=cIsUtility>Eagle Rearm</style> refills them. " +
                "Each call costs <style=cIsUtility>ring power</style>.");
        }

        /// <summary>The Corps constructs for the primary, secondary and special slots.</summary>
        private static void CreateCorps(Func<string, string, Sprite> icon)
        {
            // Uses the same recharge, key press and interrupt settings as ConstructCombo, with
            // only the activation state and icon differing.
            CorpsArsenal = Make("GreenLanternCorpsArsenal",
                "GREEN_LANTERN_CORPS_ARSENAL", typeof(CorpsStrike), icon("Skill_DC_Corps", "Skill_Primary"),
                0f, false, InterruptPriority.Any);
            // Like RingBlast, a zero recharge with cancelSprint false, so rapid fire can be held
            // while sprinting.
            ConstructRifle = Make("GreenLanternConstructRifle",
                "GREEN_LANTERN_CONSTRUCT_RIFLE", typeof(ConstructRifleFire),
                icon("Skill_DC_Rifle", "Skill_Secondary"), 0f, false, InterruptPriority.Any, false);
            // Three charges with a 3 second recharge. Because Make sets rechargeStock to 1, each
            // interval restores a single grenade, so refilling from empty takes 9 seconds.
            GrenadeLauncher = Make("GreenLanternGrenadeLauncher",
                "GREEN_LANTERN_GRENADE_LAUNCHER", typeof(GrenadeLauncherFire),
                icon("Skill_DC_Grenade", "Skill_Secondary"), 3f, false, InterruptPriority.Any, false, 3);
            // The four specials use recharges of 10, 9, 7 and 12 seconds, all with mustKeyPress
            // true and PrioritySkill.
            TankBarrage = Make("GreenLanternTankBarrage",
                "GREEN_LANTERN_TANK_BARRAGE", typeof(TankBarrageCast),
                icon("Skill_DC_Tank", "Skill_Special"), 10f, true, InterruptPriority.PrioritySkill);
            JetStrike = Make("GreenLanternJetStrike",
                "GREEN_LANTERN_JET_STRIKE", typeof(JetStrikeCast),
                icon("Skill_DC_Jet", "Skill_Special"), 9f, true, InterruptPriority.PrioritySkill);
            SpikeWall = Make("GreenLanternSpikeWall",
                "GREEN_LANTERN_SPIKE_WALL", typeof(SpikeWallCast),
                icon("Skill_DC_SpikeWall", "Skill_Special"), 7f, true, InterruptPriority.PrioritySkill);
            PowerCage = Make("GreenLanternPowerCage",
                "GREEN_LANTERN_POWER_CAGE", typeof(PowerCageCast),
                icon("Skill_DC_Cage", "Skill_Special"), 12f, true, InterruptPriority.PrioritySkill);

            LanguageAPI.Add("GREEN_LANTERN_CORPS_ARSENAL_NAME", LogoLettering.Name("Corps Arsenal"));
            LanguageAPI.Add("GREEN_LANTERN_CORPS_ARSENAL_DESCRIPTION",
                "Lock on and <style=cIsUtility>lunge</style> like Construct Combo, striking with the Corps' constructs: light fist, robot hand, " +
                "spring glove, buzzsaw and riveted hammer, then a Kilowog fist finisher, for <style=cIsDamage>220-400% damage</style>. Builds <style=cIsDamage>Freeflow</style>.");
            LanguageAPI.Add("GREEN_LANTERN_CONSTRUCT_RIFLE_NAME", LogoLettering.Name("Construct Rifle"));
            LanguageAPI.Add("GREEN_LANTERN_CONSTRUCT_RIFLE_DESCRIPTION",
                "Form a light rifle and hold to fire rapid bolts for <style=cIsDamage>45% damage</style> each. Each shot costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_GRENADE_LAUNCHER_NAME", LogoLettering.Name("Grenade Launcher"));
            LanguageAPI.Add("GREEN_LANTERN_GRENADE_LAUNCHER_DESCRIPTION",
                "Lob a construct grenade that bursts for <style=cIsDamage>420% damage</style> in an area. Holds <style=cIsUtility>3 charges</style>. Costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_TANK_BARRAGE_NAME", LogoLettering.Name("Tank Barrage"));
            LanguageAPI.Add("GREEN_LANTERN_TANK_BARRAGE_DESCRIPTION",
                "Raise the ring and form a construct tank that fires <style=cIsDamage>4 shells</style> at your aim for <style=cIsDamage>300% damage</style> each. " +
                "Costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_JET_STRIKE_NAME", LogoLettering.Name("Jet Strike"));
            LanguageAPI.Add("GREEN_LANTERN_JET_STRIKE_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Punch out a construct F-16 that tears along your aim through everything in its path for " +
                "<style=cIsDamage>200% damage</style> and explodes for <style=cIsDamage>600% damage</style>. Costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_SPIKE_WALL_NAME", LogoLettering.Name("Spike Wall"));
            LanguageAPI.Add("GREEN_LANTERN_SPIKE_WALL_DESCRIPTION",
                "Raise a spiked wall and drive it forward, hitting enemies repeatedly for <style=cIsDamage>160% damage</style> and <style=cIsUtility>knocking them back</style>. " +
                "Costs <style=cIsUtility>ring power</style>.");
            LanguageAPI.Add("GREEN_LANTERN_POWER_CAGE_NAME", LogoLettering.Name("Power Cage"));
            LanguageAPI.Add("GREEN_LANTERN_POWER_CAGE_DESCRIPTION",
                "<style=cIsDamage>Shocking.</style> Trap enemies at your aim in a construct cage for <style=cIsDamage>150% damage</style>, " +
                "then crush them for <style=cIsDamage>400% damage</style> when it dissolves. Costs <style=cIsUtility>ring power</style>.");
        }

        /// <summary>Replaces the body's skill families so the run's skill editing sees the new set.</summary>
        internal static void Apply(GameObject bodyPrefab)
        {
            // Needs Create to have run first, since every family below is built from its
            // properties. A body without a locator or any of the four slots throws before anything
            // is changed.
            var skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            if (skillLocator == null
                || skillLocator.primary == null || skillLocator.secondary == null
                || skillLocator.utility == null || skillLocator.special == null)
            {
                throw new InvalidOperationException("The Green Lantern body is missing a skill slot.");
            }

            // Nulls are dropped in SetFamily, so the first non-null SkillDef listed becomes
            // variant 0, which a new SkillFamily uses as its default index.
            SetFamily(skillLocator.primary, "Primary", ConstructCombo, CorpsArsenal);
            SetFamily(skillLocator.secondary, "Secondary", RingBlast, RingBeam, ConstructRifle, GrenadeLauncher);
            // The utility family holds only the shared charge skill. If that is null, the family
            // is registered with zero variants.
            SetFamily(skillLocator.utility, "Utility", Plugin.RingChargeSkillDef);
            SetFamily(skillLocator.special, "Special", HammerSlam, TankBarrage, JetStrike, SpikeWall, PowerCage, EagleCall, CrashCourse);

            if (VoiceKyle != null)
            {
                // The voice row has a single variant, the one voice pack option.
                AddRow(bodyPrefab, VoiceSlotName, "GREEN_LANTERN_LOADOUT_VOICE", VoiceKyle);
            }

            if (SoundsClassic != null)
            {
                // Two variants, with Classic listed first so it is the default.
                AddRow(bodyPrefab, SoundSetSlotName, "GREEN_LANTERN_LOADOUT_SOUNDS", SoundsClassic, SoundsCorps);
            }

            // Counts are taken after null filtering. Without the Corps constructs this logs
            // primary=1, secondary=2 and special=3 (HammerSlam, EagleCall, CrashCourse).
            Plugin.ModLogger.LogInfo(
                $"Green Lantern loadouts: primary={skillLocator.primary.skillFamily.variants.Length}, " +
                $"secondary={skillLocator.secondary.skillFamily.variants.Length}, " +
                $"special={skillLocator.special.skillFamily.variants.Length}, " +
                $"voice={(VoiceKyle != null ? 1 : 0)}, " +
                $"soundSets={(SoundsClassic != null ? 2 : 0)}.");
        }

        /// <summary>Builds a SkillDef around one of this mod's own EntityStates, registered with R2API.</summary>
        private static SkillDef Make(string name, string token, Type state, Sprite icon,
            float rechargeInterval, bool mustKeyPress, InterruptPriority interruptPriority,
            bool cancelSprint = true, int maxStock = 1)
        {
            // Every active skill runs on the "Weapon" state machine. With
            // beginSkillCooldownOnSkillEnd false, the cooldown starts on activation rather than
            // when the state ends.
            var skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = name;
            skillDef.skillName = name;
            skillDef.skillNameToken = token + "_NAME";
            skillDef.skillDescriptionToken = token + "_DESCRIPTION";
            skillDef.icon = icon;
            // R2API registers the state type and returns the serializable handle in one step, so
            // callers pass a plain Type and never register activation states themselves.
            skillDef.activationState = ContentAddition.AddEntityState(state, out _);
            skillDef.activationStateMachineName = "Weapon";
            skillDef.interruptPriority = interruptPriority;
            skillDef.baseMaxStock = maxStock;
            skillDef.baseRechargeInterval = rechargeInterval;
            // One charge is needed, spent and restored at a time. Only maxStock varies between
            // skills, as with the grenade launcher's three.
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;
            skillDef.beginSkillCooldownOnSkillEnd = false;
            // Stock is refilled whenever the skill is assigned to a slot, so a newly chosen skill
            // starts full.
            skillDef.fullRestockOnAssign = true;
            skillDef.mustKeyPress = mustKeyPress;
            skillDef.isCombatSkill = true;
            // Sprinting never cancels these states, whatever cancelSprint says about activation.
            skillDef.canceledFromSprinting = false;
            skillDef.cancelSprintingOnActivation = cancelSprint;
            // A rejected registration throws and stops Create partway, leaving any later
            // properties unassigned.
            if (!ContentAddition.AddSkillDef(skillDef))
            {
                throw new InvalidOperationException("R2API rejected the " + name + " SkillDef.");
            }

            return skillDef;
        }

        /// <summary>A do-nothing skill for a character select loadout row.</summary>
        private static SkillDef MakePassive(string name, string token, Sprite icon)
        {
            // These options run no combat logic. Activating one only enters Idle on the "Body"
            // state machine with no cooldown, and isCombatSkill is false.
            var skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = name;
            skillDef.skillName = name;
            skillDef.skillNameToken = token + "_NAME";
            skillDef.skillDescriptionToken = token + "_DESCRIPTION";
            skillDef.icon = icon;
            // Unlike Make, Idle is wrapped directly and not passed through
            // ContentAddition.AddEntityState.
            skillDef.activationState = new SerializableEntityStateType(typeof(Idle));
            skillDef.activationStateMachineName = "Body";
            skillDef.baseMaxStock = 1;
            skillDef.baseRechargeInterval = 0f;
            skillDef.isCombatSkill = false;
            skillDef.canceledFromSprinting = false;
            skillDef.cancelSprintingOnActivation = false;
            if (!ContentAddition.AddSkillDef(skillDef))
            {
                throw new InvalidOperationException("R2API rejected the " + name + " SkillDef.");
            }

            return skillDef;
        }

        /// <summary>A loadout row of its own, so a selectable character can offer the same skill twice.</summary>
        private static void AddRow(GameObject bodyPrefab, string slotName, string titleToken, params SkillDef[] variants)
        {
            // Each call adds a separate GenericSkill component to the prefab.
            // hideInCharacterSelect false makes the row visible in the loadout screen.
            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            slot.loadoutTitleToken = titleToken;
            slot.hideInCharacterSelect = false;
            // The family name comes from the slot name, e.g. "GreenLanternVoice" becomes "Voice"
            // and then "GreenLanternVoiceFamily".
            SetFamily(slot, slotName.Replace("GreenLantern", ""), variants);
        }

        /// <summary>Replaces a locator field with its own family, cleared first so a repeated row of the same default SkillDef keeps its variants.</summary>
        private static void SetFamily(GenericSkill slot, string slotName, params SkillDef[] skillDefs)
        {
            // Null SkillDefs are skipped, so optional skills that were never created simply leave
            // the family shorter. Each variant's viewable node is keyed by its skill's name token.
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "GreenLantern" + slotName + "Family";
            family.variants = skillDefs.Where(def => def != null)
                .Select(def => new SkillFamily.Variant
                {
                    skillDef = def,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                })
                .ToArray();
            // A rejected family throws, so Apply either installs a registered family or stops.
            if (!ContentAddition.AddSkillFamily(family))
            {
                throw new InvalidOperationException("R2API rejected the Green Lantern " + slotName + " SkillFamily.");
            }

            // The family is set through GenericSkill's non-public _skillFamily field by name,
            // looked up fresh on each call. If no field by that name exists, the method throws
            // rather than leaving the slot unchanged without notice.
            FieldInfo skillFamilyField = typeof(GenericSkill).GetField("_skillFamily",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (skillFamilyField == null)
            {
                throw new InvalidOperationException("GenericSkill._skillFamily was not found.");
            }

            // This replaces whatever family the slot held before, so the new set is what later
            // loadout and skill code reads from this slot.
            skillFamilyField.SetValue(slot, family);
        }
    }
}
