/*
 * Follows a round from start to end: bots fill the empty seats, the frozen start, the balloon
 * ring, items, the HUD, time-up with the ranking, and the return to the lobby. Each test reaches
 * an active round through Play.Round or Play.FourPlaying and then advances time in fixed steps.
 * The timings asserted below are counted from the moment the round turned active.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = PlayerActions.PlayerState;

public class RoundTests
{
    [Fact]
    public void TheRoundStartsWithBotsAtTheAveragedDifficultyABalloonRingAndAFrozenStart()
    {
        // Two humans picking Medium and Hard get bots at indices 2 and 3, and the bot checked here
        // is Hard. All four start at their spawn points with zero power and zero score.
        ArenaScene scene = Play.Round(Play.Medium, Play.Hard);
        EngineLoop.Step();
        AudioSource music = Play.Get<AudioSource>(scene.progression, "musicAudioSource");
        Assert.Equal(4, scene.playerManager.currentPlayerAmount);
        for (int i = 0; i < 4; i++)
        {
            PlayerActions player = scene.Player(i);
            Assert.Equal(i >= 2, player.GetComponent<BotAI>() != null);
            Assert.Equal(0, player.power + player.score);
            Vector2 spawn = scene.playerManager.playerSpawnPoints[i];
            Assert.Equal(new Vector3(spawn.x, 0f, spawn.y), player.transform.position);
        }
        Assert.Equal(PlayerActions.Difficulty.Hard, scene.Player(2).difficulty);
        Assert.Equal(State.Frozen, scene.Player(0).currentState);
        Assert.False(music.isPlaying);

        // Players stay frozen, the music stays off and the timer stays at 90 for about two
        // seconds. By 3.1 s all players are Normal, the timer reads 89 and the music plays at
        // volume 0.5.
        EngineLoop.Run(1.9f);
        Assert.Equal(State.Frozen, scene.Player(1).currentState);
        Assert.Equal("90", scene.timerText.text);
        EngineLoop.Run(1.2f);
        Assert.All(scene.playerManager.players, player => Assert.Equal(State.Normal, player.currentState));
        Assert.Equal("89", scene.timerText.text);
        Assert.True(music.isPlaying && Play.Get<AudioSource>(scene.progression, "startAudioSource").isPlaying);
        Assert.Equal(0.5f, music.volume);
        Assert.NotEqual(new Vector3(-3.75f, 0f, 3.75f), scene.Player(2).transform.position);
        EngineLoop.Run(2f);
        Assert.Equal(50, scene.progression.edgeBalloons.Count);
        // Each of the 50 balloons lies on a circle of radius 12, since x² + z² must be within 0.1
        // of 144.
        Assert.All(scene.progression.edgeBalloons, balloon => Assert.InRange(balloon.transform.position.x * balloon.transform.position.x + balloon.transform.position.z * balloon.transform.position.z, 143.9f, 144.1f));
    }

    [Fact]
    public void ItemsAppearOnFreeCellsAndGivePowerThatDrains()
    {
        ArenaScene scene = Play.FourPlaying();
        EngineLoop.Run(3f);
        // Three seconds into play there are between 2 and 16 items, and each item's cell names
        // that item as its contained object.
        Assert.InRange(scene.progression.items.Count, 2, 16);
        Transform item = scene.progression.items[0];
        var cell = Play.Get<GroundMeshLogic.CellInformation>(item.GetComponent<ItemLogic>(), "occupiedCell");
        Assert.Same(item.gameObject, cell.containedObject);

        PlayerActions player = scene.Player(0);
        Play.Place(player, item.position.x, item.position.z);
        EngineLoop.Step();
        // Power 1 fills the bar to 1 / 20 = 0.05, the same scale that puts power 10 at 0.5 below.
        // The item leaves the list and frees its cell at once and is destroyed within a second.
        // The power then drains back to 0 within four seconds.
        Assert.Equal(1, player.power);
        Assert.Equal(0.05f, scene.powerFills[0].fillAmount);
        Assert.DoesNotContain(item, scene.progression.items);
        Assert.Null(cell.containedObject);
        EngineLoop.Run(1f);
        Assert.True(item == null);
        Play.RunUntil(() => player.power == 0, 4f);
    }

    [Fact]
    public void TheHudShowsTheTimerScoresAndFillsInTheirGradientColours()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        Assert.All(scene.playerCanvases, canvas => Assert.True(canvas.enabled));
        Assert.False(scene.tutorial.enabled);
        // At 12.1 s after the round turns active, the timer shows 80 and the score shows 00.
        EngineLoop.Run(12.1f);
        Assert.Equal("80", scene.timerText.text);
        Assert.Equal("00", scene.scoreTexts[0].text);

        PlayerActions player = scene.Player(0);
        player.ChangePower(10);
        Gradient power = Play.Get<Gradient>(scene.ui, "playerPowerGradient"), charge = Play.Get<Gradient>(scene.ui, "playerChargeGradient");
        Assert.Equal(0.5f, scene.powerFills[0].fillAmount);
        Assert.Equal(power.Evaluate(0.5f), scene.powerFills[0].color);

        scene.Charge(0, true);
        Play.RunUntil(() => player.currentState == State.ChargeExecution, 2.1f);
        // After the dash the charge bar refills over roughly eight seconds: about half full after
        // four and full after 8.2. At each point its colour is the charge gradient at its fill
        // amount.
        EngineLoop.Run(4f);
        Assert.InRange(scene.chargeFills[0].fillAmount, 0.45f, 0.55f);
        Assert.Equal(charge.Evaluate(scene.chargeFills[0].fillAmount), scene.chargeFills[0].color);
        EngineLoop.Run(4.2f);
        Assert.Equal(1f, scene.chargeFills[0].fillAmount);
    }

    [Fact]
    public void AtTimeUpTheRankingShowsThenTheLobbyReturnsAndTheArenaIsCleared()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        EngineLoop.Step();
        GameObject[] bots = { scene.Player(1).gameObject, scene.Player(2).gameObject, scene.Player(3).gameObject };
        // At 91.88 s the round is still active, and it ends within 0.2 s more. The music stops,
        // the stop sound plays and the ranking lists four players; " Punkt" matches both the
        // singular and the plural.
        EngineLoop.Run(91.88f);
        Assert.Equal(GameProgression.GameState.Active, scene.progression.currentState);
        Play.RunUntil(() => scene.progression.currentState == GameProgression.GameState.Over, 0.2f);
        Assert.False(Play.Get<AudioSource>(scene.progression, "musicAudioSource").isPlaying);
        Assert.True(Play.Get<AudioSource>(scene.progression, "stopAudioSource").isPlaying);
        Assert.True(scene.winnerAnnouncement.enabled);
        Assert.Equal(4, scene.rankingText.text.Split('\n').Count(line => line.Contains(" Punkt")));
        Assert.Contains("Grün", scene.rankingText.text);

        // The ranking stays for about five seconds, then the lobby returns. The bots are
        // destroyed, and one player is left at (-3.75, 0, -3.75) who must pick again. Most
        // balloons are still present and are all gone 5.1 s later.
        EngineLoop.Run(4.9f);
        Assert.True(scene.winnerAnnouncement.enabled);
        Play.RunUntil(() => scene.progression.currentState == GameProgression.GameState.Lobby, 0.2f);
        EngineLoop.Step();
        Assert.False(scene.winnerAnnouncement.enabled || scene.playerCanvases[0].enabled);
        Assert.True(scene.tutorial.enabled && scene.inputManager.joiningEnabled);
        Assert.All(scene.bumpers, bumper => Assert.True(bumper.activeSelf));
        Assert.All(bots, bot => Assert.True(bot == null));
        Assert.Equal(1, scene.playerManager.currentPlayerAmount);
        Assert.Equal(new Vector3(-3.75f, 0f, -3.75f), scene.Player(0).transform.position);
        Assert.False(scene.Player(0).hasPickedDifficulty);
        int balloons = scene.progression.edgeBalloons.Count(balloon => balloon != null);
        Assert.InRange(balloons, 40, 50);
        EngineLoop.Run(5.1f);
        Assert.Empty(scene.progression.edgeBalloons);
        Assert.Empty(scene.progression.items);
        Assert.Empty(scene.progression.spikeBalls);
    }

    [Fact]
    public void ARoundStartedWhileTheOldRingIsStillBeingRemovedGetsOnlyAFreshRing()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        Play.RunUntil(() => scene.progression.currentState == GameProgression.GameState.Lobby, 100f);
        List<GameObject> oldRing = scene.progression.edgeBalloons.ToList();
        // Holding charge from the respawn spot starts the next round while the old balloons are
        // still being removed. The old ones must all vanish, and only the 50 new ones may remain
        // in the list.
        scene.Charge(0, true);
        Play.RunUntil(() => scene.progression.currentState == GameProgression.GameState.Active, 5f);
        scene.Charge(0, false);
        Assert.Contains(oldRing, balloon => balloon != null);
        EngineLoop.Run(6f);
        Assert.All(oldRing, balloon => Assert.True(balloon == null));
        Assert.Equal(50, scene.progression.edgeBalloons.Count(balloon => balloon != null && !oldRing.Contains(balloon)));
        Assert.Equal(50, scene.progression.edgeBalloons.Count);
    }
}
