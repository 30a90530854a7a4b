// Job 7: animator distance culling.
using UnityEngine;
using Xunit;

namespace Optimizer.Tests;

public class AnimatorCullingTests : PluginHost
{
    /// <summary>
    /// Puts T on an owner at x 80 and an Animator on a child of it, also at x 80, because Add sets
    /// the world position after parenting.
    /// </summary>
    private static Animator Under<T>(string name) where T : Component
    {
        var owner = Add<T>(name + " Owner", 80f);
        return Add<Animator>(name, 80f, owner.gameObject);
    }

    [Fact]
    public void FarAnimatorsCulled_NearAndExcludedKept_PlayerMoveFlipsThem_ModeOffRestores()
    {
        var player = Add<PhysGrabber>("Player").gameObject;
        var near = Add<Animator>("Clock", 10f);
        var far = Add<Animator>("Ceiling Fan", 80f);
        var rootMotion = Add<Animator>("Crate", 80f);
        rootMotion.applyRootMotion = true;
        var physics = Add<Animator>("Swing", 80f);
        physics.updateMode = AnimatorUpdateMode.AnimatePhysics;
        // All five stand 80 units from the player, as the culled fan does, so only root motion,
        // the physics update mode or the owner's component can keep them at AlwaysAnimate.
        var excluded = new[] { rootMotion, physics, Under<Enemy>("Duck"), Under<Photon.Pun.PhotonView>("Door Hinge"), Under<Canvas>("Menu") };

        LoadAndStart();
        EngineHost.Run(1);

        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, far.cullingMode);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, near.cullingMode);
        Assert.All(excluded, a => Assert.Equal(AnimatorCullingMode.AlwaysAnimate, a.cullingMode));

        // Moving the player to x 80 swaps the distances: the fan becomes 0 away and the clock 70
        // away, and the asserts expect the swap within 2.1 seconds.
        player.transform.position = new Vector3(80f, 0f, 0f);
        EngineHost.Run(2.1);

        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, far.cullingMode);
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, near.cullingMode);
        Assert.All(excluded, a => Assert.Equal(AnimatorCullingMode.AlwaysAnimate, a.cullingMode));

        // No frame runs after this, so the restore is expected to happen as the entry changes.
        Set("General", "Enabled", "false");
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, near.cullingMode);
    }

    [Fact]
    public void WithoutPhysGrabber_TheMainCameraIsThePlayer_AndTheConfiguredModeIsUsed()
    {
        // With no PhysGrabber, the tagged camera at x 100 is the reference point, so Fan at 80 is
        // 20 away and Clock at 10 is 90 away, the reverse of what the variable names say.
        var camera = Add<Camera>("Main Camera", 100f);
        camera.gameObject.tag = "MainCamera";
        var nearCamera = Add<Animator>("Fan", 80f);
        nearCamera.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        var farCamera = Add<Animator>("Clock", 10f);

        LoadAndStart("[CPU]\nDistanceAnimatorCullingMode = Completely\n");
        EngineHost.Run(1);

        Assert.Equal(AnimatorCullingMode.CullCompletely, farCamera.cullingMode);
        // Fan is near but was already set to CullUpdateTransforms, and it is expected to keep that
        // mode.
        Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, nearCamera.cullingMode);
    }
}
