/*
 * Checks hammer repair of a runestone on a host, a peer's repair request judged by the server, and
 * a client request that gets no reply. DamagedStone puts the stone at the origin with 50 health
 * and places the player and a workbench at playerX.
 */
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

public class RepairTests : PluginHost
{
    private GameObject DamagedStone(float playerX)
    {
        var stone = Place(0f, 0f);
        Zdo(stone).Set(ZDOVars.s_health, 50f);
        MoveTo(playerX, 0f);
        Spawn("piece_workbench", playerX, 2f);
        return stone;
    }

    [Fact]
    public void HammerRepairWithinSixMetresRestoresTheStoneAndFartherIsDenied()
    {
        Start();
        var stone = DamagedStone(5f);
        // At 5 m the repair restores 100 health. At 7 m it is denied and health stays at 50.
        Player.Repair(Player.RightItem, stone.GetComponent<Piece>());
        Assert.Equal(100f, stone.GetComponent<WearNTear>().GetHealth());
        Assert.Equal("Repaired", LastMessage);

        Zdo(stone).Set(ZDOVars.s_health, 50f);
        MoveTo(7f, 0f);
        Player.Repair(Player.RightItem, stone.GetComponent<Piece>());
        Assert.Equal(50f, stone.GetComponent<WearNTear>().GetHealth());
        Assert.Contains("Move closer to the runestone and try again.", Messages);
    }

    [Fact]
    public void APeersRepairIsCheckedByTheServerWithoutOwnership()
    {
        Start();
        // The creator is the host, not the peer, yet the server repairs the stone and sends one
        // result holding its id and true.
        var stone = DamagedStone(0f);
        var peer = ZNet.instance.Connect(2L, 200L, new Vector3(1f, 0f, 0f), "peer");
        FromPeer(peer, "BaseProtection.Repair.v1", null, Zdo(stone).m_uid);
        var result = Assert.Single(Sent(peer.m_rpc, "BaseProtection.RepairResult.v1"));
        Assert.Equal((Zdo(stone).m_uid, true), (result.ReadZDOID(), result.ReadBool()));
        Assert.Equal(100f, stone.GetComponent<WearNTear>().GetHealth());
    }

    [Fact]
    public void AClientRequestWithNoReplyTimesOut()
    {
        Start(client: true);
        var stone = DamagedStone(1f);
        Player.Repair(Player.RightItem, stone.GetComponent<Piece>());
        var request = Assert.Single(Sent(ZNet.instance.GetServerPeer().m_rpc, "BaseProtection.Repair.v1"));
        Assert.Equal(Zdo(stone).m_uid, request.ReadZDOID());

        // After 151 frames without a reply the client reports the timeout, and the stone keeps 50
        // health.
        Frames(151);
        Assert.Equal("No repair reply from the server. Try again shortly.", LastMessage);
        Assert.Equal(50f, stone.GetComponent<WearNTear>().GetHealth());
    }
}
