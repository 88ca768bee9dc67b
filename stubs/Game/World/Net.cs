// Stand-in for the game: network classes (ZNet, peers, RPC, routed RPC, packages) over the loopback transport in Transport.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using GUIFramework;
using TMPro;
using UnityEngine;

/// <summary>
/// Carries a game session over sockets: ZPackage lays values out in binary, with arrays and nested
/// packages prefixed by their length, and ZRpcArgs packs and unpacks call arguments by type. Each
/// ZRpc call is sent as a package that starts with the stable hash of the method name. The
/// receiving ZRpc looks up the handler by that hash and calls it with the connection first.
/// ZRoutedRpc sends calls through the server, to one peer or to everybody. ZNet accepts or opens
/// connections, then the client sends ServerHandshake, the server answers ClientHandshake, and the
/// two exchange PeerInfo; only after that is a peer ready and added to the routed RPC and the
/// ZDOMan. Disconnect drops the peer everywhere, and the server releases or destroys the objects
/// that peer owned.
/// </summary>
public enum OnlineBackendType { None, Steamworks }

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    string GetHostName();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

// The game's default connection, carrying the loopback transport; its host name is the remote account.
public class ZSteamSocket : ISocket, IDisposable
{
    readonly ZTcpSocket m_socket;
    public ZSteamSocket(ZTcpSocket socket) { m_socket = socket; }
    public bool IsConnected() => m_socket.IsConnected();
    public void Send(ZPackage pkg) => m_socket.Send(pkg);
    public ZPackage Recv() => m_socket.Recv();
    public string GetHostName() => m_socket.GetHostName();
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
        => m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec);
    public void Dispose() => m_socket.Dispose();
}

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { Load(Convert.FromBase64String(base64)); }

    public void Load(byte[] data) { Clear(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte value) => m_writer.Write(value);
    public void Write(short value) => m_writer.Write(value);
    public void Write(ushort value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(ulong value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void WriteCompressed(ZPackage pkg)
    {
        byte[] raw = pkg.GetArray();
        MemoryStream output = new MemoryStream();
        using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest)) zip.Write(raw, 0, raw.Length);
        Write(output.ToArray());
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

// Argument packing shared by ZRpc, ZRoutedRpc and ZNetView.
public static class ZRpcArgs
{
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
                case HitData v: ZPackage hit = new ZPackage(); v.Serialize(ref hit); pkg.Write(hit); break;
                default: throw new ArgumentException("ZRpc cannot send " + (p == null ? "null" : p.GetType().Name));
            }
        }
    }

    public static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(List<string>)) { int n = pkg.ReadInt(); List<string> l = new List<string>(); for (int i = 0; i < n; i++) l.Add(pkg.ReadString()); return l; }
        if (t == typeof(HitData)) { HitData h = new HitData(); h.Deserialize(pkg.ReadPackage()); return h; }
        throw new ArgumentException("ZRpc cannot read " + t.Name);
    }

    public static object[] ReadAll(ZPackage pkg, Type[] types)
    {
        object[] values = new object[types.Length];
        for (int i = 0; i < types.Length; i++) values[i] = Read(pkg, types[i]);
        return values;
    }
}

// One connection's RPC end. With no socket it is a loopback: Invoke reaches this instance's handlers.
public class ZRpc : IDisposable
{
    public static bool m_DEBUG = false;
    public static float m_timeout = 30f;
    public ISocket m_socket;
    public Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public Dictionary<int, Type[]> m_types = new Dictionary<int, Type[]>();

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ZRpc() { }

    public void Dispose() { m_functions.Clear(); m_socket = null; }

