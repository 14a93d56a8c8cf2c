/*
 * Networked base for game modes. It holds the player list and the round clock on the server and
 * pushes both to clients through custom serialization. On the server, StartGame sets the round
 * count and StartNextRound spends rounds and respawns everyone. GameModeUpdate counts down the
 * start delay, then the round timer. When rounds run out, EndGame sends an RPC so clients show
 * stats. Subclasses supply their player type through GetNewGameModePlayer and extend the join,
 * leave and kill hooks. Update marks the object dirty every frame, so the full state goes out at
 * each network sync.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class GameMode : NetworkBehaviour
{
	/// <summary>
	/// Subclasses write their own fields first and then call base, so the id and name come last in
	/// each record.
	/// </summary>
	public class GameModePlayer
	{
		public int playerId;

		public string playerName;

		public virtual void Serialize(NetworkWriter writer)
		{
			writer.WritePackedUInt32((uint)playerId);
			writer.Write(playerName);
		}

		public virtual void Deserialize(NetworkReader reader)
		{
			playerId = (int)reader.ReadPackedUInt32();
			playerName = reader.ReadString();
		}
	}

	public GameModeManager.GameModeType gameModeType;
	public float minRoundTime;
	public float maxRoundTime;
	public float minRoundStartDelay = 5f;
	public float maxRoundStartDelay;
	public float minSpawnDelay = 3f;
	public float maxSpawnDelay;
	public int minNumRounds = 1;
	public int maxNumRounds;
	public bool restartOnFirstClient = false;
	public GameObject CommonHUDPrefab;
	/// <summary>
	/// Authoritative on the server; on clients, OnDeserialize rebuilds or refreshes it.
	/// </summary>
	protected List<GameModePlayer> playerList = new List<GameModePlayer>();
	protected float roundTime;
	private float roundTimer;
	protected float roundStartDelay = 5f;
	private float roundStartTimer;
	protected float spawnDelay = 3f;
	protected int numRounds = 1;
	private int numRoundsRemaining;
	private bool gameStarted;
	private bool gameRunning;
	private HUDScreenCommon commonHUD;

	private void Awake()
	{
		Init();
	}

	private void OnDestroy()
	{
		Deinit();
	}

	protected virtual void Init()
	{
		// The static slot holds whichever mode ran Awake most recently.
		GameModeManager.currentGameMode = this;
		// The round settings take the prefab's min values.
		roundTime = minRoundTime;
		roundStartDelay = minRoundStartDelay;
		spawnDelay = minSpawnDelay;
		numRounds = minNumRounds;
		commonHUD = Instantiate(CommonHUDPrefab).GetComponent<HUDScreenCommon>();
		HUDManager.instance.AddHUDScreen(commonHUD);
	}

	protected virtual void Deinit()
	{
		if (commonHUD != null)
		{
			Destroy(commonHUD.gameObject);
		}
	}

	public virtual void StartGame()
	{
		if (isServer)
		{
			// The +1 offsets the decrement in StartNextRound. With numRounds 3, remaining becomes
			// 4, and three rounds are played before the fourth call reaches 0 and ends the game.
			numRoundsRemaining = numRounds + 1;
			gameStarted = true;
			gameRunning = false;
			StartNextRound();
		}
	}

	protected void StartNextRound()
	{
		if (!isServer)
		{
			return;
		}
		numRoundsRemaining--;
		// With numRounds 0, the first call ends the game at once.
		if (numRoundsRemaining <= 0)
		{
			EndGame();
			return;
		}
		roundTimer = roundTime;
		// With a positive delay, the round clock waits until GameModeUpdate runs roundStartTimer
		// down. With zero, play starts immediately.
		if (roundStartDelay > 0f)
		{
			roundStartTimer = roundStartDelay;
			gameRunning = false;
		}
		else
		{
			gameRunning = true;
		}
		GameManager.instance.RespawnAll();
	}

	protected void EndGame()
	{
		if (isServer)
		{
			gameRunning = false;
			RpcEndGame();
		}
	}

	[ClientRpc]
	protected void RpcEndGame()
	{
		// Runs on each client, which builds the stats text from its own synced playerList.
		commonHUD.ShowEndGamePanel(GetStats());
	}

	protected virtual string GetStats()
	{
		return string.Empty;
	}

	private void Update()
	{
		GameModeUpdate();
		// Setting dirty bit 1 every frame makes OnSerialize send the whole state at each sync.
		// OnSerialize ignores forceAll.
		SetDirtyBit(1u);
	}

	protected virtual void GameModeUpdate()
	{
		if (isServer && gameStarted)
		{
			if (gameRunning)
			{
				// With roundTime zero or less, the timer never runs, so only another
				// StartNextRound call can end the round.
				if (roundTimer > 0f)
				{
					roundTimer -= Time.deltaTime;
					if (roundTimer <= 0f)
					{
						StartNextRound();
					}
				}
			}
			else if (roundStartTimer > 0f)
			{
				roundStartTimer -= Time.deltaTime;
				if (roundStartTimer <= 0f)
				{
					gameRunning = true;
				}
			}
		}
		// Also runs on clients, using the timer values received in OnDeserialize.
		if (gameStarted)
		{
			commonHUD.UpdateTimes(roundTimer, roundStartTimer);
		}
	}

	public virtual void TankKilled(int playerId, int killedByPlayerId)
	{
	}

	public virtual void PlayerJoined(int playerId, string name)
	{
		if (!isServer)
		{
			return;
		}
		GameModePlayer newGameModePlayer = GetNewGameModePlayer();
		newGameModePlayer.playerId = playerId;
		newGameModePlayer.playerName = name;
		playerList.Add(newGameModePlayer);
		if (restartOnFirstClient)
		{
			// Exactly 2 entries means only the second join restarts the game; later joins do not.
			if (playerList.Count == 2)
			{
				StartGame();
			}
		}
	}

	public void SetPlayerName(int playerId, string name)
	{
		for (int i = 0; i < playerList.Count; i++)
		{
			if (playerList[i].playerId == playerId)
			{
				playerList[i].playerName = name;
				break;
			}
		}
	}

	public virtual void PlayerLeft(int playerId)
	{
		if (isServer)
		{
			GameModePlayer gameModePlayer = FindPlayerById(playerId);
			if (gameModePlayer != null)
			{
				// The removal happens only on the server; clients drop the entry when the next
				// sync rebuilds their list.
				playerList.Remove(gameModePlayer);
			}
		}
	}

	protected virtual GameModePlayer GetNewGameModePlayer()
	{
		return new GameModePlayer();
	}

	protected GameModePlayer FindPlayerById(int playerId)
	{
		for (int i = 0; i < playerList.Count; i++)
		{
			if (playerList[i].playerId == playerId)
			{
				return playerList[i];
			}
		}
		return null;
	}

	public float GetSpawnDelay()
	{
		return spawnDelay;
	}

	public bool IsGameRunning()
	{
		return gameRunning;
	}

	public virtual int GetGroupIdForPlayer(int playerId)
	{
		return -1;
	}

	public virtual Color GetColorForGroup(int groupId)
	{
		return Color.black;
	}

	/// <summary>
	/// The order is round timer, start timer, the two flags, the player count, then each player
	/// record. Derived classes write their own fields before calling this.
	/// </summary>
	public override bool OnSerialize(NetworkWriter writer, bool forceAll)
	{
		writer.Write(roundTimer);
		writer.Write(roundStartTimer);
		writer.Write(gameStarted);
		writer.Write(gameRunning);
		writer.WritePackedUInt32((uint)playerList.Count);
		for (int i = 0; i < playerList.Count; i++)
		{
			playerList[i].Serialize(writer);
		}
		return true;
	}

	public override void OnDeserialize(NetworkReader reader, bool initialState)
	{
		roundTimer = reader.ReadSingle();
		roundStartTimer = reader.ReadSingle();
		gameStarted = reader.ReadBoolean();
		gameRunning = reader.ReadBoolean();
		int count = (int)reader.ReadPackedUInt32();
		// When the count changed, the list is rebuilt with fresh objects. Otherwise entries are
		// updated in place, which assumes they are in the server's order.
		if (playerList.Count != count)
		{
			playerList.Clear();
			for (int i = 0; i < count; i++)
			{
				GameModePlayer newGameModePlayer = GetNewGameModePlayer();
				newGameModePlayer.Deserialize(reader);
				playerList.Add(newGameModePlayer);
			}
			return;
		}
		for (int j = 0; j < count; j++)
		{
			playerList[j].Deserialize(reader);
		}
	}
}
