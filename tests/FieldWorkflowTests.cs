/*
 * Follows the runestone linking steps as a player performs them. Placing a stone selects it for
 * Ctrl snapping. E links stones into a draft, which writes a shared group id, an order and a shape
 * onto each stone's network data. Shift+E turns a draft into an active field, and Ctrl+E unlinks a
 * stone. The constructor starts every test as the host; the tests act through Place, Use and
 * MoveTo and read results from messages, hover text, stone data and FieldRegistry. The last tests
 * check the outline drawn for fields and drafts.
 */
using System.Linq;
using BaseProtection.Plugin;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

public class FieldWorkflowTests : PluginHost
{
    public FieldWorkflowTests() => Start();

    [Fact]
    public void PlacingSelectsForSnappingUseSelectsAndHoverShowsStateAndEdges()
    {
        var first = Place(0f, 0f);
        Assert.Equal("Runestone selected for Ctrl snapping.", LastMessage);
        var second = Place(3f, 4f);
        var hover = second.GetComponent<RunestoneInteraction>();
        // A stone that is not linked yet shows Unlinked and offers E to select it or add it.
        Assert.StartsWith("Linked Runestone (Unlinked)\n[<color=yellow>E</color>] Select / add", hover.GetHoverText());

        Use(first);
        Assert.StartsWith("Runestone selected.", LastMessage);
        // Once the first stone is selected, hover on the second shows the edge from (0,0) to
        // (3,4), which is 5 m, against the default 200 m limit.
        Assert.Contains("Next edge: 5.0 m / 200 m max", hover.GetHoverText());
        Plugin.MaxEdge.Value = 4f;
        // Lowering MaxEdge to 4 shows the same 5 m edge in red, because it is now too long.
        Assert.Contains("<color=red>5.0 m / 4 m max</color>", hover.GetHoverText());
        Assert.Contains("Selected for next placement", first.GetComponent<RunestoneInteraction>().GetHoverText());
        // The placement ghost shows the Loading state instead of link details.
        Assert.Equal("Linked Runestone (Loading)\nRunestone network data is loading",
            Player.GetPlacementGhost().GetComponent<RunestoneInteraction>().GetHoverText());
    }

    [Fact]
    public void UseOnASecondOwnStoneLinksADraftThatAThirdStoneJoins()
    {
        var stones = Draft((0f, 0f), (4f, 0f));
        Assert.Equal("Draft has 2 stones. Shift+E a draft stone to finish.", LastMessage);
        var group = Group(stones[0]);
        // The group id is 32 characters long and shared by every stone in the draft.
        Assert.Equal(32, group.Length);
        // Order follows the order of linking, 0 then 1, and every stone holds the same shape
        // string of x,z pairs separated by semicolons.
        Assert.Equal(new[] { 0, 1 }, stones.Select(s => Zdo(s).GetInt("baseprotection_order", -1)));
        Assert.All(stones, s => Assert.Equal("0,0;4,0", Zdo(s).GetString("baseprotection_shape", "")));
        Assert.StartsWith("Linked Runestone (Draft)", stones[0].GetComponent<RunestoneInteraction>().GetHoverText());

        // The player has to stand beside the target stone to link it, so it moves to (2,3) before
        // placing and using the third stone.
        MoveTo(2f, 3f);
        var third = Place(2f, 3f);
        Use(third);
        Assert.Equal("Draft has 3 stones. Shift+E a draft stone to finish.", LastMessage);
        Assert.Equal(group, Group(third));

        // The stone at (20,0) is out of reach from where the player stands, so linking it to the
        // selected stones[1] is refused and its group stays empty.
        var far = Place(20f, 0f);
        Use(stones[1]);
        Use(far);
        Assert.Equal("Stand beside the target stone to link it.", LastMessage);
        Assert.Equal("", Group(far));
    }

    [Fact]
    public void ShiftUseFinishesAndUntanglesACrossedOrder()
    {
        // In this order the edges cross; finishing reorders the stones into a square and says the
        // order was adjusted, so the centre (2,2) is inside and (6,2) is not.
        var stones = Field((0f, 0f), (4f, 4f), (4f, 0f), (0f, 4f));
        Assert.Equal("Field active with 4 stones; polygon order adjusted.", LastMessage);
        Assert.All(stones, s => Assert.True(Active(s)));
        Assert.True(FieldRegistry.Contains(new Vector3(2f, 0f, 2f)));
        Assert.False(FieldRegistry.Contains(new Vector3(6f, 0f, 2f)));
    }

