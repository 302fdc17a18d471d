// Stand-in for Valheim's network layer (ZPackage, ZDO, ZDOMan, ZNetView, ZNet, ZRoutedRpc, ZNetScene) in one process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps a shared world of ZDOs in step between game processes over TCP on the loopback address,
/// and carries RPCs between them by method-name hash. ZNet accepts or opens sockets and swaps a
/// PeerInfo handshake that moves a peer from connecting to connected. Then, each frame, it reads
/// every peer's messages, sends each peer the owned ZDOs whose DataRevision changed since the last
/// send, and sends the ids destroyed since the previous frame. ZPackage writes and reads every
/// message, and both sides must use the same order of calls and types. ZRoutedRpc forwards each
/// call to the peers it targets and runs it here through a handler registered on itself or on a
/// ZNetView. ZNetView ties a GameObject to its ZDO, and ZNetScene builds objects for ZDOs near the
/// local player and removes them when their ZDO is destroyed.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }

    public void Load(byte[] data) { Clear(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(uint v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(double v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(short v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) { Write(p.GetArray()); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), ReadUInt()); }

    // RPC parameters, written and read back by type (ZRpc's serialisation).
    public void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case HitData v: v.Serialize(this); break;
            default: throw new ArgumentException("ZPackage: can't write " + (o == null ? "null" : o.GetType().Name));
        }
    }

    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(HitData)) { var h = new HitData(); h.Deserialize(this); return h; }
        throw new ArgumentException("ZPackage: can't read " + t.Name);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return o.UserID == UserID && o.ID == ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public ObjectType Type;
    public bool Persistent;
    public bool Valid = true;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision;

    public ZDO(ZDOID id, Vector3 pos) { m_uid = id; m_position = pos; }

    public bool IsValid() { return Valid; }
    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int hash) { m_prefab = hash; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 p) { if (p != m_position) { m_position = p; DataRevision++; } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion r) { if (r != m_rotation) { m_rotation = r; DataRevision++; } }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    void Put(int key, object v) { m_values[key] = v; DataRevision++; }
    T Take<T>(int key, T def) { return m_values.TryGetValue(key, out object v) && v is T t ? t : def; }

    public void Set(string name, int v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, float v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, long v) { Put(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Put(name.GetStableHashCode(), v ? 1 : 0); }
    public void Set(string name, string v) { Put(name.GetStableHashCode(), v); }
    public int GetInt(string name, int def = 0) { return Take(name.GetStableHashCode(), def); }
    public float GetFloat(string name, float def = 0f) { return Take(name.GetStableHashCode(), def); }
    public long GetLong(string name, long def = 0L) { return Take(name.GetStableHashCode(), def); }
    public bool GetBool(string name, bool def = false) { return Take(name.GetStableHashCode(), def ? 1 : 0) != 0; }
    public string GetString(string name, string def = "") { return Take(name.GetStableHashCode(), def); }
    public long GetLong(int hash, long def = 0L) { return Take(hash, def); }

    // What crosses to the other peers: the object's header and every value with its type.
    static readonly Type[] s_types = { typeof(int), typeof(float), typeof(long), typeof(string) };

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write((int)Type);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values)
        {
            pkg.Write(kv.Key);
            pkg.Write(Array.IndexOf(s_types, kv.Value.GetType()));
            pkg.WriteObject(kv.Value);
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            m_values[key] = pkg.ReadObject(s_types[pkg.ReadInt()]);
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }
    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }
    public IEnumerable<ZDO> GetAllZDOs() { return m_objectsByID.Values; }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_deadZDOs.Add(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
        zdo.Valid = false;
        m_onZDODestroyed?.Invoke(zdo);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    // ---- sync with the peers: each sends the ZDOs it owns when they change, and those it destroyed ----
    readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    public void SendZDOs(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        int n = 0;
        foreach (var zdo in m_objectsByID.Values)
        {
            if (!zdo.IsOwner() || (peer.m_zdos.TryGetValue(zdo.m_uid, out uint rev) && rev == zdo.DataRevision)) continue;
            peer.m_zdos[zdo.m_uid] = zdo.DataRevision;
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
            n++;
        }
        if (n > 0) peer.Send("ZDOData", n, pkg);
    }

    public void SendDestroyed(List<ZNetPeer> peers)
    {
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        foreach (var id in m_destroySendList) pkg.Write(id);
        foreach (var peer in peers) peer.Send("DestroyZDO", m_destroySendList.Count, pkg);
        m_destroySendList.Clear();
    }

    // ZDOs from a peer: new ones are added (ZNetScene makes their objects), known ones take the owner's values.
    public void RPC_ZDOData(ZPackage msg)
    {
        int n = msg.ReadInt();
        for (var pkg = msg.ReadPackage(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            var zdo = GetZDO(id) ?? new ZDO(id, Vector3.zero);
            if (zdo.IsOwner() || m_deadZDOs.Contains(id)) { new ZDO(id, Vector3.zero).Deserialize(pkg); continue; }
            zdo.Deserialize(pkg);
            m_objectsByID[id] = zdo;
        }
    }

    public void RPC_DestroyZDO(ZPackage msg)
    {
        int n = msg.ReadInt();
        for (var pkg = msg.ReadPackage(); n > 0; n--) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    public void HandleDestroyedZDO(ZDOID id)
    {
        m_deadZDOs.Add(id);
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) return;
        m_objectsByID.Remove(id);
        zdo.Valid = false;
        m_onZDODestroyed?.Invoke(zdo);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    // Collects every ZDO of the prefab; true once the walk is complete.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        // The whole walk happens in one call, which always returns true and sets index to 1, so a
        // second call that passes the same index adds nothing. In the game, each call walks only
        // part of the sectors and returns false until the walk is done.
        if (index == 0)
            foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_server;
    public Action<ZPackage> m_send;   // the transport that carries routed RPCs to this peer
    public ZSocket2 m_socket;
    internal readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();   // each ZDO's revision last sent to it

    // One message on the socket: the method's name, then its arguments.
    public void Send(string method, params object[] args)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (var a in args) pkg.WriteObject(a);
        m_socket?.Send(pkg);
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;
    public static bool m_isServer = true;
    public static string m_worldName = "Midgard";
    public static int m_port;            // the server listens on this port of 127.0.0.1, a client connects to it
    public static string m_serverHost;   // the server a client joins
    System.Net.Sockets.TcpListener m_listener;
    readonly List<ZNetPeer> m_connecting = new List<ZNetPeer>();
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZDOID m_characterID;
    double m_netTime = 2040.0;
    ZDOMan m_zdoMan;
    ZRoutedRpc m_routedRpc;

    void Awake()
    {
        instance = this;
        long uid = (long)(UnityEngine.Random.value * int.MaxValue) + 1;
        if (m_port > 0) uid += (long)System.Diagnostics.Process.GetCurrentProcess().Id << 32;   // two games on one machine: a session id each
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(uid);
        if (m_isServer && m_port > 0)
        {
            m_listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, m_port);
            m_listener.Start();
            Debug.Log("ZNet: hosting on 127.0.0.1:" + m_port);
        }
        else if (!m_isServer && m_serverHost != null) Connect();
    }

    // As the game's loading screen: the world starts once the server has said who it is.
    void Connect()
    {
        var socket = ZSocket2.Connect(m_serverHost, m_port, 20f);
        if (socket == null) { Debug.LogWarning("ZNet: no server at " + m_serverHost + ":" + m_port); return; }
        var server = new ZNetPeer { m_socket = socket };
        m_connecting.Add(server);
        SendPeerInfo(server);
        for (var until = DateTime.UtcNow.AddSeconds(20); server.m_uid == 0L && socket.IsConnected() && DateTime.UtcNow < until;)
        {
            var pkg = socket.Recv();
            if (pkg != null) Handle(server, pkg);
            else System.Threading.Thread.Sleep(10);
        }
    }

    void SendPeerInfo(ZNetPeer peer) { peer.Send("PeerInfo", GetUID(), Game.m_playerName ?? "", m_isServer, m_characterID); }

    void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending()) m_connecting.Add(new ZNetPeer { m_socket = new ZSocket2(m_listener.AcceptTcpClient()) });
        foreach (var peer in m_connecting.ToArray()) Receive(peer);
        foreach (var peer in m_peers.ToArray())
        {
            Receive(peer);
            var zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null) peer.m_refPos = zdo.GetPosition();
        }
        foreach (var peer in m_peers) m_zdoMan.SendZDOs(peer);
        m_zdoMan.SendDestroyed(m_peers);
    }

    void Receive(ZNetPeer peer)
    {
        if (peer.m_socket == null) return;
        bool open = peer.m_socket.IsConnected();
        for (ZPackage pkg; (pkg = peer.m_socket.Recv()) != null;) Handle(peer, pkg);
        if (!open) Disconnect(peer);
    }

    void Handle(ZNetPeer peer, ZPackage pkg)
    {
        switch (pkg.ReadString())
        {
            case "PeerInfo":
                peer.m_uid = pkg.ReadLong();
                peer.m_playerName = pkg.ReadString();
                peer.m_server = pkg.ReadBool();
                peer.m_characterID = pkg.ReadZDOID();
                peer.m_send = p => peer.Send("RoutedRPC", p);
                m_connecting.Remove(peer);
                m_peers.Add(peer);
                if (m_isServer) SendPeerInfo(peer);
                Debug.Log("ZNet: " + (peer.m_server ? "joined the server of " : "a player joined: ") + peer.m_playerName + " (" + peer.m_uid + ")");
                break;
            case "CharacterID": peer.m_characterID = pkg.ReadZDOID(); break;
            case "RoutedRPC": m_routedRpc.RouteRPC(pkg.ReadPackage(), peer.m_uid); break;
            case "ZDOData": m_zdoMan.RPC_ZDOData(pkg); break;
            case "DestroyZDO": m_zdoMan.RPC_DestroyZDO(pkg); break;
        }
    }

    // A peer that left: its player goes, what stays in the world is the server's now.
    void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_connecting.Remove(peer);
        peer.m_socket.Close();
        Debug.Log("ZNet: " + peer.m_playerName + " left");
        foreach (var zdo in new List<ZDO>(m_zdoMan.GetAllZDOs()))
            if (zdo.GetOwner() == peer.m_uid)
            {
                if (zdo.Persistent) zdo.SetOwner(GetUID());
                else m_zdoMan.HandleDestroyedZDO(zdo.m_uid);
            }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
        m_listener?.Stop();
        foreach (var peer in m_peers) peer.m_socket?.Close();
    }

    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public string GetWorldName() { return m_worldName; }
    public DateTime GetTime() { return new DateTime(2040, 1, 1).AddSeconds(m_netTime); }
    public double GetTimeSeconds() { return m_netTime; }
    public void SetNetTime(double t) { m_netTime = t; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.Find(p => p.m_server); }
    public int GetNrOfPlayers() { return GetPlayerList().Count; }
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        foreach (var peer in m_peers) peer.Send("CharacterID", id);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var me = Player.m_localPlayer;
        if (me != null)
            list.Add(new PlayerInfo { m_name = me.GetPlayerName(), m_characterID = m_characterID });
        foreach (var p in m_peers)
            if (!p.m_characterID.IsNone()) list.Add(new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID });
        return list;
    }
}

