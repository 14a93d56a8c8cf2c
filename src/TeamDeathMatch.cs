/*
 * Runs a team variant of the game mode. The server keeps per-player stats plus two team totals. It
 * assigns or rebalances teams through BalanceTeams on join, at game start and after each death.
 * Players are ranked individually. The next round starts when either team total reaches the limit.
 * Teams 0 and 1 are exposed to other systems as group ids and colors. The score limit and team
 * totals are serialized ahead of the base state.
 */
using UnityEngine;
using UnityEngine.Networking;

public class TeamDeathMatch : GameMode
{
	public GameObject TDMHUDPrefab;

	public Color team0Color;
	public Color team1Color;

	public int minScoreLimit;

	public int maxScoreLimit;

	private int scoreLimit;

	private int team0Score;

	private int team1Score;

	private HUDScreenTDM teamDeathMatchHUD;

	protected override void Init()
	{
		base.Init();
		scoreLimit = minScoreLimit;
		teamDeathMatchHUD = Instantiate(TDMHUDPrefab).GetComponent<HUDScreenTDM>();
		HUDManager.instance.AddHUDScreen(teamDeathMatchHUD);
	}

	protected override void Deinit()
	{
		base.Deinit();
		if (teamDeathMatchHUD != null)
		{
			Destroy(teamDeathMatchHUD.gameObject);
		}
	}

	public override void TankKilled(int playerId, int killedByPlayerId)
	{
		base.TankKilled(playerId, killedByPlayerId);
		if (!isServer)
		{
			return;
		}
		TDMPlayer tdmPlayer = (TDMPlayer)FindPlayerById(playerId);
		if (tdmPlayer != null)
		{
			tdmPlayer.deaths++;
			if (killedByPlayerId == playerId)
			{
				// A suicide lowers the personal score but not the team total.
				tdmPlayer.score--;
			}
			else
			{
				TDMPlayer killer = (TDMPlayer)FindPlayerById(killedByPlayerId);
				if (killer != null)
				{
					killer.score++;
					killer.kills++;
					// A killer on any team other than 0 or 1, such as unassigned -1, adds no team
					// point.
					if (killer.team == 0)
					{
						team0Score++;
					}
					else if (killer.team == 1)
					{
						team1Score++;
					}
					if (scoreLimit > 0 && (team0Score >= scoreLimit || team1Score >= scoreLimit))
					{
						StartNextRound();
					}
				}
				else
				{
					Debug.LogError("DeathMatch:TankKilled could not find killer playerId " + killedByPlayerId);
				}
			}
			// After each death the victim's team is checked again, so they may be moved to the
			// smaller side.
			BalanceTeams(tdmPlayer);
			UpdateRanks();
		}
		else
		{
			Debug.LogError("DeathMatch:TankKilled could not find playerId " + playerId);
		}
	}

	public override void StartGame()
	{
		base.StartGame();
		if (!isServer)
		{
			return;
		}
		team0Score = 0;
		team1Score = 0;
		for (int i = 0; i < playerList.Count; i++)
		{
			TDMPlayer tdmPlayer = (TDMPlayer)playerList[i];
			// Resetting to -1 makes BalanceTeams assign teams again. Because players still at -1
			// are not counted, assignment done one by one makes teams fill alternately.
			tdmPlayer.team = -1;
			tdmPlayer.score = 0;
			tdmPlayer.rank = 0;
			tdmPlayer.kills = 0;
			tdmPlayer.deaths = 0;
			BalanceTeams(tdmPlayer);
		}
		UpdateRanks();
	}

	public override void PlayerJoined(int playerId, string name)
	{
		base.PlayerJoined(playerId, name);
		if (isServer)
		{
			TDMPlayer tdmPlayer = (TDMPlayer)FindPlayerById(playerId);
			tdmPlayer.team = -1;
			tdmPlayer.score = 0;
			tdmPlayer.rank = 0;
			tdmPlayer.kills = 0;
			tdmPlayer.deaths = 0;
			BalanceTeams(tdmPlayer);
			UpdateRanks();
		}
	}

	public override void PlayerLeft(int playerId)
	{
		base.PlayerLeft(playerId);
		UpdateRanks();
	}

	protected override GameModePlayer GetNewGameModePlayer()
	{
		return new TDMPlayer();
	}

	protected override void GameModeUpdate()
	{
		base.GameModeUpdate();
		teamDeathMatchHUD.UpdateTDMHUD(ref playerList, scoreLimit, team0Score, team0Color, team1Score, team1Color);
	}

