/*
 * Tracks the runestone objects loaded on this peer and turns stones that share a group key into
 * protected polygon fields and display outlines. Refresh is the central step. It groups the loaded
 * stones and uses a stored shape string when one decodes, otherwise it validates the group with
 * Build. On the server it then rebuilds Fields from every stone in the world and publishes them. A
 * client instead replaces Fields with the last snapshot received through ApplyServerSnapshot.
 * Contains reads Fields, so a client treats nothing as protected until it has a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseProtection.Core;
using UnityEngine;

namespace BaseProtection.Plugin;

/// <summary>Collects stone groups into protected fields and keeps the server's authoritative snapshot on clients.</summary>
internal static class FieldRegistry
{
    /// <summary>
    /// ZDO keys read by this class: the group id, the position in the polygon order, the active
    /// flag (0 marks a draft), the encoded shape string and the consent string that every stone of
    /// a group must carry identically.
    /// </summary>
    internal const string GroupKey = "baseprotection_group";
    internal const string OrderKey = "baseprotection_order";
    internal const string ActiveKey = "baseprotection_active";
    internal const string ShapeKey = "baseprotection_shape";
    internal const string ConsentKey = "baseprotection_consents";

    /// <summary>
    /// Stones are added and removed here through Add and Remove. Refresh's grouping pass sees only
    /// this set and skips entries Unity has already destroyed.
    /// </summary>
    private static readonly HashSet<RunestoneInteraction> LoadedStones = new();
    private static readonly List<ActiveField> Fields = new();
    private static readonly List<FieldOutline> Outlines = new();
    /// <summary>
    /// Last field list received from the server. It is kept apart from Fields so Refresh can
    /// rebuild Fields and still restore the server's view afterwards.
    /// </summary>
    private static readonly List<ActiveField> ServerFields = new();
    private static bool _hasServerSnapshot;

    internal static IReadOnlyList<ActiveField> ActiveFields => Fields;

    internal static IReadOnlyList<FieldOutline> VisibleOutlines => Outlines;

    internal static bool HasServerSnapshot => _hasServerSnapshot;

    internal static void ClearCachedFields()
    {
        Fields.Clear();
        Outlines.Clear();
        ClearServerSnapshot();
    }

    /// <summary>
    /// Also empties Fields, so on a client Contains reports false until the next snapshot arrives.
    /// </summary>
    internal static void ClearServerSnapshot()
    {
        ServerFields.Clear();
        _hasServerSnapshot = false;
        Fields.Clear();
    }

    internal static void ApplyServerSnapshot(IReadOnlyList<ActiveField> fields)
    {
        ServerFields.Clear();
        ServerFields.AddRange(fields);
        _hasServerSnapshot = true;
        // The server keeps its own computed Fields, and the method also returns early when no
        // network instance exists; in every other case Fields becomes the snapshot.
        if (ZNet.instance == null || ZNet.instance.IsServer())
            return;
        Fields.Clear();
        Fields.AddRange(ServerFields);
    }

    internal static bool TryGetGroupOutline(string group, out Point2[] points)
    {
        foreach (FieldOutline outline in Outlines)
        {
            if (outline.GroupId == group)
            {
                points = outline.Stones;
                return true;
            }
        }
        points = Array.Empty<Point2>();
        return false;
    }

    internal static void Add(RunestoneInteraction stone) => LoadedStones.Add(stone);

    internal static void Remove(RunestoneInteraction stone) => LoadedStones.Remove(stone);

    internal static void Refresh()
    {
        Fields.Clear();
        Outlines.Clear();
        if (ZNet.instance == null || ZDOMan.instance == null)
            return;

        Dictionary<string, List<ZDO>> groups = new(StringComparer.Ordinal);
        foreach (RunestoneInteraction stone in LoadedStones.ToArray())
        {
            if (stone == null)
                continue;
            ZDO? zdo = stone.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
                continue;
            string group = zdo.GetString(GroupKey, "");
            if (string.IsNullOrEmpty(group))
                continue;
            if (!groups.TryGetValue(group, out List<ZDO> members))
                groups[group] = members = new List<ZDO>();
            members.Add(zdo);
        }

        foreach (KeyValuePair<string, List<ZDO>> entry in groups)
        {
            // The first member whose shape string decodes supplies the outline for the whole
            // group. Groups with no decodable shape fall through to Build.
            ZDO? shaped = entry.Value.FirstOrDefault(z => TryDecodeShape(z.GetString(ShapeKey, ""), out _));
            if (shaped != null && TryDecodeShape(shaped.GetString(ShapeKey, ""), out Point2[] shape))
            {
                // A missing ActiveKey reads as 1, so only an explicit 0 makes the group a draft. A
                // draft is outlined but is never added to Fields.
                bool isDraft = shaped.GetInt(ActiveKey, 1) == 0;
                Outlines.Add(new FieldOutline { GroupId = entry.Key, Stones = shape, IsDraft = isDraft });
                if (!isDraft && FieldGeometry.TryCreate(shape, BaseProtectionPlugin.Instance.MaxEdge.Value,
                        BaseProtectionPlugin.Instance.MaxArea.Value, out FieldGeometry geometry, out _))
                {
                    // The owner comes from the shaped stone's creator, while Vertices holds the
                    // world positions of every loaded member rather than the decoded shape points.
                    Fields.Add(new ActiveField
                    {
                        GroupId = entry.Key,
                        OwnerId = shaped.GetLong(ZDOVars.s_creator, 0L),
                        Geometry = geometry,
                        Vertices = entry.Value.Select(z => z.GetPosition()).ToArray()
                    });
                }
            }
            else
            {
                ActiveField? built = Build(entry.Key, entry.Value);
                if (built != null)
                {
                    Fields.Add(built);
                    Outlines.Add(new FieldOutline { GroupId = entry.Key, Stones = built.Geometry.Stones.ToArray(), IsDraft = false });
                }
            }
        }

        // The server discards the result of the loaded-stone pass and rebuilds Fields from every
        // stone ZDO in the world through Build, so unloaded groups are included. Fields from the
        // stored-shape path do not reach the published list.
        if (ZNet.instance.IsServer())
        {
            Fields.Clear();
            Fields.AddRange(BuildAll(GetAllStoneZdos()));
            NetworkCommands.PublishFieldSnapshot(Fields);
            return;
        }

        if (!_hasServerSnapshot)
            return;
        Fields.Clear();
        Fields.AddRange(ServerFields);
        HashSet<string> activeGroups = new(ServerFields.Select(field => field.GroupId), StringComparer.Ordinal);
        // Keeps only draft outlines for groups the server does not list as active. Active outlines
        // are then re-added from the snapshot when the field lies within 128 units of the local
        // player, as measured by the field geometry's distance.
        Outlines.RemoveAll(outline => !outline.IsDraft || activeGroups.Contains(outline.GroupId));
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        Vector3 position = player.transform.position;
        Point2 here = new(position.x, position.z);
        foreach (ActiveField field in ServerFields)
        {
            if (field.Geometry.DistanceTo(here) <= 128d)
                Outlines.Add(new FieldOutline { GroupId = field.GroupId, Stones = field.Geometry.Stones.ToArray(), IsDraft = false });
        }
    }

    /// <summary>
    /// Rejects the group unless it has 2 to 8 stones, none of them marked draft, a single non-zero
    /// creator, an identical parseable consent string and distinct non-negative order values. After
    /// sorting by order, duplicates sit next to each other, so comparing neighbours finds them:
    /// orders 0,1,1 fail at index 2. A missing order reads as -1, sorts first and fails the sign
    /// check.
    /// </summary>
    internal static ActiveField? Build(string group, IReadOnlyList<ZDO> zdos)
    {
        if (zdos.Count < 2 || zdos.Count > 8 || zdos.Any(z => z.GetInt(ActiveKey, 1) == 0))
            return null;

        ZDO[] ordered = zdos.OrderBy(z => z.GetInt(OrderKey, -1)).ToArray();
        long owner = ordered[0].GetLong(ZDOVars.s_creator, 0L);
        if (owner == 0L || ordered.Any(z => z.GetLong(ZDOVars.s_creator, 0L) != owner))
            return null;

        string approvals = ordered[0].GetString(ConsentKey, "");
        if (!CreatorConsent.TryParse(approvals, out _) || ordered.Any(z => z.GetString(ConsentKey, "") != approvals))
            return null;

        for (int index = 0; index < ordered.Length; index++)
        {
            int order = ordered[index].GetInt(OrderKey, -1);
            if (order < 0 || index > 0 && order == ordered[index - 1].GetInt(OrderKey, -1))
                return null;
        }

        // Vertices keep the full 3D positions, while the geometry uses only X and Z.
        Vector3[] vertices = ordered.Select(z => z.GetPosition()).ToArray();
        Point2[] points = vertices.Select(v => new Point2(v.x, v.z)).ToArray();
        BaseProtectionPlugin plugin = BaseProtectionPlugin.Instance;
        if (!FieldGeometry.TryCreate(points, plugin.MaxEdge.Value, plugin.MaxArea.Value, out FieldGeometry geometry, out _))
            return null;
        return new ActiveField { GroupId = group, OwnerId = owner, Geometry = geometry, Vertices = vertices };
    }

    internal static bool Contains(Vector3 position)
    {
        if (!BaseProtectionPlugin.FeaturesAvailable)
            return false;
        // A client without a snapshot protects nothing and does not fall back on its own
        // loaded-stone result.
        if (!ZNet.instance.IsServer() && !_hasServerSnapshot)
            return false;
        Point2 point = new(position.x, position.z);
        foreach (ActiveField field in Fields)
            if (field.Geometry.Contains(point))
                return true;
        return false;
    }

    internal static List<ZDO> GetAllStoneZdos()
    {
        List<ZDO> stones = new();
        if (ZDOMan.instance == null)
            return stones;
        int index = 0;
        int passes = 0;
        // Each call appends a slice of matches and advances index, returning true once the scan is
        // done. The pass cap turns a scan that never finishes into an exception instead of an
        // endless loop.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(BaseProtectionPlugin.StonePrefabName, stones, ref index))
        {
            if (++passes > 4096)
                throw new InvalidOperationException("Stone scan did not complete.");
        }
        return stones;
    }

    internal static List<ActiveField> BuildAll(IReadOnlyList<ZDO> allStones)
    {
        List<ActiveField> fields = new();
        // Stones without a group are ignored, and groups that Build rejects are dropped without
        // notice.
        foreach (IGrouping<string, ZDO> group in allStones
                     .Where(z => !string.IsNullOrEmpty(z.GetString(GroupKey, "")))
                     .GroupBy(z => z.GetString(GroupKey, "")))
        {
            ActiveField? field = Build(group.Key, group.ToArray());
            if (field != null)
                fields.Add(field);
        }
        return fields;
    }

    /// <summary>
    /// Writes each X and Z pair as x,z with the invariant culture and round-trip format, joined by
    /// semicolons, which is the layout TryDecodeShape reads back.
    /// </summary>
    internal static string EncodeShape(IEnumerable<Vector3> positions) =>
        string.Join(";", positions.Select(p =>
            p.x.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture)));

    internal static bool TryDecodeShape(string encoded, out Point2[] points)
    {
        points = Array.Empty<Point2>();
        if (string.IsNullOrEmpty(encoded))
            return false;
        string[] entries = encoded.Split(';');
        // Only 2 to 8 points are accepted, the same limit Build uses. For example 1.5,2;3,4 yields
        // (1.5,2) and (3,4), while a single pair or a trailing semicolon fails.
        if (entries.Length < 2 || entries.Length > 8)
            return false;
        Point2[] decoded = new Point2[entries.Length];
        for (int index = 0; index < entries.Length; index++)
        {
            string[] parts = entries[index].Split(',');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                return false;
            decoded[index] = new Point2(x, z);
        }
        points = decoded;
        return true;
    }
}
