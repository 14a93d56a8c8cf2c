using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class Level : NetworkBehaviour
{
    // the default height of the terrain, used when deforming terrain
    private const float BASE_TERRAIN_HEIGHT = 200.0f;

    // the depth multiplier when applying terrain deforms. higher value results in shallower deform
    private const float TERRAIN_DEFORM_DEPTH_MULTIPLIER = 0.4f;

    // the maximum number of terrain deformations to transfer in one network message
    private const int MAX_TERRAIN_DEFORMS_PER_MSG = 50;
    
    public GameObject terrainPrefab;
    public bool flattenTerrainOnLoad;
    public bool canDeformTerrain;
    public bool doTerrainGrowthIntro;

    public GameObject playAreaTriggerPrefab;

    public List<SpawnPoint> spawnPoints;
    public List<GameModeManager.GameModeType> gameModes;

    private Terrain terrain;
    private GameObject playAreaTrigger;
    private List<TerrainDeform> terrainDeforms;

    /// <summary>
    /// Only the lists are created here; terrainDeforms must exist before Awake so
    /// RequestTerrainDeforms can read its Count.
    /// </summary>
    public Level()
    {
        gameModes = new List<GameModeManager.GameModeType>();
        terrainDeforms = new List<TerrainDeform>();
    }

    public static Level instance
    {
        get;
        private set;
    }

    public TerrainDeformer terrainDeformer
    {
        get;
        private set;
    }

    /// <summary>
    /// Order matters: the terrain and its deformer must exist before the handlers are registered,
    /// since a reply or RPC can apply deforms straight away. The request starts from index 0
    /// because the list is still empty.
    /// </summary>
    void Awake()
    {
        instance = this;

        LoadTerrain();

        // Both the server and the client handlers use the same message type; UNet routes by which
        // side receives it.
        NetworkServer.RegisterHandler(TerrainDeformMsgType, ServerTerrainDeformMessage);
        GameNetworkManager.instance.networkClient.RegisterHandler(TerrainDeformMsgType, ClientTerrainDeformMessage);

        RequestTerrainDeforms();
    }

    void OnDestroy()
    {
        if (terrain != null)
            Destroy(terrain.gameObject);
        if (playAreaTrigger != null)
            Destroy(playAreaTrigger);
    }

    /// <summary>
    /// A groupId below zero returns every matching spawn point for the mode. A SpawnPoint with
    /// several matching entries adds its transform once per match, so duplicates are possible.
    /// </summary>
    public List<Transform> GetSpawnPoints(GameModeManager.GameModeType gameMode, int groupId=-1)
    {
        List<Transform> points = new List<Transform>();

        for (int i = 0; i < spawnPoints.Count; ++i)
        {
            for (int j = 0; j < spawnPoints[i].spawnPoints.Count; ++j)
            {
                if (spawnPoints[i].spawnPoints[j].gameMode == gameMode)
                {
                    // if the groupId is < 0, disregard it
                    if (groupId >= 0)
                    {
                        // only append spawn points for the requested groupId
                        if (spawnPoints[i].spawnPoints[j].groupId == groupId)
                            points.Add(spawnPoints[i].transform);                        
                    }
                    else
                    {
                        // append all spawn points for the group mode, regardless of group id
                        points.Add(spawnPoints[i].transform);
                    }
                }
            }                
        }

        return points;
    }

    /// <summary>
    /// Flatten runs before GrowTerrain, so when both are set the growth intro starts from the flat
    /// height.
    /// </summary>
    private void LoadTerrain()
    {
        GameObject terrainObject = Instantiate(terrainPrefab, Vector3.zero, Quaternion.identity);
        terrain = terrainObject.GetComponent<Terrain>();

        terrainDeformer = terrain.gameObject.AddComponent<TerrainDeformer>();

        if (flattenTerrainOnLoad)
            terrainDeformer.Flatten(BASE_TERRAIN_HEIGHT);
        if (doTerrainGrowthIntro)
            terrainDeformer.GrowTerrain(BASE_TERRAIN_HEIGHT, 2.0f);

        // create the play area trigger with the same scale as the terrain
        playAreaTrigger = Instantiate(playAreaTriggerPrefab, Vector3.zero, Quaternion.identity);
        // The trigger is centred on the terrain in x and z. Its y is lifted by the terrain height
        // minus the base height. For example, a terrain 600 high gives a y of 400.
        playAreaTrigger.transform.localPosition = new Vector3(terrain.terrainData.size.x * 0.5f, terrain.terrainData.size.y - BASE_TERRAIN_HEIGHT, terrain.terrainData.size.z * 0.5f);
        playAreaTrigger.transform.localScale = terrain.terrainData.size;
    }

    public Vector3 GetTerrainNormal(Vector3 pos)
    {
        // Heightmap normals take coordinates from 0 to 1, so the world x and z are divided by the
        // terrain size.
        return terrain.terrainData.GetInterpolatedNormal(pos.x / terrain.terrainData.size.x, pos.z / terrain.terrainData.size.z);
    }

    /// <summary>
    /// Only the server decides on a deform. The current count is sent as the index, so clients can
    /// tell whether they have missed any earlier entries.
    /// </summary>
    public void DeformTerrain(Vector3 position, int radius)
    {
        if (isServer && canDeformTerrain)
            RpcDeformTerrain(terrainDeforms.Count, position, radius);
    }

    // ==============================================================================================
    // TERRAIN DEFORM SYNC
    // ==============================================================================================

    // the message type used to request and transfer terrain deforms
    const short TerrainDeformMsgType = 48;

    private class TerrainDeformMessage : MessageBase
    {
        public int connectionId;    // the destination connection id, only used by server messages
        public int startIndex;      // the first index of terrain deform entries
        public int numEntries;      // the number of terrain deform entries
        public int totalEntries;    // the total number of terrain deform entries
        public TerrainDeform[] deforms;

        // the work UNET's code generator would do
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(connectionId);
            writer.Write(startIndex);
            writer.Write(numEntries);
            writer.Write(totalEntries);
            int count = deforms == null ? 0 : deforms.Length;
            writer.WritePackedUInt32((uint)count);
            for (int i = 0; i < count; ++i)
            {
                writer.Write(deforms[i]._position);
                writer.Write(deforms[i]._radius);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            connectionId = reader.ReadInt32();
            startIndex = reader.ReadInt32();
            numEntries = reader.ReadInt32();
            totalEntries = reader.ReadInt32();
            deforms = new TerrainDeform[reader.ReadPackedUInt32()];
            for (int i = 0; i < deforms.Length; ++i)
            {
                deforms[i]._position = reader.ReadVector3();
                deforms[i]._radius = reader.ReadInt32();
            }
        }
    }

    // sent from the client asking the server to generate a terrain deform message for the given start index
    void RequestTerrainDeforms()
    {
        TerrainDeformMessage msg = new TerrainDeformMessage();
        msg.connectionId = GameNetworkManager.instance.networkClient.connection.connectionId;
        // Asks only for entries this client does not yet hold, so repeated requests resume from
        // where the list ends.
        msg.startIndex = terrainDeforms.Count;

        GameNetworkManager.instance.networkClient.Send(TerrainDeformMsgType, msg);
    }

    // sent from the server in response to a client's terrain deform request. generates a TerrainDeformMessage containing
    // the terrain deform entries from the requested start index
    public void ServerTerrainDeformMessage(NetworkMessage netMsg)
    {
        TerrainDeformMessage msg = netMsg.ReadMessage<TerrainDeformMessage>();

        // reply on the connection the request arrived on
        msg.connectionId = netMsg.conn.connectionId;
        // The clamp keeps a stale or out-of-range start index within the list, so the copy loop
        // cannot index past the end.
        msg.startIndex = Mathf.Clamp(msg.startIndex, 0, terrainDeforms.Count);

        // At most 50 entries are sent per reply. The client keeps asking until its count reaches
        // totalEntries. For example, 120 deforms take three round trips: 50, then 50, then 20.
        msg.numEntries = terrainDeforms.Count - msg.startIndex;
        if (msg.numEntries > MAX_TERRAIN_DEFORMS_PER_MSG)
            msg.numEntries = MAX_TERRAIN_DEFORMS_PER_MSG;
        msg.totalEntries = terrainDeforms.Count;
        msg.deforms = new TerrainDeform[msg.numEntries];
        for (int i = 0; i < msg.numEntries; ++i)
            msg.deforms[i] = terrainDeforms[msg.startIndex + i];

        NetworkServer.SendToClient(msg.connectionId, TerrainDeformMsgType, msg);
    }

    // sent from the server, contains a set of terrain deform entries. applies them
    // locally, or requests more terrain deforms (if missing entries)
    public void ClientTerrainDeformMessage(NetworkMessage netMsg)
    {
        TerrainDeformMessage msg = netMsg.ReadMessage<TerrainDeformMessage>();

        // if the message starts at the last terrain deform index or before, and is not discontiguous, apply it
        if (msg.startIndex <= terrainDeforms.Count)
        {
            // add and apply any missing deforms
            for (int i = 0; i < msg.numEntries; ++i)
            {
                if (i + msg.startIndex >= terrainDeforms.Count)
                {
                    terrainDeforms.Add(new TerrainDeform { _position = msg.deforms[i]._position, _radius = msg.deforms[i]._radius });
                    terrainDeformer.Deform(msg.deforms[i]._position, msg.deforms[i]._radius, TERRAIN_DEFORM_DEPTH_MULTIPLIER);
                }
            }

            // if we still don't have all of them, ask for more
            if (terrainDeforms.Count < msg.totalEntries)
                RequestTerrainDeforms();
        }
        else
        {
            // we are missing some terrain deform entries, request more
            Debug.LogError("ClientTerrainDeformMessage received startIndex > terrainDeforms.Count re-requesting");
            RequestTerrainDeforms();
        }
    }

    [ClientRpc]
    public void RpcDeformTerrain(int index, Vector3 position, int radius)
    {
        // A deform is applied only when it is the next one in sequence. Any gap or duplicate
        // triggers a resync from the local count, so every client keeps the same order.
        if (index == terrainDeforms.Count)
        {
            terrainDeforms.Add(new TerrainDeform { _position = position, _radius = radius });
            terrainDeformer.Deform(position, radius, TERRAIN_DEFORM_DEPTH_MULTIPLIER);
        }
        else
        {
            RequestTerrainDeforms();
        }
    }
}
