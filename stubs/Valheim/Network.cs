// Stand-in for the game's network layer (assembly_valheim): ZDOs and their manager, peers, RPCs,
// routed RPCs and the scene that creates instances in players' active areas. Only the members
// that the add-on, the fork stand-in and the example host call, doing the game's work in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Steamworks;
using UnityEngine;

/// <summary>
/// Holds server objects as ZDO records in ZDOMan and moves them, along with RPC calls, between the
/// server and its peers as ZPackage bytes through ZRpc, whose Remote delegate carries each call to
/// the other end. ZNet registers each peer's handlers and drives ZDOMan's once-a-second ownership
/// pass. ZRoutedRpc either forwards a routed call or handles it. A handled call reaches the
/// ZNetView that ZNetScene keeps for the target object while that object lies in a ready peer's
/// 3x3-zone area.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // This is FNV-1a, not the game's own string hash. Hashes made by this stub therefore
        // differ from the game's for the same name and cannot be matched against hashes taken from
        // game data.
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return (int)hash;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZoneSystem
{
    public const float ZoneSize = 64f;

    /// <summary>Zones are 64 m squares centred on multiples of 64.</summary>
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2) / ZoneSize));
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }
    public void Write(ZPackage package) { byte[] data = package.GetArray(); writer.Write(data.Length); writer.Write(data); }
    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public ushort ReadUShort() => reader.ReadUInt16();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(reader.ReadBytes(reader.ReadInt32()));

    /// <summary>Writes RPC arguments by their runtime type.</summary>
    public void WriteArguments(object[] parameters)
    {
        foreach (object value in parameters)
        {
            switch (value)
            {
                case int v: Write(v); break;
                case long v: Write(v); break;
                case float v: Write(v); break;
                case bool v: Write(v); break;
                case string v: Write(v); break;
                case ZDOID v: Write(v); break;
                case Vector3 v: Write(v); break;
                case ZPackage v: Write(v); break;
                default: throw new ArgumentException("Unsupported RPC argument " + value);
            }
        }
    }

    /// <summary>Reads one RPC argument of the type a handler declares.</summary>
    public object ReadArgument(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter " + type);
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTarget".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_hooked = "hooked".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();

    static readonly Dictionary<string, int> byName = new Dictionary<string, int>();

    /// <summary>The hash of a key as scenarios name it ("tamed" or "s_tamed").</summary>
    public static int Key(string name)
    {
        if (byName.Count == 0)
            foreach (FieldInfo field in typeof(ZDOVars).GetFields(BindingFlags.Public | BindingFlags.Static))
                byName[field.Name] = (int)field.GetValue(null);
        return byName.TryGetValue(name, out int hash) ? hash : name.GetStableHashCode();
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, SyncTransform, Portal }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    public ushort OwnerRevision;
    public uint DataRevision;
    public bool Persistent = true;
    long owner;
    int prefab;
    bool valid = true;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID id, int prefab = 0) { m_uid = id; this.prefab = prefab; }

    public bool IsValid() => valid;
    internal void Invalidate() => valid = false;
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;

    /// <summary>A new owner takes the next owner revision.</summary>
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        OwnerRevision++;
        SetOwnerInternal(uid);
    }

    public void SetOwnerInternal(long uid) => owner = uid;

    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;
    public void SetPosition(Vector3 value) => InternalSetPosition(value);

    public void InternalSetPosition(Vector3 value)
    {
        if (position.Equals(value)) return;
        position = value;
        DataRevision++;
    }

    public void SetRotation(Quaternion value)
    {
        if (rotation.Equals(value)) return;
        rotation = value;
        DataRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void Set(int hash, float value) { floats[hash] = value; DataRevision++; }
    public void Set(int hash, int value) { ints[hash] = value; DataRevision++; }
    public void Set(int hash, long value) { longs[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) { ints[hash] = value ? 1 : 0; DataRevision++; }
    public void Set(int hash, string value) { strings[hash] = value; DataRevision++; }
    public void Set(int hash, Vector3 value) { vectors[hash] = value; DataRevision++; }

    /// <summary>The object's data as it travels in ZDOData; position, owner and revisions travel outside it.</summary>
    public void Serialize(ZPackage package)
    {
        package.Write(prefab);
        package.Write(Persistent);
        package.Write(rotation);
        package.Write(floats.Count);
        foreach (var pair in floats) { package.Write(pair.Key); package.Write(pair.Value); }
        package.Write(ints.Count);
        foreach (var pair in ints) { package.Write(pair.Key); package.Write(pair.Value); }
        package.Write(longs.Count);
        foreach (var pair in longs) { package.Write(pair.Key); package.Write(pair.Value); }
        package.Write(strings.Count);
        foreach (var pair in strings) { package.Write(pair.Key); package.Write(pair.Value); }
        package.Write(vectors.Count);
        foreach (var pair in vectors) { package.Write(pair.Key); package.Write(pair.Value); }
        package.Write(connections.Count);
        foreach (var pair in connections) { package.Write((int)pair.Key); package.Write(pair.Value); }
    }

    public void Deserialize(ZPackage package)
    {
        prefab = package.ReadInt();
        Persistent = package.ReadBool();
        rotation = package.ReadQuaternion();
        floats.Clear(); ints.Clear(); longs.Clear(); strings.Clear(); vectors.Clear(); connections.Clear();
        for (int i = package.ReadInt(); i > 0; i--) floats[package.ReadInt()] = package.ReadSingle();
        for (int i = package.ReadInt(); i > 0; i--) ints[package.ReadInt()] = package.ReadInt();
        for (int i = package.ReadInt(); i > 0; i--) longs[package.ReadInt()] = package.ReadLong();
        for (int i = package.ReadInt(); i > 0; i--) strings[package.ReadInt()] = package.ReadString();
        for (int i = package.ReadInt(); i > 0; i--) vectors[package.ReadInt()] = package.ReadVector3();
        for (int i = package.ReadInt(); i > 0; i--) connections[(ZDOExtraData.ConnectionType)package.ReadInt()] = package.ReadZDOID();
    }

    /// <summary>A copy with the same id, owner, revisions and data, as a client holds it.</summary>
    public ZDO Clone()
    {
        ZDO copy = new ZDO(m_uid) { OwnerRevision = OwnerRevision, DataRevision = DataRevision, owner = owner, position = position };
        ZPackage body = new ZPackage();
        Serialize(body);
        copy.Deserialize(new ZPackage(body.GetArray()));
        return copy;
    }
}

/// <summary>The server's objects. Once a second each peer (and the server) releases and claims the objects near it.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    static long sessionID;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    uint nextId;
    float releaseTimer;

    public ZDOMan(long session)
    {
        instance = this;
        sessionID = session;
    }

    public static long GetSessionID() => sessionID;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public List<ZDO> GetAllZDOs() => new List<ZDO>(objects.Values);

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(sessionID, ++nextId), prefab);
        zdo.InternalSetPosition(position);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (objects.Remove(zdo.m_uid)) zdo.Invalidate();
    }

    /// <summary>Persistent objects in the active area (3x3 zones) around a point.</summary>
    public List<ZDO> GetZDOsInArea(Vector3 center)
    {
        Vector2i zone = ZoneSystem.GetZone(center);
        List<ZDO> found = new List<ZDO>();
        foreach (ZDO zdo in objects.Values)
            if (ZNetScene.InActiveArea(zdo.GetPosition(), zone)) found.Add(zdo);
        return found;
    }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);

    /// <summary>A gone peer's character and other non-persistent objects go with it.</summary>
    internal void RemovePeer(ZNetPeer peer)
    {
        foreach (ZDO zdo in GetAllZDOs())
            if (!zdo.Persistent && zdo.GetOwner() == peer.m_uid) DestroyZDO(zdo);
    }

    /// <summary>Sends the object to a peer now, ahead of the usual replication.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(peerID);
        ZDO zdo = GetZDO(id);
        if (peer != null && zdo != null) peer.m_rpc.Invoke("ZDOData", Envelope(zdo));
    }

    /// <summary>The ZDOData layout that RPC_ZDOData reads.</summary>
    public static ZPackage Envelope(ZDO zdo)
    {
        ZPackage body = new ZPackage();
        zdo.Serialize(body);
        ZPackage package = new ZPackage();
        package.Write(0);
        package.Write(zdo.m_uid);
        package.Write(zdo.OwnerRevision);
        package.Write(zdo.DataRevision);
        package.Write(zdo.GetOwner());
        package.Write(zdo.GetPosition());
        package.Write(body);
        package.Write(ZDOID.None);
        return package;
    }

    /// <summary>
    /// Applies objects a peer sends: a newer owner revision takes the owner, newer data takes the
    /// position and then the body.
    /// </summary>
    void RPC_ZDOData(ZRpc rpc, ZPackage package)
    {
        int invalid = package.ReadInt();
        List<ZDOID> removed = new List<ZDOID>();
        for (int i = 0; i < invalid; i++) removed.Add(package.ReadZDOID());
        for (;;)
        {
            ZDOID id = package.ReadZDOID();
            if (id.IsNone()) break;
            ushort ownerRevision = package.ReadUShort();
            uint dataRevision = package.ReadUInt();
            long owner = package.ReadLong();
            Vector3 position = package.ReadVector3();
            ZPackage body = package.ReadPackage();
            ZDO zdo = GetZDO(id);
            bool created = zdo == null;
            if (created)
            {
                zdo = new ZDO(id);
                objects.Add(id, zdo);
            }
            if (created || ownerRevision > zdo.OwnerRevision)
            {
                zdo.OwnerRevision = ownerRevision;
                zdo.SetOwnerInternal(owner);
            }
            if (!created && dataRevision <= zdo.DataRevision) continue;
            zdo.InternalSetPosition(position);
            zdo.Deserialize(body);
            zdo.DataRevision = dataRevision;
        }
        foreach (ZDOID id in removed)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null) DestroyZDO(zdo);
        }
    }

    /// <summary>The game's own rule: a peer claims unowned objects near it and those whose owner is gone.</summary>
    void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (ZDO zdo in GetZDOsInArea(refPosition))
        {
            // This pass only claims objects. The game's pass also sets a peer's persistent objects
            // back to no owner once they leave that peer's active area, so in this stub an owner
            // keeps an object after moving away from it.
            if (!zdo.Persistent) continue;
            if (!zdo.HasOwner() || !ZNet.instance.IsConnected(zdo.GetOwner())) zdo.SetOwner(uid);
        }
    }

    internal void Update(float seconds)
    {
        releaseTimer += seconds;
        if (releaseTimer < 1f) return;
        releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), sessionID);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
            if (peer.IsReady()) ReleaseNearbyZDOS(peer.GetRefPos(), peer.m_uid);
    }
}