	/// <summary>
	/// Counts the teams of all other players. An unassigned player joins the smaller side, with a
	/// random pick on a tie. An assigned player moves only when their team, without them, is more
	/// than one ahead. Example: others 3 on team 0 and 1 on team 1 moves a team-0 player to team 1.
	/// </summary>
	private void BalanceTeams(TDMPlayer spawningPlayer)
	{
		int team0Count = 0;
		int team1Count = 0;
		for (int i = 0; i < playerList.Count; i++)
		{
			TDMPlayer tdmPlayer = (TDMPlayer)playerList[i];
			if (tdmPlayer != spawningPlayer)
			{
				if (tdmPlayer.team == 0)
				{
					team0Count++;
				}
				else if (tdmPlayer.team == 1)
				{
					team1Count++;
				}
			}
		}
		if (spawningPlayer.team < 0)
		{
			if (team0Count < team1Count)
			{
				spawningPlayer.team = 0;
			}
			else if (team1Count < team0Count)
			{
				spawningPlayer.team = 1;
			}
			else
			{
				spawningPlayer.team = Random.Range(0, 2);
			}
		}
		else if (spawningPlayer.team == 0 && team0Count > team1Count + 1)
		{
			spawningPlayer.team = 1;
		}
		else if (spawningPlayer.team == 1 && team1Count > team0Count + 1)
		{
			spawningPlayer.team = 0;
		}
	}

	/// <summary>
	/// Same selection ranking as DeathMatch, by individual score, with ties going to the earlier
	/// entry.
	/// </summary>
	private void UpdateRanks()
	{
		for (int i = 0; i < playerList.Count; i++)
		{
			TDMPlayer tdmPlayer = (TDMPlayer)playerList[i];
			tdmPlayer.rank = 0;
		}
		int nextRank = 1;
		for (int j = 0; j < playerList.Count; j++)
		{
			int bestScore = int.MinValue;
			int index = 0;
			for (int k = 0; k < playerList.Count; k++)
			{
				TDMPlayer candidate = (TDMPlayer)playerList[k];
				if (candidate.rank == 0 && candidate.score > bestScore)
				{
					bestScore = candidate.score;
					index = k;
				}
			}
			((TDMPlayer)playerList[index]).rank = nextRank;
			nextRank++;
		}
	}

	protected override string GetStats()
	{
		string text = string.Empty;
		for (int i = 0; i < playerList.Count; i++)
		{
			for (int j = 0; j < playerList.Count; j++)
			{
				TDMPlayer tdmPlayer = (TDMPlayer)playerList[j];
				if (tdmPlayer.rank == i + 1)
				{
					text = text + (i + 1) + " Player" + tdmPlayer.playerId + " " + tdmPlayer.score + " (" + tdmPlayer.kills + " kills, " + tdmPlayer.deaths + " deaths)\n";
					break;
				}
			}
		}
		return text;
	}

	public override int GetGroupIdForPlayer(int playerId)
	{
		TDMPlayer tdmPlayer = (TDMPlayer)FindPlayerById(playerId);
		if (tdmPlayer != null)
		{
			return tdmPlayer.team;
		}
		// An unknown player gets -1, matching the base default.
		return -1;
	}

	public override Color GetColorForGroup(int groupId)
	{
		if (groupId == 0)
		{
			return team0Color;
		}
		if (groupId == 1)
		{
			return team1Color;
		}
		// Ids other than 0 and 1 fall back to the base color.
		return base.GetColorForGroup(groupId);
	}

	public override bool OnSerialize(NetworkWriter writer, bool forceAll)
	{
		// Must match the read order in OnDeserialize: limit, team 0, team 1, then the base state.
		writer.WritePackedUInt32((uint)scoreLimit);
		writer.WritePackedUInt32((uint)team0Score);
		writer.WritePackedUInt32((uint)team1Score);
		return base.OnSerialize(writer, forceAll);
	}

	public override void OnDeserialize(NetworkReader reader, bool initialState)
	{
		scoreLimit = (int)reader.ReadPackedUInt32();
		team0Score = (int)reader.ReadPackedUInt32();
		team1Score = (int)reader.ReadPackedUInt32();
		base.OnDeserialize(reader, initialState);
	}

	public class TDMPlayer : GameModePlayer
	{
		public int team;

		public int score;

		public int kills;

		public int deaths;

		public int rank;

		/// <summary>
		/// Team is written first as Int32, ahead of the DeathMatch-style fields. Deserialize reads
		/// in the same order.
		/// </summary>
		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(team);
			writer.Write(score);
			writer.Write(kills);
			writer.Write(deaths);
			writer.WritePackedUInt32((uint)rank);
			base.Serialize(writer);
		}

		public override void Deserialize(NetworkReader reader)
		{
			team = reader.ReadInt32();
			score = reader.ReadInt32();
			kills = reader.ReadInt32();
			deaths = reader.ReadInt32();
			rank = (int)reader.ReadPackedUInt32();
			base.Deserialize(reader);
		}
	}
}
