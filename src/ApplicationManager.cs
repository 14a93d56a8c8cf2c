/*
 * Starts networking once the scene runs. Start initialises the GameNetworkManager on this object,
 * then either hosts or, with -join, listens for hosts. Focus changes land in hasFocus, and
 * quitting disconnects as host while the server is active, otherwise as client.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ApplicationManager : MonoBehaviour
{
    public static bool hasFocus { get; private set; }

    /// <summary>
    /// Hosts a game, or with -join on the command line joins the first host found.
    /// </summary>
    void Start()
    {
        GameNetworkManager gnm = GetComponent<GameNetworkManager>();
        gnm.Init();
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-join") >= 0)
        {
            // The callback is set before listening starts, so the first change to the host list is
            // handled.
            NetworkDiscoveryManager.instance.OnHostListChanged = () => gnm.ClientConnect(NetworkDiscoveryManager.instance.GetHostList()[0]);
            gnm.ClientListen();
        }
        else
        {
            gnm.HostConnect();
        }
    }

    void OnApplicationFocus(bool focus)
    {
        hasFocus = focus;
    }

    void OnApplicationQuit()
    {
        if (NetworkServer.active)
            GameNetworkManager.instance.HostDisconnect();
        else
            GameNetworkManager.instance.ClientDisconnect();
    }
}
