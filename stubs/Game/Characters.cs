// Stand-in for the game's characters: Character, Humanoid and Player (interacting, placing,
// removing and repairing pieces with the hammer) and the creature AI that moves them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss, Dverger, PlayerSpawned }

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_radius = 0.5f;
    protected ZNetView m_nview;
    private Vector3 m_moveDir;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    public float GetRadius() => m_radius;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    /// <summary>
    /// Always false in this stub, whereas in the game it reports whether the character is
    /// mid-attack; InDodge below is likewise fixed at false.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public virtual void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    private GameObject m_placementGhost;
    private Piece m_selectedPiece;
    private PieceTable m_buildPieces;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => m_nview.GetZDO()?.m_uid ?? ZDOID.None;
    public bool InPlaceMode() => m_buildPieces != null;

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item?.m_shared.m_buildPieces;
    }

    /// <summary>Use on the hovered object: its interactable gets the press.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>Selects a piece to place: a ghost of it follows the aim, with no ZDO.</summary>
    public void SetupPlacementGhost(Piece piece)
    {
        m_selectedPiece = piece;
        if (m_placementGhost != null) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    /// <summary>Moves the ghost to the aimed point and checks the no-build areas there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdatePlacementGhost(Vector3 aimPoint)
    {
        if (m_placementGhost == null) return false;
        m_placementGhost.transform.position = aimPoint;
        return !Location.IsInsideNoBuildLocation(m_placementGhost.transform.position);
    }

    public GameObject GetPlacementGhost() => m_placementGhost;
    public Piece GetSelectedPiece() => m_selectedPiece;

    /// <summary>
    /// The place action: the ghost follows the aim, and the piece goes where the ghost stands, if
    /// its station is in range. The new object gets this player as creator, then OnPlaced.
    /// </summary>
    public GameObject PlacePiece(Piece piece, Vector3 aimPoint)
    {
        if (piece != m_selectedPiece || m_placementGhost == null) SetupPlacementGhost(piece);
        if (!UpdatePlacementGhost(aimPoint)) return null;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_missingstation", 0, null, false, false);
            return null;
        }
        var placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        foreach (var component in placed.GetComponentsInChildren<IPlaced>()) component.OnPlaced();
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild &&
            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation != null &&
            CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_missingstation", 0, null, false, false);
            return false;
        }
        return true;
    }

    /// <summary>The hammer's remove action on a piece; durability is used when it succeeds.</summary>
    public bool UseRemove(Piece piece)
    {
        m_hoveringPiece = piece;
        if (!RemovePiece()) return false;
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability)
            m_rightItem.m_durability -= GetPlaceDurability(m_rightItem) * Game.m_durabilityRate;
        return true;
    }

    private Piece m_hoveringPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        var piece = m_hoveringPiece;
        if (piece == null || !CheckCanRemovePiece(piece)) return false;
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (repairPiece == null || !CheckCanRemovePiece(repairPiece)) return;
        var wear = repairPiece.GetComponent<WearNTear>();
        if (wear != null && wear.Repair())
        {
            if (toolItem != null && toolItem.m_shared.m_useDurability)
                toolItem.m_durability -= GetPlaceDurability(toolItem) * Game.m_durabilityRate;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_repaired", 0, null, false, false);
        }
        else MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_doesnotneedrepair", 0, null, false, false);
    }

    private float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravated;
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public bool IsAggravated() => m_aggravated;

    /// <summary>Walks towards a point: the heading is the horizontal offset to it.</summary>
    public void MoveTo(Vector3 point, bool run)
    {
        var offset = point - transform.position;
        MoveTowards(new Vector3(offset.x, 0f, offset.z), run);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run) => m_character.SetMoveDir(dir);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowardsSwoop(Vector3 dir, bool run, float distance) => m_character.SetMoveDir(dir);

    /// <summary>Players and the creatures they spawned or tamed stand together; others oppose them.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool aPlayerSide = a.GetFaction() == Character.Faction.Players || a.GetFaction() == Character.Faction.PlayerSpawned || a.IsTamed();
        bool bPlayerSide = b.GetFaction() == Character.Faction.Players || b.GetFaction() == Character.Faction.PlayerSpawned || b.IsTamed();
        if (aPlayerSide || bPlayerSide) return aPlayerSide != bPlayerSide;
        return a.GetFaction() != b.GetFaction();
    }
}

public class MonsterAI : BaseAI
{
    public bool m_eventCreature;
    public bool IsEventCreature() => m_eventCreature;
}