public interface ISocket
{
    bool IsConnected();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    void Close();
}

public sealed class ZSteamSocket : ISocket
{
    HSteamNetConnection m_con;
    public ZSteamSocket(HSteamNetConnection connection) { m_con = connection; }
    public bool IsConnected() => m_con != HSteamNetConnection.Invalid;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        SteamNetConnectionRealTimeStatus_t status = default;
        SteamNetConnectionRealTimeLaneStatus_t lanes = default;
        ping = SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(m_con, ref status, 0, ref lanes) == EResult.k_EResultOK ? status.m_nPing : 0;
        // Quality is fixed at 1 and traffic at 0 here, while the game's socket reports the
        // measured quality and bytes per second from this same status.
        localQuality = remoteQuality = 1f;
        outByteSec = inByteSec = 0f;
    }

    public void Close()
    {
        SteamGameServerNetworkingSockets.CloseConnection(m_con);
        m_con = HSteamNetConnection.Invalid;
    }
}

/// <summary>One end of a peer connection: named handlers here, and Remote, the wire to the other end.</summary>
public sealed class ZRpc
{
    readonly ISocket socket;
    readonly Dictionary<int, Action<ZRpc, ZPackage>> handlers = new Dictionary<int, Action<ZRpc, ZPackage>>();
    /// <summary>The other end: receives each invoked method with its arguments.</summary>
    public Action<string, ZPackage> Remote;

