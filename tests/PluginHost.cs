using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseProtection.Plugin;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseProtection.Tests;

/// <summary>
/// Loads the plugin the way the example host does, into a fresh stand-in world, and drives the
/// player through the game's own entry points.
/// </summary>
public abstract class PluginHost : IDisposable
{
    protected const long HostUid = 1L;
    protected const long HostPlayerId = 100L;
    protected readonly List<string> Log = new();
    protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "baseprotection-tests", Guid.NewGuid().ToString("N"));
    protected Player Player = null!;
    /// <summary>The workbench at the origin, which stones need in order to be placed.</summary>
    protected GameObject Workbench = null!;

    protected PluginHost() => Application.logMessageReceived += OnLog;

    private void OnLog(string text, string stack, LogType type) => Log.Add(text);

    internal BaseProtectionPlugin Plugin => BaseProtectionPlugin.Instance;
    protected Piece StonePiece => ZNetScene.instance.GetPrefab(BaseProtectionPlugin.StonePrefabName).GetComponent<Piece>();
    protected List<string> Messages => MessageHud.instance.m_messages;
    protected string LastMessage => Messages.LastOrDefault() ?? "";

    /// <summary>Makes the world (host, or client of server 1), then loads Jotunn and the plugin.</summary>
    protected void Start(bool client = false, Action? beforeLoad = null)
    {
        Player = client ? World.CreateClient(5L, HostUid, 500L) : World.CreateHost(HostUid, HostPlayerId);
        ModCompatibility.ServerModules.Clear();
        if (client) ModCompatibility.ServerModules.Add(BaseProtectionPlugin.ModGuid);
        Paths.ConfigPath = ConfigPath;
        Directory.CreateDirectory(ConfigPath);
        beforeLoad?.Invoke();
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(BaseProtectionPlugin).Assembly);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Workbench = Spawn("piece_workbench", 0f, 0f);
        Frames(1);
    }

    protected static void Frames(int count) => Engine.RunFrames(count);

    /// <summary>Lets the plugin's once-a-second refresh run.</summary>
    protected static void Second() => Engine.RunFrames(11);

    protected void MoveTo(float x, float z) => Player.transform.position = new Vector3(x, 0f, z);

    protected GameObject Place(float x, float z, Piece? piece = null) =>
        Player.PlacePiece(piece ?? StonePiece, new Vector3(x, 0f, z));

    protected static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

    protected void Use(GameObject stone, bool shift = false, bool ctrl = false)
    {
        Input.SetKey(KeyCode.LeftShift, shift);
        Input.SetKey(KeyCode.LeftControl, ctrl);
        Player.Interact(stone, false, false);
        Input.SetKey(KeyCode.LeftShift, false);
        Input.SetKey(KeyCode.LeftControl, false);
    }

    /// <summary>Places stones beside the player and links them in order into a draft.</summary>
    protected GameObject[] Draft(params (float X, float Z)[] points)
    {
        var stones = points.Select(p => { MoveTo(p.X, p.Z); return Place(p.X, p.Z); }).ToArray();
        MoveTo(points[0].X, points[0].Z);
        Use(stones[0]);
        for (int i = 1; i < stones.Length; i++)
        {
            MoveTo(points[i].X, points[i].Z);
            Use(stones[i]);
        }
        return stones;
    }

    /// <summary>A draft finished with Shift+Use beside its last stone.</summary>
    protected GameObject[] Field(params (float X, float Z)[] points)
    {
        var stones = Draft(points);
        Use(stones[^1], shift: true);
        return stones;
    }

    protected static string Group(GameObject stone) => Zdo(stone).GetString("baseprotection_group", "");
    protected static bool Active(GameObject stone) => Zdo(stone).GetInt("baseprotection_active", 1) != 0;

    /// <summary>A placeable piece that needs the workbench, like most of the hammer's pieces.</summary>
    protected static Piece WorkbenchPiece(string name = "wood_wall")
    {
        var prefab = World.Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        prefab.GetComponent<Piece>().m_craftingStation =
            ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab.GetComponent<Piece>();
    }

    protected static GameObject Spawn(string prefab, float x, float z) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);

    protected static int Count(string prefab)
    {
        var found = new List<ZDO>();
        int index = 0;
        ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index);
        return found.Count;
    }

    /// <summary>A package that a peer's connection delivers: a routed call to the host.</summary>
    protected static void FromPeer(ZNetPeer peer, string method, long? claimedSender = null, params object[] args) =>
        FromPeer(peer, ZDOID.None, method, claimedSender, args);

    /// <summary>A routed call to the host, for the object of the target ZDO unless that is None.</summary>
    protected static void FromPeer(ZNetPeer peer, ZDOID target, string method, long? claimedSender, params object[] args)
    {
        var data = new ZRoutedRpc.RoutedRPCData
        {
            m_senderPeerID = claimedSender ?? peer.m_uid,
            m_targetPeerID = ZNet.GetUID(),
            m_targetZDO = target,
            m_methodHash = method.GetStableHashCode(),
            m_parameters = ZRoutedRpc.RoutedRPCData.Pack(args)
        };
        var pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, pkg);
    }

    /// <summary>A snapshot package: protocol, revision and a body of fields.</summary>
    protected static ZPackage Snapshot(long revision, Action<ZPackage> body, int protocol = 1)
    {
        var fields = new ZPackage();
        body(fields);
        var pkg = new ZPackage();
        pkg.Write(protocol);
        pkg.Write(revision);
        pkg.Write(fields.GetArray());
        return pkg;
    }

    /// <summary>The routed calls sent over a connection, by method, with their parameters.</summary>
    protected static List<ZPackage> Sent(ZRpc rpc, string method) => rpc.m_sent.Select(pkg =>
    {
        var data = new ZRoutedRpc.RoutedRPCData();
        data.Deserialize(new ZPackage(pkg.GetArray()));
        return (data.m_methodHash, data.m_parameters);
    }).Where(d => d.m_methodHash == method.GetStableHashCode()).Select(d => new ZPackage(d.m_parameters.GetArray())).ToList();

    protected static List<string> Replies(ZNetPeer peer) =>
        Sent(peer.m_rpc, "BaseProtection.Reply.v1").Select(p => p.ReadString()).ToList();

    public void Dispose()
    {
        Chainloader.Stop();
        Engine.Reset();
        Application.logMessageReceived -= OnLog;
        try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
    }
}
