/*
 * Declares every tunable value as a static ConfigEntry and binds them all in one call against the
 * plugin's BepInEx ConfigFile. Each property stays null until Bind runs, so Bind must come before
 * any code reads a setting. Readers hold the live entry rather than a copy of its value. Bind
 * registers each section and key with a default and a description. When the file already holds
 * that key, the saved value wins, so changing a default here leaves existing installs unchanged.
 */
using BepInEx;
using BepInEx.Configuration;
using KeyCode = UnityEngine.KeyCode;
using R2API;
using RoR2;

namespace HalJordanRoR2
{
    internal static class RingConfig
    {
        /// <summary>
        /// null! silences nullable warnings until Bind assigns these properties. The private
        /// setters keep assignment inside this class.
        /// </summary>
        internal static ConfigEntry<float> MaxPower { get; private set; } = null!;
        internal static ConfigEntry<float> MaxWillpower { get; private set; } = null!;
        internal static ConfigEntry<float> WillpowerPerHit { get; private set; } = null!;
        internal static ConfigEntry<float> WillpowerComboBonus { get; private set; } = null!;
        internal static ConfigEntry<float> WillpowerFadeDelay { get; private set; } = null!;
        internal static ConfigEntry<float> WillpowerFadePerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> PassiveDrainPerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> HoverDrainPerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> SlowFlightDrainPerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> FastFlightDrainPerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> ChargePerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> SecondaryCost { get; private set; } = null!;
        internal static ConfigEntry<float> SpecialCost { get; private set; } = null!;
        internal static ConfigEntry<float> ChargeHealPercentPerSecond { get; private set; } = null!;
        internal static ConfigEntry<float> SlowFlightSpeedMultiplier { get; private set; } = null!;
        internal static ConfigEntry<float> FastFlightSpeedMultiplier { get; private set; } = null!;
        internal static ConfigEntry<float> VerticalFlightSpeed { get; private set; } = null!;
        internal static ConfigEntry<float> FlightAcceleration { get; private set; } = null!;
        internal static ConfigEntry<float> LookDownDeadzone { get; private set; } = null!;
        /// <summary>
        /// A plain KeyCode, unlike ThemeToggleKey and DodgeKey, which use KeyboardShortcut and so
        /// can also carry modifier keys.
        /// </summary>
        internal static ConfigEntry<KeyCode> DescendKey { get; private set; } = null!;
        internal static ConfigEntry<float> DoubleTapWindow { get; private set; } = null!;
        internal static ConfigEntry<float> FastTakeoffSpeed { get; private set; } = null!;
        internal static ConfigEntry<float> BoostCooldown { get; private set; } = null!;
        internal static ConfigEntry<float> BoostSpeedMultiplier { get; private set; } = null!;
        internal static ConfigEntry<float> BoostDuration { get; private set; } = null!;
        internal static ConfigEntry<float> BoostTapWindow { get; private set; } = null!;
        internal static ConfigEntry<bool> QuickChargeEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> QuickChargeVolume { get; private set; } = null!;
        internal static ConfigEntry<bool> LoopChargeClip { get; private set; } = null!;
        internal static ConfigEntry<float> BlastVolume { get; private set; } = null!;
        internal static ConfigEntry<float> PunchVolume { get; private set; } = null!;
        internal static ConfigEntry<float> FlightVolume { get; private set; } = null!;
        internal static ConfigEntry<bool> MenuMusicEnabled { get; private set; } = null!;
        internal static ConfigEntry<float> MenuMusicVolume { get; private set; } = null!;
        internal static ConfigEntry<bool> DuckGameMusic { get; private set; } = null!;
        internal static ConfigEntry<bool> ThemeFollowsMusicVolume { get; private set; } = null!;
        internal static ConfigEntry<bool> PlayThemeInRuns { get; private set; } = null!;
        internal static ConfigEntry<float> ThemeVolumeInRuns { get; private set; } = null!;
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ThemeToggleKey { get; private set; } = null!;
        internal static ConfigEntry<float> LungeRange { get; private set; } = null!;
        internal static ConfigEntry<float> ComboDamagePerHit { get; private set; } = null!;
        internal static ConfigEntry<int> ComboMaxStacks { get; private set; } = null!;
        internal static ConfigEntry<float> ComboResetSeconds { get; private set; } = null!;
        internal static ConfigEntry<float> ConstructDamageMultiplier { get; private set; } = null!;
        internal static ConfigEntry<float> RingBlastDamage { get; private set; } = null!;
        internal static ConfigEntry<float> RingBlastCost { get; private set; } = null!;
        internal static ConfigEntry<float> RingBlastInterval { get; private set; } = null!;
        internal static ConfigEntry<bool> GreenPod { get; private set; } = null!;
        internal static ConfigEntry<bool> EagleToggle { get; private set; } = null!;
        internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> DodgeKey { get; private set; } = null!;
        internal static ConfigEntry<float> DodgeCost { get; private set; } = null!;
        internal static ConfigEntry<float> DodgeDistance { get; private set; } = null!;
        internal static ConfigEntry<float> DodgeInvulnerability { get; private set; } = null!;
        internal static ConfigEntry<float> RifleInterval { get; private set; } = null!;
        internal static ConfigEntry<float> RifleDamage { get; private set; } = null!;
        internal static ConfigEntry<float> RifleShotCost { get; private set; } = null!;
        internal static ConfigEntry<float> VoiceVolume { get; private set; } = null!;

