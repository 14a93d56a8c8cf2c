using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HUDScreenTDM : MonoBehaviour
{
    public Text team0ScoreText;
    public Text team1ScoreText;

    public void UpdateTDMHUD(ref List<GameMode.GameModePlayer> players, int scoreLimit, int team0Score, Color team0Color, int team1Score, Color team1Color)
    {
        team0ScoreText.text = "Team 1: " + team0Score + "/" + scoreLimit;
        team0ScoreText.color = team0Color;
        team1ScoreText.text = "Team 2: " + team1Score + "/" + scoreLimit;
        team1ScoreText.color = team1Color;
    }
}
