/*
 * Covers the lobby: joining, how and where each joined player is set up, and the difficulty pick
 * that starts a round. Both tests start from Play.Lobby, which seeds the random generator with 7
 * and steps once, so placement and timing repeat from run to run.
 */
using UnityEngine;
using Xunit;

public class LobbyTests
{
    [Fact]
    public void GamepadsJoinTheLobbyAsPlayersZeroToThreeAndAFifthIsRefused()
    {
        ArenaScene scene = Play.Lobby(0);
        Assert.Equal(GameProgression.GameState.Lobby, scene.progression.currentState);
        Assert.True(scene.tutorial.enabled);
        Assert.False(scene.playerCanvases[0].enabled || scene.winnerAnnouncement.enabled);
        Assert.All(scene.bumpers, bumper => Assert.True(bumper.activeSelf));

        // Four joins each return a device object and the fifth returns null, so the lobby holds at
        // most four gamepads.
        for (int i = 0; i < 4; i++) { Assert.NotNull(scene.Join()); }
        Assert.Null(scene.Join());
        EngineLoop.Step();

        // The marker materials are read from the prefab, so each player's charge marker is checked
        // by index against that same array.
        var markerMaterials = Play.Get<Material[]>(scene.playerPrefab.GetComponent<PlayerActions>(), "chargeMarkerMaterials");
        for (int i = 0; i < 4; i++)
        {
            PlayerActions player = scene.Player(i);
            Assert.Same(scene.devices[i], player.gameObject);
            Assert.Equal(i, player.playerIndex);
            Vector2 spawn = scene.playerManager.playerSpawnPoints[i];
            Assert.Equal(new Vector3(spawn.x, 0f, spawn.y), player.transform.position);
            Assert.False(Play.Get<GameObject>(player, "playerModelPlaceholder").activeSelf);
            Assert.StartsWith("PlayerModel" + i, Play.Get<Transform>(player, "playerModel").gameObject.name);
            Assert.Same(markerMaterials[i], Play.Get<GameObject>(player, "chargeMarker").GetComponentInChildren<Renderer>().material);
        }
    }

    [Fact]
    public void PickingADifficultyKnocksBackShowsTheChoiceAndTheRoundWaitsForEveryPlayer()
    {
        // With two gamepads the round waits for both picks: one pick leaves the game in the lobby
        // even three seconds later, and only about two seconds after the second pick does it turn
        // active.
        ArenaScene scene = Play.Lobby(2);
        Play.Pick(scene, 0, Play.Medium);
        PlayerActions first = scene.Player(0);
        Assert.True(first.hasPickedDifficulty);
        Assert.True(Play.Get<UnityEngine.UI.Image>(first, "chooseMediumImage").enabled);
        Assert.True(Play.Get<AudioSource>(scene.bumpers[1].GetComponent<StartBumper>(), "chargeAudioSource").isPlaying);
        Assert.True(Play.Get<AudioSource>(first, "bounceAudioSource").isPlaying);

        EngineLoop.Run(3f);
        Assert.Equal(GameProgression.GameState.Lobby, scene.progression.currentState);

        Play.Pick(scene, 1, Play.Hard);
        Assert.Equal(PlayerActions.Difficulty.Hard, scene.Player(1).difficulty);
        Assert.True(Play.Get<UnityEngine.UI.Image>(scene.Player(1), "chooseHardImage").enabled);
        Assert.Equal(GameProgression.GameState.Lobby, scene.progression.currentState);
        EngineLoop.Run(2f);
        Assert.Equal(GameProgression.GameState.Active, scene.progression.currentState);
    }
}
