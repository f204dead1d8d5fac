// Stand-in for the game's soft-referenced asset loading (SoftReferenceableAssets), plus the
// host's part: making the one world of the process, as host or as client, with the vanilla
// prefabs that the plugin names.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace SoftReferenceableAssets
{
    /// <summary>Holds the game's loadable assets by name and counts who holds each.</summary>
    public class AssetBundleLoader
    {
        public static AssetBundleLoader Instance;
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();
        internal readonly Dictionary<string, int> m_holders = new Dictionary<string, int>();

        public void Register(string name, Object asset) => m_assets[name] = asset;
        internal Object Find(string name) => m_assets.TryGetValue(name, out var asset) ? asset : null;
        internal int HolderCount(string name) => m_holders.TryGetValue(name, out var count) ? count : 0;
    }

    public struct SoftReference<T> where T : Object
    {
        private readonly string m_name;
        private T m_asset;

        public SoftReference(string name) { m_name = name; m_asset = null; }

        public bool IsValid => m_name != null && AssetBundleLoader.Instance?.Find(m_name) is T;
        public T Asset => m_asset;
        public void Load() => m_asset = AssetBundleLoader.Instance.Find(m_name) as T;
        public void HoldReference() => AssetBundleLoader.Instance.m_holders[m_name] = AssetBundleLoader.Instance.HolderCount(m_name) + 1;
        public void Release()
        {
            if (AssetBundleLoader.Instance?.HolderCount(m_name) > 0) AssetBundleLoader.Instance.m_holders[m_name]--;
        }
    }
}

/// <summary>The host's part: one world per process, as host (server with a local player) or client.</summary>
public static class World
{
    private static GameObject s_prefabRoot;

    /// <summary>A server whose local player stands at the origin.</summary>
    public static Player CreateHost(long uid = 1L, long playerId = 100L) => Create(true, uid, playerId);

    /// <summary>A client with its local player, connected to a server peer.</summary>
    public static Player CreateClient(long uid, long serverUid, long playerId = 200L)
    {
        var player = Create(false, uid, playerId);
        ZNet.instance.Connect(serverUid);
        return player;
    }

    private static Player Create(bool server, long uid, long playerId)
    {
        Engine.Reset();
        var main = new GameObject("_GameMain");
        ZNet.Create(main, server, uid);
        new ZRoutedRpc();
        new ZDOMan();
        new ZoneSystem();
        new ObjectDB();
        new ZNetScene();
        new Localization();
        new ZInput();
        AssetBundleLoader.Instance = new AssetBundleLoader();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        CreateVanillaPrefabs();
        var go = Prefab("Player", typeof(ZNetView), typeof(Player));
        ZNetScene.instance.m_prefabs.Add(go);
        var player = Object.Instantiate(go, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.m_playerID = playerId;
        player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, playerId);
        Player.m_localPlayer = player;
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        var tool = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
        tool.m_dropPrefab = hammer;
        player.EquipItem(tool);
        return player;
    }

    /// <summary>An inactive prefab with the given components, as the game's prefabs are.</summary>
    public static GameObject Prefab(string name, params System.Type[] components)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        foreach (var component in components) go.AddComponent(component);
        return go;
    }

    private static GameObject Visual(GameObject parent, string name)
    {
        var visual = new GameObject(name);
        visual.transform.SetParent(parent.transform, false);
        visual.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        visual.AddComponent<MeshRenderer>();
        return visual;
    }

    private static void CreateVanillaPrefabs()
    {
        var scene = ZNetScene.instance;
        var items = ObjectDB.instance.m_items;
        foreach (var (name, title) in new[] { ("piece_workbench", "$piece_workbench"), ("forge", "$piece_forge"),
                     ("piece_stonecutter", "$piece_stonecutter"), ("piece_artisanstation", "$piece_artisanstation"),
                     ("blackforge", "$piece_blackforge") })
        {
            var station = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
            station.GetComponent<CraftingStation>().m_name = title;
            station.GetComponent<Piece>().m_name = title;
            scene.m_prefabs.Add(station);
        }

        var stone = Prefab("Stone", typeof(ZNetView), typeof(ItemDrop));
        stone.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_stone", m_maxStackSize = 50 };
        items.Add(stone);

        var table = Prefab("_HammerPieceTable", typeof(PieceTable));
        var hammer = Prefab("Hammer", typeof(ZNetView), typeof(ItemDrop));
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_hammer", m_useDurability = true, m_maxDurability = 100f, m_useDurabilityDrain = 1f,
            m_buildPieces = table.GetComponent<PieceTable>()
        };
        items.Add(hammer);
        scene.m_prefabs.AddRange(items);

        var guardStone = Prefab("guard_stone_test", typeof(ZNetView), typeof(Piece), typeof(WearNTear),
            typeof(PrivateArea), typeof(EffectArea), typeof(StaticTarget));
        var piece = guardStone.GetComponent<Piece>();
        piece.m_name = "$piece_guardstone";
        piece.m_icon = new Sprite { name = "guard_stone_icon" };
        piece.m_craftingStation = scene.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        Visual(guardStone, "model").AddComponent<ParticleSystem>();
        new GameObject("AreaMarker").transform.SetParent(guardStone.transform, false);
        guardStone.transform.Find("AreaMarker").gameObject.AddComponent<CircleProjector>();
        scene.m_prefabs.Add(guardStone);

        var traderRune = Prefab("TraderRune");
        Visual(Visual(traderRune, "rune"), "glyphs");
        AssetBundleLoader.Instance.Register("TraderRune", traderRune);
    }
}
