/*
 * Runs a round-based game as a singleton that cycles Lobby, Active and Over, and spawns and clears
 * the objects of each round. SwitchGameState first stops every coroutine tracked in
 * currentStateCoroutines, then tears down the state being left, then sets up the new one, so any
 * coroutine that must not outlive its state has to be added to that list. During Active,
 * GameActivePhase ticks every behaviourUpdateInterval seconds. It turns two time tables into
 * per-tick spawn chances for items and spike balls, places them on free cells from
 * GroundMeshLogic, and sometimes reinflates popped edge balloons. CheckStartConditions leads from
 * Lobby to Active, and GameOverPhase returns to Lobby, so rounds repeat. Awake must run before
 * Start because it creates the lists that SwitchGameState reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameProgression : MonoBehaviour
{
    /// <summary>
    /// One point of a spawn curve: a game time in seconds and the chance to spawn on a single tick
    /// at that time. GameActivePhase interpolates linearly between two consecutive points.
    /// </summary>
    private class Timestamp
    {
        public float time { get; private set; }
        public float spawnChance { get; private set; }

        public Timestamp(float time, float spawnsChance)
        {
            this.time = time;
            spawnChance = spawnsChance;
        }
    }

    #region Fields

    /// <summary>
    /// Set by the first Awake; any later instance destroys its own game object.
    /// </summary>
    public static GameProgression instance;
    // Audio
    [SerializeField] private AudioSource musicAudioSource;
    [SerializeField] private AudioSource startAudioSource;
    [SerializeField] private AudioSource stopAudioSource;
    [SerializeField] private float musicFadeInDuration = 1.0f;
    [SerializeField] private float musicFadeOutDuration = 1.0f;
    // Items
    public enum GameState { Lobby, Active, Over}
    [SerializeField] private GameObject itemPrefab;
    [SerializeField] public Transform itemsTransform;
    /// <summary>
    /// Transforms of the spawned items, appended by SpawnItem and emptied at the end of
    /// RemoveItems.
    /// </summary>
    [HideInInspector] public List<Transform> items { get; private set; }
    /// <summary>
    /// Built by SetTimestamps in ascending time order, which GameActivePhase relies on when it
    /// steps from one entry to the next.
    /// </summary>
    private List<Timestamp> itemTimestamps;
    // SpikeBalls
    [SerializeField] private GameObject spikeBallPrefab;
    [SerializeField] private GameObject spikeBallMarkerPrefab;
    /// <summary>
    /// Side length in cells of the square block a spike ball occupies. Integer-halved, it also sets
    /// the reach of the search window in SpawnSpikeBall.
    /// </summary>
    [SerializeField] private int spikeBallCellWidth = 2;
    /// <summary>
    /// Height above the ground origin at which a spike ball is placed when it spawns.
    /// </summary>
    [SerializeField] private float spikeBallSpawnHeight = 8.0f;
    [SerializeField] public Transform spikeBallTransform;
    public List<Transform> spikeBalls { get; private set; }
    /// <summary>
    /// Same layout and ordering rule as itemTimestamps, used for the spike ball chance.
    /// </summary>
    private List<Timestamp> spikeBallTimestamps;
    // StartBumpers
    [SerializeField] private List<GameObject> startBumpers;
    // EdgeBalloons
    [SerializeField] private bool createEdgeRing = true;
    /// <summary>
    /// Joining is disabled on leaving Lobby and enabled again on entering it.
    /// </summary>
    [SerializeField] private PlayerInputManager playerInputManager;
    [SerializeField] private GameObject edgeBalloonPrefab;
    /// <summary>
    /// Distance in world units from the ground origin to each balloon of the edge ring.
    /// </summary>
    [SerializeField] private float balloonRingRadius = 12.0f;
    /// <summary>
    /// Gap left between neighbouring balloons when CreateEdgeRing works out how many fit on the
    /// circle.
    /// </summary>
    [SerializeField] private float minEdgeBalloonDistance = 0.5f;
    [SerializeField] private Transform edgeBalloonsTransform;
    public List<GameObject> edgeBalloons { get; private set; }
    /// <summary>
    /// Cleared when a round starts; GameActivePhase removes an entry each time it reinflates that
    /// balloon.
    /// </summary>
    public List<EdgeBalloonLogic> poppedEdgeBalloons { get; private set; }
    /// <summary>
    /// Reinflation is only tried while fewer than this share of the ring is unpopped. For example,
    /// 40 balloons at 0.25 gives a threshold of 10 standing balloons.
    /// </summary>
    [SerializeField] private float reinflateEdgeBaloonFraction = 0.25f;
    /// <summary>
    /// Per-tick reinflation chance when no ring balloon is left standing; it falls linearly to zero
    /// as the standing count nears the threshold.
    /// </summary>
    [SerializeField] private float maxEdgeBaloonReinflateChance = 0.1f;
    // GameState
    public GameState currentState { get; private set; }
    // Coroutines
    private List<Coroutine> currentStateCoroutines;
    // GameSettings
    [SerializeField] private bool addBots = true;
    /// <summary>
    /// Round length in seconds; it also seeds the timer display and closes the last spawn segment.
    /// </summary>
    [SerializeField] private float maxGameTime = 90.0f;
    /// <summary>
    /// Seconds players stay frozen at the start of Active before the clock and spawning begin.
    /// </summary>
    [SerializeField] private float startDelay = 2.0f;
    /// <summary>
    /// Wait between all players picking a difficulty and the switch to Active.
    /// </summary>
    [SerializeField] private float lobbyEndDelay = 2.0f;
    /// <summary>
    /// Seconds the ranking stays up before the game returns to Lobby.
    /// </summary>
    [SerializeField] private float gameOverLength = 5.0f;
    /// <summary>
    /// Cap on the items alive at once; SpawnItem does nothing while items holds this many.
    /// </summary>
    [SerializeField] private int maxItemAmount = 16;
    /// <summary>
    /// Cap on spike balls alive at once, checked against spikeBalls.Count.
    /// </summary>
    [SerializeField] private int maxSpikeBallAmount = 6;
    /// <summary>
    /// Pause between consecutive spawns or removals in the ring and removal coroutines; zero or
    /// less runs them without waiting.
    /// </summary>
    [SerializeField] private float objectSpawnDestroyInterval = 0.1f;
    /// <summary>
    /// The interval is count divided by this, integer division, clamped to at least 1. For example,
    /// 10 objects and 4 give every 2nd object; 3 objects give 0, clamped to 1, so every object.
    /// </summary>
    [SerializeField] private int maxConcurrentObjectSounds = 4;                     // When destroying more objects at a time than this all the sounds will be played at the first object destroy.
    /// <summary>
    /// Height above the ground origin for a spike ball's ground marker.
    /// </summary>
    [SerializeField] public float spriteMarkerGroundDistance = 0.1f;
    // Other
    private float musicVolumeNormal;
    /// <summary>
    /// Tick length of the GameActivePhase loop. Spawn chances are rolled once per tick, so at 0.1
    /// there are about ten rolls per second.
    /// </summary>
    private static float behaviourUpdateInterval = 0.1f;

    public static string playerTagString { get; private set; } = "Player";
    public static string worldLayerString { get; private set; } = "World";

    #endregion

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>Singleton \"GameProgression\" was instantiated multiple times.</color>");
            Destroy(gameObject);
        }

        // Only logs; the start bumper loops in SwitchGameState still iterate this list.
        if (startBumpers == null || startBumpers.Count <= 0)
        {
            Debug.Log("<color=#FFAA00FF>Start bumpers were not set.</color>");
        }

        currentStateCoroutines = new List<Coroutine>();
        items = new List<Transform>();
        spikeBalls = new List<Transform>();
        edgeBalloons = new List<GameObject>();
        poppedEdgeBalloons = new List<EdgeBalloonLogic>();

        // The inspector volume becomes both the fade-in target and the base of the fade rate, so
        // it is captured here before any fade sets the source to zero.
        musicVolumeNormal = musicAudioSource.volume;

        SetTimestamps();
    }

    private void Start()
    {
        // currentState starts as Lobby, the enum's first value, so this first call runs the Lobby
        // teardown before the Lobby setup. Bumpers and joining are switched off and then on again.
        SwitchGameState(GameState.Lobby);
    }

    /// <summary>
    /// Starts the countdown to Active once every non-null player has picked a difficulty. An empty
    /// player list also passes. Each passing call adds its own delayed coroutine, but the first to
    /// finish switches state and so stops the rest.
    /// </summary>
    public void CheckStartConditions()
    {
        bool allDifficulties = true;

        foreach(PlayerActions action in PlayerManager.instance.players)
        {
            if(action != null && !action.hasPickedDifficulty)
            {
                allDifficulties = false;
                break;
            }
        }

        if(allDifficulties)
        {
            // Tracked so that leaving Lobby before the delay ends cancels the pending switch.
            currentStateCoroutines.Add(StartCoroutine(StartActivePhaseAfterDelay()));
        }
    }

    /// <summary>
    /// Stopping the tracked coroutines comes first, so nothing from the old state keeps spawning or
    /// switching state while the teardown and setup run.
    /// </summary>
    public void SwitchGameState(GameState newState)
    {
        // Stop all old coroutines
        if (currentStateCoroutines.Count > 0)
        {
            // Only tracked coroutines are stopped; ones started without being added, such as
            // RemoveEdgeRing, keep running.
            foreach (Coroutine coroutine in currentStateCoroutines)
            {
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }
            }
            currentStateCoroutines.Clear();
        }

        // Shut down the parts of the state that is left
        switch (currentState)
        {
            case GameState.Lobby:
                // Toggle start bumpers to deactivate
                foreach (GameObject startBumper in startBumpers)
                {
                    startBumper.SetActive(false);
                }
                // Stop the joining
                playerInputManager.DisableJoining();
                break;

            case GameState.Active:
                UIUpdater.instance.TogglePlayerUIs(false);
                break;

            // Leaving Over hides the ranking and resets players before Lobby respawns them.
            case GameState.Over:
                UIUpdater.instance.ToggleRankingUI(false);
                ResetPlayers();
                break;

            default:
                Debug.Log("<color=#FFAA00FF>Trying to switch from an invalid GameState.</color>");
                break;
        }

        // Switch game state
        switch (newState)
        {
            case GameState.Lobby:
                currentState = GameState.Lobby;
                RespawnPlayers();
                UIUpdater.instance.ToggleTutorialUI(true);   // Enable tutorial UI
                // Toggle start bumpers to activate
                foreach (GameObject startBumper in startBumpers)
                {
                    startBumper.SetActive(true);
                }
                // Reset hasPickedDifficulty values in players to start the game again
                foreach (PlayerActions action in PlayerManager.instance.players)
                {
                    if (action != null)
                    {
                        // Clearing the flags makes CheckStartConditions wait for fresh picks
                        // before another round can start.
                        action.hasPickedDifficulty = false;
                    }
                }
                // Start the joining
                playerInputManager.EnableJoining();
                // Bots added for the last round leave again; joining is open once more for real
                // players.
                PlayerManager.instance.RemoveBots();
                if (edgeBalloons.Count > 0)
                {
                    // Removals run as coroutines so objects disappear one after another, spaced by
                    // objectSpawnDestroyInterval. The ring's takes longest and is not a state
                    // coroutine, so a round started meanwhile does not stop it.
                    StartCoroutine(RemoveEdgeRing());
                }
                if (items.Count > 0)
                {
                    currentStateCoroutines.Add(StartCoroutine(RemoveItems()));
                }
                if (spikeBalls.Count > 0)
                {
                    currentStateCoroutines.Add(StartCoroutine(RemoveSpikeBalls()));
                }
                break;

            case GameState.Active:
                currentState = GameState.Active;
                // Reset comes before respawn, so power-ups from the previous round are ended
                // before players are placed again.
                ResetPlayers();
                RespawnPlayers();
                if(addBots)
                {
                    PlayerManager.instance.AddBots();
                }
                // The ring is rebuilt for each round, so popped entries from the previous ring
                // must not count against the new one.
                poppedEdgeBalloons.Clear();
                if (createEdgeRing)
                {
                    currentStateCoroutines.Add(StartCoroutine(CreateEdgeRing()));
                }
                currentStateCoroutines.Add(StartCoroutine(GameActivePhase()));
                break;

            case GameState.Over:
                currentState = GameState.Over;
                currentStateCoroutines.Add(StartCoroutine(GameOverPhase()));
                break;

            default:
                Debug.Log("<color=#FFAA00FF>Trying to switch to an invalid GameState.</color>");
                break;
        }
    }

    /// <summary>
    /// Times are ascending. Items peak at 0.35 per tick at 2 s, then drop low and rise again
    /// towards the end. Spike balls have zero chance for the first 10 s, then ramp between 0.02 and
    /// 0.04. The last item entry, at 90 s, matches the default maxGameTime with chance 0.
    /// </summary>
    private void SetTimestamps()
    {
        itemTimestamps = new List<Timestamp>();
        itemTimestamps.Add(new Timestamp(0.0f, 0.0f));
        itemTimestamps.Add(new Timestamp(2.0f, 0.35f));
        itemTimestamps.Add(new Timestamp(5.0f, 0.2f));
        itemTimestamps.Add(new Timestamp(25.0f, 0.01f));
        itemTimestamps.Add(new Timestamp(45.0f, 0.05f));
        itemTimestamps.Add(new Timestamp(65.0f, 0.01f));
        itemTimestamps.Add(new Timestamp(80.0f, 0.2f));
        itemTimestamps.Add(new Timestamp(90.0f, 0.0f));

        spikeBallTimestamps = new List<Timestamp>();
        spikeBallTimestamps.Add(new Timestamp(0.0f, 0f));
        spikeBallTimestamps.Add(new Timestamp(10.0f, 0f));
        spikeBallTimestamps.Add(new Timestamp(20.0f, 0.02f));
        spikeBallTimestamps.Add(new Timestamp(30.0f, 0.03f));
        spikeBallTimestamps.Add(new Timestamp(50.0f, 0.04f));
        spikeBallTimestamps.Add(new Timestamp(70.0f, 0.02f));
        spikeBallTimestamps.Add(new Timestamp(90.0f, 0.04f));
    }

    #region Coroutines

    /// <summary>
    /// Drives one round. It freezes players for startDelay, then starts music, bots and the clock.
    /// Each tick it updates the timer, rolls both spawn chances, starts the music fade-out near the
    /// end and may reinflate one edge balloon. Once gameTime reaches maxGameTime it stops the music
    /// and switches to Over, which ends the loop.
    /// </summary>
    private IEnumerator GameActivePhase()
    {
        UIUpdater.instance.ToggleTutorialUI(false);          // Disable tutorial UI
        UIUpdater.instance.TogglePlayerUIs(true);           // Enable player UIs

        int lastRemainingSeconds = -1;              // Last second value used for UI timer

        // Setup timestamp parameters
        int nextItemTimeStampIndex = 0;
        int nextSpikeBallTimeStampIndex = 0;
        Timestamp currentItemTimeStamp;
        // If the first entry is not at time zero, a zero-chance point at time zero is made up so
        // the chance ramps up from nothing. When the first entry is at zero, the table needs a
        // second entry for the lookup below.
        if(itemTimestamps[0].time == 0)
        {
            currentItemTimeStamp = itemTimestamps[0];
            nextItemTimeStampIndex = 1;
        }
        else
        {
            currentItemTimeStamp = new Timestamp(0.0f, 0.0f);
        }
        Timestamp currentSpikeBallTimeStamp;
        if (spikeBallTimestamps[0].time == 0)
        {
            currentSpikeBallTimeStamp = spikeBallTimestamps[0];
            nextSpikeBallTimeStampIndex = 1;
        }
        else
        {
            currentSpikeBallTimeStamp = new Timestamp(0.0f, 0.0f);
        }
        Timestamp nextItemTimeStamp = itemTimestamps[nextItemTimeStampIndex];
        Timestamp nextSpikeBallTimeStamp = spikeBallTimestamps[nextSpikeBallTimeStampIndex];

        // Setup UI
        UIUpdater.instance.UpdateTimerUI(Mathf.CeilToInt(maxGameTime));
        TogglePlayerFreeze(true);           // Disable player movement and powerPickup

        // Delay start of phase
        yield return new WaitForSeconds(startDelay);

        // Start level
        TogglePlayerFreeze(false);          // Enable player movement and powerPickup
        PlayerManager.instance.StartBotAI();
        // Volume is set to zero before Play so the fade-in starts from silence.
        musicAudioSource.volume = 0.0f;
        musicAudioSource.Play();
        // Tracked so a state switch stops the fade with the round.
        currentStateCoroutines.Add(StartCoroutine(FadeMusicAudio(true)));
        startAudioSource.Play();
        // Taken after the delay, so the frozen start time is not counted in the round.
        float gameStartTime = Time.time;

        bool hasMusicFadeOutStarted = false;
        while (currentState == GameState.Active)
        {
            float gameTime = Time.time - gameStartTime;
            // Whole seconds left, rounded up. With maxGameTime 90 and gameTime 0.05 this is
            // ceil(89.95) = 90, so the UI only changes once a full second has passed.
            int newRemainingSeconds = Mathf.CeilToInt(maxGameTime - gameTime);
            if (newRemainingSeconds != lastRemainingSeconds)
            {
                lastRemainingSeconds = newRemainingSeconds;
                UIUpdater.instance.UpdateTimerUI(lastRemainingSeconds);
            }

            if (gameTime < maxGameTime)
            {
                // Spawn objects regarding timestamps
                if (gameTime > nextItemTimeStamp.time)
                {
                    currentItemTimeStamp = nextItemTimeStamp;
                    nextItemTimeStampIndex++;
                    if (nextItemTimeStampIndex < itemTimestamps.Count)
                    {
                        nextItemTimeStamp = itemTimestamps[nextItemTimeStampIndex];
                    }
                    else
                    {
                        nextItemTimeStamp = new Timestamp(maxGameTime, 0.0f);
                    }
                }
                // Worked case: at gameTime 3.5 between points at 2 s (0.35) and 5 s (0.2),
                // lerpTime is 3 and lerpValue is 1 - 1.5/3 = 0.5. The spawn chance is therefore
                // 0.275.
                float lerpTime = nextItemTimeStamp.time - currentItemTimeStamp.time;
                float lerpValue = 1.0f;
                // A zero-length segment, such as the last table entry sitting at maxGameTime,
                // leaves lerpValue at 1, so the chance equals the next point's value.
                if (lerpTime > 0.0f)
                {
                    lerpValue -= (nextItemTimeStamp.time - gameTime) / lerpTime;
                }
                float spawnChance = Mathf.Lerp(currentItemTimeStamp.spawnChance, nextItemTimeStamp.spawnChance, lerpValue);
                if (UnityEngine.Random.Range(0f, 1f) <= spawnChance)
                {
                    SpawnItem();
                }

                // Same stepping as for items. For example, at 25 s between 20 s (0.02) and 30 s
                // (0.03), the chance is 0.025.
                if (gameTime > nextSpikeBallTimeStamp.time)
                {
                    currentSpikeBallTimeStamp = nextSpikeBallTimeStamp;
                    nextSpikeBallTimeStampIndex++;
                    if (nextSpikeBallTimeStampIndex < spikeBallTimestamps.Count)
                    {
                        nextSpikeBallTimeStamp = spikeBallTimestamps[nextSpikeBallTimeStampIndex];
                    }
                    else
                    {
                        nextSpikeBallTimeStamp = new Timestamp(maxGameTime, 0.0f);
                    }
                }
                float lerpTimeSpikeBall = nextSpikeBallTimeStamp.time - currentSpikeBallTimeStamp.time;
                float lerpValueSpikeBall = 1.0f;
                if (lerpTimeSpikeBall > 0)
                {
                    lerpValueSpikeBall -= (nextSpikeBallTimeStamp.time - gameTime) / lerpTimeSpikeBall;
                }
                float spawnChanceSpikeBall = Mathf.Lerp(currentSpikeBallTimeStamp.spawnChance, nextSpikeBallTimeStamp.spawnChance, lerpValueSpikeBall);
                if (UnityEngine.Random.Range(0f, 1f) <= spawnChanceSpikeBall)
                {
                    SpawnSpikeBall();
                }

                // Fade music audio
                if (!hasMusicFadeOutStarted && maxGameTime - gameTime <= musicFadeOutDuration)
                {
                    if (gameTime < musicFadeInDuration)
                    {
                        Debug.Log("<color=#FFAA00FF>Music fade out starts before music fade in has ended.</color>");
                    }
                    currentStateCoroutines.Add(StartCoroutine(FadeMusicAudio(false)));
                    hasMusicFadeOutStarted = true;
                }

                // Only the spawning branch waits. The ending branch falls straight through to the
                // balloon step after switching state, and the changed state then ends the loop.
                yield return new WaitForSeconds(behaviourUpdateInterval);
            }
            else
            {
                musicAudioSource.Stop();
                SwitchGameState(GameState.Over);
            }

            // Reinflate Balloons
            int remainingEdgeBalloons = edgeBalloons.Count - poppedEdgeBalloons.Count;
            if (remainingEdgeBalloons < reinflateEdgeBaloonFraction * edgeBalloons.Count)
            {
                if (UnityEngine.Random.Range(0f, 1f) < maxEdgeBaloonReinflateChance * (1 - (remainingEdgeBalloons / (reinflateEdgeBaloonFraction * edgeBalloons.Count))))
                {
                    // Reinflate the balloon that is most far away of all alive players because of difficulty based on senseless spawn margins (max difficulty) :D
                    int targetBalloonIndex = -1;
                    // Starting below any real sum lets the first popped balloon win even when
                    // there are no players and every sum is zero.
                    float targetBalloonDistanceToPlayers = Single.MinValue;
                    for (int i = 0; i < poppedEdgeBalloons.Count; i++)
                    {
                        Vector3 balloonPosition = poppedEdgeBalloons[i].transform.position;
                        float distanceToAllPlayers = 0;
                        foreach (PlayerActions action in PlayerManager.instance.players)
                        {
                            if(action != null)
                            {
                                // Squared distances are summed over all players, so the pick
                                // maximises the total and one far player can outweigh several near
                                // ones.
                                distanceToAllPlayers += (balloonPosition - action.transform.position).sqrMagnitude;     // Avoid having to calculate the root
                            }
                        }
                        if (distanceToAllPlayers > targetBalloonDistanceToPlayers)
                        {
                            targetBalloonIndex = i;
                            targetBalloonDistanceToPlayers = distanceToAllPlayers;
                        }
                    }
                    // The chosen balloon leaves the popped list as it reinflates, so it can be
                    // counted again if it pops later.
                    poppedEdgeBalloons[targetBalloonIndex].ReinflateBaloon(true);
                    poppedEdgeBalloons.RemoveAt(targetBalloonIndex);
                }
            }
        }
    }

    /// <summary>
    /// Tracked in currentStateCoroutines when started, so a state switch during the wait cancels
    /// the return to Lobby.
    /// </summary>
    private IEnumerator GameOverPhase()
    {
        stopAudioSource.Play();                                     // Play the stop music audio clip
        UIUpdater.instance.UpdateRankingUI();
        UIUpdater.instance.ToggleRankingUI(true);
        yield return new WaitForSeconds(gameOverLength);
        SwitchGameState(GameState.Lobby);
    }

    private IEnumerator StartActivePhaseAfterDelay()
    {
        yield return new WaitForSeconds(lobbyEndDelay);
        SwitchGameState(GameState.Active);
    }

    /// <summary>
    /// Each step moves the volume by musicVolumeNormal × Time.deltaTime / duration. For example,
    /// with normal 0.8, duration 1 and deltaTime 0.02 the step is 0.016, giving about 50 steps. The
    /// clamp lands exactly on 0 or the normal volume, which is what ends the equality loop.
    /// </summary>
    private IEnumerator FadeMusicAudio(bool fadeIn)
    {
        float targetVolume = 0.0f;
        if (fadeIn)
        {
            targetVolume = musicVolumeNormal;
        }

        while (musicAudioSource.volume != targetVolume)
        {
            if (fadeIn)
            {
                musicAudioSource.volume = Mathf.Clamp(musicAudioSource.volume + (musicVolumeNormal * Time.deltaTime / musicFadeInDuration), 0.0f, musicVolumeNormal);
            }
            else
            {
                musicAudioSource.volume = Mathf.Clamp(musicAudioSource.volume - (musicVolumeNormal * Time.deltaTime / musicFadeOutDuration), 0.0f, musicVolumeNormal);
            }
            yield return new WaitForFixedUpdate();
        }
    }

    #endregion

    #region Spawn/Deletion behaviours

    /// <summary>
    /// Walks the groups from GetLeastCrowdedCells in the order returned. From each group it draws
    /// random cells, dropping occupied ones from that list, and stops at the first free cell found.
    /// If no group has a free cell, nothing spawns.
    /// </summary>
    private void SpawnItem()
    {
        // Check for free spawn spot on the ground and spawn item
        if (items.Count < maxItemAmount)
        {
            GroundMeshLogic.CellInformation freeSpot = null;
            List<List<GroundMeshLogic.CellInformation>> leastCrowdedCells = GroundMeshLogic.instance.GetLeastCrowdedCells(true);
            foreach(List<GroundMeshLogic.CellInformation> cells in leastCrowdedCells)
            {
                GroundMeshLogic.CellInformation currentCell = cells[UnityEngine.Random.Range(0, cells.Count)];
                while (currentCell.containedObject != null)
                {
                    cells.Remove(currentCell);
                    if (cells.Count > 0)
                    {
                        currentCell = cells[UnityEngine.Random.Range(0, cells.Count)];
                    }
                    else
                    {
                        currentCell = null;
                        break;
                    }
                }

                if(currentCell != null)
                {
                    freeSpot = currentCell;
                    break;
                }
            }

            if (freeSpot != null)
            {
                // Instantiated under this object and then moved under itemsTransform.
                GameObject item = Instantiate(itemPrefab, Vector3.zero, Quaternion.identity, transform);
                item.transform.parent = itemsTransform;
                // cellCenter is a Vector2 whose y is the world z, and items sit at the ground
                // origin's height.
                item.transform.position = new Vector3(freeSpot.cellCenter.x, GroundMeshLogic.instance.groundOriginMarker.position.y, freeSpot.cellCenter.y);
                items.Add(item.transform);
                // Marking the cell on both sides lets later spawns skip it and lets the item know
                // which cell to free.
                freeSpot.containedObject = item;
                item.GetComponent<ItemLogic>().occupiedCell = freeSpot;
                GroundMeshLogic.instance.UpdateCellCrowdedLevels();     // Update Cell Crowded Levels for further object spawns
            }
        }
    }

    /// <summary>
    /// Destroys items one by one, with the second flag true only on every Xth item. For example, 10
    /// items and 4 concurrent sounds set it on items 0, 2, 4, 6 and 8. The list is emptied only
    /// after the last item.
    /// </summary>
    private IEnumerator RemoveItems()
    {
        int soundEveryXObjects = Mathf.Clamp(items.Count / maxConcurrentObjectSounds, 1, int.MaxValue);
        for(int i = 0; i < items.Count; i++)
        {
            if(i % soundEveryXObjects == 0)
            {
                items[i].GetComponent<ItemLogic>().DestroyItem(false, true);
            }
            else
            {
                items[i].GetComponent<ItemLogic>().DestroyItem(false, false);
            }
            if (objectSpawnDestroyInterval > 0.0f)
            {
                yield return new WaitForSeconds(objectSpawnDestroyInterval);
            }
        }
        items.Clear();
    }

    /// <summary>
    /// For a start cell from a least-crowded group, copies the surrounding window of grid cells and
    /// collects every spikeBallCellWidth-square block in it whose cells all exist and are empty. It
    /// then takes one such block at random, places the ball over the block's centre and reserves
    /// the block plus its edge neighbours.
    /// </summary>
    private void SpawnSpikeBall()
    {
        // Check for free spawn spot on the ground and spawn spike ball
        if (spikeBalls.Count < maxSpikeBallAmount)
        {
            List<GroundMeshLogic.CellInformation> freeSpot = null;
            List<List<GroundMeshLogic.CellInformation>> listOfLeastCrowdedCells = GroundMeshLogic.instance.GetLeastCrowdedCells(false);
            // With width 2 this is 1, so the window is 3×3 around the start cell. Block corners
            // run over 0..1 on each axis, giving four 2×2 blocks that each contain the start cell.
            int cellWidthOfAreaAroundBall = spikeBallCellWidth / 2;
            foreach(List<GroundMeshLogic.CellInformation> leastCrowdedCells in listOfLeastCrowdedCells)
            {
                // Get the cells around this spawn point
                GroundMeshLogic.CellInformation startCell = leastCrowdedCells[UnityEngine.Random.Range(0, leastCrowdedCells.Count)];
                GroundMeshLogic.CellInformation[,] cellGroundMeshSection
                    = new GroundMeshLogic.CellInformation[1 + 2 * cellWidthOfAreaAroundBall, 1 + 2 * cellWidthOfAreaAroundBall];
                int minCellX = startCell.arrayPosition.x - cellWidthOfAreaAroundBall;
                int minCellZ = startCell.arrayPosition.y - cellWidthOfAreaAroundBall;
                int maxCellX = startCell.arrayPosition.x + cellWidthOfAreaAroundBall;
                int maxCellZ = startCell.arrayPosition.y + cellWidthOfAreaAroundBall;
                for (int x = minCellX; x <= maxCellX; x++)
                {
                    // Window slots outside the grid stay null, which later rejects any block that
                    // touches them.
                    if(x < 0 || x >= GroundMeshLogic.instance.groundMeshCells.Length)
                    {
                        continue;
                    }

                    for (int z = minCellZ; z <= maxCellZ; z++)
                    {
                        if (z < 0 || z >= GroundMeshLogic.instance.groundMeshCells[x].Length)
                        {
                            continue;
                        }

                        cellGroundMeshSection[x - minCellX, z - minCellZ] = GroundMeshLogic.instance.groundMeshCells[x][z];
                    }
                }

                // Get all possible spikeBall sized areas of the area around the cell
                List<List<GroundMeshLogic.CellInformation>> cellSections = new List<List<GroundMeshLogic.CellInformation>>();
                // The upper bound is window size minus block size, so every block fits entirely
                // inside the window.
                for (int x = 0; x <= 1 + 2 * cellWidthOfAreaAroundBall - spikeBallCellWidth; x++)
                {
                    for (int z = 0; z <= 1 + 2 * cellWidthOfAreaAroundBall - spikeBallCellWidth; z++)
                    {
                        List<GroundMeshLogic.CellInformation> currentCellSection = new List<GroundMeshLogic.CellInformation>();
                        bool addAllCells = true;
                        for (int i = 0; i < spikeBallCellWidth; i++)
                        {
                            if (!addAllCells)
                            {
                                break;
                            }

                            for (int j = 0; j < spikeBallCellWidth; j++)
                            {
                                // A block is accepted only if every one of its cells exists in the
                                // grid and holds no other object.
                                if (cellGroundMeshSection[x + i, z + j] != null && cellGroundMeshSection[x + i, z + j].containedObject == null)
                                {
                                    currentCellSection.Add(cellGroundMeshSection[x + i, z + j]);
                                }
                                else
                                {
                                    addAllCells = false;
                                    break;
                                }
                            }
                        }
                        
                        if (addAllCells)
                        {
                            cellSections.Add(currentCellSection);
                        }
                    }
                }

                while (cellSections.Count <= 0)
                {
                    leastCrowdedCells.Remove(startCell);
                    if (leastCrowdedCells.Count > 0)
                    {
                        startCell = leastCrowdedCells[UnityEngine.Random.Range(0, leastCrowdedCells.Count)];
                    }
                    else
                    {
                        startCell = null;
                        break;
                    }
                }

                // The search stops at the first group that yields a candidate block.
                if (cellSections.Count > 0)
                {
                    freeSpot = cellSections[UnityEngine.Random.Range(0, cellSections.Count)];
                    break;
                }
            }

            if (freeSpot != null)
            {
                GameObject spikeBall = Instantiate(spikeBallPrefab, Vector3.zero, Quaternion.identity, spikeBallTransform);
                // Cells were added x-outer and z-inner, so the first and last entries are opposite
                // corners and their midpoint is the block centre. For example, centres (1,1) and
                // (3,3) give (2,2).
                Vector2 areaCenter = new Vector2(freeSpot[0].cellCenter.x + (freeSpot[freeSpot.Count - 1].cellCenter.x - freeSpot[0].cellCenter.x) / 2,
                                                         freeSpot[0].cellCenter.y + (freeSpot[freeSpot.Count - 1].cellCenter.y - freeSpot[0].cellCenter.y) / 2);
                spikeBall.transform.position = new Vector3(areaCenter.x, GroundMeshLogic.instance.groundOriginMarker.position.y + spikeBallSpawnHeight, areaCenter.y);
                spikeBalls.Add(spikeBall.transform);
                // The marker sits just above the ground directly under the ball and is handed to
                // SpikeBallLogic.
                GameObject spriteMarker = Instantiate(spikeBallMarkerPrefab, Vector3.zero, Quaternion.identity, spikeBallTransform);
                Vector3 spikeballPosition = spikeBall.transform.position;
                spriteMarker.transform.position = new Vector3(spikeballPosition.x, GroundMeshLogic.instance.groundOriginMarker.position.y + spriteMarkerGroundDistance, spikeballPosition.z);
                SpikeBallLogic sbLogic = spikeBall.GetComponent<SpikeBallLogic>();
                sbLogic.spriteMarker = spriteMarker;
                // Block cells hold the ball, are set to Reserved and are recorded as occupied for
                // later release.
                foreach (GroundMeshLogic.CellInformation cell in freeSpot)
                {
                    cell.containedObject = spikeBall;
                    cell.navState = GroundMeshLogic.CellState.Reserved;
                    sbLogic.occupiedCells.Add(cell);
                }

                // Reserve additional space around the occupied cells
                foreach(GroundMeshLogic.CellInformation cell in freeSpot)
                {
                    int xPosition = cell.arrayPosition.x - 1;
                    int zPosition = cell.arrayPosition.y;
                    if(xPosition >= 0)
                    {
                        GroundMeshLogic.CellInformation neighbour = GroundMeshLogic.instance.groundMeshCells[xPosition][zPosition];
                        if (neighbour != null && !freeSpot.Contains(neighbour) && !sbLogic.additionalOccupiedCells.Contains(neighbour))
                        {
                            neighbour.navState = GroundMeshLogic.CellState.Reserved;
                            sbLogic.additionalOccupiedCells.Add(neighbour);
                        }
                    }

                    xPosition = cell.arrayPosition.x + 1;
                    if (xPosition < GroundMeshLogic.instance.groundMeshCells.Length)
                    {
                        GroundMeshLogic.CellInformation neighbour = GroundMeshLogic.instance.groundMeshCells[xPosition][zPosition];
                        if (neighbour != null && !freeSpot.Contains(neighbour) && !sbLogic.additionalOccupiedCells.Contains(neighbour))
                        {
                            neighbour.navState = GroundMeshLogic.CellState.Reserved;
                            sbLogic.additionalOccupiedCells.Add(neighbour);
                        }
                    }

                    xPosition = cell.arrayPosition.x;
                    zPosition = cell.arrayPosition.y - 1;
                    if (zPosition >= 0)
                    {
                        GroundMeshLogic.CellInformation neighbour = GroundMeshLogic.instance.groundMeshCells[xPosition][zPosition];
                        if (neighbour != null && !freeSpot.Contains(neighbour) && !sbLogic.additionalOccupiedCells.Contains(neighbour))
                        {
                            neighbour.navState = GroundMeshLogic.CellState.Reserved;
                            sbLogic.additionalOccupiedCells.Add(neighbour);
                        }
                    }

                    zPosition = cell.arrayPosition.y + 1;
                    // The z bound is taken from the length of that cell's own column in the jagged
                    // array.
                    if (zPosition < GroundMeshLogic.instance.groundMeshCells[xPosition].Length)
                    {
                        GroundMeshLogic.CellInformation neighbour = GroundMeshLogic.instance.groundMeshCells[xPosition][zPosition];
                        if (neighbour != null && !freeSpot.Contains(neighbour) && !sbLogic.additionalOccupiedCells.Contains(neighbour))
                        {
                            neighbour.navState = GroundMeshLogic.CellState.Reserved;
                            sbLogic.additionalOccupiedCells.Add(neighbour);
                        }
                    }
                }

                GroundMeshLogic.instance.UpdateCellCrowdedLevels();     // Update Cell Crowded Levels for further object
            }
        }
    }

    /// <summary>
    /// Same every-Xth pattern as RemoveItems, applied to spike balls, with the list emptied after
    /// the last one.
    /// </summary>
    private IEnumerator RemoveSpikeBalls()
    {
        int soundEveryXObjects = Mathf.Clamp(spikeBalls.Count / maxConcurrentObjectSounds, 1, int.MaxValue);
        for (int i = 0; i < spikeBalls.Count; i++)
        {
            if (i % soundEveryXObjects == 0)
            {
                spikeBalls[i].GetComponent<SpikeBallLogic>().DestroySpikeBall(false, true);
            }
            else
            {
                spikeBalls[i].GetComponent<SpikeBallLogic>().DestroySpikeBall(false, false);
            }
            if (objectSpawnDestroyInterval > 0.0f)
            {
                yield return new WaitForSeconds(objectSpawnDestroyInterval);
            }
        }
        spikeBalls.Clear();
    }

    /// <summary>
    /// Builds the edge ring one balloon at a time. The first instance is made up front so its
    /// collider can be measured. For example, radius 12 gives a circumference of about 75.4; extent
    /// 0.5 and gap 0.5 give a 1.5 spacing, so floor(50.3) = 50 balloons at 2π/50 radians apart.
    /// </summary>
    private IEnumerator CreateEdgeRing()
    {
        GameObject instantiatedEdgeBalloonObject = Instantiate(edgeBalloonPrefab, Vector3.zero, Quaternion.identity, transform);
        float balloonExtent = instantiatedEdgeBalloonObject.GetComponent<Collider>().bounds.extents.x;
        float balloonHeight = instantiatedEdgeBalloonObject.GetComponent<Collider>().bounds.size.y;
        float balloonCircle = 2 * Mathf.PI * balloonRingRadius;
        int balloonAmount = Mathf.FloorToInt(balloonCircle / (balloonExtent * 2 + minEdgeBalloonDistance));
        float balloonDistanceOnCircle = 2 * Mathf.PI / balloonAmount;
        for (int i = 0; i < balloonAmount; i++)
        {
            // Only the measuring balloon is reused; clearing the reference at the end of each pass
            // makes every later pass instantiate a new one.
            if(instantiatedEdgeBalloonObject == null)
            {
                instantiatedEdgeBalloonObject = Instantiate(edgeBalloonPrefab, Vector3.zero, Quaternion.identity, transform);
            }
            instantiatedEdgeBalloonObject.transform.parent = edgeBalloonsTransform;
            float angle = i * balloonDistanceOnCircle;
            // Each balloon goes on the circle around the ground origin, raised by half its
            // collider height.
            instantiatedEdgeBalloonObject.transform.position = GroundMeshLogic.instance.groundOriginMarker.position + Vector3.up * balloonHeight * 0.5f
                + new Vector3(Mathf.Cos(angle) * balloonRingRadius, 0.0f, Mathf.Sin(angle) * balloonRingRadius);
            edgeBalloons.Add(instantiatedEdgeBalloonObject);
            // The argument is true on every Xth balloon, the same spacing the removal coroutines
            // use for their sound flag.
            int soundEveryXObjects = Mathf.Clamp(balloonAmount / maxConcurrentObjectSounds, 1, int.MaxValue);
            if (i % soundEveryXObjects == 0)
            {
                instantiatedEdgeBalloonObject.GetComponent<EdgeBalloonLogic>().ReinflateBaloon(true);
            }
            else
            {
                instantiatedEdgeBalloonObject.GetComponent<EdgeBalloonLogic>().ReinflateBaloon(false);
            }
            instantiatedEdgeBalloonObject = null;
            if(objectSpawnDestroyInterval > 0.0f)
            {
                yield return new WaitForSeconds(objectSpawnDestroyInterval);
            }
        }
    }

    /// <summary>
    /// Balloons whose model is active are destroyed with the third argument true and can play a
    /// sound. Popped balloons are destroyed with all arguments false. The sound interval is based
    /// on the count of balloons not in the popped list. Each balloon leaves the list as it goes, so
    /// a ring built meanwhile stays in it.
    /// </summary>
    private IEnumerator RemoveEdgeRing()
    {
        // The interval is based on balloons not in the popped list, so popped balloons, which
        // never get the flag, do not stretch the spacing.
        int soundEveryXObjects = Mathf.Clamp((edgeBalloons.Count - poppedEdgeBalloons.Count) / maxConcurrentObjectSounds, 1, int.MaxValue);
        // Iterating a snapshot keeps the indices stable while each balloon is removed from
        // edgeBalloons inside the loop.
        List<GameObject> removedBalloons = new List<GameObject>(edgeBalloons);
        // popCounter starts at -1, so the first balloon still standing gets 0 and falls on the
        // interval.
        for (int popCounter = -1, i = 0; i < removedBalloons.Count; i++)
        {
            EdgeBalloonLogic balloon = removedBalloons[i].GetComponent<EdgeBalloonLogic>();
            edgeBalloons.Remove(removedBalloons[i]);
            if (balloon.model.activeSelf)
            {
                popCounter++;
                if (popCounter % soundEveryXObjects == 0)
                {
                    balloon.DestroyBaloon(false, true, true);
                }
                else
                {
                    balloon.DestroyBaloon(false, false, true);
                }
            }
            else
            {
                balloon.DestroyBaloon(false, false, false);
            }
            if (objectSpawnDestroyInterval > 0.0f)
            {
                yield return new WaitForSeconds(objectSpawnDestroyInterval);
            }
        }
    }

    #endregion

    /// <summary>
    /// Ends the power-up countdown on each player before resetting them; null slots in the player
    /// list are skipped.
    /// </summary>
    private void ResetPlayers()
    {
        foreach (PlayerActions action in PlayerManager.instance.players)
        {
            if (action != null)
            {
                action.StopDecreasePowerCoroutine(true);        // Make sure all powerUps will run out
                action.ResetPlayer();
            }
        }
    }

    /// <summary>
    /// Respawns every non-null player with the argument false.
    /// </summary>
    private void RespawnPlayers()
    {
        foreach (PlayerActions action in PlayerManager.instance.players)
        {
            if (action != null)
            {
                action.Respawn(false);
            }
        }
    }

    /// <summary>
    /// Freezing switches players to the Frozen state and unfreezing to Normal. GameActivePhase uses
    /// it around the start delay.
    /// </summary>
    private void TogglePlayerFreeze(bool doFreeze)
    {
        foreach (PlayerActions action in PlayerManager.instance.players)
        {
            if (action != null)
            {
                if (doFreeze)
                {
                    action.SwitchState(PlayerActions.PlayerState.Frozen);
                }
                else
                {
                    action.SwitchState(PlayerActions.PlayerState.Normal);
                }
            }
        }
    }
}
