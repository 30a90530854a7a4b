// Jobs 4 and 5: quality settings and the pipeline asset, and the post-processing cleanup.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering.Universal;
using Xunit;
using Bloom = UnityEngine.Rendering.Universal.Bloom;

namespace Optimizer.Tests;

public class GraphicsTests : PluginHost
{
    [Fact]
    public void Quality_LoweredAsConfigured_AndTheOriginalsCapturedOnceAreRestored()
    {
        LoadAndStart();

        // These lowered values are expected right after the starting frame, with no further run.
        // Render scale and MSAA are read from the PluginHost pipeline asset, which starts at 1 and
        // 4.
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
        Assert.False(QualitySettings.softParticles);
        Assert.Equal(0.55f, QualitySettings.lodBias);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0f, QualitySettings.shadowDistance);
        Assert.Equal(0, QualitySettings.shadowCascades);
        Assert.False(QualitySettings.enableLODCrossFade);
        Assert.True(QualitySettings.streamingMipmapsActive);
        Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(0.75f, Pipeline.renderScale);
        Assert.Equal(1, Pipeline.msaaSampleCount);

        // A later apply must not capture the lowered values as originals.
        Set("Rendering", "LodBias", "1");
        // One second lets the new LOD bias apply. The restore below must still give 2, the value
        // from before the first apply, not 1 or 0.55.
        EngineHost.Run(1);
        Set("General", "Enabled", "false");

        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
        Assert.True(QualitySettings.softParticles);
        Assert.Equal(2f, QualitySettings.lodBias);
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(60f, QualitySettings.shadowDistance);
        Assert.Equal(4, QualitySettings.shadowCascades);
        Assert.True(QualitySettings.enableLODCrossFade);
        Assert.False(QualitySettings.streamingMipmapsActive);
        Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(1f, Pipeline.renderScale);
        Assert.Equal(4, Pipeline.msaaSampleCount);
    }

    [Fact]
    public void Quality_ReassertedEveryInterval_OnlyWhileReapplyIsOn()
    {
        LoadAndStart("[General]\nReapplyIntervalSeconds = 5\n");
        // Set after the start, so only a reapply can lower it again: it is still 8 at 4.5 seconds
        // and back to 0 by 5.5 seconds with a 5-second interval.
        QualitySettings.antiAliasing = 8;

        EngineHost.Run(4.5);
        Assert.Equal(8, QualitySettings.antiAliasing);
        EngineHost.Run(1);
        Assert.Equal(0, QualitySettings.antiAliasing);

        Set("General", "ReapplyQualitySettings", "false");
        // One frame lets the switched-off option take effect before the value changes again. The
        // 12 seconds that follow span two 5-second intervals with no reassert.
        EngineHost.Frame();
        QualitySettings.antiAliasing = 8;
        EngineHost.Run(12);
        Assert.Equal(8, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Quality_OptionsOffKeepOrGiveBackTheGameValues_AndANewPipelineAssetLeavesTheOldOneRestored()
    {
        // A budget of 0 in the config is expected to leave this game value of 300 untouched.
        QualitySettings.streamingMipmapsMemoryBudget = 300f;
        LoadAndStart("[Memory]\nTextureStreamingBudgetMB = 0\n\n[Rendering]\nEnableLodControl = false\nEnableRenderScale = false\n");
        Assert.Equal(300f, QualitySettings.streamingMipmapsMemoryBudget);
        Assert.Equal(2f, QualitySettings.lodBias);
        Assert.Equal(1f, Pipeline.renderScale);
        // MSAA still drops from 4 to 1 even though EnableRenderScale is off.
        Assert.Equal(1, Pipeline.msaaSampleCount);

        Set("Rendering", "EnableTextureMipLimit", "false");
        var next = new UniversalRenderPipelineAsset { renderScale = 1f, msaaSampleCount = 8 };
        // GraphicsSettings.currentRenderPipeline prefers the quality level's asset over the
        // default. After one frame, the old asset is expected back at 4 MSAA and the new one
        // lowered from 8 to 1.
        QualitySettings.renderPipeline = next;
        EngineHost.Frame();

        Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(4, Pipeline.msaaSampleCount);
        Assert.Equal(1, next.msaaSampleCount);
    }

    /// <summary>
    /// The profile is assigned after Add, so the OnEnable that AddComponent runs sees no profile
    /// yet.
    /// </summary>
    private static Volume UrpVolume(params VolumeComponent[] components)
    {
        var volume = Add<Volume>("Global Volume");
        volume.profile = new VolumeProfile();
        volume.profile.components.AddRange(components);
        return volume;
    }

    [Fact]
    public void PostProcessing_ListedEffectsOff_ProtectedAndUnlistedKept_OnlyThoseTurnedOffRestored()
    {
        // Through the alias, Bloom here is the URP Volume effect, not the post-processing class of
        // the same name.
        var bloom = new Bloom();
        var grainAlreadyOff = new FilmGrain { active = false };
        var depthOfField = new DepthOfField();
        var colorAdjustments = new ColorAdjustments();
        var tonemapping = new Tonemapping();
        // FilmGrain is listed but already off, so the restore must leave it off.
        UrpVolume(bloom, grainAlreadyOff, depthOfField, colorAdjustments, tonemapping);
        var pp = Add<PostProcessVolume>("Post Volume");
        pp.profile = new PostProcessProfile();
        var ambientOcclusion = new AmbientOcclusion();
        var colorGrading = new ColorGrading();
        pp.profile.settings.AddRange(new PostProcessEffectSettings[] { ambientOcclusion, colorGrading });

        // ColorAdjustments and ColorGrading are listed yet are asserted to stay on. DepthOfField
        // and Tonemapping are not listed.
        LoadAndStart("[Post-Processing]\nDisabledPostEffects = Bloom,FilmGrain,AmbientOcclusion,ColorAdjustments,ColorGrading\n");
        EngineHost.Run(1);

        Assert.False(bloom.active);
        Assert.False(ambientOcclusion.active);
        Assert.True(depthOfField.active);
        Assert.True(colorAdjustments.active);
        Assert.True(tonemapping.active);
        Assert.True(colorGrading.active);

        Set("General", "Enabled", "false");

        Assert.True(bloom.active);
        Assert.True(ambientOcclusion.active);
        Assert.False(grainAlreadyOff.active);
    }

    [Fact]
    public void PostProcessing_AVolumeEnabledLaterIsCleanedByTheOnEnablePatch()
    {
        LoadAndStart();
        EngineHost.Run(1);

        var vignette = new Vignette();
        var volume = UrpVolume(vignette);
        // The volume's first OnEnable ran before it had a profile, so a disable and enable cycle
        // is needed before OnEnable can see the Vignette. No frame runs in between, so the change
        // is expected inside OnEnable itself.
        volume.enabled = false;
        Assert.True(vignette.active);
        volume.enabled = true;

        Assert.False(vignette.active);

        // With no config text given, Vignette is turned off by default, and the restore puts it
        // back at once.
        Set("General", "Enabled", "false");
        Assert.True(vignette.active);
    }
}
