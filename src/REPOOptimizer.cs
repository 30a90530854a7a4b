/*
 * Two cooperating parts. HotkeyService reports whether the configured shortcut was pressed. It
 * reads the shortcut through the legacy Input API while that works, and otherwise through Input
 * System types that it finds by reflection and binds into compiled delegates. MemoryOptimizer, a
 * MonoBehaviour, runs at most one coroutine per ScheduleUnload call. That coroutine waits, polls a
 * chain of reflected game-state checks, and then calls Resources.UnloadUnusedAssets. Until
 * Initialize supplies the log and config, ScheduleUnload does nothing. A new schedule,
 * SetEnabled(false), disabling or destroying the component all stop the pending routine. A
 * cooldown of at least 30 seconds, measured from the last finished unload, spaces unloads apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace REPOOptimizer
{
    /// <summary>
    /// Decides the input path once: legacy Input while it works, then the Input System permanently
    /// after the first failure. Input System types are not referenced at compile time, so every
    /// call goes through delegates that take and return object.
    /// </summary>
    internal sealed class HotkeyService
    {
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<KeyboardShortcut> _shortcut;

        /// <summary>
        /// Becomes true when legacy Input is found unusable, either in the constructor or on the
        /// first exception in WasPressed. Nothing shown sets it back to false.
        /// </summary>
        private bool _useInputSystem;
        /// <summary>
        /// Latches a successful fallback setup so later TryInitializeInputSystemFallback calls
        /// return at once.
        /// </summary>
        private bool _inputSystemInitialized;
        /// <summary>
        /// Latches after the third failed setup attempt, so further calls stop retrying and return
        /// false.
        /// </summary>
        private bool _fallbackUnavailable;
        /// <summary>
        /// Keeps the "not ready" warning to a single log line even though WasPressed is polled
        /// repeatedly.
        /// </summary>
        private bool _fallbackWarningLogged;
        private int _fallbackAttempts;

        /// <summary>
        /// Filled by TryInitializeInputSystem. The delegates are compiled expression trees, so each
        /// poll avoids MethodInfo.Invoke, and they box the Keyboard, Key and ButtonControl values
        /// as object.
        /// </summary>
        private Type _keyEnumType;
        private Func<object> _keyboardCurrentGetter;
        private Func<object, object, object> _keyboardIndexer;
        private Func<object, bool> _wasPressed;
        private Func<object, bool> _isPressed;
        /// <summary>
        /// Boxed Input System Key values for the shortcut, captured at setup. Later changes to the
        /// config entry do not reach the Input System path.
        /// </summary>
        private object _mainKeyValue;
        private object[] _modifierKeyValues = Array.Empty<object>();

        /// <summary>
        /// Setup of the fallback is tried even when legacy Input works, so that a later switch
        /// inside WasPressed finds the delegates already built.
        /// </summary>
        public HotkeyService(ManualLogSource log, ConfigEntry<KeyboardShortcut> shortcut)
        {
            _log = log;
            _shortcut = shortcut;

            if (!IsLegacyInputAvailable())
            {
                _useInputSystem = true;
                _log.LogInfo("[Hotkey] Legacy UnityEngine.Input is disabled; using the Input System fallback.");
            }

            TryInitializeInputSystemFallback();
        }

        private static bool IsLegacyInputAvailable()
        {
            // UnityEngine.Input throws InvalidOperationException when the game's
            // "Active Input Handling" setting is set to "Input System Package (new)".
            // BepInEx KeyboardShortcut.IsDown() calls Input.GetKey(), which causes the throw.
            try { UnityEngine.Input.GetKey(KeyCode.None); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Tries BepInEx's IsDown first. If that throws, the instance switches paths for good and
        /// the same call continues on the Input System path, so the press is not lost.
        /// </summary>
        public bool WasPressed()
        {
            if (!_useInputSystem)
            {
                try
                {
                    return _shortcut.Value.IsDown();
                }
                catch (Exception ex)
                {
                    _useInputSystem = true;
                    _log.LogWarning("[Hotkey] Legacy UnityEngine.Input is unavailable; switching to Input System fallback. " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            if (!_inputSystemInitialized)
            {
                // Without this latch a missing fallback would log a warning on every poll.
                if (!_fallbackWarningLogged)
                {
                    _fallbackWarningLogged = true;
                    _log.LogWarning("[Hotkey] Input System fallback is not ready or unavailable; hotkey is disabled.");
                }
                return false;
            }

            return WasPressedInputSystem();
        }

        /// <summary>
        /// Each call counts as one attempt. For example, attempts one and two fail and leave
        /// retrying possible, and attempt three sets _fallbackUnavailable, so any later call
        /// returns false without trying.
        /// </summary>
        internal bool TryInitializeInputSystemFallback()
        {
            if (_inputSystemInitialized)
                return true;
            if (_fallbackUnavailable)
                return false;

            _fallbackAttempts++;
            if (TryInitializeInputSystem())
            {
                _inputSystemInitialized = true;
                _log.LogDebug("[Hotkey] Input System fallback ready.");
                return true;
            }

            if (_fallbackAttempts >= 3)
            {
                _fallbackUnavailable = true;
                _log.LogWarning("[Hotkey] Input System fallback could not be initialized; the hotkey will use legacy Input only.");
            }

            return false;
        }

        /// <summary>
        /// All six reflected members must be found, or the method returns false and the delegates
        /// stay unused. A key that cannot be mapped also returns false, so the whole hotkey is off
        /// rather than matching partially.
        /// </summary>
        private bool TryInitializeInputSystem()
        {
            try
            {
                Type keyboardType = ReflectionUtil.FindType("UnityEngine.InputSystem.Keyboard", "Unity.InputSystem");
                if (keyboardType == null)
                    return false;

                _keyEnumType = keyboardType.Assembly.GetType("UnityEngine.InputSystem.Key", false);
                PropertyInfo currentProperty = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                PropertyInfo indexer = FindKeyboardIndexer(keyboardType, _keyEnumType);
                Type buttonControlType = keyboardType.Assembly.GetType("UnityEngine.InputSystem.Controls.ButtonControl", false);
                PropertyInfo wasPressedProperty = buttonControlType?.GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo isPressedProperty = buttonControlType?.GetProperty("isPressed", BindingFlags.Public | BindingFlags.Instance);

                if (_keyEnumType == null || currentProperty == null || indexer == null || buttonControlType == null || wasPressedProperty == null || isPressedProperty == null)
                    return false;

                // Compiles a getter for the static Keyboard.current. The getter returns null when
                // no keyboard is present, and WasPressedInputSystem checks for that.
                _keyboardCurrentGetter = Expression.Lambda<Func<object>>(
                    Expression.Convert(Expression.Property(null, currentProperty), typeof(object)))
                    .Compile();

                ParameterExpression keyboardParameter = Expression.Parameter(typeof(object), "keyboard");
                ParameterExpression keyParameter = Expression.Parameter(typeof(object), "key");
                // Builds (keyboard, key) => keyboard[(Key)key]. It casts both object arguments to
                // their real types, calls the indexer getter and boxes the resulting control.
                _keyboardIndexer = Expression.Lambda<Func<object, object, object>>(
                    Expression.Convert(
                        Expression.Call(Expression.Convert(keyboardParameter, keyboardType), indexer.GetGetMethod(), Expression.Convert(keyParameter, _keyEnumType)),
                        typeof(object)),
                    keyboardParameter,
                    keyParameter)
                    .Compile();

                ParameterExpression wasPressedParameter = Expression.Parameter(typeof(object), "control");
                // The main key uses wasPressedThisFrame, so a held key triggers only once. The
                // modifiers use isPressed, because they only need to be held down.
                _wasPressed = Expression.Lambda<Func<object, bool>>(
                    Expression.Property(Expression.Convert(wasPressedParameter, buttonControlType), wasPressedProperty),
                    wasPressedParameter)
                    .Compile();

                ParameterExpression isPressedParameter = Expression.Parameter(typeof(object), "control");
                _isPressed = Expression.Lambda<Func<object, bool>>(
                    Expression.Property(Expression.Convert(isPressedParameter, buttonControlType), isPressedProperty),
                    isPressedParameter)
                    .Compile();

                KeyboardShortcut shortcut = _shortcut.Value;
                _mainKeyValue = TryGetKeyValue(shortcut.MainKey);
                // KeyCode.None or a name the Key enum lacks yields null here, which disables the
                // fallback hotkey.
                if (_mainKeyValue == null)
                {
                    _log.LogWarning("[Hotkey] Unsupported hotkey: " + shortcut.MainKey + ". Hotkey disabled.");
                    return false;
                }

                IEnumerable<KeyCode> modifiers = shortcut.Modifiers;
                // A null modifier list means no modifier has to be held.
                if (modifiers == null)
                {
                    _modifierKeyValues = Array.Empty<object>();
                    return true;
                }

                List<object> modifierValues = new List<object>();
                // A single modifier that cannot be mapped fails the whole setup, so a shortcut can
                // never match with a modifier silently dropped.
                foreach (KeyCode modifier in modifiers)
                {
                    object modifierValue = TryGetKeyValue(modifier);
                    if (modifierValue == null)
                    {
                        _log.LogWarning("[Hotkey] Unsupported hotkey modifier: " + modifier + ". Hotkey disabled.");
                        return false;
                    }
                    modifierValues.Add(modifierValue);
                }

                _modifierKeyValues = modifierValues.Count > 0 ? modifierValues.ToArray() : Array.Empty<object>();
                return true;
            }
            catch (Exception ex)
            {
                _log.LogDebug("[Hotkey] Input System fallback initialization failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// C# indexers appear through reflection as properties named "Item". Only the overload with
        /// exactly one parameter of the Key enum type is taken, and other indexers on Keyboard are
        /// skipped.
        /// </summary>
        private static PropertyInfo FindKeyboardIndexer(Type keyboardType, Type keyEnumType)
        {
            if (keyboardType == null || keyEnumType == null)
                return null;

            PropertyInfo[] properties = keyboardType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo property = properties[i];
                if (property.Name != "Item")
                    continue;

                ParameterInfo[] parameters = property.GetIndexParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == keyEnumType)
                    return property;
            }

            return null;
        }

        /// <summary>
        /// For a shortcut of F5 with LeftControl as modifier, this returns true only on the frame
        /// F5 goes down while LeftCtrl is held. Holding F5 first and then pressing Ctrl returns
        /// false. Any exception counts as not pressed.
        /// </summary>
        private bool WasPressedInputSystem()
        {
            try
            {
                object keyboard = _keyboardCurrentGetter();
                if (keyboard == null)
                    return false;

                object mainKey = _keyboardIndexer(keyboard, _mainKeyValue);
                if (mainKey == null || !_wasPressed(mainKey))
                    return false;

                // Every modifier must be held. An empty array makes the main key alone sufficient.
                for (int i = 0; i < _modifierKeyValues.Length; i++)
                {
                    object modifier = _keyboardIndexer(keyboard, _modifierKeyValues[i]);
                    if (modifier == null || !_isPressed(modifier))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks the key up in the map first and falls back to the KeyCode's own name. For example,
        /// F5 is not in the map and parses as "F5". Parsing ignores case, and a failed parse logs
        /// the name and returns null.
        /// </summary>
        private object TryGetKeyValue(KeyCode key)
        {
            if (key == KeyCode.None)
                return null;

            // Translate Unity legacy KeyCode name to InputSystem Key enum name.
            // e.g. KeyCode.Alpha1 → "Digit1", KeyCode.Comma → "Comma", KeyCode.Keypad1 → "Numpad1"
            string enumName;
            if (!KeyCodeToInputSystemKey.TryGetValue(key, out enumName))
                enumName = key.ToString();

            try { return Enum.Parse(_keyEnumType, enumName, true); }
            catch
            {
                _log.LogWarning("[Hotkey] Input System has no key named '" + enumName + "' (from " + key + ").");
                return null;
            }
        }

        // Maps Unity legacy KeyCode names that differ from the Input System Key enum names.
        // Keys not listed here pass through unchanged (e.g. F1 → F1).
        private static readonly Dictionary<KeyCode, string> KeyCodeToInputSystemKey = BuildKeyMap();

        /// <summary>
        /// Several KeyCodes share one target. KeyCode.Exclaim and KeyCode.Alpha1 both become
        /// Digit1, and SysReq and Print both become PrintScreen. Because of that, either binding
        /// resolves to the same Input System key control.
        /// </summary>
        private static Dictionary<KeyCode, string> BuildKeyMap()
        {
            return new Dictionary<KeyCode, string>
            {
                // Navigation / editing
                { KeyCode.Backspace,       "Backspace" },
                { KeyCode.Tab,             "Tab" },
                { KeyCode.Clear,           "Clear" },
                { KeyCode.Return,          "Enter" },
                { KeyCode.Pause,           "Pause" },
                { KeyCode.Escape,          "Escape" },
                { KeyCode.Space,           "Space" },
                { KeyCode.Delete,          "Delete" },
                { KeyCode.Insert,          "Insert" },
                { KeyCode.Home,            "Home" },
                { KeyCode.End,             "End" },
                { KeyCode.PageUp,          "PageUp" },
                { KeyCode.PageDown,        "PageDown" },
                { KeyCode.UpArrow,         "UpArrow" },
                { KeyCode.DownArrow,       "DownArrow" },
                { KeyCode.LeftArrow,       "LeftArrow" },
                { KeyCode.RightArrow,      "RightArrow" },
                { KeyCode.Numlock,         "NumLock" },
                { KeyCode.CapsLock,        "CapsLock" },
                { KeyCode.ScrollLock,      "ScrollLock" },
                { KeyCode.Print,           "PrintScreen" },
                { KeyCode.SysReq,          "PrintScreen" },
                { KeyCode.Break,           "Pause" },
                { KeyCode.Menu,            "ContextMenu" },

                // Digit row (Unity uses Alpha0-9, Input System uses Digit0-9)
                { KeyCode.Alpha0,          "Digit0" },
                { KeyCode.Alpha1,          "Digit1" },
                { KeyCode.Alpha2,          "Digit2" },
                { KeyCode.Alpha3,          "Digit3" },
                { KeyCode.Alpha4,          "Digit4" },
                { KeyCode.Alpha5,          "Digit5" },
                { KeyCode.Alpha6,          "Digit6" },
                { KeyCode.Alpha7,          "Digit7" },
                { KeyCode.Alpha8,          "Digit8" },
                { KeyCode.Alpha9,          "Digit9" },

                // Punctuation
                { KeyCode.Exclaim,         "Digit1" },
                { KeyCode.Hash,            "Digit3" },
                { KeyCode.Dollar,          "Digit4" },
                { KeyCode.Ampersand,       "Digit7" },
                { KeyCode.LeftParen,       "Digit9" },
                { KeyCode.RightParen,      "Digit0" },
                { KeyCode.Asterisk,        "Digit8" },
                { KeyCode.Plus,            "Equals" },
                { KeyCode.Less,            "Comma" },
                { KeyCode.Greater,         "Period" },
                { KeyCode.Quote,           "Quote" },
                { KeyCode.Semicolon,       "Semicolon" },
                { KeyCode.Colon,           "Semicolon" },
                { KeyCode.Comma,           "Comma" },
                { KeyCode.Equals,          "Equals" },
                { KeyCode.Minus,           "Minus" },
                { KeyCode.Period,          "Period" },
                { KeyCode.Slash,           "Slash" },
                { KeyCode.Question,        "Slash" },
                { KeyCode.LeftBracket,     "LeftBracket" },
                { KeyCode.Backslash,       "Backslash" },
                { KeyCode.RightBracket,    "RightBracket" },
                { KeyCode.Caret,           "Digit6" },
                { KeyCode.Underscore,      "Minus" },
                { KeyCode.BackQuote,       "Backquote" },
                { KeyCode.At,              "Digit2" },

                // Keypad (Unity Keypad0-9 → Input System Numpad0-9)
                { KeyCode.Keypad0,         "Numpad0" },
                { KeyCode.Keypad1,         "Numpad1" },
                { KeyCode.Keypad2,         "Numpad2" },
                { KeyCode.Keypad3,         "Numpad3" },
                { KeyCode.Keypad4,         "Numpad4" },
                { KeyCode.Keypad5,         "Numpad5" },
                { KeyCode.Keypad6,         "Numpad6" },
                { KeyCode.Keypad7,         "Numpad7" },
                { KeyCode.Keypad8,         "Numpad8" },
                { KeyCode.Keypad9,         "Numpad9" },
                { KeyCode.KeypadPeriod,    "NumpadPeriod" },
                { KeyCode.KeypadDivide,    "NumpadDivide" },
                { KeyCode.KeypadMultiply,  "NumpadMultiply" },
                { KeyCode.KeypadMinus,     "NumpadMinus" },
                { KeyCode.KeypadPlus,      "NumpadPlus" },
                { KeyCode.KeypadEnter,     "NumpadEnter" },
                { KeyCode.KeypadEquals,    "NumpadEquals" },

                // Modifiers
                { KeyCode.LeftShift,       "LeftShift" },
                { KeyCode.RightShift,      "RightShift" },
                { KeyCode.LeftControl,     "LeftCtrl" },
                { KeyCode.RightControl,    "RightCtrl" },
                { KeyCode.LeftAlt,         "LeftAlt" },
                { KeyCode.RightAlt,        "RightAlt" },
                { KeyCode.LeftCommand,     "LeftMeta" },
                { KeyCode.LeftWindows,     "LeftMeta" },
                { KeyCode.RightCommand,    "RightMeta" },
                { KeyCode.RightWindows,    "RightMeta" },
                { KeyCode.Help,            "Help" },
            };
        }
    }

    /// <summary>
    /// Unloads unused assets after a scene change, but only once the game state reads as idle. Each
    /// game object it inspects is reached through reflection handles resolved in Initialize. Any
    /// handle that is missing, or any read that fails, makes that check stop blocking; the level
    /// check alone returns true in that case.
    /// </summary>
    public sealed class MemoryOptimizer : MonoBehaviour
    {
        private ManualLogSource _log;
        private OptimizerConfig _config;

        /// <summary>
        /// Handle of the single pending routine, or null when none is pending. Every exit path of
        /// ScheduleRoutine clears it, so a finished routine leaves no stale handle for
        /// CancelSchedule.
        /// </summary>
        private Coroutine _scheduleCoroutine;
        private bool _enabled = true;
        /// <summary>
        /// Negative infinity means no unload has finished yet, so the first cooldown check passes
        /// without subtraction.
        /// </summary>
        private double _lastUnloadTime = double.NegativeInfinity;

        /// <summary>
        /// Twelve retries at five seconds give up to sixty extra seconds after the initial delay
        /// before the routine gives up.
        /// </summary>
        private const int MaxSafetyRetries = 12;
        private const float SafetyRetryIntervalSeconds = 5f;

        // Reflection caches (resolved once in Initialize)
        private MethodInfo _enemyGetNearestMethod;   // SemiFunc.EnemyGetNearest
        private Type _physGrabberType;               // PhysGrabber
        private FieldInfo _physGrabberInstanceField; // PhysGrabber.instance
        private FieldInfo _physGrabberGrabbedField;  // PhysGrabber.grabbed
        /// <summary>
        /// These may stay null when a type or field is not found. The checks that use them then
        /// report "not active" instead of blocking.
        /// </summary>
        private FieldInfo _roundDirectorInstanceField;
        private FieldInfo _roundDirectorExtractionActiveField;
        private Type _loadingUiType;
        private FieldInfo _loadingUiInstanceField;

        /// <summary>
        /// UnloadCount rises only when an unload operation completes. SkippedCount rises only when
        /// the safety checks still fail after all retries. Cooldown skips change neither counter.
        /// </summary>
        public int UnloadCount { get; private set; }
        public int SkippedCount { get; private set; }

        // -----------------------------------------------------------------
        //  Setup
        // -----------------------------------------------------------------

        internal void Initialize(ManualLogSource log, OptimizerConfig config)
        {
            // Reflection is resolved once, here. The gates later only read the cached handles,
            // except for the SemiFunc lookups made on each check.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            ResolveReflection();
            _log.LogInfo("[Memory] MemoryOptimizer initialized.");
        }

        /// <summary>
        /// Disabling stops a pending routine. Enabling does not start one; the next ScheduleUnload
        /// call does.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            if (!enabled) CancelSchedule();
        }

        // -----------------------------------------------------------------
        //  Scheduling
        // -----------------------------------------------------------------

        /// <summary>
        /// Schedules a cooldown-gated, safety-checked Resources.UnloadUnusedAssets call.
        /// </summary>
        public void ScheduleUnload(string sceneName)
        {
            // Returns without effect before Initialize, because _config is still null.
            if (!_enabled || _config == null || !_config.EnableUnloadUnusedAssets.Value) return;

            // A coroutine cannot be started on an inactive or disabled behaviour, so the request
            // is dropped.
            if (!isActiveAndEnabled) return;

            double remaining;
            // With the 30 s minimum cooldown and a last unload at 100 s, a call at 115 s logs 15 s
            // left and starts nothing.
            if (!IsCooldownElapsed(out remaining))
            {
                if (_config.VerboseLogging.Value)
                    _log.LogInfo("[Memory] Unload skipped for '" + sceneName + "': cooldown, " + remaining.ToString("0") + " s left.");
                return;
            }

            // A new level superseding the old one cancels any still-pending unload.
            CancelSchedule();
            _scheduleCoroutine = StartCoroutine(ScheduleRoutine(sceneName));
        }

        public void CancelSchedule()
        {
            if (_scheduleCoroutine == null) return;
            try { StopCoroutine(_scheduleCoroutine); }
            catch { }
            _scheduleCoroutine = null;
        }

        /// <summary>
        /// Timeline: wait for the delay, then poll the safety checks every five seconds up to
        /// twelve times, then check once more, then re-test the cooldown, then unload and await
        /// completion.
        /// </summary>
        private IEnumerator ScheduleRoutine(string sceneName)
        {
            // The delay is clamped to at least three seconds. A configured 1 becomes 3.
            float delay = Mathf.Max(3f, _config.UnloadUnusedAssetsDelaySeconds.Value);
            // Realtime waits are not affected by Time.timeScale, so a paused or slowed game still
            // advances the schedule.
            yield return new WaitForSecondsRealtime(delay);

            int retries = 0;
            string skipReason = null;
            while (retries < MaxSafetyRetries)
            {
                // Disabling the optimizer or the config option during a wait ends the routine here
                // without counting a skip.
                if (!_enabled || !_config.EnableUnloadUnusedAssets.Value) { _scheduleCoroutine = null; yield break; }
                if (IsSafeToUnload(out skipReason)) break;
                retries++;
                yield return new WaitForSecondsRealtime(SafetyRetryIntervalSeconds);
            }

            // Also reached when the loop breaks on success, in which case the checks simply run
            // again. After twelve failures this is the thirteenth check, sixty seconds past the
            // delay. If it fails, the unload is abandoned until the next ScheduleUnload.
            if (!IsSafeToUnload(out skipReason))
            {
                SkippedCount++;
                _log.LogInfo("[Memory] Unload skipped for '" + sceneName + "': " + skipReason + ". Will retry on the next scene load.");
                _scheduleCoroutine = null;
                yield break;
            }

            double remaining;
            // The cooldown is tested again just before unloading, against the current
            // _lastUnloadTime.
            if (!IsCooldownElapsed(out remaining)) { _scheduleCoroutine = null; yield break; }

            float startedAt = Time.realtimeSinceStartup;
            AsyncOperation op = null;
            // A failure to start leaves op null. Neither counter nor the cooldown changes, so the
            // next scene may try again at once.
            try { op = Resources.UnloadUnusedAssets(); }
            catch (Exception ex) { _log.LogWarning("[Memory] UnloadUnusedAssets could not be started: " + ex.Message); }

            if (op != null)
            {
                // Counting and the cooldown start only after the operation completes, so the
                // cooldown is measured from the end of the previous unload.
                yield return op; // waits for the deferred work to complete
                UnloadCount++;
                _lastUnloadTime = Time.realtimeSinceStartupAsDouble;
                _log.LogInfo("[Memory] UnloadUnusedAssets finished for '" + sceneName + "' in "
                    + (Time.realtimeSinceStartup - startedAt).ToString("0.0") + " s.");
            }

            _scheduleCoroutine = null;
        }

        // -----------------------------------------------------------------
        //  Gating
        // -----------------------------------------------------------------

        private bool IsCooldownElapsed(out double remainingSeconds)
        {
            // Configured values below 30 are raised to 30. With a cooldown of 30, a last unload at
            // 200 s and the current time at 240 s, remaining is -10 and the check passes.
            double cooldown = Mathf.Max(30f, _config.UnloadUnusedAssetsCooldownSeconds.Value);
            if (double.IsNegativeInfinity(_lastUnloadTime))
            {
                remainingSeconds = 0d;
                return true;
            }

            double elapsed = Time.realtimeSinceStartupAsDouble - _lastUnloadTime;
            remainingSeconds = cooldown - elapsed;
            return remainingSeconds <= 0d;
        }

        /// <summary>
        /// The gates run in a fixed order, and the first one that fails supplies the reason that
        /// gets logged.
        /// </summary>
        private bool IsSafeToUnload(out string reason)
        {
            reason = null;

            if (IsLoadingScreenActive())
            {
                reason = "the loading screen is still active";
                return false;
            }

            if (!IsGameplayLevel())
            {
                reason = "not inside a gameplay level";
                return false;
            }

            if (IsMultiplayer() && !_config.UnloadUnusedAssetsInMultiplayer.Value)
            {
                reason = "multiplayer is disabled in the config";
                return false;
            }

            if (_config.UnloadUnusedAssetsRequireNoHeldItem.Value && IsLocalPlayerHolding())
            {
                reason = "the local player is carrying an item";
                return false;
            }

            // A radius of zero or less turns the enemy check off entirely.
            float radius = _config.UnloadUnusedAssetsCombatRadius.Value;
            if (radius > 0f && IsEnemyNear(radius))
            {
                reason = "an enemy is within " + radius.ToString("0") + " m";
                return false;
            }

            if (IsExtractionActive())
            {
                reason = "an extraction point is active";
                return false;
            }

            return true;
        }

        private bool IsLoadingScreenActive()
        {
            try
            {
                // The loading screen counts as active only when its static instance exists and its
                // GameObject is active in the hierarchy. A failed read counts as not loading.
                Component loadingUi = _loadingUiInstanceField?.GetValue(null) as Component;
                if (loadingUi != null && loadingUi.gameObject.activeInHierarchy)
                    return true;
            }
            catch { }
            return false;
        }

        private bool IsGameplayLevel()
        {
            try
            {
                // SemiFunc is looked up on each call. A missing type or a thrown exception lets
                // this gate pass, so that it cannot block unloads on its own.
                Type semiFunc = ReflectionUtil.FindType("SemiFunc", "Assembly-CSharp");
                if (semiFunc == null) return true; // can't tell; don't block on this gate alone
                return InvokeBool(semiFunc, "RunIsLevel")
                    || InvokeBool(semiFunc, "RunIsShop")
                    || InvokeBool(semiFunc, "RunIsArena");
            }
            catch { return true; }
        }

        /// <summary>
        /// Only a static, parameterless method returning bool is invoked. A missing method, a wrong
        /// signature or an exception all count as false.
        /// </summary>
        private static bool InvokeBool(Type type, string methodName)
        {
            try
            {
                MethodInfo method = ReflectionUtil.FindMethod(type, methodName, true, Type.EmptyTypes);
                if (method != null && method.ReturnType == typeof(bool))
                {
                    object result = method.Invoke(null, null);
                    return result is bool b && b;
                }
            }
            catch { }
            return false;
        }

        private bool IsMultiplayer()
        {
            // Any lookup or invoke failure counts as single player, so the multiplayer gate then
            // never blocks.
            try
            {
                Type semiFunc = ReflectionUtil.FindType("SemiFunc", "Assembly-CSharp");
                MethodInfo method = ReflectionUtil.FindMethod(semiFunc, "IsMultiplayer", true, Type.EmptyTypes);
                if (method != null && method.ReturnType == typeof(bool))
                    return (bool)method.Invoke(null, null);
            }
            catch { }
            return false;
        }

        private bool IsLocalPlayerHolding()
        {
            try
            {
                // The grabbed field is read from the static PhysGrabber instance. A missing
                // instance, a missing field or a non-bool value counts as not holding.
                object grabber = _physGrabberInstanceField?.GetValue(null);
                if (grabber == null || _physGrabberGrabbedField == null) return false;
                object grabbedValue = _physGrabberGrabbedField.GetValue(grabber);
                return grabbedValue is bool b && b;
            }
            catch { return false; }
        }

        private bool IsEnemyNear(float radius)
        {
            try
            {
                // EnemyGetNearest is called with the player position, the radius and false. Any
                // non-null return counts as an enemy in range.
                Transform playerTransform = GetLocalPlayerTransform();
                if (playerTransform == null || _enemyGetNearestMethod == null) return false;
                object result = _enemyGetNearestMethod.Invoke(null, new object[] { playerTransform.position, radius, false });
                return result != null;
            }
            catch { return false; }
        }

        private bool IsExtractionActive()
        {
            try
            {
                object roundDirector = _roundDirectorInstanceField?.GetValue(null);
                if (roundDirector == null || _roundDirectorExtractionActiveField == null) return false;
                object value = _roundDirectorExtractionActiveField.GetValue(roundDirector);
                return value is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the PhysGrabber instance's transform as the player position, and falls back to the
        /// main camera. Returns null when neither exists, which makes the enemy gate pass.
        /// </summary>
        private Transform GetLocalPlayerTransform()
        {
            try
            {
                Component grabber = _physGrabberInstanceField?.GetValue(null) as Component;
                if (grabber != null) return grabber.transform;
            }
            catch { }

            Camera main = Camera.main;
            return main != null ? main.transform : null;
        }

        // -----------------------------------------------------------------
        //  Reflection (resolved once)
        // -----------------------------------------------------------------

        private void ResolveReflection()
        {
            // Each lookup can yield null when the type or member is absent. The gate methods treat
            // a null handle as "condition not present".
            Type semiFunc = ReflectionUtil.FindType("SemiFunc", "Assembly-CSharp");
            _enemyGetNearestMethod = ReflectionUtil.FindMethod(semiFunc, "EnemyGetNearest", true,
                typeof(Vector3), typeof(float), typeof(bool));

            _physGrabberType = ReflectionUtil.FindType("PhysGrabber", "Assembly-CSharp");
            _physGrabberInstanceField = ReflectionUtil.FindField(_physGrabberType, "instance", true);
            _physGrabberGrabbedField = ReflectionUtil.FindField(_physGrabberType, "grabbed", false);

            Type roundDirectorType = ReflectionUtil.FindType("RoundDirector", "Assembly-CSharp");
            _roundDirectorInstanceField = ReflectionUtil.FindField(roundDirectorType, "instance", true);
            _roundDirectorExtractionActiveField = ReflectionUtil.FindField(roundDirectorType, "extractionPointActive", false);

            _loadingUiType = ReflectionUtil.FindType("LoadingUI", "Assembly-CSharp");
            _loadingUiInstanceField = ReflectionUtil.FindField(_loadingUiType, "instance", true);
        }

        /// <summary>
        /// Stopping here keeps a routine from outliving the component's enabled or existing state,
        /// and clears the handle.
        /// </summary>
        private void OnDisable() => CancelSchedule();
        private void OnDestroy() => CancelSchedule();
    }
}
