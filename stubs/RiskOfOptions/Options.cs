// Stand-in for RiskOfOptions' options (check box, slider, key bind) and their configs, each bound to a config entry.
using BepInEx.Configuration;

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        /// <summary>
        /// This config holds only a name; RiskOfOptions' option configs also carry fields such as a
        /// description, a category and a restart-required flag.
        /// </summary>
        public string name;
    }

    public class CheckBoxConfig : BaseOptionConfig { }
    public class KeyBindConfig : BaseOptionConfig { }

    public class SliderConfig : BaseOptionConfig
    {
        public float min = 0f, max = 100f;
        public string FormatString = "{0:0}";
    }
}

namespace RiskOfOptions.Options
{
    using RiskOfOptions.OptionConfigs;

    public abstract class BaseOption
    {
        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }

        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            ConfigEntry = entry;
            Config = config ?? new BaseOptionConfig();
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, KeyBindConfig config) : base(configEntry, config) { }
    }
}
