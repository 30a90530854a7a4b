/*
 * Lowers the cost of the scene's lights, particle systems and cameras without disabling any of
 * them. StartScanning launches one coroutine that repeatedly passes over the active objects in
 * time-sliced batches and handles each object once: it records the original values by instance ID
 * and then applies the configured shadow, render mode, particle and HDR settings. Every pass ends
 * by raising ScanGeneration and waiting ScanIntervalSeconds, so objects spawned later are picked
 * up by the next pass. Scene loads, disabling and destruction all go through RestoreAll to write
 * the recorded values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOOptimizer
{
    /// <summary>
    /// Scene object optimizer.
    ///
    /// Disables real-time light shadows, forces vertex lighting (keeping the
    /// player flashlight on a per-pixel mode), caps particle counts, turns off
    /// particle collisions and triggers, and optionally disables camera HDR.
    /// </summary>
    public sealed class SceneObjectOptimizer : MonoBehaviour
    {
        // ------------------------------------------------------------------
        //  State
        // ------------------------------------------------------------------
        private sealed class LightState
        {
            /// <summary>
            /// Unity's overloaded null check turns true once the light is destroyed, which is how
            /// RestoreAll skips lights that no longer exist.
            /// </summary>
            public Light Light;
            public LightShadows OriginalShadows;
            public LightRenderMode OriginalRenderMode;
        }

        private sealed class ParticleState
        {
            public ParticleSystem System;
            public int OriginalMaxParticles;
            public bool OriginalCollision;
            public bool OriginalTrigger;
        }

        private sealed class CameraState
        {
            public Camera Camera;
            public bool OriginalAllowHdr;
        }

        /// <summary>
        /// Counts for a single pass, used for the verbose log line and LastNewCameras.
        /// </summary>
        private sealed class PassCounts
        {
            public int Lights;
            public int LightsChanged;
            public int Particles;
            public int ParticlesChanged;
            public int CamerasChanged;
        }

        /// <summary>
        /// Keyed by GetInstanceID. An entry is created before anything is changed, so the values it
        /// holds are always the ones the object had before this class touched it, and an object
        /// already in a dictionary is skipped by later passes.
        /// </summary>
        private readonly Dictionary<int, LightState> _lights = new Dictionary<int, LightState>();
        private readonly Dictionary<int, ParticleState> _particles = new Dictionary<int, ParticleState>();
        private readonly Dictionary<int, CameraState> _cameras = new Dictionary<int, CameraState>();

        private ManualLogSource _log;
        private OptimizerConfig _config;
        private Coroutine _scanCoroutine;

        /// <summary>
        /// Set by StartScanning and cleared by StopScanning; the scan coroutine polls it and exits
        /// on its own once it is false.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Raised by one at the end of every completed pass; Plugin's summary log waits for it to
        /// change. It is never reset, so a waiting reader always sees a new value.
        /// </summary>
        public int ScanGeneration { get; private set; }

        // Running totals; StartScanning(true) sets them back to 0, scene loads keep adding to them.
        public int TotalLightsProcessed { get; private set; }
        public int TotalLightsChanged { get; private set; }
        public int TotalParticlesProcessed { get; private set; }
        public int TotalParticlesChanged { get; private set; }

        /// <summary>
        /// Number of cameras whose HDR this class switched off in the latest completed pass.
        /// </summary>
        public int LastNewCameras { get; private set; }

        // ------------------------------------------------------------------
        //  Init
        // ------------------------------------------------------------------
        internal void Initialize(ManualLogSource log, OptimizerConfig config)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log.LogInfo("[Objects] SceneObjectOptimizer initialized.");
        }

        public void StartScanning(bool resetCounters)
        {
            // Coroutines cannot start on an inactive or disabled behaviour, so the call is ignored
            // there and IsRunning keeps its previous value.
            if (!isActiveAndEnabled) return;
            // Stopping first prevents two scan coroutines from running after a repeated call.
            StopScanning();
            if (resetCounters)
            {
                TotalLightsProcessed = 0;
                TotalLightsChanged = 0;
                TotalParticlesProcessed = 0;
                TotalParticlesChanged = 0;
                LastNewCameras = 0;
            }
            IsRunning = true;
            _scanCoroutine = StartCoroutine(ScanRoutine());
        }

        public void StopScanning()
        {
            IsRunning = false;
            if (_scanCoroutine != null)
            {
                StopCoroutine(_scanCoroutine);
                _scanCoroutine = null;
            }
        }

        /// <summary>
        /// Restores the previous scene's objects and, if scanning was on, starts over. Plugin also
        /// calls this after a live settings change, so the new values are applied from the
        /// originals.
        /// </summary>
        public void OnSceneLoaded()
        {
            // Read before restoring; StartScanning clears IsRunning and sets it again itself.
            bool wasRunning = IsRunning;
            RestoreAll();
            if (wasRunning) StartScanning(false);
        }

        /// <summary>
        /// Writes every recorded original back to the objects that still exist and forgets them
        /// all, so the next pass records fresh originals.
        /// </summary>
        public void RestoreAll()
        {
            foreach (LightState state in _lights.Values)
            {
                if (state.Light == null) continue;
                try
                {
                    state.Light.shadows = state.OriginalShadows;
                    state.Light.renderMode = state.OriginalRenderMode;
                }
                catch
                {
                }
            }

            foreach (ParticleState state in _particles.Values)
            {
                if (state.System == null) continue;
                try
                {
                    // The modules are structs that write through to their system, so the locals
                    // only exist to reach the setters.
                    var main = state.System.main;
                    main.maxParticles = state.OriginalMaxParticles;
                    var collision = state.System.collision;
                    collision.enabled = state.OriginalCollision;
                    var trigger = state.System.trigger;
                    trigger.enabled = state.OriginalTrigger;
                }
                catch
                {
                }
            }

            foreach (CameraState state in _cameras.Values)
            {
                if (state.Camera == null) continue;
                try
                {
                    state.Camera.allowHDR = state.OriginalAllowHdr;
                }
                catch
                {
                }
            }

            _lights.Clear();
            _particles.Clear();
            _cameras.Clear();
        }

        // ------------------------------------------------------------------
        //  Scanning
        // ------------------------------------------------------------------
        private IEnumerator ScanRoutine()
        {
            // StartCoroutine runs the routine synchronously up to its first yield; this wait moves
            // the first pass to the next frame.
            yield return null;

            while (IsRunning)
            {
                // Settings are re-read on every pass; Plugin restarts the scan after a live change,
                // so these only have to be consistent within one pass.
                int batchSize = Mathf.Clamp(_config.ScanBatchSize.Value, 1, 256);
                float batchInterval = Mathf.Max(0f, _config.ScanBatchIntervalSeconds.Value);
                string[] flashlightHints = ParseHints(_config.FlashlightNameHints.Value);

                // One snapshot of all three types, so a single batch counter covers them. Each
                // search gets a frame of its own, as GraphicsOptimizer.ScanVolumesTimeSliced gives
                // its two. A type whose feature is off is not searched for at all.
                var work = new List<Component>();
                if (_config.EnableLightOptimization.Value) work.AddRange(FindAllSafe<Light>());
                yield return null;
                if (_config.EnableParticleOptimization.Value) work.AddRange(FindAllSafe<ParticleSystem>());
                yield return null;
                if (_config.DisableCameraHdr.Value) work.AddRange(FindAllSafe<Camera>());
                yield return null;

                var pass = new PassCounts();
                int processedInBatch = 0;

                for (int i = 0; i < work.Count; i++)
                {
                    // Checked on every iteration so that StopScanning or a disable ends the pass
                    // partway through the snapshot.
                    if (!IsRunning)
                    {
                        _scanCoroutine = null;
                        yield break;
                    }

                    Component component = work[i];
                    // Objects in the snapshot may have been destroyed since it was taken.
                    if (component == null) continue;

                    bool handled;
                    try
                    {
                        handled = Process(component, flashlightHints, pass);
                    }
                    catch (Exception ex)
                    {
                        handled = false;
                        if (_config.VerboseLogging.Value)
                        {
                            _log.LogWarning($"[Objects] Failed to optimize '{component.name}': {ex.Message}");
                        }
                    }

                    // Only newly handled objects count towards a batch, so a later pass over an
                    // unchanged scene runs through the snapshot without pausing.
                    if (handled && ++processedInBatch >= batchSize)
                    {
                        processedInBatch = 0;
                        if (batchInterval > 0f)
                            yield return new WaitForSecondsRealtime(batchInterval);
                        else
                            yield return null;
                    }
                }

                // Set before the generation changes, so the summary reads this pass's count.
                LastNewCameras = pass.CamerasChanged;
                ScanGeneration++;

                if (_config.VerboseLogging.Value)
                {
                    _log.LogInfo(
                        $"[Objects] Pass {ScanGeneration}: lights {pass.LightsChanged}/{pass.Lights} changed, " +
                        $"particles {pass.ParticlesChanged}/{pass.Particles} changed, " +
                        $"cameras HDR off {pass.CamerasChanged}; tracking {_lights.Count + _particles.Count + _cameras.Count} objects.");
                }

                // Realtime waits ignore Time.timeScale; intervals under half a second become 0.5.
                float interval = Mathf.Max(0.5f, _config.ScanIntervalSeconds.Value);
                yield return new WaitForSecondsRealtime(interval);
            }

            _scanCoroutine = null;
        }

        /// <summary>
        /// Returns true when the object was handled for the first time in this call, false when it
        /// was already tracked.
        /// </summary>
        private bool Process(Component component, string[] flashlightHints, PassCounts pass)
        {
            switch (component)
            {
                case Light light:
                    return ProcessLight(light, flashlightHints, pass);
                case ParticleSystem system:
                    return ProcessParticles(system, pass);
                case Camera camera:
                    return ProcessCamera(camera, pass);
                default:
                    return false;
            }
        }

        private bool ProcessLight(Light light, string[] flashlightHints, PassCounts pass)
        {
            int id = light.GetInstanceID();
            if (_lights.ContainsKey(id)) return false;

            // Recorded before any change, so a failed assignment below still restores correctly.
            _lights[id] = new LightState
            {
                Light = light,
                OriginalShadows = light.shadows,
                OriginalRenderMode = light.renderMode,
            };
            pass.Lights++;
            TotalLightsProcessed++;

            bool changed = false;
            if (_config.DisableLightShadows.Value && light.shadows != LightShadows.None)
            {
                light.shadows = LightShadows.None;
                changed = true;
            }

            // The flashlight keeps a per-pixel capable mode, because vertex lighting on a light
            // this close to the walls makes them look blocky. Every other light is only changed
            // when ForceVertexLighting is on.
            bool isFlashlight = _config.PreservePlayerFlashlight.Value && IsFlashlight(light, flashlightHints);
            LightRenderMode? target = null;
            if (isFlashlight)
            {
                target = _config.FlashlightRenderMode.Value == FlashlightRenderModeOption.ForcePixel
                    ? LightRenderMode.ForcePixel
                    : LightRenderMode.Auto;
            }
            else if (_config.ForceVertexLighting.Value)
            {
                target = LightRenderMode.ForceVertex;
            }

            if (target.HasValue && light.renderMode != target.Value)
            {
                light.renderMode = target.Value;
                changed = true;
            }

            if (changed)
            {
                pass.LightsChanged++;
                TotalLightsChanged++;
            }
            return true;
        }

        private bool ProcessParticles(ParticleSystem system, PassCounts pass)
        {
            int id = system.GetInstanceID();
            if (_particles.ContainsKey(id)) return false;

            var main = system.main;
            var collision = system.collision;
            var trigger = system.trigger;
            _particles[id] = new ParticleState
            {
                System = system,
                OriginalMaxParticles = main.maxParticles,
                OriginalCollision = collision.enabled,
                OriginalTrigger = trigger.enabled,
            };
            pass.Particles++;
            TotalParticlesProcessed++;

            bool changed = false;
            // The cap only ever lowers the limit: with a cap of 25, a system allowing 1000 drops to
            // 25, while one allowing 10 stays at 10.
            int cap = Math.Max(0, _config.MaxParticles.Value);
            if (main.maxParticles > cap)
            {
                main.maxParticles = cap;
                changed = true;
            }
            if (_config.DisableParticleCollisions.Value && collision.enabled)
            {
                collision.enabled = false;
                changed = true;
            }
            if (_config.DisableParticleTriggers.Value && trigger.enabled)
            {
                trigger.enabled = false;
                changed = true;
            }

            if (changed)
            {
                pass.ParticlesChanged++;
                TotalParticlesChanged++;
            }
            return true;
        }

        private bool ProcessCamera(Camera camera, PassCounts pass)
        {
            int id = camera.GetInstanceID();
            if (_cameras.ContainsKey(id)) return false;

            _cameras[id] = new CameraState { Camera = camera, OriginalAllowHdr = camera.allowHDR };
            // Cameras that already have HDR off are tracked but not counted as switched.
            if (camera.allowHDR)
            {
                camera.allowHDR = false;
                pass.CamerasChanged++;
            }
            return true;
        }

        // ------------------------------------------------------------------
        //  Flashlight detection
        // ------------------------------------------------------------------
        private static bool IsFlashlight(Light light, string[] hints)
        {
            if (hints.Length == 0) return false;
            // The light's own GameObject and every parent are checked, so a light named "Spot"
            // under "PlayerFlashlight" still matches the fragment "flashlight".
            for (Transform t = light.transform; t != null; t = t.parent)
            {
                string objectName = t.name;
                if (string.IsNullOrEmpty(objectName)) continue;
                for (int i = 0; i < hints.Length; i++)
                {
                    if (objectName.IndexOf(hints[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        private static string[] ParseHints(string value)
        {
            // Example: " Flashlight, ,torch " becomes ["Flashlight", "torch"]; matching ignores
            // case, so the spelling in the config does not matter.
            if (string.IsNullOrEmpty(value)) return Array.Empty<string>();
            var hints = new List<string>();
            foreach (string part in value.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) hints.Add(trimmed);
            }
            return hints.ToArray();
        }

        // ------------------------------------------------------------------
        //  Search, through DistanceCpuOptimizer's FindObjectsByType shim
        // ------------------------------------------------------------------
        private T[] FindAllSafe<T>() where T : UnityEngine.Object
        {
            try
            {
                return DistanceCpuOptimizer.FindAll<T>();
            }
            catch (Exception ex)
            {
                // A failed search skips that type for this pass only; the next pass tries again.
                _log.LogWarning($"[Objects] {typeof(T).Name} scan failed: {ex.Message}");
                return Array.Empty<T>();
            }
        }

        // ------------------------------------------------------------------
        //  Lifecycle
        // ------------------------------------------------------------------
        private void OnDisable()
        {
            // Restoring in both OnDisable and OnDestroy gives the objects back their values
            // whenever this behaviour stops; a second RestoreAll on empty dictionaries does
            // nothing.
            StopScanning();
            RestoreAll();
        }

        private void OnDestroy()
        {
            StopScanning();
            RestoreAll();
        }
    }
}
