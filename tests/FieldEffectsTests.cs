/*
 * Checks what an active field does around it: it blocks biome, raid and physical spawns inside it,
 * lets a field count as a crafting station when building, spares pieces from rain wear, and turns
 * hostile mobs aside at its edge. Each test first calls StartWithField, which registers a boar
 * prefab and, on the host, activates a two-stone field from (0,0) to (10,0). Spawners, pieces and
 * mobs are then put inside it (x near 5) or outside it (x 30 or beyond), and a few frames are run
 * before the results are counted. Settings on Plugin are changed partway through a test, and the
 * next frames already follow the new value.
 */
using System.Linq;
using BaseProtection.Core;
using UnityEngine;
using Xunit;

namespace BaseProtection.Tests;

/// <summary>What an active circle field from (0,0) to (10,0) does to the world around it.</summary>
public class FieldEffectsTests : PluginHost
{
    /// <summary>
    /// The boar prefab that every spawner and mob here uses; it is only set by StartWithField, so
    /// each test must call that first.
    /// </summary>
    private GameObject _creature = null!;

    /// <summary>
    /// With client true no field is built locally; a client must get its fields from the server's
    /// snapshot instead.
    /// </summary>
    private void StartWithField(bool client = false)
    {
        Start(client);
        _creature = World.Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(MonsterAI));
        // Registering the prefab in the scene makes Boar a known prefab name for the override
        // text; the Troll warning later shows what happens to a name that is not registered.
        ZNetScene.instance.m_prefabs.Add(_creature);
        // With the stones 10 m apart the circle's centre is (5,0) and its radius is 5, so x=5 and
        // (6,1) are inside and x=30 is outside.
        if (!client) Field((0f, 0f), (10f, 0f));
    }

    /// <summary>
    /// Creates a bare object at ground height with only the requested component, so it has no
    /// network view.
    /// </summary>
    private static T At<T>(float x, float z) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = new Vector3(x, 0f, z);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Spawn system at (x,0) with one ordinary spawner for the boar; raid spawners are added
    /// separately where a test needs them.
    /// </summary>
    private SpawnSystem SpawnSystemAt(float x) 
    {
        var system = At<SpawnSystem>(x, 0f);
        system.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = _creature });
        return system;
    }

    [Fact]
    public void BiomeSpawnsInsideNeedAnOverrideAndRaidsAreAlwaysBlocked()
    {
        StartWithField();
        var system = SpawnSystemAt(5f);
        // Inside the field with no override, the biome spawner is blocked and the count stays 0.
        Frames(1);
        Assert.Equal(0, Count("Boar"));

        // The text is read as semicolon-separated prefab=Allow or prefab=Block pairs; 'bad' is
        // malformed and 'Troll' is unknown, each is logged once, and the valid Boar entry still
        // applies.
        Plugin.BiomeCreatureOverrides.Value = "Boar=Allow;Troll=Block;bad";
        // Raid spawners are blocked inside the field even when the creature has an Allow override.
        system.m_eventSpawners = new() { new SpawnSystem.SpawnData { m_prefab = _creature } };
        Frames(2);
        // Two frames give 2 boars, one per frame from the allowed ordinary spawner; the raid
        // spawner next to it adds none.
        Assert.Equal(2, Count("Boar"));
        Assert.Single(Log, line => line.Contains("Biome creature overrides: 'bad' must be prefab=Allow or prefab=Block."));
        Assert.Single(Log, line => line.Contains("Biome creature override 'Troll' is not a registered prefab."));

        // At x=30, outside the field, both spawners run, so one frame adds 2 and the count becomes
        // 4.
        system.transform.position = new Vector3(30f, 0f, 0f);
        Frames(1);
        Assert.Equal(4, Count("Boar"));
    }

    [Fact]
    public void LocationPointsFollowTheirRuleAndPhysicalSpawnersTheirs()
    {
        StartWithField();
        var point = At<CreatureSpawner>(5f, 0f);
        point.m_creaturePrefab = _creature;
        var area = At<SpawnArea>(5f, 1f);
        area.m_prefab = _creature;
        // Location points (CreatureSpawner) and physical spawners (SpawnArea) follow separate
        // settings; with physical spawners blocked and the point not flagged for player bases,
        // neither one spawns.
        Plugin.PhysicalSpawners.Value = PhysicalSpawnerRule.Block;
        Frames(1);
        Assert.Equal(0, Count("Boar"));

        // Once the point is flagged to spawn in player bases and physical spawners are allowed,
        // each spawns one boar in a frame, giving 2.
        point.m_spawnInPlayerBase = true;
        Plugin.PhysicalSpawners.Value = PhysicalSpawnerRule.Allow;
        Frames(1);
        Assert.Equal(2, Count("Boar"));

        var blocked = At<CreatureSpawner>(6f, 0f);
        blocked.m_creaturePrefab = _creature;
        blocked.m_spawnInPlayerBase = true;
        // Under LocationPointRule.Block the flag no longer helps: the new point at x=6 adds
        // nothing and the count stays at 2.
        Plugin.LocationPoints.Value = LocationPointRule.Block;
        Frames(1);
        Assert.Equal(2, Count("Boar"));
    }

    [Fact]
    public void AClientSpawnsNothingUntilItHasTheServersSnapshot()
    {
        // Until a snapshot arrives, a client blocks spawns everywhere, even at x=50 and x=60, far
        // from any field.
        StartWithField(client: true);
        SpawnSystemAt(50f);
        At<CreatureSpawner>(60f, 0f).m_creaturePrefab = _creature;
        Frames(2);
        Assert.Equal(0, Count("Boar"));

        // Snapshot with revision 1 whose body holds a field count of 0; any snapshot, even one
        // with no fields, lifts the block.
        FromPeer(ZNet.instance.GetServerPeer(), "BaseProtection.FieldSnapshot.v1", null, Snapshot(1, body => body.Write(0)));
        Frames(1);
        // One frame then gives one boar from the spawn system and one from the location point.
        Assert.Equal(2, Count("Boar"));
    }

    [Fact]
    public void AFieldStandsInForTheWorkbenchWhenItsSettingIsOn()
    {
        StartWithField();
        // With the workbench gone no station is in range, so the wall needing it is refused with
        // the usual message.
        Object.Destroy(Workbench);
        var wall = WorkbenchPiece();
        MoveTo(5f, 0f);
        Assert.Null(Place(6f, 0f, wall));
        Assert.Equal("Missing required station nearby", LastMessage);

        // With this setting on, standing inside the field counts as having a workbench, and the
        // wall is placed at (6,1).
        Plugin.FieldProvidesWorkbenchBuilding.Value = true;
        var placed = Place(6f, 1f, wall);
        Assert.Equal(new Vector3(6f, 0f, 1f), placed.transform.position);
        Frames(1);
        // The hud's requirement row names the Runestone as the station while the player is inside
        // the field.
        Assert.Equal("Runestone", StationRow());
        var id = Zdo(placed).m_uid;
        // Pieces can also be removed inside the field: UseRemove succeeds, and a frame later the
        // piece's network object is gone.
        Assert.True(Player.UseRemove(placed.GetComponent<Piece>()));
        Frames(1);
        Assert.Null(ZDOMan.instance.GetZDO(id));

        // At x=30, outside the field, the substitute is lost: placing fails again and the row
        // reads None.
        MoveTo(30f, 0f);
        Assert.Null(Place(30f, 0f, wall));
        Frames(1);
        Assert.Equal("None", StationRow());
    }

    /// <summary>
    /// Text of the amount label in the hud's first requirement slot, where the station requirement
    /// is shown in these tests.
    /// </summary>
    private static string StationRow() =>
        Hud.instance.m_requirementItems[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text;

    [Fact]
    public void EachStationSettingMatchesOnlyItsStationAndNeverUpgradesOrExtensions()
    {
        StartWithField();
        MoveTo(5f, 0f);
        // Builds a new prefab with a Piece, plus any extra components, that requires the named
        // station taken from the scene's prefabs.
        Piece Needing(string station, params System.Type[] extra)
        {
            var piece = World.Prefab("needs_" + station, new[] { typeof(Piece) }.Concat(extra).ToArray()).GetComponent<Piece>();
            piece.m_craftingStation = ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>();
            return piece;
        }
        var forgePiece = Needing("forge");
        var blackForgePiece = Needing("blackforge");
        var upgrade = Needing("piece_stonecutter");
        // An upgrade piece and a piece with a StationExtension are the two cases that no station
        // setting may cover.
        upgrade.m_isUpgrade = true;
        var extension = Needing("piece_artisanstation", typeof(StationExtension));
        // None of the settings turned on names the black forge, even though its prefab name begins
        // with the forge's name.
        Plugin.FieldProvidesForgeBuilding.Value = true;
        Plugin.FieldProvidesStonecutterBuilding.Value = true;
        Plugin.FieldProvidesArtisanTableBuilding.Value = true;

        // Expected in order: only the plain forge piece is placed; the black forge piece, the
        // upgrade and the extension are all refused.
        Assert.Equal(new[] { true, false, false, false }, new[] { forgePiece, blackForgePiece, upgrade, extension }
            .Select(p => Place(6f, 0f, p) != null));
    }

    [Fact]
    public void RainWearSparesPiecesInsideWhenTheSettingIsOnAndStonesAlways()
    {
        StartWithField();
        var wall = WorkbenchPiece();
        var inside = Place(5f, 0f, wall).GetComponent<WearNTear>();
        var outside = Place(30f, 0f, wall).GetComponent<WearNTear>();
        // Place with no piece puts down a runestone at x=50; runestones keep full health whatever
        // the setting is.
        var stone = Place(50f, 0f).GetComponent<WearNTear>();
        Plugin.PreventRainWearInFields.Value = true;
        // After ten frames of rain wear, the inside wall and the stone are still at 100, while the
        // wall at x=30 has lost health.
        Frames(10);
        Assert.Equal((100f, 100f), (inside.GetHealth(), stone.GetHealth()));
        Assert.True(outside.GetHealth() < 100f);
        // Sparing a piece includes setting m_noRoofWear on it.
        Assert.True(inside.m_noRoofWear);
        // A wear component with a Piece but no network view logs a NullReferenceException during
        // its update, yet it still ends up with m_noRoofWear set.
        var unsynced = At<WearNTear>(5f, 1f);
        unsynced.gameObject.AddComponent<Piece>();
        Frames(1);
        Assert.Contains(Log, line => line.Contains("NullReferenceException"));
        Assert.True(unsynced.m_noRoofWear);

        // With the setting off again, the inside wall also loses health within ten frames.
        Plugin.PreventRainWearInFields.Value = false;
        Frames(10);
        Assert.True(inside.GetHealth() < 100f);
    }

    /// <summary>
    /// Creates a boar at (x,0,z) and returns its Character.
    /// </summary>
    private Character Mob(float x, float z) =>
        Object.Instantiate(_creature, new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();

    [Fact]
    public void AHostileMobHeadingIntoAFieldTurnsAlongItsBoundary()
    {
        StartWithField();
        Plugin.RepelHostileMobs.Value = true;
        var mob = Mob(-4f, 0f);
        // The mob at (-4,0) is 9 m from the centre (5,0) and heads for it; repelling keeps the
        // length of 9 but turns the direction mostly along z and slightly back in x, along the
        // boundary.
        mob.GetComponent<MonsterAI>().MoveTo(new Vector3(5f, 0f, 0f), true);
        var dir = mob.GetMoveDir();
        Assert.Equal(9f, dir.magnitude, 3);
        Assert.True(dir.x < 0f && System.Math.Abs(dir.z) > 8f);

        // The swoop move is turned the same way on the ground while keeping its vertical part of
        // 1.
        mob.GetComponent<MonsterAI>().MoveTowardsSwoop(new Vector3(3f, 1f, 1f), true, 2f);
        Assert.True(mob.GetMoveDir().x < 0f);
        Assert.Equal(1f, mob.GetMoveDir().y);
    }

    [Fact]
    public void BossesTamedEventPlayerSpawnedInsideOrFarMobsKeepTheirHeading()
    {
        StartWithField();
        Plugin.RepelHostileMobs.Value = true;
        // Six mobs that would otherwise be turned each get one exemption: boss, tamed, raid
        // creature, player-spawned faction, standing inside at (5,1), or far away at x=-20.
        var mobs = Enumerable.Range(0, 6).Select(_ => Mob(-4f, 0f)).ToArray();
        mobs[0].m_boss = true;
        mobs[1].m_tamed = true;
        mobs[2].GetComponent<MonsterAI>().m_eventCreature = true;
        mobs[3].m_faction = Character.Faction.PlayerSpawned;
        mobs[4].transform.position = new Vector3(5f, 0f, 1f);
        mobs[5].transform.position = new Vector3(-20f, 0f, 0f);
        // Each exempt mob's move direction comes back exactly as the given (1,0,0).
        foreach (var mob in mobs) mob.GetComponent<BaseAI>().MoveTowards(new Vector3(1f, 0f, 0f), false);
        Assert.All(mobs, mob => Assert.Equal(new Vector3(1f, 0f, 0f), mob.GetMoveDir()));

        // With repelling off, even an ordinary hostile mob at the same spot keeps its heading.
        Plugin.RepelHostileMobs.Value = false;
        var plain = Mob(-4f, 0f);
        plain.GetComponent<BaseAI>().MoveTowards(new Vector3(1f, 0f, 0f), false);
        Assert.Equal(new Vector3(1f, 0f, 0f), plain.GetMoveDir());
    }
}
