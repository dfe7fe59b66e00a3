// Stand-in for RiskOfOptions' ModSettingsManager: keeps each mod's settings page (description, icon, options).
using System.Collections.Generic;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        // Stand-in only: a mod's page as the settings menu would show it.
        public sealed class ModPage
        {
            public string Guid, Name, Description;
            public Sprite Icon;
            public readonly List<BaseOption> Options = new List<BaseOption>();
        }

        // Stand-in only: the pages by mod GUID.
        public static Dictionary<string, ModPage> Pages { get; } = new Dictionary<string, ModPage>();

        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid, modName).Icon = iconSprite;
        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid, modName).Options.Add(option);

        private static ModPage Page(string guid, string name)
        {
            if (!Pages.TryGetValue(guid, out var page)) Pages[guid] = page = new ModPage { Guid = guid };
            page.Name = name;
            return page;
        }
    }
}
