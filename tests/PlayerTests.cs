/*
 * Exercises one player's walking, charge and dash, the knockback between players, scoring on falls
 * and the limits on power and score. Positions are set directly with Play.Place and the engine is
 * then stepped, so each contact or fall lands on a known step. Play.FourPlaying gives an active
 * round with four human players, where falls score; Play.Lobby gives a lobby, where they do not.
 */
using UnityEngine;
using Xunit;
using State = PlayerActions.PlayerState;

public class PlayerTests
{
    [Fact]
    public void TheStickWalksAndTurnsThePlayerCapsItsSpeedAndSetsTheWalkAnimation()
    {
        ArenaScene scene = Play.Lobby(1);
        PlayerActions player = scene.Player(0);
        Animator animator = Play.Get<Transform>(player, "playerModel").GetComponent<Animator>();
        scene.Move(0, 1f, 0f);
        float topSpeed = 0f;
        // Keeps the position from before the last step, because the ground cell is expected to
        // match that position rather than the latest one.
        Vector3 cellAt = Vector3.zero;
        for (int i = 0; i < 50; i++)
        {
            cellAt = player.transform.position;
            EngineLoop.Step();
            topSpeed = Mathf.Max(topSpeed, player.mainRigidbody.velocity.magnitude);
        }
        Vector3 position = player.transform.position;
        Assert.InRange(topSpeed, 5f, 6.1f);
        Assert.InRange(position.x, 0f, 2f);
        Assert.True(player.transform.forward.x > 0.99f);
        Assert.True(animator.GetBool("isWalking"));
        // Cells are half a unit wide and offset by 16, so x = 1.2 gives 1.2 / 0.5 + 16 = 18.4,
        // floored to cell 18.
        Assert.Equal(new Vector2Int(Mathf.FloorToInt(cellAt.x / 0.5f + 16), Mathf.FloorToInt(cellAt.z / 0.5f + 16)), player.groundMeshPosition);

        scene.Move(0, 0f, 0f);
        EngineLoop.Step();
        Assert.False(animator.GetBool("isWalking"));
    }

    [Fact]
    public void ChargingShowsTheLandingSpotCancelsOnEarlyReleaseDashesAndThenCoolsDown()
    {
        ArenaScene scene = Play.Lobby(1);
        PlayerActions player = scene.Player(0);
        GameObject marker = Play.Get<GameObject>(player, "chargeMarker");
        scene.Move(0, -1f, 0f);
        EngineLoop.Run(0.4f);
        scene.Move(0, 0f, 0f);
        EngineLoop.Run(1f);

        scene.Charge(0, true);
        EngineLoop.Run(1f);
        Assert.Equal(State.ChargeStartup, player.currentState);
        Assert.True(marker.activeSelf);
        // Releasing after one second, before the two-second startup ends, cancels back to Normal
        // and hides the marker.
        scene.Charge(0, false);
        EngineLoop.Step();
        Assert.Equal(State.Normal, player.currentState);
        Assert.False(marker.activeSelf);

        scene.Charge(0, true);
        float pressed = Time.time;
        Play.RunUntil(() => player.currentState == State.ChargeExecution, 2.1f);
        Assert.True(Time.time - pressed >= 2f);
        // The marker's position when the dash starts is where the dash ends, within 0.3 along x.
        Vector3 landing = marker.transform.position;
        Play.RunUntil(() => player.currentState == State.Normal, 1f);
        Assert.InRange(player.transform.position.x - landing.x, -0.3f, 0.3f);
        Assert.False(marker.activeSelf);

        // A release followed by a new press counts as a fresh press. Just after the dash the bar
        // is only partly refilled and the press is ignored; two seconds later the bar is full and
        // the press starts up.
        scene.Charge(0, false);
        scene.Charge(0, true);
        Assert.Equal(State.Normal, player.currentState);
        Assert.InRange(scene.chargeFills[0].fillAmount, 0.05f, 0.5f);
        EngineLoop.Run(2f);
        Assert.Equal(1f, scene.chargeFills[0].fillAmount);
        scene.Charge(0, false);
        scene.Charge(0, true);
        Assert.Equal(State.ChargeStartup, player.currentState);
    }

