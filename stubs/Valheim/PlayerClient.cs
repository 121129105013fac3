// Stand-in for a player's game client at the far end of a connection. It prints each message the
// server sends it, answers the server's open-inventory request for a container it owns as the
// game's client does, and sends what it writes to objects it owns as its own ZDO data.
using System;
using UnityEngine;

public sealed class PlayerClient
{
    public readonly long Uid;
    public ZDOID Character = ZDOID.None;
    /// <summary>How objects are named in what the client prints; the prefab name unless the host says otherwise.</summary>
    public static Func<ZDOID, string> Names = id =>
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        GameObject prefab = zdo == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab ? prefab.name : id.ToString();
    };
    readonly ZRpc server;
    long nextMessage;

    /// <summary>Connects to the server's end of this peer's connection.</summary>
    public PlayerClient(long uid, ZRpc server)
    {
        Uid = uid;
        this.server = server;
        server.Remote = Receive;
    }

    void Receive(string method, ZPackage arguments)
    {
        ZPackage package = arguments.ReadPackage();
        if (method == "ZDOData")
        {
            package.ReadInt();
            ZDOID id = package.ReadZDOID();
            ushort ownerRevision = package.ReadUShort();
            package.ReadUInt();
            long owner = package.ReadLong();
            Console.WriteLine("client " + Uid + " <- ZDOData " + Names(id) + " owner=" + owner + " revision=" + ownerRevision);
            return;
        }
        ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
        data.Deserialize(package);
        string name = ZNetView.MethodName(data.m_methodHash);
        Console.WriteLine("client " + Uid + " <- " + name + " from " + data.m_senderPeerID + " for " + Names(data.m_targetZDO));
        if (name == "RPC_RequestOpen") AnswerOpen(data);
    }

    /// <summary>The owner of a free container hands it to the asker, one owner revision on, then says yes.</summary>
    void AnswerOpen(ZRoutedRpc.RoutedRPCData request)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(request.m_targetZDO);
        if (zdo == null || zdo.GetOwner() != Uid) return;
        if (zdo.GetInt(ZDOVars.s_inUse) != 0)
        {
            Route(request.m_senderPeerID, zdo.m_uid, "RPC_OpenResponse", false);
            return;
        }
        ZDO copy = zdo.Clone();
        copy.SetOwner(request.m_senderPeerID);
        Send("ZDOData", ZDOMan.Envelope(copy));
        Route(request.m_senderPeerID, zdo.m_uid, "RPC_OpenResponse", true);
    }

    void Send(string method, params object[] parameters)
    {
        ZPackage package = new ZPackage();
        package.WriteArguments(parameters);
        server.Receive(method, new ZPackage(package.GetArray()));
    }

    /// <summary>The player's character appears at a point, facing yaw degrees.</summary>
    public void Spawn(Vector3 position, float yaw)
    {
        ZDO character = new ZDO(new ZDOID(Uid, 1), "Player".GetStableHashCode()) { Persistent = false, OwnerRevision = 1 };
        character.SetOwnerInternal(Uid);
        character.SetPosition(position);
        character.SetRotation(Quaternion.Euler(0f, yaw, 0f));
        Character = character.m_uid;
        Send("ZDOData", ZDOMan.Envelope(character));
        Send("CharacterID", Character);
        Send("RefPos", position);
    }

    /// <summary>The character stands at a new point; the reference position follows it.</summary>
    public void Move(Vector3 position, float? yaw)
    {
        Place(Character, position, yaw);
        Send("RefPos", position);
    }

    /// <summary>Moves or turns an object this client owns.</summary>
    public void Place(ZDOID id, Vector3 position, float? yaw)
    {
        ZDO copy = ZDOMan.instance.GetZDO(id).Clone();
        copy.InternalSetPosition(position);
        if (yaw.HasValue) copy.SetRotation(Quaternion.Euler(0f, yaw.Value, 0f));
        Send("ZDOData", ZDOMan.Envelope(copy));
    }

    /// <summary>Writes one value to an object this client owns.</summary>
    public void Write(ZDOID id, int key, object value)
    {
        ZDO copy = ZDOMan.instance.GetZDO(id).Clone();
        SetValue(copy, key, value);
        Send("ZDOData", ZDOMan.Envelope(copy));
    }

    /// <summary>Writes a value through the ZDO setter of its type.</summary>
    public static void SetValue(ZDO zdo, int key, object value)
    {
        switch (value)
        {
            case int v: zdo.Set(key, v); break;
            case long v: zdo.Set(key, v); break;
            case float v: zdo.Set(key, v); break;
            case bool v: zdo.Set(key, v); break;
            case Vector3 v: zdo.Set(key, v); break;
            default: zdo.Set(key, (string)value); break;
        }
    }

    /// <summary>A routed RPC from this player, for an object, to a peer (0: everybody).</summary>
    public void Route(long target, ZDOID id, string method, params object[] parameters)
    {
        ZRoutedRpc.RoutedRPCData data = ZRoutedRpc.Message(Uid + ++nextMessage, Uid, target, id, method, parameters);
        ZPackage package = new ZPackage();
        data.Serialize(package);
        Send("RoutedRPC", package);
    }
}
