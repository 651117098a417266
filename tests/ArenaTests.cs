/*
 * Drives whole arena rounds through the engine loop and checks spike balls, edge balloons, the
 * ground grid, bot paths and item spawning by reading back the game's state. Every test builds its
 * scene with a Play helper (FourPlaying, Round or Lobby), then advances game time with
 * EngineLoop.Step, EngineLoop.Run or Play.RunUntil. Private fields are read with Play.Get and
 * written with ArenaScene.Set. Many tests force a case by editing grid cells directly (navState,
 * containedObject) and then step once so the game reacts. Two private helpers call non-public game
 * methods by reflection: one spawns a spike ball, the other runs a bot's path search to a chosen
 * cell.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using CellState = GroundMeshLogic.CellState;
using State = PlayerActions.PlayerState;

public class ArenaTests
{
    [Fact]
    public void SpikeBallsFallOnAFreeBlockDestroyItemsBlockTheirCellsAndKnockPlayersBack()
    {
        ArenaScene scene = Play.FourPlaying();
        // Runs the loop until the first spike ball exists or 60 seconds of game time pass.
        Play.RunUntil(() => scene.progression.spikeBalls.Count > 0, 60f);
        SpikeBallLogic ball = scene.progression.spikeBalls[0].GetComponent<SpikeBallLogic>();
        GameObject marker = Play.Get<GameObject>(ball, "spriteMarker");
        // While the ball is still falling from above a height of 7, its marker sits just above the
        // ground at y 0.1, directly under the ball.
        Assert.Equal(new Vector3(ball.transform.position.x, 0.1f, ball.transform.position.z), marker.transform.position);
        Assert.True(ball.transform.position.y > 7f);
        // The ball holds four cells, each Reserved and pointing back at the ball. A further set of
        // cells is only Reserved, with no owner check.
        Assert.Equal(4, ball.occupiedCells.Count);
        Assert.All(ball.occupiedCells, cell => Assert.True(cell.navState == CellState.Reserved && cell.containedObject == ball.gameObject));
        Assert.NotEmpty(ball.additionalOccupiedCells);
        Assert.All(ball.additionalOccupiedCells, cell => Assert.Equal(CellState.Reserved, cell.navState));

        Transform item = scene.progression.items[0];
        // At height 0.9 over the item's x and z, the ball overlaps the item on the next Step, and
        // the item must leave progression.items.
        ball.transform.position = new Vector3(item.position.x, 0.9f, item.position.z);
        EngineLoop.Step();
        Assert.DoesNotContain(item, scene.progression.items);

        // FreezeAll is the sign that the ball has landed. The extra Step lets the marker's
        // destruction finish, because Destroy only takes effect at the end of a step.
        Play.RunUntil(() => ball.GetComponent<Rigidbody>().constraints == RigidbodyConstraints.FreezeAll, 1f);
        EngineLoop.Step();
        Assert.True(marker == null);
        Assert.All(ball.occupiedCells.Concat(ball.additionalOccupiedCells), cell => Assert.Equal(CellState.Full, cell.navState));

        PlayerActions player = scene.Player(0);
        // A player placed 0.8 to the minus-x side of the landed ball touches it. The push must
        // send them faster than 10 units per second toward minus x and leave them Invulnerable.
        Play.Place(player, ball.transform.position.x - 0.8f, ball.transform.position.z);
        EngineLoop.Step();
        Assert.Equal(State.Invulnerable, player.currentState);
        Assert.True(player.mainRigidbody.velocity.x < -10f);

        // The loop stops once ball compares equal to null, which a destroyed object does. The C#
        // object and its cell lists stay readable, so the checks below can confirm that every held
        // cell was freed.
        Play.RunUntil(() => ball == null, 5f);
        Assert.DoesNotContain(ball.transform, scene.progression.spikeBalls);
        Assert.All(ball.occupiedCells, cell => Assert.True(cell.navState == CellState.Free && cell.containedObject == null));
        Assert.All(ball.additionalOccupiedCells, cell => Assert.Equal(CellState.Free, cell.navState));

        // Flattens the grid and drops the null entries that lie outside the circle.
        var cells = scene.ground.groundMeshCells.SelectMany(column => column).Where(cell => cell != null).ToList();
        // Integer division picks one 4x4 block: both array coordinates must lie in 16 to 19. For
        // example, cell (17, 18) gives 17/4 = 4 and 18/4 = 4, so it is inside; cell (20, 18) gives
        // 5, so it is not.
        System.Func<GroundMeshLogic.CellInformation, bool> inBlock = cell => cell.arrayPosition.x / 4 == 4 && cell.arrayPosition.y / 4 == 4;
        // Marks every cell outside the block as holding a bumper, so the block is the only free
        // place a ball can go.
        foreach (var cell in cells) { cell.containedObject = inBlock(cell) ? null : scene.bumpers[0]; }
        SpikeBallLogic first = SpawnSpikeBall(scene);
        Assert.All(first.occupiedCells, cell => Assert.True(inBlock(cell)));

        // Clears only the bumper marks, so the first ball keeps its cells. The second ball is then
        // moved onto the first, and their overlap on the next Step must remove both balls and free
        // all their cells.
        foreach (var cell in cells) { if (cell.containedObject == scene.bumpers[0]) { cell.containedObject = null; } }
        SpikeBallLogic second = SpawnSpikeBall(scene);
        second.transform.position = first.transform.position;
        EngineLoop.Step();
        Assert.DoesNotContain(scene.progression.spikeBalls, spikeBall => spikeBall == first.transform || spikeBall == second.transform);
        Assert.All(first.occupiedCells.Concat(second.occupiedCells), cell => Assert.True(cell.navState == CellState.Free && cell.containedObject == null));
    }

    /// <summary>
    /// SpawnSpikeBall is private, so it is called by reflection. It is called up to 5000 times
    /// because one call may add no ball. If no ball is ever added, the method returns the earlier
    /// last ball. If the list is empty, LINQ's Last throws.
    /// </summary>
    private static SpikeBallLogic SpawnSpikeBall(ArenaScene scene)
    {
        var spawn = typeof(GameProgression).GetMethod("SpawnSpikeBall", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        int count = scene.progression.spikeBalls.Count;
        for (int i = 0; i < 5000 && scene.progression.spikeBalls.Count == count; i++) { spawn.Invoke(scene.progression, null); }
        return scene.progression.spikeBalls.Last().GetComponent<SpikeBallLogic>();
    }

    [Fact]
    public void ATouchedBalloonPopsAndPoppedOnesReinflateOnlyWhenFewStand()
    {
        ArenaScene scene = Play.FourPlaying();
        EngineLoop.Run(3f);
        List<GameObject> balloons = scene.progression.edgeBalloons;
        EdgeBalloonLogic touched = balloons[0].GetComponent<EdgeBalloonLogic>();
        PlayerActions player = scene.Player(0);
        // Puts player 0 at x 11.3, z 0, where they must touch balloons[0]. The pop must knock the
        // player toward minus x, hide the model, disable the collider, shrink the balloon to zero
        // scale and play its pop sound.
        Play.Place(player, 11.3f, 0f);
        EngineLoop.Step();
        Assert.True(player.mainRigidbody.velocity.x < -10f);
        Assert.False(touched.model.activeSelf || touched.GetComponent<Collider>().enabled);
        Assert.Equal(Vector3.zero, touched.transform.localScale);
        Assert.True(Play.Get<AudioSource>(touched, "popAudioSource").isPlaying);
        Assert.Equal(new[] { touched }, scene.progression.poppedEdgeBalloons);
        // After five more seconds the one popped balloon is still popped: a single popped balloon
        // is not reinflated.
        EngineLoop.Run(5f);
        Assert.Single(scene.progression.poppedEdgeBalloons);

        // Pops balloons 1 to 39 as well, making 40 in all. The popped list is copied to a snapshot
        // first. When the count first drops below 40, Single requires that exactly one balloon
        // from the snapshot has left the list.
        for (int i = 1; i < 40; i++) { balloons[i].GetComponent<EdgeBalloonLogic>().DestroyBaloon(true, false, false); }
        var popped = scene.progression.poppedEdgeBalloons.ToList();
        Play.RunUntil(() => scene.progression.poppedEdgeBalloons.Count < 40, 30f);
        EdgeBalloonLogic reinflated = popped.Single(balloon => !scene.progression.poppedEdgeBalloons.Contains(balloon));
        Assert.True(reinflated.model.activeSelf && reinflated.GetComponent<Collider>().enabled);
        // Half a second after reinflating, the balloon must be back at full scale.
        EngineLoop.Run(0.5f);
        Assert.Equal(Vector3.one, reinflated.transform.localScale);
    }

    [Fact]
    public void BotsWalkTheirPathsOverTheGridAndStandStillWhileDead()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        // After 2.1 seconds the bot must have a non-empty private path. Two more seconds must move
        // it more than 1 unit from where it stood.
        EngineLoop.Run(2.1f);
        PlayerActions bot = scene.Player(1);
        BotAI ai = bot.GetComponent<BotAI>();
        var path = Play.Get<System.Collections.IList>(ai, "currentPath");
        Vector3 start = bot.transform.position;
        Assert.NotEmpty(path);
        EngineLoop.Run(2f);
        Assert.True((bot.transform.position - start).magnitude > 1f);

        // x 14.5 lies outside the radius-8 circle that the grid covers. Within 0.5 seconds the bot
        // must be Dead with a zero move direction.
        Play.Place(bot, 14.5f, 0f);
        EngineLoop.Run(0.5f);
        Assert.Equal(State.Dead, bot.currentState);
        Assert.Equal(Vector2.zero, Play.Get<Vector2>(bot, "moveDirection"));
    }

    [Fact]
    public void TheDebugToggleSendsABotToItsDebugTargetEvenInTheFirstColumnAndRow()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        EngineLoop.Run(2.1f);
        PlayerActions bot = scene.Player(1);
        foreach (Vector2Int target in new[] { new Vector2Int(0, 16), new Vector2Int(16, 0) })
        {
            // Writes the target and the toggle together. (0, 16) lies in the first column and (16,
            // 0) in the first row. For (0, 16) the centre offset is (-7.75, 0.25), and 60.0625 +
            // 0.0625 = 60.125, which is below 64, so the cell exists. Once the bot reaches a
            // target, the toggle must be off.
            ArenaScene.Set(bot.GetComponent<BotAI>(), "debugTarget", target, "debugMoveToTarget", true);
            Play.RunUntil(() => bot.groundMeshPosition == target, 10f);
            Assert.False(Play.Get<bool>(bot.GetComponent<BotAI>(), "debugMoveToTarget"));
        }
    }

    [Fact]
    public void TheGridHoldsTheCellsInsideTheCircleAndRatesHowCrowdedEachIs()
    {
        ArenaScene scene = Play.Lobby(1);
        GroundMeshLogic.CellInformation[][] cells = scene.ground.groundMeshCells;
        for (int x = 0; x < 32; x++)
        {
            for (int y = 0; y < 32; y++)
            {
                // Cell (x, y) is centred at ((x - 15.5) * 0.5, (y - 15.5) * 0.5) and exists only
                // strictly inside radius 8. For example, (0, 0) gives 7.75² * 2 = 120.1, so the
                // cell is null.
                float cx = (x - 15.5f) * 0.5f, cy = (y - 15.5f) * 0.5f;
                Assert.Equal(cx * cx + cy * cy < 64f, cells[x][y] != null);
            }
        }
        // In the one-player lobby, the cell under the player rates 1 and the far cell rates 0.
        // Cell [12][8] is four cells, or 2 units, away along x and rates about 0.75.
        GroundMeshLogic.CellInformation under = cells[8][8], far = cells[24][24];
        Assert.Equal(1f, under.playerCrowdedLevel);
        Assert.Equal(0f, far.playerCrowdedLevel);
        Assert.InRange(cells[12][8].playerCrowdedLevel, 0.74f, 0.76f);
        Assert.Equal(0f, under.objectCrowdedLevel);

        // The first group is the least crowded one. When players count, the player's own cell is
        // left out and the far cell is included. When only objects count, the player's cell has an
        // object level of 0 and falls in the first group.
        Assert.DoesNotContain(under, scene.ground.GetLeastCrowdedCells(true)[0]);
        Assert.Contains(far, scene.ground.GetLeastCrowdedCells(true)[0]);
        Assert.Contains(under, scene.ground.GetLeastCrowdedCells(false)[0]);
    }

    [Fact]
    public void InspectorTogglesDrawTheGridByNavStateAndABotsPathInItsColours()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        EngineLoop.Run(2.1f);
        // The private enum field is set by name, parsing "NavState" against the field's own type.
        var field = typeof(GroundMeshLogic).GetField("debugDrawGrundMesh", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        field.SetValue(scene.ground, System.Enum.Parse(field.FieldType, "NavState"));
        // The centre cell, marked Full, must be drawn in red starting near the world origin. The
        // bot's path must be drawn in the two magenta shades checked below.
        scene.ground.groundMeshCells[16][16].navState = CellState.Full;
        ArenaScene.Set(scene.Player(1).GetComponent<BotAI>(), "debugDrawNavPath", true);
        EngineLoop.Run(0.3f);

        int cells = scene.ground.groundMeshCells.Sum(column => column.Count(cell => cell != null));
        // The range allows roughly four to eight green lines for each drawn cell other than the
        // Full one.
        Assert.InRange(Debug.lines.Count(line => line.color.Equals(Color.green)), 4 * (cells - 1), 8 * cells);
        Vector3 centre = Vector3.zero;
        Assert.Contains(Debug.lines, line => line.color.Equals(new Color(1f, 0f, 0f, 1f)) && (line.start - centre).magnitude < 0.3f);
        Assert.Contains(Debug.lines, line => line.color.Equals(new Color(1f, 0f, 0.5f, 1f)));
        Assert.Contains(Debug.lines, line => line.color.Equals(new Color(0.7f, 0f, 0.35f, 1f)));
    }

    [Fact]
    public void ACellTakesItsPlayerLevelFromTheNearestLivePlayersRadiusAndDeadPlayersCountForNothing()
    {
        ArenaScene scene = Play.Lobby(2);
        PlayerActions easy = scene.Player(0), hard = scene.Player(1);
        easy.SetDifficulty(Play.Easy, false);
        hard.SetDifficulty(Play.Hard, false);
        // Cell [14][16] is centred at (-0.75, 0.25). The easy player stands 2 units from it and
        // the hard player 3 units. While easy is alive, the cell rates 0.5. Once easy is Dead, the
        // farther hard player alone gives 0.75.
        Play.Place(easy, -2.75f, 0.25f);
        Play.Place(hard, 2.25f, 0.25f);
        EngineLoop.Step();
        GroundMeshLogic.CellInformation cell = scene.ground.groundMeshCells[14][16];
        Assert.Equal(0.5f, cell.playerCrowdedLevel);
        easy.SwitchState(State.Dead);
        EngineLoop.Step();
        Assert.Equal(0.75f, cell.playerCrowdedLevel);
    }

    [Fact]
    public void LeastCrowdedGroupsHoldOneExactLevelEachAndLeaveOutFullAndReservedCells()
    {
        ArenaScene scene = Play.FourPlaying();
        EngineLoop.Run(3f);
        GroundMeshLogic.CellInformation full = scene.ground.groundMeshCells[16][16], reserved = scene.ground.groundMeshCells[16][17];
        full.navState = CellState.Full;
        reserved.navState = CellState.Reserved;
        foreach (bool withPlayers in new[] { true, false })
        {
            List<List<GroundMeshLogic.CellInformation>> groups = scene.ground.GetLeastCrowdedCells(withPlayers);
            // When players count, a cell's level is the higher of its object and player levels.
            // Otherwise it is the object level alone.
            System.Func<GroundMeshLogic.CellInformation, float> level = cell => withPlayers ? Mathf.Max(cell.objectCrowdedLevel, cell.playerCrowdedLevel) : cell.objectCrowdedLevel;
            Assert.True(groups.Count > 1);
            // Each group holds a single distinct level. The groups must come in ascending order of
            // level, and neither the Full nor the Reserved cell may appear in any group.
            Assert.All(groups, group => Assert.Single(group.Select(level).Distinct()));
            Assert.Equal(groups.Select(group => level(group[0])).OrderBy(value => value), groups.Select(group => level(group[0])));
            Assert.DoesNotContain(groups.SelectMany(group => group), cell => cell == full || cell == reserved);
        }
    }

    /// <summary>
    /// Builds a private NodeInfo from the target cell and calls the private FindPath on it. It then
    /// reads the node positions back from currentPath and returns FindPath's bool result.
    /// </summary>
    private static bool FindPath(BotAI bot, int x, int y, out List<Vector2Int> path)
    {
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        System.Type node = typeof(BotAI).GetNestedType("NodeInfo", System.Reflection.BindingFlags.NonPublic);
        bool found = (bool)typeof(BotAI).GetMethod("FindPath", flags).Invoke(bot, new[] { System.Activator.CreateInstance(node, new Vector2Int(x, y)) });
        path = Play.Get<System.Collections.IList>(bot, "currentPath").Cast<object>().Select(step => (Vector2Int)node.GetField("position").GetValue(step)).ToList();
        return found;
    }

    [Fact]
    public void PathsNeverEnterFullCellsGoRoundReservedOnesAndAnUnreachableTargetGivesNoPath()
    {
        ArenaScene scene = Play.Round(Play.Medium);
        EngineLoop.Step();
        BotAI bot = scene.Player(1).GetComponent<BotAI>();
        GroundMeshLogic.CellInformation[][] cells = scene.ground.groundMeshCells;
        // After one Step in the medium round, bot 1 stands on cell (23, 8).
        Assert.Equal(new Vector2Int(23, 8), scene.Player(1).groundMeshPosition);

        // Skip(20).Take(1) selects column x = 20. Every existing cell there except y = 12 becomes
        // Full, so the path from (23, 8) to (17, 8) must pass through the gap at (20, 12).
        foreach (GroundMeshLogic.CellInformation[] column in cells.Skip(20).Take(1)) { foreach (var cell in column) { if (cell != null && cell.arrayPosition.y != 12) { cell.navState = CellState.Full; } } }
        Assert.True(FindPath(bot, 17, 8, out List<Vector2Int> path));
        Assert.Equal(new Vector2Int(17, 8), path.Last());
        Assert.Contains(new Vector2Int(20, 12), path);
        Assert.All(path, step => Assert.NotEqual(CellState.Full, cells[step.x][step.y].navState));

        foreach (var cell in cells[20]) { if (cell != null) { cell.navState = CellState.Free; } }
        // With column 20 free again, only (21, 8), on the straight line toward (19, 8), is
        // Reserved. The path must be four entries long and avoid that cell.
        cells[21][8].navState = CellState.Reserved;
        Assert.True(FindPath(bot, 19, 8, out path));
        Assert.Equal(4, path.Count);
        Assert.DoesNotContain(new Vector2Int(21, 8), path);

        // Makes all eight neighbours of (12, 12) Full, walling the target in, so no path exists
        // and currentPath must be empty.
        for (int x = 11; x <= 13; x++) { for (int y = 11; y <= 13; y++) { cells[x][y].navState = x == 12 && y == 12 ? CellState.Free : CellState.Full; } }
        Assert.False(FindPath(bot, 12, 12, out path));
        Assert.Empty(path);
    }

    [Fact]
    public void ASpikeBallTakesPowerByBand()
    {
        ArenaScene scene = Play.FourPlaying();
        Play.RunUntil(() => scene.progression.spikeBalls.Count > 0 && scene.progression.spikeBalls[0].GetComponent<Rigidbody>().constraints == RigidbodyConstraints.FreezeAll, 60f);
        Vector3 ball = scene.progression.spikeBalls[0].position;
        int[] powers = { 5, 6, 20 };
        for (int i = 0; i < 3; i++)
        {
            // ChangePower takes a difference, so subtracting the current power sets players 1 to 3
            // to exactly 5, 6 and 20. They are placed side by side 0.8 apart, in a row 0.8 past
            // the landed ball in z.
            scene.Player(i + 1).ChangePower(powers[i] - scene.Player(i + 1).power);
            Play.Place(scene.Player(i + 1), ball.x - 0.8f + 0.8f * i, ball.z + 0.8f);
        }
        EngineLoop.Step();
        // One Step of contact must leave 5 at 5, take 6 down to 5 and take 20 down to 17.
        Assert.Equal(new[] { 5, 5, 17 }, new[] { scene.Player(1).power, scene.Player(2).power, scene.Player(3).power });
    }

    [Fact]
    public void ItemsNeverLandOnAnOccupiedCellNorBeyondTheirMaximum()
    {
        ArenaScene scene = Play.FourPlaying();
        var cells = scene.ground.groundMeshCells.SelectMany(column => column).Where(cell => cell != null).ToList();
        GroundMeshLogic.CellInformation free = cells[100];
        // Every cell but cells[100] is marked as holding a bumper. The first item must then land
        // at that cell's centre, with the centre's y used as the world z and a height of 0.
        foreach (var cell in cells) { cell.containedObject = cell == free ? null : scene.bumpers[0]; }
        Play.RunUntil(() => scene.progression.items.Count > 0, 3f);
        Assert.Equal(new Vector3(free.cellCenter.x, 0f, free.cellCenter.y), scene.progression.items[0].position);
        // Over 500 steps there must never be more than 16 items, no two items may share an x and
        // z, and the count must reach 16 at some point.
        foreach (var cell in cells) { if (cell != free) { cell.containedObject = null; } }
        int most = 0;
        for (int step = 0; step < 500; step++)
        {
            EngineLoop.Step();
            List<Transform> items = scene.progression.items;
            most = System.Math.Max(most, items.Count);
            Assert.InRange(items.Count, 0, 16);
            Assert.Equal(items.Count, items.Select(item => (item.position.x, item.position.z)).Distinct().Count());
        }
        Assert.Equal(16, most);
    }

    [Fact]
    public void ReinflationTakesThePoppedBalloonFarthestFromThePlayers()
    {
        ArenaScene scene = Play.FourPlaying();
        EngineLoop.Run(3f);
        // All four players stand at (5, 0) while balloons 5 to 44, 40 in all, are popped. The
        // first balloon to come back must be balloons[25], and the other 39 must stay hidden.
        for (int i = 0; i < 4; i++) { Play.Place(scene.Player(i), 5f, 0f); }
        List<GameObject> balloons = scene.progression.edgeBalloons;
        for (int i = 5; i < 45; i++) { balloons[i].GetComponent<EdgeBalloonLogic>().DestroyBaloon(true, false, false); }
        Play.RunUntil(() => scene.progression.poppedEdgeBalloons.Count < 40, 30f);
        Assert.True(balloons[25].GetComponent<EdgeBalloonLogic>().model.activeSelf);
        Assert.Equal(39, balloons.Count(balloon => !balloon.GetComponent<EdgeBalloonLogic>().model.activeSelf));
    }

    [Fact]
    public void APoppedBalloonNotKeptIsDestroyedAfterItsDelayAndAReinflatedOneGrowsOverGrowTime()
    {
        ArenaScene scene = Play.FourPlaying();
        EngineLoop.Run(3f);
        EdgeBalloonLogic gone = scene.progression.edgeBalloons[0].GetComponent<EdgeBalloonLogic>();
        EdgeBalloonLogic regrown = scene.progression.edgeBalloons[1].GetComponent<EdgeBalloonLogic>();
        // gone is popped with false as its first argument and regrown with true. regrown is then
        // reinflated at once.
        gone.DestroyBaloon(false, false, false);
        regrown.DestroyBaloon(true, false, false);
        regrown.ReinflateBaloon(false);
        Assert.Equal(Vector3.zero, regrown.transform.localScale);
        // At 0.24 seconds the scale must be between 0.46 and 0.5. At 0.94 seconds it must be 1
        // while gone still exists. At 1.04 seconds gone must be destroyed.
        EngineLoop.Run(0.24f);
        Assert.InRange(regrown.transform.localScale.x, 0.46f, 0.5f);
        EngineLoop.Run(0.7f);
        Assert.True(gone != null);
        Assert.Equal(Vector3.one, regrown.transform.localScale);
        EngineLoop.Run(0.1f);
        Assert.True(gone == null);
    }
}
