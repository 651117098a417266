/*
 * Drives the match HUD through a single scene-wide instance. It shows a zero-padded timer,
 * per-player score texts, power and charge fill bars tinted by gradients, a ranking canvas and a
 * tutorial canvas. Other code reaches it through the static instance and pushes values in. Only
 * UpdateRankingUI reads game state itself, taking the players from PlayerManager.instance. Start
 * resets every player slot up to PlayerManager.maxPlayerAmount and leaves only the tutorial
 * visible.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UIUpdater : MonoBehaviour
{
    /// <summary>
    /// Pairs a player index with the score read at collection time, so the ranking can be sorted
    /// without touching the player objects.
    /// </summary>
    private class playerScoringInformation
    {
        public int playerIndex { get; private set; }
        public int score { get; private set; }

        /// <summary>
        /// Compares the values of the given scoring information objects. 
        /// </summary>
        /// <param name="scoreInfoA">The first scoring information to compare.</param>
        /// <param name="scoreInfoB">The second scoring information to compare.</param>
        /// <returns>The return value of the <see cref="int.CompareTo(int)"/> call of the score integers.</returns>
        public static int SortByScore(playerScoringInformation scoreInfoA, playerScoringInformation scoreInfoB)
        {
            // Yields ascending order; UpdateRankingUI reverses the sorted list afterwards to put
            // the highest score first.
            return scoreInfoA.score.CompareTo(scoreInfoB.score);
        }

        public playerScoringInformation(int playerIndex, int score)
        {
            this.playerIndex = playerIndex;
            this.score = score;
        }
    }

    /// <summary>
    /// Set by the first Awake; any later copy destroys its own GameObject, so calls always reach
    /// the first instance.
    /// </summary>
    public static UIUpdater instance;

    [SerializeField]
    private TextMeshProUGUI timerText;
    [SerializeField]
    private Canvas winnerAnnouncement;
    [SerializeField]
    private TextMeshProUGUI rankingText;
    [SerializeField]
    private Canvas tutorialUI;

    /// <summary>
    /// The per-player arrays are indexed by player index, and each update method checks the index
    /// against that array's own Length, so the arrays may differ in size.
    /// </summary>
    [SerializeField]
    private Canvas[] playerUIs;
    [SerializeField]
    private TextMeshProUGUI[] playerScoreTexts;
    [SerializeField]
    private Image[] playerPowerFills;
    [SerializeField]
    private Image[] playerChargeFills;
    [SerializeField]
    private Gradient playerPowerGradient;
    [SerializeField]
    private Gradient playerChargeGradient;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>Singleton \"" + GetType().ToString() + "\" was instantiated multiple times.</color>");
            Destroy(gameObject);
        }
    }

    void Start()
    {
        // Indices beyond an array's length only log instead of throwing. Power starts empty (0)
        // and charge starts full (1).
        for (int i = 0; i < PlayerManager.maxPlayerAmount; i++)
        {
            UpdateScoreUI(i, 0);
            UpdatePowerUI(i, 0f);
            UpdateChargeUI(i, 1f);
        }
        UpdateTimerUI(0);
        ToggleRankingUI(false);
        TogglePlayerUIs(false);
        ToggleTutorialUI(true);
    }

    public void UpdateTimerUI(int newValue)
    {
        string updatedTimerText = "";
        // Pads single digits to two characters: 7 becomes "07", while 42 stays "42".
        if(newValue > 9)
        {
            updatedTimerText += newValue;
        }
        else
        {
            updatedTimerText += "0" + newValue;
        }
        timerText.text = updatedTimerText;
    }

    public void UpdateScoreUI(int playerIndex, int newValue)
    {
        if(playerIndex < playerScoreTexts.Length)
        {
            string updatedScoreText = "";
            // Keeps the text within -9..99, for example -15 shows "-9", -4 shows "-4", 5 shows
            // "05" and 150 shows "99".
            if(newValue <= -10)
            {
                updatedScoreText = "-9";
            }
            else if(newValue <= -1)
            {
                updatedScoreText = newValue.ToString();
            }
            else if(newValue <= 9)
            {
                updatedScoreText = "0" + newValue;
            }
            else if(newValue <= 99)
            {
                updatedScoreText = newValue.ToString();
            }
            else
            {
                updatedScoreText = "99";
            }
            playerScoreTexts[playerIndex].text = updatedScoreText;
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>There is no UI for the given player index.</color>");
        }
    }

    public void UpdatePowerUI(int playerIndex, float newValue)
    {
        if(playerIndex < playerPowerFills.Length)
        {
            // The same value sets both bar length and color, so 0.5 fills half the bar and takes
            // the gradient's color at its midpoint.
            playerPowerFills[playerIndex].fillAmount = newValue;
            playerPowerFills[playerIndex].color = playerPowerGradient.Evaluate(newValue);
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>There is no UI for the given player index.</color>");
        }
    }

    public void UpdateChargeUI(int playerIndex, float newValue)
    {
        if(playerIndex < playerChargeFills.Length)
        {
            // Works like UpdatePowerUI but uses the charge fills and the charge gradient.
            playerChargeFills[playerIndex].fillAmount = newValue;
            playerChargeFills[playerIndex].color = playerChargeGradient.Evaluate(newValue);
        }
        else
        {
            Debug.Log("<color=#FFAA00FF>There is no UI for the given player index.</color>");
        }
    }

    /// <summary>
    /// Collects the scores of the players and updates the ranking UI accordingly.
    /// </summary>
    public void UpdateRankingUI()
    {
        string announcementText = "";
        List<playerScoringInformation> playersScoringInformationList = new List<playerScoringInformation>();
        int currentScore, outputPosition, playerIndex;
        // Null entries in the player list are skipped, so empty slots get no ranking line.
        foreach (PlayerActions player in PlayerManager.instance.players)
        {
            if(player != null)
            {
                playersScoringInformationList.Add(new playerScoringInformation(player.playerIndex, player.score));
            }
        }
        // Sorting ascending and then reversing gives descending scores.
        playersScoringInformationList.Sort(playerScoringInformation.SortByScore);
        playersScoringInformationList.Reverse();
        // Starting above any possible score makes the first entry take position 1. The position
        // rises only when a score drops below the previous one, so ties share a place: scores 5,
        // 5, 3 give positions 1, 1, 2.
        currentScore = int.MaxValue;
        outputPosition = 0;
        foreach (playerScoringInformation scoringInformation in playersScoringInformationList)
        {
            if (scoringInformation.score < currentScore)
            {
                currentScore = scoringInformation.score;
                outputPosition++;
            }
            playerIndex = scoringInformation.playerIndex;
            // Maps the player index to a color name. For an index outside 0..3 it logs and writes
            // no name or position, but the score suffix below is still appended.
            switch (playerIndex)
            {
                case 0:
                    announcementText += outputPosition + ". Grün" + " (" + scoringInformation.score;
                    break;
                case 1:
                    announcementText += outputPosition + ". Rot" + " (" + scoringInformation.score;
                    break;
                case 2:
                    announcementText += outputPosition + ". Lila" + " (" + scoringInformation.score;
                    break;
                case 3:
                    announcementText += outputPosition + ". Gelb" + " (" + scoringInformation.score;
                    break;
                default:
                    Debug.Log("<color=#FFAA00FF>Invalid player index.</color>");
                    break;
            }
            // The singular "Punkt" is used only for exactly 1; 0 and negative scores take the
            // plural.
            if (scoringInformation.score != 1)
            {
                announcementText += " Punkte)" + System.Environment.NewLine;
            }
            else
            {
                announcementText += " Punkt)" + System.Environment.NewLine;
            }
        }
        // Replaces the whole ranking text on each call rather than appending to it.
        rankingText.text = announcementText;
    }

    /// <summary>
    /// Enables or disables the ranking UI.
    /// </summary>
    /// <param name="doShow"><strong><em>true</em></strong> enables the ranking UI, <strong><em>false</em></strong> disables it.</param>
    public void ToggleRankingUI(bool doShow)
    {
        // Only the Canvas component is toggled; its GameObject stays active.
        winnerAnnouncement.enabled = doShow;
    }

    /// <summary>
    /// Enables or disables the player UI's.
    /// </summary>
    /// <param name="doShow"><strong><em>true</em></strong> enables the player UI, <strong><em>false</em></strong> disables it.</param>
    public void TogglePlayerUIs(bool doShow)
    {
        // Applies the same state to every player canvas in the array.
        foreach (Canvas playerUI in playerUIs)
        {
            playerUI.enabled = doShow;
        }
    }

    /// <summary>
    /// Enables or disables the tutorial UI.
    /// </summary>
    /// <param name="doShow"><strong><em>true</em></strong> enables the tutorial UI, <strong><em>false</em></strong> disables it.</param>
    public void ToggleTutorialUI(bool doShow)
    {
        tutorialUI.enabled = doShow;
    }
}
