/*
 * Moves an AI-controlled character over the ground grid. A best-first search over grid cells
 * builds a list of cells from the bot's cell to a target, and each physics step steers the bot
 * toward the next unreached cell through PlayerActions.OnMoveBot. StartAI must be called first: it
 * enables execution, plans a path to a random free cell and starts the debug drawing coroutine.
 * When the path runs out, or no cell is reached within maxNoPathProgressTime, a new random target
 * is chosen and searched. currentPath and currentPathTargetIndex are the state shared by the
 * search, the per-step steering and the debug drawing.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

//Script for AI controlled characters
public class BotAI : MonoBehaviour
{
    //Parameter for determining how close bots have to be to the next path node’s centre before considering it as “reached"
    [SerializeField]
    private float minMoveDistance = 0.4f;
    //Move to a different target if a period of time passes without slight gaps in target distance
    [SerializeField]
    private float maxNoPathProgressTime = 2f;
    //Score multiplier for cells that are being reserved as a result of other bot movements.
    [SerializeField]
    private float reservedCellMovementScoreMultiplier = 2f;

    //Debug target grid cell
    [SerializeField]
    private Vector2Int debugTarget = Vector2Int.zero;

    /// <summary>
    /// While true, FixedUpdate sends zero movement every step but leaves the current path and
    /// progress timer untouched.
    /// </summary>
    public bool pauseAI { private get; set; }
    [SerializeField]
    private bool debugDrawNavPath;
    [SerializeField]
    private bool debugMoveToTarget;

    /// <summary>
    /// Only StartAI or the inspector debug toggle sets this. Until then the bot is held still each
    /// step.
    /// </summary>
    private bool executeAI = false;

    /// <summary>
    /// Accumulated step time since the last path cell was reached. Reaching a cell or finding a new
    /// path resets it.
    /// </summary>
    private float timeSinceLastPathProgress = 0;

    /// <summary>
    /// Search node for FindPath. movementScore is the cost from the start cell, targetDistanceScore
    /// the estimate to the target, and parentNode links back toward the start so the path can be
    /// rebuilt.
    /// </summary>
    private class NodeInfo
    {
        public Vector2Int position = Vector2Int.zero;
        public float movementScore;
        public int targetDistanceScore;
        public NodeInfo parentNode;

        /// <summary>
        /// Equality is by grid position only, so List.Contains and IndexOf in FindPath match a
        /// fresh instance to the stored node for the same cell.
        /// </summary>
        public override bool Equals(object value)
        {
            NodeInfo nodeValue = value as NodeInfo;

            if (nodeValue.position.x == position.x && nodeValue.position.y == position.y)
                return true;

            return false;
        }

        //Constructor
        public NodeInfo(Vector2Int position) { this.position = position; }
    };

    //Component references
    private PlayerActions playerActions;

    #region AI Path Variables
    /// <summary>
    /// Ordered from the first cell after the bot's starting cell to the target; the starting cell
    /// itself is never stored.
    /// </summary>
    private List<NodeInfo> currentPath = new List<NodeInfo>();
    /// <summary>
    /// Index into currentPath of the next cell to reach. Cells before it are already done.
    /// </summary>
    private int currentPathTargetIndex = 0;
    #endregion

    #region Monobehaviour Methods
    void Awake()
    {
        playerActions = GetComponent<PlayerActions>();

        //Setup
        currentPath = new List<NodeInfo>();
    }

    void FixedUpdate()
    {
        if (executeAI && !pauseAI && GameProgression.instance.currentState == GameProgression.GameState.Active)
        {
            if (currentPath.Count > 0)
            {
                if (currentPathTargetIndex < currentPath.Count)
                {
                    // Progress is counted only when the bot's grid cell exactly equals the target
                    // cell, not by world distance.
                    if (playerActions.groundMeshPosition == currentPath[currentPathTargetIndex].position)
                    {
                        currentPathTargetIndex++;
                        timeSinceLastPathProgress = 0;
                    }
                }

                // Steering continues only while cells remain and the timer is under the limit.
                // With the default of 2, a bot that reaches no new cell for 2 seconds of step time
                // gets a new target.
                if (currentPathTargetIndex < currentPath.Count && timeSinceLastPathProgress < maxNoPathProgressTime)
                {
                    // Offset in the horizontal plane: world x and z are matched to the cell
                    // centre's x and y.
                    var moveDistance = GroundMeshLogic.instance.groundMeshCells[currentPath[currentPathTargetIndex].position.x][currentPath[currentPathTargetIndex].position.y].cellCenter - new Vector2(playerActions.mainRigidbody.transform.position.x, playerActions.mainRigidbody.transform.position.z);

                    // The direction is normalised, so input strength does not depend on distance.
                    // Inside 0.4 units the bot stops; for example, an offset of (0.3, 0.2) has
                    // magnitude 0.36 and sends zero. It then waits for its grid cell to match
                    // while the timer keeps running.
                    if (moveDistance.magnitude > minMoveDistance)
                    {
                        //Move forwards        
                        playerActions.OnMoveBot(moveDistance.normalized);
                    }
                    else
                    {
                        playerActions.OnMoveBot(Vector2.zero);
                    }

                    // Inside FixedUpdate, Time.deltaTime returns the fixed timestep.
                    timeSinceLastPathProgress += Time.deltaTime;
                }
                else
                {
                    //Need new path
                    TrySetNewPath();
                }
            }
            else
            {
                // With no path at all, a new search is tried again on every step until one
                // succeeds.
                TrySetNewPath();
            }
        }
        else
        {
            // Zero movement is sent whenever the AI is off, paused, or the game is not in the
            // Active state.
            playerActions.OnMoveBot(Vector2.zero);
        }

        // Inspector toggle: sends the bot to debugTarget once, turns the AI on and clears itself.
        if (debugMoveToTarget == true)
        {
            // This runs whether or not the AI is active, and it replaces any current path.
            if (FindPath(new NodeInfo(debugTarget))) { timeSinceLastPathProgress = 0; }
            executeAI = true;
            debugMoveToTarget = false;
        }
    }

    #endregion

    #region Public Methods
    public void StartAI()
    {
        executeAI = true;
        FindPath(new NodeInfo(ChooseNewTargetCell()));
        StartCoroutine(DebugDrawNavPath());
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Samples random cells until it finds one that exists and is Free. The number of samples is
    /// capped at the row count times the first row's length. On a 10x10 grid that is 100 samples,
    /// after which the centre cell (5,5) is returned.
    /// </summary>
    private Vector2Int ChooseNewTargetCell()
    {
        var iterations = GroundMeshLogic.instance.groundMeshCells.Length * GroundMeshLogic.instance.groundMeshCells[0].Length;

        var randomPosX = UnityEngine.Random.Range(0, GroundMeshLogic.instance.groundMeshCells.Length);
        var randomPosY = UnityEngine.Random.Range(0, GroundMeshLogic.instance.groundMeshCells[randomPosX].Length);
        while (GroundMeshLogic.instance.groundMeshCells[randomPosX][randomPosY] == null || GroundMeshLogic.instance.groundMeshCells[randomPosX][randomPosY].navState != GroundMeshLogic.CellState.Free)
        {
            iterations--;
            if (iterations > 0)
            {
                randomPosX = UnityEngine.Random.Range(0, GroundMeshLogic.instance.groundMeshCells.Length);
                randomPosY = UnityEngine.Random.Range(0, GroundMeshLogic.instance.groundMeshCells[randomPosX].Length);
            } 
            else
            {
                return new Vector2Int((int)(GroundMeshLogic.instance.groundMeshCells.Length * 0.5f), (int)(GroundMeshLogic.instance.groundMeshCells[0].Length * 0.5f));
            }
        }

        return new Vector2Int(randomPosX, randomPosY);
    }

    /// <summary>
    /// The timer resets only on success. On failure FindPath has already emptied the path, so
    /// FixedUpdate retries on the next step.
    /// </summary>
    public void TrySetNewPath()
    {
        //Try to move to a new random target - no point trying to reset path if there's nowhere to move.
        if (FindPath(new NodeInfo(ChooseNewTargetCell())))
        {
            timeSinceLastPathProgress = 0;
        }
    }

    /// <summary>
    /// Clearing first means a failed search leaves an empty path and index 0. The start node is the
    /// bot's current cell with movementScore 0.
    /// </summary>
    private bool FindPath(NodeInfo targetNode)
    {
        currentPath.Clear();
        currentPathTargetIndex = 0;

        List<NodeInfo> openNodes = new List<NodeInfo>();
        List<NodeInfo> closedNodes = new List<NodeInfo>();

        NodeInfo startNode = new NodeInfo(playerActions.groundMeshPosition);
        startNode.targetDistanceScore = GetTargetDistanceScore(startNode, targetNode);
        openNodes.Add(startNode);

        int debugLoopCounter = 0;
        // Caps the number of nodes expanded at roughly the grid's cell count. Reaching the cap
        // counts as no path.
        int debugLoopLimit = GroundMeshLogic.instance.groundMeshCells.Length * GroundMeshLogic.instance.groundMeshCells[0].Length;

        while (openNodes.Count > 0)
        {
            // Linear scan for the lowest movementScore plus targetDistanceScore. Because the
            // comparison uses <=, a tie goes to the later node in the list.
            NodeInfo currentNode = openNodes[0];
            for (int openNodeIndex = 1; openNodeIndex < openNodes.Count; openNodeIndex++)
            {
                if (openNodes[openNodeIndex].movementScore + openNodes[openNodeIndex].targetDistanceScore <= currentNode.movementScore + currentNode.targetDistanceScore)
                    currentNode = openNodes[openNodeIndex];
            }

            openNodes.Remove(currentNode);
            closedNodes.Add(currentNode);

            // Walking the parents back stops at the start node, whose parentNode is null. If the
            // target is the bot's own cell, the path is empty but the result is still true.
            if (currentNode.Equals(targetNode))
            {
                while (currentNode.parentNode != null)
                {
                    currentPath.Add(currentNode);

                    currentNode = currentNode.parentNode;
                }

                //Need to reverse so the current path goes from the start node to the target node
                currentPath.Reverse();

                return true;
            }


            //Find adjacent nodes
            List<NodeInfo> adjacentNodes = new List<NodeInfo>();
            // Considers all eight neighbours, diagonals included, bounded by the jagged array's
            // lengths. Null and Full cells are skipped; Free and Reserved cells are allowed.
            for (int xPos = currentNode.position.x - 1; xPos <= currentNode.position.x + 1; xPos++)
            {
                if (xPos >= 0 && xPos < GroundMeshLogic.instance.groundMeshCells.Length)
                {
                    for (int yPos = currentNode.position.y - 1; yPos <= currentNode.position.y + 1; yPos++)
                    {
                        if (yPos >= 0 && yPos < GroundMeshLogic.instance.groundMeshCells[xPos].Length && GroundMeshLogic.instance.groundMeshCells[xPos][yPos] != null && GroundMeshLogic.instance.groundMeshCells[xPos][yPos].navState != GroundMeshLogic.CellState.Full)
                        {
                            //Shouldn't add currentNode, only adjacent nodes
                            if (xPos != currentNode.position.x || yPos != currentNode.position.y)
                            {
                                adjacentNodes.Add(new NodeInfo(new Vector2Int(xPos, yPos)));
                            }
                        }
                    }
                }
            }

            foreach (NodeInfo nodeInfo in adjacentNodes)
            {
                if (!closedNodes.Contains(nodeInfo))
                {
                    // Every step costs 1, including diagonal ones. A Reserved cell costs 1 times
                    // the multiplier, which is 2 by default, so paths bend around cells other bots
                    // hold.
                    float movementScoreAddition = 1;
                    if(GroundMeshLogic.instance.groundMeshCells[nodeInfo.position.x][nodeInfo.position.y].navState == GroundMeshLogic.CellState.Reserved)
                    {
                        movementScoreAddition *= reservedCellMovementScoreMultiplier;
                    }
                    float newMovementCost = currentNode.movementScore + movementScoreAddition;

                    //This is a new node if it isn't in the oppen list
                    if (!openNodes.Contains(nodeInfo))
                    {
                        nodeInfo.movementScore = newMovementCost;
                        nodeInfo.targetDistanceScore = GetTargetDistanceScore(nodeInfo, targetNode);
                        nodeInfo.parentNode = currentNode;

                        //Add this node to the open list to be checked later
                        openNodes.Add(nodeInfo);
                    }
                    else
                    {
                        // The node stored in the open list takes a cheaper route, not this new copy
                        // of its cell.
                        NodeInfo openNode = openNodes[openNodes.IndexOf(nodeInfo)];
                        // The stored node's distance estimate stays valid, because it is the same
                        // cell. Only its cost and parent change.
                        if (newMovementCost < openNode.movementScore)
                        {
                            openNode.movementScore = newMovementCost;
                            openNode.parentNode = currentNode;
                        }
                    }
                }
            }

            debugLoopCounter++;
            if (debugLoopCounter >= debugLoopLimit)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Manhattan distance on the grid. For example, from (2,3) to (5,1) the score is 3 + 2 = 5.
    /// </summary>
    private int GetTargetDistanceScore(NodeInfo startNode, NodeInfo targetNode)
    {
        int xDiff = Mathf.Abs(targetNode.position.x - startNode.position.x);
        int yDiff = Mathf.Abs(targetNode.position.y - startNode.position.y);

        return xDiff + yDiff;
    }

    /// <summary>
    /// Clears this bot's slots in PlayerManager by playerIndex, lowers the player count, then
    /// destroys the object.
    /// </summary>
    public void Remove()
    {
        //Remove from players lists - remove bots the same way as players kinda - just pretend it was one
        PlayerManager.instance.players[playerActions.playerIndex] = null;
        PlayerManager.instance.playerColliders[playerActions.playerIndex] = null;
        PlayerManager.instance.currentPlayerAmount -= 1;

        Destroy(gameObject);
    }

    #endregion

    #region Coroutines
    //DEBUG ONLY
    private IEnumerator DebugDrawNavPath()
    {
        float drawColourDiminish = 0.7f;
        float refreshTime = 0.25f;
        float drawPathAboveGroundDistance = 1f;

        Color prePathColour = new Color(1f, 1f, 1f, 1f);
        Color playerOneLightColour = new Color(0.5f, 0f, 1f, 1f);
        Color playerTwoLightColour = new Color(1f, 0f, 0.5f, 1f);
        Color playerThreeLightColour = new Color(0f, 0.5f, 1f, 1f);
        Color playerFourLightColour = new Color(0f, 1f, 0.5f, 1f);
        // Each dark colour is the light colour scaled by 0.7. For example, (0.5, 0, 1) becomes
        // (0.35, 0, 0.7).
        Color playerOneDarkColour = new Color(playerOneLightColour.r * drawColourDiminish, playerOneLightColour.g * drawColourDiminish, playerOneLightColour.b * drawColourDiminish, 1f);
        Color playerTwoDarkColour = new Color(playerTwoLightColour.r * drawColourDiminish, playerTwoLightColour.g * drawColourDiminish, playerTwoLightColour.b * drawColourDiminish, 1f);
        Color playerThreeDarkColour = new Color(playerThreeLightColour.r * drawColourDiminish, playerThreeLightColour.g * drawColourDiminish, playerThreeLightColour.b * drawColourDiminish, 1f);
        Color playerFourDarkColour = new Color(playerFourLightColour.r * drawColourDiminish, playerFourLightColour.g * drawColourDiminish, playerFourLightColour.b * drawColourDiminish, 1f);

        Color pathColourA = Color.magenta;
        Color pathColourB = Color.cyan;
        // Player indices 0 to 3 get their own colour pair. Any other index keeps magenta and cyan
        // and logs a message.
        switch (playerActions.playerIndex)
        {
            case 0:
                pathColourA = playerOneLightColour;
                pathColourB = playerOneDarkColour;
                break;
            case 1:
                pathColourA = playerTwoLightColour;
                pathColourB = playerTwoDarkColour;
                break;
            case 2:
                pathColourA = playerThreeLightColour;
                pathColourB = playerThreeDarkColour;
                break;
            case 3:
                pathColourA = playerFourLightColour;
                pathColourB = playerFourDarkColour;
                break;
            default:
                Debug.Log($"<color=#FFAA00FF>Invalid player index.</color>");
                break;
        }

        // Runs for the object's lifetime. Each line lasts refreshTime, the same as the wait below,
        // so every pass replaces the previous drawing.
        while (true)
        {
            if(debugDrawNavPath && currentPath.Count > currentPathTargetIndex)
            {
                Vector3 currentCellCentre = Vector3.zero;
                Vector3 lastCellCentre = Vector3.zero;
                bool pathSwitch = false;
                Color tempColor = Color.green;
                //Draw path from start to target
                for (int displayPathIndex = currentPath.Count-1; displayPathIndex >= currentPathTargetIndex; displayPathIndex--)
                {
                    //Defaults to magenta if there is a player index error
                    currentCellCentre = new Vector3(GroundMeshLogic.instance.groundMeshCells[currentPath[displayPathIndex].position.x][currentPath[displayPathIndex].position.y].cellCenter.x, GroundMeshLogic.instance.groundOriginMarker.position.y + drawPathAboveGroundDistance, GroundMeshLogic.instance.groundMeshCells[currentPath[displayPathIndex].position.x][currentPath[displayPathIndex].position.y].cellCenter.y);
                    // Segments are drawn from the target back to the next unreached cell,
                    // alternating the two colours. The first iteration only records its centre.
                    if (displayPathIndex < currentPath.Count-1)
                    {
                        if (!pathSwitch)
                            tempColor = pathColourA;
                        else tempColor = pathColourB;

                        pathSwitch = !pathSwitch;
                        Debug.DrawLine(lastCellCentre, currentCellCentre, tempColor, refreshTime);
                    }
                    lastCellCentre = currentCellCentre;
                }

                //Draw to player position
                currentCellCentre = new Vector3(playerActions.mainRigidbody.position.x, GroundMeshLogic.instance.groundOriginMarker.position.y + drawPathAboveGroundDistance, playerActions.mainRigidbody.position.z);
                // The final white segment joins the next path cell to the bot's own rigidbody
                // position.
                Debug.DrawLine(lastCellCentre, currentCellCentre, prePathColour, refreshTime);
            }

            yield return new WaitForSeconds(refreshTime);
        }
    }
    #endregion
}
