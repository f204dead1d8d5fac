/*
 * BepInEx value validators and Harmony spawn patches that decide whether creatures may spawn
 * inside protected fields. SpawnRules keeps one SpawnPolicy, rebuilds its creature overrides only
 * when the override string changes, and copies the two toggles from config on every call. The
 * spawn-list patch stores whether the list being updated is a raid list in a thread-static flag,
 * which the IsSpawnPointGood postfix reads. On a client, spawning is held back until the server's
 * field snapshot arrives.
 */
using BepInEx.Configuration;
using BaseProtection.Core;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin
{
    /// <summary>
    /// Clamp maps a non-float or NaN to the fallback, negative infinity or values below the range
    /// to the minimum, and positive infinity or values above it to the maximum. Example: with 5 to
    /// 50 and fallback 20, NaN gives 20 and 70 gives 50.
    /// </summary>
    internal sealed class SafeFloatRange : AcceptableValueBase
    {
        private readonly float _minimum;
        private readonly float _maximum;
        private readonly float _fallback;

        internal SafeFloatRange(float minimum, float maximum, float fallback)
            : base(typeof(float))
        {
            _minimum = minimum;
            _maximum = maximum;
            _fallback = fallback;
        }

        /// <summary>
        /// Infinities are rejected explicitly, so only finite values inside the range pass.
        /// </summary>
        public override bool IsValid(object value)
        {
            return value is float number && !float.IsNaN(number) &&
                !float.IsInfinity(number) && number >= _minimum &&
                number <= _maximum;
        }

        public override object Clamp(object value)
        {
            if (!(value is float number) || float.IsNaN(number))
            {
                return _fallback;
            }
            if (float.IsNegativeInfinity(number) || number < _minimum)
            {
                return _minimum;
            }
            if (float.IsPositiveInfinity(number) || number > _maximum)
            {
                return _maximum;
            }
            return number;
        }

        public override string ToDescriptionString()
        {
            return $"Accepted range: {_minimum:0.##} to {_maximum:0.##} (finite).";
        }
    }

    internal sealed class SafeIntegerRange : AcceptableValueBase
    {
        private readonly int _minimum;
        private readonly int _maximum;

        internal SafeIntegerRange(int minimum, int maximum) : base(typeof(int))
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public override bool IsValid(object value)
        {
            return value is int number && number >= _minimum && number <= _maximum;
        }

        /// <summary>
        /// A value that is not an int clamps to the minimum.
        /// </summary>
        public override object Clamp(object value)
        {
            if (!(value is int number))
            {
                return _minimum;
            }
            return number < _minimum ? _minimum : number > _maximum ? _maximum : number;
        }

        public override string ToDescriptionString()
        {
            return $"Accepted range: {_minimum} to {_maximum}.";
        }
    }

    internal static class SpawnRules
    {
        /// <summary>
        /// Serves only as a holder for the two toggle values read from config on each call.
        /// </summary>
        private static readonly SpawnPolicy Policy = new SpawnPolicy();
        private static string _lastOverrides = "";
        private static string _lastPrefabCheck = "";
        private static SpawnPolicy _current = new SpawnPolicy();

        /// <summary>
        /// True only on a non-server peer with features available that has not yet received the
        /// server's field snapshot; on the server it is always false.
        /// </summary>
        internal static bool WaitingForFieldSnapshot
        {
            get
            {
                return ZNet.instance != null && !ZNet.instance.IsServer() &&
                    BaseProtectionPlugin.FeaturesAvailable &&
                    !FieldRegistry.HasServerSnapshot;
            }
        }

        /// <summary>
        /// Overrides are parsed and their warnings logged once per distinct string. The prefab
        /// check is tracked separately because ZNetScene may not exist yet, so it runs the first
        /// time the scene is available for that string.
        /// </summary>
        internal static bool ShouldBlock(SpawnSource source,
            string creature = null, bool locationAllowsPlayerBase = false)
        {
            var plugin = BaseProtectionPlugin.Instance;
            Policy.LocationPoints = plugin.LocationPoints.Value;
            Policy.PhysicalSpawners = plugin.PhysicalSpawners.Value;
            var overrides = plugin.BiomeCreatureOverrides.Value ?? "";
            if (overrides != _lastOverrides)
            {
                _lastOverrides = overrides;
                var next = new SpawnPolicy
                {
                    LocationPoints = Policy.LocationPoints,
                    PhysicalSpawners = Policy.PhysicalSpawners
                };
                var parsed = CreatureOverrideParser.Parse(overrides);
                foreach (var problem in parsed.Warnings)
                {
                    plugin.LogWarning("Biome creature overrides: " + problem);
                }
                foreach (var entry in parsed.Blocked)
                {
                    next.SetBiomeCreatureBlocked(entry.Key, entry.Value);
                }
                _current = next;
            }
            if (overrides != _lastPrefabCheck && ZNetScene.instance != null)
            {
                _lastPrefabCheck = overrides;
                foreach (var prefabName in CreatureOverrideParser
                    .Parse(overrides).Blocked.Keys)
                {
                    if (ZNetScene.instance.GetPrefab(prefabName) == null)
                    {
                        plugin.LogWarning("Biome creature override '" + prefabName +
                            "' is not a registered prefab. Check its exact " +
                            "internal name; the entry will remain in the config.");
                    }
                }
            }
            // The toggles are copied on every call, so toggle changes apply without rebuilding the
            // override table.
            _current.LocationPoints = Policy.LocationPoints;
            _current.PhysicalSpawners = Policy.PhysicalSpawners;
            return _current.ShouldBlock(source, creature, locationAllowsPlayerBase);
        }
    }

    // SpawnSystem governs both biome spawns and raid events. Remember which
    // list is being updated so raids are judged by their own policy.
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class SpawnListContextPatch
    {
        /// <summary>
        /// Stored per thread. Prefix saves the previous value so a nested or failing update
        /// restores the outer context.
        /// </summary>
        [System.ThreadStatic]
        internal static bool IsRaid;

        private static void Prefix(bool eventSpawners, out bool __state)
        {
            __state = IsRaid;
            IsRaid = eventSpawners;
        }

        private static void Postfix(bool __state)
        {
            IsRaid = __state;
        }

        // Restore the raid context even if the list update throws.
        private static System.Exception Finalizer(
            System.Exception __exception, bool __state)
        {
            IsRaid = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class SpawnSnapshotGatePatch
    {
        // Skip the whole attempt until the server's field snapshot has arrived.
        private static bool Prefix()
        {
            // Returning false skips the whole UpdateSpawning call.
            return !SpawnRules.WaitingForFieldSnapshot;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class BiomeAndRaidSpawnPatch
    {
        /// <summary>
        /// Only points that vanilla already accepted are reconsidered. All of them are rejected
        /// while the snapshot is pending; outside fields they are left alone; inside a field, the
        /// raid context chooses which policy applies.
        /// </summary>
        private static void Postfix(SpawnSystem.SpawnData spawn,
            ref Vector3 spawnPoint, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (SpawnRules.WaitingForFieldSnapshot)
            {
                __result = false;
                return;
            }
            if (!FieldRegistry.Contains(spawnPoint))
            {
                return;
            }
            var creature = spawn.m_prefab != null ? spawn.m_prefab.name : null;
            if (SpawnRules.ShouldBlock(
                SpawnListContextPatch.IsRaid ? SpawnSource.Raid : SpawnSource.Biome,
                creature))
            {
                __result = false;
            }
        }
    }

    // Location spawners wait for the field snapshot and are skipped inside
    // fields when the policy blocks them.
    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    internal static class LocationSpawnPatch
    {
        /// <summary>
        /// Returning false skips this spawner's update for the current call. The spawner's
        /// m_spawnInPlayerBase setting is passed to the policy as locationAllowsPlayerBase.
        /// </summary>
        private static bool Prefix(CreatureSpawner __instance)
        {
            if (SpawnRules.WaitingForFieldSnapshot)
            {
                return false;
            }
            if (!FieldRegistry.Contains(__instance.transform.position))
            {
                return true;
            }
            return !SpawnRules.ShouldBlock(SpawnSource.LocationPoint, null,
                __instance.m_spawnInPlayerBase);
        }
    }

    // Physical SpawnArea objects: reject a found point inside a field when the
    // policy blocks them.
    [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
    internal static class PhysicalSpawnerPatch
    {
        /// <summary>
        /// A found point is dropped while the snapshot is pending, or when it lies inside a field
        /// and the policy blocks physical spawners.
        /// </summary>
        private static void Postfix(ref Vector3 point, ref bool __result)
        {
            if (!__result)
            {
                return;
            }
            if (SpawnRules.WaitingForFieldSnapshot || (FieldRegistry.Contains(point) &&
                SpawnRules.ShouldBlock(SpawnSource.PhysicalSpawner)))
            {
                __result = false;
            }
        }
    }
}
