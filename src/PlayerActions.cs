/*
 * Runs one player in the arena: movement, a wind-up-then-dash charge, knockback on contact, a
 * state machine of timed phases, and power and score values mirrored to the UI. Input arrives
 * through OnMove and OnCharge, or through OnMoveBot for bots, and is stored in moveDirection,
 * which FixedUpdate turns into velocity changes each physics step. When a powered player touches
 * another, it pushes the other player and records a BounceInformation on that player; when that
 * player later enters Dead, the record decides who scores. SwitchState stops the current phase
 * coroutines, tears down the old state and starts the new one, and the coroutines chain Dead →
 * Invulnerable → Normal and ChargeStartup → ChargeExecution → Normal.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class PlayerActions : MonoBehaviour
{
    /// <summary>
    /// Durations are in seconds. The blink interval shrinks from the max value to the min value
    /// over the invulnerable phase, so the model flickers faster as the phase ends.
    /// </summary>
    [SerializeField]
    private float deathPhaseLength = 1f, invulnerablePhaseLength = 2f, 
        blinkSwitchIntervalMin = 0.05f, blinkSwitchIntervalMax = 0.2f, modelRotationSpeed = 12f, 
        powerDecreaseInterval = 4f, bounceDecayPerSecond = 1f;
    [SerializeField]
    private int maxScore = 99;
    /// <summary>
    /// Upper bound for power in ChangePower, and the denominator of the power fraction sent to the
    /// UI.
    /// </summary>
    [SerializeField]
    public int maxPower = 20;
    /// <summary>
    /// The bounce velocity given to a hit player is base force × attacker power, so a harder
    /// difficulty pushes others less. With Medium (4) and power 5 the victim gains 20 units/s, or
    /// 25 during a charge with the 1.25 multiplier.
    /// </summary>
    [SerializeField]
    private float easyBounceBaseForce = 4.5f, mediumBounceBaseForce = 4f, hardBounceBaseForce = 3.5f;
    /// <summary>
    /// Cooldown used outside the lobby. The lobby uses the shorter value below, and FixedUpdate
    /// checks the game state again each step to pick the denominator.
    /// </summary>
    [SerializeField]
    private float chargeCooldown = 8f;
    [SerializeField]
    private float lobbyChargeCooldown = 2f;
    /// <summary>
    /// chargeMoveForce is the instant velocity change of a charge. chargeMarkerHeightDifference
    /// lifts each player's marker by its index, so markers at the same spot sit at distinct
    /// heights.
    /// </summary>
    [SerializeField]
    private float chargeStartupTime = 2f, chargeMoveForce = 80f, 
        chargeForceMultiplier = 1.25f, chargeMarkerHeightDifference = 0.001f;
    [SerializeField]
    private AudioSource bounceAudioSource, pointsUpAudioSource, pointsDownAudioSource;
    [SerializeField]
    private Canvas difficultyCanvas;
    [SerializeField]
    private Image chooseEasyImage, chooseMediumImage, chooseHardImage;
    [SerializeField]
    private GameObject chargeMarkerPrefab;
    [SerializeField]
    private float movementSpeed = 80f, maxMovementVelocity = 6f;
    [SerializeField]
    private GameObject playerModelPlaceholder;
    /// <summary>
    /// Indexed by playerIndex. A null entry keeps the placeholder model.
    /// </summary>
    [SerializeField]
    private GameObject[] playerModels;
    [SerializeField]
    private Material[] chargeMarkerMaterials;
    /// <summary>
    /// Stays null unless a BotAI component sits on the same object, so every bot call is guarded.
    /// </summary>
    private BotAI botAI;
    /// <summary>
    /// Set by SetDifficulty and left unchanged by ResetPlayer.
    /// </summary>
    [HideInInspector]
    public bool hasPickedDifficulty = false;

    public Rigidbody mainRigidbody { get; private set; }
    public Collider mainCollider { get; private set; }
    public enum Difficulty { Easy, Medium, Hard }

    public Difficulty difficulty { get; private set; } = Difficulty.Medium;
    public int power { get; private set; }
    public int score { get; private set; }

    /// <summary>
    /// Stays -1 until Start claims a slot from PlayerManager.
    /// </summary>
    public int playerIndex { get; private set; } = -1;
    private Transform playerModel;

    /// <summary>
    /// Starts as Dead so that Start's switch to Normal runs the Dead exit and the Normal entry,
    /// which restores collisions.
    /// </summary>
    public PlayerState currentState { get; private set; } = PlayerState.Dead;
    public enum PlayerState
    {
        Normal, Dead, Invulnerable, ChargeStartup, ChargeExecution, Frozen,
    }

    private Vector2 moveDirection = Vector2.zero;
    /// <summary>
    /// Recent pushes received from other players. Each entry's freshness decays in FixedUpdate
    /// until it is dropped, and DeadPhase reads the survivors to credit a kill.
    /// </summary>
    private List<BounceInformation> activeBounces;
    /// <summary>
    /// Coroutines owned by the current state. SwitchState stops all of them before entering a new
    /// state.
    /// </summary>
    private List<Coroutine> phaseCoroutines;
    private Coroutine decreasePowerCoroutine;
    /// <summary>
    /// Counts down in FixedUpdate. mayCharge is held false while it is above zero and set true when
    /// it reaches zero.
    /// </summary>
    private float currentChargeCooldown = 0f;
    private GameObject chargeMarker;
    /// <summary>
    /// Cell index in GroundMeshLogic's grid. It only moves onto non-null cells.
    /// </summary>
    public Vector2Int groundMeshPosition { get; private set; } = Vector2Int.zero;
    private bool mayCharge = true;
    private Animator animator;

    private void Awake()
    {
        mainRigidbody = GetComponent<Rigidbody>();
        mainCollider = GetComponent<Collider>();
        botAI = GetComponent<BotAI>();

        activeBounces = new List<BounceInformation>();
        phaseCoroutines = new List<Coroutine>();

        chooseEasyImage.enabled = false;
        chooseMediumImage.enabled = false;
        chooseHardImage.enabled = false;
    }
    /// <summary>
    /// Order matters: playerIndex must be claimed first because the model, marker material, spawn
    /// point and registry slot are all indexed by it. The index must stay below the length of each
    /// of those arrays.
    /// </summary>
    private void Start()
    {
        playerIndex = PlayerManager.instance.currentPlayerAmount;
        PlayerManager.instance.currentPlayerAmount++;

        PlayerManager.instance.players[playerIndex] = this;
        PlayerManager.instance.playerColliders[playerIndex] = mainCollider;

        //Set the player model
        GameObject newPlayerModel = playerModels[playerIndex];
        if (newPlayerModel != null)
        {
            GameObject modelObject = Instantiate(newPlayerModel, Vector3.zero, Quaternion.identity, transform);
            playerModelPlaceholder.SetActive(false);
            playerModel = modelObject.transform;
        }
        else
        {
            playerModel = playerModelPlaceholder.transform;
        }

        // May be null. Every animator call below checks for that.
        animator = playerModel.GetComponentInChildren<Animator>();

        //Create the charge marker
        chargeMarker = Instantiate(chargeMarkerPrefab, Vector3.zero, Quaternion.identity, PlayerManager.instance.playersTransform);
        chargeMarker.SetActive(false);
        chargeMarker.GetComponentInChildren<Renderer>().material = chargeMarkerMaterials[playerIndex];

        transform.parent = PlayerManager.instance.playersTransform;
        Respawn(false);
        SwitchState(PlayerState.Normal);
        UpdateGroundMeshPosition();
    }
    private void FixedUpdate()
    {
        UpdateGroundMeshPosition();

        if (currentState != PlayerState.Dead)
        {
            //Apply movement
            // Time.deltaTime inside FixedUpdate returns the fixed step, so this is a per-step
            // velocity change, not a per-frame one.
            Vector3 movementForce = new Vector3(moveDirection.x, 0f, moveDirection.y) * movementSpeed * Time.deltaTime;

            //Apply player model rotation
            if (moveDirection != Vector2.zero && currentState != PlayerState.ChargeExecution)
            {
                // Rotates the whole transform, not just the model, so transform.forward, which
                // aims the charge, follows the stick. This also runs in ChargeStartup and Frozen,
                // so the player can aim while winding up.
                Quaternion newRotation = Quaternion.LookRotation(movementForce);
                transform.rotation = Quaternion.Slerp(playerModel.rotation, newRotation, Time.deltaTime * modelRotationSpeed);
            }

            // Predicts where the charge will stop. The speed starts at chargeMoveForce and shrinks
            // by (1 − dt·drag) each step, and the distance travelled is summed until the speed
            // drops below maxMovementVelocity. With 80, drag 2 and dt 0.02 that takes about 64
            // steps and about 35.6 units. Because it is recalculated every step, the marker tracks
            // the player's turning.
            if (currentState == PlayerState.ChargeStartup)
            {
                Vector3 moveForce = transform.forward * chargeMoveForce;
                float timer = 0f, iterativeMagnitude = moveForce.magnitude;
                Vector3 totalMoveDist = Vector3.zero;
                while (iterativeMagnitude > maxMovementVelocity)
                {
                    iterativeMagnitude *= 1f - Time.deltaTime * mainRigidbody.drag;
                    timer += Time.deltaTime;
                    totalMoveDist += transform.forward * iterativeMagnitude * Time.deltaTime;
                }
                Vector3 targetPosition = transform.position + totalMoveDist;
                chargeMarker.transform.position = new Vector3(
                    targetPosition.x, GroundMeshLogic.instance.groundOriginMarker.position.y + GameProgression.instance.spriteMarkerGroundDistance + playerIndex * chargeMarkerHeightDifference, targetPosition.z);
            }

            // Only Normal and Invulnerable turn input into movement. The charge states and Frozen
            // leave velocity to physics.
            if (currentState == PlayerState.Normal || currentState == PlayerState.Invulnerable)
            {
                if (movementForce != Vector3.zero)
                {
                    //Do not increase velocity if this player is already going faster than the movement speed
                    if (mainRigidbody.velocity.sqrMagnitude > Mathf.Pow(maxMovementVelocity, 2))
                    {
                        float oldVelocity = mainRigidbody.velocity.sqrMagnitude;
                        float newVelocity = (mainRigidbody.velocity + movementForce).sqrMagnitude;

                        if (oldVelocity < newVelocity)
                        {
                            movementForce = Vector3.zero;
                        }
                    }

                    mainRigidbody.AddForce(movementForce, ForceMode.VelocityChange);

                    if (animator != null)
                    {
                        animator.SetBool("isWalking", true);
                    }
                }
                else
                {
                    if (animator != null)
                    {
                        animator.SetBool("isWalking", false);
                    }
                }
            }
            else
            {
                if (animator != null)
                {
                    animator.SetBool("isWalking", false);
                }
            }
        }
        else
        {
            if (animator != null)
            {
                animator.SetBool("isWalking", false);
            }
        }

        //Update the freshness of all active bounces
        List<BounceInformation> bouncesToRemove = new List<BounceInformation>();
        foreach (BounceInformation bounce in activeBounces)
        {
            // Freshness starts at 1, so at a decay of 1 per second a bounce counts for about one
            // second.
            bounce.freshness -= Time.deltaTime * bounceDecayPerSecond;
            if (bounce.freshness <= 0f)
            {
                bouncesToRemove.Add(bounce);
            }
        }
        // Removal happens in a second loop because changing activeBounces inside its own foreach
        // would throw.
        foreach (BounceInformation bouncedOff in bouncesToRemove)
        {
            activeBounces.Remove(bouncedOff);
        }

        //Update Charge Cooldown
        if (currentChargeCooldown > 0f)
        {
            mayCharge = false;
            currentChargeCooldown -= Time.deltaTime;
            if (currentChargeCooldown > 0f)
            {
                if (GameProgression.instance.currentState != GameProgression.GameState.Lobby)
                {
                    // Progress fraction from 0 to 1. With an 8 s cooldown and 2 s remaining it
                    // sends 0.75.
                    UIUpdater.instance.UpdateChargeUI(playerIndex, (chargeCooldown - currentChargeCooldown) / chargeCooldown);
                }
                else
                {
                    UIUpdater.instance.UpdateChargeUI(playerIndex, (lobbyChargeCooldown - currentChargeCooldown) / lobbyChargeCooldown);
                }
            }
            else
            {
                // The cooldown is clamped to 0 so the outer check stops running, and a full bar is
                // sent once.
                currentChargeCooldown = 0f;
                mayCharge = true;

                UIUpdater.instance.UpdateChargeUI(playerIndex, 1f);
            }
        }

        //Look at the camera (to represent difficulty change)
        difficultyCanvas.transform.LookAt(PlayerManager.instance.mainCameraTransform.position);
    }

    /// <summary>
    /// Called by the Input System's PlayerInput message for the Move action. The value persists
    /// until the next event.
    /// </summary>
    private void OnMove(InputValue value)
    {
        moveDirection = value.Get<Vector2>();
    }
    private void OnCharge(InputValue value)
    {
        // A value above 0.5 is treated as a press. Releasing during ChargeStartup cancels back to
        // Normal; releasing once the charge executes changes nothing.
        if (value.Get<float>() > 0.5f)
        {
            if (currentState == PlayerState.Normal && mayCharge)
            {
                SwitchState(PlayerState.ChargeStartup);
            }
        }
        else
        {
            if (currentState == PlayerState.ChargeStartup)
            {
                SwitchState(PlayerState.Normal);
            }
        }
    }

    /// <summary>
    /// Entry point for bot steering, in place of the input callback.
    /// </summary>
    public void OnMoveBot(Vector2 value)
    {
        moveDirection = value;
    }
    
    /// <summary>
    /// One push received: who pushed and the horizontal direction on the XZ plane stored as x,y.
    /// Freshness starts at 1 and decays in FixedUpdate.
    /// </summary>
    private class BounceInformation
    {
        public PlayerActions attacker { get; private set; }
        public Vector2 direction { get; private set; }
        public float freshness;

        public BounceInformation(PlayerActions attacker, Vector2 direction)
        {
            this.attacker = attacker;
            this.direction = direction;
            freshness = 1f;
        }
    }
    /// <summary>
    /// Each side of a collision runs this on its own object, so two powered players push each
    /// other. Any object with the player tag is assumed to carry PlayerActions.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        //If this player is dangerous and we bounced into another player, give them a force to bounce away
        if (power > 0 && collision.gameObject.CompareTag(GameProgression.playerTagString))
        {
            PlayerActions playerActions = collision.gameObject.GetComponent<PlayerActions>();
            Vector3 bounceDirectionVector = playerActions.mainRigidbody.position - mainRigidbody.position;
            // The direction runs from this player to the other, flattened onto the ground plane so
            // pushes stay horizontal.
            Vector3 bounceDirection = new Vector3(bounceDirectionVector.x, 0f, bounceDirectionVector.z).normalized;

            //Get the player's bounce base force modifier
            float modifier = 0f;
            // The modifier stays 0 for a value outside the three cases, which makes the push zero.
            switch (difficulty)
            {
                case Difficulty.Easy:
                    modifier = easyBounceBaseForce;
                    break;
                case Difficulty.Medium:
                    modifier = mediumBounceBaseForce;
                    break;
                case Difficulty.Hard:
                    modifier = hardBounceBaseForce;
                    break;
            }
            //Apply the bounce force
            if (currentState != PlayerState.ChargeExecution)
            {
                playerActions.Bounce(bounceDirection * modifier * power);
            }
            else
            {
                playerActions.Bounce(bounceDirection * modifier * chargeForceMultiplier * power);
            }

            //Create the bounce information & add it to the bounce informations it recently hit
            BounceInformation bouncedOff = new BounceInformation(this, new Vector2(bounceDirection.x, bounceDirection.z).normalized);
            // Stored on the victim's list, so the victim's DeadPhase can credit this attacker.
            playerActions.activeBounces.Add(bouncedOff);
        }
    }

    public void Bounce(Vector3 force)
    {
        // VelocityChange ignores mass, so every player reacts the same to a given force.
        mainRigidbody.AddForce(force, ForceMode.VelocityChange);
        bounceAudioSource.Play();

        if (animator != null)
        {
            animator.SetTrigger("onImpact");
        }
    }

    /// <summary>
    /// Zeroes velocity, then places the player either on a free cell chosen from the least-crowded
    /// list or on its fixed spawn point. Either way it faces the ground origin and restarts and
    /// unpauses the bot path.
    /// </summary>
    public void Respawn(bool useLeastCrowdedTile)
    {
        mainRigidbody.velocity = Vector3.zero;

        //Locate a tile that has the least amount of crates on it
        if (useLeastCrowdedTile)
        {
            GroundMeshLogic.CellInformation bestCellOption = null;

            // Only the first list returned is examined, because the loop breaks after it.
            foreach (List<GroundMeshLogic.CellInformation> leastCrowdedCellList in GroundMeshLogic.instance.GetLeastCrowdedCells(true))
            {
                GroundMeshLogic.CellInformation leastCrowdedTileOption = leastCrowdedCellList[Random.Range(0, leastCrowdedCellList.Count)];
                // Cells holding an object are discarded and another random one drawn; if every
                // cell in the list is occupied the player respawns at its spawn point below.
                while (leastCrowdedTileOption.containedObject != null)
                {
                    leastCrowdedCellList.Remove(leastCrowdedTileOption);
                    if (leastCrowdedCellList.Count > 0)
                    {
                        leastCrowdedTileOption = leastCrowdedCellList[Random.Range(0, leastCrowdedCellList.Count)];
                    }
                    else
                    {
                        leastCrowdedTileOption = null;
                        break;
                    }
                }
                bestCellOption = leastCrowdedTileOption;
                break;
            }

            if (bestCellOption != null)
            {
                transform.position = new Vector3(bestCellOption.cellCenter.x, GroundMeshLogic.instance.groundOriginMarker.position.y, bestCellOption.cellCenter.y);
                transform.forward = GroundMeshLogic.instance.groundOriginMarker.position - transform.position;
                UpdateGroundMeshPosition();

                if (botAI != null)
                {
                    botAI.TrySetNewPath();
                    botAI.pauseAI = false;
                }
                return;
            }
        }

        //Set the new position
        transform.position = GroundMeshLogic.instance.groundOriginMarker.position + new Vector3(
            PlayerManager.instance.playerSpawnPoints[playerIndex].x, 0f, PlayerManager.instance.playerSpawnPoints[playerIndex].y);
        transform.forward = GroundMeshLogic.instance.groundOriginMarker.position - transform.position;
        UpdateGroundMeshPosition();

        if (botAI != null)
        {
            botAI.TrySetNewPath();
            botAI.pauseAI = false;
        }
    }

    /// <summary>
    /// Called with false on entering Dead or Invulnerable, and with true on entering Normal.
    /// </summary>
    private void SetOtherPlayerCollision(bool doEnable)
    {
        foreach (Collider other in PlayerManager.instance.playerColliders)
        {
            if (other != null && other != mainCollider)
            {
                // IgnoreCollision is pairwise, so both ignoring and restoring go through every
                // registered collider; a dead or invulnerable other player keeps ignoring until it
                // turns Normal itself.
                PlayerState otherState = other.GetComponent<PlayerActions>().currentState;
                Physics.IgnoreCollision(mainCollider, other, !doEnable || otherState == PlayerState.Dead || otherState == PlayerState.Invulnerable);
            }
        }
    }
    /// <summary>
    /// Spike balls without a Collider are skipped.
    /// </summary>
    private void SetSpikeBallCollision(bool doEnable)
    {
        foreach (Transform spikeBall in GameProgression.instance.spikeBalls)
        {
            Collider otherSpikeBallCollider = spikeBall.GetComponent<Collider>();

            if (otherSpikeBallCollider != null)
            {
                Physics.IgnoreCollision(mainCollider, otherSpikeBallCollider, !doEnable);
            }
        }
    }

    /// <summary>
    /// Converts world XZ to grid indices with the ground origin at the centre of the grid. With a
    /// cell size of 2 and 10 columns, relative x 3 gives 1.5 + 5 = 6.5, so column 6; x −11 gives
    /// −0.5, which floors to −1 and clamps to 0.
    /// </summary>
    private void UpdateGroundMeshPosition()
    {
        //This empty is local on the X and Z axis
        Vector2 relativePosition = new Vector2(transform.position.x - GroundMeshLogic.instance.groundOriginMarker.position.x, transform.position.z - GroundMeshLogic.instance.groundOriginMarker.position.z);

        Vector2 arrayPosition = new Vector2(relativePosition.x / GroundMeshLogic.instance.groundMeshCellSize + 0.5f * GroundMeshLogic.instance.groundMeshCells.Length,
            relativePosition.y / GroundMeshLogic.instance.groundMeshCellSize + 0.5f * GroundMeshLogic.instance.groundMeshCells[0].Length);
        Vector2Int newPosition = new Vector2Int(Mathf.Clamp(Mathf.FloorToInt(arrayPosition.x), 0, GroundMeshLogic.instance.groundMeshCells.Length - 1),
            Mathf.Clamp(Mathf.FloorToInt(arrayPosition.y), 0, GroundMeshLogic.instance.groundMeshCells[0].Length - 1));

        // Null cells leave the last valid position in place.
        if (GroundMeshLogic.instance.groundMeshCells[newPosition.x][newPosition.y] != null)
        {
            groundMeshPosition = newPosition;
        }
    }

    /// <summary>
    /// First stops every phase coroutine of the old state, then undoes the old state, then applies
    /// the new one, and assigns currentState last.
    /// </summary>
    public void SwitchState(PlayerState newState)
    {
        //Stop phase coroutines
        for (int i = 0; i < phaseCoroutines.Count; i++)
        {
            StopCoroutine(phaseCoroutines[i]);
        }
        phaseCoroutines.Clear();

        //This will reset some variables that were used in the old state
        switch (currentState)
        {
            case PlayerState.Normal:
                break;
            case PlayerState.Dead:
                break;
            case PlayerState.Invulnerable:
                // Blinking may have left the model hidden, so it is forced visible.
                playerModel.gameObject.SetActive(true);
                break;
            case PlayerState.ChargeStartup:
                // The marker stays up from startup into execution and is hidden when execution
                // ends or startup is cancelled.
                if (newState != PlayerState.ChargeExecution)
                {
                    chargeMarker.SetActive(false);
                }
                break;
            case PlayerState.ChargeExecution:
                chargeMarker.SetActive(false);
                break;
            case PlayerState.Frozen:
                break;
            default:
                Debug.Log("<color=#FFAA00FF>Trying to switch from an invalid player state.</color>");
                break;
        }

        //Start this state's effects
        switch (newState)
        {
            case PlayerState.Normal:
                SetOtherPlayerCollision(true);
                SetSpikeBallCollision(true);
                break;
            case PlayerState.Dead:
                SetOtherPlayerCollision(false);
                SetSpikeBallCollision(false);

                if (botAI != null)
                {
                    botAI.pauseAI = true;
                }

                phaseCoroutines.Add(StartCoroutine(DeadPhase()));
                break;
            case PlayerState.Invulnerable:
                SetOtherPlayerCollision(false);
                SetSpikeBallCollision(false);

                phaseCoroutines.Add(StartCoroutine(InvulnerablePhase()));
                break;
            case PlayerState.ChargeStartup:
                chargeMarker.SetActive(true);

                phaseCoroutines.Add(StartCoroutine(ChargeStartupPhase()));
                break;
            case PlayerState.ChargeExecution:
                // The cooldown starts only when the charge executes, so a cancelled startup costs
                // nothing.
                mayCharge = false;
                if (GameProgression.instance.currentState != GameProgression.GameState.Lobby)
                {
                    currentChargeCooldown = chargeCooldown;
                }
                else
                {
                    currentChargeCooldown = lobbyChargeCooldown;
                }

                phaseCoroutines.Add(StartCoroutine(ChargeExecutionPhase()));
                break;
            case PlayerState.Frozen:
                break;
            default:
                Debug.Log("<color=#FFAA00FF>Trying to switch to an invalid player state.</color>");
                break;
        }

        currentState = newState;
    }

    /// <summary>
    /// Clears the cooldown, restarts power decay, and zeroes power and score through their change
    /// methods so the UI updates. It does not touch state or difficulty, and a positive score plays
    /// the points-down sound.
    /// </summary>
    public void ResetPlayer()
    {
        if (currentChargeCooldown > 0f)
        {
            currentChargeCooldown = 0f;
            mayCharge = true;
        }
        StopDecreasePowerCoroutine(true);
        ChangePower(-power);
        ChangeScore(-score);

        UIUpdater.instance.UpdateChargeUI(playerIndex, 1f);

        chooseEasyImage.enabled = false;
        chooseMediumImage.enabled = false;
        chooseHardImage.enabled = false;
    }

    public void SetDifficulty(Difficulty newDifficulty, bool showVisuals)
    {
        difficulty = newDifficulty;
        hasPickedDifficulty = true;
        if (showVisuals)
        {
            // Exactly one image is shown, matching the chosen difficulty.
            switch (newDifficulty)
            {
                case Difficulty.Easy:
                    chooseEasyImage.enabled = true;
                    chooseMediumImage.enabled = false;
                    chooseHardImage.enabled = false;
                    break;
                case Difficulty.Medium:
                    chooseEasyImage.enabled = false;
                    chooseMediumImage.enabled = true;
                    chooseHardImage.enabled = false;
                    break;
                case Difficulty.Hard:
                    chooseEasyImage.enabled = false;
                    chooseMediumImage.enabled = false;
                    chooseHardImage.enabled = true;
                    break;
            }
        }
    }
    public void ChangePower(int change)
    {
        // Example with maxPower 20: power 18 plus 5 clamps to 20 and sends 1.0 to the UI.
        power = Mathf.Clamp(power + change, 0, maxPower);
        UIUpdater.instance.UpdatePowerUI(playerIndex, (float)power / maxPower);
    }
    public void ChangeScore(int change)
    {
        int oldScore = score;
        score = Mathf.Clamp(score + change, 0, maxScore);
        // Sounds play only when the clamped score actually changes. At 0, a change of −1 stays 0
        // and plays nothing.
        if (score > oldScore)
        {
            pointsUpAudioSource.Play();
        }
        else if (score < oldScore)
        {
            pointsDownAudioSource.Play();
        }

        UIUpdater.instance.UpdateScoreUI(playerIndex, score);
    }
    /// <summary>
    /// With doRestart false the decay just stops. With true it starts from a full interval again.
    /// </summary>
    public void StopDecreasePowerCoroutine(bool doRestart)
    {
        if (decreasePowerCoroutine != null)
        {
            StopCoroutine(decreasePowerCoroutine);
        }
        if (doRestart)
        {
            decreasePowerCoroutine = StartCoroutine(DecreasePower());
        }
    }

    /// <summary>
    /// Drains 1 power every interval until stopped. With 20 power and 4 s it takes 80 s to reach 0.
    /// </summary>
    private IEnumerator DecreasePower()
    {
        while (true)
        {
            yield return new WaitForSeconds(powerDecreaseInterval);
            ChangePower(-1);
        }
    }

    private IEnumerator SwitchModelVisibility()
    {
        float startTime = Time.time;
        while (currentState == PlayerState.Invulnerable)
        {
            // Mathf.Lerp clamps t to [0,1], so the interval falls from max to min over the phase
            // and then stays at min. Halfway through with the defaults it is 0.125 s.
            yield return new WaitForSeconds(Mathf.Lerp(blinkSwitchIntervalMax, blinkSwitchIntervalMin, (Time.time - startTime) / invulnerablePhaseLength));
            playerModel.gameObject.SetActive(!playerModel.gameObject.activeSelf);
        }
    }
    private IEnumerator InvulnerablePhase()
    {
        // StartCoroutine runs synchronously up to the first yield, so this assignment happens
        // before SwitchState sets the state. Without it, SwitchModelVisibility would see the old
        // state and exit at once.
        currentState = PlayerState.Invulnerable;

        phaseCoroutines.Add(StartCoroutine(SwitchModelVisibility()));
        yield return new WaitForSeconds(invulnerablePhaseLength);
        SwitchState(PlayerState.Normal);
    }
    private IEnumerator DeadPhase()
    {
        currentState = PlayerState.Dead;

        // Kills are scored only while the game is Active.
        if (GameProgression.instance.currentState == GameProgression.GameState.Active)
        {
            //If any player brushed against this player, give them a score
            if (activeBounces.Count > 0)
            {
                if (activeBounces.Count == 1)
                {
                    // With a single recorded push, that attacker scores regardless of freshness or
                    // direction.
                    activeBounces[0].attacker.ChangeScore(1);
                }
                else
                {
                    //Find the player that bumped into this player closest to the relative direction and bounce strength
                    float bestDirection = 0f; //The highest value there was of the dot product times freshness
                    BounceInformation bestBounceInformation = null;//The guy that attacked

                    Vector2 relativePosition = new Vector2(transform.position.x - GroundMeshLogic.instance.groundOriginMarker.position.x, transform.position.z - GroundMeshLogic.instance.groundOriginMarker.position.z);
                    for (int i = 0; i < activeBounces.Count; i++)
                    {
                        // Freshness × dot(position from the ground origin, push direction) favours
                        // recent pushes that point outward from the centre. For a victim at (5,0),
                        // push A (1,0) with freshness 0.5 scores 2.5 and push B (0,1) with
                        // freshness 0.9 scores 0, so A wins. If no score is positive, nobody gets
                        // a point.
                        float dot = activeBounces[i].freshness * Vector2.Dot(relativePosition, activeBounces[i].direction);
                        if (dot > bestDirection)
                        {
                            bestDirection = dot;
                            bestBounceInformation = activeBounces[i];
                        }
                    }

                    if (bestBounceInformation != null)
                    {
                        bestBounceInformation.attacker.ChangeScore(1);
                    }
                }
            }
            else
            {
                // Dying with no recent push costs this player a point.
                ChangeScore(-1);
            }
        }

        yield return new WaitForSeconds(deathPhaseLength);

        // Outside the lobby the player respawns on a least-crowded cell; in the lobby it uses its
        // fixed spawn point.
        if (GameProgression.instance.currentState != GameProgression.GameState.Lobby)
        {
            Respawn(true);
        }
        else
        {
            Respawn(false);
        }
        SwitchState(PlayerState.Invulnerable);
    }
    /// <summary>
    /// Places the marker once, using the same decay model as FixedUpdate but without the per-player
    /// height offset; FixedUpdate then replaces it every step. A release stops this through
    /// SwitchState before the execution starts.
    /// </summary>
    private IEnumerator ChargeStartupPhase()
    {
        //Get target destination and set charge marker there
        Vector3 moveForce = transform.forward * chargeMoveForce;
        float timer = 0f, iterativeMagnitude = moveForce.magnitude;
        Vector3 totalMoveDist = Vector3.zero;
        while (iterativeMagnitude > maxMovementVelocity)
        {
            iterativeMagnitude *= 1f - Time.deltaTime * mainRigidbody.drag;
            timer += Time.deltaTime;
            totalMoveDist += transform.forward * iterativeMagnitude * Time.deltaTime;
        }
        chargeMarker.transform.position = new Vector3(transform.position.x + totalMoveDist.x, 
            GroundMeshLogic.instance.groundOriginMarker.position.y + GameProgression.instance.spriteMarkerGroundDistance, transform.position.z + totalMoveDist.z);

        yield return new WaitForSeconds(chargeStartupTime);
        SwitchState(PlayerState.ChargeExecution);
    }
    private IEnumerator ChargeExecutionPhase()
    {
        //This player has initiated charging, the charge cooldown is reset.
        Vector3 moveForce = transform.forward * chargeMoveForce;
        // Launches the charge along the facing set during startup.
        mainRigidbody.AddForce(moveForce, ForceMode.VelocityChange);

        //Calculate how long it took to reach the maximum velocity
        float timer = 0f, iterativeMagnitude = moveForce.magnitude;
        // Uses the same decay model as the marker, with the fixed step, to time the charge. With
        // 80, drag 2 and a step of 0.02 it runs about 64 steps, about 1.28 s, before returning to
        // Normal.
        while (iterativeMagnitude > maxMovementVelocity)
        {
            iterativeMagnitude *= 1f - Time.fixedDeltaTime * mainRigidbody.drag;
            timer += Time.fixedDeltaTime;
        }

        yield return new WaitForSeconds(timer);
        SwitchState(PlayerState.Normal);
    }
}
