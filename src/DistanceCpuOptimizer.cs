/*
 * Tracks every active Animator in the scene in a dictionary keyed by instance ID, recording each
 * one's original culling mode and whether it is exempt. Initialize stores the logger and config
 * and resolves the gameplay types that the exemption checks use. StartScanning then launches two
 * coroutines that share the _running flag. The scan coroutine fills the dictionary in throttled
 * batches, while the update coroutine repeatedly compares each animator's squared distance from
 * the local player with the threshold and switches modes. Scene loads, settings changes, disabling
 * and destruction all go through RestoreState to write the recorded modes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOOptimizer
{
    /// <summary>
    /// Distance-based CPU optimizer.
    ///
    /// Culls distant, decorative, non-gameplay Animator components without
    /// disabling GameObjects. Gameplay-critical types are excluded by type
    /// name where possible.
    /// </summary>
    public sealed class DistanceCpuOptimizer : MonoBehaviour
    {
        // ------------------------------------------------------------------
        //  State
        // ------------------------------------------------------------------
        private sealed class AnimatorState
        {
            /// <summary>
            /// Unity's overloaded null check turns true once the component is destroyed, which is
            /// how ApplyDistances detects stale entries.
            /// </summary>
            public Animator Animator;
            /// <summary>
            /// Captured once when the entry is created, before this class changes anything, and
            /// written back by RestoreState.
            /// </summary>
            public AnimatorCullingMode OriginalMode;
            /// <summary>
            /// True only while this class has set the culling mode; every restore clears it, and so
            /// does a failed assignment.
            /// </summary>
            public bool Culled;
            /// <summary>
            /// Decided once by IsExcluded at creation; excluded entries stay tracked, but every
            /// culling pass skips them.
            /// </summary>
            public bool Excluded;
        }

        /// <summary>
        /// Keyed by GetInstanceID, so an animator seen in several scans gets one entry and keeps
        /// the mode recorded the first time.
        /// </summary>
        private readonly Dictionary<int, AnimatorState> _states = new Dictionary<int, AnimatorState>();

        private ManualLogSource _log;
        private OptimizerConfig _config;
        private Coroutine _scanCoroutine;
        private Coroutine _updateCoroutine;
        /// <summary>
        /// Shared stop signal: both coroutines poll it and exit on their own once it is false.
        /// </summary>
        private bool _running;

        // Resolved gameplay types.
        private Type _photonViewType;
        private Type _enemyType;
        private Type _playerAvatarType;
        private Type _physGrabObjectType;
        private Type _itemAttributesType;
        private Type _canvasType;
        private Type _loadingUiType;
        private Type _physGrabberType;
        /// <summary>
        /// Static field read through reflection to find the local player; it stays null when the
        /// type or field cannot be resolved.
        /// </summary>
        private System.Reflection.FieldInfo _physGrabberInstanceField;
        /// <summary>
        /// Cached until its object is destroyed or a scene loads; see GetLocalPlayer.
        /// </summary>
        private Transform _localPlayer;
        /// <summary>
        /// Realtime timestamp before which a failed player lookup is not retried.
        /// </summary>
        private float _nextPlayerLookupTime;

        public int TotalTracked => _states.Count;

        /// <summary>
        /// Recomputed by each full ApplyDistances pass; counts entries whose mode this class has
        /// changed.
        /// </summary>
        public int TotalCulled { get; private set; }

        // ------------------------------------------------------------------
        //  Init
        // ------------------------------------------------------------------
        internal void Initialize(ManualLogSource log, OptimizerConfig config)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // IsExcluded relies on these types, so they must be resolved before any scan runs.
            ResolveTypes();
            _log.LogInfo("[CPU] DistanceCpuOptimizer initialized.");
        }

        public void StartScanning()
        {
            // Coroutines cannot start on an inactive or disabled behaviour, so the call is ignored
            // there and _running keeps its previous value.
            if (!isActiveAndEnabled) return;
            // Stopping first prevents two copies of each coroutine from running after a repeated
            // call.
            StopScanning();
            _running = true;
            _scanCoroutine = StartCoroutine(ScanRoutine());
            _updateCoroutine = StartCoroutine(UpdateRoutine());
        }

        public void StopScanning()
        {
            _running = false;
            if (_scanCoroutine != null)
            {
                StopCoroutine(_scanCoroutine);
                _scanCoroutine = null;
            }
            if (_updateCoroutine != null)
            {
                StopCoroutine(_updateCoroutine);
                _updateCoroutine = null;
            }
        }

        /// <summary>
        /// Clears tracked animators after a scene change and restarts the scan.
        /// </summary>
        public void OnSceneLoaded()
        {
            // Restore and forget the animators of the previous scene.
            RestoreAll();
            _localPlayer = null;
            // Restarts only if scanning was on before the scene change; StartScanning clears
            // _running and sets it again itself.
            if (_running) StartScanning();
        }

        /// <summary>
        /// Called when distance settings change at runtime.
        /// </summary>
        public void RefreshSettings()
        {
            if (!_running) return;
            // Restore any culled animators first, then re-apply with the new
            // settings.
            foreach (AnimatorState state in _states.Values)
            {
                // Every animator returns to its recorded mode, so ApplyDistances re-culls from the
                // original state using the new distance and mode.
                RestoreState(state);
            }
            ApplyDistances();
        }

        /// <summary>
        /// Restores every culled animator back to its original culling mode.
        /// </summary>
        public void RestoreAll()
        {
            foreach (AnimatorState state in _states.Values)
            {
                RestoreState(state);
            }
            // Entries are dropped after the restore, so the next scan records fresh original
            // modes.
            _states.Clear();
            TotalCulled = 0;
        }

        // ------------------------------------------------------------------
        //  Scanning
        // ------------------------------------------------------------------
        private IEnumerator ScanRoutine()
        {
            // StartCoroutine runs the routine synchronously up to its first yield; this wait moves
            // the scan work to the next frame.
            yield return null;

            Animator[] animators;
            try
            {
                // The array is a snapshot, so animators created later are only picked up by a
                // later scan.
                animators = FindAll<Animator>();
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[CPU] Animator scan failed: {ex.Message}");
                // Clearing the handle marks the scan as finished; the update coroutine keeps
                // running.
                _scanCoroutine = null;
                yield break;
            }

            // Example: a configured batch of 500 becomes 256 and 0 becomes 1; with 1000 animators
            // and a batch of 100, the loop pauses ten times.
            int batchSize = Mathf.Clamp(_config.ScanBatchSize.Value, 1, 256);
            // A negative interval becomes 0, which means pausing for one frame instead of a timed
            // wait.
            float interval = Mathf.Max(0f, _config.ScanBatchIntervalSeconds.Value);
            int processedInBatch = 0;

            for (int i = 0; i < animators.Length; i++)
            {
                // Checked on every iteration so that StopScanning or a disable ends the scan
                // partway through the array.
                if (!_running)
                {
                    _scanCoroutine = null;
                    yield break;
                }

                Animator animator = animators[i];
                // Animators in the snapshot may have been destroyed since it was taken; Unity's
                // null check catches them.
                if (animator == null) continue;

                int id;
                try
                {
                    id = animator.GetInstanceID();
                }
                catch
                {
                    continue;
                }

                // Existing entries are not replaced, so an animator this class already culled does
                // not get its culled mode recorded as its original.
                if (!_states.ContainsKey(id))
                {
                    _states[id] = CreateState(animator);
                }

                // Only animators that reach this point are counted, and the pre-increment makes
                // the pause happen right after the batchSize-th one.
                if (++processedInBatch >= batchSize)
                {
                    processedInBatch = 0;
                    if (interval > 0f)
                        yield return new WaitForSecondsRealtime(interval);
                    else
                        yield return null;
                }
            }

            _log.LogInfo($"[CPU] Animator scan complete: {_states.Count} tracked, {CountExcluded()} excluded.");
            _scanCoroutine = null;
        }

        private AnimatorState CreateState(Animator animator)
        {
            var state = new AnimatorState
            {
                Animator = animator,
                OriginalMode = animator.cullingMode,
                Excluded = IsExcluded(animator),
            };

            if (state.Excluded)
            {
                // Excluded animators must never be culled.
                state.Culled = false;
            }
            else
            {
                // Applies the threshold immediately so newly found animators need not wait for the
                // next update cycle; TotalCulled is only refreshed by the next ApplyDistances
                // pass.
                EvaluateCulling(state);
            }

            return state;
        }

        private void EvaluateCulling(AnimatorState state)
        {
            if (state.Excluded || !_config.EnableDistanceAnimatorCulling.Value) return;

            Transform player = GetLocalPlayer();
            // Without a player position nothing is culled here; later update passes try again.
            if (player == null) return;

            // The threshold is at least 1 m and is compared as a square to avoid a square root.
            // For example, 30 m gives 900, so an animator 40 m away (1600) is culled and one 20 m
            // away (400) is not.
            float cullMetres = Mathf.Max(1f, _config.DistanceAnimatorCullingMeters.Value);
            float cullSqr = cullMetres * cullMetres;
            float sqr = (state.Animator.transform.position - player.position).sqrMagnitude;

            AnimatorCullingMode targetMode = _config.DistanceAnimatorCullingMode.Value == AnimatorCullingModeOption.Completely
                ? AnimatorCullingMode.CullCompletely
                : AnimatorCullingMode.CullUpdateTransforms;

            // Only an actual mode change marks the entry culled, so an animator already in the
            // target mode keeps Culled false here.
            if (sqr > cullSqr && state.Animator.cullingMode != targetMode)
            {
                try
                {
                    state.Animator.cullingMode = targetMode;
                    state.Culled = true;
                }
                catch
                {
                    // A failed assignment leaves the entry unmarked and uncounted.
                    state.Culled = false;
                }
            }
        }

        // ------------------------------------------------------------------
        //  Distance update loop
        // ------------------------------------------------------------------
        private IEnumerator UpdateRoutine()
        {
            while (_running)
            {
                // Re-read on every cycle, so a changed interval applies from the next wait; values
                // under half a second become 0.5.
                float interval = Mathf.Max(0.5f, _config.DistanceAnimatorCullingIntervalSeconds.Value);
                // Realtime waits ignore Time.timeScale, so checks continue while game time is
                // slowed or stopped.
                yield return new WaitForSecondsRealtime(interval);
                // The flag is checked again because StopScanning may have been called during the
                // wait.
                if (!_running) break;

                try
                {
                    // Exceptions are caught per cycle so that one failure does not end the loop;
                    // they are only logged when verbose logging is on.
                    ApplyDistances();
                }
                catch (Exception ex)
                {
                    if (_config.VerboseLogging.Value)
                    {
                        _log.LogWarning($"[CPU] Distance re-evaluation failed: {ex.Message}");
                    }
                }
            }

            _updateCoroutine = null;
        }

        private void ApplyDistances()
        {
            // Turning the feature off restores every entry on the next cycle and zeroes the count,
            // but the entries stay tracked.
            if (!_config.EnableDistanceAnimatorCulling.Value)
            {
                foreach (AnimatorState state in _states.Values)
                {
                    RestoreState(state);
                }
                TotalCulled = 0;
                return;
            }

            Transform player = GetLocalPlayer();
            // Without a player position the whole pass is skipped, and TotalCulled keeps its
            // previous value.
            if (player == null) return;

            float cullMetres = Mathf.Max(1f, _config.DistanceAnimatorCullingMeters.Value);
            float cullSqr = cullMetres * cullMetres;
            Vector3 playerPos = player.position;

            AnimatorCullingMode targetMode = _config.DistanceAnimatorCullingMode.Value == AnimatorCullingModeOption.Completely
                ? AnimatorCullingMode.CullCompletely
                : AnimatorCullingMode.CullUpdateTransforms;

            int culledCount = 0;

            // Allocated only when a destroyed animator is found. Its keys are removed after the
            // loop because changing a Dictionary during foreach throws InvalidOperationException.
            List<int> staleKeys = null;
            foreach (KeyValuePair<int, AnimatorState> kvp in _states)
            {
                AnimatorState state = kvp.Value;
                Animator animator = state.Animator;
                if (animator == null)
                {
                    (staleKeys ??= new List<int>()).Add(kvp.Key);
                    continue;
                }
                if (state.Excluded) continue;

                Vector3 toPlayer = animator.transform.position - playerPos;
                float sqr = toPlayer.sqrMagnitude;

                // The comparison is strict, so an animator exactly at the threshold distance is
                // treated as near and is restored rather than culled.
                if (sqr > cullSqr)
                {
                    // The mode is also reapplied when it differs from the target, for example
                    // after the culling mode option changes.
                    if (!state.Culled || animator.cullingMode != targetMode)
                    {
                        try
                        {
                            animator.cullingMode = targetMode;
                            state.Culled = true;
                        }
                        catch
                        {
                            state.Culled = false;
                        }
                    }
                    // Counted only when the assignment succeeded.
                    if (state.Culled) culledCount++;
                }
                else
                {
                    if (state.Culled)
                    {
                        RestoreState(state);
                    }
                }
            }

            TotalCulled = culledCount;

            if (staleKeys != null)
            {
                for (int k = 0; k < staleKeys.Count; k++)
                {
                    _states.Remove(staleKeys[k]);
                }
            }
        }

        private void RestoreState(AnimatorState state)
        {
            // A destroyed animator cannot be written to, but its entry is still marked as not
            // culled.
            if (state == null) return;
            if (state.Animator != null)
            {
                try
                {
                    state.Animator.cullingMode = state.OriginalMode;
                }
                catch
                {
                }
            }
            state.Culled = false;
        }

        // ------------------------------------------------------------------
        //  Exclusion logic
        // ------------------------------------------------------------------
        private bool IsExcluded(Animator animator)
        {
            // Checks return on the first match, and the cheap property checks run before the
            // hierarchy searches.
            if (animator == null) return true;

            // Root motion animators drive their own transforms — never cull
            // them as "distant decorative" things.
            if (animator.applyRootMotion) return true;

            // Keep physics-driven animators running.
            if (animator.updateMode == AnimatorUpdateMode.AnimatePhysics) return true;

            // UI animators — never cull.
            if (HasComponentInParent(animator, _canvasType) || HasComponentInParent(animator, _loadingUiType))
            {
                return true;
            }

            // Networked / gameplay components — never cull.
            if (HasComponentInParent(animator, _photonViewType)) return true;
            if (HasComponentInParent(animator, _enemyType)) return true;
            if (HasComponentInParent(animator, _playerAvatarType)) return true;
            if (HasComponentInParent(animator, _physGrabObjectType)) return true;
            if (HasComponentInParent(animator, _itemAttributesType)) return true;

            return false;
        }

        private static bool HasComponentInParent(Component component, Type type)
        {
            // A type that failed to resolve yields false, so that exclusion is simply skipped.
            if (component == null || type == null) return false;
            try
            {
                // GetComponentInParent also checks the animator's own GameObject, so a matching
                // component on the same object counts.
                return component.GetComponentInParent(type) != null;
            }
            catch
            {
                return false;
            }
        }

        private Transform GetLocalPlayer()
        {
            // Cache the local player and retry a failed lookup at most once
            // every two seconds.
            if (_localPlayer != null) return _localPlayer;
            // Example: a lookup that fails at 10 s sets the next try to 12 s, and calls in between
            // return null.
            if (Time.realtimeSinceStartup < _nextPlayerLookupTime) return null;
            _nextPlayerLookupTime = Time.realtimeSinceStartup + 2f;

            // Try REPO's PhysGrabber instance first.
            try
            {
                // The null-conditional yields null when the field was not resolved, which falls
                // through to the camera; GetValue(null) reads a static field.
                Component physComponent = _physGrabberInstanceField?.GetValue(null) as Component;
                if (physComponent != null)
                {
                    _localPlayer = physComponent.transform;
                    return _localPlayer;
                }
            }
            catch
            {
            }

            // Fallback: main camera.
            Camera cam = Camera.main;
            // Camera.main is the enabled camera tagged MainCamera, or null when there is none.
            if (cam != null)
            {
                _localPlayer = cam.transform;
                return _localPlayer;
            }

            return null;
        }

        /// <summary>
        /// Used only for the log line at the end of a scan.
        /// </summary>
        private int CountExcluded()
        {
            int count = 0;
            foreach (AnimatorState state in _states.Values)
            {
                if (state.Excluded) count++;
            }
            return count;
        }

        // ------------------------------------------------------------------
        //  Type resolution
        // ------------------------------------------------------------------
        private void ResolveTypes()
        {
            // Each lookup pairs a full type name with an assembly name; a null result disables
            // only that exclusion check.
            _photonViewType = ReflectionUtil.FindType("Photon.Pun.PhotonView", "PhotonUnityNetworking");
            _enemyType = ReflectionUtil.FindType("Enemy", "Assembly-CSharp");
            _playerAvatarType = ReflectionUtil.FindType("PlayerAvatar", "Assembly-CSharp");
            _physGrabObjectType = ReflectionUtil.FindType("PhysGrabObject", "Assembly-CSharp");
            _itemAttributesType = ReflectionUtil.FindType("ItemAttributes", "Assembly-CSharp");
            _canvasType = typeof(Canvas);
            _loadingUiType = ReflectionUtil.FindType("LoadingUI", "Assembly-CSharp");
            _physGrabberType = ReflectionUtil.FindType("PhysGrabber", "Assembly-CSharp");
            // This lookup depends on the PhysGrabber type resolved on the line above.
            _physGrabberInstanceField = ReflectionUtil.FindField(_physGrabberType, "instance", isStatic: true);
        }

        // ------------------------------------------------------------------
        //  Compatibility shim for FindObjectsByType
        // ------------------------------------------------------------------
        internal static T[] FindAll<T>() where T : UnityEngine.Object
        {
            try
            {
                // Skipping inactive objects and sorting keeps the search cheaper.
                return UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            }
            catch (Exception)
            {
                // Used only when the newer call throws.
                return UnityEngine.Object.FindObjectsOfType<T>(true);
            }
        }

        // ------------------------------------------------------------------
        //  Lifecycle
        // ------------------------------------------------------------------
        private void OnDisable()
        {
            // Restoring in both OnDisable and OnDestroy gives the animators back their modes
            // whenever this behaviour stops; a second RestoreAll on an empty dictionary does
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
