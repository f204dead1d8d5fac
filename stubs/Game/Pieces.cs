// Stand-in for the game's build pieces, items and stations: Piece, WearNTear (health, removal,
// damage, rain wear and repair kept in the ZDO), crafting stations, locations, items and the
// object database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IPlaced
{
    void OnPlaced();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public bool m_targetNonPlayerBuilt = true;
    public CraftingStation m_craftingStation;
    public bool m_isUpgrade;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public float m_returnResourceHeightOffset = 1f;

    public void SetCreator(long uid) => GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>
/// Damage here is one float, and GetTotalDamage returns it unchanged. In the game, m_damage is a
/// set of damage types and the total is their sum.
/// </summary>
public class HitData
{
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();

    /// <summary>
    /// Only the positions and rotations are used: baseParent, scale, variant and spawnedFrom are
    /// ignored, so effects are never attached or scaled as they can be in the game.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID spawnedFrom = default) =>
        m_effectPrefabs.Where(prefab => prefab != null)
            .Select(prefab => UnityEngine.Object.Instantiate(prefab, basePos, baseRot)).ToArray();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots = Array.Empty<GameObject>();
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<bool>("RPC_Remove", RPC_Remove);
        m_nview?.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    private void Update() => UpdateWear(Time.deltaTime);

    public float GetHealth() => m_nview.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? 0f;

    /// <summary>Exposed pieces lose 1% of their health each second to rain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        // Wear here depends only on the m_noRoofWear flag. There is no check for a roof or for
        // rain, so every owned piece with the flag set loses health each frame.
        if (!m_nview.IsOwner()) return;
        if (m_noRoofWear) ApplyDamage(m_health * 0.01f * time);
    }

    /// <summary>Asks the piece's owner to remove it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Remove(bool blockDrop = false)
    {
        if (!m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Remove", blockDrop);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (!m_nview.IsOwner()) return;
        Destroy();
    }

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
        return true;
    }

    /// <summary>Restores full health; false when nothing needed repair.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (!m_nview.IsValid() || GetHealth() >= m_health) return false;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    private void Destroy()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public static class Destructible
{
    /// <summary>Breaks the root's visible meshes off into a loose "fragments" object.</summary>
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        var fragments = new GameObject(rootObject.name + " fragments");
        foreach (var renderer in rootObject.GetComponentsInChildren<MeshRenderer>(!visibleOnly))
        {
            if (visibleOnly && !renderer.enabled) continue;
            var part = new GameObject(renderer.name);
            part.transform.SetParent(fragments.transform, false);
            part.transform.position = renderer.transform.position;
            part.AddComponent<MeshFilter>().sharedMesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
        }
    }
}

public class PrivateArea : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class CircleProjector : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget = true;
    public bool m_randomTarget = true;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.FirstOrDefault(station => station.m_name == name &&
            Vector3.Distance(station.transform.position, point) < station.m_rangeBuild);
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) => s_allLocations.Any(location =>
        location.m_noBuild && Vector3.Distance(location.transform.position, point) < location.m_exteriorRadius);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Each instance gets its own item data, as Unity copies serialised fields.</summary>
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(ZNetView.GetPrefabName(gameObject));
    }

    public void SetStack(int stack) => m_itemData.m_stack = Math.Max(1, Math.Min(stack, m_itemData.m_shared.m_maxStackSize));

    /// <summary>Saves a newly made drop's stack in its ZDO.</summary>
    public static void OnCreateNew(ItemDrop item, bool setupZdo = true) =>
        item.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_stack, item.m_itemData.m_stack);

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public float GetMaxDurability() => m_shared.m_maxDurability;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public ObjectDB() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

public static class Game
{
    public static float m_durabilityRate = 1f;
}

public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}