    [Fact]
    public void ShiftUseOnAnUnlinkedStoneAddsItToTheSelectedDraftAndFinishes()
    {
        var stones = Draft((0f, 0f), (4f, 0f));
        MoveTo(2f, 4f);
        var added = Place(2f, 4f);
        // Shift+E on an unlinked stone while a draft is selected adds the stone and finishes the
        // draft in one step, giving 3 stones.
        Use(added, shift: true);
        Assert.Equal("Field active with 3 stones.", LastMessage);
        Assert.Equal(Group(stones[0]), Group(added));
        Assert.True(Active(added));
    }

    [Fact]
    public void CtrlUseUnlinksAndTheLastPairDissolves()
    {
        var stones = Field((0f, 0f), (4f, 0f), (2f, 4f));
        // Ctrl+E on one corner of an active triangle removes that stone; the other two become a
        // draft again, so the field is no longer active.
        Use(stones[2], ctrl: true);
        Assert.Equal("Draft now has 2 stones. Shift+E to finish it.", LastMessage);
        Assert.Equal("", Group(stones[2]));
        Assert.False(Active(stones[0]));

        // Removing one of the last two stones would leave a single stone, so the draft dissolves
        // and every group is cleared.
        Use(stones[1], ctrl: true);
        Assert.Equal("Field deactivated.", LastMessage);
        Assert.All(stones, s => Assert.Equal("", Group(s)));
    }

    [Fact]
    public void CtrlHeldPlacementSnapsAlongSixteenDirectionsOrToACorner()
    {
        static void At(float x, float z, GameObject stone)
        {
            Assert.Equal(x, stone.transform.position.x, 3);
            Assert.Equal(z, stone.transform.position.z, 3);
        }
        Place(0f, 0f);
        // With Ctrl held, the stone placed at (10,1) snaps onto the 0° direction from (0,0) and
        // lands at (10,0); this counts as a direction snap, not a corner snap.
        Input.SetKey(KeyCode.LeftControl, true);
        At(10f, 0f, Place(10f, 1f));
        Assert.DoesNotContain("Corner snapped", Messages);

        // (10.4,10.6) lands at (10,10) with "Corner snapped" instead of the 45° direction snap,
        // which would give (10.5,10.5).
        At(10f, 10f, Place(10.4f, 10.6f));
        Assert.Equal("Corner snapped", Messages[^2]);

        // Without Ctrl the stone stays exactly where it was placed.
        Input.SetKey(KeyCode.LeftControl, false);
        At(7f, 1f, Place(7f, 1f));
    }

    [Fact]
    public void OutlinesFollowTheBoundaryVisibilitySetting()
    {
        Field((0f, 0f), (10f, 0f));
        // After a second, AlwaysShow draws a closed loop of 96 points; the first point is at x=10,
        // the circle's far right edge (centre 5, radius 5).
        Plugin.BoundaryVisibility.Value = BoundaryDisplayMode.AlwaysShow;
        Second();
        var line = GameObject.Find("BaseProtection field outline").GetComponent<LineRenderer>();
        Assert.Equal(96, line.positionCount);
        Assert.True(line.loop);
        Assert.Equal(10f, line.GetPosition(0).x, 3);

        Plugin.BoundaryVisibility.Value = BoundaryDisplayMode.NeverShow;
        Frames(1);
        Assert.Null(GameObject.Find("BaseProtection field outline"));

        // ShowWithHammer draws the outline only while the hammer is equipped; a frame after
        // unequipping, the outline is gone.
        Plugin.BoundaryVisibility.Value = BoundaryDisplayMode.ShowWithHammer;
        Frames(1);
        Assert.NotNull(GameObject.Find("BaseProtection field outline"));
        Player.EquipItem(null);
        Frames(1);
        Assert.Null(GameObject.Find("BaseProtection field outline"));
    }

    [Fact]
    public void ADraftOfThreeIsAnOpenPath()
    {
        // A three-stone draft is not closed, so its outline is an open line of 5 points.
        Draft((0f, 0f), (4f, 0f), (4f, 4f));
        Plugin.BoundaryVisibility.Value = BoundaryDisplayMode.AlwaysShow;
        Second();
        var line = GameObject.Find("BaseProtection field outline").GetComponent<LineRenderer>();
        Assert.False(line.loop);
        Assert.Equal(5, line.positionCount);
    }
}
