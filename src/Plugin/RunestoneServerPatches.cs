/*
 * Server-side patches that keep runestone ZDOs owned by the server and block clients from changing
 * or deleting them through raw ZDO traffic. Owner assignments on stones are redirected to the
 * server. After deserialization the server takes ownership again, resets the protection fields of
 * objects a client has just turned into stones, and destroys any stone whose ID carries another
 * peer's UserID. Incoming destroy batches lose their stone IDs, and ZDOData packets are scanned
 * and, if needed, rewritten without removals or updates for protected stones. The ZDOData prefix
 * also records, in thread-static state, which IDs were not stones before the packet, and the
 * Deserialize postfix reads that state before it is restored.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BaseProtection.Plugin;

[HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner), new[] { typeof(long) })]
internal static class RunestoneServerOwnershipPatch
{
    // Any owner assignment on a stone ZDO, including the server's own calls, is rewritten to the
    // server UID. It is skipped while that UID is still 0.
    private static void Prefix(ZDO __instance, ref long uid)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() &&
            StoneAccess.IsStoneZdo(__instance) && ZNet.GetUID() != 0L)
            uid = ZNet.GetUID();
    }
}

[HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), new[] { typeof(ZPackage) })]
internal static class RunestoneDeserializedOwnershipPatch
{
    private static void Postfix(ZDO __instance)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            !StoneAccess.IsStoneZdo(__instance))
            return;
        long serverUid = ZNet.GetUID();
        if (serverUid == 0L)
            return;
        if (__instance.GetOwner() != serverUid)
            __instance.SetOwner(serverUid);
        // A candidate was not a stone before this ZDOData packet but is one now, so a client
        // created or converted it. Its group, order, active, shape and consent fields are reset,
        // so it joins no group and does not count as active.
        if (RunestoneZdoDataPatch.BecameStoneFromClient(__instance.m_uid))
        {
            __instance.Set(FieldRegistry.GroupKey, "");
            __instance.Set(FieldRegistry.OrderKey, -1);
            __instance.Set(FieldRegistry.ActiveKey, 0);
            __instance.Set(FieldRegistry.ShapeKey, "");
            __instance.Set(FieldRegistry.ConsentKey, "");
        }
        // The ZDOID's UserID differs from the peer that sent the data, so the stone is destroyed
        // instead of kept.
        if (RunestoneZdoDataPatch.HasForeignCreatorUid(__instance.m_uid))
        {
            BaseProtectionPlugin.Instance.LogWarning(
                $"Discarding runestone {__instance.m_uid} created with another peer's ZDO ID.");
            ZDOMan.instance?.DestroyZDO(__instance);
        }
    }
}

[HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO", new[] { typeof(long), typeof(ZPackage) })]
internal static class RunestoneDestroyZdoPatch
{
    // Returning false drops the whole batch. Returning true with a replaced pkg makes vanilla
    // process only the IDs that remain.
    private static bool Prefix(ZDOMan __instance, long sender, ref ZPackage pkg)
    {
        var network = ZNet.instance;
        if (network == null || !network.IsServer())
            return true;
        // Stone destruction must travel through RequestRemove. Clear only
        // stone IDs from the batch; unrelated objects stay independent.
        if (StoneRoutedPeerContext.IsServerOrigin(sender))
            return true;
        // A sender that does not match the routed peer, or an empty package, is dropped.
        if (!StoneRoutedPeerContext.Matches(sender) || pkg == null)
            return false;

        var packet = pkg;
        int originalPosition = packet.GetPos();
        try
        {
            if (packet.Size() - originalPosition < 4)
                return false;
            int count = packet.ReadInt();
            // Each ZDOID takes 12 bytes, so the count is capped by the bytes left. For example, 40
            // remaining bytes allow at most 3 IDs.
            if (count < 0 || count > (packet.Size() - packet.GetPos()) / 12)
                return false;
            var allowed = new List<ZDOID>(count);
            bool removedStone = false;
            for (int i = 0; i < count; i++)
            {
                ZDOID id = packet.ReadZDOID();
                if (StoneAccess.IsStoneZdo(__instance.GetZDO(id)))
                    removedStone = true;
                else
                    allowed.Add(id);
            }
            // With no stone in the batch, vanilla gets the original packet untouched.
            if (!removedStone)
                return true;
            // A batch made only of stones is dropped completely.
            if (allowed.Count == 0)
                return false;

            // Rebuilds the batch in the same layout, a count followed by IDs, holding only the
            // non-stone IDs.
            var filtered = new ZPackage();
            filtered.Write(allowed.Count);
            foreach (var id in allowed)
                filtered.Write(id);
            filtered.SetPos(0);
            pkg = filtered;
            return true;
        }
        catch (System.Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                $"Discarded malformed DestroyZDO packet from peer {sender}: {exception.Message}");
            return false;
        }
        finally
        {
            // Rewinds the original package. When pkg was replaced, vanilla reads the filtered copy
            // from position 0 instead.
            packet.SetPos(originalPosition);
        }
    }
}

[HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData", new[] { typeof(ZRpc), typeof(ZPackage) })]
internal static class RunestoneZdoDataPatch
{
    [System.ThreadStatic]
    private static HashSet<ZDOID> _becameStoneCandidates;
    // Snapshot of the candidate set and sender UID from before this receipt, put back by Postfix
    // and Finalizer.
    private readonly struct ReceiveState
    {
        internal readonly HashSet<ZDOID> Candidates;
        internal readonly long PeerUid;
        internal ReceiveState(HashSet<ZDOID> candidates, long peerUid)
        {
            Candidates = candidates;
            PeerUid = peerUid;
        }
    }
    [System.ThreadStatic]
    private static long _sendingPeerUid;

    internal static bool BecameStoneFromClient(ZDOID id)
    {
        return _becameStoneCandidates?.Contains(id) == true;
    }

    // True for a stone just created from client data whose ID was issued under a different UserID
    // than the sending peer's.
    internal static bool HasForeignCreatorUid(ZDOID id)
    {
        return BecameStoneFromClient(id) && _sendingPeerUid != 0L && id.UserID != _sendingPeerUid;
    }

    // Only stones the server currently owns are protected, and the ownership patches keep stone
    // owners set to the server.
    private static bool IsProtected(ZDOMan manager, ZDOID id)
    {
        var zdo = manager.GetZDO(id);
        return StoneAccess.IsStoneZdo(zdo) && zdo.GetOwner() == ZNet.GetUID();
    }

    private static bool Prefix(ZDOMan __instance, ZRpc rpc, ref ZPackage pkg, out ReceiveState __state)
    {
        __state = new ReceiveState(_becameStoneCandidates, _sendingPeerUid);
        // Cleared before anything else, so no earlier packet's candidates or sender leak into this
        // one.
        _becameStoneCandidates = null;
        _sendingPeerUid = 0L;
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return true;
        if (pkg == null)
            return false;
        // If no peer matches, the sender UID stays 0 and HasForeignCreatorUid is false for this
        // packet.
        foreach (var peer in ZNet.instance.GetPeers())
            if (ReferenceEquals(peer.m_rpc, rpc))
            {
                _sendingPeerUid = peer.m_uid;
                break;
            }

        var packet = pkg;
        int originalPosition = packet.GetPos();
        try
        {
            // Scans without copying first. When nothing protected is touched, the original packet
            // passes through unchanged.
            if (!TryScan(__instance, packet, out bool changed, out var candidates))
                return false;
            if (!changed)
            {
                _becameStoneCandidates = candidates;
                return true;
            }

            // Rewinds so the copy reads the removal list again from the start.
            packet.SetPos(originalPosition);
            if (!TryCopyAllowed(__instance, packet, out var filtered))
                return false;
            // Harmony passes this transient packet straight back to vanilla.
            filtered.SetPos(0);
            pkg = filtered;
            _becameStoneCandidates = candidates;
            return true;
        }
        catch (System.Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Discarded malformed ZDOData packet: " + exception.Message);
            return false;
        }
        finally
        {
            packet.SetPos(originalPosition);
        }
    }

    private static void Postfix(ReceiveState __state)
    {
        Restore(__state);
    }

    private static System.Exception Finalizer(System.Exception __exception, ReceiveState __state)
    {
        Restore(__state);
        return __exception;
    }

    private static void Restore(ReceiveState state)
    {
        _becameStoneCandidates = state.Candidates;
        _sendingPeerUid = state.PeerUid;
    }

    // Checks the packet layout: a removal count and IDs, then records of ID, ushort, uint, long,
    // Vector3, byte length and data, ending with a None ID that must be the last thing in the
    // packet. changed is set if any removal or record names a protected stone.
    private static bool TryScan(ZDOMan manager, ZPackage packet, out bool changed, out HashSet<ZDOID> candidates)
    {
        changed = false;
        candidates = new HashSet<ZDOID>();
        if (packet.Size() - packet.GetPos() < 4)
            return false;
        int removalCount = packet.ReadInt();
        if (removalCount < 0 || removalCount > (packet.Size() - packet.GetPos()) / 12)
            return false;
        for (int i = 0; i < removalCount; i++)
            if (IsProtected(manager, packet.ReadZDOID()))
                changed = true;
        while (true)
        {
            if (packet.Size() - packet.GetPos() < 12)
                return false;
            var id = packet.ReadZDOID();
            if (id.IsNone())
                return packet.GetPos() == packet.Size();
            // Every ID that is not a stone before this packet, including IDs the server does not
            // know, becomes a candidate for the Deserialize postfix.
            if (!StoneAccess.IsStoneZdo(manager.GetZDO(id)))
                candidates.Add(id);
            // The fixed part of a record is 2+4+8+12+4 = 30 bytes, before its variable-length
            // data.
            if (packet.Size() - packet.GetPos() < 30)
                return false;
            packet.ReadUShort();
            packet.ReadUInt();
            packet.ReadLong();
            packet.ReadVector3();
            int length = packet.ReadInt();
            if (length < 0 || length > packet.Size() - packet.GetPos())
                return false;
            packet.SetPos(packet.GetPos() + length);
            if (IsProtected(manager, id))
                changed = true;
        }
    }

    // Copies the packet in the same layout, leaving out removals and records for protected stones.
    // It relies on TryScan having already checked the structure.
    private static bool TryCopyAllowed(ZDOMan manager, ZPackage packet, out ZPackage filtered)
    {
        filtered = new ZPackage();
        int removalCount = packet.ReadInt();
        var allowedRemovals = new List<ZDOID>(removalCount);
        for (int i = 0; i < removalCount; i++)
        {
            var id = packet.ReadZDOID();
            if (!IsProtected(manager, id))
                allowedRemovals.Add(id);
        }
        filtered.Write(allowedRemovals.Count);
        foreach (var id in allowedRemovals)
            filtered.Write(id);
        while (true)
        {
            var id = packet.ReadZDOID();
            if (id.IsNone())
            {
                filtered.Write(id);
                return true;
            }
            ushort owner = packet.ReadUShort();
            uint revision = packet.ReadUInt();
            long timeCreated = packet.ReadLong();
            var position = packet.ReadVector3();
            int length = packet.ReadInt();
            if (length < 0 || length > packet.Size() - packet.GetPos())
                return false;
            var data = packet.ReadByteArray(length);
            // A short read means the data ran out, so the packet is rejected rather than copied
            // with a wrong size.
            if (data.Length != length)
                return false;
            // A protected stone's record is dropped, so the server keeps its own copy of that
            // stone's state.
            if (!IsProtected(manager, id))
            {
                filtered.Write(id);
                filtered.Write(owner);
                filtered.Write(revision);
                filtered.Write(timeCreated);
                filtered.Write(position);
                filtered.Write(data);
            }
        }
    }
}
