/*
 * Declares every optimizer setting as a BepInEx ConfigEntry and binds all of them to the supplied
 * ConfigFile inside one constructor. Each get-only property is assigned exactly once there. Its
 * key equals the property name, under one of seven sections: General, Memory, CPU, Rendering,
 * Post-Processing, Lighting and Particles. Numeric settings get an AcceptableValueRange, which
 * BepInEx clamps to. Booleans, the hotkey, the two enums and the two comma-separated strings are
 * bound without a range. The file holds no other logic: reading and applying these values happens
 * outside it.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace REPOOptimizer;

/// <summary>
/// Holds one ConfigEntry per setting, 47 in total. Every property has only a getter, so the entries
/// created by the constructor are never replaced; only their Value can change.
/// </summary>
internal sealed class OptimizerConfig
{
    public ConfigEntry<bool> Enabled { get; }
    /// <summary>
    /// KeyboardShortcut entries can also carry modifier keys, so a user may change the F8 default
    /// to a key combination in the config file.
    /// </summary>
    public ConfigEntry<KeyboardShortcut> ToggleHotkey { get; }
    public ConfigEntry<float> ScanIntervalSeconds { get; }
    /// <summary>
    /// Works together with ScanBatchIntervalSeconds; the defaults of 32 and 0.05 are traced at the
    /// binding of this value in the constructor.
    /// </summary>
    public ConfigEntry<int> ScanBatchSize { get; }
    public ConfigEntry<float> ScanBatchIntervalSeconds { get; }
    public ConfigEntry<bool> VerboseLogging { get; }
    public ConfigEntry<bool> ReapplyQualitySettings { get; }
    public ConfigEntry<float> ReapplyIntervalSeconds { get; }

    public ConfigEntry<bool> EnableTextureStreaming { get; }
    public ConfigEntry<int> TextureStreamingBudgetMB { get; }
    public ConfigEntry<bool> EnableUnloadUnusedAssets { get; }
    public ConfigEntry<float> UnloadUnusedAssetsDelaySeconds { get; }
    public ConfigEntry<float> UnloadUnusedAssetsCooldownSeconds { get; }
    public ConfigEntry<float> UnloadUnusedAssetsCombatRadius { get; }
    public ConfigEntry<bool> UnloadUnusedAssetsInMultiplayer { get; }
    public ConfigEntry<bool> UnloadUnusedAssetsRequireNoHeldItem { get; }

    public ConfigEntry<bool> EnableDistanceAnimatorCulling { get; }
    public ConfigEntry<float> DistanceAnimatorCullingMeters { get; }
    public ConfigEntry<float> DistanceAnimatorCullingIntervalSeconds { get; }
    public ConfigEntry<AnimatorCullingModeOption> DistanceAnimatorCullingMode { get; }

    public ConfigEntry<bool> EnableRenderScale { get; }
    public ConfigEntry<float> RenderScale { get; }
    public ConfigEntry<bool> EnableTextureMipLimit { get; }
    public ConfigEntry<int> TextureMipLimit { get; }
    public ConfigEntry<bool> DisableMsaa { get; }
    public ConfigEntry<bool> DisableAnisotropicFiltering { get; }
    public ConfigEntry<bool> DisableSoftParticles { get; }
    public ConfigEntry<bool> EnableLodControl { get; }
    public ConfigEntry<float> LodBias { get; }
    public ConfigEntry<int> MaximumLodLevel { get; }
    public ConfigEntry<bool> DisableShadowCascades { get; }
    public ConfigEntry<bool> DisableLodCrossFade { get; }
    public ConfigEntry<bool> DisableCameraHdr { get; }

    public ConfigEntry<bool> EnablePostProcessingCleanup { get; }
    public ConfigEntry<string> DisabledPostEffects { get; }
    public ConfigEntry<bool> PatchVolumeOnEnable { get; }

    public ConfigEntry<bool> EnableLightOptimization { get; }
    public ConfigEntry<bool> DisableLightShadows { get; }
    public ConfigEntry<float> ShadowDistance { get; }
    public ConfigEntry<bool> ForceVertexLighting { get; }
    public ConfigEntry<bool> PreservePlayerFlashlight { get; }
    public ConfigEntry<FlashlightRenderModeOption> FlashlightRenderMode { get; }
    public ConfigEntry<string> FlashlightNameHints { get; }

    public ConfigEntry<bool> EnableParticleOptimization { get; }
    public ConfigEntry<int> MaxParticles { get; }
    public ConfigEntry<bool> DisableParticleCollisions { get; }
    public ConfigEntry<bool> DisableParticleTriggers { get; }

    /// <summary>
    /// Binding order here only decides the order of entries in the generated file. Values already
    /// saved by the user are matched by section and key, not by position.
    /// </summary>
    public OptimizerConfig(ConfigFile config)
    {
        // Bind takes section, key, default and description. BepInEx stores the value under section
        // plus key, so renaming either string orphans the user's saved value and the default is
        // used instead.
        Enabled = config.Bind("General", "Enabled", true,
            "EN: Enable aggressive optimization at startup. / RU: Включать агрессивную оптимизацию при запуске.");
        // The plain-string description overload used here attaches no AcceptableValueRange. Only
        // the bindings that pass a ConfigDescription with a range get clamped.
        ToggleHotkey = config.Bind("General", "ToggleHotkey", new KeyboardShortcut(KeyCode.F8),
            "EN: Hotkey to toggle aggressive mode in game. / RU: Горячая клавиша переключения агрессивного режима.");
        // The range is 0.5–10 s. BepInEx clamps stored values outside it, so 0.1 written in the
        // file is read as 0.5.
        ScanIntervalSeconds = config.Bind("General", "ScanIntervalSeconds", 2f,
            new ConfigDescription("EN: How often to look for newly spawned lights/particles. / RU: Интервал поиска новых источников света и частиц (сек).", new AcceptableValueRange<float>(0.5f, 10f)));
        // Example with the defaults: 32 objects per batch and a 0.05 s pause allow at most about
        // 640 objects per second. At that pace, 3,200 candidate objects take roughly 5 s for one
        // full pass.
        ScanBatchSize = config.Bind("General", "ScanBatchSize", 32,
            new ConfigDescription("EN: How many scene objects to process per time-slice batch. Lower = smoother but slower scans. / RU: Сколько объектов сцены обрабатывать за одну порцию. Меньше = плавнее, но сканирование дольше.", new AcceptableValueRange<int>(8, 256)));
        // 0 lies inside the 0–1 range and, per the help text, means a batch every frame. Unlike
        // the other General timing values, this one can therefore be zero.
        ScanBatchIntervalSeconds = config.Bind("General", "ScanBatchIntervalSeconds", 0.05f,
            new ConfigDescription("EN: Pause between time-slice batches in seconds (0 = every frame). / RU: Пауза между порциями в секундах (0 = каждый кадр).", new AcceptableValueRange<float>(0f, 1f)));
        VerboseLogging = config.Bind("General", "VerboseLogging", false,
            "EN: Log every scan and per-object details. / RU: Подробный лог каждого сканирования.");
        ReapplyQualitySettings = config.Bind("General", "ReapplyQualitySettings", true,
            "EN: Re-assert QualitySettings every few seconds, because the in-game graphics menu overwrites them. / RU: Повторно применять QualitySettings каждые несколько секунд, так как меню графики игры их перезаписывает.");
        // The lower bound of 2 s limits how often quality settings can be re-asserted, even if a
        // smaller number is typed into the file.
        ReapplyIntervalSeconds = config.Bind("General", "ReapplyIntervalSeconds", 15f,
            new ConfigDescription("EN: How often to re-assert quality settings (seconds). / RU: Интервал автоматического переприменения настроек качества (сек).", new AcceptableValueRange<float>(2f, 120f)));

        // Memory and streaming
        EnableTextureStreaming = config.Bind("Memory", "EnableTextureStreaming", true,
            "EN: Enable texture streaming (streaming mipmaps) to reduce texture memory usage. / RU: Включить streaming mipmaps для снижения потребления памяти текстурами.");
        // Per its help text, 0 means keeping the game's own budget rather than a zero-megabyte
        // budget. The default of 512 lies well inside the 0–4096 range.
        TextureStreamingBudgetMB = config.Bind("Memory", "TextureStreamingBudgetMB", 512,
            new ConfigDescription("EN: Texture streaming memory budget in MB (0 = keep the game value). Lower = less RAM/VRAM, more texture pop-in. / RU: Бюджет памяти streaming-текстур в МБ (0 = оставить значение игры). Ниже = меньше ОЗУ/VRAM, но больше подгрузок текстур.", new AcceptableValueRange<int>(0, 4096)));
        EnableUnloadUnusedAssets = config.Bind("Memory", "EnableUnloadUnusedAssets", true,
            "EN: Call Resources.UnloadUnusedAssets after scene loads to free unused assets. / RU: Вызывать Resources.UnloadUnusedAssets после загрузки сцен для освобождения неиспользуемых ассетов.");
        // The delay (3–120 s) and the cooldown on the next binding (30–600 s) are separate limits.
        // With the defaults, unloading waits 15 s after a scene load and is not repeated within
        // 180 s.
        UnloadUnusedAssetsDelaySeconds = config.Bind("Memory", "UnloadUnusedAssetsDelaySeconds", 15f,
            new ConfigDescription("EN: Delay after a scene load before unloading unused assets (seconds). / RU: Задержка после загрузки сцены перед выгрузкой ассетов (сек).", new AcceptableValueRange<float>(3f, 120f)));
        UnloadUnusedAssetsCooldownSeconds = config.Bind("Memory", "UnloadUnusedAssetsCooldownSeconds", 180f,
            new ConfigDescription("EN: Minimum time between unload calls (seconds). / RU: Минимальный интервал между выгрузками (сек).", new AcceptableValueRange<float>(30f, 600f)));
        // Per the help text, 0 turns the enemy proximity check off, so the lower bound of the
        // range also acts as an off switch. The default of 25 m lies inside 0–60.
        UnloadUnusedAssetsCombatRadius = config.Bind("Memory", "UnloadUnusedAssetsCombatRadius", 25f,
            new ConfigDescription("EN: Skip unloading if an enemy is within this radius of the local player (0 = no check). / RU: Не выгружать ассеты, если враг ближе этого радиуса к игроку (0 = без проверки).", new AcceptableValueRange<float>(0f, 60f)));
        UnloadUnusedAssetsInMultiplayer = config.Bind("Memory", "UnloadUnusedAssetsInMultiplayer", true,
            "EN: Allow unloading in multiplayer. The call is local and does not touch network state. / RU: Разрешить выгрузку в мультиплеере. Вызов локальный и не затрагивает сеть.");
        // Together with the multiplayer switch and the combat radius, this forms a set of
        // conditions the help text describes for skipping an unload.
        UnloadUnusedAssetsRequireNoHeldItem = config.Bind("Memory", "UnloadUnusedAssetsRequireNoHeldItem", true,
            "EN: Skip unloading while the local player is holding an item. / RU: Не выгружать, пока локальный игрок держит предмет.");

        // CPU
        EnableDistanceAnimatorCulling = config.Bind("CPU", "EnableDistanceAnimatorCulling", true,
            "EN: Reduce Animator CPU cost for distant objects that are not networked or gameplay-critical. / RU: Снижать нагрузку Animator для далёких объектов, не связанных с сетью и геймплеем.");
        // The range is 10–200 m with a default of 45 m. The next binding sets how often this
        // distance is re-evaluated, within 0.5–10 s.
        DistanceAnimatorCullingMeters = config.Bind("CPU", "DistanceAnimatorCullingMeters", 45f,
            new ConfigDescription("EN: Distance from the local player at which distant animators are culled. / RU: Дистанция от игрока, после которой далёкие аниматоры отключаются.", new AcceptableValueRange<float>(10f, 200f)));
        DistanceAnimatorCullingIntervalSeconds = config.Bind("CPU", "DistanceAnimatorCullingIntervalSeconds", 2f,
            new ConfigDescription("EN: How often distance culling is re-evaluated (seconds). / RU: Как часто пересчитывается дистанция отключения аниматоров (сек).", new AcceptableValueRange<float>(0.5f, 10f)));
        // For an enum-typed entry, BepInEx stores the member name as text. Renaming a member of
        // AnimatorCullingModeOption therefore stops existing file values from matching it.
        DistanceAnimatorCullingMode = config.Bind("CPU", "DistanceAnimatorCullingMode", AnimatorCullingModeOption.UpdateTransforms,
            "EN: Culling mode for distant animators: UpdateTransforms (safer) or Completely (faster). / RU: Режим отключения далёких аниматоров: UpdateTransforms (безопаснее) или Completely (быстрее).");

        // Rendering and quality
        EnableRenderScale = config.Bind("Rendering", "EnableRenderScale", true,
            "EN: Apply URP render scale. / RU: Применять URP render scale.");
        // Worked example: a scale of 0.75 on a 1920×1080 output renders the 3D scene at 1440×810,
        // about 56% of the pixels. At the lower bound of 0.5, the scene is rendered at 960×540.
        RenderScale = config.Bind("Rendering", "RenderScale", 0.75f,
            new ConfigDescription("EN: URP render scale (0.5-1.0). Lower = faster, blurrier 3D. / RU: Масштаб рендера URP (0.5-1.0). Ниже = быстрее, но размытее 3D.", new AcceptableValueRange<float>(0.5f, 1f)));
        EnableTextureMipLimit = config.Bind("Rendering", "EnableTextureMipLimit", true,
            "EN: Reduce texture resolution via global mipmap limit. / RU: Снижать разрешение текстур через глобальный mipmap limit.");
        // Each step halves texture width and height. A 2048-pixel texture is used at 1024 with the
        // default of 1, and at 256 with the maximum of 3.
        TextureMipLimit = config.Bind("Rendering", "TextureMipLimit", 1,
            new ConfigDescription("EN: Texture mip limit: 0 = full, 1 = half, 2 = quarter, 3 = eighth. / RU: Лимит мип-уровней текстур: 0 = полное, 1 = половина, 2 = четверть, 3 = восьмая часть.", new AcceptableValueRange<int>(0, 3)));
        DisableMsaa = config.Bind("Rendering", "DisableMsaa", true,
            "EN: Disable MSAA in QualitySettings and URP asset. / RU: Отключить MSAA в QualitySettings и URP-ассете.");
        DisableAnisotropicFiltering = config.Bind("Rendering", "DisableAnisotropicFiltering", true,
            "EN: Disable anisotropic filtering. / RU: Отключить анизотропную фильтрацию.");
        DisableSoftParticles = config.Bind("Rendering", "DisableSoftParticles", true,
            "EN: Disable soft particles. / RU: Отключить мягкие частицы.");
        EnableLodControl = config.Bind("Rendering", "EnableLodControl", true,
            "EN: Apply LOD bias / maximum LOD level. / RU: Применять LOD bias и максимальный LOD-уровень.");
        // The default of 0.55 sits within the 0.1–2 range. Per the help text, lower values switch
        // to low-detail LODs sooner.
        LodBias = config.Bind("Rendering", "LodBias", 0.55f,
            new ConfigDescription("EN: LOD bias. Lower = lower-detail LODs sooner. / RU: LOD bias. Ниже = раньше включаются низкодетальные LOD.", new AcceptableValueRange<float>(0.1f, 2f)));
        // The cap is 2. The default of 0 keeps every LOD level, which is the least aggressive
        // choice this range allows.
        MaximumLodLevel = config.Bind("Rendering", "MaximumLodLevel", 0,
            new ConfigDescription("EN: Maximum LOD level (0 = all LODs, 1+ = more aggressive). / RU: Максимальный LOD-уровень (0 = все LOD, 1+ = агрессивнее).", new AcceptableValueRange<int>(0, 2)));
        // The help text ties the saving here to shadows already being disabled, which
        // DisableLightShadows and ShadowDistance in the Lighting section govern.
        DisableShadowCascades = config.Bind("Rendering", "DisableShadowCascades", true,
            "EN: Set shadow cascades to 0 (free once shadows are disabled). / RU: Обнулить каскады теней (бесплатно, когда тени уже отключены).");
        DisableLodCrossFade = config.Bind("Rendering", "DisableLodCrossFade", true,
            "EN: Disable LOD cross-fade to remove popping and save CPU. / RU: Отключить LOD cross-fade, чтобы убрать «прыжки» объектов и разгрузить CPU.");
        // This is the only Rendering switch that defaults to false. Its help text notes that it
        // slightly changes lighting.
        DisableCameraHdr = config.Bind("Rendering", "DisableCameraHdr", false,
            "EN: Disable HDR on scene cameras. Saves fill rate, slightly changes lighting. / RU: Отключить HDR у камер сцены. Экономит fill rate, немного меняет освещение.");

        // Post-processing
        EnablePostProcessingCleanup = config.Bind("Post-Processing", "EnablePostProcessingCleanup", true,
            "EN: Disable only heavy post-processing effects, keep color/exposure. / RU: Отключать только тяжёлые пост-эффекты, сохраняя цвет и экспозицию.");
        // One comma-separated string serves both the URP and PPv2 post-processing stacks. Names
        // such as Bloom and Vignette appear in both, while FilmGrain/Grain and
        // ScreenSpaceAmbientOcclusion/AmbientOcclusion are the stack-specific spellings of the
        // same effects.
        DisabledPostEffects = config.Bind("Post-Processing", "DisabledPostEffects", "Bloom,MotionBlur,ScreenSpaceAmbientOcclusion,DepthOfField,ChromaticAberration,FilmGrain,Vignette,AmbientOcclusion,Grain",
            "EN: Comma-separated effect type names to disable. / RU: Имена типов эффектов через запятую. URP: Bloom, MotionBlur, ScreenSpaceAmbientOcclusion, DepthOfField, ChromaticAberration, FilmGrain, Vignette. PPv2: Bloom, MotionBlur, AmbientOcclusion, DepthOfField, ChromaticAberration, Grain, Vignette.");
        // Per the help text, this covers volumes enabled later on, in addition to the periodic
        // scan timed by ScanIntervalSeconds.
        PatchVolumeOnEnable = config.Bind("Post-Processing", "PatchVolumeOnEnable", true,
            "EN: Harmony patch Volume.OnEnable/PostProcessVolume.OnEnable so new volumes are cleaned automatically. / RU: Harmony-патч OnEnable новых Volume/PostProcessVolume.");

        // Lighting and shadows
        EnableLightOptimization = config.Bind("Lighting", "EnableLightOptimization", true,
            "EN: Optimize lights and global shadows. / RU: Оптимизировать источники света и глобальные тени.");
        DisableLightShadows = config.Bind("Lighting", "DisableLightShadows", true,
            "EN: Disable all real-time shadows. / RU: Отключить все реалтайм-тени.");
        // The default of 0 removes shadows completely, per the help text. Values up to 200 m keep
        // shadows but shorten their reach.
        ShadowDistance = config.Bind("Lighting", "ShadowDistance", 0f,
            new ConfigDescription("EN: Global shadow distance in meters when shadows are optimized (0 = fully remove). / RU: Дальность теней в метрах при оптимизации освещения (0 = полностью убрать).", new AcceptableValueRange<float>(0f, 200f)));
        // The flashlight is exempt from this setting. PreservePlayerFlashlight and
        // FlashlightRenderMode below decide what the detected flashlight gets instead, with Auto
        // as the default mode.
        ForceVertexLighting = config.Bind("Lighting", "ForceVertexLighting", true,
            "EN: Force vertex lighting for non-flashlight lights. / RU: Вершинное освещение для всех источников, кроме фонарика.");
        PreservePlayerFlashlight = config.Bind("Lighting", "PreservePlayerFlashlight", true,
            "EN: Keep the player flashlight on Auto/ForcePixel to avoid blocky walls. / RU: Оставлять фонарик игрока на Auto/ForcePixel, чтобы стены не стали «лесенкой».");
        FlashlightRenderMode = config.Bind("Lighting", "FlashlightRenderMode", FlashlightRenderModeOption.Auto,
            "EN: Render mode for detected player flashlight. / RU: Режим рендера для найденного фонарика игрока.");
        // These name fragments are comma-separated, like DisabledPostEffects. The default list
        // includes the broad fragment player next to the lamp-like names.
        FlashlightNameHints = config.Bind("Lighting", "FlashlightNameHints", "flashlight,torch,lantern,headlamp,player",
            "EN: Comma-separated name fragments used to detect the player flashlight. / RU: Фрагменты имён для поиска фонарика игрока через запятую.");

        // Particles
        EnableParticleOptimization = config.Bind("Particles", "EnableParticleOptimization", true,
            "EN: Limit particle counts and disable particle physics. / RU: Ограничивать количество частиц и отключать физику частиц.");
        // This is a per-ParticleSystem cap with a default of 25. Because 0 lies inside the 0–1000
        // range, a system can be limited to no particles at all.
        MaxParticles = config.Bind("Particles", "MaxParticles", 25,
            new ConfigDescription("EN: Maximum particles per ParticleSystem. / RU: Максимум частиц на одну ParticleSystem.", new AcceptableValueRange<int>(0, 1000)));
        DisableParticleCollisions = config.Bind("Particles", "DisableParticleCollisions", true,
            "EN: Disable ParticleSystem collision module. / RU: Отключить модуль коллизий частиц.");
        // This is the last of the three particle switches. It and the collision switch are plain
        // booleans without a range, unlike MaxParticles.
        DisableParticleTriggers = config.Bind("Particles", "DisableParticleTriggers", true,
            "EN: Disable ParticleSystem trigger module. / RU: Отключить модуль триггеров частиц.");
    }
}

/// <summary>
/// Culling mode for distant animators, stored in the config by member name: UpdateTransforms is
/// the safer choice, Completely the faster one.
/// </summary>
internal enum AnimatorCullingModeOption
{
    UpdateTransforms,
    Completely
}

/// <summary>
/// Render mode for the detected player flashlight, stored in the config by member name.
/// </summary>
internal enum FlashlightRenderModeOption
{
    Auto,
    ForcePixel
}
