/*
 * Carries the runestone field protocol between clients and the host over routed RPCs. Clients send
 * link, unlink, finish, approval and removal requests to the server peer. The server checks each
 * request against the requester's player ID, distance and the stones' ZDO values, rewrites the
 * group, order, active, shape and consent values on every member ZDO, refreshes FieldRegistry and
 * answers with a text reply. The server also encodes active fields into a revisioned snapshot,
 * which it broadcasts when it changes and sends on request; clients decode, bound-check and apply
 * it. Removal is a two-sided handshake tracked in per-stone pending tables, finished by the
 * destroy hooks or by timeouts in CheckPendingRemove, and TryRegister must run first because it
 * registers handlers and resets all shared state per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BaseProtection.Core;

namespace BaseProtection.Plugin;

/// <summary>
/// All state below is static and lives for the process. TryRegister clears it whenever a different
/// ZNet instance appears, so nothing carries over from one session into the next.
/// </summary>
internal static class NetworkCommands
{
    /// <summary>
    /// Routed RPCs are matched by exact name string. A peer that registers a different name for one
    /// of these messages never receives the matching calls.
    /// </summary>
    private const string LinkRpc = "BaseProtection.Link.v1";
    private const string UnlinkRpc = "BaseProtection.Unlink.v1";
    private const string FinalizeRpc = "BaseProtection.Finalize.v1";
    private const string FinishWithStoneRpc = "BaseProtection.FinishWithStone.v1";
    private const string ConsentRpc = "BaseProtection.Consent.v1";
    private const string ReplyRpc = "BaseProtection.Reply.v1";
    private const string RemoveRpc = "BaseProtection.Remove.v1";
    private const string RemoveResultRpc = "BaseProtection.RemoveResult.v1";
    private const string RemoveVisualRpc = "BaseProtection.RemoveVisual.v1";
    private const string FieldSnapshotRequestRpc = "BaseProtection.FieldSnapshotRequest.v1";
    private const string FieldSnapshotRpc = "BaseProtection.FieldSnapshot.v1";
    /// <summary>
    /// This is the first int of every snapshot package. OnFieldSnapshot drops any package that
    /// carries a different value.
    /// </summary>
    private const int FieldSnapshotProtocol = 1;
    /// <summary>
    /// These bounds are enforced on both the encode and the decode side. The byte limit is 4 ×
    /// 1,048,576 = 4,194,304 bytes of body.
    /// </summary>
    private const int MaximumSnapshotFields = 16_384;
    private const int MaximumSnapshotBytes = 4 * 1_048_576;
    private const int MaximumGroupIdLength = 128;
    /// <summary>
    /// A decoded coordinate whose absolute value exceeds this bound causes the whole snapshot to be
    /// rejected, not just that field.
    /// </summary>
    private const double MaximumCoordinate = 1_000_000;
    /// <summary>
    /// This 5-second window is reused in three places: the client's snapshot retry, the server's
    /// per-peer request throttle, and the throttle on removal-denial log lines.
    /// </summary>
    private const float SnapshotRequestCooldown = 5f;
    /// <summary>
    /// Server-side request timestamps older than this are purged, and the purge itself runs at most
    /// once per this interval unless the table is full.
    /// </summary>
    private const float SnapshotRequestRetention = 60f;
    /// <summary>
    /// This caps both LastSnapshotRequestByPeer and LastRemovalDenialLog, so a flood of distinct
    /// senders cannot grow either table without bound.
    /// </summary>
    private const int MaximumTrackedSnapshotPeers = 512;
    /// <summary>
    /// A client waits this long for a removal reply. After a success reply, it waits this long
    /// again for its copy of the ZDO to disappear.
    /// </summary>
    private const float RemoveReplyTimeout = 15f;
    /// <summary>
    /// After this long, the server abandons a pending removal whose ZDO still exists and reports
    /// failure to the requester.
    /// </summary>
    private const float ServerRemoveTimeout = 30f;
    /// <summary>
    /// This global key is read in TryRemoveStone. While it is set, the removal returns no Stone at
    /// all.
    /// </summary>
    private const GlobalKeys NoRefundKey = (GlobalKeys)24;
    /// <summary>
    /// A value of -1 means no snapshot request has been sent in the current session.
    /// </summary>
    private static float _lastSnapshotRequestTime = -1f;
    /// <summary>
    /// A value of -1 means no snapshot has been applied, so any server revision, starting at 1, is
    /// accepted.
    /// </summary>
    private static long _lastAppliedSnapshotRevision = -1;
    /// <summary>
    /// Server side: the time of each peer's last accepted snapshot request, used for throttling.
    /// </summary>
    private static readonly Dictionary<long, float> LastSnapshotRequestByPeer = new();
    /// <summary>
    /// A value of -1 means no link request is awaiting a reply. Otherwise it holds the Time.time at
    /// which the request was sent.
    /// </summary>
    private static float _linkRequestTime = -1f;
    /// <summary>
    /// This is the ZRoutedRpc instance the handlers were registered on, and it is also the instance
    /// used for every send. It stays null until registration succeeds.
    /// </summary>
    private static ZRoutedRpc? _registered;
    /// <summary>
    /// The ZNet instance the rest of the static state belongs to. When a different instance
    /// appears, the state is reset.
    /// </summary>
    private static ZNet? _snapshotNetwork;
    /// <summary>
    /// Client side: the UID of the server peer whose snapshot is held. Zero means none.
    /// </summary>
    private static long _snapshotSource;
    /// <summary>
    /// Server side: the revision increases once per changed snapshot body, and the body is null
    /// until the first publish or refresh.
    /// </summary>
    private static long _serverSnapshotRevision;
    private static byte[]? _serverSnapshotBody;
    private static float _nextSnapshotRequestCleanup;
    /// <summary>
    /// Counter for client removal request IDs. RequestRemove skips 0, so 0 never names a request.
    /// </summary>
    private static long _nextRemovalRequestId;
    private static float _nextServerRemoveCleanup;

    /// <summary>
    /// Looks up Player.GetPlaceDurability(ItemData) by reflection. If the lookup finds nothing, the
    /// removal durability cost is treated as 0.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? PlaceDurabilityMethod =
        AccessTools.Method(typeof(Player), "GetPlaceDurability", new[] { typeof(ItemDrop.ItemData) });
    /// <summary>
    /// Client side: removal requests awaiting a server answer, keyed by stone ZDOID. There is at
    /// most one entry per stone.
    /// </summary>
    private static readonly Dictionary<ZDOID, PendingRemoval> PendingRemovals = new();
    /// <summary>
    /// Server side: removals whose ZDO destruction has started, keyed by stone ZDOID. The destroy
    /// hooks and CheckPendingRemove consume these entries.
    /// </summary>
    private static readonly Dictionary<ZDOID, ServerPendingRemoval> ServerPendingRemovals = new();
    /// <summary>
    /// Server side: the last time a denial was logged for each sender.
    /// </summary>
    private static readonly Dictionary<long, float> LastRemovalDenialLog = new();

    /// <summary>
    /// Client record of one removal. Tool and DurabilityCost let a failed or timed-out removal give
    /// the durability back. Confirmed is set when the server reports success while the local ZDO
    /// still exists, and SentAt is restarted at that point.
    /// </summary>
    private sealed class PendingRemoval
    {
        internal long RequestId;
        internal ItemDrop.ItemData? Tool;
        internal float DurabilityCost;
        internal float SentAt;
        internal bool Confirmed;
    }

    /// <summary>
    /// Everything the server needs after the ZDO is gone is captured here before DestroyZDO: who
    /// asked, where to play effects, where and how many Stones to drop, and whether they carry the
    /// cheated flag.
    /// </summary>
    private sealed class ServerPendingRemoval
    {
        internal long Sender;
        internal long RequestId;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 RefundPosition;
        internal int StoneCount;
        internal bool Cheated;
        internal float SentAt;
    }

    /// <summary>
    /// On the server this yields its own UID. On a client it yields the connected server peer's
    /// UID. It returns false when there is no network, or when the client has no server peer yet.
    /// </summary>
    private static bool TryGetServerPeerId(out long peerId)
    {
        peerId = 0;
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer()) { peerId = ZNet.GetUID(); return true; }
        var server = ZNet.instance.GetServerPeer();
        if (server == null) return false;
        peerId = server.m_uid;
        return true;
    }

    /// <summary>
    /// Can be called repeatedly and is called before every outgoing request. It registers handlers
    /// once per ZRoutedRpc, resets session state once per ZNet, and on clients requests a field
    /// snapshot while none is held.
    /// </summary>
    internal static void TryRegister()
    {
        var rpc = ZRoutedRpc.instance;
        var network = ZNet.instance;
        if (rpc == null || network == null) return;

        // The check compares references, so a newly created ZRoutedRpc gets the handlers again,
        // while repeated calls on the same instance register nothing.
        if (!ReferenceEquals(rpc, _registered))
        {
            rpc.Register<ZDOID, ZDOID>(LinkRpc, OnLink);
            rpc.Register<ZDOID>(UnlinkRpc, OnUnlink);
            rpc.Register<ZDOID>(FinalizeRpc, OnFinalize);
            rpc.Register<ZDOID, ZDOID>(FinishWithStoneRpc, OnFinishWithStone);
            rpc.Register<ZDOID>(ConsentRpc, OnConsent);
            rpc.Register<string>(ReplyRpc, OnReply);
            rpc.Register<ZDOID, long>(RemoveRpc, OnRemove);
            rpc.Register<ZDOID, long, bool, string>(RemoveResultRpc, OnRemoveResult);
            rpc.Register<ZDOID>(RemoveVisualRpc, OnRemoveVisual);
            rpc.Register(FieldSnapshotRequestRpc, OnFieldSnapshotRequest);
            rpc.Register<ZPackage>(FieldSnapshotRpc, OnFieldSnapshot);
            _registered = rpc;
        }

        // A new ZNet instance means a new session. Revisions, cached bodies, pending removals and
        // throttle tables from the old session would be meaningless in it, so they are all
        // cleared. Clients also drop the server snapshot they were applying.
        if (!ReferenceEquals(network, _snapshotNetwork))
        {
            _snapshotNetwork = network;
            _snapshotSource = 0;
            _lastSnapshotRequestTime = -1f;
            _lastAppliedSnapshotRevision = -1;
            _serverSnapshotRevision = 0;
            _serverSnapshotBody = null;
            LastSnapshotRequestByPeer.Clear();
            PendingRemovals.Clear();
            _nextRemovalRequestId = 0;
            ServerPendingRemovals.Clear();
            _nextServerRemoveCleanup = 0f;
            LastRemovalDenialLog.Clear();
            _nextSnapshotRequestCleanup = 0f;
            if (!network.IsServer()) FieldRegistry.ClearServerSnapshot();
        }

        // The server produces snapshots rather than consuming them, so only clients go on to
        // request one.
        if (network.IsServer()) return;
        // With no server peer yet, any snapshot from an earlier server is dropped so stale fields
        // do not stay in effect.
        if (!TryGetServerPeerId(out long serverPeerId))
        {
            if (_snapshotSource != 0)
            {
                _snapshotSource = 0;
                _lastSnapshotRequestTime = -1f;
                _lastAppliedSnapshotRevision = -1;
                FieldRegistry.ClearServerSnapshot();
            }
            return;
        }
        // When the server peer changes, the revision is reset to -1. Otherwise a new server's
        // revision 1 would be rejected as older than the previous server's last revision.
        if (_snapshotSource != serverPeerId)
        {
            _snapshotSource = serverPeerId;
            _lastSnapshotRequestTime = -1f;
            _lastAppliedSnapshotRevision = -1;
            FieldRegistry.ClearServerSnapshot();
        }
        // A request is sent only while no snapshot is held, and at most once per 5 seconds.
        // Example: a request sent at t=10 blocks calls at t=13; a call at t=15 sends again if no
        // snapshot has arrived.
        if (FieldRegistry.HasServerSnapshot ||
            (_lastSnapshotRequestTime >= 0 &&
             Time.time - _lastSnapshotRequestTime < SnapshotRequestCooldown)) return;
        _lastSnapshotRequestTime = Time.time;
        // The server answers through OnFieldSnapshotRequest, and the answer is handled by
        // OnFieldSnapshot.
        rpc.InvokeRoutedRPC(serverPeerId, FieldSnapshotRequestRpc);
    }

    /// <summary>
    /// Server only. If encoding fails, a body holding just a zero count is published instead, so
    /// clients clear their fields rather than keep outdated ones. Byte-identical bodies neither
    /// bump the revision nor broadcast, and the revision is incremented before the package is
    /// built, so the broadcast carries the new number.
    /// </summary>
    internal static void PublishFieldSnapshot(IReadOnlyList<ActiveField> fields)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || _registered == null) return;
        if (!TryEncodeFieldSnapshot(fields, out var encoded))
        {
            // TryDecodeFieldSnapshot reads this as zero fields, and it ends exactly at the end of
            // the data, so clients accept it.
            var empty = new ZPackage();
            empty.Write(0);
            encoded = empty.GetArray();
        }
        // Byte comparison against the last published body. Because the encoder sorts fields by
        // group ID, an unchanged field set yields identical bytes.
        if (_serverSnapshotBody != null && _serverSnapshotBody.SequenceEqual(encoded)) return;

        _serverSnapshotBody = encoded;
        _serverSnapshotRevision++;
        _registered.InvokeRoutedRPC(ZRoutedRpc.Everybody, FieldSnapshotRpc,
            CreateFieldSnapshotPackage());
    }

    /// <summary>
    /// Wire layout: protocol int, then revision long, then body as a length-prefixed byte array.
    /// OnFieldSnapshot reads the three values back in the same order.
    /// </summary>
    private static ZPackage CreateFieldSnapshotPackage()
    {
        var package = new ZPackage();
        package.Write(FieldSnapshotProtocol);
        package.Write(_serverSnapshotRevision);
        package.Write(_serverSnapshotBody ?? Array.Empty<byte>());
        return package;
    }

    /// <summary>
    /// Body layout: field count, then for each field in ordinal group-ID order the group string,
    /// owner long, stone count, and one X, Z coordinate pair per stone, which the decoder reads
    /// back as doubles. Any single invalid field, or an oversized result, fails the whole encoding.
    /// </summary>
    private static bool TryEncodeFieldSnapshot(IReadOnlyList<ActiveField> fields,
        out byte[] body)
    {
        body = Array.Empty<byte>();
        // An over-limit field list is rejected outright rather than truncated.
        if (fields.Count > MaximumSnapshotFields)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Too many active fields to synchronize.");
            return false;
        }
        var package = new ZPackage();
        package.Write(fields.Count);
        foreach (var field in fields.OrderBy(f => f.GroupId, StringComparer.Ordinal))
        {
            var stones = field.Geometry.Stones;
            // These are the same rules TryDecodeFieldSnapshot enforces: a group ID of 1 to 128
            // characters, a non-zero owner, and 2 to 8 stones. A field that breaks them would be
            // rejected by every client anyway.
            if (field.GroupId.Length == 0 ||
                field.GroupId.Length > MaximumGroupIdLength || field.OwnerId == 0 ||
                stones.Count < 2 || stones.Count > 8)
            {
                BaseProtectionPlugin.Instance.LogWarning(
                    "An active field has invalid snapshot data.");
                return false;
            }
            package.Write(field.GroupId);
            package.Write(field.OwnerId);
            package.Write(stones.Count);
            foreach (var stone in stones)
            {
                package.Write(stone.X);
                package.Write(stone.Z);
            }
        }
        // The size is checked after writing, against the same limit OnFieldSnapshot applies to the
        // body length.
        if (package.Size() > MaximumSnapshotBytes)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "The active-field snapshot exceeds the network size limit.");
            return false;
        }
        body = package.GetArray();
        return true;
    }

    /// <summary>
    /// Server handler. The sender must match the routed peer context and be a connected peer. Each
    /// peer gets at most one answer per 5 seconds. If nothing has been published yet,
    /// FieldRegistry.Refresh is tried once; if there is still no body, the request is dropped and
    /// the client asks again after its own cooldown.
    /// </summary>
    private static void OnFieldSnapshotRequest(long sender)
    {
        var network = ZNet.instance;
        if (network == null || !network.IsServer() || !StoneRoutedPeerContext.Matches(sender) ||
            network.GetPeer(sender) == null || ZDOMan.instance == null) return;
        float now = Time.time;
        CleanSnapshotRequestPeers(network, now);
        // A stored time later than now does not throttle, so an entry that looks like it is from
        // the future never blocks a peer.
        if (LastSnapshotRequestByPeer.TryGetValue(sender, out float previous) &&
            now >= previous && now - previous < SnapshotRequestCooldown) return;
        LastSnapshotRequestByPeer[sender] = now;
        if (_serverSnapshotBody == null) FieldRegistry.Refresh();
        if (_serverSnapshotBody == null) return;
        _registered?.InvokeRoutedRPC(sender, FieldSnapshotRpc,
            CreateFieldSnapshotPackage());
    }

    /// <summary>
    /// Runs at most once per 60 seconds unless the table has reached 512 entries. It drops entries
    /// that are expired, from the future, or belong to disconnected peers, then evicts the oldest
    /// until fewer than 512 remain. This leaves room for the caller's insert: 512 fresh, connected
    /// entries become 511, and the caller brings the table back to 512.
    /// </summary>
    private static void CleanSnapshotRequestPeers(ZNet network, float now)
    {
        if (now < _nextSnapshotRequestCleanup &&
            LastSnapshotRequestByPeer.Count < MaximumTrackedSnapshotPeers) return;
        foreach (var entry in LastSnapshotRequestByPeer.ToArray())
        {
            if (now < entry.Value ||
                now - entry.Value >= SnapshotRequestRetention ||
                network.GetPeer(entry.Key) == null)
                LastSnapshotRequestByPeer.Remove(entry.Key);
        }
        while (LastSnapshotRequestByPeer.Count >= MaximumTrackedSnapshotPeers)
        {
            // Aggregate keeps the smaller timestamp at each step, so this finds the least recently
            // served peer. On a tie, the entry enumerated first is kept.
            long oldestPeer = LastSnapshotRequestByPeer.Aggregate(
                (left, right) => left.Value <= right.Value ? left : right).Key;
            LastSnapshotRequestByPeer.Remove(oldestPeer);
        }
        _nextSnapshotRequestCleanup = now + SnapshotRequestRetention;
    }

    /// <summary>
    /// Client handler. It accepts packages only from the current server peer and only up to the
    /// body limit plus 32 bytes, which covers the header: a 4-byte protocol int, an 8-byte revision
    /// and a 4-byte length prefix. Any read error is logged and the package is discarded, leaving
    /// the previous snapshot in place.
    /// </summary>
    private static void OnFieldSnapshot(long sender, ZPackage package)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() ||
            !TryGetServerPeerId(out long serverPeerId) || sender != serverPeerId ||
            package == null || package.Size() > MaximumSnapshotBytes + 32) return;
        try
        {
            if (package.ReadInt() != FieldSnapshotProtocol) return;
            long revision = package.ReadLong();
            // Older revisions are ignored, and an equal one is applied again. Example: after
            // revision 7 is applied, revision 6 is dropped and revision 7 is reapplied.
            if (revision < _lastAppliedSnapshotRevision) return;
            int length = package.ReadInt();
            // The length prefix must equal exactly the bytes left in the package, so both trailing
            // data and a short package are rejected.
            if (length < 0 || length > MaximumSnapshotBytes ||
                package.Size() - package.GetPos() != length) return;
            byte[] body = package.ReadByteArray(length);
            if (body.Length != length ||
                !TryDecodeFieldSnapshot(body, out var snapshot)) return;
            _snapshotSource = sender;
            _lastAppliedSnapshotRevision = revision;
            FieldRegistry.ApplyServerSnapshot(snapshot);
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Discarded malformed field snapshot: " + exception.Message);
        }
    }

    /// <summary>
    /// Mirrors TryEncodeFieldSnapshot and fails the whole snapshot on the first bad value. It
    /// rejects duplicate group IDs, non-finite or out-of-range coordinates, and any geometry
    /// FieldGeometry.TryCreate refuses. Geometry is checked against the fixed arguments passed
    /// here, not the server's configured edge and area settings. Vertices get y = 0 because the
    /// snapshot carries only X and Z.
    /// </summary>
    private static bool TryDecodeFieldSnapshot(byte[] body,
        out List<ActiveField> fields)
    {
        fields = new List<ActiveField>();
        var package = new ZPackage(body);
        int count = package.ReadInt();
        if (count < 0 || count > MaximumSnapshotFields) return false;
        var groups = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < count; index++)
        {
            string groupId = package.ReadString();
            long ownerId = package.ReadLong();
            int stoneCount = package.ReadInt();
            if (groupId.Length == 0 || groupId.Length > MaximumGroupIdLength ||
                !groups.Add(groupId) || ownerId == 0 || stoneCount < 2 ||
                stoneCount > 8) return false;
            var points = new Point2[stoneCount];
            var vertices = new Vector3[stoneCount];
            for (int stone = 0; stone < stoneCount; stone++)
            {
                double x = package.ReadDouble();
                double z = package.ReadDouble();
                if (double.IsNaN(x) || double.IsInfinity(x) ||
                    Math.Abs(x) > MaximumCoordinate ||
                    double.IsNaN(z) || double.IsInfinity(z) ||
                    Math.Abs(z) > MaximumCoordinate) return false;
                points[stone] = new Point2(x, z);
                vertices[stone] = new Vector3((float)x, 0f, (float)z);
            }
            if (!FieldGeometry.TryCreate(points, 10_000d,
                    100_000_000d, out var geometry, out _)) return false;
            fields.Add(new ActiveField
            {
                GroupId = groupId,
                OwnerId = ownerId,
                Geometry = geometry,
                Vertices = vertices
            });
        }
        // The body must be fully consumed. Trailing bytes mean the count and the data disagree.
        return package.GetPos() == package.Size();
    }

    /// <summary>
    /// On a client this also starts the 5-second reply timer that CheckPendingLink watches and
    /// OnReply clears. When the host links its own stones, no timer is started.
    /// </summary>
    internal static void RequestLink(ZDOID first, ZDOID second)
    {
        TryRegister();
        if (_registered == null || !TryGetServerPeerId(out long serverPeerId))
        {
            RunestoneInteraction.Notify("Cannot reach the host to link runestones yet.");
            return;
        }
        if (ZNet.instance != null && !ZNet.instance.IsServer())
        {
            _linkRequestTime = Time.time;
            RunestoneInteraction.Notify("Link request sent to host...");
        }
        BaseProtectionPlugin.Instance.LogInfo($"Sending runestone link request to peer {serverPeerId}.");
        _registered.InvokeRoutedRPC(serverPeerId, LinkRpc, first, second);
    }

    /// <summary>
    /// Fires at most once per request. It resets the timer to -1 after 5 seconds without any reply,
    /// then notifies the player.
    /// </summary>
    internal static void CheckPendingLink()
    {
        if (_linkRequestTime < 0 || Time.time - _linkRequestTime < 5f) return;
        _linkRequestTime = -1;
        RunestoneInteraction.Notify(
            "No reply from host. Check both players' mod versions and BepInEx logs.");
    }

    /// <summary>
    /// This and the next three senders are fire-and-forget. The server's verdict comes back only as
    /// a ReplyRpc text, handled in OnReply.
    /// </summary>
    internal static void RequestUnlink(ZDOID stone)
    {
        TryRegister();
        if (_registered != null && TryGetServerPeerId(out long serverPeerId))
            _registered.InvokeRoutedRPC(serverPeerId, UnlinkRpc, stone);
        else RunestoneInteraction.Notify("Cannot reach the host to unlink this runestone yet.");
    }

    internal static void RequestFinalize(ZDOID stone)
    {
        TryRegister();
        if (_registered != null && TryGetServerPeerId(out long serverPeerId))
            _registered.InvokeRoutedRPC(serverPeerId, FinalizeRpc, stone);
        else RunestoneInteraction.Notify("Cannot reach the host to finish this field yet.");
    }

    internal static void RequestFinishWithStone(ZDOID draftStone, ZDOID newStone)
    {
        TryRegister();
        if (_registered != null && TryGetServerPeerId(out long serverPeerId))
            _registered.InvokeRoutedRPC(serverPeerId, FinishWithStoneRpc, draftStone, newStone);
        else RunestoneInteraction.Notify("Cannot reach the host to finish this field yet.");
    }

    internal static void RequestToggleConsent(ZDOID stone)
    {
        TryRegister();
        if (_registered != null && TryGetServerPeerId(out long serverPeerId))
            _registered.InvokeRoutedRPC(serverPeerId, ConsentRpc, stone);
        else RunestoneInteraction.Notify("Cannot reach the host to update field approval yet.");
    }

    /// <summary>
    /// Besides registration and a known server peer, this requires a non-zero peer ID, because
    /// removal results are addressed by that ID.
    /// </summary>
    internal static bool CanRequestRemove()
    {
        TryRegister();
        return _registered != null && TryGetServerPeerId(out long serverPeerId) && serverPeerId != 0;
    }

    /// <summary>
    /// Client-side check only: true while this player's own removal request for the piece's ZDO
    /// awaits an outcome.
    /// </summary>
    internal static bool IsRemovePending(Piece piece)
    {
        var zdo = piece.GetComponent<ZNetView>()?.GetZDO();
        return zdo != null && PendingRemovals.ContainsKey(zdo.m_uid);
    }

    internal static bool IsServerRemovalPending(ZDOID stoneId) =>
        ServerPendingRemovals.ContainsKey(stoneId);

    /// <summary>
    /// Records a pending entry before sending, so a second request for the same stone is refused
    /// silently, and the reply can be matched by request ID. The equipped item and its durability
    /// cost are stored so RefundRemovalDurability can add the cost back if the removal fails or
    /// times out. On a host, TryRemoveStone runs directly, and success then follows the same reply
    /// path addressed to the host's own UID.
    /// </summary>
    internal static bool RequestRemove(ZDOID stoneId)
    {
        if (!CanRequestRemove() || !TryGetServerPeerId(out long serverPeerId))
        {
            RunestoneInteraction.Notify("Cannot reach the server to remove this runestone yet.");
            return false;
        }
        if (PendingRemovals.ContainsKey(stoneId)) return false;

        var player = Player.m_localPlayer;
        var tool = player?.RightItem;
        // If the counter wraps to 0 it is advanced again, keeping 0 out of use as a request ID.
        long requestId = ++_nextRemovalRequestId;
        if (requestId == 0) requestId = ++_nextRemovalRequestId;
        PendingRemovals.Add(stoneId, new PendingRemoval
        {
            RequestId = requestId,
            Tool = tool,
            DurabilityCost = tool is { } equippedTool && equippedTool.m_shared.m_useDurability &&
                player != null ? GetRemovalDurabilityCost(player, equippedTool) : 0f,
            SentAt = Time.time
        });
        // ZNet.instance cannot be null here, because TryGetServerPeerId has just returned true.
        if (ZNet.instance.IsServer())
        {
            // On success the entry stays pending until OnStoneDestroyed reports back. On denial it
            // is removed immediately. No durability refund happens on this path.
            if (TryRemoveStone(serverPeerId, stoneId, requestId, out string denial)) return true;
            PendingRemovals.Remove(stoneId);
            RunestoneInteraction.Notify(denial);
            return false;
        }

        // If the send throws, the pending entry is removed so the player can try again.
        try { _registered!.InvokeRoutedRPC(serverPeerId, RemoveRpc, stoneId, requestId); }
        catch (Exception exception)
        {
            PendingRemovals.Remove(stoneId);
            BaseProtectionPlugin.Instance.LogError(exception);
            RunestoneInteraction.Notify("Could not send the runestone removal request.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Multiplies the game's reported placement durability cost by Game.m_durabilityRate. A missing
    /// method, a non-float result, or an exception all yield 0, which makes the later refund a
    /// no-op.
    /// </summary>
    private static float GetRemovalDurabilityCost(Player player, ItemDrop.ItemData tool)
    {
        try
        {
            return PlaceDurabilityMethod?.Invoke(player, new object[] { tool }) is float cost
                ? cost * Game.m_durabilityRate
                : 0f;
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Could not read hammer durability cost: " + exception.Message);
            return 0f;
        }
    }

    /// <summary>
    /// Adds the recorded cost back, capped at the tool's maximum. Example: max 100, current 95,
    /// cost 10 gives 100. It does nothing without a tool or with a cost of 0 or less.
    /// </summary>
    private static void RefundRemovalDurability(PendingRemoval pending)
    {
        var tool = pending.Tool;
        if (tool == null || pending.DurabilityCost <= 0) return;
        tool.m_durability = Math.Min(
            tool.GetMaxDurability(),
            tool.m_durability + pending.DurabilityCost);
    }

    /// <summary>
    /// Client part: confirmed entries end once the local ZDO disappears, or after 15 seconds with a
    /// reconnect notice. Unconfirmed entries end after 15 seconds and refund durability only if the
    /// stone still exists; if it is gone, nothing is refunded and no notice is shown. Server part,
    /// at most once per second: removals older than 30 seconds are either completed through
    /// OnStoneDestroyed, if the ZDO is gone, or dropped and reported as failed.
    /// </summary>
    internal static void CheckPendingRemove()
    {
        foreach (var entry in PendingRemovals.ToArray())
        {
            if (entry.Value.Confirmed)
            {
                if (ZDOMan.instance?.GetZDO(entry.Key) == null)
                {
                    PendingRemovals.Remove(entry.Key);
                    continue;
                }
                // SentAt was restarted when success was confirmed, so this counts 15 seconds from
                // the confirmation, not from the original request.
                if (Time.time - entry.Value.SentAt < RemoveReplyTimeout) continue;
                PendingRemovals.Remove(entry.Key);
                RunestoneInteraction.Notify(
                    "The server removed this runestone, but your client still shows it. " +
                    "Reconnect if it persists.");
            }
            else if (Time.time - entry.Value.SentAt >= RemoveReplyTimeout)
            {
                PendingRemovals.Remove(entry.Key);
                if (ZDOMan.instance?.GetZDO(entry.Key) != null)
                {
                    RefundRemovalDurability(entry.Value);
                    RunestoneInteraction.Notify("No removal reply from the server. Try again shortly.");
                }
            }
        }

        var network = ZNet.instance;
        // The pending scan throttles itself to at most once per second, using
        // _nextServerRemoveCleanup.
        if (network == null || !network.IsServer() || Time.time < _nextServerRemoveCleanup) return;
        _nextServerRemoveCleanup = Time.time + 1f;
        foreach (var entry in ServerPendingRemovals.ToArray())
        {
            if (Time.time - entry.Value.SentAt < ServerRemoveTimeout) continue;
            // OnStoneDestroyed removes the entry, drops the refund and sends the success result.
            if (ZDOMan.instance?.GetZDO(entry.Key) == null) OnStoneDestroyed(entry.Key);
            else
            {
                ServerPendingRemovals.Remove(entry.Key);
                try
                {
                    _registered?.InvokeRoutedRPC(entry.Value.Sender, RemoveResultRpc, entry.Key,
                        entry.Value.RequestId, false,
                        "The server did not finish removing this runestone. Try again.");
                }
                catch (Exception exception)
                {
                    BaseProtectionPlugin.Instance.LogWarning(
                        $"Could not report timed-out removal to peer {entry.Value.Sender}: " +
                        exception.Message);
                }
            }
        }
    }

    /// <summary>
    /// Only replies from the current server peer are shown. Any accepted reply clears the link
    /// timer, whichever request it answers.
    /// </summary>
    private static void OnReply(long sender, string text)
    {
        if (_registered == null || !TryGetServerPeerId(out long serverPeerId) ||
            sender != serverPeerId)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                $"Ignoring runestone reply from unexpected peer {sender}.");
            return;
        }
        _linkRequestTime = -1;
        RunestoneInteraction.OnServerReply(text);
    }

    /// <summary>
    /// Server handler. On denial, the reason is logged at most once per 5 seconds per sender, and
    /// the log table is emptied wholesale when it reaches 512 senders. The sender always receives a
    /// failure result carrying the denial text.
    /// </summary>
    private static void OnRemove(long sender, ZDOID stoneId, long requestId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            !StoneRoutedPeerContext.Matches(sender)) return;
        if (TryRemoveStone(sender, stoneId, requestId, out string denial)) return;

        float now = Time.time;
        if (!LastRemovalDenialLog.TryGetValue(sender, out float lastLog) ||
            now < lastLog || now - lastLog >= SnapshotRequestCooldown)
        {
            if (LastRemovalDenialLog.Count >= MaximumTrackedSnapshotPeers)
                LastRemovalDenialLog.Clear();
            LastRemovalDenialLog[sender] = now;
            BaseProtectionPlugin.Instance.LogWarning(
                $"Denied runestone removal from peer {sender}: {denial}");
        }
        _registered?.InvokeRoutedRPC(sender, RemoveResultRpc, stoneId, requestId, false, denial);
    }

    /// <summary>
    /// Server side. On success the stone's ZDO destruction has been started, and a
    /// ServerPendingRemoval holds what the destroy hooks need. The denial starts with a generic
    /// not-ready text, which StoneAccess.CanServerRemove overwrites. A second removal for a stone
    /// already pending is refused.
    /// </summary>
    private static bool TryRemoveStone(long sender, ZDOID stoneId, long requestId,
        out string denial)
    {
        denial = "The runestone is not ready on the server. Try again shortly.";
        var zdoManager = ZDOMan.instance;
        var network = ZNet.instance;
        if (network == null || !network.IsServer() || zdoManager == null ||
            !StoneRoutedPeerContext.Matches(sender)) return false;
        var zdo = zdoManager.GetZDO(stoneId);
        if (!StoneAccess.CanServerRemove(zdo, sender, out denial)) return false;
        if (ServerPendingRemovals.ContainsKey(stoneId))
        {
            denial = "Runestone removal is already being processed.";
            return false;
        }

        var zoneSystem = ZoneSystem.instance;
        if (zoneSystem == null) return false;
        // While the no-refund key is set, the Stone prefab is not looked up at all. Otherwise a
        // missing Stone ItemDrop prefab denies the removal up front, before anything is destroyed.
        bool noRefund = zoneSystem.GetGlobalKey(NoRefundKey);
        var stonePrefab = noRefund ? null : ObjectDB.instance?.GetItemPrefab("Stone");
        if (!noRefund && stonePrefab?.GetComponent<ItemDrop>() == null)
        {
            denial = "The server cannot prepare the runestone's Stone refund.";
            return false;
        }

        try
        {
            long serverId = ZNet.GetUID();
            // The server claims ownership of the ZDO before destroying it. If IsOwner still
            // reports false, the claim did not take, and the exception path denies the removal.
            if (zdo.GetOwner() != serverId) zdo.SetOwner(serverId);
            if (!zdo.IsOwner())
                throw new InvalidOperationException(
                    "The server could not claim the runestone before removal.");
            var position = zdo.GetPosition();
            var piece = ZNetScene.instance
                ?.GetPrefab(StoneAccess.StonePrefabHash)
                ?.GetComponent<Piece>();
            // The refund count is 0 under the no-refund key, 3 for stones with no creator, and
            // BaseProtectionPlugin.StoneCost otherwise. The cheated flag is kept only when the
            // ZDO's cheated value is 2 and cheat checks are not bypassed.
            var pending = new ServerPendingRemoval
            {
                Sender = sender,
                RequestId = requestId,
                Position = position,
                Rotation = zdo.GetRotation(),
                RefundPosition = position + Vector3.up *
                    (piece?.m_returnResourceHeightOffset ?? 0f),
                StoneCount = noRefund ? 0 :
                    zdo.GetLong(ZDOVars.s_creator, 0L) == 0 ? 3 : BaseProtectionPlugin.StoneCost,
                Cheated = zdo.GetInt(ZDOVars.s_cheated, 0) == 2 &&
                    !PlayerProfile.s_bypassCheatChecks,
                SentAt = Time.time
            };
            // The entry is added before DestroyZDO so that OnStoneDestroying and OnStoneDestroyed,
            // reached through the destruction, can find it. If anything throws, the entry is
            // removed again.
            ServerPendingRemovals.Add(stoneId, pending);
            zdoManager.DestroyZDO(zdo);
            denial = "";
            return true;
        }
        catch (Exception exception)
        {
            ServerPendingRemovals.Remove(stoneId);
            BaseProtectionPlugin.Instance.LogError(exception);
            denial = "The server could not remove this runestone. Try again shortly.";
            return false;
        }
    }

    /// <summary>
    /// Client handler. A result counts only if it comes from the server peer and matches both the
    /// pending entry for that stone and its request ID, so late replies to an earlier request are
    /// ignored. Success with non-empty text still shows that text, for example when the Stone
    /// refund failed. Failure refunds durability.
    /// </summary>
    private static void OnRemoveResult(long sender, ZDOID stoneId, long requestId,
        bool success, string denial)
    {
        if (!TryGetServerPeerId(out long serverPeerId) || sender != serverPeerId ||
            !PendingRemovals.TryGetValue(stoneId, out var pending) ||
            pending.RequestId != requestId) return;
        if (success)
        {
            // If the ZDO is still visible locally, the entry is marked confirmed.
            // CheckPendingRemove then waits up to 15 more seconds for it to disappear.
            if (ZDOMan.instance?.GetZDO(stoneId) == null) PendingRemovals.Remove(stoneId);
            else
            {
                pending.Confirmed = true;
                pending.SentAt = Time.time;
            }
            if (!string.IsNullOrEmpty(denial)) RunestoneInteraction.Notify(denial);
        }
        else
        {
            PendingRemovals.Remove(stoneId);
            RefundRemovalDurability(pending);
            RunestoneInteraction.Notify(denial);
        }
    }

    /// <summary>
    /// Server hook, acting only for removals started by TryRemoveStone. It plays the WearNTear
    /// destroyed effect at the live instance or at the recorded pose, falling back to the prefab's
    /// component when no instance is loaded, and broadcasts RemoveVisualRpc. The two steps sit in
    /// separate try blocks, so an effect error does not stop the broadcast.
    /// </summary>
    internal static void OnStoneDestroying(ZDOID stoneId)
    {
        if (!ServerPendingRemovals.TryGetValue(stoneId, out var pending)) return;
        try
        {
            var scene = ZNetScene.instance;
            var instance = scene?.FindInstance(stoneId);
            var destroyed = instance?.GetComponent<WearNTear>() ??
                scene?.GetPrefab(StoneAccess.StonePrefabHash)?.GetComponent<WearNTear>();
            if (destroyed != null)
            {
                var stone = instance?.transform;
                destroyed.m_destroyedEffect.Create(
                    stone?.position ?? pending.Position,
                    stone?.rotation ?? pending.Rotation,
                    stone, 1f, -1, ZDOID.None);
            }
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Could not create runestone destruction effects: " + exception.Message);
        }
        try
        {
            _registered?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RemoveVisualRpc, stoneId);
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Could not broadcast runestone removal effects: " + exception.Message);
        }
    }

    /// <summary>
    /// Server hook. It returns early while the ZDO still exists, leaving the entry for a later
    /// call. The entry is removed before the refund, so a repeated call cannot drop the Stones
    /// twice. A refund failure destroys any partly created drop, yet the result is still reported
    /// as a success, with an explanatory text.
    /// </summary>
    internal static void OnStoneDestroyed(ZDOID stoneId)
    {
        if (!ServerPendingRemovals.TryGetValue(stoneId, out var pending)) return;
        if (ZDOMan.instance?.GetZDO(stoneId) != null) return;
        ServerPendingRemovals.Remove(stoneId);
        string denial = "";
        if (pending.StoneCount > 0)
        {
            ItemDrop? returnedStone = null;
            try
            {
                var itemPrefab = ObjectDB.instance?.GetItemPrefab("Stone");
                if (itemPrefab?.GetComponent<ItemDrop>() == null)
                    throw new InvalidOperationException("Stone item prefab is unavailable.");
                returnedStone = UnityEngine.Object.Instantiate(
                    itemPrefab, pending.RefundPosition, Quaternion.identity)
                    .GetComponent<ItemDrop>();
                returnedStone.SetStack(pending.StoneCount);
                // Runs the game's new-item setup on the freshly instantiated drop before the
                // cheated marker is copied onto it.
                ItemDrop.OnCreateNew(returnedStone, false);
                if (pending.Cheated) returnedStone.m_itemData.m_cheated = true;
            }
            catch (Exception exception)
            {
                if (returnedStone != null)
                    ZNetScene.instance?.Destroy(returnedStone.gameObject);
                BaseProtectionPlugin.Instance.LogError(exception);
                denial = "Runestone removed, but the server could not return its Stone.";
            }
        }
        try
        {
            _registered?.InvokeRoutedRPC(pending.Sender, RemoveResultRpc, stoneId,
                pending.RequestId, true, denial);
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                $"Could not confirm runestone removal to peer {pending.Sender}: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Client handler for effects. It accepts only messages from the server peer and skips batch
    /// mode, where nothing is rendered. Fragments appear only for a loaded stone instance whose
    /// WearNTear auto-creates them: each configured fragment root is activated and shattered, or
    /// else the whole instance is.
    /// </summary>
    private static void OnRemoveVisual(long sender, ZDOID stoneId)
    {
        if (!TryGetServerPeerId(out long serverPeerId) || sender != serverPeerId ||
            Application.isBatchMode) return;
        var scene = ZNetScene.instance;
        if (scene == null) return;
        try
        {
            var instance = scene.FindInstance(stoneId);
            var destroyed = instance?.GetComponent<WearNTear>();
            if (destroyed != null && StoneAccess.IsStone(destroyed))
            {
                if (!destroyed.m_autoCreateFragments) return;
                var roots = destroyed.m_fragmentRoots;
                if (roots is { Length: > 0 })
                {
                    foreach (var root in roots)
                    {
                        if (root == null) continue;
                        root.SetActive(true);
                        Destructible.CreateFragments(root, false);
                    }
                }
                else Destructible.CreateFragments(instance, true);
            }
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogWarning(
                "Could not display runestone removal effects: " + exception.Message);
        }
    }

    /// <summary>
    /// Logs every reply on the sending side before sending it. With _registered null, the text is
    /// only logged.
    /// </summary>
    private static void Reply(long recipient, string text)
    {
        BaseProtectionPlugin.Instance.LogInfo($"Runestone reply to peer {recipient}: {text}");
        _registered?.InvokeRoutedRPC(recipient, ReplyRpc, text);
    }

    /// <summary>
    /// Server only. For a remote peer, the character ZDO's UserID must equal the sender, and the
    /// player ID is read from that ZDO. For the host itself, which has no peer entry, the local
    /// player's ID is used. An ID of 0 counts as failure.
    /// </summary>
    private static bool TryGetPlayerId(long sender, out long playerId)
    {
        playerId = 0;
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            !StoneRoutedPeerContext.Matches(sender))
            return false;
        var peer = ZNet.instance.GetPeer(sender);
        if (peer != null)
        {
            if (peer.m_characterID.UserID != sender) return false;
            var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            playerId = zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
        }
        else if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
        {
            playerId = Player.m_localPlayer.GetPlayerID();
        }
        return playerId != 0;
    }

    /// <summary>
    /// Returns the position of the requester's character ZDO, or of the host's local player.
    /// Returns null when neither is known, and callers treat null the same as standing too far
    /// away.
    /// </summary>
    private static Vector3? GetRequesterPosition(long sender)
    {
        var peer = ZNet.instance?.GetPeer(sender);
        if (peer != null)
        {
            var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            return zdo?.GetPosition();
        }
        if (sender == ZNet.GetUID()) return Player.m_localPlayer?.transform.position;
        return null;
    }

    /// <summary>
    /// On failure, this both logs and tells the requester to rejoin, so callers only need to
    /// return.
    /// </summary>
    private static bool RequirePlayerId(long sender, out long playerId)
    {
        if (TryGetPlayerId(sender, out playerId)) return true;
        BaseProtectionPlugin.Instance.LogWarning($"Runestone request from peer {sender} has no player ID.");
        Reply(sender, "The host could not identify your player. Rejoin and try again.");
        return false;
    }

    private static bool IsStone(ZDO? zdo) =>
        zdo != null && zdo.GetPrefab() == StoneAccess.StonePrefabHash;

    /// <summary>
    /// Every member must hold the same consent string. An empty member list, any disagreement, or a
    /// string CreatorConsent cannot parse makes the approvals invalid.
    /// </summary>
    private static bool TryReadConsents(IReadOnlyList<ZDO> members, out HashSet<long> creators)
    {
        creators = new HashSet<long>();
        if (members.Count == 0) return false;
        string encoded = members[0].GetString(FieldRegistry.ConsentKey, "");
        if (members.Any(member => member.GetString(FieldRegistry.ConsentKey, "") != encoded))
            return false;
        return CreatorConsent.TryParse(encoded, out creators);
    }

    /// <summary>
    /// Claims each member for the server before writing, and gives every member the same encoded
    /// set, which keeps TryReadConsents' agreement rule true.
    /// </summary>
    private static void WriteConsents(IEnumerable<ZDO> members, HashSet<long> creators)
    {
        string encoded = CreatorConsent.Format(creators);
        foreach (var member in members)
        {
            member.SetOwner(ZNet.GetUID());
            member.Set(FieldRegistry.ConsentKey, encoded);
        }
    }

    private static void MarkDraft(IEnumerable<ZDO> members)
    {
        foreach (var member in members)
        {
            member.SetOwner(ZNet.GetUID());
            member.Set(FieldRegistry.ActiveKey, 0);
        }
    }

    /// <summary>
    /// Turns the group back into a draft and clears all approvals. Callers use it whenever the
    /// outline or membership changes, so approvals given for an earlier outline do not carry over.
    /// </summary>
    private static void InvalidateApprovals(IEnumerable<ZDO> members)
    {
        MarkDraft(members);
        foreach (var member in members)
            member.Set(FieldRegistry.ConsentKey, "");
    }

    /// <summary>
    /// Toggles a non-owner builder's approval of a field. Withdrawal works on drafts and active
    /// fields, and withdrawing from an active field demotes it to a draft. A new approval is
    /// accepted only on a draft whose stored order is already untangled and valid, while the
    /// foreign-structure buffer is positive, and only if the requester has a piece within the field
    /// or its buffer.
    /// </summary>
    private static void OnConsent(long sender, ZDOID stoneId)
    {
        if (!RequirePlayerId(sender, out long playerId)) return;

        try
        {
            var stone = ZDOMan.instance.GetZDO(stoneId);
            string group = stone?.GetString(FieldRegistry.GroupKey, "") ?? "";
            if (!IsStone(stone) || group.Length == 0)
            {
                Reply(sender, "Approvals require a linked runestone field.");
                return;
            }
            var requesterPosition = GetRequesterPosition(sender);
            if (!requesterPosition.HasValue ||
                Vector3.Distance(requesterPosition.Value, stone!.GetPosition()) > 6f)
            {
                Reply(sender, "Stand beside the runestone to update field approval.");
                return;
            }

            var members = FieldRegistry.GetAllStoneZdos()
                .Where(z => z.GetString(FieldRegistry.GroupKey, "") == group)
                .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1))
                .ToArray();
            // Requires 2 to 8 members that include the used stone, with non-negative, distinct
            // order values.
            if (members.Length < 2 || members.Length > 8 ||
                !members.Any(z => z.m_uid == stoneId) ||
                members.Any(z => z.GetInt(FieldRegistry.OrderKey, -1) < 0) ||
                members.Select(z => z.GetInt(FieldRegistry.OrderKey, -1)).Distinct().Count() != members.Length)
            {
                Reply(sender, "This field has invalid runestone data.");
                return;
            }

            // The owner is read from the first member and must match every member, as must the
            // active flag. An owner cannot approve their own field.
            long fieldOwner = members[0].GetLong(ZDOVars.s_creator, 0L);
            bool active = members[0].GetInt(FieldRegistry.ActiveKey, 1) != 0;
            if (fieldOwner == 0 || fieldOwner == playerId ||
                members.Any(z => z.GetLong(ZDOVars.s_creator, 0L) != fieldOwner ||
                    (z.GetInt(FieldRegistry.ActiveKey, 1) != 0) != active))
            {
                Reply(sender, "Only another builder can approve a valid field.");
                return;
            }

            if (!TryReadConsents(members, out var creators))
            {
                Reply(sender, "Field approval data is invalid; recreate this draft.");
                return;
            }
            // Remove returns true only when the player had already approved, so an existing
            // approval is always withdrawn.
            if (creators.Remove(playerId))
            {
                if (active) MarkDraft(members);
                WriteConsents(members, creators);
                if (active)
                {
                    // WriteGroup rewrites the active flag and the shape on every member after the
                    // consents are written, demoting the field in stored order.
                    WriteGroup(members, group, false);
                    FieldRegistry.Refresh();
                    Reply(sender, "Approval withdrawn. The field is now a draft.");
                }
                else Reply(sender, "Approval withdrawn from this draft.");
                return;
            }
            if (active)
            {
                Reply(sender, "Only an existing approval can be withdrawn from an active field.");
                return;
            }
            if (creators.Count >= CreatorConsent.MaxCreators)
            {
                Reply(sender, "This draft has reached its builder approval limit.");
                return;
            }

            var plugin = BaseProtectionPlugin.Instance;
            var vertices = members.Select(z => z.GetPosition()).ToArray();
            var points = vertices.Select(v => new Point2(v.x, v.z)).ToArray();
            // Untangle returns a permutation of the indices. Only the identity permutation means
            // the stored order already forms the outline. Example: [0,1,2,3] passes, while
            // [0,2,1,3] asks the owner to reorder first.
            if (!PolygonOrdering.Untangle(points).Select((value, index) => value == index)
                    .All(equal => equal))
            {
                Reply(sender, "Ask the field owner to Shift+Use a draft stone once to fix its order before approval.");
                return;
            }
            if (!FieldGeometry.TryCreate(points, plugin.MaxEdge.Value,
                    plugin.MaxArea.Value, out var geometry, out string denial))
            {
                Reply(sender, "The draft cannot be approved yet: " + denial);
                return;
            }
            float buffer = Math.Max(0f, plugin.ForeignStructureBuffer.Value);
            if (buffer <= 0f)
            {
                Reply(sender, "Structure approval is unnecessary while the server's foreign structure buffer is disabled.");
                return;
            }
            // Only the requester's own pieces are searched, because approval is meant for a
            // builder whose structures lie near the field.
            if (!TryFindStructureNear(geometry, vertices, buffer,
                    creator => creator == playerId, out bool foreignStructureFound))
            {
                Reply(sender, "The server could not check nearby structures. Try again shortly.");
                return;
            }
            if (!foreignStructureFound)
            {
                Reply(sender, "This character has no structures within the field's protected area or buffer.");
                return;
            }

            creators.Add(playerId);
            WriteConsents(members, creators);
            Reply(sender, "You approved this draft field near structures placed by this character.");
        }
        catch (Exception ex)
        {
            BaseProtectionPlugin.Instance.LogError(ex);
            Reply(sender, "Could not update field approval; check the server log.");
        }
    }

    /// <summary>
    /// Server handler that adds one stone to a draft or starts a new draft. Both stones must be the
    /// requester's, not both may already be grouped, and the requester must be within 6 m of the
    /// target. Adding always clears approvals and leaves the group as a draft.
    /// </summary>
    private static void OnLink(long sender, ZDOID sourceId, ZDOID targetId)
    {
        BaseProtectionPlugin.Instance.LogInfo($"Received runestone link request from peer {sender}.");
        if (!RequirePlayerId(sender, out long playerId)) return;
        try
        {
            var source = ZDOMan.instance.GetZDO(sourceId);
            var target = ZDOMan.instance.GetZDO(targetId);
            if (!IsStone(source) || !IsStone(target) || sourceId == targetId)
            {
                Reply(sender, "Both targets must be different linked runestones.");
                return;
            }
            if (source!.GetLong(ZDOVars.s_creator, 0L) != playerId ||
                target!.GetLong(ZDOVars.s_creator, 0L) != playerId)
            {
                Reply(sender, "You can only link stones that you placed.");
                return;
            }

            string sourceGroup = source!.GetString(FieldRegistry.GroupKey, "");
            string targetGroup = target.GetString(FieldRegistry.GroupKey, "");
            if (sourceGroup.Length > 0 && targetGroup.Length > 0)
            {
                Reply(sender, "Both stones are already linked. Select an unlinked stone to add to a field.");
                return;
            }
            var requesterPosition = GetRequesterPosition(sender);
            if (!requesterPosition.HasValue || Vector3.Distance(requesterPosition.Value, target.GetPosition()) > 6f)
            {
                Reply(sender, "Stand beside the target stone to link it.");
                return;
            }
            // This swap ensures source is always the grouped stone. Example: source unlinked and
            // target in group G becomes source = G's stone, target = the unlinked stone,
            // sourceGroup = G.
            if (targetGroup.Length > 0) (source, target, sourceGroup) = (target, source, targetGroup);

            var allStones = FieldRegistry.GetAllStoneZdos();
            var members = !string.IsNullOrEmpty(sourceGroup)
                ? allStones.Where(z => z.GetString(FieldRegistry.GroupKey, "") == sourceGroup)
                    .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1)).ToList()
                : new List<ZDO> { source! };
            // Rejects a group listing that lacks the source, one that already has 8 stones, and
            // members placed by anyone else. The 8-stone check comes before the add, so a group
            // never exceeds 8.
            if (members.All(z => z.m_uid != source!.m_uid) || members.Count >= 8 ||
                members.Any(z => z.GetLong(ZDOVars.s_creator, 0L) != playerId))
            {
                Reply(sender, "This field already has eight stones or has invalid link data.");
                return;
            }
            members.Add(target);

            // A fresh draft gets a GUID in "N" format, 32 hex digits, which is within the
            // 128-character group-ID limit of the snapshot.
            string groupId = string.IsNullOrEmpty(sourceGroup) ? Guid.NewGuid().ToString("N") : sourceGroup;
            InvalidateApprovals(members);
            WriteGroup(members, groupId, false);
            FieldRegistry.Refresh();
            Reply(sender, $"Draft has {members.Count} stones. Shift+E a draft stone to finish.");
        }
        catch (Exception ex)
        {
            BaseProtectionPlugin.Instance.LogError(ex);
            Reply(sender, "Linking failed; check the server log.");
        }
    }

    /// <summary>
    /// Returns null when the outline can become active, otherwise the first failing reason. It
    /// checks the approvals, then edge and area limits, then spacing from every other field, the
    /// per-player field count and total area, and finally structures within the buffer that belong
    /// to neither the owner nor an approved builder.
    /// </summary>
    private static string? ValidateProposal(string groupId, long owner,
        List<ZDO> members, List<ZDO> allStones)
    {
        var plugin = BaseProtectionPlugin.Instance;
        if (!TryReadConsents(members, out var approvedCreators))
            return "Field approval data is invalid; recreate this draft.";

        var vertices = members.Select(z => z.GetPosition()).ToArray();
        var points = vertices.Select(v => new Point2(v.x, v.z)).ToArray();
        if (!FieldGeometry.TryCreate(points, plugin.MaxEdge.Value,
                plugin.MaxArea.Value, out var geometry, out string message)) return message;

        // This field's own group is excluded, so validating a field that is already stored does
        // not count it against itself.
        var others = FieldRegistry.BuildAll(allStones).Where(f => f.GroupId != groupId).ToArray();
        foreach (var other in others)
            if (geometry.Overlaps(other.Geometry) ||
                geometry.DistanceTo(other.Geometry) < Math.Max(0f, plugin.FieldGap.Value))
                return "This field is too close to another field.";

        var playerFields = others.Where(f => f.OwnerId == owner).ToArray();
        // The +1 counts the field being validated. Example: with a limit of 3, two other fields
        // pass and three fail.
        if (playerFields.Length + 1 > plugin.MaxFieldsPerPlayer.Value)
            return "You have reached your field limit.";
        double existingArea = playerFields.Sum(f => f.Geometry.Area);
        float maxArea = plugin.MaxTotalAreaPerPlayer.Value;
        // Example: 3,000 m² already used plus a 1,500 m² field against a 4,000 m² limit totals
        // 4,500 m², so it is refused.
        if (existingArea + geometry.Area > maxArea)
            return $"Field needs {geometry.Area:0} m²; your other fields use {existingArea:0} m²; " +
                   $"the per-player limit is {maxArea:0} m².";

        float buffer = Math.Max(0f, plugin.ForeignStructureBuffer.Value);
        if (!TryFindStructureNear(geometry, vertices, buffer,
                creator => creator != owner && !approvedCreators.Contains(creator),
                out bool foreignStructureFound))
            return "The server could not check nearby structures. Try again shortly.";
        if (foreignStructureFound)
            return "The field is too close to another player's structure. " +
                   "Ask that builder to Ctrl+Shift+Use a draft stone to approve it.";
        return null;
    }

    /// <summary>
    /// Returns false only when the search could not run, meaning missing systems or more than 4,096
    /// zones; found carries the answer. The field's bounding box, grown by the buffer, is sampled
    /// every 64 units, and vertex zones are added too. Each object is checked once, and only pieces
    /// with a matching non-zero creator within buffer distance of the geometry count. A buffer of 0
    /// or less finds nothing.
    /// </summary>
    private static bool TryFindStructureNear(FieldGeometry geometry, Vector3[] vertices,
        float buffer, Func<long, bool> matchesCreator, out bool found)
    {
        found = false;
        if (buffer <= 0f) return true;
        if (ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null)
            return false;
        var results = new List<ZDO>();
        var neighboringZoneObjects = new List<ZDO>();
        var checkedZdos = new HashSet<ZDOID>();
        var zones = new HashSet<Vector2s>();
        float minX = (float)(geometry.MinX - buffer), maxX = (float)(geometry.MaxX + buffer);
        float minZ = (float)(geometry.MinZ - buffer), maxZ = (float)(geometry.MaxZ + buffer);
        const float step = 64f;
        // The loop runs one step past the far edge so the zone containing that edge is sampled.
        // Example: a 304-unit span samples offsets 0, 64, …, 256, so 5 values per axis and up to
        // 25 zones.
        for (float x = minX; x <= maxX + step; x += step)
            for (float z = minZ; z <= maxZ + step; z += step)
            {
                zones.Add(ZoneSystem.GetZone(new Vector3(x, 0f, z)));
                if (zones.Count > 4096) return false;
            }
        foreach (var vertex in vertices) zones.Add(ZoneSystem.GetZone(vertex));
        foreach (var zone in zones)
        {
            results.Clear();
            neighboringZoneObjects.Clear();
            ZDOMan.instance.FindSectorObjects(zone, SimulationDistance.OriginalDistance, results,
                neighboringZoneObjects);
            foreach (var zdo in results)
            {
                if (!checkedZdos.Add(zdo.m_uid)) continue;
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creator == 0 || !matchesCreator(creator)) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
                var point = zdo.GetPosition();
                if (geometry.DistanceTo(new Point2(point.x, point.z)) > buffer) continue;
                found = true;
                return true;
            }
        }
        return true;
    }

    /// <summary>
    /// The list order defines the polygon. The index becomes OrderKey, and the shape is encoded
    /// from positions in that same order. Every member is claimed for the server before it is
    /// written.
    /// </summary>
    private static void WriteGroup(IReadOnlyList<ZDO> members, string group, bool active)
    {
        string shape = FieldRegistry.EncodeShape(members.Select(z => z.GetPosition()));
        for (int index = 0; index < members.Count; index++)
        {
            var member = members[index];
            member.SetOwner(ZNet.GetUID());
            member.Set(FieldRegistry.GroupKey, group);
            member.Set(FieldRegistry.OrderKey, index);
            member.Set(FieldRegistry.ActiveKey, active ? 1 : 0);
            member.Set(FieldRegistry.ShapeKey, shape);
        }
    }

    /// <summary>
    /// Rebuilds a group from the member ZDOs that still carry it. Approvals are always cleared.
    /// Fewer than two members dissolves the group. Otherwise the outline is untangled, and it stays
    /// active only if it was active, every remaining stone still has the same owner, and
    /// ValidateProposal passes. Errors are only logged.
    /// </summary>
    internal static void RepairAfterDestroyed(string group, long owner, bool wasActive)
    {
        try
        {
            var all = FieldRegistry.GetAllStoneZdos();
            var members = all.Where(z => z.GetString(FieldRegistry.GroupKey, "") == group)
                .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1)).ToList();
            InvalidateApprovals(members);
            if (members.Count < 2)
            {
                foreach (var member in members)
                {
                    member.SetOwner(ZNet.GetUID());
                    member.Set(FieldRegistry.GroupKey, "");
                    member.Set(FieldRegistry.OrderKey, -1);
                    member.Set(FieldRegistry.ActiveKey, 0);
                    member.Set(FieldRegistry.ShapeKey, "");
                }
                FieldRegistry.Refresh();
                return;
            }

            var points = members.Select(z => z.GetPosition())
                .Select(v => new Point2(v.x, v.z)).ToArray();
            int[] order = PolygonOrdering.Untangle(points);
            members = order.Select(index => members[index]).ToList();
            bool ownerUnchanged = wasActive &&
                members.All(z => z.GetLong(ZDOVars.s_creator, 0L) == owner);
            bool activeValid = ownerUnchanged &&
                ValidateProposal(group, owner, members, all) == null;
            WriteGroup(members, group, activeValid);
            FieldRegistry.Refresh();
            if (wasActive && !activeValid)
                BaseProtectionPlugin.Instance.LogWarning($"Runestone field {group} became an inactive draft after a stone was destroyed.");
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogError(exception);
        }
    }

    /// <summary>
    /// Server handler that activates the requester's own draft from within 6 m of one of its
    /// stones. If untangling changes the order, the members are reordered and approvals are
    /// cleared, because the approved outline no longer exists. A reordered draft that still fails
    /// validation is stored in its new order, so the player sees the new outline.
    /// </summary>
    private static void OnFinalize(long sender, ZDOID stoneId)
    {
        if (!RequirePlayerId(sender, out long playerId)) return;
        try
        {
            var stone = ZDOMan.instance.GetZDO(stoneId);
            if (!IsStone(stone) || stone!.GetLong(ZDOVars.s_creator, 0L) != playerId)
            {
                Reply(sender, "You can only finish your own runestone field.");
                return;
            }
            var requesterPosition = GetRequesterPosition(sender);
            if (!requesterPosition.HasValue ||
                Vector3.Distance(requesterPosition.Value, stone!.GetPosition()) > 6f)
            {
                Reply(sender, "Stand beside a draft stone to finish the field.");
                return;
            }
            string group = stone.GetString(FieldRegistry.GroupKey, "");
            if (string.IsNullOrEmpty(group) || stone.GetInt(FieldRegistry.ActiveKey, 1) != 0)
            {
                Reply(sender, "This stone is not part of an unfinished draft.");
                return;
            }

            var allStones = FieldRegistry.GetAllStoneZdos();
            var members = allStones
                .Where(z => z.GetString(FieldRegistry.GroupKey, "") == group)
                .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1))
                .ToList();
            // Every member must be the requester's and still a draft. An active member in the
            // group means the data is inconsistent.
            if (members.Count < 2 || members.Count > 8 ||
                members.Any(z => z.GetLong(ZDOVars.s_creator, 0L) != playerId ||
                    z.GetInt(FieldRegistry.ActiveKey, 1) != 0))
            {
                Reply(sender, "The draft has invalid stone data.");
                return;
            }
            var points = members.Select(z => z.GetPosition())
                    .Select(v => new Point2(v.x, v.z)).ToArray();
            int[] order = PolygonOrdering.Untangle(points);
            // Same identity-permutation test used in OnConsent: any index that moved means the
            // outline changed.
            bool changedOrder = !order.Select((value, index) => value == index).All(equal => equal);
            if (changedOrder)
            {
                members = order.Select(index => members[index]).ToList();
                InvalidateApprovals(members);
            }
            string? validation = ValidateProposal(group, playerId, members, allStones);
            if (validation != null)
            {
                if (changedOrder)
                {
                    WriteGroup(members, group, false);
                    FieldRegistry.Refresh();
                    Reply(sender, "Draft order adjusted. Review the new outline, then try again: " + validation);
                }
                else Reply(sender, validation);
                return;
            }
            WriteGroup(members, group, true);
            FieldRegistry.Refresh();
            Reply(sender, changedOrder ? $"Field active with {members.Count} stones; polygon order adjusted." :
                $"Field active with {members.Count} stones.");
        }
        catch (Exception ex)
        {
            BaseProtectionPlugin.Instance.LogError(ex);
            Reply(sender, "Finishing failed; check the server log.");
        }
    }

    /// <summary>
    /// Server handler that appends an unlinked stone, standing within 6 m of it, to a draft of 2 to
    /// 7 stones and tries to activate the result in one step. Approvals are always cleared because
    /// the outline grows. On validation failure the stone stays added and the group is stored as a
    /// draft.
    /// </summary>
    private static void OnFinishWithStone(long sender, ZDOID draftStoneId, ZDOID newStoneId)
    {
        if (!RequirePlayerId(sender, out long playerId)) return;
        try
        {
            var draftStone = ZDOMan.instance.GetZDO(draftStoneId);
            var newStone = ZDOMan.instance.GetZDO(newStoneId);
            if (!IsStone(draftStone) || !IsStone(newStone) || draftStoneId == newStoneId ||
                draftStone!.GetLong(ZDOVars.s_creator, 0L) != playerId ||
                newStone!.GetLong(ZDOVars.s_creator, 0L) != playerId)
            {
                Reply(sender, "Both stones must be different runestones that you placed.");
                return;
            }
            string group = draftStone.GetString(FieldRegistry.GroupKey, "");
            if (group.Length == 0 || draftStone.GetInt(FieldRegistry.ActiveKey, 1) != 0 ||
                newStone.GetString(FieldRegistry.GroupKey, "").Length != 0)
            {
                Reply(sender, "Select a draft stone, then Shift+E an unlinked stone.");
                return;
            }
            var requesterPosition = GetRequesterPosition(sender);
            if (!requesterPosition.HasValue ||
                Vector3.Distance(requesterPosition.Value, newStone.GetPosition()) > 6f)
            {
                Reply(sender, "Stand beside the new stone to add and finish the draft.");
                return;
            }

            var allStones = FieldRegistry.GetAllStoneZdos();
            var members = allStones
                .Where(z => z.GetString(FieldRegistry.GroupKey, "") == group)
                .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1)).ToList();
            // The limit of fewer than 8 before the add keeps the result at most 8 stones.
            if (members.Count < 2 || members.Count >= 8 ||
                members.All(z => z.m_uid != draftStoneId) ||
                members.Any(z => z.GetLong(ZDOVars.s_creator, 0L) != playerId ||
                    z.GetInt(FieldRegistry.ActiveKey, 1) != 0))
            {
                Reply(sender, "The draft is full or has invalid stone data.");
                return;
            }

            members.Add(newStone);
            var points = members.Select(z => z.GetPosition()).Select(v => new Point2(v.x, v.z)).ToArray();
            var order = PolygonOrdering.Untangle(points);
            bool reordered = !order.Select((value, index) => value == index).All(equal => equal);
            if (reordered) members = order.Select(index => members[index]).ToList();
            InvalidateApprovals(members);
            string? validation = ValidateProposal(group, playerId, members, allStones);
            WriteGroup(members, group, validation == null);
            FieldRegistry.Refresh();
            if (validation != null)
                Reply(sender, $"Draft has {members.Count} stones; could not finish: {validation}");
            else
                Reply(sender, reordered ? $"Field active with {members.Count} stones; polygon order adjusted."
                    : $"Field active with {members.Count} stones.");
        }
        catch (Exception exception)
        {
            BaseProtectionPlugin.Instance.LogError(exception);
            Reply(sender, "Adding and finishing failed; check the server log.");
        }
    }

    /// <summary>
    /// Server handler that takes the requester's stone out of its group from within 6 m. Every
    /// member is first demoted and has its approvals cleared. If two or more stones remain, they
    /// stay a draft in the same group; otherwise the remaining stone is dissolved too.
    /// </summary>
    private static void OnUnlink(long sender, ZDOID stoneId)
    {
        if (!RequirePlayerId(sender, out long playerId)) return;
        try
        {
            var stone = ZDOMan.instance.GetZDO(stoneId);
            if (!IsStone(stone) || stone!.GetLong(ZDOVars.s_creator, 0L) != playerId)
            {
                Reply(sender, "You can only unlink stones that you placed.");
                return;
            }
            var position = GetRequesterPosition(sender);
            if (!position.HasValue || Vector3.Distance(position.Value, stone!.GetPosition()) > 6f)
            {
                Reply(sender, "Stand beside the stone to unlink it.");
                return;
            }
            string group = stone.GetString(FieldRegistry.GroupKey, "");
            if (string.IsNullOrEmpty(group)) { Reply(sender, "This stone is not linked."); return; }
            var members = FieldRegistry.GetAllStoneZdos().Where(z => z.GetString(FieldRegistry.GroupKey, "") == group)
                .OrderBy(z => z.GetInt(FieldRegistry.OrderKey, -1)).ToArray();
            var remaining = members.Where(member => member.m_uid != stoneId).ToArray();
            InvalidateApprovals(members);
            stone.SetOwner(ZNet.GetUID());
            stone.Set(FieldRegistry.GroupKey, "");
            stone.Set(FieldRegistry.OrderKey, -1);
            stone.Set(FieldRegistry.ActiveKey, 0);
            stone.Set(FieldRegistry.ShapeKey, "");
            // WriteGroup renumbers OrderKey from 0, closing the gap. Example: orders 0,1,2,3 with
            // order 1 removed become 0,1,2.
            if (remaining.Length >= 2) WriteGroup(remaining, group, false);
            else foreach (var member in remaining)
            {
                member.SetOwner(ZNet.GetUID());
                member.Set(FieldRegistry.GroupKey, "");
                member.Set(FieldRegistry.OrderKey, -1);
                member.Set(FieldRegistry.ActiveKey, 0);
                member.Set(FieldRegistry.ShapeKey, "");
            }
            FieldRegistry.Refresh();
            Reply(sender, remaining.Length < 2 ? "Field deactivated." :
                $"Draft now has {remaining.Length} stones. Shift+E to finish it.");
        }
        catch (Exception ex)
        {
            BaseProtectionPlugin.Instance.LogError(ex);
            Reply(sender, "Unlinking failed; check the server log.");
        }
    }

}
