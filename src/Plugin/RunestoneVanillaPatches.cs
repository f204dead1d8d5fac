/*
 * Vanilla patches that stop stones from being damaged, worn down or removed directly, and send
 * local removal through NetworkCommands.RequestRemove instead. When a stone ZDO is destroyed on
 * the server, its group, creator and active flag are captured before vanilla handles it, and
 * afterwards the group is repaired. While Ctrl is held, the stone placement ghost snaps into
 * alignment with existing stones before the no-build check runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BaseProtection.Core;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin;

[HarmonyPatch(typeof(WearNTear), "RPC_Remove", new[] { typeof(long), typeof(bool) })]
internal static class RunestoneRemovePatch
{
    // RPC_Remove never runs for stones, so they can only be removed through the server request
    // path.
    private static bool Prefix(WearNTear __instance)
    {
        if (StoneAccess.IsStone(__instance))
            return false;
        return true;
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove), new[] { typeof(bool) })]
internal static class RunestoneRemoveRoutingPatch
{
    // Set true when the last stone removal on this thread was not sent, and false when the request
    // was sent.
    [ThreadStatic]
    internal static bool RequestRejected;

    private static bool Prefix(WearNTear __instance)
    {
        if (!StoneAccess.IsStone(__instance))
            return true;
        var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (!StoneAccess.IsStoneZdo(zdo))
        {
            RunestoneInteraction.Notify("Runestone network data is not ready. Try again shortly.");
            RequestRejected = true;
            return false;
        }
        // Vanilla removal is skipped in every case; only the server's answer to the request can
        // remove the stone.
        RequestRejected = !NetworkCommands.RequestRemove(zdo.m_uid);
        return false;
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage", new[] { typeof(long), typeof(HitData) })]
internal static class RunestoneDamagePatch
{
    private static bool Prefix(WearNTear __instance)
    {
        return !StoneAccess.IsStone(__instance);
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage), new[] { typeof(float), typeof(HitData) })]
internal static class RunestoneWearPatch
{
    private static bool Prefix(WearNTear __instance, ref bool __result)
    {
        if (!StoneAccess.IsStone(__instance))
            return true;
        // Reports that no damage was applied, without running vanilla.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
internal static class StoneDestroyedPatch
{
    private sealed class DestroyedStone
    {
        internal string Group = "";
        internal long Owner;
        internal bool WasActive;
    }

    /// <summary>
    /// OnStoneDestroyed runs for every destroyed ZDO on clients and the server. The server then
    /// reads the stone's data before vanilla destroys the ZDO.
    /// </summary>
    private static void Prefix(ZDOMan __instance, ZDOID uid, out DestroyedStone __state)
    {
        __state = null;
        RunestoneInteraction.OnStoneDestroyed(uid);
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        var zdo = __instance.GetZDO(uid);
        if (zdo == null || zdo.GetPrefab() != StoneAccess.StonePrefabHash)
            return;
        string group = zdo.GetString(FieldRegistry.GroupKey, "");
        NetworkCommands.OnStoneDestroying(uid);
        __state = new DestroyedStone
        {
            Group = group,
            Owner = zdo.GetLong(ZDOVars.s_creator, 0L),
            WasActive = zdo.GetInt(FieldRegistry.ActiveKey, 1) != 0
        };
    }

    private static void Postfix(ZDOID uid, DestroyedStone __state)
    {
        if (__state == null)
            return;
        // A stone in no group needs no group repair.
        if (!string.IsNullOrEmpty(__state.Group))
            NetworkCommands.RepairAfterDestroyed(__state.Group, __state.Owner, __state.WasActive);
        NetworkCommands.OnStoneDestroyed(uid);
    }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class StonePlacementAlignment
{
    private static readonly FieldInfo PlacementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");

    private static readonly MethodInfo NoBuildCheck =
        AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation), new[] { typeof(Vector3) });

    private static readonly MethodInfo AlignedNoBuildCheck =
        AccessTools.Method(typeof(StonePlacementAlignment), nameof(CheckNoBuildLocation));

    private static int _cornerSnapFrame = -1;

    /// <summary>
    /// Replaces each call to IsInsideNoBuildLocation. The position is still on the stack, this
    /// pushes the player (argument 0), and CheckNoBuildLocation takes both.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(NoBuildCheck))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AlignedNoBuildCheck);
            }
            else
                yield return instruction;
        }
    }

    /// <summary>
    /// For the local player holding Ctrl with a stone ghost and alignment anchors, it tries a
    /// corner snap within MaxEdge and then a plain snap. It moves the ghost onto the ground at the
    /// snapped point, and in every case returns the no-build result for the final position.
    /// </summary>
    private static bool CheckNoBuildLocation(Vector3 position, Player player)
    {
        if (ReferenceEquals(player, Player.m_localPlayer) &&
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            if (ZoneSystem.instance != null &&
                PlacementGhost.GetValue(player) is GameObject ghost &&
                ghost.name.StartsWith(BaseProtectionPlugin.StonePrefabName, StringComparison.Ordinal) &&
                RunestoneInteraction.TryGetAlignmentAnchors(out var anchor, out var cornerStones))
            {
                var cursor = new Point2(position.x, position.z);
                bool cornerSnap = StoneAlignment.TrySnapCorner(
                    anchor, cornerStones, cursor, BaseProtectionPlugin.Instance.MaxEdge.Value, out var aligned);
                if (cornerSnap || StoneAlignment.TrySnap(anchor, cursor, out aligned))
                {
                    position.x = (float)aligned.X;
                    position.z = (float)aligned.Z;
                    position.y = ZoneSystem.instance.GetGroundHeight(position);
                    ghost.transform.position = position;
                    if (cornerSnap)
                    {
                        // Notifies only when the previous corner snap was neither this frame nor
                        // the last, so continuous snapping shows the message once.
                        if (_cornerSnapFrame != Time.frameCount && _cornerSnapFrame != Time.frameCount - 1)
                            RunestoneInteraction.Notify("Corner snapped");
                        _cornerSnapFrame = Time.frameCount;
                    }
                }
            }
        return Location.IsInsideNoBuildLocation(position);
    }
}
