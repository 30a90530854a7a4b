/*
 * Lowers Unity quality settings, adjusts render scale and MSAA on the active render pipeline
 * asset, and switches off the configured post-processing effects found in URP Volume and PPv2
 * PostProcessVolume profiles, recording originals so Restore can write them back. Apply first runs
 * ApplySettings, which snapshots QualitySettings once and then overrides it, then runs a
 * synchronous ScanVolumes. Volume types and their profile and effect-list members are found by
 * name through reflection. Harmony postfixes on their OnEnable route newly enabled volumes through
 * the static _instance into the same per-volume code. Disabled effects are remembered by instance
 * ID in two dictionaries that Restore replays and clears, and Restore also clears the quality
 * snapshot so the next ApplySettings captures again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace REPOOptimizer;

internal sealed class GraphicsOptimizer
{
    /// <summary>
    /// Used for every reflective lookup on volumes, profiles, effects and the pipeline asset, so
    /// private members such as serialized m_ fields are found as well as public ones.
    /// </summary>
    private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// The Harmony postfixes are static and have no receiver, so they reach the optimizer through
    /// this; the constructor sets it to the most recently constructed instance.
    /// </summary>
    private static GraphicsOptimizer? _instance;

    private readonly ManualLogSource _log;
    private readonly OptimizerConfig _config;
    private readonly Harmony _harmony;

    /// <summary>
    /// Holds one entry per effect type, including empty entries for types with no usable active
    /// member, so those types are not reflected again on each scan.
    /// </summary>
    private readonly Dictionary<Type, ActiveMember> _activeMemberCache = new();
    /// <summary>
    /// Keyed by GetInstanceID of the effect object; an entry is added only when the effect was
    /// active and is about to be switched off, so Restore only turns back on what this class turned
    /// off.
    /// </summary>
    private readonly Dictionary<int, EffectState> _urpEffectStates = new();
    private readonly Dictionary<int, EffectState> _ppEffectStates = new();

    /// <summary>
    /// Set at the end of CaptureQualitySettings and cleared by RestoreQualitySettings; it decides
    /// whether ApplySettings captures and whether ApplyQualitySettings can fall back to original
    /// values.
    /// </summary>
    private bool _qualitySnapshotValid;
    private int _originalTextureMipLimit;
    private int _originalAntiAliasing;
    private AnisotropicFiltering _originalAnisotropicFiltering;
    private bool _originalSoftParticles;
    private float _originalLodBias;
    private int _originalMaximumLodLevel;
    private ShadowQuality _originalShadows;
    private float _originalShadowDistance;
    private int _originalShadowCascades;
    private bool _originalLodCrossFade;
    private bool _originalStreamingMipmapsActive;
    private float _originalStreamingMipmapsBudget;

    /// <summary>
    /// The asset whose renderScale and MSAA values were captured; ApplyUrpSettings compares it by
    /// reference to notice that the pipeline asset has changed.
    /// </summary>
    private RenderPipelineAsset? _urpAsset;
    private bool _urpSettingsCaptured;
    private bool _hasRenderScale;
    private float _originalRenderScale;
    private bool _hasMsaa;
    private int _originalMsaa;

    /// <summary>
    /// Null while the type cannot be resolved; EnsureReflectionInitialized looks up any of these
    /// again on each call until it is found.
    /// </summary>
    private Type? _volumeType;
    private Type? _ppVolumeType;
    private MemberInfo? _volumeProfileMember;
    private MemberInfo? _volumeComponentsMember;
    private MemberInfo? _ppVolumeProfileMember;
    private MemberInfo? _ppSettingsMember;

    /// <summary>
    /// FindObjects tries these in order and falls back to Resources.FindObjectsOfTypeAll when both
    /// are missing or fail.
    /// </summary>
    private MethodInfo? _findObjectsByTypeMethod;
    private MethodInfo? _findObjectsOfTypeMethod;

    /// <summary>
    /// The applied flags stop repeat patching; the failure flags limit full exception logging to
    /// the first failed attempt per volume kind.
    /// </summary>
    private bool _volumePatchApplied;
    private bool _ppVolumePatchApplied;
    private bool _volumePatchFailureLogged;
    private bool _ppVolumePatchFailureLogged;
    private bool _urpMissingLogged;
    private bool _textureMipWarningLogged;

    /// <summary>
    /// The config text behind _disabledEffectNames, kept so the set is parsed again only when the
    /// text changes.
    /// </summary>
    private string? _lastDisabledEffectsRaw;
    private HashSet<string>? _disabledEffectNames;
    /// <summary>
    /// Colour-related effects that stay on even when they appear in the disabled list; the lookup
    /// ignores case.
    /// </summary>
    private readonly HashSet<string> _protectedEffectNames;

    /// <summary>
    /// Gates only the post-processing paths; ApplySettings and Restore do not read it.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Sets the static instance, parses the initial disabled-effects list and runs reflection
    /// setup, which can already apply the OnEnable patches; unlike in ApplySettings, that setup is
    /// not wrapped in a try here, so an exception from it leaves the constructor.
    /// </summary>
    public GraphicsOptimizer(ManualLogSource log, OptimizerConfig config, Harmony harmony)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _harmony = harmony ?? throw new ArgumentNullException(nameof(harmony));
        _instance = this;

        _lastDisabledEffectsRaw = config.DisabledPostEffects.Value;
        _disabledEffectNames = ParseNameSet(_lastDisabledEffectsRaw);
        _protectedEffectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ColorAdjustments",
            "Tonemapping",
            "LiftGammaGain",
            "WhiteBalance",
            "ColorGrading",
            "AutoExposure"
        };

        EnsureReflectionInitialized();
    }

    /// <summary>
    /// Results of the most recent apply or scan, for reporting; Restore resets all of them except
    /// LastUrpFound.
    /// </summary>
    public bool LastUrpFound { get; private set; }
    public bool LastRenderScaleApplied { get; private set; }
    public bool LastMsaaApplied { get; private set; }
    public int LastVolumesScanned { get; private set; }
    public int LastEffectsDisabled { get; private set; }

    /// <summary>
    /// Settings are applied before the scan, and the scan here runs in a single call rather than
    /// time-sliced.
    /// </summary>
    public void Apply()
    {
        ApplySettings();
        ScanVolumes();
    }

    /// <summary>
    /// Each stage is in its own try, so a failure in one still lets the others run.
    /// </summary>
    public void ApplySettings()
    {
        try { EnsureReflectionInitialized(); }
        catch (Exception ex) { _log.LogWarning($"[Rendering] Reflection initialization failed: {ex.Message}"); }

        // Capturing only when no snapshot exists keeps the true originals across repeated calls
        // instead of capturing values this class already lowered.
        if (!_qualitySnapshotValid)
        {
            try { CaptureQualitySettings(); }
            catch (Exception ex) { _log.LogWarning($"[Rendering] Failed to capture QualitySettings: {ex.Message}"); }
        }

        try { ApplyQualitySettings(); }
        catch (Exception ex) { _log.LogWarning($"[Rendering] Failed to apply QualitySettings: {ex.Message}"); }

        try { ApplyUrpSettings(); }
        catch (Exception ex) { _log.LogWarning($"[Rendering] Failed to apply URP settings: {ex.Message}"); }
    }

    /// <summary>
    /// Each part is restored independently so one failure does not leave the others changed.
    /// </summary>
    public void Restore()
    {
        try { RestoreQualitySettings(); }
        catch (Exception ex) { _log.LogWarning($"[Rendering] Failed to restore QualitySettings: {ex.Message}"); }

        try { RestoreUrpSettings(); }
        catch (Exception ex) { _log.LogWarning($"[Rendering] Failed to restore URP settings: {ex.Message}"); }

        try { RestoreVolumes(); }
        catch (Exception ex) { _log.LogWarning($"[PostFX] Failed to restore post-processing: {ex.Message}"); }

        LastVolumesScanned = 0;
        LastEffectsDisabled = 0;
        LastRenderScaleApplied = false;
        LastMsaaApplied = false;
    }

    /// <summary>
    /// Counters are reset before the enabled check, so a disabled call still reports zero volumes
    /// and zero effects.
    /// </summary>
    public void ScanVolumes()
    {
        LastVolumesScanned = 0;
        LastEffectsDisabled = 0;

        if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value)
        {
            return;
        }

        try
        {
            // The name set is refreshed first so edits to the config take effect on this scan.
            RefreshDisabledEffectNames();
            EnsureReflectionInitialized();
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[PostFX] Reflection initialization failed: {ex.Message}");
            return;
        }

        try
        {
            if (_volumeType != null)
            {
                ScanUrpVolumes();
            }

            if (_ppVolumeType != null)
            {
                ScanPpVolumes();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[PostFX] Volume scan failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Does the same work as ScanVolumes but spread over iterations: when run as a Unity coroutine,
    /// the two lookups land on separate frames and volumes are then processed in batches with a
    /// wait between batches.
    /// </summary>
    public IEnumerator ScanVolumesTimeSliced()
    {
        LastVolumesScanned = 0;
        LastEffectsDisabled = 0;

        if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value)
        {
            yield break;
        }

        // C# does not allow yield return inside a try block that has a catch, so each risky step
        // is wrapped on its own and the yields sit outside the try blocks.
        try
        {
            RefreshDisabledEffectNames();
            EnsureReflectionInitialized();
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[PostFX] Reflection initialization failed: {ex.Message}");
            yield break;
        }

        UnityEngine.Object[]? urpVolumes = null;
        if (_volumeType != null)
        {
            try { urpVolumes = FindObjects(_volumeType); }
            catch (Exception ex) { _log.LogWarning($"[PostFX] URP volume lookup failed: {ex.Message}"); }
        }
        yield return null;

        UnityEngine.Object[]? ppVolumes = null;
        if (_ppVolumeType != null)
        {
            try { ppVolumes = FindObjects(_ppVolumeType); }
            catch (Exception ex) { _log.LogWarning($"[PostFX] PPv2 volume lookup failed: {ex.Message}"); }
        }
        yield return null;

        // Checked again after the lookup frames because IsEnabled may have been switched off while
        // this iterator was suspended.
        if (!IsEnabled)
        {
            yield break;
        }

        // Build a unified volume list tagged with whether the volume is URP (false) or PPv2 (true).
        var volumes = new List<(UnityEngine.Object Volume, bool IsPpv2)>();
        AddVolumes(volumes, urpVolumes, false);
        AddVolumes(volumes, ppVolumes, true);

        // Batch size is clamped to 1..512 and a negative interval becomes 0. Example: 1000 volumes
        // with batch size 500 pause once after the 500th; the i + 1 < Count test skips a useless
        // pause after the last volume.
        var batchSize = Mathf.Clamp(_config.ScanBatchSize.Value, 1, 512);
        var interval = Mathf.Max(0f, _config.ScanBatchIntervalSeconds.Value);
        var processedInBatch = 0;

        for (var i = 0; i < volumes.Count; i++)
        {
            if (!IsEnabled)
            {
                yield break;
            }

            try
            {
                if (volumes[i].IsPpv2)
                {
                    TryOptimizePpVolume(volumes[i].Volume);
                }
                else
                {
                    TryOptimizeVolume(volumes[i].Volume);
                }
            }
            catch (Exception ex)
            {
                // The per-volume methods already catch their own errors, so this only sees what
                // escapes them, and it reports only with verbose logging.
                if (_config.VerboseLogging.Value)
                {
                    _log.LogWarning($"[PostFX] Failed to process volume: {ex.Message}");
                }
            }

            // Counted whether or not processing succeeded.
            LastVolumesScanned++;

            if (++processedInBatch >= batchSize && i + 1 < volumes.Count)
            {
                processedInBatch = 0;
                if (interval > 0f)
                {
                    yield return new WaitForSecondsRealtime(interval);
                }
                else
                {
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// The == null test uses Unity's equality, which also drops objects that were destroyed after
    /// the lookup.
    /// </summary>
    private static void AddVolumes(List<(UnityEngine.Object Volume, bool IsPpv2)> target, UnityEngine.Object[]? source, bool isPpv2)
    {
        if (source == null) return;
        for (var i = 0; i < source.Length; i++)
        {
            var v = source[i];
            if (v != null)
            {
                target.Add((v, isPpv2));
            }
        }
    }

    /// <summary>
    /// Synchronous counterpart of the URP half of the time-sliced scan, counting each live volume
    /// before processing it.
    /// </summary>
    private void ScanUrpVolumes()
    {
        var objects = FindObjects(_volumeType!);
        if (objects is null)
        {
            return;
        }

        for (var i = 0; i < objects.Length; i++)
        {
            var volume = objects[i];
            if (volume == null)
            {
                continue;
            }

            LastVolumesScanned++;
            TryOptimizeVolume(volume);
        }
    }

    /// <summary>
    /// Shared by both scans and the OnEnable postfix. It rejects anything that is not an instance
    /// of the resolved Volume type, reads the profile and then its components list by reflection,
    /// and hands the list to OptimizeEffects with the URP state dictionary.
    /// </summary>
    public void TryOptimizeVolume(object? volume)
    {
        if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value || volume is null || _volumeType is null || !_volumeType.IsInstanceOfType(volume))
        {
            return;
        }

        // Refreshed here too because the postfix enters directly, without going through a scan.
        RefreshDisabledEffectNames();

        try
        {
            // A volume with no profile, or whose profile member was not resolved, is skipped.
            if (!TryGetMemberValue(volume, _volumeProfileMember, out var profile) || profile == null)
            {
                return;
            }

            if (!TryGetMemberValue(profile, _volumeComponentsMember, out var components))
            {
                return;
            }

            // The components value is only enumerated; any enumerable type is accepted and
            // anything else is skipped.
            if (components is not IEnumerable enumerable)
            {
                return;
            }

            OptimizeEffects(enumerable, _urpEffectStates, "URP");
        }
        catch (Exception ex)
        {
            if (_config.VerboseLogging.Value)
            {
                _log.LogWarning($"[PostFX/URP] Failed to process volume: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Synchronous counterpart of the PPv2 half of the time-sliced scan.
    /// </summary>
    private void ScanPpVolumes()
    {
        var objects = FindObjects(_ppVolumeType!);
        if (objects is null)
        {
            return;
        }

        for (var i = 0; i < objects.Length; i++)
        {
            var volume = objects[i];
            if (volume == null)
            {
                continue;
            }

            LastVolumesScanned++;
            TryOptimizePpVolume(volume);
        }
    }

    /// <summary>
    /// PPv2 counterpart of TryOptimizeVolume: reads the profile, then its settings list, and
    /// records state in the PPv2 dictionary.
    /// </summary>
    public void TryOptimizePpVolume(object? volume)
    {
        if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value || volume is null || _ppVolumeType is null || !_ppVolumeType.IsInstanceOfType(volume))
        {
            return;
        }

        RefreshDisabledEffectNames();

        try
        {
            if (!TryGetMemberValue(volume, _ppVolumeProfileMember, out var profile) || profile == null)
            {
                return;
            }

            if (!TryGetMemberValue(profile, _ppSettingsMember, out var settings))
            {
                return;
            }

            if (settings is not IEnumerable enumerable)
            {
                return;
            }

            OptimizeEffects(enumerable, _ppEffectStates, "PPv2");
        }
        catch (Exception ex)
        {
            if (_config.VerboseLogging.Value)
            {
                _log.LogWarning($"[PostFX/PPv2] Failed to process volume: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Matches on the runtime type's short Name, not its full name, with protection taking
    /// priority. Example: a list "Bloom;ColorAdjustments" switches off a Bloom effect but leaves
    /// ColorAdjustments on because it is protected.
    /// </summary>
    private void OptimizeEffects(IEnumerable components, Dictionary<int, EffectState> states, string tag)
    {
        foreach (var componentObj in components)
        {
            if (componentObj is not UnityEngine.Object unityObj)
            {
                continue;
            }

            // Unity's overloaded == reports destroyed objects as null even though the reference
            // still exists, which the type pattern above cannot detect.
            if (unityObj == null)
            {
                continue;
            }

            var typeName = componentObj.GetType().Name;
            if (!_protectedEffectNames.Contains(typeName) && _disabledEffectNames!.Contains(typeName))
            {
                var member = GetActiveMember(componentObj.GetType());
                // Effect types without a usable bool active member are left untouched.
                if (!member.IsValid)
                {
                    continue;
                }

                // Only effects that are currently on are recorded and switched off; ones already
                // off are not recorded, so Restore never turns on something the scene had off.
                if (GetActive(componentObj, member))
                {
                    var id = unityObj.GetInstanceID();
                    // Keeps a single entry per effect across rescans and OnEnable calls, so the
                    // first recorded state is the one restored.
                    if (!states.ContainsKey(id))
                    {
                        states.Add(id, new EffectState(unityObj, true));
                    }

                    // The counter rises only when the write actually went through.
                    if (SetActive(componentObj, member, false))
                    {
                        LastEffectsDisabled++;
                        if (_config.VerboseLogging.Value)
                        {
                            _log.LogInfo($"[PostFX/{tag}] Disabled {typeName} on {unityObj.name}");
                        }
                    }
                }
            }
        }

    }

    /// <summary>
    /// Replays both state dictionaries; URP first, then PPv2.
    /// </summary>
    private void RestoreVolumes()
    {
        RestoreEffectStates(_urpEffectStates);
        RestoreEffectStates(_ppEffectStates);
    }

    /// <summary>
    /// Writes each recorded flag back through the active member and skips effects destroyed since
    /// they were recorded; the dictionary is cleared afterwards, including skipped entries, so a
    /// second restore does nothing.
    /// </summary>
    private void RestoreEffectStates(Dictionary<int, EffectState> states)
    {
        foreach (var kvp in states)
        {
            var state = kvp.Value;
            if (state.Component == null)
            {
                continue;
            }

            var member = GetActiveMember(state.Component.GetType());
            if (member.IsValid)
            {
                SetActive(state.Component, member, state.OriginalActive);
            }
        }

        states.Clear();
    }

    /// <summary>
    /// Resolves each piece only while it is still null, so it can be called repeatedly and picks up
    /// later what was not found earlier. The profile member is found as profileRef or profile, and
    /// its declared type is used to find components or settings; if any step is missing, the member
    /// stays null and volumes are skipped later.
    /// </summary>
    private void EnsureReflectionInitialized()
    {
        if (_volumeType is null)
        {
            _volumeType = ReflectionUtil.FindType("UnityEngine.Rendering.Volume", "Unity.RenderPipelines.Core.Runtime");
            if (_volumeType != null)
            {
                _volumeProfileMember = FindMember(_volumeType, "profileRef") ?? FindMember(_volumeType, "profile");
                var profileType = GetMemberType(_volumeProfileMember);
                _volumeComponentsMember = profileType != null ? FindMember(profileType, "components") : null;
            }
        }

        if (_ppVolumeType is null)
        {
            _ppVolumeType = ReflectionUtil.FindType("UnityEngine.Rendering.PostProcessing.PostProcessVolume", "Unity.Postprocessing.Runtime");
            if (_ppVolumeType != null)
            {
                _ppVolumeProfileMember = FindMember(_ppVolumeType, "profileRef") ?? FindMember(_ppVolumeType, "profile");
                var profileType = GetMemberType(_ppVolumeProfileMember);
                _ppSettingsMember = profileType != null ? FindMember(profileType, "settings") : null;
            }
        }

        // Patching is retried on each call until it succeeds, so switching PatchVolumeOnEnable on
        // later still takes effect.
        if (_volumeType != null && !_volumePatchApplied)
        {
            TryPatchOnEnable(_volumeType, nameof(VolumeOnEnablePostfix), ref _volumePatchApplied, ref _volumePatchFailureLogged);
        }

        if (_ppVolumeType != null && !_ppVolumePatchApplied)
        {
            TryPatchOnEnable(_ppVolumeType, nameof(PpVolumeOnEnablePostfix), ref _ppVolumePatchApplied, ref _ppVolumePatchFailureLogged);
        }

        // Looked up with an exact parameter list; it stays null on engines without this overload,
        // and FindObjects then uses the next option.
        if (_findObjectsByTypeMethod is null)
        {
            _findObjectsByTypeMethod = typeof(UnityEngine.Object).GetMethod(
                "FindObjectsByType",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(Type), typeof(FindObjectsInactive), typeof(FindObjectsSortMode) },
                null);
        }

        if (_findObjectsOfTypeMethod is null)
        {
            _findObjectsOfTypeMethod = typeof(UnityEngine.Object).GetMethod(
                "FindObjectsOfType",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(Type), typeof(bool) },
                null);
        }
    }

    /// <summary>
    /// The ref flags let one method serve both volume kinds. When patching is off in the config, or
    /// OnEnable or the postfix is not found, applied stays false, so a later call can try again.
    /// </summary>
    private void TryPatchOnEnable(Type type, string postfixName, ref bool applied, ref bool failureLogged)
    {
        if (applied || type is null || !_config.PatchVolumeOnEnable.Value)
        {
            return;
        }

        try
        {
            var method = type.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method is null)
            {
                _log.LogDebug($"[PostFX] {type.Name}.OnEnable not found; scene scan will be used.");
                return;
            }

            // The postfix is looked up by name as a private static method here; nameof at the call
            // sites keeps those names in step.
            var postfix = typeof(GraphicsOptimizer).GetMethod(postfixName, BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix is null)
            {
                return;
            }

            _harmony.Patch(method, postfix: new HarmonyMethod(postfix));
            applied = true;
            _log.LogInfo($"[PostFX] Harmony patch applied to {type.FullName}.OnEnable.");
        }
        catch (Exception ex)
        {
            // Only the first failure is logged as a warning with the full exception; later retries
            // log only the message at debug level.
            if (!failureLogged)
            {
                failureLogged = true;
                _log.LogWarning($"[PostFX] Failed to patch {type.FullName}.OnEnable: {ex}");
            }
            else
            {
                _log.LogDebug($"[PostFX] Retry failed for {type.FullName}.OnEnable: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Harmony fills __instance with the object whose OnEnable just ran; the call does nothing when
    /// no optimizer has been constructed.
    /// </summary>
    private static void VolumeOnEnablePostfix(object __instance)
    {
        try { _instance?.TryOptimizeVolume(__instance); }
        catch (Exception ex) { _instance?._log.LogWarning($"[PostFX] Volume.OnEnable postfix failed: {ex.Message}"); }
    }

    /// <summary>
    /// PPv2 counterpart of VolumeOnEnablePostfix.
    /// </summary>
    private static void PpVolumeOnEnablePostfix(object __instance)
    {
        try { _instance?.TryOptimizePpVolume(__instance); }
        catch (Exception ex) { _instance?._log.LogWarning($"[PostFX] PostProcessVolume.OnEnable postfix failed: {ex.Message}"); }
    }

    /// <summary>
    /// Returns the property if one exists under the name, otherwise the field of the same name,
    /// otherwise null.
    /// </summary>
    private static MemberInfo? FindMember(Type? type, string name)
    {
        if (type is null)
        {
            return null;
        }

        var prop = type.GetProperty(name, InstanceFlags);
        if (prop is not null)
        {
            return prop;
        }

        return type.GetField(name, InstanceFlags);
    }

    /// <summary>
    /// Gives the declared type of a property or field so the next member can be searched on it; any
    /// other member kind gives null.
    /// </summary>
    private static Type? GetMemberType(MemberInfo? member)
    {
        return member switch
        {
            PropertyInfo prop => prop.PropertyType,
            FieldInfo field => field.FieldType,
            _ => null
        };
    }

    /// <summary>
    /// A true result can still carry a null value, so callers check both; an exception from a
    /// getter is swallowed and reported as false.
    /// </summary>
    private static bool TryGetMemberValue(object target, MemberInfo? member, out object? value)
    {
        value = null;
        if (target is null || member is null)
        {
            return false;
        }

        try
        {
            if (member is PropertyInfo prop)
            {
                value = prop.GetValue(target, null);
                return true;
            }

            if (member is FieldInfo field)
            {
                value = field.GetValue(target);
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Accepts a bool property only if it is both readable and writable, otherwise a bool field
    /// named active; when neither exists, an empty entry is cached and IsValid is false. A null
    /// type returns default without caching.
    /// </summary>
    private ActiveMember GetActiveMember(Type type)
    {
        if (type is null)
        {
            return default;
        }

        if (_activeMemberCache.TryGetValue(type, out var cached))
        {
            return cached;
        }

        var member = new ActiveMember();
        var prop = type.GetProperty("active", InstanceFlags);
        if (prop is not null && prop.PropertyType == typeof(bool) && prop.CanRead && prop.CanWrite)
        {
            member.Property = prop;
        }
        else
        {
            var field = type.GetField("active", InstanceFlags);
            if (field is not null && field.FieldType == typeof(bool))
            {
                member.Field = field;
            }
        }

        _activeMemberCache[type] = member;
        return member;
    }

    /// <summary>
    /// Returns false for a null component, an empty member or a read that throws, so an unreadable
    /// effect is treated as inactive and left alone.
    /// </summary>
    private static bool GetActive(object component, ActiveMember member)
    {
        if (component is null)
        {
            return false;
        }

        try
        {
            if (member.Property is not null)
            {
                return (bool)member.Property.GetValue(component, null)!;
            }

            if (member.Field is not null)
            {
                return (bool)member.Field.GetValue(component)!;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Returns true only when a write completed without throwing.
    /// </summary>
    private static bool SetActive(object component, ActiveMember member, bool value)
    {
        if (component is null)
        {
            return false;
        }

        try
        {
            if (member.Property is not null)
            {
                member.Property.SetValue(component, value, null);
                return true;
            }

            if (member.Field is not null)
            {
                member.Field.SetValue(component, value);
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Tries three lookups in turn, and both reflective ones include inactive objects, so disabled
    /// volumes are processed too. A null type gives an empty array.
    /// </summary>
    private UnityEngine.Object[]? FindObjects(Type type)
    {
        if (type is null)
        {
            return Array.Empty<UnityEngine.Object>();
        }

        try
        {
            if (_findObjectsByTypeMethod is not null)
            {
                // The as cast turns a result of any other type into null, which moves on to the
                // next lookup.
                var result = _findObjectsByTypeMethod.Invoke(null, new object[] { type, FindObjectsInactive.Include, FindObjectsSortMode.None }) as UnityEngine.Object[];
                if (result is not null)
                {
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug($"[PostFX] FindObjectsByType failed: {ex.Message}");
        }

        try
        {
            if (_findObjectsOfTypeMethod is not null)
            {
                var resultOfType = _findObjectsOfTypeMethod.Invoke(null, new object[] { type, true }) as UnityEngine.Object[];
                if (resultOfType is not null)
                {
                    return resultOfType;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug($"[PostFX] FindObjectsOfType failed: {ex.Message}");
        }

        try
        {
            // FindObjectsOfTypeAll also returns prefabs and assets that live in no scene; the
            // scene.IsValid check keeps only components on objects placed in a scene.
            var all = Resources.FindObjectsOfTypeAll(type);
            if (all is null || all.Length == 0)
            {
                return Array.Empty<UnityEngine.Object>();
            }

            var list = new List<UnityEngine.Object>(all.Length);
            for (var i = 0; i < all.Length; i++)
            {
                var obj = all[i];
                if (obj == null)
                {
                    continue;
                }

                if (obj is Component component && component.gameObject.scene.IsValid())
                {
                    list.Add(obj);
                }
            }

            return list.ToArray();
        }
        catch (Exception ex)
        {
            _log.LogDebug($"[PostFX] Resources fallback failed: {ex.Message}");
            return Array.Empty<UnityEngine.Object>();
        }
    }

    /// <summary>
    /// The comparison is ordinal, so even a case-only edit causes a re-parse, though the resulting
    /// set itself ignores case.
    /// </summary>
    private void RefreshDisabledEffectNames()
    {
        var raw = _config.DisabledPostEffects.Value;
        if (!string.Equals(raw, _lastDisabledEffectsRaw, StringComparison.Ordinal))
        {
            _lastDisabledEffectsRaw = raw;
            _disabledEffectNames = ParseNameSet(raw);
        }
    }

    /// <summary>
    /// Splits on commas and semicolons, trims, and drops empty pieces. Example: " Bloom
    /// ;;motionBlur, " gives {Bloom, motionBlur} with case-insensitive lookup. Null or empty text
    /// gives an empty set, so nothing is disabled.
    /// </summary>
    private static HashSet<string> ParseNameSet(string value)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(value))
        {
            return set;
        }

        foreach (var part in value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            if (trimmed.Length > 0)
            {
                set.Add(trimmed);
            }
        }

        return set;
    }

    /// <summary>
    /// The flag is set last, so an exception part-way leaves no snapshot and the next ApplySettings
    /// tries to capture again.
    /// </summary>
    private void CaptureQualitySettings()
    {
        _originalTextureMipLimit = GetTextureMipLimit();
        _originalAntiAliasing = QualitySettings.antiAliasing;
        _originalAnisotropicFiltering = QualitySettings.anisotropicFiltering;
        _originalSoftParticles = QualitySettings.softParticles;
        _originalLodBias = QualitySettings.lodBias;
        _originalMaximumLodLevel = QualitySettings.maximumLODLevel;
        _originalShadows = QualitySettings.shadows;
        _originalShadowDistance = QualitySettings.shadowDistance;
        _originalShadowCascades = QualitySettings.shadowCascades;
        _originalLodCrossFade = QualitySettings.enableLODCrossFade;
        _originalStreamingMipmapsActive = QualitySettings.streamingMipmapsActive;
        _originalStreamingMipmapsBudget = QualitySettings.streamingMipmapsMemoryBudget;
        _qualitySnapshotValid = true;
    }

    /// <summary>
    /// Mip limit and texture streaming are written either way, using the config value when on and
    /// the snapshot when off, so switching them off takes effect at once; the other options only
    /// write when on and stay lowered until Restore.
    /// </summary>
    private void ApplyQualitySettings()
    {
        if (_config.EnableTextureMipLimit.Value)
        {
            // Each step of the mip limit drops one top mip level, so 1 uses half-resolution
            // textures and 0 uses full resolution.
            SetTextureMipLimit(_config.TextureMipLimit.Value);
        }
        else if (_qualitySnapshotValid)
        {
            SetTextureMipLimit(_originalTextureMipLimit);
        }

        if (_config.EnableTextureStreaming.Value)
        {
            QualitySettings.streamingMipmapsActive = true;
            var budget = _config.TextureStreamingBudgetMB.Value;
            // A budget of zero or less keeps whatever budget is already set.
            if (budget > 0)
            {
                QualitySettings.streamingMipmapsMemoryBudget = budget;
            }
        }
        else if (_qualitySnapshotValid)
        {
            QualitySettings.streamingMipmapsActive = _originalStreamingMipmapsActive;
            QualitySettings.streamingMipmapsMemoryBudget = _originalStreamingMipmapsBudget;
        }

        // The same config option also sets the pipeline asset's sample count to 1 in
        // ApplyUrpSettings.
        if (_config.DisableMsaa.Value)
        {
            QualitySettings.antiAliasing = 0;
        }

        if (_config.DisableAnisotropicFiltering.Value)
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
        }

        if (_config.DisableSoftParticles.Value)
        {
            QualitySettings.softParticles = false;
        }

        if (_config.EnableLodControl.Value)
        {
            QualitySettings.lodBias = _config.LodBias.Value;
            QualitySettings.maximumLODLevel = _config.MaximumLodLevel.Value;
        }

        if (_config.EnableLightOptimization.Value)
        {
            if (_config.DisableLightShadows.Value)
            {
                QualitySettings.shadows = ShadowQuality.Disable;
            }

            // The shadow distance is written whenever light optimization is on, even when shadows
            // stay enabled; a negative value becomes 0.
            QualitySettings.shadowDistance = Mathf.Max(0f, _config.ShadowDistance.Value);
        }

        if (_config.DisableShadowCascades.Value)
        {
            QualitySettings.shadowCascades = 0;
        }

        if (_config.DisableLodCrossFade.Value)
        {
            QualitySettings.enableLODCrossFade = false;
        }
    }

    /// <summary>
    /// Writes back every captured value, whichever options were actually changed, then clears the
    /// snapshot so the next ApplySettings takes a fresh one.
    /// </summary>
    private void RestoreQualitySettings()
    {
        if (!_qualitySnapshotValid)
        {
            return;
        }

        SetTextureMipLimit(_originalTextureMipLimit);
        QualitySettings.antiAliasing = _originalAntiAliasing;
        QualitySettings.anisotropicFiltering = _originalAnisotropicFiltering;
        QualitySettings.softParticles = _originalSoftParticles;
        QualitySettings.lodBias = _originalLodBias;
        QualitySettings.maximumLODLevel = _originalMaximumLodLevel;
        QualitySettings.shadows = _originalShadows;
        QualitySettings.shadowDistance = _originalShadowDistance;
        QualitySettings.shadowCascades = _originalShadowCascades;
        QualitySettings.enableLODCrossFade = _originalLodCrossFade;
        QualitySettings.streamingMipmapsActive = _originalStreamingMipmapsActive;
        QualitySettings.streamingMipmapsMemoryBudget = _originalStreamingMipmapsBudget;
        _qualitySnapshotValid = false;
    }

    /// <summary>
    /// Reads globalTextureMipmapLimit if the running engine has it, otherwise masterTextureLimit;
    /// when neither is readable it returns 0, which is then captured as the original.
    /// </summary>
    private int GetTextureMipLimit()
    {
        try
        {
            if (GlobalTextureMipmapLimitProperty is not null)
            {
                return (int)GlobalTextureMipmapLimitProperty.GetValue(null, null)!;
            }

            if (MasterTextureLimitProperty is not null)
            {
                return (int)MasterTextureLimitProperty.GetValue(null, null)!;
            }
        }
        catch (Exception ex)
        {
            if (!_textureMipWarningLogged)
            {
                _textureMipWarningLogged = true;
                _log.LogWarning($"[Rendering] Failed to read texture mip limit: {ex.Message}");
            }
        }

        return 0;
    }

    /// <summary>
    /// Shares one warning flag with GetTextureMipLimit, so only the first problem of any kind with
    /// the mip limit is logged.
    /// </summary>
    private void SetTextureMipLimit(int value)
    {
        try
        {
            if (GlobalTextureMipmapLimitProperty is not null)
            {
                GlobalTextureMipmapLimitProperty.SetValue(null, value, null);
                return;
            }

            if (MasterTextureLimitProperty is not null)
            {
                MasterTextureLimitProperty.SetValue(null, value, null);
                return;
            }
        }
        catch (Exception ex)
        {
            if (!_textureMipWarningLogged)
            {
                _textureMipWarningLogged = true;
                _log.LogWarning($"[Rendering] Failed to set texture mip limit: {ex.Message}");
            }
            return;
        }

        // Reached only when neither property exists on QualitySettings.
        if (!_textureMipWarningLogged)
        {
            _textureMipWarningLogged = true;
            _log.LogWarning("[Rendering] Neither globalTextureMipmapLimit nor masterTextureLimit is available.");
        }
    }

    /// <summary>
    /// Uses the asset from GraphicsSettings, else the one from QualitySettings; none means no
    /// scriptable pipeline is active. Any asset type is accepted, as members are looked up by name.
    /// </summary>
    private void ApplyUrpSettings()
    {
        var asset = GraphicsSettings.currentRenderPipeline;
        if (asset == null)
        {
            asset = QualitySettings.renderPipeline;
        }

        LastUrpFound = asset != null;

        if (asset == null)
        {
            if (!_urpMissingLogged)
            {
                _urpMissingLogged = true;
                _log.LogInfo("[Rendering] No SRP asset detected (Built-in Render Pipeline?). URP renderScale/MSAA skipped.");
            }

            LastRenderScaleApplied = false;
            LastMsaaApplied = false;
            return;
        }

        // On first use or when the asset changes, the previous asset's values are written back
        // before the new asset's originals are captured, so no asset is left with lowered values.
        if (!_urpSettingsCaptured || _urpAsset != asset)
        {
            RestoreUrpSettings();
            _urpAsset = asset;
            // Tries the property name, then the m_ field, then a field named like the property.
            _hasRenderScale = TryGetFloatMember(asset, "renderScale", "m_RenderScale", out _originalRenderScale);
            _hasMsaa = TryGetIntMember(asset, "msaaSampleCount", "m_MSAA", out _originalMsaa);
            _urpSettingsCaptured = true;
        }

        LastRenderScaleApplied = false;
        LastMsaaApplied = false;

        if (_config.EnableRenderScale.Value && _hasRenderScale)
        {
            // Clamped to 0.5..1. Example: 0.3 becomes 0.5 and 1.2 becomes 1.
            var value = Mathf.Clamp(_config.RenderScale.Value, 0.5f, 1f);
            LastRenderScaleApplied = TrySetFloatMember(asset, "renderScale", "m_RenderScale", value);
        }

        if (_config.DisableMsaa.Value && _hasMsaa)
        {
            LastMsaaApplied = TrySetIntMember(asset, "msaaSampleCount", "m_MSAA", 1);
        }

        if (!_hasRenderScale && !_hasMsaa && _config.VerboseLogging.Value)
        {
            _log.LogInfo($"[Rendering] SRP asset found, but renderScale/msaaSampleCount are not exposed: {asset.GetType().FullName}");
        }
    }

    /// <summary>
    /// Writes the captured originals back to the captured asset, then clears all capture state so
    /// the next ApplySettings captures afresh. When nothing was captured, or the asset has been
    /// destroyed (Unity == null), it only clears that state.
    /// </summary>
    private void RestoreUrpSettings()
    {
        if (!_urpSettingsCaptured || _urpAsset == null)
        {
            _urpSettingsCaptured = false;
            _urpAsset = null;
            _hasRenderScale = false;
            _hasMsaa = false;
            return;
        }

        if (_hasRenderScale)
        {
            TrySetFloatMember(_urpAsset, "renderScale", "m_RenderScale", _originalRenderScale);
        }

        if (_hasMsaa)
        {
            TrySetIntMember(_urpAsset, "msaaSampleCount", "m_MSAA", _originalMsaa);
        }

        _urpSettingsCaptured = false;
        _urpAsset = null;
        _hasRenderScale = false;
        _hasMsaa = false;
    }

    /// <summary>
    /// The property is used only if its type is exactly float and it has a getter; otherwise it
    /// reads fieldName, then a field named propertyName. Any exception gives false with value 0.
    /// </summary>
    private static bool TryGetFloatMember(object target, string propertyName, string fieldName, out float value)
    {
        value = 0f;
        if (target is null)
        {
            return false;
        }

        var type = target.GetType();

        try
        {
            var prop = type.GetProperty(propertyName, InstanceFlags);
            if (prop is not null && prop.PropertyType == typeof(float) && prop.CanRead)
            {
                value = (float)prop.GetValue(target, null)!;
                return true;
            }

            var field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
            if (field is not null && field.FieldType == typeof(float))
            {
                value = (float)field.GetValue(target)!;
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Same lookup order as TryGetFloatMember, but the property must have a setter; the result is
    /// true only after a completed write.
    /// </summary>
    private static bool TrySetFloatMember(object target, string propertyName, string fieldName, float value)
    {
        if (target is null)
        {
            return false;
        }

        var type = target.GetType();

        try
        {
            var prop = type.GetProperty(propertyName, InstanceFlags);
            if (prop is not null && prop.PropertyType == typeof(float) && prop.CanWrite)
            {
                prop.SetValue(target, value, null);
                return true;
            }

            var field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
            if (field is not null && field.FieldType == typeof(float))
            {
                field.SetValue(target, value);
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Integer version of TryGetFloatMember with the same lookup order and exact-type rule.
    /// </summary>
    private static bool TryGetIntMember(object target, string propertyName, string fieldName, out int value)
    {
        value = 0;
        if (target is null)
        {
            return false;
        }

        var type = target.GetType();

        try
        {
            var prop = type.GetProperty(propertyName, InstanceFlags);
            if (prop is not null && prop.PropertyType == typeof(int) && prop.CanRead)
            {
                value = (int)prop.GetValue(target, null)!;
                return true;
            }

            var field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
            if (field is not null && field.FieldType == typeof(int))
            {
                value = (int)field.GetValue(target)!;
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Integer version of TrySetFloatMember.
    /// </summary>
    private static bool TrySetIntMember(object target, string propertyName, string fieldName, int value)
    {
        if (target is null)
        {
            return false;
        }

        var type = target.GetType();

        try
        {
            var prop = type.GetProperty(propertyName, InstanceFlags);
            if (prop is not null && prop.PropertyType == typeof(int) && prop.CanWrite)
            {
                prop.SetValue(target, value, null);
                return true;
            }

            var field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
            if (field is not null && field.FieldType == typeof(int))
            {
                field.SetValue(target, value);
                return true;
            }
        }
        catch
        {
            // Ignore inaccessible members.
        }

        return false;
    }

    /// <summary>
    /// Resolved once, when the type is initialized; null when the running engine lacks the
    /// property.
    /// </summary>
    private static readonly PropertyInfo? GlobalTextureMipmapLimitProperty =
        typeof(QualitySettings).GetProperty("globalTextureMipmapLimit", BindingFlags.Public | BindingFlags.Static);

    private static readonly PropertyInfo? MasterTextureLimitProperty =
        typeof(QualitySettings).GetProperty("masterTextureLimit", BindingFlags.Public | BindingFlags.Static);

    /// <summary>
    /// Keeps the effect object itself so Restore can write through it; effects destroyed since then
    /// compare equal to null and are skipped.
    /// </summary>
    private readonly struct EffectState
    {
        public EffectState(UnityEngine.Object? component, bool originalActive)
        {
            Component = component;
            OriginalActive = originalActive;
        }

        public UnityEngine.Object? Component { get; }

        public bool OriginalActive { get; }
    }

    /// <summary>
    /// Holds at most one of the two members, with the property taking precedence in
    /// GetActiveMember; default is the empty, invalid entry.
    /// </summary>
    private struct ActiveMember
    {
        public PropertyInfo? Property;
        public FieldInfo? Field;

        public bool IsValid => Property is not null || Field is not null;
    }
}
