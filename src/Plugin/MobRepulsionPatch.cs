/*
 * Harmony prefixes on the AI movement methods bend a hostile mob's requested heading so it turns
 * aside at a protected field. The prefix acts only for monsters this peer owns that are outside
 * every field and hostile to some player. It asks each field's geometry for a steered direction
 * and keeps the one whose boundary is nearest, preserving the original horizontal speed and
 * vertical component.
 */
using BaseProtection.Core;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin;

/// <summary>
/// Deterministically replaces an AI heading that would enter a foreign field.
/// The mob keeps its speed, animation state, and ordinary AI; only its direction changes.
/// </summary>
[HarmonyPatch(typeof(BaseAI), "MoveTowards")]
internal static class MobRepulsionPatch
{
    /// <summary>
    /// Base look-ahead distance. The mob's radius, capped at the same value, is added to it, so a
    /// radius of 1.5 gives a margin of 9.5 and a radius of 20 gives 16.
    /// </summary>
    private const float DetectionDistance = 8f;

    internal static void Prefix(BaseAI __instance, ref Vector3 dir)
    {
        if (BaseProtectionPlugin.Instance == null || !BaseProtectionPlugin.Instance.RepelHostileMobs.Value || !BaseProtectionPlugin.FeaturesAvailable ||
            __instance is not MonsterAI monster || FieldRegistry.ActiveFields.Count == 0)
            return;
        Character character = monster.GetComponent<Character>();
        // Only the owning peer steers the mob. Bosses, tamed and event creatures, player-spawned
        // faction members and unaggravated Dvergr are left alone.
        if (character == null || !character.IsOwner() || character.IsBoss() || character.IsTamed() ||
            monster.IsEventCreature() || character.GetFaction() == Character.Faction.PlayerSpawned ||
            character.GetFaction() == Character.Faction.Dverger && !__instance.IsAggravated())
            return;

        float length = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
        if (length < 0.001f)
            return;

        Vector3 position = character.transform.position;
        // A mob already standing inside a field keeps its heading.
        if (FieldRegistry.Contains(position) || !IsHostileToAnyPlayer(character))
            return;

        Point2 current = new(position.x, position.z);
        Point2 direction = new(dir.x, dir.z);
        float margin = DetectionDistance + Mathf.Clamp(character.GetRadius(), 0f, DetectionDistance);
        // Instance id parity fixes the turning side per mob: even ids use -1 and odd ids use 1, so
        // a given mob always passes the same side to TrySteerOutside.
        int side = (__instance.GetInstanceID() & 1) == 0 ? -1 : 1;
        double nearest = double.PositiveInfinity;
        Point2 replacement = direction;
        foreach (ActiveField field in FieldRegistry.ActiveFields)
        {
            if (!field.Geometry.TrySteerOutside(current, direction, margin, side,
                    out Point2 candidate, out double boundaryDistance))
                continue;
            // Across all fields, the candidate for the nearest boundary wins.
            if (boundaryDistance < nearest)
            {
                nearest = boundaryDistance;
                replacement = candidate;
            }
        }
        if (double.IsPositiveInfinity(nearest))
            return;
        // The candidate's X and Z are scaled by the original horizontal length, and dir.y is kept.
        dir = new Vector3((float)(replacement.X * length), dir.y, (float)(replacement.Z * length));
    }

    private static bool IsHostileToAnyPlayer(Character character)
    {
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && BaseAI.IsEnemy(character, player))
                return true;
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI), "MoveTowardsSwoop")]
internal static class MobRepulsionSwoopPatch
{
    /// <summary>
    /// Swooping movement goes through the same filter and steering.
    /// </summary>
    private static void Prefix(BaseAI __instance, ref Vector3 dir) => MobRepulsionPatch.Prefix(__instance, ref dir);
}
