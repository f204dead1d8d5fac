// Stand-in for the game's networking: ZPackage serialisation, ZDOIDs, peers and their ZRpc
// connections, ZNet and the routed RPC layer. A connection keeps what is sent over it so the
// host (a test or a run) can read it; nothing leaves the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());
    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case ZPackage v: Write(v); break;
            // HitData goes over the wire as its single damage float, and ReadObject rebuilds only
            // that field; the game's HitData carries many more fields.
            case HitData v: Write(v.m_damage); break;
            default: throw new ArgumentException("Cannot serialise " + value?.GetType());
        }
    }

    internal object ReadObject(Type type) =>
        type == typeof(int) ? ReadInt() : type == typeof(long) ? ReadLong() : type == typeof(float) ? ReadSingle()
        : type == typeof(double) ? ReadDouble() : type == typeof(bool) ? ReadBool() : type == typeof(string) ? ReadString()
        : type == typeof(ZDOID) ? ReadZDOID() : type == typeof(Vector3) ? ReadVector3()
        : type == typeof(ZPackage) ? (object)ReadPackage()
        : type == typeof(HitData) ? new HitData { m_damage = ReadSingle() } : throw new ArgumentException("Cannot read " + type);
}

/// <summary>One connection. Packages sent over it are kept for the other side to read.</summary>
public class ZRpc
{
    public readonly List<ZPackage> m_sent = new List<ZPackage>();
    public void Send(ZPackage pkg) => m_sent.Add(pkg);
}

public interface ISocket
{
    string GetHostName();
}

public sealed class ZSocket : ISocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc = new ZRpc();
    public ISocket m_socket;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly HashSet<string> m_adminList = new HashSet<string>();

    /// <summary>The host's part: starts this process's network, as server or client, on the main object.</summary>
    public static ZNet Create(GameObject main, bool isServer, long uid)
    {
        instance = main.AddComponent<ZNet>();
        instance.m_isServer = isServer;
        s_uid = uid;
        return instance;
    }

    private void Update() => ZDOMan.instance?.Update(Time.deltaTime);

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool m_localPlayerIsAdmin;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localPlayerIsAdmin;

    /// <summary>
    /// The host's part: connects a peer. On a server the peer gets a character ZDO that it owns,
    /// carrying its player ID at the given position; on a client the first peer is the server.
    /// </summary>
    public ZNetPeer Connect(long uid, long playerId = 0L, Vector3 position = default, string hostName = "")
    {
        var peer = new ZNetPeer { m_uid = uid, m_socket = new ZSocket(hostName) };
        if (playerId != 0L && ZDOMan.instance != null)
        {
            var character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), position, "Player".GetStableHashCode());
            character.m_owner = uid;
            character.Set(ZDOVars.s_playerID, playerId);
            peer.m_characterID = character.m_uid;
        }
        m_peers.Add(peer);
        return peer;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, (Delegate Method, Type[] Parameters)> m_functions = new Dictionary<int, (Delegate, Type[])>();
    private long m_rpcMsgID = 1L;

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => Add(m_functions, name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(m_functions, name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(m_functions, name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(m_functions, name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(m_functions, name, f);

    internal static void Add(Dictionary<int, (Delegate Method, Type[] Parameters)> functions, string name, Delegate f) =>
        functions[name.GetStableHashCode()] = (f, f.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>A call to a peer; with a target ZDO it goes to that object's ZNetView.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_rpcMsgID++,
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_parameters = RoutedRPCData.Pack(parameters)
        };
        var network = ZNet.instance;
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) Handle(data);
        if (targetPeerID == ZNet.GetUID()) return;
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (var peer in network.GetPeers())
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID || !network.IsServer())
                peer.m_rpc.Send(new ZPackage(pkg.GetArray()));
    }

    /// <summary>A routed package arriving over a peer's connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == ZNet.GetUID()) Handle(data);
    }

    private void Handle(RoutedRPCData data)
    {
        var functions = data.m_targetZDO.IsNone() ? m_functions
            : ZNetScene.instance?.FindInstance(data.m_targetZDO)?.GetComponent<ZNetView>()?.m_functions;
        if (functions == null || !functions.TryGetValue(data.m_methodHash, out var function)) return;
        var args = new object[function.Parameters.Length + 1];
        args[0] = data.m_senderPeerID;
        var parameters = new ZPackage(data.m_parameters.GetArray());
        for (int i = 0; i < function.Parameters.Length; i++) args[i + 1] = parameters.ReadObject(function.Parameters[i]);
        function.Method.DynamicInvoke(args);
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public static ZPackage Pack(params object[] parameters)
        {
            var pkg = new ZPackage();
            foreach (var parameter in parameters) pkg.WriteObject(parameter);
            return pkg;
        }

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same text always gives the same hash.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in text) hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }
    }
}
