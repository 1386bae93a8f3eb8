// Stand-in for the game's network (global namespace, as in the game): peers in one process, ZDOs with
// an owner and int values, ZNetView RPCs queued and delivered on a later frame (after a peer's lag)
// with ZNet.GetUID() set to the receiving peer while its handler runs, and ZPackage, a byte buffer.
// The plug-in's own RPC handlers run only at peers that run the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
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
    public void Write(int v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0L && ID == 0u;
}

public class ZDO
{
    public ZDOID m_uid;
    long owner;
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();
    public uint DataRevision { get; private set; }

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, int value) { ints[hash] = value; DataRevision++; }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) { bytes[name.GetStableHashCode()] = value; DataRevision++; }
    public byte[] GetByteArray(string name) => bytes.TryGetValue(name.GetStableHashCode(), out byte[] v) ? v : null;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    uint nextId;

    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, ++nextId) };
        zdo.SetOwner(owner);
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => zdos.Remove(zdo.m_uid);
    /// <summary>Sends the ZDO to the peer at once; all peers share one process, so it is there already.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName;
    public ZDOID m_characterID;
    /// <summary>The peer runs the plug-in, so the plug-in's RPC handlers run there.</summary>
    public bool m_modded;
    /// <summary>Seconds that every RPC to or from this peer takes.</summary>
    public float m_lag;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer { get; private set; } = true;
    static long actingUid;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    /// <summary>The local peer; Awake makes it.</summary>
    public ZNetPeer m_localPeer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    sealed class Rpc
    {
        public float At;
        public int Frame;
        public long Sender, Target;
        public ZNetView View;
        public string Method;
        public object[] Args;
    }
    readonly List<Rpc> queue = new List<Rpc>();

    void Awake()
    {
        instance = this;
        IsSinglePlayer = true;
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        m_localPeer = new ZNetPeer { m_uid = 1000L, m_playerID = 76561000L, m_playerName = "Local" };
        actingUid = m_localPeer.m_uid;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The peer now acting: the receiving peer while an RPC handler runs, else the local one.</summary>
    public static long GetUID() => actingUid;

    /// <summary>The game opens the local world to other players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenServer() => IsSinglePlayer = false;

    public ZNetPeer AddPeer(string name, bool modded, float lag)
    {
        if (IsSinglePlayer) OpenServer();
        long uid = m_localPeer.m_uid + m_peers.Count + 1;
        var peer = new ZNetPeer { m_uid = uid, m_playerID = 76561000L + uid, m_playerName = name, m_modded = modded, m_lag = lag };
        ZDO character = ZDOMan.instance.CreateNewZDO(uid);
        if (modded) character.Set("SC_OwnerPut".GetStableHashCode(), 1);
        peer.m_characterID = character.m_uid;
        m_peers.Add(peer);
        return peer;
    }

    public ZNetPeer GetPeer(long uid) => uid == m_localPeer.m_uid ? m_localPeer : m_peers.FirstOrDefault(p => p.m_uid == uid);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = m_localPeer.m_playerName, m_characterID = Player.m_localPlayer.m_nview.GetZDO().m_uid });
        list.AddRange(m_peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID }));
        return list;
    }

    internal void Send(ZNetView view, long target, string method, object[] args)
    {
        float lag = (GetPeer(actingUid)?.m_lag ?? 0f) + (GetPeer(target)?.m_lag ?? 0f);
        // A package is copied, as it would cross the network, so each side reads its own.
        object[] copies = args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
        queue.Add(new Rpc { At = Time.time + lag, Frame = Time.frameCount, Sender = actingUid, Target = target, View = view, Method = method, Args = copies });
    }

    /// <summary>Delivers the RPCs whose time has come, in the order sent.</summary>
    void Update()
    {
        foreach (Rpc rpc in queue.Where(r => r.Frame < Time.frameCount && r.At <= Time.time).ToList())
        {
            queue.Remove(rpc);
            ZNetPeer peer = GetPeer(rpc.Target);
            if (peer == null || !rpc.View) continue;
            long previous = actingUid;
            actingUid = rpc.Target;
            try { rpc.View.Deliver(rpc.Sender, rpc.Method, rpc.Args, peer == m_localPeer || peer.m_modded); }
            finally { actingUid = previous; }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO zdo;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    void Awake()
    {
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        zdo = ZDOMan.instance.CreateNewZDO(ZNet.GetUID());
    }

    void OnDestroy() { if (zdo != null) ZDOMan.instance.DestroyZDO(zdo); zdo = null; }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.IsOwner();

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    void Add(string name, Delegate f)
    {
        if (handlers.ContainsKey(name)) throw new ArgumentException("RPC " + name + " is already registered");
        handlers[name] = f;
    }

    /// <summary>Calls the method at the owner of this view's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(zdo.GetOwner(), method, parameters);

    /// <summary>Calls the method at the given peer.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (ZNet.instance == null) throw new InvalidOperationException("No network");
        ZNet.instance.Send(this, targetID, method, parameters);
    }

    internal void Deliver(long sender, string method, object[] args, bool runsPlugin)
    {
        if (!handlers.TryGetValue(method, out Delegate handler)) return;
        // The plug-in's handlers exist only where the plug-in runs.
        if (handler.Method.DeclaringType.Assembly != typeof(ZNetView).Assembly && !runsPlugin) return;
        handler.DynamicInvoke(new object[] { sender }.Concat(args).ToArray());
    }
}
