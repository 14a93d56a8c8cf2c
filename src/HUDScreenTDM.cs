/*
 * Labels teams 0 and 1 as Team 1 and Team 2, each with its player count, score against the limit
 * and color. A player in any other team is counted in neither, and every entry is cast to
 * TDMPlayer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HUDScreenTDM : MonoBehaviour
{
    public Text team0ScoreText;
    public Text team1ScoreText;

    public void UpdateTDMHUD(ref List<GameMode.GameModePlayer> players, int scoreLimit, int team0Score, Color team0Color, int team1Score, Color team1Color)
    {
        int team0Players = 0, team1Players = 0;
        foreach (TeamDeathMatch.TDMPlayer player in players)
        {
            if (player.team == 0)
                team0Players++;
            else if (player.team == 1)
                team1Players++;
        }
        team0ScoreText.text = "Team 1 (" + team0Players + " players): " + team0Score + "/" + scoreLimit;
        team0ScoreText.color = team0Color;
        team1ScoreText.text = "Team 2 (" + team1Players + " players): " + team1Score + "/" + scoreLimit;
        team1ScoreText.color = team1Color;
    }
}
