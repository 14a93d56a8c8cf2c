/*
 * Collects the addresses of hosts heard through network discovery, adding each address once and
 * notifying a subscriber whenever the list grows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public class NetworkDiscoveryManager : NetworkDiscovery
{
    public delegate void HostListChanged();

    public HostListChanged OnHostListChanged;

    private List<string> hostList = new List<string>();

    public static NetworkDiscoveryManager instance
    {
        get;
        private set;
    }

    public void Init()
    {
        instance = this;
    }

    public override void OnReceivedBroadcast(string fromAddress, string data)
    {
        for (int i = 0; i < hostList.Count; ++i)
        {
            if (hostList[i] == fromAddress)
            {
                // already discovered, return
                return;
            }
        }

        // new server, add it to the list
        hostList.Add(fromAddress);
        // Invoked only when a new address is added, not when a known host broadcasts again.
        OnHostListChanged();
    }

    public List<string> GetHostList()
    {
        // Returns the live list, so callers also see later additions.
        return hostList;
    }
}