    void Add(string name, Delegate d, params Type[] types) { int h = name.GetStableHashCode(); m_functions[h] = d; m_types[h] = types; }
    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f, typeof(T), typeof(U));
    public void Unregister(string name) { int h = name.GetStableHashCode(); m_functions.Remove(h); m_types.Remove(h); }

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        ZRpcArgs.Serialize(parameters, pkg);
        pkg.SetPos(0);
        if (m_socket == null) HandlePackage(pkg);
        else m_socket.Send(pkg);
    }

    // Each package is handled on its own: a failing handler is logged and the rest still arrive.
    public void Update(float dt)
    {
        for (ZPackage pkg = m_socket?.Recv(); pkg != null; pkg = m_socket?.Recv())
        {
            try { HandlePackage(pkg); }
            catch (Exception e) { ZLog.LogError("RPC failed: " + (e.InnerException ?? e)); }
        }
    }

    public void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (!m_functions.TryGetValue(hash, out Delegate f)) return;
        object[] args = ZRpcArgs.ReadAll(package, m_types[hash]);
        object[] all = new object[args.Length + 1];
        all[0] = this;
        Array.Copy(args, 0, all, 1, args.Length);
        f.DynamicInvoke(all);
    }
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID); pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong(); m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    public class RoutedMethod
    {
        public Delegate m_action;
        public Type[] m_types;
        public void Invoke(long sender, ZPackage pkg)
        {
            object[] args = ZRpcArgs.ReadAll(pkg, m_types);
            object[] all = new object[args.Length + 1];
            all[0] = sender;
            Array.Copy(args, 0, all, 1, args.Length);
            m_action.DynamicInvoke(all);
        }
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public bool m_server;
    public long m_id;
    public int m_rpcMsgID = 1;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }

    public void SetUID(long uid) => m_id = uid;
    public long GetServerPeerID() => m_server ? m_id : m_peers.Count > 0 ? m_peers[0].m_uid : 0L;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    void Add(string name, Delegate d, params Type[] types) => m_functions[name.GetStableHashCode()] = new RoutedMethod { m_action = d, m_types = types };
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++, m_senderPeerID = m_id, m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode()
        };
        ZRpcArgs.Serialize(parameters, data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    public void RouteRPC(RoutedRPCData data)
    {
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && (data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid || !m_server) && peer.m_uid != data.m_senderPeerID)
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethod method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null) view.HandleRoutedRPC(data);
    }
}

public class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); m_server = server; }
    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
    public void Dispose() { (m_socket as IDisposable)?.Dispose(); m_rpc.Dispose(); }
}

public class SyncedList
{
    public FileHelpers.FileLocation m_fileLocation;
    public List<string> m_list = new List<string>();
    public string m_defaultFileComment;

    public SyncedList(FileHelpers.FileLocation fileLocation, string defaultFileComment)
    {
        m_fileLocation = fileLocation;
        m_defaultFileComment = defaultFileComment;
        Load();
    }

    // The live list: a caller edits it and then saves.
    public List<string> GetList() => m_list;
    public bool Contains(string s) => m_list.Contains(s);
    public void Remove(string s) { if (m_list.Remove(s)) Save(); }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m_fileLocation.m_path));
        File.WriteAllText(m_fileLocation.m_path, "// " + m_defaultFileComment + "\n");
        File.AppendAllLines(m_fileLocation.m_path, m_list);
    }

    void Load()
    {
        if (!File.Exists(m_fileLocation.m_path)) Save();
        foreach (string line in File.ReadAllLines(m_fileLocation.m_path))
            if (line.Length > 0 && !line.StartsWith("//")) m_list.Add(line.Trim());
    }
}

public static class Version
{
    public enum Item { Current = 110 }
    public const uint c_networkVersion = 34;
    public static string CurrentVersion = "0.221.4";
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    // The server's port comes from the host (argument or this environment value); 0 lets the system pick a free one.
    public const string PortVariable = "CYRIBEX_SERVER_PORT";
    public static ZNet instance;
    public static bool m_isServer = true;
    public static bool m_openServer;
    public static bool m_loadError;
    public static World m_world;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public static long m_uid;
    public static string m_serverHost = "";
    public static int m_serverPort;
    public static string m_serverPassword = "";

    public RectTransform m_passwordDialog;
    public RectTransform m_connectingDialog;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public SyncedList m_adminList;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public Vector3 m_referencePosition;
    public bool m_publicReferencePosition;
    public ZDOID m_characterID = ZDOID.None;
    public ZTcpListener m_listener;
    public ZTcpSocket m_connecting;
    public float m_syncTimer;
    public string m_sentAdminList = "";

