/*
 * Stand-in for Unity's Input System package (UnityEngine.InputSystem): the current keyboard, its
 * key controls by Key, and the Key enum. The controls read the keys the host presses through
 * EngineHost, the same keys legacy Input reads.
 */
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        private static readonly Keyboard Instance = new();

        /// <summary>Null when the host reports no keyboard.</summary>
        public static Keyboard current => EngineHost.KeyboardPresent ? Instance : null;

        public ButtonControl this[Key key] => new(ToKeyCode(key));

        /// <summary>The physical key as legacy Input names it.</summary>
        private static KeyCode ToKeyCode(Key key)
        {
            string name = key.ToString();
            name = name switch
            {
                "Enter" => "Return", "Backquote" => "BackQuote", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl",
                "LeftMeta" => "LeftCommand", "RightMeta" => "RightCommand", "ContextMenu" => "Menu", "NumLock" => "Numlock",
                "PrintScreen" => "Print",
                _ when name.StartsWith("Digit") => "Alpha" + name.Substring(5),
                _ when name.StartsWith("Numpad") => "Keypad" + name.Substring(6),
                _ => name,
            };
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        private readonly KeyCode _key;

        internal ButtonControl(KeyCode key) { _key = key; }

        public bool wasPressedThisFrame => EngineHost.WentDown(_key);
        public bool isPressed => EngineHost.IsHeld(_key);
    }
}