        /// <summary>
        /// The section and key strings identify each entry in the saved file. Renaming either one
        /// starts a fresh entry at its default and leaves the old saved value unused.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // This is the capacity the power figures below are measured against. At the defaults a
            // full ring pays for 250 Ring Blast bolts at 0.4 each, or 25 dodges at 4 each. The
            // numeric prefixes on section names keep the sections in this order when they are
            // sorted by name.
            MaxPower = config.Bind("01. Ring Power", "Max Power", 100f, "Ring power capacity.");
            // 100 / 0.35 ≈ 286 s. The flight drains are described as extra, so slow flight at the
            // defaults would total 0.35 + 1.25 = 1.6 per second, emptying a full ring in about 62
            // s.
            PassiveDrainPerSecond = config.Bind("01. Ring Power", "Passive Drain Per Second", 0.35f,
                "Power lost every second while the ring is worn and not charging. 0.35 empties a full ring in about 5 minutes.");
            HoverDrainPerSecond = config.Bind("01. Ring Power", "Hover Drain Per Second", 0.50f, "Extra drain while flying in place.");
            SlowFlightDrainPerSecond = config.Bind("01. Ring Power", "Slow Flight Drain Per Second", 1.25f, "Extra drain while flying normally.");
            FastFlightDrainPerSecond = config.Bind("01. Ring Power", "Fast Flight Drain Per Second", 3.50f, "Extra drain while sprint-flying.");
            // Refilling an empty ring at 18 per second takes about 5.6 s. At 5 percent health per
            // second, that same charge restores roughly 28 percent of max health.
            ChargePerSecond = config.Bind("01. Ring Power", "Charge Per Second", 18f, "Power restored per second while charging at the lantern.");
            SecondaryCost = config.Bind("01. Ring Power", "Secondary Skill Cost", 8f, "Power spent per secondary (heavy) attack.");
            SpecialCost = config.Bind("01. Ring Power", "Special Skill Cost", 18f, "Power spent per special attack.");
            ChargeHealPercentPerSecond = config.Bind("01. Ring Power", "Charge Heal Percent Per Second", 5f, "Percent of max health regenerated per second while charging the ring.");
            MaxWillpower = config.Bind("01. Ring Power", "Max Willpower", 100f,
                "Willpower capacity. Willpower is built by landing combo hits and pays every ring power drain (passive, flight, skill costs) until it runs out; only then does ring power drain.");
            WillpowerPerHit = config.Bind("01. Ring Power", "Willpower Per Combo Hit", 4f, "Willpower gained per combo strike that lands.");
            // Following the rule in the description, a hit at 10 combo stacks gives 4 + 0.2 × 10 =
            // 6 willpower. After 4 s without a hit, a full 100 fades away in about 33 s at 3 per
            // second.
            WillpowerComboBonus = config.Bind("01. Ring Power", "Willpower Combo Bonus", 0.2f,
                "Extra willpower per hit for each Freeflow combo stack (up to 20 stacks), so long combos build it faster.");
            WillpowerFadeDelay = config.Bind("01. Ring Power", "Willpower Fade Delay", 4f, "Seconds without a combo hit before willpower starts to fade.");
            WillpowerFadePerSecond = config.Bind("01. Ring Power", "Willpower Fade Per Second", 3f, "Willpower lost per second once it fades.");

