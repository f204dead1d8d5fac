/*
 * Exercises FieldRegistry directly, the server's finishing limits, and its handling of malformed
 * packets. Stone builds bare ZDOs carrying the group, order, active and consent keys, so Build can
 * be fed exact combinations. The limit tests place real stones and read LastMessage. The last test
 * hands crafted packages to the network handlers and checks that no ZDO changes.
 */
using System.Linq;
using BaseProtection.Plugin;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

/// <summary>The registry's grouping rules, the server's finishing limits and its packet filters.</summary>
public class RulesTests : PluginHost
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test runs after its own Start.
    /// </summary>
    public RulesTests() => Start();

    private static ZDO Stone(float x, int order, long creator = HostPlayerId, int active = 1, string consents = "")
    {
        // z is x² mod 7: x = 0, 3, 5 gives z = 0, 2, 4, three points not on one line, and x = 300
        // gives z = 1.
        var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, x * x % 7f), BaseProtectionPlugin.StonePrefabName.GetStableHashCode());
        zdo.Set(ZDOVars.s_creator, creator);
        zdo.Set("baseprotection_group", "g");
        zdo.Set("baseprotection_order", order);
        zdo.Set("baseprotection_active", active);
        zdo.Set("baseprotection_consents", consents);
        return zdo;
    }

    [Fact]
    public void BuildNeedsActiveStonesOfOneCreatorWithMatchingConsentsAndDistinctOrders()
    {
        // The stones are passed out of order, and the vertices come back sorted by order, so x
        // reads 0, 3, 5.
        var field = FieldRegistry.Build("g", new[] { Stone(3f, 1), Stone(0f, 0), Stone(5f, 2) });
        Assert.Equal(HostPlayerId, field!.OwnerId);
        Assert.Equal(new[] { 0f, 3f, 5f }, field.Vertices.Select(v => v.x));

        // Build returns null for a lone stone, an inactive stone, mixed creators, creator 0,
        // differing consents, consents of x on both, a duplicate order, a negative order, and
        // stones 300 m apart.
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0), Stone(3f, 1, active: 0) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0), Stone(3f, 1, creator: 7L) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0, creator: 0L), Stone(3f, 1, creator: 0L) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0, consents: "7"), Stone(3f, 1) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0, consents: "x"), Stone(3f, 1, consents: "x") }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 1), Stone(3f, 1) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, -1), Stone(3f, 1) }));
        Assert.Null(FieldRegistry.Build("g", new[] { Stone(0f, 0), Stone(300f, 1) }));
    }

    [Fact]
    public void ShapesRoundTripAndRejectMalformedText()
    {
        // Encoding drops y and writes the numbers in their shortest form.
        var encoded = FieldRegistry.EncodeShape(new[] { new Vector3(1.5f, 9f, 2.25f), new Vector3(3f, 0f, 4f) });
        Assert.Equal("1.5,2.25;3,4", encoded);
        Assert.True(FieldRegistry.TryDecodeShape(encoded, out var points));
        Assert.Equal(new[] { (1.5, 2.25), (3.0, 4.0) }, points.Select(p => (p.X, p.Z)));
        // Rejected texts are an empty string, one point, a trailing separator, a missing
        // coordinate, a non-number, three coordinates and nine points, and out is empty each time.
        foreach (var bad in new[] { "", "1,2", "1,2;3,4;", "1,2;3", "1,2;a,4", "1,2,3;4,5", string.Join(";", Enumerable.Repeat("1,2", 9)) })
        {
            Assert.False(FieldRegistry.TryDecodeShape(bad, out var none), bad);
            Assert.Empty(none);
        }
    }

    [Fact]
    public void FinishingIsRefusedNearAnotherFieldAndOverThePlayersLimits()
    {
        Field((0f, 0f), (10f, 0f));
        Field((12f, 0f), (16f, 0f));
        Assert.Equal("This field is too close to another field.", LastMessage);

        Plugin.MaxFieldsPerPlayer.Value = 1;
        Spawn("piece_workbench", 42f, 2f);
        // With one field active and the limit at 1, the new pair stays a draft.
        var draft = Field((40f, 0f), (44f, 0f));
        Assert.Equal("You have reached your field limit.", LastMessage);

        Plugin.MaxFieldsPerPlayer.Value = 4;
        Plugin.MaxTotalAreaPerPlayer.Value = 80f;
        Use(draft[1], shift: true);
        // 13 m² needed plus 79 m² used makes 92 m², which is over the 80 m² limit.
        Assert.Equal("Field needs 13 m²; your other fields use 79 m²; the per-player limit is 80 m².", LastMessage);

        Plugin.MaxTotalAreaPerPlayer.Value = 1000f;
        // A 3 m edge limit rejects the 4 m pair and leaves it inactive.
        Plugin.MaxEdge.Value = 3f;
        Use(draft[1], shift: true);
        Assert.Equal("The two stones exceed the maximum diameter.", LastMessage);
        Assert.False(Active(draft[0]));

        Plugin.MaxEdge.Value = 200f;
        Use(draft[1], shift: true);
        Assert.Equal("Field active with 2 stones.", LastMessage);
    }

    [Fact]
    public void AFieldCannotGrowPastEightStones()
    {
        var stones = Draft(Enumerable.Range(0, 8).Select(i => (i * 2f, i % 2 * 3f)).ToArray());
        Assert.Equal("Draft has 8 stones. Shift+E a draft stone to finish.", LastMessage);
        MoveTo(0f, 6f);
        Use(Place(0f, 6f));
        Assert.Equal("This field already has eight stones or has invalid link data.", LastMessage);
        Assert.All(stones, s => Assert.Equal(Group(stones[0]), Group(s)));
    }

    [Fact]
    public void PacketFiltersDropMalformedPackets()
    {
        WorkbenchPiece();
        var peer = ZNet.instance.Connect(2L, 200L, Vector3.zero, "peer");
        var wall = ZDOMan.instance.CreateNewZDO(Vector3.zero, "wood_wall".GetStableHashCode());

        // The count says three IDs but only one follows, so the request is dropped and the wall
        // survives.
        var overcount = new ZPackage();
        overcount.Write(3);
        overcount.Write(wall.m_uid);
        FromPeer(peer, "DestroyZDO", null, overcount);
        Assert.NotNull(ZDOMan.instance.GetZDO(wall.m_uid));

        // SetPos(0) rewinds the package so the handler reads it from the start, and no ZDO with
        // this id appears.
        var unterminated = new ZPackage();
        unterminated.Write(0);
        unterminated.Write(new ZDOID(2L, 9u));
        unterminated.Write((ushort)1);
        unterminated.Write(1u);
        unterminated.Write(2L);
        unterminated.Write(Vector3.zero);
        unterminated.Write(-4);
        unterminated.SetPos(0);
        ZDOMan.instance.RPC_ZDOData(peer.m_rpc, unterminated);
        Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(2L, 9u)));

        // A routed RPC holding only one long must be handled without throwing.
        var shortRouted = new ZPackage();
        shortRouted.Write(1L);
        shortRouted.SetPos(0);
        ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, shortRouted);
        var batch = new ZPackage();
        batch.Write(1);
        batch.Write(wall.m_uid);
        // A new ZNetPeer that shares uid 2 but is not the connected peer object sends a
        // well-formed batch, and the wall still stays.
        FromPeer(new ZNetPeer { m_uid = 2L }, "DestroyZDO", null, batch);
        Assert.NotNull(ZDOMan.instance.GetZDO(wall.m_uid));
    }
}
