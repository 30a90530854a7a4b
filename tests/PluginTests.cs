// Jobs 1, 2, 3, 9 and 10: load, hotkey, live settings, scene load and teardown, through Plugin.
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOOptimizer;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using Object = UnityEngine.Object;

namespace Optimizer.Tests;

/// <summary>
/// Drives the plugin through a simulated engine host and checks only what can be observed: the
/// rewritten config file, quality and pipeline values, log line counts and Harmony patch state.
/// Each test loads config text, advances frames or seconds through EngineHost, and asserts both
/// before and after a step to pin down exactly when a change lands, such as one frame after load or
/// scene load, or only after a half-second wait. Restoration is checked by comparing a snapshot of
/// every public static QualitySettings property taken before loading with one taken after turning
/// off or tearing down.
/// </summary>
public class PluginTests : PluginHost
{
    /// <summary>
    /// Reads every public static QualitySettings property into an array, so two snapshots can be
    /// compared element by element with Assert.Equal.
    /// </summary>
    private static object[] QualitySnapshot() =>
        typeof(QualitySettings).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => p.GetValue(null)).ToArray();

    [Fact]
    public void Load_WritesDefaults_ReadsAndClampsFileValues_TurnsOnOneFrameLater()
    {
        // RenderScale 0.1 lies below the allowed range, so the written file must show 0.5, while
        // the user's MaxParticles 10 is kept as written and missing General keys get their
        // defaults.
        Load("[Rendering]\nRenderScale = 0.1\n\n[Particles]\n# a user's own value\nMaxParticles = 10\n");

        var written = File.ReadAllText(ConfigFilePath);
        Assert.Contains("[General]", written);
        Assert.Contains("Enabled = true", written);
        Assert.Contains("ToggleHotkey = F8", written);
        Assert.Contains("MaxParticles = 10", written);
        Assert.Contains("RenderScale = 0.5", written);
        Assert.Equal(1, CountLines("Performance Optimizer v1.2.1 loaded. Aggressive mode: ON."));
        // Right after load nothing is applied yet: antiAliasing still holds 4 and renderScale 1.
        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(1f, Pipeline.renderScale);

        // One frame later the clamped values take effect.
        EngineHost.Frame();

        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(0.5f, Pipeline.renderScale);
    }

    [Fact]
    public void Load_WithEnabledFalse_StaysOff()
    {
        Load("[General]\nEnabled = false\n");
        // A full second passes, so any deferred apply would already have run.
        EngineHost.Run(1);

        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(1f, Pipeline.renderScale);
    }

    /// <summary>
    /// Holds the keys down for one frame and releases them on the next, so each tap gives a single
    /// key-down.
    /// </summary>
    private void Tap(params KeyCode[] keys)
    {
        foreach (var key in keys) EngineHost.Press(key);
        EngineHost.Frame();
        foreach (var key in keys) EngineHost.Release(key);
        EngineHost.Frame();
    }

    [Fact]
    public void Hotkey_FlipsEnabled_OffRestoresAndOnAppliesAgain()
    {
        // Taken before loading, so turning off must bring back the exact pre-plugin values.
        var before = QualitySnapshot();
        LoadAndStart();

        Tap(KeyCode.F8);
        // The hotkey writes the new state into the config entry itself.
        Assert.Equal("false", Plugin.Config["General", "Enabled"].GetSerializedValue());
        Assert.Equal(before, QualitySnapshot());
        Assert.Equal(1f, Pipeline.renderScale);
        Assert.Equal(1, CountLines("[Config] Aggressive mode OFF. Original settings restored."));

        // Turning back on applies the defaults again, where render scale is 0.75.
        Tap(KeyCode.F8);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(0.75f, Pipeline.renderScale);
    }

    [Fact]
    public void Hotkey_NeedsItsModifiers_AndAPressWhileQueuedIsIgnored()
    {
        LoadAndStart();
        Set("General", "ToggleHotkey", "F8 + LeftControl");

        // With a modifier in the hotkey string, F8 alone must not toggle, so antiAliasing stays at
        // its applied 0.
        Tap(KeyCode.F8);
        Assert.Equal(0, QualitySettings.antiAliasing);

        // F8 goes down on two frames in a row: the second lands while the first toggle is queued.
        EngineHost.Press(KeyCode.LeftControl);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Frame();
        EngineHost.Release(KeyCode.F8);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Frame();
        EngineHost.Release(KeyCode.F8);
        EngineHost.Release(KeyCode.LeftControl);
        EngineHost.Run(0.5);

        // antiAliasing back at 4 shows exactly one toggle ran; a second one would have turned the
        // mode on again.
        Assert.Equal(4, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Hotkey_FallsBackToTheInputSystem_WhenLegacyInputThrows()
    {
        LoadAndStart();
        // With legacy input disabled, the tap must still toggle through the Input System path, and
        // the switch is logged once.
        EngineHost.LegacyInputEnabled = false;

        Tap(KeyCode.F8);

        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(1, CountLines("switching to Input System fallback"));
    }

    [Fact]
    public void LiveSettings_ReappliedAtMostOncePerHalfSecond()
    {
        LoadAndStart();
        // Lets start-up settle so the first change below is picked up on the very next frame.
        EngineHost.Run(1);

        Set("Rendering", "RenderScale", "0.6");
        // Set alone changes nothing until a frame runs.
        Assert.Equal(0.75f, Pipeline.renderScale);
        EngineHost.Frame();
        Assert.Equal(0.6f, Pipeline.renderScale);

        // A second change within half a second of the first is held: after 0.4 s the old value
        // remains, by 0.6 s it lands, giving two re-apply log lines in all.
        Set("Rendering", "RenderScale", "0.9");
        EngineHost.Run(0.4);
        Assert.Equal(0.6f, Pipeline.renderScale);
        EngineHost.Run(0.2);
        Assert.Equal(0.9f, Pipeline.renderScale);
        Assert.Equal(2, CountLines("optimizer re-applied live"));
    }

    [Fact]
    public void LiveSettings_WhileOff_AreNotApplied()
    {
        LoadAndStart();
        // Once off through the config entry, later changes must be neither applied nor logged.
        Set("General", "Enabled", "false");

        Set("Rendering", "RenderScale", "0.6");
        EngineHost.Run(1);

        Assert.Equal(1f, Pipeline.renderScale);
        Assert.Equal(0, CountLines("optimizer re-applied live"));
    }

    [Fact]
    public void SceneLoad_AppliesOneFrameLater_AndLogsOneSummary()
    {
        LoadAndStart();
        EngineHost.Run(12);
        // Twelve seconds run before and after the scene load, and the summary count must rise by
        // exactly one across the second stretch.
        int summariesBefore = CountLines("[Optimizer] Summary");

        Light lamp = null;
        // The scene raises antiAliasing to 8 and adds one light, one volume with Bloom and one
        // post-processing volume with ambient occlusion, which yield the summary's volumes=2,
        // post-FX disabled=2 and lights=1/1.
        EngineHost.LoadScene("Level - Manor", () =>
        {
            QualitySettings.antiAliasing = 8;
            lamp = Add<Light>("Lamp");
            Add<Volume>("Global Volume").profile = new VolumeProfile { components = { new UnityEngine.Rendering.Universal.Bloom() } };
            Add<PostProcessVolume>("Post Volume").profile = new PostProcessProfile { settings = { new AmbientOcclusion() } };
        });
        Assert.Equal(8, QualitySettings.antiAliasing);

        // One frame after the load, the scene's global settings are applied and logged once.
        EngineHost.Frame();
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(1, CountLines("[Scene] 'Level - Manor' global settings applied"));

        EngineHost.Run(12);
        Assert.Equal(summariesBefore + 1, CountLines("[Optimizer] Summary"));
        Assert.Contains("volumes=2, post-FX disabled=2, lights=1/1,", LogLines.Last(l => l.Contains("[Optimizer] Summary")));
        Assert.Equal(LightShadows.None, lamp.shadows);
    }

    [Fact]
    public void SceneLoad_WhileOff_ChangesNothing()
    {
        LoadAndStart();
        Set("General", "Enabled", "false");

        EngineHost.LoadScene("Level - Manor", () => Add<Light>("Lamp"));
        EngineHost.Run(3);

        // No [Scene] line and the lamp keeping Soft shadows show that no scene handling ran while
        // off.
        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(LightShadows.Soft, Object.FindObjectsOfType<Light>(true).Single().shadows);
        Assert.Equal(0, CountLines("[Scene]"));
    }

    [Fact]
    public void Teardown_RestoresEverySetting_AndRemovesTheHarmonyPatches()
    {
        var before = QualitySnapshot();
        LoadAndStart();
        EngineHost.Run(3);
        // Patches exist under the plugin's GUID while running, so the later check proves teardown
        // removed them.
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));

        // No frame is advanced after the destroy, so restoration and unpatching must happen during
        // it.
        Object.Destroy(Manager);

        Assert.Equal(before, QualitySnapshot());
        Assert.Equal(1f, Pipeline.renderScale);
        Assert.Equal(4, Pipeline.msaaSampleCount);
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        // Beyond the GUID check, Volume.OnEnable, looked up including non-public methods, must
        // have no postfixes left.
        Assert.Empty(Harmony.GetPatchInfo(typeof(Volume).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)).Postfixes);
    }
}
