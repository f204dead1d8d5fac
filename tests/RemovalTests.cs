/*
 * Drives stone removal end to end through the PluginHost harness: hammer removals on a host or a
 * client, raw remove requests from connected peers, and how the field registry treats the stones
 * left behind. Host tests check that the ZDO is gone, the stone drop near the spot and the
 * hammer's durability. Peer and client tests read the result packets the plugin sends and feed
 * replies back. Client tests pass client: true, so a removal goes out as a request to the server
 * peer.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

public class RemovalTests : PluginHost
{
    /// <summary>
    /// A result packet holds the stone's ZDOID, the request number echoed from the request, a
    /// success flag and a message, and Results reads them in that order.
    /// </summary>
    private const string RemoveRpc = "BaseProtection.Remove.v1";
    private const string RemoveResultRpc = "BaseProtection.RemoveResult.v1";

    private ItemDrop.ItemData Hammer => Player.RightItem;

    /// <summary>
    /// Spawns a workbench 2 m north of the spot and moves the player there before placing, so the
    /// new stone has a workbench within reach.
    /// </summary>
    private GameObject PlaceBesideWorkbench(float x, float z)
    {
        Spawn("piece_workbench", x, z + 2f);
        MoveTo(x, z);
        return Place(x, z);
    }

    /// <summary>
    /// GameObject.Find returns a single match, so a farther Stone(Clone) makes this return null
    /// even if another one lies close to near.
    /// </summary>
    private static ItemDrop? Drop(Vector3 near) => GameObject.Find("Stone(Clone)")?.GetComponent<ItemDrop>() is { } drop &&
        Vector3.Distance(drop.transform.position, near) < 2f ? drop : null;

    [Fact]
    public void HammerRemovalGoesToTheServerWhichRefundsTenStoneAndShowsFragments()
    {
        Start();
        var stone = PlaceBesideWorkbench(3f, 3f);
        var id = Zdo(stone).m_uid;

        Assert.True(Player.UseRemove(stone.GetComponent<Piece>()));
        Frames(1);

        // One frame is enough for the removal: the ZDO is gone, ten stone drop at the spot, and
        // the hammer drops from 100 to 99 durability.
        Assert.Null(ZDOMan.instance.GetZDO(id));
        Assert.Equal(10, Drop(new Vector3(3f, 0f, 3f))!.m_itemData.m_stack);
        Assert.NotNull(GameObject.Find("TraderRuneVisual_TraderRune fragments"));
        Assert.Equal(99f, Hammer.m_durability);
    }

    [Fact]
    public void RefundIsThreeWithoutACreatorAndNoneUnderTheNoRefundKey()
    {
        Start();
        var orphan = PlaceBesideWorkbench(0f, 0f);
        // A creator of 0 counts as no creator, and the refund falls to three.
        Zdo(orphan).Set(ZDOVars.s_creator, 0L);
        Player.UseRemove(orphan.GetComponent<Piece>());
        Frames(1);
        Assert.Equal(3, Drop(Vector3.zero)!.m_itemData.m_stack);

        // Once this global key is set, the next stone is still removed but leaves no drop near x =
        // 40.
        ZoneSystem.instance.SetGlobalKey((GlobalKeys)24);
        var stone = PlaceBesideWorkbench(40f, 0f);
        var id = Zdo(stone).m_uid;
        Player.UseRemove(stone.GetComponent<Piece>());
        Frames(1);
        Assert.Null(ZDOMan.instance.GetZDO(id));
        Assert.Null(Drop(new Vector3(40f, 0f, 0f)));
    }

    [Fact]
    public void VanillaRemovalDamageAndWearNeverTouchAStone()
    {
        Start();
        var stone = Place(0f, 0f);
        var wall = Place(3f, 0f, WorkbenchPiece());
        var wallId = Zdo(wall).m_uid;
        var peer = ZNet.instance.Connect(2L, 200L, new Vector3(1f, 0f, 0f), "peer");
        var wear = stone.GetComponent<WearNTear>();
        // A 500-point hit leaves the stone whole, while a peer's 30-point hit takes the wall from
        // 100 to 70.
        wear.Damage(new HitData { m_damage = 500f });
        Assert.False(wear.ApplyDamage(500f));
        foreach (var piece in new[] { stone, wall })
            FromPeer(peer, Zdo(piece).m_uid, "RPC_Damage", null, new HitData { m_damage = 30f });
        Assert.Equal(70f, wall.GetComponent<WearNTear>().GetHealth());
        // The vanilla remove RPC from a peer deletes the wall, but the stone keeps its ZDO and
        // full health.
        foreach (var piece in new[] { stone, wall })
            FromPeer(peer, Zdo(piece).m_uid, "RPC_Remove", null, false);
        Frames(20);
        Assert.Equal(100f, wear.GetHealth());
        Assert.NotNull(Zdo(stone));
        Assert.Null(ZDOMan.instance.GetZDO(wallId));
    }

    [Fact]
    public void APeerRemovesItsOwnStoneAndAnAdminPeerAnotherPlayersStone()
    {
        Start();
        var own = Place(0f, 0f);
        var id = Zdo(own).m_uid;
        // Creator 200 matches the peer's second Connect argument, so this stone is the peer's own.
        // The other stone keeps the host as creator and is removed by the peer that is on the
        // admin list.
        Zdo(own).Set(ZDOVars.s_creator, 200L);
        var other = Zdo(Place(0f, 10f)).m_uid;
        var peer = ZNet.instance.Connect(2L, 200L, new Vector3(1f, 0f, 0f), "peer");
        ZNet.instance.m_adminList.Add("admin");
        var admin = ZNet.instance.Connect(3L, 300L, new Vector3(0f, 0f, 9f), "admin");

        FromPeer(peer, RemoveRpc, null, id, 7L);
        FromPeer(admin, RemoveRpc, null, other, 8L);
        Frames(1);
        Assert.Null(ZDOMan.instance.GetZDO(id));
        Assert.Null(ZDOMan.instance.GetZDO(other));
        Assert.Equal(10, Drop(Vector3.zero)!.m_itemData.m_stack);

        Frames(310);
        // Each peer gets one reply that echoes its own request number (7 or 8), with success and
        // an empty message.
        Assert.Equal(new[] { (id, 7L, true, "") }, Results(peer));
        Assert.Equal(new[] { (other, 8L, true, "") }, Results(admin));
    }

    private static (ZDOID, long, bool, string)[] Results(ZNetPeer peer) => Sent(peer.m_rpc, RemoveResultRpc)
        .Select(r => (r.ReadZDOID(), r.ReadLong(), r.ReadBool(), r.ReadString())).ToArray();

    [Fact]
    public void APeerStandingTooFarIsDeniedAndANonOwnerIsRefused()
    {
        Start();
        var stone = Place(0f, 0f);
        var id = Zdo(stone).m_uid;
        var peer = ZNet.instance.Connect(2L, 200L, new Vector3(10f, 0f, 0f), "peer");
        Zdo(stone).Set(ZDOVars.s_creator, 200L);

        // The first request fails on distance, 10 m from the stone. Moving the peer's character
        // ZDO to 1 m clears that check, so the second request fails only on ownership once the
        // host is the creator.
        FromPeer(peer, RemoveRpc, null, id, 7L);
        Zdo(stone).Set(ZDOVars.s_creator, HostPlayerId);
        ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(new Vector3(1f, 0f, 0f));
        FromPeer(peer, RemoveRpc, null, id, 8L);

        Assert.Equal(new[]
        {
            (id, 7L, false, "Move closer to the runestone and try again."),
            (id, 8L, false, "Only the stone owner or a server admin can remove it.")
        }, Results(peer));
        Assert.NotNull(ZDOMan.instance.GetZDO(id));
    }

    [Fact]
    public void AClientGetsItsDurabilityBackOnADenialAndOnTheTimeOut()
    {
        // The client charges one durability point when the request is sent, and a denial refunds
        // it and shows the server's message.
        Start(client: true);
        var stone = PlaceBesideWorkbench(0f, 0f);
        var id = Zdo(stone).m_uid;
        var server = ZNet.instance.GetServerPeer();

        Assert.True(Player.UseRemove(stone.GetComponent<Piece>()));
        Assert.Equal(99f, Hammer.m_durability);
        var request = Sent(server.m_rpc, RemoveRpc).Last();
        Assert.Equal(id, request.ReadZDOID());
        FromPeer(server, RemoveResultRpc, null, id, request.ReadLong(), false, "Move closer to the runestone and try again.");
        Assert.Equal(100f, Hammer.m_durability);
        Assert.Equal("Move closer to the runestone and try again.", LastMessage);

        // With no reply, after 151 frames the timeout message appears and the point is refunded
        // again.
        Player.UseRemove(stone.GetComponent<Piece>());
        Frames(151);
        Assert.Equal("No removal reply from the server. Try again shortly.", LastMessage);
        Assert.Equal(100f, Hammer.m_durability);
    }

    [Fact]
    public void AConfirmedRemovalWhoseStoneStaysTellsTheClientToReconnect()
    {
        Start(client: true);
        var stone = PlaceBesideWorkbench(0f, 0f);
        var server = ZNet.instance.GetServerPeer();
        Player.UseRemove(stone.GetComponent<Piece>());
        var request = Sent(server.m_rpc, RemoveRpc).Last();
        // A success reply is not refunded, so the hammer stays at 99. If the stone still exists
        // locally after the wait, the client is told to reconnect.
        FromPeer(server, RemoveResultRpc, null, request.ReadZDOID(), request.ReadLong(), true, "");

        Frames(151);
        Assert.StartsWith("The server removed this runestone, but your client still shows it.", LastMessage);
        Assert.Equal(99f, Hammer.m_durability);
    }

    [Fact]
    public void AClientCannotRemoveAnotherPlayersStone()
    {
        Start(client: true);
        var stone = PlaceBesideWorkbench(0f, 0f);
        Zdo(stone).Set(ZDOVars.s_creator, 77L);
        // Ownership is checked on the client first: creator 77 is not this player, so UseRemove
        // returns false and nothing is sent.
        Assert.False(Player.UseRemove(stone.GetComponent<Piece>()));
        Assert.Equal("Only the stone owner or a server admin can remove it.", LastMessage);
        Assert.Empty(Sent(ZNet.instance.GetServerPeer().m_rpc, RemoveRpc));
    }

    [Fact]
    public void ADestroyedStoneLeavesAValidActiveFieldOrDissolvesItsGroup()
    {
        Start();
        Spawn("piece_workbench", 2f, 2f);
        // Three stones form a triangle with the workbench at (2, 2). Removing the third must
        // renumber the other two as 0 and 1 and rewrite the shape as their x,z pairs.
        var stones = Field((0f, 0f), (4f, 0f), (2f, 4f));
        Player.UseRemove(stones[2].GetComponent<Piece>());
        Frames(1);

        Assert.True(Active(stones[0]) && Active(stones[1]));
        Assert.Equal(new[] { 0, 1 }, stones.Take(2).Select(s => Zdo(s).GetInt("baseprotection_order", -1)));
        Assert.Equal("0,0;4,0", Zdo(stones[0]).GetString("baseprotection_shape", ""));

        // A single remaining stone loses its group and stays inactive.
        Player.UseRemove(stones[1].GetComponent<Piece>());
        Frames(1);
        Assert.Equal("", Group(stones[0]));
        Assert.False(Active(stones[0]));
    }

    [Fact]
    public void ARemainingOutlineThatNoLongerValidatesBecomesADraft()
    {
        Start();
        Spawn("piece_workbench", 2f, 2f);
        var stones = Field((0f, 0f), (4f, 0f), (4f, 4f), (0f, 4f));
        // The limit is lowered after the 16 m² square is active. Removing the fourth stone leaves
        // an 8 m² triangle, over 5, so the three stones stay grouped as an inactive draft.
        Plugin.MaxArea.Value = 5f;
        Player.UseRemove(stones[3].GetComponent<Piece>());
        Frames(1);

        Assert.False(Active(stones[0]));
        Assert.Equal(Group(stones[0]), Group(stones[2]));
        Assert.Contains(Log, line => line.Contains("became an inactive draft after a stone was destroyed"));
    }
}
