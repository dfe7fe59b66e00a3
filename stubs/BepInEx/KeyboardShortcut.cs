// Stand-in for BepInEx's KeyboardShortcut: a main key plus held modifiers, read from the stand-in keyboard.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] keys; // main key first, then the modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        // Each test holds for the frame the main key changed (or is held), with every modifier held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        // The .cfg form: "F7", "F7 + LeftControl"; "None" when nothing is bound.
        public string Serialize() => keys == null ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string str)
        {
            var parts = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return Empty;
            var parsed = parts.Select(p => Enum.TryParse(p, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k)
                ? k : throw new FormatException($"'{p}' is not a key.")).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public bool Equals(KeyboardShortcut other) => Serialize() == other.Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Serialize().GetHashCode();
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
