/*
 * Covers what other players and the network can do to fields. Another player's character approves
 * a draft near its structures through the consent call, and the approval is stored on the stones.
 * The server publishes field snapshots and answers requests with a cooldown. A client accepts only
 * well-formed, newer snapshots from its own server. The server drops routed calls that claim
 * another sender, and it keeps control of stone data, destruction and ownership when clients send
 * network objects. A snapshot holds a protocol int, a revision long and a body byte array with a
 * field count, then each field's group, owner, point count and coordinate pairs.
 */
using System;
using System.Linq;
using BaseProtection.Plugin;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

public class OtherPlayersTests : PluginHost
{
    /// <summary>
    /// Call names that the server and clients must register exactly as written, version suffix
    /// included.
    /// </summary>
    private const string ConsentRpc = "BaseProtection.Consent.v1";
    private const string SnapshotRpc = "BaseProtection.FieldSnapshot.v1";
    private const string SnapshotRequestRpc = "BaseProtection.FieldSnapshotRequest.v1";

    /// <summary>
    /// Creates a wall network object at (x,0,z) credited to creator; the creator id decides which
    /// player a structure belongs to.
    /// </summary>
    private static ZDO Structure(long creator, float x, float z)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "wood_wall".GetStableHashCode());
        zdo.Set(ZDOVars.s_creator, creator);
        return zdo;
    }

    /// <summary>
    /// Connects peer uid 2 with character 200 placed at (x,0,0); 200 is the creator id used for
    /// that player's structures and approvals.
    /// </summary>
    private ZNetPeer Peer(float x = 1f) => ZNet.instance.Connect(2L, 200L, new Vector3(x, 0f, 0f), "peer");

    [Fact]
    public void APeerApprovesADraftNearItsStructuresSoTheOwnerCanFinishAndWithdrawingDeactivates()
    {
        Start();
        WorkbenchPiece();
        var stones = Draft((0f, 0f), (4f, 0f));
        // A structure by character 200 at (8,0) is near the draft, so finishing is refused until
        // that character approves.
        Structure(200L, 8f, 0f);
        var peer = Peer();
        Use(stones[1], shift: true);
        Assert.StartsWith("The field is too close to another player's structure.", LastMessage);

        // Consent for the draft's first stone is confirmed to the peer and stored on the stones as
        // the consent list "200".
        FromPeer(peer, ConsentRpc, null, Zdo(stones[0]).m_uid);
        Assert.Equal("You approved this draft field near structures placed by this character.", Replies(peer).Last());
        Assert.Equal("200", Zdo(stones[1]).GetString("baseprotection_consents", ""));
        Use(stones[1], shift: true);
        Assert.Equal("Field active with 2 stones.", LastMessage);

        // A second consent call toggles the approval off, and the active field goes back to being
        // a draft.
        FromPeer(peer, ConsentRpc, null, Zdo(stones[0]).m_uid);
        Assert.Equal("Approval withdrawn. The field is now a draft.", Replies(peer).Last());
        Assert.False(Active(stones[0]));
    }

    [Fact]
    public void ApprovalRefusals()
    {
        Start();
        WorkbenchPiece();
        var crossed = Draft((0f, 0f), (4f, 4f), (4f, 0f), (0f, 4f));
        // Clearing the selection keeps the second draft from joining the crossed one.
        RunestoneInteraction.ClearSelection();
        Spawn("piece_workbench", 42f, 2f);
        var circle = Draft((40f, 0f), (44f, 0f));
        var peer = Peer();

        // Four attempts give the four replies in order: the crossed draft's order has not been
        // fixed; the peer, moved to (41,0), has no structures near it; approval is not needed once
        // the buffer is 0; and the approver itself made the stones.
        FromPeer(peer, ConsentRpc, null, Zdo(crossed[0]).m_uid);
        ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(new Vector3(41f, 0f, 0f));
        FromPeer(peer, ConsentRpc, null, Zdo(circle[0]).m_uid);
        Plugin.ForeignStructureBuffer.Value = 0f;
        FromPeer(peer, ConsentRpc, null, Zdo(circle[0]).m_uid);
        // Once character 200 is the creator of the stones, the peer would be approving its own
        // field.
        foreach (var stone in circle) Zdo(stone).Set(ZDOVars.s_creator, 200L);
        FromPeer(peer, ConsentRpc, null, Zdo(circle[0]).m_uid);

        Assert.Equal(new[]
        {
            "Ask the field owner to Shift+Use a draft stone once to fix its order before approval.",
            "This character has no structures within the field's protected area or buffer.",
            "Structure approval is unnecessary while the server's foreign structure buffer is disabled.",
            "Only another builder can approve a valid field."
        }, Replies(peer));
    }

    [Fact]
    public void TheServerPublishesChangedFieldsAndAnswersRequestsWithACooldown()
    {
        Start();
        var peer = Peer(100f);
        // Letting a second pass first counts the snapshots the peer got before any field exists.
        Second();
        int published = Sent(peer.m_rpc, SnapshotRpc).Count;
        // Activating a field sends exactly one new snapshot: protocol 1, a revision, and a body
        // with 1 field.
        Field((0f, 0f), (10f, 0f));
        var snapshot = Sent(peer.m_rpc, SnapshotRpc).Last().ReadPackage();
        Assert.Equal(published + 1, Sent(peer.m_rpc, SnapshotRpc).Count);
        Assert.Equal(1, snapshot.ReadInt());
        long revision = snapshot.ReadLong();
        var body = new ZPackage(snapshot.ReadByteArray());
        Assert.Equal(1, body.ReadInt());

        // A quiet second with nothing changed sends nothing more.
        Second();
        Assert.Equal(published + 1, Sent(peer.m_rpc, SnapshotRpc).Count);
        // Of two requests in a row only one is answered, with the same revision; the other falls
        // inside the cooldown.
        FromPeer(peer, SnapshotRequestRpc);
        FromPeer(peer, SnapshotRequestRpc);
        Assert.Equal(published + 2, Sent(peer.m_rpc, SnapshotRpc).Count);
        var answer = Sent(peer.m_rpc, SnapshotRpc).Last().ReadPackage();
        answer.ReadInt();
        Assert.Equal(revision, answer.ReadLong());
        // After 51 frames a new request is answered again.
        Frames(51);
        FromPeer(peer, SnapshotRequestRpc);
        Assert.Equal(published + 3, Sent(peer.m_rpc, SnapshotRpc).Count);
    }

    /// <summary>
    /// Body with one field: count 1, group id, owner, point count (half the number of values), then
    /// the x,z values as doubles.
    /// </summary>
    private static Action<ZPackage> OneField(string group, long owner, params double[] coordinates) => pkg =>
    {
        pkg.Write(1);
        pkg.Write(group);
        pkg.Write(owner);
        pkg.Write(coordinates.Length / 2);
        foreach (var value in coordinates) pkg.Write(value);
    };

    [Fact]
    public void AClientRequestsAppliesAndDrawsTheServersFields()
    {
        Start(client: true);
        var server = ZNet.instance.GetServerPeer();
        // A client asks once at start, and nothing counts as inside a field until an answer
        // arrives.
        Assert.Single(Sent(server.m_rpc, SnapshotRequestRpc));
        Assert.False(FieldRegistry.Contains(new Vector3(5f, 0f, 0f)));

        // Revision 3 with field g, a circle from (0,0) to (10,0), is applied, so (5,0) is inside.
        FromPeer(server, SnapshotRpc, null, Snapshot(3, OneField("g", 100L, 0, 0, 10, 0)));
        Assert.True(FieldRegistry.Contains(new Vector3(5f, 0f, 0f)));
        // Revision 2 is older than 3, so field h around (55,0) is ignored.
        FromPeer(server, SnapshotRpc, null, Snapshot(2, OneField("h", 100L, 50, 0, 60, 0)));
        Assert.False(FieldRegistry.Contains(new Vector3(55f, 0f, 0f)));

        Plugin.BoundaryVisibility.Value = BoundaryDisplayMode.AlwaysShow;
        Second();
        Assert.True(FieldRegistry.Contains(new Vector3(5f, 0f, 0f)));
        Assert.Equal(96, GameObject.Find("BaseProtection field outline").GetComponent<LineRenderer>().positionCount);
        // Revision 4 replaces the whole set; g moves to (300,0)-(310,0), and a second later no
        // outline object remains.
        FromPeer(server, SnapshotRpc, null, Snapshot(4, OneField("g", 100L, 300, 0, 310, 0)));
        Second();
        Assert.Null(GameObject.Find("BaseProtection field outline"));
    }

    [Fact]
    public void AClientRejectsMalformedSnapshots()
    {
        Start(client: true);
        var server = ZNet.instance.GetServerPeer();
        // Each entry breaks one rule: protocol 2, data left over after the fields, a group id of
        // 129 characters, owner 0, a single point, a coordinate of 2,000,000, NaN, a crossed
        // four-point shape, a field count of 16,385, and a count of 2 with only one field present.
        var bad = new[]
        {
            Snapshot(1, OneField("g", 100L, 0, 0, 10, 0), protocol: 2),
            Snapshot(1, pkg => { OneField("g", 100L, 0, 0, 10, 0)(pkg); pkg.Write(0); }),
            Snapshot(1, OneField(new string('g', 129), 100L, 0, 0, 10, 0)),
            Snapshot(1, OneField("g", 0L, 0, 0, 10, 0)),
            Snapshot(1, OneField("g", 100L, 0, 0)),
            Snapshot(1, OneField("g", 100L, 0, 0, 2_000_000, 0)),
            Snapshot(1, OneField("g", 100L, 0, 0, double.NaN, 0)),
            Snapshot(1, OneField("g", 100L, 0, 0, 4, 4, 4, 0, 0, 4)),
            Snapshot(1, pkg => pkg.Write(16_385)),
            Snapshot(1, pkg => { pkg.Write(2); OneField("g", 100L, 0, 0, 10, 0)(pkg); }),
        };
        foreach (var snapshot in bad) FromPeer(server, SnapshotRpc, null, snapshot);
        // Claims a body of 40 bytes but ends there, so reading it fails and the package is
        // dropped.
        var truncated = new ZPackage();
        truncated.Write(1);
        truncated.Write(1L);
        truncated.Write(40);
        FromPeer(server, SnapshotRpc, null, truncated);
        // A well-formed snapshot from a peer other than the server is ignored too.
        var stranger = ZNet.instance.Connect(9L);
        FromPeer(stranger, SnapshotRpc, null, Snapshot(1, OneField("g", 100L, 0, 0, 10, 0)));

        // After all of these the client still has no server snapshot.
        Assert.False(FieldRegistry.HasServerSnapshot);
    }

    [Fact]
    public void ARoutedCallClaimingAnotherSenderIsDropped()
    {
        Start();
        var stones = new[] { Place(0f, 0f), Place(1f, 0f) };
        var peer = Peer();
        foreach (var stone in stones) Zdo(stone).Set(ZDOVars.s_creator, 200L);
        // The routed call says sender 99 but arrives from peer 2, so it is dropped with no reply
        // and no link.
        FromPeer(peer, "BaseProtection.Link.v1", 99L, Zdo(stones[0]).m_uid, Zdo(stones[1]).m_uid);
        Assert.Empty(peer.m_rpc.m_sent);
        Assert.Equal("", Group(stones[1]));

        // Without a claimed sender the link goes through, because character 200 made both stones.
        FromPeer(peer, "BaseProtection.Link.v1", null, Zdo(stones[0]).m_uid, Zdo(stones[1]).m_uid);
        Assert.Equal("Draft has 2 stones. Shift+E a draft stone to finish.", Replies(peer).Single());
    }

    /// <summary>
    /// Builds the network-object data a client sends: the removed ids, then for each entry its id,
    /// fixed header values with owner 2 and position (1,0,1), and its serialized data, ending with
    /// ZDOID.None.
    /// </summary>
    private static ZPackage ZdoData(ZDOID[] removed, params (ZDOID Id, ZDO Data)[] entries)
    {
        var pkg = new ZPackage();
        pkg.Write(removed.Length);
        foreach (var id in removed) pkg.Write(id);
        foreach (var (id, data) in entries)
        {
            pkg.Write(id);
            pkg.Write((ushort)1);
            pkg.Write(1u);
            pkg.Write(2L);
            pkg.Write(new Vector3(1f, 0f, 1f));
            var bytes = new ZPackage();
            data.Serialize(bytes);
            pkg.Write(bytes.GetArray());
        }
        pkg.Write(ZDOID.None);
        pkg.SetPos(0);
        return pkg;
    }

    /// <summary>
    /// A bare network object with the given prefab, a group string and creator 200.
    /// </summary>
    private static ZDO Data(string prefab, string group = "")
    {
        var zdo = new ZDO();
        zdo.SetPrefab(prefab.GetStableHashCode());
        zdo.Set("baseprotection_group", group);
        zdo.Set(ZDOVars.s_creator, 200L);
        return zdo;
    }

    [Fact]
    public void TheServerKeepsItsStonesFromClientDataDestroysAndOwnershipChanges()
    {
        Start();
        WorkbenchPiece();
        var stone = Place(0f, 0f);
        var id = Zdo(stone).m_uid;
        var peer = Peer();
        // A peer trying to take ownership is refused, and the host stays owner.
        Zdo(stone).SetOwner(2L);
        Assert.Equal(HostUid, Zdo(stone).GetOwner());

        var wall = new ZDOID(2L, 50u);
        // One package tries to remove the stone and rewrite it as a wall in group hack, and also
        // adds a real wall; the stone keeps its empty group and its position, while the wall is
        // accepted.
        ZDOMan.instance.RPC_ZDOData(peer.m_rpc, ZdoData(new[] { id }, (id, Data("wood_wall", "hack")), (wall, Data("wood_wall"))));
        Assert.Equal("", Group(stone));
        Assert.Equal(new Vector3(0f, 0f, 0f), Zdo(stone).GetPosition());
        Assert.NotNull(ZDOMan.instance.GetZDO(wall));

        // Destroy batch of count 2: the stone survives and only the wall is removed.
        var batch = new ZPackage();
        batch.Write(2);
        batch.Write(id);
        batch.Write(wall);
        FromPeer(peer, "DestroyZDO", null, batch);
        Assert.NotNull(ZDOMan.instance.GetZDO(id));
        Assert.Null(ZDOMan.instance.GetZDO(wall));

        // Even writing the owner field directly is undone within a second.
        Zdo(stone).m_owner = 2L;
        Second();
        Assert.Equal(HostUid, Zdo(stone).GetOwner());
    }

    [Fact]
    public void AStoneMadeByAClientIsResetAndOneUnderAnotherPeersIdIsDestroyed()
    {
        Start();
        var peer = Peer();
        var own = new ZDOID(2L, 60u);
        var foreign = new ZDOID(77L, 61u);
        // Two stones arrive from the client: one under the peer's own uid 2, and one under uid 77,
        // which is not that peer.
        ZDOMan.instance.RPC_ZDOData(peer.m_rpc, ZdoData(Array.Empty<ZDOID>(),
            (own, Data(BaseProtectionPlugin.StonePrefabName, "injected")),
            (foreign, Data(BaseProtectionPlugin.StonePrefabName, "injected"))));

        Frames(1);
        var made = ZDOMan.instance.GetZDO(own);
        // The stone under the peer's own id is kept but reset to an empty group, order -1 and host
        // ownership; the one under another peer's id is destroyed.
        Assert.Equal(("", -1, HostUid), (made.GetString("baseprotection_group", "?"), made.GetInt("baseprotection_order", 0), made.GetOwner()));
        Assert.Null(ZDOMan.instance.GetZDO(foreign));
    }
}