    public ZRpc(ISocket socket) { this.socket = socket; }
    public bool IsConnected() => socket.IsConnected();

    public void Register<T>(string method, Action<ZRpc, T> handler) =>
        handlers[method.GetStableHashCode()] = (rpc, package) => handler(rpc, (T)package.ReadArgument(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected() || Remote == null) return;
        ZPackage package = new ZPackage();
        package.WriteArguments(parameters);
        Remote(method, new ZPackage(package.GetArray()));
    }

    /// <summary>A message from the other end.</summary>
    public void Receive(string method, ZPackage package)
    {
        if (handlers.TryGetValue(method.GetStableHashCode(), out var handler)) handler(this, package);
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public Vector3 m_refPos;
    public ZNetPeer(ISocket socket, ZRpc rpc, long uid) { m_socket = socket; m_rpc = rpc; m_uid = uid; }
    public bool IsReady() => m_rpc != null && m_rpc.IsConnected();
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>The dedicated server's network: peers, their handlers, and the once-a-second object release.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_sessionID = 1000L;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    void Awake()
    {
        instance = this;
        new ZDOMan(m_sessionID);
        new ZRoutedRpc();
    }

    void Update() => ZDOMan.instance.Update(Time.deltaTime);

    /// <summary>
    /// Both are always true here. In the game they depend on how the instance was started, and a
    /// client returns false.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => true;
    public List<ZNetPeer> GetPeers() => peers;
    public Vector3 GetReferencePosition() => Vector3.zero;
    public ZNetPeer GetPeer(long uid) => peers.Find(peer => peer.m_uid == uid);
    public bool IsConnected(long uid) => uid == m_sessionID || GetPeer(uid) != null;

    public void AddPeer(ZNetPeer peer)
    {
        peers.Add(peer);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, position) => peer.m_refPos = position);
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        peer.m_socket.Close();
        ZDOMan.instance.RemovePeer(peer);
    }

    void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = peers.Find(item => item.m_rpc == rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    public void Shutdown()
    {
        foreach (ZNetPeer peer in peers.ToArray()) Disconnect(peer);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    long nextMessage;

    public sealed class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage package)
        {
            package.Write(m_msgID);
            package.Write(m_senderPeerID);
            package.Write(m_targetPeerID);
            package.Write(m_targetZDO);
            package.Write(m_methodHash);
            package.Write(m_parameters);
        }

        public void Deserialize(ZPackage package)
        {
            m_msgID = package.ReadLong();
            m_senderPeerID = package.ReadLong();
            m_targetPeerID = package.ReadLong();
            m_targetZDO = package.ReadZDOID();
            m_methodHash = package.ReadInt();
            m_parameters = package.ReadPackage();
        }
    }

    public ZRoutedRpc() { instance = this; }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string method, params object[] parameters) =>
        Receive(Message(ZDOMan.GetSessionID() + ++nextMessage, ZDOMan.GetSessionID(), targetPeerID, targetZDO, method, parameters));

    internal static RoutedRPCData Message(long id, long sender, long target, ZDOID zdo, string method, object[] parameters)
    {
        ZNetView.Remember(method);
        ZPackage arguments = new ZPackage();
        arguments.WriteArguments(parameters);
        return new RoutedRPCData
        {
            m_msgID = id,
            m_senderPeerID = sender,
            m_targetPeerID = target,
            m_targetZDO = zdo,
            m_methodHash = method.GetStableHashCode(),
            m_parameters = new ZPackage(arguments.GetArray())
        };
    }

    void RPC_RoutedRPC(ZRpc rpc, ZPackage package)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(package);
        Receive(data);
    }

    /// <summary>For another peer (or everybody) the server routes it on; for itself or everybody it handles it.</summary>
    void Receive(RoutedRPCData data)
    {
        long self = ZDOMan.GetSessionID();
        if (data.m_targetPeerID != self) RouteRPC(data);
        if (data.m_targetPeerID == self || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    void RouteRPC(RoutedRPCData rpcData)
    {
        ZPackage package = new ZPackage();
        rpcData.Serialize(package);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
        {
            bool target = rpcData.m_targetPeerID == Everybody ? peer.m_uid != rpcData.m_senderPeerID : peer.m_uid == rpcData.m_targetPeerID;
            if (target && peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", package);
        }
    }

    void HandleRoutedRPC(RoutedRPCData rpcData)
    {
        // A call with no target object finds no ZDO and is dropped here. The game instead runs a
        // global handler registered on ZRoutedRpc itself.
        ZDO zdo = ZDOMan.instance.GetZDO(rpcData.m_targetZDO);
        ZNetView view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
        if (view) view.HandleRoutedRPC(rpcData);
    }
}

/// <summary>The network identity of an instance: its ZDO and the RPC handlers its components register.</summary>
public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    ZDO m_zdo;
    readonly Dictionary<int, (string Name, Delegate Handler)> handlers = new Dictionary<int, (string, Delegate)>();
    static readonly Dictionary<int, string> names = new Dictionary<int, string>();

    public ZDO GetZDO() => m_zdo;
    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ResetZDO() => m_zdo = null;
    void OnDestroy() => ZNetScene.instance?.RemoveInstance(this);

    /// <summary>A method name for a routed hash, where any view registered it.</summary>
    public static string MethodName(int hash) => names.TryGetValue(hash, out string name) ? name : hash.ToString();

    public void Register(string name, Action<long> handler) => Add(name, handler);
    public void Register<T>(string name, Action<long, T> handler) => Add(name, handler);
    public void Register<T, U>(string name, Action<long, T, U> handler) => Add(name, handler);

    void Add(string name, Delegate handler)
    {
        handlers[name.GetStableHashCode()] = (name, handler);
        Remember(name);
    }

    internal static void Remember(string method) => names[method.GetStableHashCode()] = method;

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (!handlers.TryGetValue(data.m_methodHash, out var entry)) return;
        ParameterInfo[] parameters = entry.Handler.Method.GetParameters();
        object[] arguments = new object[parameters.Length];
        arguments[0] = data.m_senderPeerID;
        ZPackage package = new ZPackage(data.m_parameters.GetArray());
        for (int i = 1; i < parameters.Length; i++) arguments[i] = package.ReadArgument(parameters[i].ParameterType);
        // Every handled call is logged to standard output, which the game does not do at this
        // step.
        Console.WriteLine("server runs " + entry.Name + " from " + data.m_senderPeerID + " on " + name);
        try { entry.Handler.DynamicInvoke(arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }
}

/// <summary>
/// Creates an instance for each object in any peer's active area (3x3 zones) and destroys the
/// others; instances follow their ZDO's position and rotation.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (string name in Prefabs.Names) prefabs[name.GetStableHashCode()] = Prefabs.Build(name);
    }

    public GameObject GetPrefab(int hash) => prefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    public int NrOfInstances() => instances.Count;

    public static bool InActiveArea(Vector3 point, Vector2i refCenterZone)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        return Math.Abs(zone.x - refCenterZone.x) <= 1 && Math.Abs(zone.y - refCenterZone.y) <= 1;
    }

    /// <summary>An area is ready once its zone is loaded, that is inside some peer's active area.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && InActiveArea(point, ZoneSystem.GetZone(peer.GetRefPos()))) return true;
        return false;
    }

    void Update()
    {
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (instances.ContainsKey(zdo) || !IsAreaReady(zdo.GetPosition())) continue;
            CreateObject(zdo);
        }
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(instances))
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (zdo.IsValid() && IsAreaReady(zdo.GetPosition()))
            {
                view.transform.position = zdo.GetPosition();
                view.transform.rotation = zdo.GetRotation();
                continue;
            }
            instances.Remove(zdo);
            view.ResetZDO();
            Destroy(view.gameObject);
        }
    }

    void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return;
        GameObject created = Prefabs.Build(prefab.name);
        created.transform.position = zdo.GetPosition();
        created.transform.rotation = zdo.GetRotation();
        ZNetView view = created.GetComponent<ZNetView>();
        view.SetZDO(zdo);
        instances[zdo] = view;
        Engine.Start(created);
        AddInstance(zdo, view);
    }

    void AddInstance(ZDO zdo, ZNetView nview) => instances[zdo] = nview;

    internal void RemoveInstance(ZNetView view)
    {
        foreach (var pair in instances)
            if (ReferenceEquals(pair.Value, view)) { instances.Remove(pair.Key); return; }
    }
}

/// <summary>The server console: registered commands and the lines it shows.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public sealed class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false)
        {
            // isCheat, isNetwork, onlyServer and isSecret are ignored, so every registered command
            // runs and none is hidden. In the game these flags restrict or hide commands.
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    /// <summary>
    /// The line is printed to standard output, whereas the game appends it to its console window.
    /// </summary>
    public void AddString(string text) => Console.WriteLine("console: " + text);

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
            command.action(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
        else AddString("Unknown command " + words[0]);
    }
}