            // Both speeds are multiples of move speed. A sonic boost multiplies the fast figure
            // again, so at the defaults a boost reaches 2.4 × 2 = 4.8 times move speed for 1.2 s.
            SlowFlightSpeedMultiplier = config.Bind("02. Flight", "Slow Flight Speed Multiplier", 1.30f, "Flight speed as a multiple of move speed.");
            FastFlightSpeedMultiplier = config.Bind("02. Flight", "Fast Flight Speed Multiplier", 2.40f, "Sprint-flight speed as a multiple of move speed.");
            VerticalFlightSpeed = config.Bind("02. Flight", "Vertical Speed", 9f, "Rise/descend speed in metres per second.");
            // At 45 m/s², a change of 9 m/s (the full vertical speed) takes 0.2 s.
            FlightAcceleration = config.Bind("02. Flight", "Acceleration", 45f, "How quickly flight velocity responds, in m/s².");
            LookDownDeadzone = config.Bind("02. Flight", "Look-Down Deadzone", 20f, "Degrees you can look below the horizon while flying forward without descending.");
            // One key serves three actions by context: held with Jump on the ground for the fast
            // take-off, held in flight to descend, and tapped in fast flight for a boost.
            DescendKey = config.Bind("02. Flight", "Descend Key", KeyCode.LeftControl, "Hold to fly downward.");
            // The two tap windows are separate: 0.35 s between Jump presses toggles flight, while
            // a descend press shorter than 0.22 s in fast flight counts as a boost.
            DoubleTapWindow = config.Bind("02. Flight", "Double-Tap Window", 0.35f, "Seconds between Jump presses that start or stop flight.");
            FastTakeoffSpeed = config.Bind("02. Flight", "Fast Take-Off Speed", 24f, "Upward launch speed (m/s) of the fast take-off: Jump with the descend key held, on the ground.");
            BoostCooldown = config.Bind("02. Flight", "Sonic Boost Cooldown", 10f, "Seconds between sonic boosts (tap the descend key in fast flight).");
            BoostSpeedMultiplier = config.Bind("02. Flight", "Sonic Boost Speed Multiplier", 2f, "Fast-flight speed is multiplied by this during a sonic boost.");
            BoostDuration = config.Bind("02. Flight", "Sonic Boost Duration", 1.2f, "Seconds a sonic boost lasts.");
            BoostTapWindow = config.Bind("02. Flight", "Sonic Boost Tap Window", 0.22f, "In fast flight, a descend-key press shorter than this (seconds) is a sonic boost; held longer, Hal descends.");

            QuickChargeEnabled = config.Bind("03. Audio", "Play Quick Charge Clip", true, "Play the ring-charge clip when charging starts.");
            // The volumes are plain floats. The 0-1 range appears only in the description text,
            // and no acceptable-value range is attached, so a hand-edited file can hold any
            // number.
            QuickChargeVolume = config.Bind("03. Audio", "Quick Charge Volume", 1f, "0-1, multiplied by the game's master and SFX volume.");
            LoopChargeClip = config.Bind("03. Audio", "Loop Charge Clip", false, "Repeat the ring-charge clip if a charge outlasts it.");
            BlastVolume = config.Bind("03. Audio", "Ring Blast Volume", 1f, "0-1, volume of Ring Blast and Hammer Construct sounds. The files are already levelled to the game's mix, so 1 sits beside vanilla sounds.");
            PunchVolume = config.Bind("03. Audio", "Punch Volume", 1f, "0-1, volume of construct punches and the combo finisher.");
            FlightVolume = config.Bind("03. Audio", "Flight Volume", 1f, "0-1, volume of the airborne wind loop and the jet boost whooshes.");
            MenuMusicEnabled = config.Bind("03. Audio", "Character Select Theme", true, "Play the Green Lantern theme while Green Lantern is hovered or selected in character select.");
            MenuMusicVolume = config.Bind("03. Audio", "Character Select Theme Volume", 0.6f, "0-1, volume of the Green Lantern theme in character select, multiplied by the game's master volume.");
            ThemeFollowsMusicVolume = config.Bind("03. Audio", "Theme Follows Music Volume", false, "Also scale the Green Lantern theme by the game's music slider (off, so it plays even with game music muted).");
            DuckGameMusic = config.Bind("03. Audio", "Mute Game Music Under Theme", true, "Turn the game's own music down while the Green Lantern theme plays.");
            PlayThemeInRuns = config.Bind("03. Audio", "Play Theme In Runs", true, "Play the Green Lantern theme as the soundtrack during runs when you are playing Green Lantern.");
            ThemeVolumeInRuns = config.Bind("03. Audio", "Theme Volume In Runs", 0.25f,
                "0-1, volume of the Green Lantern theme during runs. Kept low (0.25 is about 12 dB down) so combat, footsteps and the ring stay audible over it.");
            // One key flips two different booleans depending on context, so PlayThemeInRuns and
            // MenuMusicEnabled can end up in different states.
            ThemeToggleKey = config.Bind("03. Audio", "Theme Toggle Key", new BepInEx.Configuration.KeyboardShortcut(KeyCode.F7),
                "Turns the Green Lantern theme on or off: in a run it switches Play Theme In Runs, in character select it switches Character Select Theme.");

