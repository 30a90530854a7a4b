// Job 6: lights, particle systems and cameras.
using UnityEngine;
using Xunit;

namespace Optimizer.Tests;

/// <summary>
/// Builds a small level of lights, particle systems and cameras, loads the plugin with different
/// config text, and checks per-object changes after half a second and their restoration once
/// Enabled is set to false. The level holds a spot light under Player/PlayerFlashlight, two other
/// lights with one on Hard shadows, a particle system with collision on and one capped at 200 with
/// trigger on, and a tagged main camera beside a second camera. Expected values rest on what a
/// fresh object shows here: Soft shadows, Auto render mode and 1000 max particles.
/// </summary>
public class SceneObjectTests : PluginHost
{
    private Light _flashlight, _lamp, _hall;
    private ParticleSystem _dust, _sparks;
    private Camera _mainCamera, _mapCamera;

    private void BuildLevel()
    {
        var player = new GameObject("Player");
        var holder = new GameObject("PlayerFlashlight");
        holder.transform.parent = player.transform;
        // Nested under a PlayerFlashlight holder inside Player; with default settings it keeps
        // Auto render mode while other lights go to ForceVertex.
        _flashlight = Add<Light>("Spot", parent: holder);
        _lamp = Add<Light>("Ceiling Lamp");
        _hall = Add<Light>("Hall Light");
        _hall.shadows = LightShadows.Hard;

        _dust = Add<ParticleSystem>("Dust");
        // Module structs are copied into locals and set there, the usual Unity pattern where the
        // setters write through to the system.
        var dustCollision = _dust.collision;
        dustCollision.enabled = true;
        _sparks = Add<ParticleSystem>("Sparks");
        var sparksMain = _sparks.main;
        sparksMain.maxParticles = 200;
        var sparksTrigger = _sparks.trigger;
        sparksTrigger.enabled = true;

        _mainCamera = Add<Camera>("Main Camera", parent: player);
        _mainCamera.gameObject.tag = "MainCamera";
        _mapCamera = Add<Camera>("Map Camera");
    }

    [Fact]
    public void ModeOn_LightsParticlesHandled_LaterLightPickedUp_ModeOffRestoresAll()
    {
        BuildLevel();
        LoadAndStart();
        EngineHost.Run(0.5);

        // Even the preserved flashlight loses its shadows; only its render mode is spared.
        Assert.Equal(LightShadows.None, _flashlight.shadows);
        Assert.Equal(LightRenderMode.Auto, _flashlight.renderMode);
        Assert.Equal(LightShadows.None, _hall.shadows);
        Assert.Equal(LightRenderMode.ForceVertex, _lamp.renderMode);
        Assert.Equal(LightRenderMode.ForceVertex, _hall.renderMode);
        // Both systems end at the default cap of 25, from 1000 and 200 respectively.
        Assert.Equal(25, _dust.main.maxParticles);
        Assert.Equal(25, _sparks.main.maxParticles);
        Assert.False(_dust.collision.enabled);
        Assert.False(_sparks.trigger.enabled);
        Assert.True(_mainCamera.allowHDR);

        // A light added after start is still handled within 2.5 more seconds.
        var late = Add<Light>("Late Lamp");
        EngineHost.Run(2.5);
        Assert.Equal(LightShadows.None, late.shadows);
        Assert.Equal(LightRenderMode.ForceVertex, late.renderMode);

        // Turning off restores each object's own earlier values, such as Hard for the hall light
        // and 200 for sparks.
        Set("General", "Enabled", "false");

        Assert.Equal(LightShadows.Soft, _flashlight.shadows);
        Assert.Equal(LightShadows.Hard, _hall.shadows);
        Assert.Equal(LightRenderMode.Auto, _lamp.renderMode);
        Assert.Equal(LightShadows.Soft, late.shadows);
        Assert.Equal(1000, _dust.main.maxParticles);
        Assert.Equal(200, _sparks.main.maxParticles);
        Assert.True(_dust.collision.enabled);
        Assert.True(_sparks.trigger.enabled);
    }

    [Fact]
    public void FlashlightNotPreserved_CameraHdrOff_CapAboveASystemsMaximumLeavesIt()
    {
        BuildLevel();
        // The 500 cap is above the sparks' 200, so sparks keep 200 while dust drops from 1000 to
        // 500, and collisions stay on.
        LoadAndStart("[Lighting]\nPreservePlayerFlashlight = false\n\n[Rendering]\nDisableCameraHdr = true\n\n" +
                     "[Particles]\nMaxParticles = 500\nDisableParticleCollisions = false\n");
        EngineHost.Run(0.5);

        Assert.Equal(LightRenderMode.ForceVertex, _flashlight.renderMode);
        Assert.False(_mainCamera.allowHDR);
        Assert.False(_mapCamera.allowHDR);
        Assert.Equal(500, _dust.main.maxParticles);
        Assert.Equal(200, _sparks.main.maxParticles);
        Assert.True(_dust.collision.enabled);

        Set("General", "Enabled", "false");
        // Turning off brings camera HDR back.
        Assert.True(_mainCamera.allowHDR);
    }

    [Fact]
    public void FlashlightMatchedByAHintIgnoringCase_GetsTheConfiguredMode()
    {
        BuildLevel();
        var torch = Add<Light>("Wall TORCH");
        // The hint list has spaces and a trailing comma, yet 'torch' still matches 'Wall TORCH'
        // regardless of case; the player's spot light gets ForceVertex under this hint list.
        LoadAndStart("[Lighting]\nFlashlightNameHints = lantern , torch,\nFlashlightRenderMode = ForcePixel\n");
        EngineHost.Run(0.5);

        Assert.Equal(LightRenderMode.ForcePixel, torch.renderMode);
        Assert.Equal(LightRenderMode.ForceVertex, _flashlight.renderMode);
    }
}
