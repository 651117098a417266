using UnityEngine;
using Xunit;

public class RoundTests
{
    [Fact]
    public void ARoundPlaysFromTheLobbyThroughTheRankingBackToTheLobby()
    {
        Random.InitState(1);
        var scene = new ArenaScene();
        scene.Join();
        EngineLoop.Run(0.5f);
        scene.Charge(0, true);
        EngineLoop.Run(2.2f);
        scene.Charge(0, false);
        EngineLoop.Run(3f);
        Assert.Equal(GameProgression.GameState.Active, scene.progression.currentState);
        Assert.Equal(PlayerActions.Difficulty.Medium, scene.playerManager.players[0].difficulty);

        EngineLoop.Run(93f);
        Assert.Equal(GameProgression.GameState.Over, scene.progression.currentState);
        Assert.True(scene.winnerAnnouncement.enabled);
        Assert.Equal(4, scene.rankingText.text.Split('(').Length - 1);

        EngineLoop.Run(6f);
        Assert.Equal(GameProgression.GameState.Lobby, scene.progression.currentState);
        Assert.Equal(1, scene.playerManager.currentPlayerAmount);
        Assert.False(scene.winnerAnnouncement.enabled);
    }
}
