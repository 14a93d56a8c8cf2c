/*
 * A singleton that persists across scene loads and maps mode types to prefabs. CreateGameMode
 * instantiates the first matching prefab, or logs an error and returns null. currentGameMode is
 * set by GameMode.Init, not here.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameModeManager : MonoBehaviour
{
	public enum GameModeType
	{
		GAMEMODE_NONE = 0,
		GAMEMODE_DEATHMATCH = 1,
		GAMEMODE_TEAMDEATHMATCH = 2
	}

	[System.Serializable]
	public class GameModePrefab
	{
		public GameModeType type;

		public GameObject prefab;
	}

	public List<GameModePrefab> gameModePrefabs = new List<GameModePrefab>();

	public static GameModeManager instance { get; private set; }

	public static GameMode currentGameMode { get; set; }

	private void Awake()
	{
		instance = this;
		DontDestroyOnLoad(instance);
	}

	public GameObject CreateGameMode(GameModeType type)
	{
		for (int i = 0; i < gameModePrefabs.Count; i++)
		{
			if (gameModePrefabs[i].type == type)
			{
				return Instantiate(gameModePrefabs[i].prefab);
			}
		}
		Debug.LogError("GameModeManager:CreateGameMode error game mode prefab not found for " + type);
		return null;
	}
}
