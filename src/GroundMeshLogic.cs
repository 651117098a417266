/*
 * Builds a circular grid of square cells on the ground plane around a marker, and on every physics
 * step scores each cell by how close it is to the nearest living player, item and spike ball.
 * Awake stores the single live instance in a static field and builds the grid, so the grid exists
 * before Start or FixedUpdate reads it. FixedUpdate refreshes two crowded levels per cell from
 * PlayerManager and GameProgression. GetLeastCrowdedCells reads those levels and returns the Free
 * cells grouped by equal score, least crowded group first. A coroutine started in Start can
 * outline each cell with Debug.DrawLine, coloured by score or nav state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GroundMeshLogic : MonoBehaviour
{
    public static GroundMeshLogic instance;

    [SerializeField]
    public float groundMeshCircleRadius = 8.0f;
    [SerializeField]
    public float groundMeshCellSize = 0.5f;
    [SerializeField]
    private float easyPlayerInfluenceDistance = 4.0f;
    [SerializeField]
    private float mediumPlayerInfluenceDistance = 8.0f;
    [SerializeField]
    private float hardPlayerInfluenceDistance = 12.0f;
    [SerializeField]
    private float itemInfluenceDistance = 4.0f;
    [SerializeField]
    private float spikeBallInfluenceDistance = 4.0f;

    [SerializeField]
    public Transform groundOriginMarker = null;

    [SerializeField]
    private DebugDrawType debugDrawGrundMesh = DebugDrawType.None;

    public static string groundTagString { get; private set; } = "Ground";

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>Singleton \"GroundMeshGeneration\" was instantiated multiple times.</color>");
            Destroy(gameObject);
        }

        // Built in Awake so that groundMeshCells is filled before Start, FixedUpdate or any
        // caller's Start touches it.
        GenerateGroundMesh();
    }

    private void Start()
    {
        StartCoroutine(DebugDrawGroundMesh());
    }

    private void FixedUpdate()
    {
        // Every cell is rescored on each physics step by scanning all players, items and spike
        // balls.
        UpdateCellCrowdedLevels();
    }

    public class CellInformation
    {
        /// <summary>
        /// arrayPosition holds the [x][y] indices into groundMeshCells. In cellCenter, the y
        /// component stores the world z coordinate.
        /// </summary>
        public Vector2Int arrayPosition { get; private set; }
        public Vector2 cellCenter { get; private set; }
        public CellState navState;
        public GameObject containedObject;
        /// <summary>
        /// Both levels stay within 0 to 1, because only positive results of the falloff formula are
        /// stored.
        /// </summary>
        public float objectCrowdedLevel;
        public float playerCrowdedLevel;

        // Used for sorting of the cells; The further back, the more crowded (Objects are sorted, players are not)
        public static int SortByObjectCrowdedLevel(CellInformation CellInfoA, CellInformation CellInfoB)
        {
            // Ascending order, so the least crowded cells come first.
            return CellInfoA.objectCrowdedLevel.CompareTo(CellInfoB.objectCrowdedLevel);
        }

        // Used for sorting of the cells; The further back, the more crowded (Objects and players are sorted)
        public static int SortByOverallCrowdedLevel(CellInformation CellInfoA, CellInformation CellInfoB)
        {
            // The key is the larger of the two levels. For example, object 0.2 and player 0.6 sort
            // as 0.6.
            return Mathf.Max(CellInfoA.objectCrowdedLevel, CellInfoA.playerCrowdedLevel).CompareTo(Mathf.Max(CellInfoB.objectCrowdedLevel, CellInfoB.playerCrowdedLevel));
        }

        public CellInformation(Vector2Int arrayPosition, Vector2 cellCenter, CellState navState)
        {
            this.arrayPosition = arrayPosition;
            this.cellCenter = cellCenter;
            this.navState = navState;
        }
    }
    public enum CellState { Free, Full, Reserved }
    /// <summary>
    /// A jagged array indexed [x][y]. Slots whose centre lies outside the circle are null, which is
    /// why every loop over it checks for null.
    /// </summary>
    public CellInformation[][] groundMeshCells { get; private set; } = null;


    private enum DebugDrawType { None, OverallCrowdedLevel, ObjectCrowdedLevel, NavState }
    /// <summary>
    /// For each cell, keeps only the nearest player, nearest item and nearest spike ball, turns
    /// each distance into a 0 to 1 closeness, and stores the results on the cell.
    /// </summary>
    public void UpdateCellCrowdedLevels()
    {
        float influenceDistance;
        float distanceToPlayer;
        float distanceToClosestPlayer;
        float distanceToObject;
        float distanceToClosestObject;

        // Loop through all cells
        for (int xAxis = 0; xAxis < groundMeshCells.Length; xAxis++)
        {
            for (int yAxis = 0; yAxis < groundMeshCells[xAxis].Length; yAxis++)
            {
                if (groundMeshCells[xAxis][yAxis] != null)
                {
                    float playerCrowdedLevel = 0f;
                    float objectCrowdedLevel = 0f;
                    float distanceSquared;

#region Calculate player crowded level
                    // Find the player closest to this cell
                    distanceToClosestPlayer = float.MaxValue;
                    influenceDistance = 0.0f;
                    // Null and dead players are skipped. Squared distances are compared so no
                    // square root is taken per player, and the influence distance follows
                    // whichever player is currently nearest.
                    foreach (PlayerActions player in PlayerManager.instance.players)
                    {
                        if (player != null && player.currentState != PlayerActions.PlayerState.Dead)
                        {
                            distanceSquared = (groundMeshCells[xAxis][yAxis].cellCenter - new Vector2(player.transform.position.x, player.transform.position.z)).sqrMagnitude;

                            if (distanceSquared < distanceToClosestPlayer)
                            {
                                distanceToClosestPlayer = distanceSquared;

                                switch (player.difficulty)
                                {
                                    case PlayerActions.Difficulty.Easy:
                                        influenceDistance = easyPlayerInfluenceDistance;
                                        break;
                                    case PlayerActions.Difficulty.Medium:
                                        influenceDistance = mediumPlayerInfluenceDistance;
                                        break;
                                    case PlayerActions.Difficulty.Hard:
                                        influenceDistance = hardPlayerInfluenceDistance;
                                        break;
                                }
                            }
                        }                    
                    }

                    // Calculate how crowded it is around this cell
                    distanceToPlayer = (influenceDistance - Mathf.Sqrt(distanceToClosestPlayer)) / influenceDistance;
                    // Worked example: with Medium influence 8 and the nearest player 2 units away,
                    // (8 - 2) / 8 = 0.75. At 8 units or more the result is zero or negative, so
                    // the level stays 0.
                    if (distanceToPlayer > 0.0f)
                    {
                        playerCrowdedLevel = distanceToPlayer;
                    }
#endregion

#region Calculate object crowded level
                    // Find the item closest to this cell
                    distanceToClosestObject = float.MaxValue;
                    // Only the single nearest item counts; several nearby items do not add up.
                    foreach (Transform item in GameProgression.instance.items) 
                    { 
                        if (item != null)
                        {
                            distanceSquared = (groundMeshCells[xAxis][yAxis].cellCenter - new Vector2(item.position.x, item.position.z)).sqrMagnitude;

                            if (distanceSquared < distanceToClosestObject)
                            {
                                distanceToClosestObject = distanceSquared;
                            }
                        }
                    }

                    // Calculate how crowded it is around this cell
                    distanceToObject = (itemInfluenceDistance - Mathf.Sqrt(distanceToClosestObject)) / itemInfluenceDistance;
                    // Example: influence 4 and the nearest item 3 units away give (4 - 3) / 4 =
                    // 0.25.
                    if (distanceToObject > 0.0f)
                    {
                        objectCrowdedLevel = distanceToObject;
                    }

                    // Find the spike ball closest to this cell
                    distanceToClosestObject = float.MaxValue;
                    // The search is reset to float.MaxValue so spike balls are measured separately
                    // from items.
                    foreach (Transform spikeBall in GameProgression.instance.spikeBalls)
                    {
                        if (spikeBall != null)
                        {
                            distanceSquared = (groundMeshCells[xAxis][yAxis].cellCenter - new Vector2(spikeBall.position.x, spikeBall.position.z)).sqrMagnitude;

                            if (distanceSquared < distanceToClosestObject)
                            {
                                distanceToClosestObject = distanceSquared;
                            }
                        }
                    }

                    // Calculate how crowded it is around this cell
                    distanceToObject = (spikeBallInfluenceDistance - Mathf.Sqrt(distanceToClosestObject)) / spikeBallInfluenceDistance;
                    if (distanceToObject > 0.0f)
                    {
                        // Items and spike balls share one level by taking the larger value. For
                        // example, item 0.25 and spike ball 0.5 give 0.5.
                        objectCrowdedLevel = Mathf.Max(objectCrowdedLevel, distanceToObject);
                    }
#endregion

                    // Written only after all three searches finish, so readers never see a
                    // half-updated cell from this method.
                    groundMeshCells[xAxis][yAxis].objectCrowdedLevel = objectCrowdedLevel;
                    groundMeshCells[xAxis][yAxis].playerCrowdedLevel = playerCrowdedLevel;
                }            
            }
        }
    }

    // includePlayerCrowdedLevel means that players influece where the ground mesh generates points, else only items and spike balls are considered.
    public List<List<CellInformation>> GetLeastCrowdedCells(bool includePlayerCrowdedLevel)
    {
        // Only cells whose navState is Free are candidates; Full and Reserved cells are left out.
        List<CellInformation> sortingList = new List<CellInformation>();

        for (int xAxis = 0; xAxis < groundMeshCells.Length; xAxis++)
        {
            for (int yAxis = 0; yAxis < groundMeshCells[xAxis].Length; yAxis++)
            {
                if (groundMeshCells[xAxis][yAxis] != null && groundMeshCells[xAxis][yAxis].navState != CellState.Full && groundMeshCells[xAxis][yAxis].navState != CellState.Reserved)
                {
                    sortingList.Add(groundMeshCells[xAxis][yAxis]);
                }
            }
        }

        // Sorts ascending with the matching comparer. List.Sort is not stable, so cells with equal
        // levels may come out in any order, not grid order.
        if (includePlayerCrowdedLevel)
        {
            sortingList.Sort(CellInformation.SortByOverallCrowdedLevel);
        }
        else
        {
            sortingList.Sort(CellInformation.SortByObjectCrowdedLevel);
        }

        List<List<CellInformation>> outputList = new List<List<CellInformation>>();
        float previousCrowdedLevel;
        if (includePlayerCrowdedLevel)
        {
            // Reads sortingList[0], so at least one Free cell must exist for this to work.
            previousCrowdedLevel = Mathf.Max(sortingList[0].objectCrowdedLevel, sortingList[0].playerCrowdedLevel);
        }
        else
        {
            previousCrowdedLevel = sortingList[0].objectCrowdedLevel;
        }
        List<CellInformation> newList = new List<CellInformation>();
        foreach (CellInformation cell in sortingList)
        {
            float cellCrowdedLevel;
            if (includePlayerCrowdedLevel)
            {
                cellCrowdedLevel = Mathf.Max(cell.objectCrowdedLevel, cell.playerCrowdedLevel);
            }
            else
            {
                cellCrowdedLevel = cell.objectCrowdedLevel;
            }

            // Cells go into the same group only when their levels are exactly equal as floats. For
            // example, sorted levels 0, 0, 0.25, 0.25, 0.5 become [[0, 0], [0.25, 0.25], [0.5]].
            // Cells beyond every influence distance all share 0 and form the first group.
            if (cellCrowdedLevel == previousCrowdedLevel)
            {
                newList.Add(cell);
            }
            else
            {
                // When the level changes, the current group is closed and a new one is started
                // with this cell.
                outputList.Add(newList);
                newList = new List<CellInformation>();

                previousCrowdedLevel = cellCrowdedLevel;
                newList.Add(cell);
            }
        }
        // The last open group is added after the loop, because the loop only closes a group when
        // the level changes.
        outputList.Add(newList);

        return outputList;
    }


    private void GenerateGroundMesh()
    {
        // The box side is counted in cells and rounded down, so a radius that is not a multiple of
        // half the cell size loses a partial row.
        int boundingBoxLength = Mathf.FloorToInt(groundMeshCircleRadius * 2 / groundMeshCellSize);

        groundMeshCells = new CellInformation[boundingBoxLength][];
        int xAxis, yAxis;
        Vector2 groundPosition = new Vector2(groundOriginMarker.position.x, groundOriginMarker.position.z);
        for (xAxis = 0; xAxis < boundingBoxLength; xAxis++)
        {
            groundMeshCells[xAxis] = new CellInformation[boundingBoxLength];
            for (yAxis = 0; yAxis < boundingBoxLength; yAxis++)
            {
                // Centres are spaced symmetrically around 0. With 32 cells of size 0.5, index 0
                // gives (0 - 16 + 0.5) * 0.5 = -7.75 and index 31 gives 7.75.
                Vector2 cellCenter = new Vector2((xAxis - boundingBoxLength * 0.5f + 0.5f) * groundMeshCellSize, (yAxis - boundingBoxLength * 0.5f + 0.5f) * groundMeshCellSize);

                // The circle test uses the offset before the marker position is added. The corner
                // cell at (-7.75, -7.75) has 60.0625 + 60.0625 = 120.125, which is not below 64,
                // so its slot stays null.
                if (Mathf.Pow(cellCenter.x, 2) + Mathf.Pow(cellCenter.y, 2) < Mathf.Pow(groundMeshCircleRadius, 2))
                {
                    // The stored centre is in world x and z, because the marker's position is
                    // added here.
                    groundMeshCells[xAxis][yAxis] = new CellInformation(new Vector2Int(xAxis, yAxis), cellCenter + groundPosition, CellState.Free);
                } else
                {
                    groundMeshCells[xAxis][yAxis] = null;
                }
            }
        }
    }

    // Debug draw code
    private IEnumerator DebugDrawGroundMesh()
    {
        float timeBetweenRefreshes = 0.1f;
        // With the default size, 0.5 * 0.5 - 0.1 = 0.15, so each outline is 0.3 wide and a visible
        // gap is left between neighbouring cells.
        float cellRadius = groundMeshCellSize * 0.5f - 0.1f;

        Color colourCrowdedMin = new Color(0.0f, 1.0f, 0.0f, 1.0f);
        Color colourCrowdedMedium = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        Color colourCrowdedMax = new Color(1.0f, 0.0f, 0.0f, 1.0f);

        Color colourStateFree = new Color(0.0f, 1.0f, 0.0f, 1.0f);
        Color colourStateReserved = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        Color colourStateFull = new Color(1.0f, 0.0f, 0.0f, 1.0f);

        while (true)
        {
            // The coroutine keeps looping even when drawing is off, so it can resume drawing
            // without being restarted.
            if (debugDrawGrundMesh != DebugDrawType.None)
            {
                // Loop through all cells
                for (int xAxis = 0; xAxis < groundMeshCells.Length; xAxis++)
                {
                    for (int yAxis = 0; yAxis < groundMeshCells[xAxis].Length; yAxis++)
                    {
                        Color colour = Color.white;

                        // Set the colour of the marker depending on the cell state or crowded level
                        if (groundMeshCells[xAxis][yAxis] != null)
                        {
                            if (debugDrawGrundMesh != DebugDrawType.NavState)
                            {
                                float crowdedLevel;
                                if (debugDrawGrundMesh == DebugDrawType.ObjectCrowdedLevel)
                                {
                                    crowdedLevel = groundMeshCells[xAxis][yAxis].objectCrowdedLevel;
                                }
                                else
                                {
                                    crowdedLevel = Mathf.Max(groundMeshCells[xAxis][yAxis].objectCrowdedLevel, groundMeshCells[xAxis][yAxis].playerCrowdedLevel);
                                }

                                // Levels map from green at 0, to yellow at 0.5, to red at 1. For
                                // example, 0.75 gives Lerp(yellow, red, 0.5) = (1, 0.5, 0), which
                                // is orange.
                                if (crowdedLevel <= 0.5f)
                                {
                                    colour = Color.Lerp(colourCrowdedMin, colourCrowdedMedium, crowdedLevel * 2);
                                }
                                else
                                {
                                    colour = Color.Lerp(colourCrowdedMedium, colourCrowdedMax, (crowdedLevel - 0.5f) * 2);
                                }
                            }
                            else
                            {                                
                                switch (groundMeshCells[xAxis][yAxis].navState)
                                {
                                    case CellState.Free: 
                                        colour = colourStateFree;
                                        break;
                                    case CellState.Full: 
                                        colour = colourStateFull;
                                        break;
                                    case CellState.Reserved: 
                                        colour = colourStateReserved;
                                        break;
                                    default:
                                        Debug.Log("<color=#FFAA00FF>Ground mesh cell with invalid navState.</color>");
                                        break;
                                }
                            }

                            // Converts the stored centre back to world space, placing cellCenter.y
                            // on the z axis at the marker's height.
                            Vector3 position = new Vector3(groundMeshCells[xAxis][yAxis].cellCenter.x, groundOriginMarker.position.y, groundMeshCells[xAxis][yAxis].cellCenter.y);
                            // Four edges trace the square's corners in order. Each line lasts one
                            // refresh interval, so the outline persists until the next redraw.
                            Debug.DrawLine(position + (Vector3.back + Vector3.left) * cellRadius, position + (Vector3.back + Vector3.right) * cellRadius, colour, timeBetweenRefreshes);
                            Debug.DrawLine(position + (Vector3.back + Vector3.right) * cellRadius, position + (Vector3.forward + Vector3.right) * cellRadius, colour, timeBetweenRefreshes);
                            Debug.DrawLine(position + (Vector3.forward + Vector3.right) * cellRadius, position + (Vector3.forward + Vector3.left) * cellRadius, colour, timeBetweenRefreshes);
                            Debug.DrawLine(position + (Vector3.forward + Vector3.left) * cellRadius, position + (Vector3.back + Vector3.left) * cellRadius, colour, timeBetweenRefreshes);
                        }
                    }
                }
            }

            // Waits one refresh interval in game time before the next draw pass.
            yield return new WaitForSeconds(timeBetweenRefreshes);
        }
    }
}
