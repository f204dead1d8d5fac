/*
 * Pins the BaseProtection.Core library with xUnit facts, each fixing one piece of behaviour by
 * exact inputs and outputs: field creation and its refusal messages, containment, overlap and
 * distance, steering of outside headings, stone ordering and snapping, the consent list format,
 * creature override parsing and spawn policy. Make and Refusal wrap FieldGeometry.TryCreate so a
 * test either gets a field or the refusal text. The first fact runs the pieces in the order a
 * field is placed and then guards spawns; the rest take one piece each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseProtection.Core;
using Xunit;

namespace BaseProtection.Tests;

public class CoreTests
{
    private static Point2 P(double x, double z) => new(x, z);

    /// <summary>
    /// Span limit 100 and area limit 10,000 are loose enough for every shape used here; a refusal
    /// fails the test with its text as the message.
    /// </summary>
    private static FieldGeometry Make(params Point2[] stones)
    {
        Assert.True(FieldGeometry.TryCreate(stones, 100, 10_000, out var field, out var error), error);
        return field;
    }

    /// <summary>
    /// A refusal must hand back no field; its message is returned for the caller to compare.
    /// </summary>
    private static string Refusal(double maxSpan, double maxArea, params Point2[] stones)
    {
        Assert.False(FieldGeometry.TryCreate(stones, maxSpan, maxArea, out var field, out var error));
        Assert.Null(field);
        return error;
    }

    [Fact]
    public void TheLibraryModelsAFieldFromPlacementToSpawns()
    {
        Assert.True(StoneAlignment.TrySnap(P(0, 0), P(10, 1), out var second));
        var circle = Make(P(0, 0), second);
        // 78.54 is π·5², so the two stones are expected to be the ends of a diameter of 10.
        Assert.Equal(78.54, circle.Area, 2);
        Assert.True(circle.Contains(P(5, 4)));
        var order = PolygonOrdering.Untangle(new[] { P(0, 0), P(4, 4), P(4, 0), P(0, 4) });
        // In the given order the edges (0,0)-(4,4) and (4,0)-(0,4) cross; the order 0, 2, 1, 3
        // walks the square's rim instead.
        Assert.Equal(new[] { 0, 2, 1, 3 }, order);
        Assert.Equal("-7;5", CreatorConsent.Format(new long[] { 5, -7 }));
        var policy = new SpawnPolicy { LocationPoints = LocationPointRule.MatchWorkbench };
        foreach (var entry in CreatureOverrideParser.Parse("Boar=Allow").Blocked)
            policy.SetBiomeCreatureBlocked(entry.Key, entry.Value);
        Assert.False(policy.ShouldBlock(SpawnSource.Biome, "Boar"));
        // Boar is allowed by its override, while Troll, never listed, stays blocked.
        Assert.True(policy.ShouldBlock(SpawnSource.Biome, "Troll"));
    }

    [Fact]
    public void TryCreateRefusesInOrder()
    {
        Assert.Equal("A field requires two to eight stones.", Refusal(10, 10, P(0, 0)));
        Assert.Equal("A field requires two to eight stones.", Refusal(10, 10, Enumerable.Range(0, 9).Select(i => P(i, i * i)).ToArray()));
        Assert.Equal("Field limits must be positive.", Refusal(0, 10, P(0, 0), P(1, 0)));
        Assert.Equal("Stone positions must be finite.", Refusal(10, 10, P(0, 0), P(double.NaN, 0)));
        // Stones 0.00001 apart count as one position.
        Assert.Equal("Stones cannot occupy the same position.", Refusal(10, 10, P(0, 0), P(0.00001, 0)));
        Assert.Equal("The two stones exceed the maximum diameter.", Refusal(10, 1000, P(0, 0), P(11, 0)));
        // Only the edge from (5, 0) to (5, 11), of length 11, exceeds the limit of 10.
        Assert.Equal("A polygon edge exceeds the maximum length.", Refusal(10, 1000, P(0, 0), P(5, 0), P(5, 11)));
        Assert.Equal("The polygon crosses itself.", Refusal(10, 1000, P(0, 0), P(4, 4), P(4, 0), P(0, 4)));
        Assert.Equal("The polygon has no area.", Refusal(10, 1000, P(0, 0), P(2, 0), P(4, 0)));
        // The circle on a diameter of 10 has area 78.54, above 78 but within the 79 allowed on the
        // next line, where success leaves no error text.
        Assert.Equal("The field exceeds the maximum area.", Refusal(10, 78, P(0, 0), P(10, 0)));
        Assert.True(FieldGeometry.TryCreate(new[] { P(0, 0), P(10, 0) }, 10, 79, out _, out var none));
        Assert.Equal("", none);
    }

    [Fact]
    public void ContainmentOverlapAndDistance()
    {
        var square = Make(P(0, 0), P(4, 0), P(4, 4), P(0, 4));
        // A point on the edge counts as inside; 0.01 beyond it does not.
        Assert.True(square.Contains(P(4, 2)));
        Assert.False(square.Contains(P(4.01, 2)));
        // (5, 5) lies exactly on the circle round (5, 0) of radius 5, so a circle's boundary
        // counts as inside too.
        Assert.True(Make(P(0, 0), P(10, 0)).Contains(P(5, 5)));

        var inner = Make(P(1, 1), P(2, 1), P(2, 2));
        var touching = Make(P(4, 0), P(8, 0), P(8, 4));
        var apart = Make(P(10, 0), P(14, 0), P(14, 4), P(10, 4));
        var circle = Make(P(20, 2), P(24, 2));
        Assert.True(square.Overlaps(inner) && inner.Overlaps(square));
        // The triangle meets the square only at the corner (4, 0), which already counts as
        // overlap.
        Assert.True(square.Overlaps(touching));
        Assert.False(square.Overlaps(apart));
        // Gaps: from x = 4 to 10 between the squares, and from 14 to 20 between apart and the
        // circle round (22, 2) of radius 2.
        Assert.Equal(6, square.DistanceTo(apart), 6);
        Assert.Equal(6, apart.DistanceTo(circle), 6);
        Assert.Equal(0, Make(P(1, 2), P(3, 2)).DistanceTo(square));
        // The circle round (-12, 2) of radius 2 reaches x = -10; the other starts at x = 20,
        // leaving 30.
        Assert.Equal(30, Make(P(-10, 2), P(-14, 2)).DistanceTo(circle), 6);
        // (27, 2) is 5 from the centre (22, 2), which is 3 beyond the radius.
        Assert.Equal(3, circle.DistanceTo(P(27, 2)), 6);
    }

    [Fact]
    public void SteeringOnlyTurnsAnOutsideHeadingTowardsTheBoundaryWithinRange()
    {
        var circle = Make(P(0, 0), P(10, 0));
        // The circle round (5, 0) of radius 5 has its edge at x = 0, 3 ahead of (-3, 0).
        Assert.True(circle.TrySteerOutside(P(-3, 0), P(1, 0), 8, 1, out var turned, out var distance));
        Assert.Equal(3, distance, 6);
        // Pressure 0.5 clamps to 0.4: outward (-1, 0) by 0.4 plus the side (0, -1), normalised.
        Assert.Equal(-0.4 / Math.Sqrt(1.16), turned.X, 6);
        Assert.Equal(-1 / Math.Sqrt(1.16), turned.Z, 6);
        Assert.True(circle.TrySteerOutside(P(-3, 0), P(1, 0), 8, -1, out var other, out _));
        Assert.Equal(-turned.Z, other.Z, 6);

        // No turn is given from inside the field, when heading away or standing still, or when the
        // edge, 9 away, lies beyond the range of 8.
        Assert.False(circle.TrySteerOutside(P(5, 0), P(1, 0), 8, 1, out _, out _));
        Assert.False(circle.TrySteerOutside(P(-3, 0), P(-1, 0), 8, 1, out _, out _));
        Assert.False(circle.TrySteerOutside(P(-3, 0), P(0, 0), 8, 1, out _, out _));
        Assert.False(circle.TrySteerOutside(P(-9, 0), P(1, 0), 8, 1, out _, out _));
        var square = Make(P(0, 0), P(4, 0), P(4, 4), P(0, 4));
        // From (2, -6) heading straight at the edge z = 0, the square expects a heading purely
        // along that edge.
        Assert.True(square.TrySteerOutside(P(2, -6), P(0, 1), 8, 1, out var slide, out _));
        Assert.Equal((1.0, 0.0), (slide.X, slide.Z));
    }

    [Fact]
    public void OrderingUntanglesAndRanksFourthStoneInsertions()
    {
        Assert.Equal(new[] { 0, 1, 2 }, PolygonOrdering.Untangle(new[] { P(0, 0), P(1, 0), P(0, 1) }));
        var star = new[] { P(0, 0), P(2, 4), P(4, 0), P(0, 2.5), P(4, 2.5) };
        var order = PolygonOrdering.Untangle(star);
        // Only the absence of crossings is checked, not which order is chosen.
        Assert.Equal(0, FieldGeometry.CountCrossings(order.Select(i => star[i]).ToArray()));
        Assert.Throws<ArgumentNullException>(() => PolygonOrdering.Untangle(null!));

        var insertions = PolygonOrdering.FourthStoneInsertions(new[] { P(0, 0), P(4, 0), P(0, 4), P(2, -1) });
        // The first ranked insertion puts stone 3, (2, -1), between stones 0 and 1, giving (0,0),
        // (2,-1), (4,0), (0,4).
        Assert.Equal(new[] { 0, 3, 1, 2 }, insertions[0]);
        Assert.Equal(4, insertions.Count);
        Assert.Throws<ArgumentException>(() => PolygonOrdering.FourthStoneInsertions(new[] { P(0, 0) }));
    }

    [Fact]
    public void AlignmentSnapsToDirectionsAndCornersWithinTheClampedRadius()
    {
        // A second point 0.0005 away gives no direction to snap to.
        Assert.False(StoneAlignment.TrySnap(P(0, 0), P(0.0005, 0), out _));
        Assert.True(StoneAlignment.TrySnap(P(0, 0), P(7, 6), out var diagonal));
        Assert.Equal(diagonal.X, diagonal.Z, 6);

        Assert.True(StoneAlignment.TrySnapCorner(P(0, 0), P(1, 1), P(1.2, -0.1), 30, out var corner));
        Assert.Equal((1, 0), (Math.Round(corner.X, 6), Math.Round(corner.Z, 6)));
        Assert.False(StoneAlignment.TrySnapCorner(P(0, 0), P(0, 0), P(1, 0), 30, out _));
        Assert.False(StoneAlignment.TrySnapCorner(P(0, 0), P(1, 1), P(1, 0), 0, out _));
        // The same candidate is refused with a last argument of 10 and accepted with 30.
        Assert.False(StoneAlignment.TrySnapCorner(P(0, 0), P(20, 0), P(10, 2.6), 10, out _));
        Assert.True(StoneAlignment.TrySnapCorner(P(0, 0), P(20, 0), P(10, 2.6), 30, out _));
        // With no stones to build a corner from, the call fails and the out value still holds the
        // candidate (1, 0).
        Assert.False(StoneAlignment.TrySnapCorner(P(0, 0), new List<Point2>(), P(1, 0), 30, out var unchanged));
        Assert.Equal(1, unchanged.X);
    }

    [Fact]
    public void ConsentListsParseStrictlyAndFormatSorted()
    {
        Assert.True(CreatorConsent.TryParse("", out var empty) && empty.Count == 0);
        // The smallest long is a valid entry, so parsing covers the whole signed range.
        Assert.True(CreatorConsent.TryParse("-9223372036854775808;3", out var two) && two.Count == 2);
        // Refused in turn: a leading space, a trailing separator, zero, a repeat, a non-number, 33
        // entries and a 700-digit string.
        foreach (var bad in new[] { " 1", "1;", "0", "1;1", "x", string.Join(";", Enumerable.Range(1, 33)), new string('1', 700) })
            Assert.False(CreatorConsent.TryParse(bad, out _), bad);
        Assert.Throws<ArgumentException>(() => CreatorConsent.Format(new long[] { 0 }));
        Assert.Throws<ArgumentException>(() => CreatorConsent.Format(new long[] { 4, 4 }));
        // 32 entries is the most Format accepts; 33 throws, matching the parse limit.
        Assert.Equal(32, CreatorConsent.Format(Enumerable.Range(1, 32).Select(i => (long)i)).Split(';').Length);
        Assert.Throws<ArgumentException>(() => CreatorConsent.Format(Enumerable.Range(1, 33).Select(i => (long)i)));
    }

    [Fact]
    public void OverridesWarnOnMalformedAndRepeatedEntries()
    {
        // Entries split on ';' and newlines; ' Troll = block' is trimmed and its value read
        // regardless of case, while names keep their case, so 'troll' is a separate key.
        var result = CreatureOverrideParser.Parse("a==Block; Troll = block\ntroll=Allow;Troll=ALLOW;x=Maybe;=Block;y");
        // Troll ends false because the later 'Troll=ALLOW' wins over 'block'.
        Assert.Equal(new Dictionary<string, bool> { ["Troll"] = false, ["troll"] = false }, result.Blocked);
        Assert.Equal(new[]
        {
            "'a==Block' must be prefab=Allow or prefab=Block.",
            "'Troll' appears more than once; the last value wins.",
            "'x=Maybe' must be prefab=Allow or prefab=Block.",
            "'=Block' must be prefab=Allow or prefab=Block.",
            "'y' must be prefab=Allow or prefab=Block."
        }, result.Warnings);
        Assert.Empty(CreatureOverrideParser.Parse("  ").Warnings);
    }

    [Fact]
    public void SpawnPolicyJudgesEachSourceByItsRule()
    {
        var policy = new SpawnPolicy();
        policy.SetBiomeCreatureBlocked("Boar", false);
        policy.SetBiomeCreatureBlocked("Neck", true);
        Assert.Equal(new[] { false, true, true }, new[] { "Boar", "Neck", null }.Select(name => policy.ShouldBlock(SpawnSource.Biome, name)));
        // A fresh policy blocks raids and lets boss summons through.
        Assert.True(policy.ShouldBlock(SpawnSource.Raid));
        Assert.False(policy.ShouldBlock(SpawnSource.BossSummon));

        var location = new[] { LocationPointRule.Allow, LocationPointRule.MatchWorkbench, LocationPointRule.Block }
            .SelectMany(rule => new[] { false, true }.Select(flag =>
            {
                policy.LocationPoints = rule;
                return policy.ShouldBlock(SpawnSource.LocationPoint, null, flag);
            }));
        // Pairs run the flag false then true for each rule: Allow never blocks, Block always does,
        // and MatchWorkbench blocks only when the flag is false.
        Assert.Equal(new[] { false, false, true, false, true, true }, location);
        policy.PhysicalSpawners = PhysicalSpawnerRule.Block;
        Assert.True(policy.ShouldBlock(SpawnSource.PhysicalSpawner));
        Assert.Throws<ArgumentException>(() => policy.SetBiomeCreatureBlocked(" ", true));
        // An undefined source value throws rather than falling to a default answer.
        Assert.Throws<ArgumentOutOfRangeException>(() => policy.ShouldBlock((SpawnSource)9));
    }
}
