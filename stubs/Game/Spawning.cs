// Stand-in for the game's spawners (biome and raid spawn lists, location creature spawners,
// physical spawn areas) and its HUD, message HUD, localization and key bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnData> m_spawners = new List<SpawnData>();
    /// <summary>The running raid's spawn list, if any.</summary>
    public List<SpawnData> m_eventSpawners;

    private void Update() => UpdateSpawning();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawning()
    {
        UpdateSpawnList(m_spawners, DateTime.UtcNow, false);
        if (m_eventSpawners != null) UpdateSpawnList(m_eventSpawners, DateTime.UtcNow, true);
    }

    /// <summary>Each enabled spawn tries this zone's spawn point once per update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        // currentTime and eventSpawners are ignored here, so every enabled entry spawns every
        // frame with no cap. The game's spawn system instead waits out each entry's interval and
        // limits how many of its creatures are near.
        foreach (var spawn in spawners)
        {
            var point = transform.position;
            if (spawn.m_enabled && IsSpawnPointGood(spawn, ref point))
                Instantiate(spawn.m_prefab, point, Quaternion.identity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) =>
        spawn.m_prefab != null && !Location.IsInsideNoBuildLocation(spawnPoint);

    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public bool m_spawnInPlayerBase;
    private GameObject m_spawned;

    private void Update() => UpdateSpawner();

    /// <summary>Keeps one creature alive at the spawner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        // m_spawnInPlayerBase is never read, and there is no respawn delay. The game's creature
        // spawner waits a respawn time and, unless that flag is set, does not spawn inside a
        // player base.
        if (m_spawned != null || m_creaturePrefab == null) return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
    }
}

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public int m_maxTotal = 1;
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Update()
    {
        m_spawned.RemoveAll(go => go == null);
        if (m_prefab == null || m_spawned.Count >= m_maxTotal) return;
        if (FindSpawnPoint(m_prefab, out var point)) m_spawned.Add(Instantiate(m_prefab, point, Quaternion.identity));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        point = transform.position;
        return !Location.IsInsideNoBuildLocation(point);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject[] m_requirementItems;

    /// <summary>Builds the requirement rows: an icon, a name and an amount each.</summary>
    private void Awake()
    {
        instance = this;
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var row = new GameObject("req" + i);
            row.transform.SetParent(transform, false);
            foreach (var part in new[] { "res_name", "res_amount" })
            {
                var text = new GameObject(part);
                text.transform.SetParent(row.transform, false);
                text.AddComponent<TMP_Text>();
            }
            var icon = new GameObject("res_icon");
            icon.transform.SetParent(row.transform, false);
            icon.AddComponent<Image>();
            m_requirementItems[i] = row;
        }
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode() && player.GetSelectedPiece() != null) SetupPieceInfo(player.GetSelectedPiece());
    }

    /// <summary>One row a resource, then the station row: the station's name, or none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        foreach (var row in m_requirementItems) row.SetActive(false);
        int index = 0;
        // Only the name and amount texts are filled here, and the res_icon image gets no sprite.
        // The game's HUD shows each resource's icon.
        foreach (var requirement in piece.m_resources)
            SetRow(index++, requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount.ToString());
        if (piece.m_craftingStation == null) return;
        var station = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, Player.m_localPlayer.transform.position);
        SetRow(index, piece.m_craftingStation.m_name, Localization.instance.Localize(station != null ? station.m_name : "$menu_none"));
    }

    private void SetRow(int index, string name, string amount)
    {
        var row = m_requirementItems[index];
        row.SetActive(true);
        row.transform.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
        row.transform.Find("res_amount").GetComponent<TMP_Text>().text = amount;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>Shows a message: it is kept and written to the log.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool clearQueue = false)
    {
        // amount, icon, insertFront and clearQueue are ignored, and nothing is drawn. The game's
        // message HUD shows a message on screen with its icon and amount.
        text = Localization.instance?.Localize(text) ?? text;
        m_messages.Add(text);
        Debug.Log($"[MessageHud:{type}] {text}");
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["menu_none"] = "None",
        ["piece_workbench"] = "Workbench",
        ["item_stone"] = "Stone",
        ["msg_missingstation"] = "Missing required station nearby",
        ["msg_repaired"] = "Repaired",
        ["msg_doesnotneedrepair"] = "Does not need repair"
    };

    public Localization() => instance = this;

    /// <summary>Replaces each $token with its translation; unknown tokens stay.</summary>
    public string Localize(string text) => string.Join(" ", text.Split(' ').Select(word =>
        word.StartsWith("$") && m_translations.TryGetValue(word.Substring(1), out var translated) ? translated : word));
}

public class ZInput
{
    public static ZInput instance;
    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode> { ["Use"] = KeyCode.E };

    public ZInput() => instance = this;

    public string GetBoundKeyString(string name, bool emptyIfNotBound = false) =>
        m_buttons.TryGetValue(name, out var key) ? key.ToString() : emptyIfNotBound ? "" : name;
}
