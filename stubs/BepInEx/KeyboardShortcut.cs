// Stand-in for the BepInEx 5 loader: KeyboardShortcut, a main key plus held modifier keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new(KeyCode.None);
    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = (modifiers ?? []).Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? [];

    /// <summary>True on the frame MainKey goes down while every modifier is held; Input exceptions propagate.</summary>
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

    public override string ToString() =>
        MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    /// <summary>Parses "F8" or "F8 + LeftControl"; blank or "None" gives Empty, anything else unknown throws FormatException.</summary>
    public static KeyboardShortcut Deserialize(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) return Empty;
        var keys = text.Split('+').Select(part =>
            Enum.GetNames(typeof(KeyCode)).FirstOrDefault(n => n.Equals(part.Trim(), StringComparison.OrdinalIgnoreCase)) is { } name
                ? (KeyCode)Enum.Parse(typeof(KeyCode), name)
                : throw new FormatException($"'{part.Trim()}' is not a KeyCode name.")).ToArray();
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey * 397, (h, m) => h ^ (1 << ((int)m % 31)));
    public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
    public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
}
