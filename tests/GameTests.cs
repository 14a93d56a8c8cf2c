using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The game keeps static instances, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the example's scene and quits the player loop after.
public abstract class SceneTest : IDisposable
{
    protected SceneTest(bool teamDeathMatch = false)
    {
        Scene.Build(teamDeathMatch);
    }

    public void Dispose() => PlayerLoop.Quit();

    protected static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 60f)
            PlayerLoop.Step(1f / 60f);
    }

    protected static string[] Hud() => HUDManager.instance.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
}

public class StartTests : SceneTest
{
    [Fact]
    public void HostingStartsADeathMatchWithPlayerOne()
    {
        Run(0.1f);
        GameMode mode = GameModeManager.currentGameMode;
        Assert.NotNull(GameManager.instance);
        Assert.NotNull(Level.instance);
        Assert.IsType<DeathMatch>(mode);
        Assert.Equal(1, GameManager.instance.GetLocalPlayerId());
        Assert.NotNull(GameManager.instance.GetTankByPlayerId(1));
        Assert.Contains("Rank 1/1", Hud());
        Run(3f);
        Assert.True(mode.IsGameRunning());
    }
}
