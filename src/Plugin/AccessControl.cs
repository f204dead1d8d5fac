/*
 * Decides who may edit, remove or repair a runestone, on the local client and on the server. A
 * stone is recognised by its RunestoneInteraction component and by the prefab hash stored on its
 * ZDO. Local checks compare the creator stored on the ZDO with the local player ID, or accept an
 * admin or host. Server checks first resolve the real requester through StoneRoutedPeerContext,
 * which a Harmony patch on routed RPC receipt fills with the peer the packet arrived from, so a
 * sender ID that does not match its connection is refused. Each server check fills a denial string
 * with a message for the player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin;

internal static class StoneAccess
{
    /// <summary>
    /// Computed once from the configured prefab name, and every ZDO check compares against this
    /// hash.
    /// </summary>
    internal static readonly int StonePrefabHash =
        BaseProtectionPlugin.StonePrefabName.GetStableHashCode();

    internal static bool IsStoneZdo(ZDO zdo)
    {
        return zdo != null && zdo.GetPrefab() == StonePrefabHash;
    }

    internal static bool IsStone(Component component)
    {
        // This looks only for the component, so it can be true before the network object exists,
        // which is why GetStoneZdo also checks the ZDO.
        return component != null && component.GetComponent<RunestoneInteraction>() != null;
    }

    private static ZDO GetStoneZdo(Component component)
    {
        if (!IsStone(component))
            return null;
        var zdo = component.GetComponent<ZNetView>()?.GetZDO();
        // Returns null when the network view or its ZDO is not ready, or the prefab does not
        // match.
        return IsStoneZdo(zdo) ? zdo : null;
    }

    internal static bool CanLocalEdit(Player player, Piece piece)
    {
        var zdo = GetStoneZdo(piece);
        // A player ID of 0 means the identity has not loaded, so it is denied rather than matched
        // against a creator value of 0.
        if (zdo == null || player.GetPlayerID() == 0L)
            return false;
        return zdo.GetLong(ZDOVars.s_creator, 0L) == player.GetPlayerID() ||
               (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());
    }

    /// <summary>
    /// Makes the server owner of every registered stone ZDO. It does nothing on clients, or before
    /// the server has a nonzero UID to assign.
    /// </summary>
    internal static void AdoptServerOwnership()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            return;
        long uid = ZNet.GetUID();
        if (uid == 0L)
            return;
        foreach (var zdo in FieldRegistry.GetAllStoneZdos())
            if (zdo.GetOwner() != uid)
                zdo.SetOwner(uid);
    }

    /// <summary>
    /// Resolves who really sent a request on the server. The outputs start as an unverified result
    /// with a generic denial, so every early false return carries a message.
    /// </summary>
    private static bool TryGetServerRequester(
        long sender,
        out long playerId,
        out ZDOID characterId,
        out Vector3 position,
        out bool admin,
        out string denial)
    {
        playerId = 0L;
        characterId = ZDOID.None;
        position = default(Vector3);
        admin = false;
        denial = "The server could not verify the removal request.";
        var network = ZNet.instance;
        // Matches refuses a sender ID that differs from the peer recorded for the routed packet
        // now being handled.
        if (network == null || !network.IsServer() || !StoneRoutedPeerContext.Matches(sender))
            return false;

        // The host's own request is answered from the local player, and the host always counts as
        // admin.
        if (sender == ZNet.GetUID())
        {
            var local = Player.m_localPlayer;
            if (local == null)
                return false;
            playerId = local.GetPlayerID();
            characterId = local.GetZDOID();
            position = local.transform.position;
            admin = true;
            if (playerId == 0L || characterId == ZDOID.None)
                return false;
            denial = "";
            return true;
        }

        var peer = network.GetPeer(sender);
        // The peer's character ID must belong to the sender, so a peer cannot act through another
        // player's character.
        if (peer == null || peer.m_characterID.UserID != sender || peer.m_socket == null)
            return false;
        var character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        if (character == null)
        {
            denial = "The server cannot find your character. Rejoin and try again.";
            return false;
        }
        playerId = character.GetLong(ZDOVars.s_playerID, 0L);
        characterId = peer.m_characterID;
        position = character.GetPosition();
        // Admin status comes from the server's admin check on the peer socket's host name.
        admin = network.IsAdmin(peer.m_socket.GetHostName());
        if (playerId == 0L)
        {
            denial = "Your character identity is still loading. Try again shortly.";
            return false;
        }
        denial = "";
        return true;
    }

    private static bool CanServerEdit(long sender, ZDO stone, out ZDOID characterId, out Vector3 position, out string denial)
    {
        characterId = ZDOID.None;
        position = default(Vector3);
        denial = "The server could not verify the removal request.";
        if (!TryGetServerRequester(
                sender,
                out long playerId,
                out characterId,
                out position,
                out bool admin,
                out denial))
            return false;
        // Editing is allowed only to an admin or to the player whose ID matches the creator stored
        // on the stone.
        if (admin || stone.GetLong(ZDOVars.s_creator, 0L) == playerId)
            return true;
        denial = "Only the stone owner or a server admin can remove it.";
        return false;
    }

    /// <summary>
    /// Removal needs a stone ZDO, an owner or admin requester, and a character within 6 units. For
    /// example, 5.9 units away passes and 6.1 is denied with the move-closer message.
    /// </summary>
    internal static bool CanServerRemove(ZDO stone, long sender, out string denial)
    {
        denial = "The runestone is not ready on the server. Try again shortly.";
        if (stone == null || !IsStoneZdo(stone))
            return false;
        if (!CanServerEdit(sender, stone, out _, out Vector3 position, out denial))
            return false;
        if (Vector3.Distance(position, stone.GetPosition()) <= 6f)
            return true;
        denial = "Move closer to the runestone and try again.";
        return false;
    }

    /// <summary>
    /// Repair does not check ownership: any verified requester within 6 units of the stone may
    /// repair it.
    /// </summary>
    internal static bool CanServerRepair(ZDO stone, long sender, out string denial)
    {
        denial = "The runestone is not ready on the server. Try again shortly.";
        if (stone == null || !IsStoneZdo(stone))
            return false;
        if (!TryGetServerRequester(sender, out _, out _, out Vector3 position, out _, out denial))
            return false;
        if (Vector3.Distance(position, stone.GetPosition()) <= 6f)
            return true;
        denial = "Move closer to the runestone and try again.";
        return false;
    }
}

/// <summary>
/// Wraps server receipt of every routed RPC to record which peer sent it, in thread-static fields
/// that the access checks read.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC", new[] { typeof(ZRpc), typeof(ZPackage) })]
internal static class StoneRoutedPeerContext
{
    [ThreadStatic]
    private static bool _incoming;
    [ThreadStatic]
    private static long _peerId;

    // Snapshot of the previous values, so that a nested or later receipt gets back exactly the
    // earlier context.
    private readonly struct State
    {
        internal readonly bool Incoming;
        internal readonly long PeerId;
        internal State(bool incoming, long peerId)
        {
            Incoming = incoming;
            PeerId = peerId;
        }
    }

    internal static bool Matches(long sender)
    {
        // Outside an incoming routed packet, only the server's own UID counts as a matching
        // sender.
        if (!_incoming)
            return sender == ZNet.GetUID();
        return _peerId != 0L && sender == _peerId;
    }

    internal static bool IsServerOrigin(long sender)
    {
        // True only for calls made by the server itself, not while it is handling a packet from a
        // peer.
        return !_incoming && sender == ZNet.GetUID();
    }

    // Finds the sending peer by comparing ZRpc references. It then peeks at the package: the first
    // long is skipped and the second must equal that peer's UID, or the packet is dropped.
    private static bool Prefix(ZRpc rpc, ZPackage pkg, out State __state)
    {
        __state = new State(_incoming, _peerId);
        var network = ZNet.instance;
        if (network == null || !network.IsServer())
            return true;
        _incoming = true;
        _peerId = 0L;
        foreach (var peer in network.GetPeers())
            if (ReferenceEquals(peer.m_rpc, rpc))
            {
                _peerId = peer.m_uid;
                break;
            }
        // A packet from an unknown connection, or without a package, is dropped, and the earlier
        // context is restored first.
        if (_peerId == 0L || pkg == null)
        {
            Restore(__state);
            return false;
        }

        int originalPosition = pkg.GetPos();
        try
        {
            // Fewer than 16 bytes cannot hold the two longs read below.
            if (pkg.Size() - originalPosition < 16)
            {
                Restore(__state);
                return false;
            }
            pkg.ReadLong();
            if (pkg.ReadLong() == _peerId)
                return true;
            Restore(__state);
            return false;
        }
        catch (Exception)
        {
            Restore(__state);
            return false;
        }
        finally
        {
            // Rewinds the package so vanilla deserializes it from its original start.
            pkg.SetPos(originalPosition);
        }
    }

    private static void Postfix(State __state)
    {
        Restore(__state);
    }

    private static Exception Finalizer(Exception __exception, State __state)
    {
        // Restores the context even when vanilla throws, and hands the exception back unchanged.
        Restore(__state);
        return __exception;
    }

    private static void Restore(State state)
    {
        _incoming = state.Incoming;
        _peerId = state.PeerId;
    }
}
