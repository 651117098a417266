/*
 * Checks the HUD text formatting by calling the UI methods directly, without running a round.
 */
using System.Linq;
using Xunit;

public class UITests
{
    [Fact]
    public void TimerAndScoreTextsKeepTwoCharactersAtTheirEdges()
    {
        ArenaScene scene = Play.Lobby(0);
        (int value, string text)[] timer = { (9, "09"), (10, "10") };
        foreach ((int value, string text) in timer)
        {
            scene.ui.UpdateTimerUI(value);
            Assert.Equal(text, scene.timerText.text);
        }
        (int value, string text)[] scores = { (-10, "-9"), (-9, "-9"), (-1, "-1"), (0, "00"), (9, "09"), (10, "10"), (99, "99"), (100, "99") };
        foreach ((int value, string text) in scores)
        {
            scene.ui.UpdateScoreUI(2, value);
            Assert.Equal(text, scene.scoreTexts[2].text);
        }
    }

    [Fact]
    public void TheRankingGivesTiesOnePositionTheNextScoreOneMoreAndPunktOnlyForOne()
    {
        ArenaScene scene = Play.Lobby(4);
        int[] scores = { 2, 1, 2, 0 };
        for (int i = 0; i < 4; i++) { scene.Player(i).ChangeScore(scores[i]); }
        scene.ui.UpdateRankingUI();
        // Tied scores share a position, and the next score takes the following position rather
        // than one past the tie. "Punkt" is singular only for exactly one point. The two tied
        // lines are sorted before comparison, so either order passes.
        string[] lines = scene.rankingText.text.Split(System.Environment.NewLine);
        Assert.Equal(new[] { "1. Grün (2 Punkte)", "1. Lila (2 Punkte)" }, new[] { lines[0], lines[1] }.OrderBy(line => line));
        Assert.Equal("2. Rot (1 Punkt)", lines[2]);
        Assert.Equal("3. Gelb (0 Punkte)", lines[3]);
    }
}
