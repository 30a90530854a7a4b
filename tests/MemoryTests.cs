// Job 8: unloading unused assets after a scene load, behind its delay, safety gates and cooldown.
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Optimizer.Tests;

public class MemoryTests : PluginHost
{
    private const string NoMultiplayer = "[Memory]\nUnloadUnusedAssetsInMultiplayer = false\n";
    private GameObject _enemy;

    /// <summary>
    /// Each load builds a player at x 0, a round director and an inactive loading screen, which
    /// SetGate reaches through their instances.
    /// </summary>
    private void LoadLevel() => EngineHost.LoadScene("Level - Manor", () =>
    {
        Add<PhysGrabber>("Player");
        Add<RoundDirector>("Round Director");
        Add<LoadingUI>("Loading UI").gameObject.SetActive(false);
    });

    private void SetGate(string gate, bool on)
    {
        switch (gate)
        {
            case "holding": PhysGrabber.instance.grabbed = on; break;
            case "extraction": RoundDirector.instance.extractionPointActive = on; break;
            case "loading": LoadingUI.instance.gameObject.SetActive(on); break;
            // Off sets Shop rather than Level, so a shop run is expected not to hold the unload.
            case "menu": SemiFunc.CurrentRun = on ? SemiFunc.RunKind.Menu : SemiFunc.RunKind.Shop; break;
            case "multiplayer": SemiFunc.Multiplayer = on; break;
            case "enemy":
                // Placed at x 10, close to the player at x 0.
                if (on) _enemy = Add<Enemy>("Enemy", 10f).gameObject;
                else Object.Destroy(_enemy);
                break;
        }
    }

    [Fact]
    public void AfterASceneLoad_OneUnloadOnceTheDelayHasPassed_NoneAgainWithinTheCooldown()
    {
        LoadAndStart();
        LoadLevel();

        // No unload at 14.9 seconds and one at 15.1 seconds, so the delay falls between the two.
        EngineHost.Run(14.9);
        Assert.Equal(0, EngineHost.UnloadCount);
        EngineHost.Run(0.2);
        Assert.Equal(1, EngineHost.UnloadCount);
        Assert.Equal(1, CountLines("[Memory] UnloadUnusedAssets finished for 'Level - Manor'"));

        LoadLevel();
        // A second load, 15.1 seconds after the first, gives no second unload in the 30 seconds
        // that follow.
        EngineHost.Run(30);
        Assert.Equal(1, EngineHost.UnloadCount);
    }

    [Theory]
    [InlineData("holding")]
    [InlineData("extraction")]
    [InlineData("loading")]
    [InlineData("menu")]
    [InlineData("multiplayer")]
    [InlineData("enemy")]
    public void ASafetyGate_HoldsTheUnloadUntilItClears(string gate)
    {
        // Multiplayer unloading is switched off here so that the multiplayer case can hold the
        // unload.
        LoadAndStart(NoMultiplayer);
        LoadLevel();
        SetGate(gate, true);

        EngineHost.Run(25);
        Assert.Equal(0, EngineHost.UnloadCount);

        SetGate(gate, false);
        // After 25 held seconds the delay is long past, so 5.1 seconds after the gate clears is
        // enough for the single unload.
        EngineHost.Run(5.1);
        Assert.Equal(1, EngineHost.UnloadCount);
    }

    [Fact]
    public void AGateThatNeverClears_GivesUpAfterTheRetryLimit()
    {
        LoadAndStart();
        LoadLevel();
        SetGate("holding", true);

        // 76 seconds, written as the 15-second delay of the first test, plus twelve 5-second
        // waits, plus one spare second. The skip is logged once, and no unload follows after the
        // gate clears.
        EngineHost.Run(15 + 12 * 5 + 1);
        Assert.Equal(1, CountLines("[Memory] Unload skipped for 'Level - Manor': the local player is carrying an item"));

        SetGate("holding", false);
        EngineHost.Run(10);
        Assert.Equal(0, EngineHost.UnloadCount);
    }

    [Fact]
    public void WithUnloadSwitchedOff_NoUnload()
    {
        LoadAndStart("[Memory]\nEnableUnloadUnusedAssets = false\n");
        LoadLevel();

        EngineHost.Run(30);
        Assert.Equal(0, EngineHost.UnloadCount);
    }
}
