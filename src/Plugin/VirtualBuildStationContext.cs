/*
 * Lets an active field stand in for the crafting stations the settings enable, for hammer
 * placement, removal and structure repair. Thread-static flags mark when the game is inside
 * HaveRequirements, RemovePiece or Repair. Each patch saves the previous value, sets its own, and
 * restores the saved value in both Postfix and Finalizer, so nested calls and exceptions leave the
 * outer state intact. While HaveRequirements runs, Station holds the piece's required station if
 * the player stands in a field, and the HaveBuildStationInRange postfix returns it when the game
 * finds none.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace BaseProtection.Plugin
{
    internal static class VirtualBuildStationContext
    {
        /// <summary>
        /// Each thread has its own copy; the values are meaningful only while the matching patched
        /// call is running.
        /// </summary>
        [ThreadStatic]
        internal static CraftingStation Station;
        [ThreadStatic]
        internal static bool RemovingPiece;
        [ThreadStatic]
        internal static bool RepairingPiece;

        /// <summary>
        /// Looks up the station prefab on each call and compares m_name, so a disabled setting or a
        /// missing prefab gives false.
        /// </summary>
        private static bool MatchesEnabledStation(CraftingStation required, string prefabName,
            ConfigEntry<bool> enabled)
        {
            if (!enabled.Value) return false;
            var station = PrefabManager.Instance.GetPrefab(prefabName)?.GetComponent<CraftingStation>();
            return station != null && required.m_name == station.m_name;
        }

        /// <summary>
        /// True when the piece needs a station and one of the five listed stations matches it with
        /// its setting on; a forge piece with only the workbench setting on gives false.
        /// </summary>
        private static bool HasEnabledRequirement(Piece piece)
        {
            var station = piece?.m_craftingStation;
            if (station == null) return false;
            var plugin = BaseProtectionPlugin.Instance;
            return MatchesEnabledStation(station, CraftingStations.Workbench,
                       plugin.FieldProvidesWorkbenchBuilding) ||
                   MatchesEnabledStation(station, CraftingStations.Forge,
                       plugin.FieldProvidesForgeBuilding) ||
                   MatchesEnabledStation(station, CraftingStations.Stonecutter,
                       plugin.FieldProvidesStonecutterBuilding) ||
                   MatchesEnabledStation(station, CraftingStations.ArtisanTable,
                       plugin.FieldProvidesArtisanTableBuilding) ||
                   MatchesEnabledStation(station, CraftingStations.BlackForge,
                       plugin.FieldProvidesBlackForgeBuilding);
        }

        /// <summary>
        /// Returns null for IsKnown checks, null pieces, upgrades and station extensions, so those
        /// still need a real station. Otherwise it returns the piece's own station when the player,
        /// not the piece, is inside a field, which is why targets just outside a field still
        /// qualify.
        /// </summary>
        internal static CraftingStation For(Player player, Piece piece, Player.RequirementMode mode)
        {
            if (mode == Player.RequirementMode.IsKnown || piece == null || piece.m_isUpgrade ||
                piece.GetComponent<StationExtension>() != null || !HasEnabledRequirement(piece)) return null;
            return FieldRegistry.Contains(player.transform.position) ? piece.m_craftingStation : null;
        }

        /// <summary>
        /// True only during RemovePiece or Repair, for a piece whose station is field-enabled,
        /// while the player stands inside a field.
        /// </summary>
        internal static bool CanMaintain(Player player, Piece piece)
        {
            if (!(RemovingPiece || RepairingPiece) || !HasEnabledRequirement(piece)) return false;
            return FieldRegistry.Contains(player.transform.position);
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), 
        typeof(Player.RequirementMode))]
    internal static class BuildingRequirementPatch
    {
        private static void Prefix(Player __instance, Piece piece, Player.RequirementMode mode,
            out CraftingStation __state)
        {
            // Restoring the saved value afterwards, rather than clearing to null, keeps an outer
            // call's Station intact if HaveRequirements calls nest.
            __state = VirtualBuildStationContext.Station;
            VirtualBuildStationContext.Station = VirtualBuildStationContext.For(__instance, piece, mode);
        }

        private static void Postfix(CraftingStation __state) =>
            VirtualBuildStationContext.Station = __state;

        /// <summary>
        /// Restores the saved value even when the original throws, then returns the exception
        /// unchanged so it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, CraftingStation __state)
        {
            VirtualBuildStationContext.Station = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
    internal static class VirtualBuildStationPatch
    {
        private static void Postfix(string name, ref CraftingStation __result)
        {
            var station = VirtualBuildStationContext.Station;
            // Fills only a null result, and only for the queried station name, so a real station
            // in range always takes precedence.
            if (__result == null && station != null && station.m_name == name)
                __result = station;
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class VirtualBuildStationRemoveContextPatch
    {
        private static void Prefix(out bool __state)
        {
            __state = VirtualBuildStationContext.RemovingPiece;
            VirtualBuildStationContext.RemovingPiece = true;
            // Cleared before the call so that only a rejection raised during this removal can
            // force its result to false.
            RunestoneRemoveRoutingPatch.RequestRejected = false;
        }

        private static void Postfix(bool __state, ref bool __result)
        {
            if (RunestoneRemoveRoutingPatch.RequestRejected) __result = false;
            RunestoneRemoveRoutingPatch.RequestRejected = false;
            VirtualBuildStationContext.RemovingPiece = __state;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            RunestoneRemoveRoutingPatch.RequestRejected = false;
            VirtualBuildStationContext.RemovingPiece = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "Repair",
        new[] { typeof(ItemDrop.ItemData), typeof(Piece) })]
    internal static class VirtualBuildStationRepairContextPatch
    {
        // Same save, set and restore pattern as the removal context, so CanMaintain sees repairs
        // only during Repair.
        private static void Prefix(out bool __state)
        {
            __state = VirtualBuildStationContext.RepairingPiece;
            VirtualBuildStationContext.RepairingPiece = true;
        }

        private static void Postfix(bool __state) =>
            VirtualBuildStationContext.RepairingPiece = __state;

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            VirtualBuildStationContext.RepairingPiece = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece",
        new[] { typeof(Piece) })]
    internal static class VirtualBuildStationMaintainCheckPatch
    {
        // Runs the checks in order: owner or admin permission, server reachability, then a removal
        // already pending. The first to fail reports false with a notice and skips the original.
        // These three apply only to runestones while RemovingPiece is set, so repairs pass
        // through. After them, CanMaintain decides: true bypasses the game's check with a true
        // result, and false runs the original.
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (VirtualBuildStationContext.RemovingPiece && StoneAccess.IsStone(piece) &&
                !StoneAccess.CanLocalEdit(__instance, piece))
            {
                __result = false;
                RunestoneInteraction.Notify("Only the stone owner or a server admin can remove it.");
                return false;
            }

            if (VirtualBuildStationContext.RemovingPiece && StoneAccess.IsStone(piece) &&
                !NetworkCommands.CanRequestRemove())
            {
                __result = false;
                RunestoneInteraction.Notify("Cannot reach the server to remove this runestone yet.");
                return false;
            }

            if (VirtualBuildStationContext.RemovingPiece && StoneAccess.IsStone(piece) &&
                NetworkCommands.IsRemovePending(piece))
            {
                __result = false;
                RunestoneInteraction.Notify("Runestone removal is already being processed.");
                return false;
            }

            if (!VirtualBuildStationContext.CanMaintain(__instance, piece)) return true;

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class BuildingRequirementHudPatch
    {
        private static void Postfix(Hud __instance, Piece piece)
        {
            var player = Player.m_localPlayer;
            // Acts only when a field supplies the piece's station under CanAlmostBuild.
            if (player == null || piece == null ||
                VirtualBuildStationContext.For(player, piece,
                    Player.RequirementMode.CanAlmostBuild) == null) return;

            // Checks the row just after the last resource row, and changes nothing if that row is
            // out of range or missing.
            int row = piece.m_resources.Length;
            var items = __instance.m_requirementItems;
            if (row >= items.Length || items[row] == null) return;
            var availabilityRow = items[row].transform;
            var availabilityAmount = availabilityRow.Find("res_amount")
                ?.GetComponent<TMPro.TMP_Text>();
            // Only a row showing the localized "none" text is relabelled, so a row naming a real
            // station stays as the game drew it.
            if (availabilityAmount == null ||
                availabilityAmount.text != Localization.instance.Localize("$menu_none"))
                return;

            availabilityAmount.text = "Runestone";
            availabilityAmount.color = Color.white;
            if (availabilityRow.Find("res_icon")?.GetComponent<Image>() is { } icon)
                icon.color = Color.white;
        }
    }
}
