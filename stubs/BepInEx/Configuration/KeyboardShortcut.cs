// Stand-in for BepInEx's KeyboardShortcut: a main key and its modifiers, down only when exactly those keys are held.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _modifiers ?? new KeyCode[0]; }
        }

        /// <summary>True while the main key and every modifier are held and no other key is (mouse buttons aside).</summary>
        public bool IsDown()
        {
            // This is true on every step while the keys are held; BepInEx's IsDown is true only on
            // the frame the main key goes down, and its IsPressed is the held test.
            if (MainKey == KeyCode.None || !EngineHost.Held.Contains(MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in Modifiers)
            {
                if (!EngineHost.Held.Contains(modifier))
                {
                    return false;
                }
            }
            foreach (KeyCode held in EngineHost.Held)
            {
                if (held != MainKey && !Modifiers.Contains(held) && !held.ToString().StartsWith("Mouse", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Reads a shortcut as a .cfg file holds it: "H + LeftAlt", the main key first; nothing or "None" is Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            // A name that is not a KeyCode throws here; BepInEx logs an error and gives Empty.
            KeyCode[] keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true))
                .ToArray();
            if (keys.Length == 0 || keys[0] == KeyCode.None)
            {
                return Empty;
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "";
            }
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut && Equals((KeyboardShortcut)obj);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers)
            {
                hash = hash * 31 + (int)modifier;
            }
            return hash;
        }
    }
}
