// Stand-in for R2API's LanguageAPI: language tokens the mod adds, kept for the game stand-in's text lookups.
using System.Collections.Generic;

namespace R2API
{
    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";

        // Stand-in only: every token added, read by the game stand-in wherever it shows a token's text.
        public static Dictionary<string, string> Tokens { get; } = new Dictionary<string, string>();

        public static void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Tokens) Tokens[key] = value;
        }
    }
}