    public static World World => m_world;
    public static bool IsSinglePlayer => m_isServer && !m_openServer;
    public static bool IsOpenServer() => m_openServer;
    public static long GetUID() => m_uid;
    public static ConnectionStatus GetConnectionStatus() => m_isServer && instance != null ? ConnectionStatus.Connected : m_connectionStatus;
    public static void SetServerHost(string host, int port) { m_serverHost = host; m_serverPort = port; }

    public ZDOID LocalPlayerCharacterID => m_characterID;

    public void Awake()
    {
        instance = this;
        if (m_uid == 0L) m_uid = Utils.GenerateUID();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_uid);
        m_zdoMan = new ZDOMan(ZoneSystem.c_SectorWidth);
        m_zdoMan.m_sessionID = m_uid;
        string dir = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
        m_adminList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(dir, "adminlist.txt")), "List admin players ID  ONE per line");
        // A client holds the server's list, as it arrives.
        if (!m_isServer) m_adminList.m_list.Clear();
        m_passwordDialog = GuiParts.Add<RectTransform>(transform, "PasswordDialog");
        GuiParts.Add<TextMeshProUGUI>(m_passwordDialog, "Topic").text = "$menu_password";
        GuiParts.Add<GuiInputField>(m_passwordDialog, "Password").OnInputSubmit.AddListener(OnPasswordEnter);
        m_passwordDialog.gameObject.SetActive(false);
    }

    public void Start()
    {
        if (m_isServer) ServerLoadWorld();
        if (m_isServer && m_openServer) OpenServer();
        if (!m_isServer) Connect();
    }

    public void OpenServer()
    {
        int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out int port);
        try { m_listener = new ZTcpListener(port); }
        catch (Exception e) { ZLog.LogError("Server could not listen on port " + port + ": " + e.Message); return; }
        ZLog.Log("Server listening on 127.0.0.1:" + m_listener.Port);
    }

    public void Connect()
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        ZLog.Log("Connecting to " + m_serverHost + ":" + m_serverPort);
        m_connecting = new ZTcpSocket(m_serverHost, m_serverPort);
    }

    public void ServerLoadWorld()
    {
        if (m_world == null) return;
        new WorldGenerator(m_world);
        m_zdoMan.Load(m_world);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        if (m_listener != null)
            for (ZTcpSocket socket = m_listener.Accept(); socket != null; socket = m_listener.Accept())
            {
                ZLog.Log("Connection from " + socket.GetAddress());
                OnNewConnection(new ZNetPeer(new ZSteamSocket(socket), false));
            }
        if (m_connecting != null && !m_connecting.IsConnecting())
        {
            ZTcpSocket socket = m_connecting;
            m_connecting = null;
            if (socket.IsConnected()) OnNewConnection(new ZNetPeer(new ZSteamSocket(socket), true));
            else ConnectionLost(ConnectionStatus.ErrorConnectFailed);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_socket.IsConnected()) peer.m_rpc.Update(dt);
            if (m_peers.Contains(peer) && !peer.m_socket.IsConnected())
            {
                ZLog.Log("Connection lost: " + peer.m_socket.GetHostName());
                Disconnect(peer);
                if (peer.m_server) ConnectionLost(ConnectionStatus.ErrorDisconnected);
            }
        }
        // The server hands ownerless saved objects to the host's own area and to each ready peer's.
        if (m_isServer)
        {
            m_zdoMan.GiveOwnerless(GetReferencePosition(), m_uid);
            foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) m_zdoMan.GiveOwnerless(peer.GetRefPos(), peer.m_uid);
        }
        m_zdoMan?.SendZDOs();
        m_syncTimer += dt;
        if (m_syncTimer < 1f) return;
        m_syncTimer = 0f;
        if (m_isServer && m_peers.Count > 0) { SendPlayerList(); if (string.Join("\n", m_adminList.m_list) != m_sentAdminList) SendAdminList(); }
        if (!m_isServer) SendServerSyncedPlayerData();
    }

    // A client whose server went away (or never answered) goes back to the title screen, which shows the status.
    void ConnectionLost(ConnectionStatus status)
    {
        if (m_connectionStatus == ConnectionStatus.Connecting || m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = status;
        ZLog.Log("Connection status: " + m_connectionStatus);
        Game.instance?.Logout();
    }

    public void OnDestroy()
    {
        StopAll();
        if (instance == this) instance = null;
        if (m_zdoMan != null) ZDOPool.Release(m_zdoMan.m_objectsByID);
        ZDOMan.instance = null; ZRoutedRpc.instance = null; WorldGenerator.instance = null;
    }

    public void StopAll()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        m_connecting?.Close();
        m_connecting = null;
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<ZPackage>("ServerSyncedPlayerData", RPC_ServerSyncedPlayerData);
            return;
        }
        peer.m_rpc.Register<bool, string>("ClientHandshake", RPC_ClientHandshake);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<List<string>>("AdminList", RPC_AdminList);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Invoke("ServerHandshake");
    }

    // The server answers a client's hello with its handshake; the client then sends its peer info.
    public void RPC_ServerHandshake(ZRpc rpc)
    {
        if (GetPeer(rpc) == null) return;
        rpc.Invoke("ClientHandshake", m_serverPassword.Length > 0, m_uid.ToString());
    }

    // A server that wants a password gets the one typed on the title screen, or else the player is asked for it here.
    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string salt)
    {
        if (!needPassword || FejdStartup.ServerPassword != null) { SendPeerInfo(rpc, FejdStartup.ServerPassword ?? ""); return; }
        m_passwordDialog.gameObject.SetActive(true);
        m_passwordDialog.GetComponentInChildren<GuiInputField>().ActivateInputField();
    }

    void OnPasswordEnter(string password)
    {
        m_passwordDialog.gameObject.SetActive(false);
        if (GetServerRPC() != null) SendPeerInfo(GetServerRPC(), password);
    }

    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(Version.CurrentVersion);
        pkg.Write(Version.c_networkVersion);
        pkg.Write(GetReferencePosition());
        pkg.Write(Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "");
        if (m_isServer) { pkg.Write(m_world != null ? m_world.m_name : ""); pkg.Write(m_world != null ? m_world.m_seed : 0); pkg.Write(m_world != null ? m_world.m_uid : 0L); }
        else pkg.Write(password);
        rpc.Invoke("PeerInfo", pkg);
    }

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        pkg.ReadString();
        uint network = pkg.ReadUInt();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_playerName = pkg.ReadString();
        if (m_isServer && (network != Version.c_networkVersion || pkg.ReadString() != m_serverPassword))
        {
            rpc.Invoke("Error", (int)(network != Version.c_networkVersion ? ConnectionStatus.ErrorVersion : ConnectionStatus.ErrorPassword));
            Disconnect(peer);
            return;
        }
        peer.m_uid = uid;
        if (m_isServer) SendPeerInfo(rpc);
        else
        {
            m_world = new World { m_name = pkg.ReadString(), m_seed = pkg.ReadInt(), m_uid = pkg.ReadLong() };
            new WorldGenerator(m_world);
            m_connectionStatus = ConnectionStatus.Connected;
        }
        m_routedRpc.AddPeer(peer);
        m_zdoMan.AddPeer(peer);
        ZLog.Log("Peer " + uid + " (" + peer.m_playerName + ") joined");
        if (m_isServer) { SendAdminList(); SendPlayerList(); }
    }

    public void RPC_Error(ZRpc rpc, int error)
    {
        ZLog.Log("Server refused the connection: " + (ConnectionStatus)error);
        m_connectionStatus = (ConnectionStatus)error;
        Game.instance?.Logout();
    }

    public void RPC_AdminList(ZRpc rpc, List<string> list) { m_adminList.m_list = list; }

    public void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
            m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_host = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool(), m_position = pkg.ReadVector3() });
    }

    public void SendServerSyncedPlayerData()
    {
        ZRpc rpc = GetServerRPC();
        if (rpc == null || !GetServerPeer().IsReady()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(GetReferencePosition());
        pkg.Write(m_publicReferencePosition);
        pkg.Write(m_characterID);
        rpc.Invoke("ServerSyncedPlayerData", pkg);
    }

    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = data.ReadVector3();
        peer.m_publicRefPos = data.ReadBool();
        peer.m_characterID = data.ReadZDOID();
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        m_zdoMan.m_peers.Remove(peer);
        // The server releases what the departed peer owned; what the world does not keep (its character) goes with it.
        if (m_isServer)
            foreach (ZDO zdo in new List<ZDO>(m_zdoMan.m_objectsByID.Values))
                if (zdo.GetOwner() == peer.m_uid) { if (zdo.Persistent) zdo.SetOwner(0L); else m_zdoMan.DestroyZDO(zdo); }
        peer.Dispose();
        if (m_isServer && peer.IsReady()) SendPlayerList();
    }

    public void SendAdminList()
    {
        m_sentAdminList = string.Join("\n", m_adminList.m_list);
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("AdminList", m_adminList.GetList());
    }

    public void SendPlayerList()
    {
        UpdatePlayerList();
        ZPackage pkg = new ZPackage();
        pkg.Write(m_players.Count);
        foreach (PlayerInfo info in m_players) { pkg.Write(info.m_name); pkg.Write(info.m_host); pkg.Write(info.m_characterID); pkg.Write(info.m_publicPosition); pkg.Write(info.m_position); }
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    void UpdatePlayerList()
    {
        m_players.Clear();
        if (Game.instance != null && Player.m_localPlayer != null)
            m_players.Add(new PlayerInfo { m_name = Game.instance.GetPlayerProfile().GetName(), m_host = UserInfo.GetLocalUser().UserId.ToString(), m_characterID = Player.m_localPlayer.GetZDOID(), m_publicPosition = m_publicReferencePosition, m_position = Player.m_localPlayer.transform.position });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
    }

    public List<PlayerInfo> GetPlayerList() { if (m_isServer) UpdatePlayerList(); return m_players; }
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public int GetPeerConnections() => m_peers.FindAll(p => p.IsReady()).Count;
    public List<string> GetAdminList() => m_adminList.GetList();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || IsAdmin(UserInfo.GetLocalUser().UserId.ToString());
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public bool InPasswordDialog() => m_passwordDialog != null && m_passwordDialog.gameObject.activeSelf;
    public bool InConnectingScreen() => m_connectingDialog != null && m_connectingDialog.gameObject.activeSelf;
    public void SetCharacterID(ZDOID id) => m_characterID = id;

    /// <summary>
    /// The sync argument is ignored in this stub, so SaveWorldThread always runs on the calling
    /// thread; the game instead starts SaveWorldThread on its own thread when sync is false.
    /// </summary>
    public void SaveWorld(bool sync)
    {
        if (!m_isServer || m_world == null) return;
        m_zdoMan.PrepareSave();
        SaveWorldThread();
        if (Menu.instance != null) Menu.instance.m_lastSavedDate = DateTime.Now;
    }

    public void SaveWorldThread()
    {
        FileHelpers.FileSource source = m_world.m_fileSource;
        SaveSystem.BeginSave(source);
        bool ok;
        try { ok = m_zdoMan.SaveChunks(m_world.GetDBPath(source)) && m_world.SaveWorldMetaData(); }
        catch (Exception e) { ZLog.LogError("World save failed: " + e); ok = false; }
        if (ok)
        {
            FileWriter marker = new FileWriter(m_world.GetSaveDirectory(source) + SaveSystem.MainOKFileName(false), FileHelpers.FileHelperType.Binary, source);
            marker.m_binary.Write(SaveSystem.GetSaveNumber() + 1u);
            marker.Finish();
            ok = marker.Status == FileWriter.WriterStatus.Finished;
        }
        SaveSystem.EndSave(ok);
    }
}
