/*
 * Acts as the scene-wide registry for player slots: each PlayerActions claims the next index in
 * Start and stores itself and its collider there, while spawn points, the shared parent transform
 * and the camera are read from here. AddBots fills every slot left after the humans with a bot at
 * their average difficulty, and StartBotAI and RemoveBots act on the bots it created.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerManager : MonoBehaviour
{
    public static int maxPlayerAmount { get; private set; } = 4;
    public static PlayerManager instance;
    [SerializeField]
    public Vector2[] playerSpawnPoints;
    [SerializeField]
    public Transform playersTransform;
    [SerializeField]
    private GameObject botPrefab;

    [HideInInspector]
    public int currentPlayerAmount;
    [HideInInspector]
    public PlayerActions[] players;
    private List<BotAI> bots;
    [HideInInspector]
    public Collider[] playerColliders;

    [SerializeField]
    public Transform mainCameraTransform;

    /// <summary>
    /// Keeps the first instance. Any later one logs and destroys its own GameObject.
    /// </summary>
    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>Singleton \"PlayerManager\" was instantiated multiple times.</color>");
            Destroy(gameObject);
        }

        players = new PlayerActions[maxPlayerAmount];
        playerColliders = new Collider[maxPlayerAmount];

        bots = new List<BotAI>();
    }
    public void AddBots()
    {
        //Get the average target difficulty
        PlayerActions.Difficulty targetDifficulty = PlayerActions.Difficulty.Medium;
        float combinedDifficulties = 0f;
        foreach (PlayerActions player in players)
        {
            if (player != null)
            {
                combinedDifficulties += (int)player.difficulty;
            }
        }
        // Rounds the mean difficulty index. Easy (0) and Hard (2) give 1, Medium; Easy and Medium
        // give 0.5, which Mathf.RoundToInt rounds to even, Easy.
        targetDifficulty = (PlayerActions.Difficulty)Mathf.RoundToInt(combinedDifficulties / currentPlayerAmount);

        //Instantiate the remaining slots as bots
        for (int i = currentPlayerAmount; i < maxPlayerAmount; i++)
        {
            GameObject botObject = Instantiate(botPrefab, Vector3.zero, Quaternion.identity, playersTransform);
            bots.Add(botObject.GetComponent<BotAI>());
            botObject.GetComponent<PlayerActions>().SetDifficulty(targetDifficulty, false);
        }
    }
    public void StartBotAI()
    {
        foreach (BotAI bot in bots)
        {
            bot.StartAI();
        }
    }
    public void RemoveBots()
    {
        foreach (BotAI bot in bots)
        {
            bot.Remove();
        }
        // Clearing the list keeps later calls from acting on removed bots.
        bots.Clear();
    }
}
