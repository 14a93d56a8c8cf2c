/*
 * Runs the game on the server and keeps the list of live tanks. Awake spawns the level first,
 * because the mode it then creates and starts is the level's first listed one. AddPlayer gives
 * each new tank the next id, counting from 1, registers it with its connection and with the mode,
 * then places it. SpawnTank and RespawnAll put tanks on a random spawn point of their mode and
 * group, and RemoveTank, called from Tank.OnDestroy, takes one out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class GameManager : NetworkBehaviour
{
    public GameObject levelPrefab;
    public GameObject tankPrefab;

    private List<Tank> tanks = new List<Tank>();
    private int lastPlayerId;

    public static GameManager instance { get; private set; }

    /// <summary>
    /// The game starts here, since AddPlayer is called right after the GameManager is created.
    /// </summary>
    void Awake()
    {
        instance = this;
        if (isServer)
        {
            NetworkServer.Spawn(Instantiate(levelPrefab));
            GameObject mode = GameModeManager.instance.CreateGameMode(Level.instance.gameModes[0]);
            NetworkServer.Spawn(mode);
            GameModeManager.currentGameMode.StartGame();
        }
    }

    public void AddPlayer(NetworkConnection conn, short playerControllerId)
    {
        GameObject obj = Instantiate(tankPrefab);
        Tank tank = obj.GetComponent<Tank>();
        // the id must be set before AddPlayerForConnection, which may call OnStartLocalPlayer
        int id = ++lastPlayerId;
        tank.SetPlayerId(id);
        NetworkServer.AddPlayerForConnection(conn, obj, playerControllerId);
        tanks.Add(tank);
        GameModeManager.currentGameMode.PlayerJoined(id, "Player" + id);
        SpawnTank(tank);
    }

    // places the tank at a random spawn point of its mode and group
    public void SpawnTank(Tank tank)
    {
        GameMode mode = GameModeManager.currentGameMode;
        List<Transform> points = Level.instance.GetSpawnPoints(mode.gameModeType, mode.GetGroupIdForPlayer(tank.GetPlayerId()));
        // Range excludes its upper bound, so the index runs from 0 to Count − 1.
        Transform point = points[Random.Range(0, points.Count)];
        tank.Spawn(point.position, point.rotation);
    }

    public void RespawnAll()
    {
        for (int i = 0; i < tanks.Count; ++i)
            SpawnTank(tanks[i]);
    }

    public void RemoveTank(Tank tank)
    {
        tanks.Remove(tank);
        // the mode may already be destroyed
        if (GameModeManager.currentGameMode != null)
            GameModeManager.currentGameMode.PlayerLeft(tank.GetPlayerId());
    }

    public bool IsGameRunning()
    {
        return GameModeManager.currentGameMode != null && GameModeManager.currentGameMode.IsGameRunning();
    }

    public int GetLocalPlayerId()
    {
        for (int i = 0; i < tanks.Count; ++i)
        {
            if (tanks[i].isLocalPlayer)
                return tanks[i].GetPlayerId();
        }
        // Ids start at 1, so -1 never matches a real player and means no local tank is in the
        // list.
        return -1;
    }

    public List<Tank> GetTankList()
    {
        // This is the live list itself, so callers see later adds and removals.
        return tanks;
    }

    public Tank GetTankByPlayerId(int playerId)
    {
        for (int i = 0; i < tanks.Count; ++i)
        {
            if (tanks[i].GetPlayerId() == playerId)
                return tanks[i];
        }
        return null;
    }
}
