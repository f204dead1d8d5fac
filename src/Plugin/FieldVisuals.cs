/*
 * Draws each outline from FieldRegistry as a Unity LineRenderer laid just above the terrain, keyed
 * by group id and reused across refreshes. Refresh creates or updates one line per outline,
 * destroys lines whose group is no longer listed, then applies the visibility flag. Clear tears
 * everything down, including the shared material, which the next Refresh recreates.
 */
using System;
using System.Collections.Generic;
using BaseProtection.Core;
using UnityEngine;

namespace BaseProtection.Plugin;

/// <summary>Client-only ground outlines. Authority always remains in FieldRegistry.</summary>
internal static class FieldVisuals
{
    private static readonly Dictionary<string, LineRenderer> Lines = new();
    private static Material? _material;

    internal static void Refresh(IReadOnlyList<FieldOutline> fields, bool visible)
    {
        // Headless servers, and states without a local player or zone system, get no lines, and
        // any existing lines are destroyed.
        if (Application.isBatchMode || Player.m_localPlayer == null || ZoneSystem.instance == null)
        {
            Clear();
            return;
        }
        HashSet<string> retained = new();
        foreach (FieldOutline field in fields)
        {
            retained.Add(field.GroupId);
            if (!Lines.TryGetValue(field.GroupId, out LineRenderer line) || line == null)
            {
                if (_material == null)
                {
                    Shader? shader = Shader.Find("Sprites/Default");
                    // If the shader can't be found the method returns at once, so later outlines,
                    // stale-line removal and the visibility update are all skipped for that call.
                    if (shader == null)
                        return;
                    _material = new Material(shader);
                }
                line = new GameObject("BaseProtection field outline").AddComponent<LineRenderer>();
                line.sharedMaterial = _material;
                line.useWorldSpace = true;
                line.startWidth = 0.18f;
                line.endWidth = 0.18f;
                line.numCapVertices = 4;
                Lines[field.GroupId] = line;
            }

            // Active fields close the loop, while drafts stay open except two-stone drafts, whose
            // outline is already a circle. Drafts are drawn amber and active fields cyan.
            line.loop = !field.IsDraft || field.Stones.Length == 2;
            line.startColor = field.IsDraft ? new Color(1f, 0.75f, 0.2f, 0.8f) : new Color(0.25f, 0.9f, 1f, 0.8f);
            line.endColor = line.startColor;
            List<Vector3> points = Outline(field);
            line.positionCount = points.Count;
            line.SetPositions(points.ToArray());
        }

        // Iterates over a copy of the keys because entries are removed during the loop.
        foreach (string group in new List<string>(Lines.Keys))
        {
            if (retained.Contains(group))
                continue;
            if (Lines[group] != null)
                UnityEngine.Object.Destroy(Lines[group].gameObject);
            Lines.Remove(group);
        }
        SetVisibility(visible);
    }

    internal static void SetVisibility(bool visible)
    {
        foreach (LineRenderer line in Lines.Values)
            if (line != null && line.gameObject.activeSelf != visible)
                line.gameObject.SetActive(visible);
    }

    internal static void Clear()
    {
        foreach (LineRenderer line in Lines.Values)
            if (line != null)
                UnityEngine.Object.Destroy(line.gameObject);
        Lines.Clear();
        if (_material != null)
            UnityEngine.Object.Destroy(_material);
        _material = null;
    }

    /// <summary>
    /// Two stones give a circle whose diameter is the line between them, sampled at 96 points:
    /// stones (0,0) and (10,0) give centre (5,0) and radius 5. Otherwise each edge is sampled about
    /// every 2 units, so a 5-unit edge gives ceil(2.5)=3 points at t 0, 1/3 and 2/3. The end point
    /// comes from the next edge or from the loop.
    /// </summary>
    private static List<Vector3> Outline(FieldOutline field)
    {
        List<Vector3> points = new();
        Point2[] stones = field.Stones;
        if (stones.Length == 2)
        {
            Point2 a = stones[0];
            Point2 b = stones[1];
            double centerX = (a.X + b.X) / 2d;
            double centerZ = (a.Z + b.Z) / 2d;
            double radius = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)) / 2d;
            for (int step = 0; step < 96; step++)
            {
                double angle = step * 2d * Math.PI / 96d;
                points.Add(OnGround(centerX + Math.Cos(angle) * radius, centerZ + Math.Sin(angle) * radius));
            }
        }
        else
        {
            // Drafts omit the closing edge and append the last stone explicitly, since no
            // following edge supplies it.
            int edges = field.IsDraft ? stones.Length - 1 : stones.Length;
            for (int index = 0; index < edges; index++)
            {
                Point2 from = stones[index];
                Point2 to = stones[(index + 1) % stones.Length];
                double length = Math.Sqrt((from.X - to.X) * (from.X - to.X) + (from.Z - to.Z) * (from.Z - to.Z));
                int count = Math.Max(1, (int)Math.Ceiling(length / 2d));
                for (int step = 0; step < count; step++)
                {
                    double t = step / (double)count;
                    points.Add(OnGround(from.X + (to.X - from.X) * t, from.Z + (to.Z - from.Z) * t));
                }
            }
            if (field.IsDraft)
                points.Add(OnGround(stones[stones.Length - 1].X, stones[stones.Length - 1].Z));
        }
        return points;
    }

    private static Vector3 OnGround(double x, double z)
    {
        Vector3 point = new((float)x, 0f, (float)z);
        // Lifts the point 0.2 above the ground height so the line sits just clear of the terrain.
        point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.2f;
        return point;
    }
}
