/*
 * Stand-in for the Unity engine (UnityEngine assembly): values and static services the plug-in
 * reads: Vector3, Mathf, legacy Input with KeyCode, QualitySettings, and scene management.
 */
using System;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// Only GetKey and GetKeyDown exist here; Unity's Input also has GetKeyUp, mouse buttons, axes
    /// and more.
    /// </summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) { ThrowWhenDisabled(); return EngineHost.IsHeld(key); }
        public static bool GetKeyDown(KeyCode key) { ThrowWhenDisabled(); return EngineHost.WentDown(key); }

        private static void ThrowWhenDisabled()
        {
            if (!EngineHost.LegacyInputEnabled)
                throw new InvalidOperationException("UnityEngine.Input is unavailable: the active input handling is the Input System package.");
        }
    }

    /// <summary>
    /// These members are numbered one after another from zero, unlike Unity's KeyCode, whose
    /// members have fixed values (Backspace is 8, A is 97). Unity keys such as the mouse and
    /// joystick buttons are absent.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, Numlock, CapsLock, ScrollLock, Print, SysReq, Break, Menu, Help,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim, Hash, Dollar, Ampersand, LeftParen, RightParen, Asterisk, Plus, Less, Greater, Quote, Semicolon,
        Colon, Comma, Equals, Minus, Period, Slash, Question, LeftBracket, Backslash, RightBracket, Caret,
        Underscore, BackQuote, At,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        LeftCommand, LeftWindows, RightCommand, RightWindows,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    }

    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum ShadowQuality { Disable, HardOnly, All }

    /// <summary>Plain values, starting from a high preset.</summary>
    public static class QualitySettings
    {
        static QualitySettings() => ResetToHighPreset();

        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static bool softParticles { get; set; }
        public static float lodBias { get; set; }
        public static int maximumLODLevel { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static float shadowDistance { get; set; }
        public static int shadowCascades { get; set; }
        public static bool enableLODCrossFade { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static RenderPipelineAsset renderPipeline { get; set; }

        internal static void ResetToHighPreset()
        {
            antiAliasing = 4;
            anisotropicFiltering = AnisotropicFiltering.Enable;
            softParticles = true;
            lodBias = 2f;
            maximumLODLevel = 0;
            shadows = ShadowQuality.All;
            shadowDistance = 60f;
            shadowCascades = 4;
            enableLODCrossFade = true;
            streamingMipmapsActive = false;
            streamingMipmapsMemoryBudget = 512f;
            globalTextureMipmapLimit = 0;
            renderPipeline = null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene
    {
        internal readonly int handle;

        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }

        public string name { get; }
        public bool IsValid() => handle != 0;
    }

    /// <summary>
    /// Only sceneLoaded is modelled here; Unity's SceneManager also has sceneUnloaded,
    /// activeSceneChanged, LoadScene and GetActiveScene.
    /// </summary>
    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void ClearHandlers() => sceneLoaded = null;
    }
}
