/*
 * Runs a free-for-all scoring mode on top of GameMode. The server counts kills, deaths and
 * suicides per player and reranks everyone after each change. It starts the next round once one
 * player reaches the score limit. Stats live in DeathMatchPlayer entries of the shared playerList,
 * which the base class serializes to clients. The score limit is written ahead of the base state,
 * so OnSerialize and OnDeserialize must keep the same order. Each frame the HUD is refreshed from
 * the synced list.
 */
using UnityEngine;
using UnityEngine.Networking;

public class DeathMatch : GameMode
{
	public GameObject DeathMatchHUDPrefab;

	public int minScoreLimit;

	public int maxScoreLimit;

	private int scoreLimit;

	private HUDScreenDeathMatch deathMatchHUD;

	protected override void Init()
	{
		base.Init();
		// A limit of zero or less turns off the score check in TankKilled, so rounds then end only
		// by time.
		scoreLimit = minScoreLimit;
		deathMatchHUD = Instantiate(DeathMatchHUDPrefab).GetComponent<HUDScreenDeathMatch>();
		HUDManager.instance.AddHUDScreen(deathMatchHUD);
	}

	protected override void Deinit()
	{
		base.Deinit();
		if (deathMatchHUD != null)
		{
			Destroy(deathMatchHUD.gameObject);
		}
	}

	public override void TankKilled(int playerId, int killedByPlayerId)
	{
		base.TankKilled(playerId, killedByPlayerId);
		// Only the server changes stats; clients get them through OnDeserialize.
		if (!isServer)
		{
			return;
		}
		DeathMatchPlayer deathMatchPlayer = (DeathMatchPlayer)FindPlayerById(playerId);
		if (deathMatchPlayer != null)
		{
			deathMatchPlayer.deaths++;
			// A suicide costs the victim one point, and the limit check is skipped because no
			// score went up.
			if (killedByPlayerId == playerId)
			{
				deathMatchPlayer.score--;
				UpdateRanks();
				return;
			}
			DeathMatchPlayer killer = (DeathMatchPlayer)FindPlayerById(killedByPlayerId);
			if (killer != null)
			{
				killer.score++;
				killer.kills++;
				UpdateRanks();
				// Example: with scoreLimit 10, the kill that brings the killer to score 10 calls
				// StartNextRound.
				if (scoreLimit > 0 && killer.score >= scoreLimit)
				{
					StartNextRound();
				}
			}
			else
			{
				Debug.LogError("DeathMatch:TankKilled could not find killer playerId " + killedByPlayerId);
			}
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
		// The casts hold because GetNewGameModePlayer here always creates DeathMatchPlayer
		// entries. base.StartGame has already started the first round before these stats are
		// reset.
		for (int i = 0; i < playerList.Count; i++)
		{
			DeathMatchPlayer deathMatchPlayer = (DeathMatchPlayer)playerList[i];
			deathMatchPlayer.score = 0;
			deathMatchPlayer.rank = 0;
			deathMatchPlayer.kills = 0;
			deathMatchPlayer.deaths = 0;
		}
		UpdateRanks();
	}

	public override void PlayerJoined(int playerId, string name)
	{
		base.PlayerJoined(playerId, name);
		if (isServer)
		{
			// Relies on base.PlayerJoined having just added this entry on the server, so
			// FindPlayerById finds it.
			DeathMatchPlayer deathMatchPlayer = (DeathMatchPlayer)FindPlayerById(playerId);
			deathMatchPlayer.score = 0;
			deathMatchPlayer.rank = 0;
			deathMatchPlayer.kills = 0;
			deathMatchPlayer.deaths = 0;
			UpdateRanks();
		}
	}

	public override void PlayerLeft(int playerId)
	{
		base.PlayerLeft(playerId);
		// Unlike PlayerJoined, this also runs on clients, where it reranks the local copy of the
		// list.
		UpdateRanks();
	}

	protected override GameModePlayer GetNewGameModePlayer()
	{
		return new DeathMatchPlayer();
	}

	protected override void GameModeUpdate()
	{
		base.GameModeUpdate();
		// Passing by ref lets the HUD method reassign the playerList field itself.
		deathMatchHUD.UpdateDeathMatchHUD(ref playerList, GameManager.instance.GetLocalPlayerId(), scoreLimit);
	}

	/// <summary>
	/// Works like a selection sort. Each pass gives the next rank to the highest-scoring unranked
	/// player. The strict &gt; sends ties to the earlier list entry. Example: scores [3,5,3] give
	/// ranks [2,1,3].
	/// </summary>
	private void UpdateRanks()
	{
		for (int i = 0; i < playerList.Count; i++)
		{
			DeathMatchPlayer deathMatchPlayer = (DeathMatchPlayer)playerList[i];
			deathMatchPlayer.rank = 0;
		}
		int nextRank = 1;
		for (int j = 0; j < playerList.Count; j++)
		{
			int bestScore = int.MinValue;
			int index = 0;
			for (int k = 0; k < playerList.Count; k++)
			{
				DeathMatchPlayer candidate = (DeathMatchPlayer)playerList[k];
				if (candidate.rank == 0 && candidate.score > bestScore)
				{
					bestScore = candidate.score;
					index = k;
				}
			}
			((DeathMatchPlayer)playerList[index]).rank = nextRank;
			nextRank++;
		}
	}

	/// <summary>
	/// Emits one line per rank from 1 to n, finding each rank's holder by scanning the list. The
	/// break stops at the first match.
	/// </summary>
	protected override string GetStats()
	{
		string text = string.Empty;
		for (int i = 0; i < playerList.Count; i++)
		{
			for (int j = 0; j < playerList.Count; j++)
			{
				DeathMatchPlayer deathMatchPlayer = (DeathMatchPlayer)playerList[j];
				if (deathMatchPlayer.rank == i + 1)
				{
					text = text + (i + 1) + " Player" + deathMatchPlayer.playerId + " " + deathMatchPlayer.score + " (" + deathMatchPlayer.kills + " kills, " + deathMatchPlayer.deaths + " deaths)\n";
					break;
				}
			}
		}
		return text;
	}

	public override bool OnSerialize(NetworkWriter writer, bool forceAll)
	{
		// Must stay the first value, because OnDeserialize reads the limit before handing the
		// reader to the base class.
		writer.WritePackedUInt32((uint)scoreLimit);
		return base.OnSerialize(writer, forceAll);
	}

	public override void OnDeserialize(NetworkReader reader, bool initialState)
	{
		scoreLimit = (int)reader.ReadPackedUInt32();
		base.OnDeserialize(reader, initialState);
	}

	public class DeathMatchPlayer : GameModePlayer
	{
		public int score;

		public int kills;

		public int deaths;

		public int rank;

		/// <summary>
		/// The record order is score, kills and deaths as Int32, then rank packed, then the base id
		/// and name. Deserialize mirrors it exactly.
		/// </summary>
		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(score);
			writer.Write(kills);
			writer.Write(deaths);
			writer.WritePackedUInt32((uint)rank);
			base.Serialize(writer);
		}

		public override void Deserialize(NetworkReader reader)
		{
			score = reader.ReadInt32();
			kills = reader.ReadInt32();
			deaths = reader.ReadInt32();
			rank = (int)reader.ReadPackedUInt32();
			base.Deserialize(reader);
		}
	}
}
