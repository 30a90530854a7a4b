/*
 * Switches an aggressive performance mode on and off and drives the graphics, scene-object,
 * animator-distance, memory and hotkey helpers from Unity callbacks and coroutines. The config
 * Enabled entry is the one switch: the hotkey only flips that value, and the SettingChanged
 * handler passes it to SetAggressiveMode, which enables or disables every helper. While the mode
 * is on, other setting changes are only marked dirty, and Update re-applies them no more than once
 * per 0.5 seconds of real time. Scene loads, a periodic quality loop and a one-shot summary log
 * each run as coroutines whose handles are kept in fields, so they can be stopped, replaced or
 * cleaned up on shutdown.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOOptimizer;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("REPO.exe")]
[BepInDependency(RepoConfigGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid    = "com.evnonix.repooptimizer";
    public const string PluginName    = "R.E.P.O. Performance Optimizer";
    public const string PluginVersion = "1.2.1";
    public const string RepoConfigGuid = "nickklmao.repoconfig";

    /// <summary>
    /// Set in Awake and cleared at the end of OnDestroy, so it is null before load and after
    /// teardown.
    /// </summary>
    internal static Plugin Instance { get; private set; }

    private Harmony             _harmony;
    private OptimizerConfig     _config;
    private GraphicsOptimizer   _graphics;
    private SceneObjectOptimizer _sceneObjects;
    private DistanceCpuOptimizer _cpu;
    private MemoryOptimizer     _memory;
    private HotkeyService       _hotkey;

    /// <summary>
    /// Runtime state of the mode, compared against the config value in SetAggressiveMode so that
    /// repeated or unchanged events do nothing.
    /// </summary>
    private bool     _aggressiveMode;
    /// <summary>
    /// Guards against queuing several toggles from repeated key presses before the deferred toggle
    /// coroutine has run.
    /// </summary>
    private bool     _toggleQueued;
    private bool     _settingsDirty;
    /// <summary>
    /// Real-time earliest moment for the next live re-apply; pushed 0.5 s ahead after each
    /// re-apply.
    /// </summary>
    private float    _nextLiveApplyTime;
    /// <summary>
    /// Each coroutine handle is null when not running; every routine clears its own field when it
    /// ends so a new one can be started.
    /// </summary>
    private Coroutine _sceneApplyCoroutine;
    private Coroutine _summaryCoroutine;
    private Coroutine _reapplyCoroutine;
    private Coroutine _volumeScanCoroutine;

    private ManualLogSource Log => Logger;

    private void Awake()
    {
        Instance = this;
        _config  = new OptimizerConfig(Config);
        Config.SettingChanged += OnConfigSettingChanged;

        _harmony = new Harmony(PluginGuid);
        _graphics = new GraphicsOptimizer(Log, _config, _harmony);

        _sceneObjects = gameObject.AddComponent<SceneObjectOptimizer>();
        _sceneObjects.Initialize(Log, _config);

        _cpu = gameObject.AddComponent<DistanceCpuOptimizer>();
        _cpu.Initialize(Log, _config);

        _memory = gameObject.AddComponent<MemoryOptimizer>();
        _memory.Initialize(Log, _config);

        _hotkey = new HotkeyService(Log, _config.ToggleHotkey);

        SceneManager.sceneLoaded += OnSceneLoaded;

        // The mode flag is set directly rather than through SetAggressiveMode, so the full enable
        // does not run inside Awake but one frame later in InitialApplyRoutine.
        _aggressiveMode = _config.Enabled.Value;
        _graphics.IsEnabled = _aggressiveMode;
        _memory.SetEnabled(_aggressiveMode);

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Aggressive mode: {(_aggressiveMode ? "ON" : "OFF")}.");
        StartCoroutine(InitialApplyRoutine());
    }

    private IEnumerator Start()
    {
        // Defers the input fallback by one frame after Awake; the null check covers a hotkey
        // service that was never created.
        yield return null; // wait for all BepInEx plugins to finish Awake
        _hotkey?.TryInitializeInputSystemFallback();
    }

    private IEnumerator InitialApplyRoutine()
    {
        yield return null;
        // Calls EnableAggressiveMode directly because _aggressiveMode is already true from Awake,
        // and SetAggressiveMode would return early on an unchanged value.
        if (_aggressiveMode)
            EnableAggressiveMode();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        string sceneName = scene.name;
        if (_aggressiveMode)
        {
            // Cancels a still-pending apply so that loads in quick succession only apply settings
            // once, for the latest scene.
            if (_sceneApplyCoroutine != null) StopCoroutine(_sceneApplyCoroutine);
            _sceneApplyCoroutine = StartCoroutine(ApplyAfterSceneLoad(sceneName));
        }
        // Memory unload is scheduled on every scene load, whether or not aggressive mode is on.
        _memory.ScheduleUnload(sceneName);
    }

    private IEnumerator ApplyAfterSceneLoad(string sceneName)
    {
        yield return null;
        // Re-checks the mode after the one-frame wait, since it may have been switched off in
        // between; the handle is cleared on this exit too.
        if (!_aggressiveMode) { _sceneApplyCoroutine = null; yield break; }

        try
        {
            _graphics.ApplySettings();
            RestartVolumeScan();
            _sceneObjects.OnSceneLoaded();
            _cpu.OnSceneLoaded();
            _hotkey?.TryInitializeInputSystemFallback();
            Log.LogInfo($"[Scene] '{sceneName}' global settings applied; scene scan started.");
            StartSummaryLog();
        }
        catch (System.Exception ex)
        {
            Log.LogError($"[Scene] Failed to apply scene optimization: {ex}");
        }

        // Reached after both success and a caught failure, so a failed apply does not leave a
        // stale handle.
        _sceneApplyCoroutine = null;
    }

    private void Update()
    {
        // Throttle example: a change at t=10.0 applies at once and sets the next slot to 10.5; a
        // further change at 10.2 stays dirty until the first Update at or after 10.5.
        if (_aggressiveMode && _settingsDirty && Time.realtimeSinceStartup >= _nextLiveApplyTime)
        {
            _settingsDirty     = false;
            _nextLiveApplyTime = Time.realtimeSinceStartup + 0.5f;
            ReapplyLiveSettings();
        }

        // The toggle is deferred one frame and runs only once per queued press; it flips the
        // config entry, which raises SettingChanged and so reaches SetAggressiveMode.
        if (_hotkey != null && !_toggleQueued && _hotkey.WasPressed())
        {
            _toggleQueued = true;
            StartCoroutine(ProcessToggleNextFrame());
        }
    }

    private IEnumerator ProcessToggleNextFrame()
    {
        yield return null;
        _toggleQueued = false;
        ToggleAggressiveMode();
    }

    private void ToggleAggressiveMode()
    {
        // Toggling writes the config value instead of calling SetAggressiveMode, so the stored
        // setting and the running mode stay in step.
        if (_config?.Enabled is not null)
            _config.Enabled.Value = !_config.Enabled.Value;
    }

    private void SetAggressiveMode(bool enabled)
    {
        if (enabled == _aggressiveMode) return;
        if (enabled)
        {
            EnableAggressiveMode();
            Log.LogInfo("[Config] Aggressive mode ON.");
        }
        else
        {
            DisableAggressiveMode();
            Log.LogInfo("[Config] Aggressive mode OFF. Original settings restored.");
        }
    }

    private void OnConfigSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if (e?.ChangedSetting is null) return;
        // A change to Enabled is acted on immediately; any other change is only marked dirty, and
        // only while the mode is on, because enabling applies everything anyway.
        if (e.ChangedSetting == _config.Enabled) { SetAggressiveMode(_config.Enabled.Value); return; }
        if (_aggressiveMode) _settingsDirty = true;
    }

    private void ReapplyLiveSettings()
    {
        try
        {
            _graphics.ApplySettings();
            RestartVolumeScan();       // renderScale/MSAA/effect toggles may have changed
            // Scene objects are re-processed only if their scan is already running, so a live
            // change does not start scanning on its own.
            if (_sceneObjects != null && _sceneObjects.IsRunning)
                _sceneObjects.OnSceneLoaded();
            _cpu.RefreshSettings();
            Log.LogInfo("[Config] Settings changed; optimizer re-applied live.");
        }
        catch (System.Exception ex)
        {
            Log.LogWarning($"[Config] Live re-apply failed: {ex.Message}");
        }
    }

    private void EnableAggressiveMode()
    {
        // The flag is set before anything starts, because ReapplyQualityLoop and the summary
        // routine loop only while it is true.
        _aggressiveMode = true;
        try
        {
            _graphics.IsEnabled = true;
            _graphics.ApplySettings();
            RestartVolumeScan();
            _sceneObjects.StartScanning(true);
            _cpu.StartScanning();
            _memory.SetEnabled(true);

            // Only one quality loop is kept; a second enable does not start a duplicate.
            if (_reapplyCoroutine == null)
                _reapplyCoroutine = StartCoroutine(ReapplyQualityLoop());

            Log.LogInfo("[Optimizer] Aggressive mode ON; applying settings and scanning the scene...");
            StartSummaryLog();
        }
        catch (System.Exception ex)
        {
            Log.LogError($"[Optimizer] Failed to enable aggressive mode: {ex}");
        }
    }

    private void DisableAggressiveMode()
    {
        // The flag is cleared first so loops see it, then coroutines are stopped before restoring,
        // so nothing re-applies optimized settings after the restore.
        _aggressiveMode = false;
        try
        {
            StopManagedCoroutines();
            _sceneObjects.StopScanning();
            _sceneObjects.RestoreAll();
            _cpu.StopScanning();
            _cpu.RestoreAll();
            _memory.SetEnabled(false);
            // The graphics optimizer is marked disabled before its Restore call, and graphics is
            // restored last, after scene objects, animators and memory.
            _graphics.IsEnabled = false;
            _graphics.Restore();
            Log.LogInfo("[Optimizer] Restored QualitySettings, post-processing, animators and scene objects.");
        }
        catch (System.Exception ex)
        {
            Log.LogError($"[Optimizer] Failed to restore original settings: {ex}");
        }
    }

    private void StopManagedCoroutines()
    {
        if (_sceneApplyCoroutine != null) { StopCoroutine(_sceneApplyCoroutine); _sceneApplyCoroutine = null; }
        if (_summaryCoroutine    != null) { StopCoroutine(_summaryCoroutine);    _summaryCoroutine    = null; }
        if (_reapplyCoroutine    != null) { StopCoroutine(_reapplyCoroutine);    _reapplyCoroutine    = null; }
        StopVolumeScan();
    }

    private void RestartVolumeScan()
    {
        StopVolumeScan();
        _volumeScanCoroutine = StartCoroutine(VolumeScanRoutine());
    }

    private void StopVolumeScan()
    {
        if (_volumeScanCoroutine != null)
        {
            // Any error while stopping is ignored, and the handle is dropped either way.
            try { StopCoroutine(_volumeScanCoroutine); } catch { }
            _volumeScanCoroutine = null;
        }
    }

    // Time-sliced volume/effect scan.
    private IEnumerator VolumeScanRoutine()
    {
        // Runs the graphics optimizer's time-sliced scan as a nested coroutine; the handle is
        // cleared only when that scan completes.
        yield return _graphics.ScanVolumesTimeSliced();
        _volumeScanCoroutine = null;
    }

    private void StartSummaryLog()
    {
        if (_summaryCoroutine != null) StopCoroutine(_summaryCoroutine);
        _summaryCoroutine = StartCoroutine(LogSummaryAfterFirstScan());
    }

    private IEnumerator LogSummaryAfterFirstScan()
    {
        // Waits until the scene-object scan generation changes, the mode turns off, or 10 s of
        // real time pass; for example, started at t=3 with no new scan, it logs at t=13.
        int generation = _sceneObjects.ScanGeneration;
        float deadline = Time.realtimeSinceStartup + 10f;
        while (_aggressiveMode && _sceneObjects.ScanGeneration == generation && Time.realtimeSinceStartup < deadline)
            yield return null;

        // No summary is logged if the mode was switched off while waiting.
        if (_aggressiveMode)
        {
            Log.LogInfo(
                $"[Optimizer] Summary: URP asset={(_graphics.LastUrpFound ? "found" : "none")}, " +
                $"renderScale={(_graphics.LastRenderScaleApplied ? _config.RenderScale.Value.ToString("0.00") : "n/a")}, " +
                $"MSAA={(_graphics.LastMsaaApplied ? "off" : "n/a")}, " +
                $"volumes={_graphics.LastVolumesScanned}, post-FX disabled={_graphics.LastEffectsDisabled}, " +
                $"lights={_sceneObjects.TotalLightsChanged}/{_sceneObjects.TotalLightsProcessed}, " +
                $"particles={_sceneObjects.TotalParticlesChanged}/{_sceneObjects.TotalParticlesProcessed}, " +
                $"cameras HDR off={_sceneObjects.LastNewCameras}, " +
                $"animators={_cpu.TotalCulled}/{_cpu.TotalTracked} culled, " +
                $"unloads={_memory.UnloadCount}.");
        }
        _summaryCoroutine = null;
    }

    private IEnumerator ReapplyQualityLoop()
    {
        while (_aggressiveMode)
        {
            if (_config.ReapplyQualitySettings.Value)
            {
                try { _graphics.ApplySettings(); }
                catch (System.Exception ex) { Log.LogWarning($"[Optimizer] QualitySettings reapply failed: {ex.Message}"); }
            }
            // The interval is floored at 2 s: a setting of 0.5 waits 2 s, a setting of 5 waits 5
            // s.
            float interval = Mathf.Max(2f, _config.ReapplyIntervalSeconds.Value);
            yield return new WaitForSeconds(interval);
        }
        _reapplyCoroutine = null;
    }

    /// <summary>
    /// Unsubscribes first so no config or scene callbacks arrive during teardown, restores each
    /// helper that exists, and removes Harmony patches last.
    /// </summary>
    private void OnDestroy()
    {
        try
        {
            Config.SettingChanged  -= OnConfigSettingChanged;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            StopManagedCoroutines();

            if (_sceneObjects != null)
            {
                _sceneObjects.StopScanning();
                _sceneObjects.RestoreAll();
                Destroy(_sceneObjects);
            }
            if (_cpu != null)
            {
                _cpu.StopScanning();
                _cpu.RestoreAll();
                Destroy(_cpu);
            }
            if (_memory != null)
            {
                _memory.SetEnabled(false);
                Destroy(_memory);
            }
            if (_graphics != null)
            {
                _graphics.IsEnabled = false;
                _graphics.Restore();
            }
            _harmony?.UnpatchSelf();
        }
        catch (System.Exception ex)
        {
            Logger.LogError($"[Optimizer] Cleanup failed: {ex}");
        }
        // Cleared even when cleanup threw, since it sits outside the try block.
        Instance = null;
    }
}