// Routed RPCs: each call is written to a package and read back by the handler's parameter types.
// A call for this peer (or everybody) is handled here; others go to the peers' transports.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    readonly bool m_server;
    long m_id;

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }
    public void SetUID(long uid) { m_id = uid; }
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        var s = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return s != null ? s.m_uid : 0L;
    }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = f; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(GetServerPeerID(), methodName, parameters); }
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) { InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters); }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode());
        var args = new ZPackage();
        foreach (var o in parameters) args.WriteObject(o);
        pkg.Write(args);
        RouteRPC(pkg, 0L);
    }

    // Entry for packages that arrive from a peer's transport.
    public void RouteRPC(ZPackage pkg, long fromPeer)
    {
        var data = new ZPackage(pkg.GetArray());
        data.ReadLong();
        long target = data.ReadLong();
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_uid == fromPeer || peer.m_send == null) continue;
                if (target == Everybody || target == peer.m_uid || (!m_server && peer.m_server && target != m_id)) peer.m_send(pkg);
            }
        if (target == m_id || target == Everybody) HandleRoutedRPC(new ZPackage(pkg.GetArray()));
    }

    void HandleRoutedRPC(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        ZDOID zdo = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (zdo.IsNone())
        {
            if (m_functions.TryGetValue(hash, out Delegate f)) Call(f, sender, args);
            return;
        }
        var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(zdo)) : null;
        if (view != null) view.HandleRoutedRPC(hash, sender, args);
    }

    public static void Call(Delegate f, long sender, ZPackage args)
    {
        var types = f.GetType().GetGenericArguments();
        var values = new object[types.Length];
        values[0] = sender;
        for (int i = 1; i < types.Length; i++) values[i] = args.ReadObject(types[i]);
        f.DynamicInvoke(values);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    ZDO m_zdo;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            UnityEngine.Object.Destroy(this);
            return;
        }
        var scene = ZNetScene.instance;
        m_zdo = scene != null && scene.m_initZDO != null ? scene.m_initZDO : ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        if (scene != null) scene.m_initZDO = null;
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
        scene?.AddInstance(m_zdo, this);
    }

    void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
        else if (m_zdo != null) { transform.position = m_zdo.GetPosition(); transform.rotation = m_zdo.GetRotation(); }   // another peer's object follows its owner
    }

    void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo); }

    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }

    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = f; }

    // Sent to the owner of the object, as the game does.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(int hash, long sender, ZPackage args)
    {
        if (m_functions.TryGetValue(hash, out Delegate f)) ZRoutedRpc.Call(f, sender, args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public ZDO m_initZDO;
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    // As the game's CreateObjects: a ZDO in the zones around the local player that never had an object here
    // (made without one, as the raven's book) gets its object.
    readonly HashSet<ZDO> m_made = new HashSet<ZDO>();
    void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null || ZDOMan.instance == null) return;
        var at = p.transform.position;
        foreach (var zdo in new List<ZDO>(ZDOMan.instance.GetAllZDOs()))
        {
            var d = zdo.GetPosition() - at;
            if (Mathf.Abs(d.x) < 96f && Mathf.Abs(d.z) < 96f && m_made.Add(zdo)) CreateObject(zdo);
        }
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject g) ? g : null; }
    public void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; m_made.Add(zdo); }
    public void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }
    public ZNetView FindInstance(ZDO zdo) { return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null; }

    public GameObject FindInstance(ZDOID id)
    {
        var view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    // Makes the object for a ZDO that has none here (a ZDO created without its object).
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        m_initZDO = zdo;
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        m_initZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }
}
