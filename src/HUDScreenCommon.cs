/*
 * Fills the shared HUD. While the start timer is above zero it shows a countdown rounded up, so
 * 2.3 shows 3. After that it shows round time, so 75.2 rounds up to 76 and shows as 1:16.
 */
using UnityEngine;
using UnityEngine.UI;

public class HUDScreenCommon : MonoBehaviour
{
    public Text roundTimeText;
    public GameObject endGamePanel;
    public Text statsText;

    public void UpdateTimes(float roundTimer, float roundStartTimer)
    {
        if (roundStartTimer > 0f)
        {
            roundTimeText.text = "Round starts in " + Mathf.CeilToInt(roundStartTimer);
        }
        else
        {
            int seconds = Mathf.CeilToInt(roundTimer);
            roundTimeText.text = "Round time " + seconds / 60 + ":" + (seconds % 60).ToString("00");
        }
    }

    public void ShowEndGamePanel(string stats)
    {
        endGamePanel.SetActive(true);
        statsText.text = stats;
    }
}