            LungeRange = config.Bind("04. Green Lantern Combat", "Lunge Range", 22f, "Metres: Construct Combo locks on and lunges to enemies within this range.");
            // With ComboMaxStacks at its default of 20, the bonus tops out at 0.03 × 20 = +60
            // percent.
            ComboDamagePerHit = config.Bind("04. Green Lantern Combat", "Freeflow Damage Per Hit", 0.03f, "Damage bonus per Freeflow combo hit (0.03 = +3%).");
            ComboMaxStacks = config.Bind("04. Green Lantern Combat", "Freeflow Max Stacks", 20, "Combo hits that count toward the damage bonus.");
            // The combo resets after 2.5 s while willpower waits 4 s before fading, so the combo
            // can drop before willpower starts to fade.
            ComboResetSeconds = config.Bind("04. Green Lantern Combat", "Freeflow Reset Seconds", 2.5f, "Seconds without landing a hit before the combo resets.");
            ConstructDamageMultiplier = config.Bind("04. Green Lantern Combat", "Construct Damage Multiplier", 1f, "Scales Construct Combo and Hammer Construct damage.");
            // At the default interval of 0.4615 s, held fire gives about 2.17 bolts per second.
            // That is roughly 2.4 times damage and 0.87 power per second at base attack speed.
            RingBlastDamage = config.Bind("04. Green Lantern Combat", "Ring Blast Damage", 1.1f, "Damage coefficient per Ring Blast bolt (1.1 = 110%).");
            RingBlastCost = config.Bind("04. Green Lantern Combat", "Ring Blast Cost", 0.4f, "Ring power spent per Ring Blast bolt.");
            // Following the description, attack speed 4 divides the interval by √4 = 2, giving
            // about 0.23 s, where linear scaling would give 0.115 s.
            RingBlastInterval = config.Bind("04. Green Lantern Combat", "Ring Blast Interval", 0.4615f, "Seconds between Ring Blast bolts at base attack speed (0.4615 = 130 per minute). Enforced whether M2 is held or clicked; attack speed items shorten it gently (by the square root of attack speed).");
            GreenPod = config.Bind("04. Green Lantern Combat", "Green Drop Pod", true,
                "Green Lantern arrives in a green drop pod trailing green fog (takes effect after a restart).");
            EagleToggle = config.Bind("04. Green Lantern Combat", "Eagle Menu Toggle", true,
                "Eagle-1: press Special to open the stratagem list and again (or Primary) to throw; off = hold Special while entering the code and release to throw.");
            DodgeKey = config.Bind("04. Green Lantern Combat", "Dodge Key", new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftAlt),
                "Elden Ring-style dodge: roll the way you are moving, backstep with no direction, air dash in flight.");
            DodgeCost = config.Bind("04. Green Lantern Combat", "Dodge Cost", 4f, "Ring power spent per dodge (the dodge's stamina).");
            DodgeDistance = config.Bind("04. Green Lantern Combat", "Dodge Distance", 5.5f, "Metres covered by a roll at base move speed.");
            // The backstep's 0.22 s given in the description is not a setting here; only the
            // roll's window can be configured.
            DodgeInvulnerability = config.Bind("04. Green Lantern Combat", "Dodge Invulnerability", 0.38f, "Seconds of invulnerability at the start of a roll (the backstep has 0.22).");
            // At the defaults the rifle fires 4 shots per second at base attack speed: 4 × 0.45 =
            // 1.8 times damage and 4 × 0.15 = 0.6 power per second.
            RifleInterval = config.Bind("05. Corps Loadouts", "Construct Rifle Interval", 0.25f, "Seconds between Construct Rifle shots at base attack speed (shortened by the square root of attack speed).");
            RifleDamage = config.Bind("05. Corps Loadouts", "Construct Rifle Damage", 0.45f, "Damage coefficient per Construct Rifle shot (0.45 = 45%).");
            RifleShotCost = config.Bind("05. Corps Loadouts", "Construct Rifle Shot Cost", 0.15f, "Ring power spent per Construct Rifle shot.");
            VoiceVolume = config.Bind("05. Corps Loadouts", "Hal Jordan Voice Volume", 0.9f, "0-1, volume of Hal's voice lines when the loadout's Voice is set to Hal Jordan.");
        }
    }
}