    [Fact]
    public async System.Threading.Tasks.Task APoweredPlayerBouncesAnotherWhoseFallScoresForItAndAFallWithNoBounceCostsAPoint()
    {
        ArenaScene scene = Play.FourPlaying();
        PlayerActions attacker = scene.Player(0), victim = scene.Player(1);
        attacker.ChangePower(2);
        Play.Place(victim, 10f, 0f);
        Play.Place(attacker, 9.2f, 0f);
        EngineLoop.Step();
        // Power 2 from 0.8 units away gives the victim about 8 units per second along x and leaves
        // the attacker at rest.
        Assert.InRange(victim.mainRigidbody.velocity.x, 7.9f, 8.1f);
        Assert.Equal(0f, attacker.mainRigidbody.velocity.x);

        Play.Place(victim, 14.5f, 0f);
        EngineLoop.Step();
        Assert.Equal(State.Dead, victim.currentState);
        Assert.Equal(1, attacker.score);
        Assert.True(Play.Get<AudioSource>(attacker, "pointsUpAudioSource").isPlaying);
        Assert.Equal("01", scene.scoreTexts[0].text);

        EngineLoop.Run(1f);
        Assert.Equal(State.Invulnerable, victim.currentState);
        // One second after the fall the victim is back within eight units of the centre and
        // invulnerable, so neither a powered contact nor a charge moves it.
        Assert.True(victim.transform.position.sqrMagnitude < 64f);
        attacker.ChangePower(2);
        Play.Place(attacker, victim.transform.position.x - 0.5f, victim.transform.position.z);
        EngineLoop.Step();
        Assert.True(victim.mainRigidbody.velocity.magnitude < 0.1f);
        scene.Charge(0, true);
        scene.Charge(0, false);
        EngineLoop.Step();
        Assert.True(victim.mainRigidbody.velocity.magnitude < 0.1f);
        EngineLoop.Run(2f);
        Assert.Equal(State.Normal, victim.currentState);

        // A fall with no bounce before it costs the attacker its point and plays the down sound.
        Play.Place(attacker, -14.5f, 0f);
        EngineLoop.Step();
        Assert.Equal(0, attacker.score);
        Assert.True(Play.Get<AudioSource>(attacker, "pointsDownAudioSource").isPlaying);

        // With every ground cell occupied, the attacker's respawn is expected at (-3.75, 0,
        // -3.75). The steps run on a worker task with a ten-second limit, so a step that never
        // returns fails the test instead of blocking it.
        foreach (var column in scene.ground.groundMeshCells) { foreach (var cell in column) { if (cell != null) { cell.containedObject = scene.bumpers[0]; } } }
        await System.Threading.Tasks.Task.Run(() => EngineLoop.Run(1f)).WaitAsync(System.TimeSpan.FromSeconds(10));
        Assert.Equal(new Vector3(-3.75f, 0f, -3.75f), attacker.transform.position);
    }

    [Fact]
    public void AFallScoresForTheBestFreshnessTimesAlignmentAndForNobodyWhenAllPointAway()
    {
        ArenaScene scene = Play.FourPlaying();
        PlayerActions victim = scene.Player(0), aligned = scene.Player(1), fresh = scene.Player(2), away = scene.Player(3);
        // The aligned bouncer hits first, the sideways one 0.8 s later, and the third almost
        // across the line of fall. Only the later, offset bouncer scores.
        foreach (PlayerActions attacker in new[] { aligned, fresh, away }) { attacker.ChangePower(1); }
        Play.Place(victim, 10f, 0f);
        Play.Place(aligned, 9.2f, 0f);
        EngineLoop.Run(0.8f);
        Play.Place(fresh, victim.transform.position.x - 0.3f, -0.9f);
        EngineLoop.Step();
        Play.Place(away, victim.transform.position.x - 0.08f, victim.transform.position.z + 0.9f);
        EngineLoop.Step();
        Play.Place(victim, 14.5f, 0f);
        EngineLoop.Step();
        Assert.Equal(new[] { 0, 1, 0 }, new[] { aligned.score, fresh.score, away.score });

        EngineLoop.Run(3.1f);
        // The victim is given a point so that a lost point would show. Both bouncers now sit
        // beyond the victim on the side it falls toward. The victim dies, yet no score moves,
        // either for a bouncer or against the victim.
        victim.ChangeScore(1);
        away.ChangePower(1);
        fresh.ChangePower(1);
        Play.Place(victim, 10f, 0f);
        Play.Place(away, 10.8f, 0f);
        Play.Place(fresh, 10.3f, 0.9f);
        EngineLoop.Step();
        Play.Place(victim, 14.5f, 0f);
        EngineLoop.Step();
        Assert.Equal(State.Dead, victim.currentState);
        Assert.Equal(new[] { 1, 0, 1, 0 }, new[] { victim.score, aligned.score, fresh.score, away.score });
    }

    [Fact]
    public void AFallInTheLobbyScoresNothingAndRespawnsAtTheSpawnPoint()
    {
        // In the lobby the same bounce and fall change no score, and after one second the victim
        // is at (-3.75, 0, -3.75).
        ArenaScene scene = Play.Lobby(2);
        PlayerActions victim = scene.Player(0), attacker = scene.Player(1);
        victim.ChangeScore(1);
        attacker.ChangePower(1);
        Play.Place(victim, 10f, 0f);
        Play.Place(attacker, 9.2f, 0f);
        EngineLoop.Step();
        Assert.True(victim.mainRigidbody.velocity.x > 3f);
        Play.Place(victim, 14.5f, 0f);
        EngineLoop.Step();
        Assert.Equal(State.Dead, victim.currentState);
        Assert.Equal(1, victim.score);
        Assert.Equal(0, attacker.score);
        EngineLoop.Run(1f);
        Assert.Equal(new Vector3(-3.75f, 0f, -3.75f), victim.transform.position);
    }

    [Fact]
    public void PowerAndScoreStayWithinTheirBoundsAndThePointsSoundsPlayOnlyOnARealChange()
    {
        ArenaScene scene = Play.Lobby(1);
        PlayerActions player = scene.Player(0);
        AudioSource up = Play.Get<AudioSource>(player, "pointsUpAudioSource"), down = Play.Get<AudioSource>(player, "pointsDownAudioSource");
        // Power is clamped to 0..20 and score to 0..99. The sounds play only on a real change, so
        // -1 at 0 and +1 at 99 stay silent; the up sound is stopped first so that a new play would
        // show.
        player.ChangePower(25);
        Assert.Equal(20, player.power);
        player.ChangePower(-30);
        Assert.Equal(0, player.power);

        player.ChangeScore(-1);
        Assert.Equal(0, player.score);
        Assert.False(down.isPlaying);
        player.ChangeScore(120);
        Assert.Equal(99, player.score);
        Assert.True(up.isPlaying);
        up.Stop();
        player.ChangeScore(1);
        Assert.False(up.isPlaying);
        player.ChangeScore(-1);
        Assert.True(down.isPlaying);
    }
}
