// Stand-in for UNET (not the engine's networking): one world per process, messages as bytes over the host's
// own connection or TCP on the loopback address, discovery by UDP datagrams to the loopback address.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// GameNetworkManager names these namespaces and uses nothing in them.
namespace UnityEngine.Networking.Match
{
    class Placeholder { }
}

namespace UnityEngine.Networking.Types
{
    class Placeholder { }
}

namespace UnityEngine.Networking
{
    // Plain markers: in the one world a call runs where it is made.
    public class ClientRpcAttribute : Attribute { }

    public class CommandAttribute : Attribute { }

    public class SyncVarAttribute : Attribute { }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(short value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(string value) => writer.Write(value);

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void WritePackedUInt32(uint value) => writer.Write7BitEncodedInt((int)value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data));
        }

        public short ReadInt16() => reader.ReadInt16();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public string ReadString() => reader.ReadString();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public uint ReadPackedUInt32() => (uint)reader.Read7BitEncodedInt();
    }

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    class ShortMessage : MessageBase
    {
        public short value;
        public override void Serialize(NetworkWriter writer) => writer.Write(value);
        public override void Deserialize(NetworkReader reader) => value = reader.ReadInt16();
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T msg = new T();
            msg.Deserialize(reader);
            return msg;
        }
    }

    // Events from sockets and from the host's own connection run on the main thread, in the player loop.
    static class NetworkTransport
    {
        static readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();

        public static void Post(Action action) => events.Enqueue(action);

        public static void Poll()
        {
            for (int n = events.Count; n > 0 && events.TryDequeue(out Action action); n--)
                action();
        }
    }

    public class NetworkConnection
    {
        internal const short ReadyMsg = 35, AddPlayerMsg = 37;

        public int connectionId;
        internal GameObject playerObject;
        internal Dictionary<short, NetworkMessageDelegate> handlers;
        internal NetworkConnection peer;
        internal TcpClient socket;
        internal bool closed;

        public bool Send(short msgType, MessageBase msg)
        {
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            byte[] data = writer.ToArray();
            if (peer != null)
            {
                NetworkConnection to = peer;
                NetworkTransport.Post(() => to.Handle(msgType, data));
                return true;
            }
            try
            {
                BinaryWriter frame = new BinaryWriter(socket.GetStream());
                frame.Write(data.Length);
                frame.Write(msgType);
                frame.Write(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        void Handle(short msgType, byte[] data)
        {
            if (!closed && handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(data) });
        }

        // Reads the socket's messages until it closes; onClosed runs unless this side closed it.
        internal void Receive(Action onClosed)
        {
            new Thread(() =>
            {
                try
                {
                    BinaryReader frames = new BinaryReader(socket.GetStream());
                    while (true)
                    {
                        int length = frames.ReadInt32();
                        short msgType = frames.ReadInt16();
                        byte[] data = frames.ReadBytes(length);
                        NetworkTransport.Post(() => Handle(msgType, data));
                    }
                }
                catch (Exception)
                {
                    NetworkTransport.Post(() =>
                    {
                        if (!closed)
                        {
                            Close();
                            onClosed();
                        }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        internal void Close()
        {
            closed = true;
            socket?.Close();
        }
    }

    public static class NetworkServer
    {
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static readonly List<GameObject> spawned = new List<GameObject>();
        static TcpListener listener;
        static NetworkManager manager;

        public static bool active { get; private set; }
        internal static NetworkConnection localConnection => connections.FirstOrDefault(c => c.connectionId == 0);

        internal static void Listen(NetworkManager networkManager, int port)
        {
            manager = networkManager;
            active = true;
            handlers[NetworkConnection.ReadyMsg] = netMsg => { };
            handlers[NetworkConnection.AddPlayerMsg] = netMsg => manager.OnServerAddPlayer(netMsg.conn, netMsg.ReadMessage<ShortMessage>().value);
            TcpListener server = listener = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    for (int id = 1; ; id++)
                    {
                        NetworkConnection conn = new NetworkConnection { connectionId = id, socket = server.AcceptTcpClient(), handlers = handlers };
                        NetworkTransport.Post(() => connections.Add(conn));
                        conn.Receive(() =>
                        {
                            connections.Remove(conn);
                            manager.OnServerDisconnect(conn);
                        });
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        internal static NetworkConnection ConnectLocal(NetworkClient client)
        {
            NetworkConnection server = new NetworkConnection { handlers = handlers };
            NetworkConnection local = new NetworkConnection { handlers = client.handlers, peer = server };
            server.peer = local;
            connections.Add(server);
            return local;
        }

        internal static void Shutdown()
        {
            foreach (GameObject obj in spawned)
                Object.Destroy(obj);
            spawned.Clear();
            connections.ForEach(c => c.Close());
            connections.Clear();
            handlers.Clear();
            listener?.Stop();
            listener = null;
            active = false;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static bool SendToClient(int connectionId, short msgType, MessageBase msg) =>
            connections.FirstOrDefault(c => c.connectionId == connectionId)?.Send(msgType, msg) ?? false;

        public static void Spawn(GameObject obj) => spawned.Add(obj);

        public static void Destroy(GameObject obj)
        {
            spawned.Remove(obj);
            Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            conn.playerObject = player;
            spawned.Add(player);
            if (conn.connectionId == 0)
                foreach (NetworkBehaviour behaviour in player.GetComponentsInChildren<NetworkBehaviour>())
                    behaviour.OnStartLocalPlayer();
            return true;
        }

        public static void DestroyPlayersForConnection(NetworkConnection conn)
        {
            if (conn.playerObject != null)
                Destroy(conn.playerObject);
            conn.playerObject = null;
        }
    }

    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        readonly NetworkManager manager;

        internal NetworkClient(NetworkManager networkManager)
        {
            manager = networkManager;
        }

        public NetworkConnection connection { get; private set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);

        internal void ConnectLocal()
        {
            NetworkConnection conn = connection = NetworkServer.ConnectLocal(this);
            NetworkTransport.Post(() => manager.OnClientConnect(conn));
        }

        // A connect that fails calls OnClientError, then OnClientDisconnect, as UNET does.
        public void Connect(string serverIp, int serverPort)
        {
            NetworkConnection conn = connection = new NetworkConnection { connectionId = 1, handlers = handlers, socket = new TcpClient() };
            new Thread(() =>
            {
                try
                {
                    conn.socket.Connect(serverIp, serverPort);
                }
                catch (Exception)
                {
                    NetworkTransport.Post(() =>
                    {
                        if (conn.closed)
                            return;
                        conn.Close();
                        manager.OnClientError(conn, 6);
                        manager.OnClientDisconnect(conn);
                    });
                    return;
                }
                conn.Receive(() => manager.OnClientDisconnect(conn));
                NetworkTransport.Post(() =>
                {
                    if (!conn.closed)
                        manager.OnClientConnect(conn);
                });
            }) { IsBackground = true }.Start();
        }

        internal void Disconnect() => connection?.Close();
    }

    public static class ClientScene
    {
        static NetworkConnection readyConnection;

        public static bool Ready(NetworkConnection conn)
        {
            readyConnection = conn;
            return conn.Send(NetworkConnection.ReadyMsg, new ShortMessage());
        }

        public static bool AddPlayer(short playerControllerId) =>
            readyConnection.Send(NetworkConnection.AddPlayerMsg, new ShortMessage { value = playerControllerId });
    }

    public class NetworkManager : MonoBehaviour
    {
        public string networkAddress = "localhost";
        public int networkPort = 7777;
        NetworkClient client;

        // The server and its own client, which then gets OnClientConnect.
        public NetworkClient StartHost()
        {
            NetworkServer.Listen(this, networkPort);
            OnStartServer();
            client = new NetworkClient(this);
            client.ConnectLocal();
            return client;
        }

        public NetworkClient StartClient()
        {
            client = new NetworkClient(this);
            client.Connect(networkAddress, networkPort);
            return client;
        }

        public void StopHost()
        {
            OnStopServer();
            NetworkServer.Shutdown();
            StopClient();
        }

        public void StopClient()
        {
            client?.Disconnect();
            client = null;
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId) { }
        public virtual void OnServerDisconnect(NetworkConnection conn) => NetworkServer.DestroyPlayersForConnection(conn);
        public virtual void OnServerError(NetworkConnection conn, int errorCode) { }

        public virtual void OnClientConnect(NetworkConnection conn)
        {
            ClientScene.Ready(conn);
            ClientScene.AddPlayer(0);
        }

        public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();
        public virtual void OnClientError(NetworkConnection conn, int errorCode) { }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool isLocalPlayer => NetworkServer.localConnection?.playerObject == gameObject;
        public void SetDirtyBit(uint dirtyBit) { }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartLocalPlayer() { }
    }

    // The host sends its data about once a second to the loopback address on broadcastPort; a client listens there.
    public class NetworkDiscovery : MonoBehaviour
    {
        public int broadcastPort = 47777;
        public string broadcastData = "HELLO";
        readonly ConcurrentQueue<(string, string)> received = new ConcurrentQueue<(string, string)>();
        UdpClient socket;
        bool isServer;
        float nextBroadcast;

        public bool Initialize()
        {
            StopBroadcast();
            return true;
        }

        public bool StartAsServer()
        {
            socket = new UdpClient();
            isServer = true;
            nextBroadcast = Time.time;
            return true;
        }

        public bool StartAsClient()
        {
            UdpClient listener = socket = new UdpClient();
            isServer = false;
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Loopback, broadcastPort));
            new Thread(() =>
            {
                try
                {
                    IPEndPoint from = null;
                    while (true)
                    {
                        byte[] data = listener.Receive(ref from);
                        received.Enqueue((from.Address.ToString(), Encoding.UTF8.GetString(data)));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        public void StopBroadcast()
        {
            socket?.Close();
            socket = null;
        }

        void Update()
        {
            if (socket != null && isServer && Time.time >= nextBroadcast)
            {
                byte[] data = Encoding.UTF8.GetBytes(broadcastData);
                socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, broadcastPort));
                nextBroadcast = Time.time + 1f;
            }
            while (socket != null && !isServer && received.TryDequeue(out (string address, string data) broadcast))
                OnReceivedBroadcast(broadcast.address, broadcast.data);
        }

        public virtual void OnReceivedBroadcast(string fromAddress, string data) { }
    }
}
