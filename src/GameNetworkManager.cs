/*
 * Extends the networking manager so one object can host a game, or discover a game and join it.
 * Hosting starts a server that advertises itself through the discovery component, while a client
 * listens for those broadcasts and then connects by address. Once a client connects, it readies
 * and requests a player. The server answers by spawning the game manager prefab on the first
 * request and passing each player to it. Init must run first, since it sets the static instance
 * and the discovery singleton used here.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public class GameNetworkManager : NetworkManager
{
    public GameObject gameManagerPrefab;

    public static GameNetworkManager instance
    {
        get;
        private set;
    }

    public NetworkClient networkClient
    {
        get;
        private set;
    }

    public void Init()
    {
        instance = this;
        
        // Discovery sits on the same object, and its Init sets the static instance the other
        // methods here call through.
        NetworkDiscoveryManager nm = GetComponent<NetworkDiscoveryManager>();
        
        if (nm != null)
        {
            nm.Init();
        }
    }

    public void HostConnect()
    {
        networkClient = StartHost();
    }

    public void ClientListen()
    {
        // initialize the network broadcast manager
        NetworkDiscoveryManager.instance.Initialize();

        // tell the network broadcast to run as a client, which will cache received server broadcasts
        NetworkDiscoveryManager.instance.StartAsClient();
    }

    public void ClientConnect(string hostAddress)
    {
        // done listening, if we were
        NetworkDiscoveryManager.instance.StopBroadcast();

        // StartClient connects to networkAddress, so it must be set first.
        networkAddress = hostAddress;
        networkClient = StartClient();
    }

    public void ClientConnectRetry()
    {
        // Retries with the address left over from the last ClientConnect.
        StopClient();
        networkClient = StartClient();
    }

    public void HostDisconnect()
    {
        NetworkDiscoveryManager.instance.StopBroadcast();
        StopHost();
    }

    public void ClientDisconnect()
    {
        StopClient();
    }

    public override void OnClientConnect(NetworkConnection conn)
    {
        ClientScene.Ready(conn);
        // Requests player 0 for this connection, which leads to OnServerAddPlayer on the server.
        ClientScene.AddPlayer(0);
    }

    public override void OnClientDisconnect(NetworkConnection conn)
    {
        StopClient();
    }

    public override void OnClientError(NetworkConnection conn, int errorCode)
    {
        Debug.LogError("OnClientError " + errorCode);

        base.OnClientError(conn, errorCode);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        NetworkDiscoveryManager.instance.Initialize();
        // Only a running server advertises itself, so clients listening in ClientListen can find
        // it.
        NetworkDiscoveryManager.instance.StartAsServer();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
    }

    public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
    {
        // spawn the game manager prefab if it doesn't exist
        if (GameManager.instance == null)
        {
            GameObject gameManagerObj = GameObject.Instantiate(gameManagerPrefab);
            NetworkServer.Spawn(gameManagerObj);
        }

        GameManager.instance.AddPlayer(conn, playerControllerId);
    }

    public override void OnServerDisconnect(NetworkConnection conn)
    {
        // Removes the leaving connection's player objects from every client.
        NetworkServer.DestroyPlayersForConnection(conn);
    }

    public override void OnServerError(NetworkConnection conn, int errorCode)
    {
        Debug.LogError("OnServerError " + errorCode);

        base.OnServerError(conn, errorCode);
    }
}
