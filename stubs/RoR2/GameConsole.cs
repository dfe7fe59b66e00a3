// Stand-in for RoR2's developer Console and its ConVars (commands by text, settings as strings).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2.ConVar
{
    /// <summary>
    /// Stores the value as a plain string and takes any text; the game's BaseConVar is abstract,
    /// and its typed subclasses parse the value.
    /// </summary>
    public class BaseConVar
    {
        public readonly string name;
        private string value;

        internal BaseConVar(string name, string defaultValue) { this.name = name; value = defaultValue; }

        public string GetString() => value;

        public void SetString(string newValue) => value = newValue ?? "";
    }
}

namespace RoR2
{
    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        private readonly Dictionary<string, ConVar.BaseConVar> conVars = new Dictionary<string, ConVar.BaseConVar>();
        private readonly Dictionary<string, Action<List<string>>> commands = new Dictionary<string, Action<List<string>>>();

        private void Awake()
        {
            instance = this;
            // Only these five ConVars exist here, so FindConVar gives null for any other name; the
            // game registers many more.
            foreach (var (name, value) in new[] { ("intro_skip", "0"), ("volume_master", "100"), ("volume_sfx", "100"),
                         ("volume_music", "100"), ("gamemode", "ClassicRun") })
                conVars[name] = new ConVar.BaseConVar(name, value);
            commands["set_scene"] = args => SceneManager.LoadScene(args[0]);
            // The game fades out first; here the commands run at once.
            commands["transition_command"] = args => SubmitCmd(null, args[0], false);
            commands["host"] = args => PreGameController.Host();
            commands["quit"] = args => Application.Quit();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public ConVar.BaseConVar FindConVar(string name)
            => name != null && conVars.TryGetValue(name, out ConVar.BaseConVar conVar) ? conVar : null;

        // Several commands split by ';'; a ConVar name followed by a value sets it.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (List<string> tokens in Parse(cmd ?? ""))
            {
                string name = tokens[0].ToLowerInvariant();
                List<string> args = tokens.GetRange(1, tokens.Count - 1);
                if (conVars.TryGetValue(name, out ConVar.BaseConVar conVar))
                {
                    if (args.Count > 0) conVar.SetString(args[0]);
                    else Debug.Log($"{name} = \"{conVar.GetString()}\"");
                }
                else if (!commands.TryGetValue(name, out Action<List<string>> command))
                    Debug.LogWarning($"Console: unknown command \"{name}\".");
                else if (name != "quit" && name != "host" && args.Count == 0)
                    Debug.LogWarning($"Console: {name} needs an argument.");
                else
                    command(args);
            }
        }

        private static List<List<string>> Parse(string text)
        {
            var lines = new List<List<string>>();
            var tokens = new List<string>();
            var token = new StringBuilder();
            bool quoted = false, inToken = false;
            void EndToken() { if (inToken) tokens.Add(token.ToString()); token.Clear(); inToken = false; }
            void EndLine() { EndToken(); if (tokens.Count > 0) lines.Add(tokens); tokens = new List<string>(); }
            foreach (char c in text)
            {
                if (c == '"') { quoted = !quoted; inToken = true; }
                else if (quoted) token.Append(c);
                else if (c == ';' || c == '\n') EndLine();
                else if (char.IsWhiteSpace(c)) EndToken();
                else { token.Append(c); inToken = true; }
            }
            EndLine();
            return lines;
        }
    }
}
