// Stand-in for the game's world data: ZDOs that really store their values, the ZDOMan that
// creates, receives and destroys them, the ZNetView/ZNetScene pair that ties them to scene
// objects, and the zone system of a flat world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;

    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) => m_owner = uid;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    /// <summary>Writes the prefab and every stored value, as a peer sends them.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_ints.Count);
        foreach (var pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (var pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_floats.Count);
        foreach (var pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (var pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int i = pkg.ReadInt(); i > 0; i--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int i = pkg.ReadInt(); i > 0; i--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int i = pkg.ReadInt(); i > 0; i--) m_strings[pkg.ReadInt()] = pkg.ReadString();
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 2u;
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    public ZDOMan()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab) =>
        CreateNewZDO(new ZDOID(ZNet.GetUID(), m_nextUid++), position, prefab);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = uid, m_owner = ZNet.GetUID() };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Only the owner destroys; the ID waits for the next frame update.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner()) m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>ZNet's frame update: the destroyed IDs go to everybody, this side included, as one batch.</summary>
    public void Update(float dt)
    {
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (var uid in m_destroySendList) pkg.Write(uid);
        m_destroySendList.Clear();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        var zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>
    /// ZDO data from a peer: removed IDs, then entries (ID, owner revision, data revision, owner,
    /// position, data) up to ZDOID.None. New ZDOs get a scene instance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--) HandleDestroyedZDO(pkg.ReadZDOID());
        while (true)
        {
            var id = pkg.ReadZDOID();
            if (id.IsNone()) return;
            // The owner and data revisions are read only to skip past them, so every entry
            // overwrites what is stored. The game applies an entry only when its revisions are
            // newer than the ones it holds.
            pkg.ReadUShort();
            pkg.ReadUInt();
            long owner = pkg.ReadLong();
            var position = pkg.ReadVector3();
            var data = new ZPackage(pkg.ReadByteArray());
            var zdo = GetZDO(id);
            bool created = zdo == null;
            zdo ??= CreateNewZDO(id, position, 0);
            zdo.m_owner = owner;
            zdo.SetPosition(position);
            zdo.Deserialize(data);
            if (created && GetZDO(id) != null) ZNetScene.instance?.CreateObject(zdo);
        }
    }

    /// <summary>
    /// All matches come back in one call, and the result is always true. The game's version walks
    /// the ZDOs a batch per call and returns true only once it has finished, so its callers loop
    /// until then.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(zdo => zdo.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    /// <summary>
    /// distantSectorObjects is never filled here. The game's search also fills it with objects from
    /// farther sectors.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }
}

/// <summary>How many zones around a sector a search covers.</summary>
public static class SimulationDistance
{
    public static int OriginalDistance => 1;
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

/// <summary>World-wide flags; the values the plugin names are cast from numbers.</summary>
public enum GlobalKeys { }

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public ZoneSystem() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    /// <summary>The stand-in world is flat ground at height 0.</summary>
    public float GetGroundHeight(Vector3 p) => 0f;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    private ZDO m_zdo;
    internal readonly Dictionary<int, (Delegate Method, Type[] Parameters)> m_functions = new Dictionary<int, (Delegate, Type[])>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.m_instances.Remove(m_zdo);
    }

    internal void ResetZDO() => m_zdo = null;

    public void Register<T>(string name, Action<long, T> f) => ZRoutedRpc.Add(m_functions, name, f);

    /// <summary>Calls a registered method on this object at the owner of its ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public ZNetScene() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.LastOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object through its ZDO, or a plain object directly.</summary>
    public void Destroy(GameObject go)
    {
        // An owned object is not destroyed here. It disappears only when the next ZDOMan.Update
        // sends the DestroyZDO batch and OnZDODestroyed runs, and a non-owned object is destroyed
        // while its ZDO stays. The game's ZNetScene.Destroy detaches the ZDO and destroys the
        // object at once, destroying the ZDO too when this side owns it.
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        else UnityEngine.Object.Destroy(go);
    }

    internal void CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.m_initZDO = zdo;
        try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo);
        view.ResetZDO();
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
    }
}
