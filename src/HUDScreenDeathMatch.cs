/*
 * Shows the local player's rank among all players and score against the limit, for example Rank
 * 2/4 and Score 1/3. Both texts are cleared first, so with no matching id, such as -1, they stay
 * empty and the printed HUD skips them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HUDScreenDeathMatch : MonoBehaviour
{
    public Text rankText;
    public Text scoreText;

    public void UpdateDeathMatchHUD(ref List<GameMode.GameModePlayer> players, int localPlayerId, int scoreLimit)
    {
        rankText.text = string.Empty;
        scoreText.text = string.Empty;
        for (int i = 0; i < players.Count; ++i)
        {
            DeathMatch.DeathMatchPlayer player = (DeathMatch.DeathMatchPlayer)players[i];
            if (player.playerId == localPlayerId)
            {
                rankText.text = "Rank " + player.rank + "/" + players.Count;
                scoreText.text = "Score " + player.score + "/" + scoreLimit;
            }
        }
    }
}
