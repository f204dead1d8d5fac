using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin;

/// <summary>
/// Hammer repair of a stone. Stone ZDOs are owned by the server and client data for them is
/// dropped, so the repair is asked of the server, which checks it and restores the health.
/// </summary>
internal static class StoneRepairCommands
{
    private const string RepairRpc = "BaseProtection.Repair.v1";
    private const string RepairResultRpc = "BaseProtection.RepairResult.v1";
    private const float RepairReplyTimeout = 15f;
    private static ZRoutedRpc? _registered;
    /// <summary>
    /// Client-side requests still waiting for the server's result, with the time each was sent.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> PendingRepairs = new();

    internal static void TryRegister()
    {
        var rpc = ZRoutedRpc.instance;
        // Handlers are registered once per ZRoutedRpc instance; a new session drops old requests.
        if (rpc == null || ReferenceEquals(rpc, _registered)) return;
        rpc.Register<ZDOID>(RepairRpc, OnRepair);
        rpc.Register<ZDOID, bool, string>(RepairResultRpc, OnRepairResult);
        _registered = rpc;
        PendingRepairs.Clear();
    }

    /// <summary>
    /// On the host, the repair runs directly and a denial is shown. A client sends the request to
    /// the server peer and keeps it pending until the result or the 15 s time-out.
    /// </summary>
    internal static bool RequestRepair(ZDOID stoneId)
    {
        TryRegister();
        var network = ZNet.instance;
        if (_registered == null || network == null) return false;
        if (network.IsServer())
        {
            if (TryRepairStone(ZNet.GetUID(), stoneId, out string denial)) return true;
            RunestoneInteraction.Notify(denial);
            return false;
        }
        var server = network.GetServerPeer();
        if (server == null)
        {
            RunestoneInteraction.Notify("Cannot reach the server to repair this runestone yet.");
            return false;
        }
        if (PendingRepairs.ContainsKey(stoneId)) return false;
        PendingRepairs[stoneId] = Time.time;
        _registered.InvokeRoutedRPC(server.m_uid, RepairRpc, stoneId);
        return true;
    }

    internal static void CheckPending()
    {
        foreach (var entry in PendingRepairs.ToArray())
        {
            if (Time.time - entry.Value < RepairReplyTimeout) continue;
            PendingRepairs.Remove(entry.Key);
            RunestoneInteraction.Notify("No repair reply from the server. Try again shortly.");
        }
    }

    private static void OnRepair(long sender, ZDOID stoneId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            !StoneRoutedPeerContext.Matches(sender)) return;
        bool repaired = TryRepairStone(sender, stoneId, out string denial);
        _registered?.InvokeRoutedRPC(sender, RepairResultRpc, stoneId, repaired, denial);
    }

    private static bool TryRepairStone(long sender, ZDOID stoneId, out string denial)
    {
        if (NetworkCommands.IsServerRemovalPending(stoneId))
        {
            denial = "Runestone removal is already being processed.";
            return false;
        }
        var zdo = ZDOMan.instance?.GetZDO(stoneId);
        if (!StoneAccess.CanServerRepair(zdo, sender, out denial)) return false;
        // The loaded instance gives the maximum health; an unloaded stone uses its prefab's.
        var wear = ZNetScene.instance?.FindInstance(stoneId)?.GetComponent<WearNTear>() ??
            ZNetScene.instance?.GetPrefab(StoneAccess.StonePrefabHash)?.GetComponent<WearNTear>();
        if (wear == null)
        {
            denial = "The runestone is not ready on the server. Try again shortly.";
            return false;
        }
        zdo!.Set(ZDOVars.s_health, wear.m_health);
        return true;
    }

    private static void OnRepairResult(long sender, ZDOID stoneId, bool repaired, string denial)
    {
        // Only the server's answer to a pending request counts.
        if (ZNet.instance?.GetServerPeer()?.m_uid != sender || !PendingRepairs.Remove(stoneId)) return;
        if (!repaired) RunestoneInteraction.Notify(denial);
    }
}

/// <summary>
/// Hammer repair of a damaged stone becomes a server request. A stone at full health is left to
/// the game's answer.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
internal static class StoneRepairRoutingPatch
{
    private static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!StoneAccess.IsStone(__instance)) return true;
        var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (!StoneAccess.IsStoneZdo(zdo) ||
            zdo.GetFloat(ZDOVars.s_health, __instance.m_health) >= __instance.m_health) return true;
        __result = StoneRepairCommands.RequestRepair(zdo.m_uid);
        return false;
    }
}
