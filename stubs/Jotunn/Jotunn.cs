// Stand-in for the Jotunn library: its plugin entry, piece configs, custom pieces, the prefab,
// piece, asset and render managers, and the network compatibility helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so no mod or version check happens on connection. Jotunn
        /// keeps them and enforces them in its version check when a peer connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class ModCompatibility
    {
        /// <summary>The module GUIDs that the connected server reported at the version check.</summary>
        public static readonly HashSet<string> ServerModules = new HashSet<string>();

        public static bool IsModuleOnServer(string guid) =>
            ZNet.instance?.GetServerPeer() != null && ServerModules.Contains(guid);
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? IsAdvanced;
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Stonecutter = "piece_stonecutter";
        public const string ArtisanTable = "piece_artisanstation";
        public const string BlackForge = "blackforge";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string CraftingStation;
        public string Category;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount });
    }
}

namespace Jotunn.Entities
{
    /// <summary>A clone of a vanilla piece prefab whose Piece is filled from a PieceConfig.</summary>
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            // The station and resource prefabs are looked up once, now, so a name with no prefab
            // yet stays null. Description and Category are never applied. Jotunn resolves such
            // names later, once the game's prefabs are loaded, and sets the description and
            // category on the Piece.
            Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(pieceConfig.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount
            }).ToArray();
        }

        public PieceConfig Config { get; }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        private GameObject m_container;

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);

        /// <summary>Copies a prefab into an inactive container, so the copy wakes nothing.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (m_container == null)
            {
                m_container = new GameObject("Jotunn_Prefabs");
                m_container.SetActive(false);
            }
            var source = GetPrefab(baseName) ?? throw new ArgumentException("No prefab named " + baseName);
            var clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Puts the piece in its table and registers the prefab with ZNetScene.</summary>
        public bool AddPiece(Entities.CustomPiece customPiece)
        {
            var table = ObjectDB.instance.m_items.Select(item => item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t != null && t.name == customPiece.Config.PieceTable);
            if (table == null) return false;
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new AssetManager();
        public bool IsReady() => AssetBundleLoader.Instance != null;
        public SoftReference<T> GetSoftReference<T>(string name) where T : UnityEngine.Object => new SoftReference<T>(name);
    }

    /// <summary>Stands in for the icon renderer: no renderer is rebuilt, so an icon is a blank sprite.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name + " icon" };
    }
}
