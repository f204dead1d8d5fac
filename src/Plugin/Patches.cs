/*
 * Two client-side features for the runestones live here. A Harmony patch on WearNTear.UpdateWear
 * clears the no-roof-wear flag for the length of one call, for runestones and for pieces inside a
 * protected field, and then puts it back. RunestoneInteraction registers each stone with
 * FieldRegistry for the stone's lifetime. Its static fields hold a link selection, a Ctrl-snap
 * alignment anchor and the last two stones the player placed, each tagged with the ZDOMan it came
 * from so it is dropped when the world changes. Interact picks an action, sends it through
 * NetworkCommands and records the pending target and anchor revision that OnServerReply later
 * checks. A Player.Interact prefix sends presses on these stones to Interact.
 */
using System;
using System.Collections.Generic;
using BaseProtection.Core;
using HarmonyLib;
using UnityEngine;

namespace BaseProtection.Plugin
{
    // Vanilla rain wear ignores Piece protection, and individual blocks can also be
    // built without a roof. Temporarily disable vanilla air wear for protected
    // structures, independent of whether an adjacent block is covered.
    // The finalizer ensures the flag is restored even if another Harmony patch throws.
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class RainWearPatch
    {
        /// <summary>
        /// __state records whether this call changed the flag, so Postfix and Finalizer restore
        /// only a flag they cleared. Runestones always qualify; other objects qualify only when the
        /// plugin exists, the option is on, the object has a Piece and its position is inside a
        /// field.
        /// </summary>
        private static void Prefix(WearNTear __instance, out bool __state)
        {
            __state = false;
            // A flag that is already off has nothing to suspend, and __state stays false so
            // nothing is switched on afterwards.
            if (!__instance.m_noRoofWear)
            {
                return;
            }
            var plugin = BaseProtectionPlugin.Instance;
            // Example: a wall outside every field fails Contains, so the method returns and
            // vanilla rain wear applies unchanged.
            if (!StoneAccess.IsStone(__instance) && (plugin == null ||
                !plugin.PreventRainWearInFields.Value ||
                __instance.GetComponent<Piece>() == null ||
                !FieldRegistry.Contains(__instance.transform.position)))
            {
                return;
            }
            __instance.m_noRoofWear = false;
            __state = true;
        }

        private static void Postfix(WearNTear __instance, bool __state)
        {
            if (__state)
            {
                __instance.m_noRoofWear = true;
            }
        }

        /// <summary>
        /// The finalizer runs whether or not UpdateWear threw. It also restores the flag after
        /// Postfix has done so, which is harmless because both only set it to true.
        /// </summary>
        private static Exception Finalizer(WearNTear __instance,
            Exception __exception, bool __state)
        {
            if (__state)
            {
                __instance.m_noRoofWear = true;
            }
            // The returned exception is rethrown after a finalizer and replaces
            // the exception that may already have been selected for rethrow.
            return __exception;
        }
    }

    // Every stone reports hover details, but only its owner's stones accept
    // shared link commands. Shift+Use finishes, and Ctrl+Use unlinks.
    public sealed class RunestoneInteraction : MonoBehaviour, Hoverable,
        Interactable, IPlaced
    {
        // Selection and its screen labels are client-only workflow state.
        // Field membership, ownership, and policy remain server validated.
        private static ZDOID _selected = ZDOID.None;
        /// <summary>
        /// The stone to reselect as the draft if the server's reply reports a draft. None means no
        /// link or finish request is awaiting an answer.
        /// </summary>
        private static ZDOID _pendingTarget = ZDOID.None;
        /// <summary>
        /// The selected stone at the moment a link was requested, used to drop the selection if the
        /// server rejects it for ownership.
        /// </summary>
        private static ZDOID _pendingSource = ZDOID.None;
        /// <summary>
        /// Becomes true only once UpdateSelectionCache has read the anchor's ZDO, so an anchor
        /// whose ZDO has not loaded yet reports no origin.
        /// </summary>
        private static bool _hasAlignmentOrigin;
        private static ZDOID _alignmentAnchor = ZDOID.None;
        private static bool _anchorOwned;
        private static string _selectedGroup = "";
        private static string _anchorGroup = "";
        /// <summary>
        /// Cached group state of the selection, used when its ZDO is no longer loaded and GetZDO
        /// returns null.
        /// </summary>
        private static bool _selectedLinked;
        private static bool _selectedWasDraft;
        private static Point2 _alignmentOrigin;
        private static Point2[] _anchorStones = Array.Empty<Point2>();
        /// <summary>
        /// Each cache remembers the ZDOMan it was filled from. A different instance means another
        /// world or session, and the cache is discarded.
        /// </summary>
        private static ZDOMan _selectionWorld;
        private static ZDOMan _alignmentWorld;
        private static ZDOMan _placementWorld;
        /// <summary>
        /// Up to two stones recently placed by the local player, oldest first. _placedPoints
        /// mirrors their positions as an array.
        /// </summary>
        private static readonly List<(ZDOID Uid, Point2 Position)> _placedStones =
            new List<(ZDOID, Point2)>();
        private static Point2[] _placedPoints = Array.Empty<Point2>();
        // A server reply may arrive after the player snaps elsewhere. The
        // revision shows whether the anchor changed while the reply was pending.
        private static int _anchorRevision;
        /// <summary>
        /// -1 means no request is pending. Otherwise it holds the _anchorRevision value at the time
        /// the request was sent.
        /// </summary>
        private static int _pendingAnchorRevision = -1;
        /// <summary>
        /// Refreshes the cached selection and anchor data from live ZDOs and is called before any
        /// of them is read. A selection or anchor whose ZDO is not loaded keeps its cached values.
        /// One that resolves to another prefab, or a selection not owned by the local player, is
        /// cleared.
        /// </summary>
        internal static void UpdateSelectionCache()
        {
            if (_selected != ZDOID.None && _selectionWorld != ZDOMan.instance)
            {
                ClearLinkSelection();
            }
            if (_alignmentAnchor != ZDOID.None &&
                _alignmentWorld != ZDOMan.instance)
            {
                ClearAlignmentAnchor();
            }
            if (ZDOMan.instance == null)
            {
                return;
            }
            if (_selected != ZDOID.None)
            {
                var zdo = ZDOMan.instance.GetZDO(_selected);
                if (zdo != null &&
                    (zdo.GetPrefab() != StoneAccess.StonePrefabHash ||
                     !IsOwnedBy(zdo, Player.m_localPlayer?.GetPlayerID() ?? 0L)))
                {
                    ClearLinkSelection();
                }
                else if (zdo != null)
                {
                    var cachedGroup = zdo.GetString(FieldRegistry.GroupKey, "");
                    _selectedGroup = cachedGroup;
                    _selectedLinked = cachedGroup.Length != 0;
                    // ActiveKey defaults to 1, so a stone counts as a draft only when it has a
                    // group and an explicit active value of 0.
                    _selectedWasDraft = cachedGroup.Length != 0 &&
                        zdo.GetInt(FieldRegistry.ActiveKey, 1) == 0;
                }
            }
            if (_alignmentAnchor == ZDOID.None)
            {
                return;
            }
            var anchor = ZDOMan.instance.GetZDO(_alignmentAnchor);
            // An unloaded anchor keeps its previous origin and outline instead of being cleared.
            if (anchor == null)
            {
                return;
            }
            if (anchor.GetPrefab() != StoneAccess.StonePrefabHash)
            {
                ClearAlignmentAnchor();
                return;
            }
            var origin = anchor.GetPosition();
            _alignmentOrigin = new Point2(origin.x, origin.z);
            _hasAlignmentOrigin = true;
            _anchorOwned = IsOwnedBy(anchor, Player.m_localPlayer?.GetPlayerID() ?? 0L);
            _anchorGroup = anchor.GetString(FieldRegistry.GroupKey, "");
            _anchorStones = Array.Empty<Point2>();
            // Corner stones are loaded only for an owned, linked anchor. They come from the
            // stone's stored shape first and otherwise from the group outline, and an empty
            // outline is ignored.
            if (_anchorOwned && _anchorGroup.Length != 0 &&
                (FieldRegistry.TryDecodeShape(anchor.GetString(FieldRegistry.ShapeKey, ""),
                     out var outline) ||
                 FieldRegistry.TryGetGroupOutline(_anchorGroup, out outline)) &&
                outline.Length != 0)
            {
                _anchorStones = outline;
            }
        }

        /// <summary>
        /// The cached flags are reset before the refresh, so if the new stone's ZDO is not loaded
        /// it starts as unlinked rather than inheriting the previous selection's state.
        /// </summary>
        private static void SelectForLink(ZDOID uid)
        {
            _selected = uid;
            _selectionWorld = ZDOMan.instance;
            _selectedLinked = false;
            _selectedWasDraft = false;
            _selectedGroup = "";
            UpdateSelectionCache();
        }

        /// <summary>
        /// Derived anchor data is reset only when the anchor or the world changes. The revision is
        /// bumped on every call, even for the same stone, so a pending reply can tell that the
        /// player acted on an anchor in the meantime.
        /// </summary>
        private static void SetAlignmentAnchor(ZDOID uid)
        {
            if (_alignmentAnchor != uid || _alignmentWorld != ZDOMan.instance)
            {
                _alignmentAnchor = uid;
                _alignmentWorld = ZDOMan.instance;
                _hasAlignmentOrigin = false;
                _anchorOwned = false;
                _anchorGroup = "";
                _anchorStones = Array.Empty<Point2>();
            }
            _anchorRevision++;
            UpdateSelectionCache();
        }

        /// <summary>
        /// This also drops the pending-request tracking, so a reply that arrives later cannot
        /// reselect a stone.
        /// </summary>
        private static void ClearLinkSelection()
        {
            _selected = ZDOID.None;
            _pendingTarget = ZDOID.None;
            _pendingSource = ZDOID.None;
            _pendingAnchorRevision = -1;
            _selectedLinked = false;
            _selectedWasDraft = false;
            _selectedGroup = "";
            _selectionWorld = null;
        }

        private static void ClearAlignmentAnchor()
        {
            _alignmentAnchor = ZDOID.None;
            _hasAlignmentOrigin = false;
            _anchorOwned = false;
            _anchorGroup = "";
            _anchorStones = Array.Empty<Point2>();
            _alignmentOrigin = default;
            _alignmentWorld = null;
            // Clearing counts as an anchor change for pending replies, just like setting a new
            // anchor.
            _anchorRevision++;
        }

        internal static void ClearSelection()
        {
            ClearLinkSelection();
            ClearAlignmentAnchor();
            _placedStones.Clear();
            _placedPoints = Array.Empty<Point2>();
            _placementWorld = null;
        }

        /// <summary>
        /// Called when a stone goes away. If the stone was the selection, clearing the selection
        /// already resets the pending target; otherwise only a matching pending target is dropped.
        /// </summary>
        internal static void OnStoneDestroyed(ZDOID uid)
        {
            if (_selected == uid)
            {
                ClearLinkSelection();
            }
            else if (_pendingTarget == uid)
            {
                _pendingTarget = ZDOID.None;
            }
            if (_alignmentAnchor == uid)
            {
                ClearAlignmentAnchor();
            }
            if (_placedStones.RemoveAll(stone => stone.Uid == uid) > 0)
            {
                _placedPoints = _placedStones.ConvertAll(stone =>
                    stone.Position).ToArray();
            }
        }

        /// <summary>
        /// Corner stones are offered only for owned anchors. A linked anchor supplies its field
        /// outline. An unlinked anchor supplies the two recent placements, but only when it is one
        /// of them. Example: place A then B, so B is the anchor and the placements are [A,B], and
        /// both points are returned. The method returns true only when an anchor is set and its
        /// origin was read.
        /// </summary>
        internal static bool TryGetAlignmentAnchors(
            out Point2 origin,
            out Point2[] cornerStones)
        {
            UpdateSelectionCache();
            origin = _alignmentOrigin;
            cornerStones = Array.Empty<Point2>();
            if (_anchorOwned)
            {
                if (_anchorGroup.Length != 0)
                {
                    cornerStones = _anchorStones;
                }
                else if (_placementWorld == ZDOMan.instance &&
                         _placedStones.Count == 2 &&
                         (_placedStones[0].Uid == _alignmentAnchor ||
                          _placedStones[1].Uid == _alignmentAnchor))
                {
                    cornerStones = _placedPoints;
                }
            }
            return _alignmentAnchor != ZDOID.None && _hasAlignmentOrigin;
        }

        private void OnDestroy()
        {
            FieldRegistry.Remove(this);
        }

        private ZNetView _view;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            FieldRegistry.Add(this);
        }

        /// <summary>
        /// Only stones placed by the local player are tracked. A repeat uid is removed before it is
        /// appended, and the list keeps at most two entries: placing A, B and C leaves [B,C]. The
        /// newest stone then becomes the snap anchor.
        /// </summary>
        public void OnPlaced()
        {
            if (_view == null)
            {
                _view = GetComponent<ZNetView>();
            }
            var zdo = _view?.GetZDO();
            if (zdo == null || !IsOwnedBy(zdo,
                Player.m_localPlayer?.GetPlayerID() ?? 0L))
            {
                return;
            }
            UpdateSelectionCache();
            if (_placementWorld != ZDOMan.instance)
            {
                _placedStones.Clear();
                _placedPoints = Array.Empty<Point2>();
                _placementWorld = ZDOMan.instance;
            }
            var position = zdo.GetPosition();
            _placedStones.RemoveAll(stone => stone.Uid == zdo.m_uid);
            _placedStones.Add((zdo.m_uid,
                new Point2(position.x, position.z)));
            if (_placedStones.Count > 2)
            {
                _placedStones.RemoveAt(0);
            }
            _placedPoints = _placedStones.ConvertAll(stone => stone.Position)
                .ToArray();
            SetAlignmentAnchor(zdo.m_uid);
            Notify("Runestone selected for Ctrl snapping.");
        }

        public string GetHoverName()
        {
            return "Linked Runestone";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private static string UseKey
        {
            get
            {
                // Falls back to the literal "Use" when no binding string is available.
                var bound = ZInput.instance?.GetBoundKeyString("Use", true);
                return string.IsNullOrWhiteSpace(bound) ? "Use" : bound;
            }
        }

        private static string KeyPrompt(string keys)
        {
            return "[<color=yellow>" + keys + "</color>]";
        }

        /// <summary>
        /// A player id of 0 means the identity has not loaded yet, so it never matches, and a stone
        /// whose creator is 0 is owned by nobody.
        /// </summary>
        private static bool IsOwnedBy(ZDO zdo, long playerId)
        {
            return playerId != 0L && zdo.GetLong(ZDOVars.s_creator, 0L) == playerId;
        }

        /// <summary>
        /// Builds the hover text in stages. Loading states come first. Another player's stone gets
        /// anchor and consent prompts. Your own stone gets select and unlink prompts, finish
        /// prompts and, when a selection exists, edge lengths measured against the maximum edge
        /// setting.
        /// </summary>
        public string GetHoverText()
        {
            var zdo = _view?.GetZDO();
            var group = zdo?.GetString(FieldRegistry.GroupKey, "") ?? "";
            var draft = zdo != null && group.Length != 0 &&
                zdo.GetInt(FieldRegistry.ActiveKey, 1) == 0;
            var state = zdo == null ? "Loading" :
                group.Length == 0 ? "Unlinked" :
                draft ? "Draft" : "Active";
            if (zdo == null)
            {
                return "Linked Runestone (" + state + ")\n" +
                    "Runestone network data is loading";
            }
            var localId = Player.m_localPlayer?.GetPlayerID() ?? 0L;
            if (localId == 0L)
            {
                return "Linked Runestone (" + state + ")\n" +
                    "Player identity is loading";
            }
            if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
            {
                return "Linked Runestone (" + state + ")\n" +
                    "Runestone ownership is loading";
            }
            if (!IsOwnedBy(zdo, localId))
            {
                var otherText = "Linked Runestone (" + state + ")\n" +
                    "Placed by another player\n" +
                    KeyPrompt(UseKey) + " Set Ctrl snap anchor (alignment only)";
                // The consent list decides which approval prompt is shown. A value that cannot be
                // parsed counts as no consent.
                var consented = CreatorConsent.TryParse(
                        zdo.GetString(FieldRegistry.ConsentKey, ""),
                        out var others) && others.Contains(localId);
                if (draft)
                {
                    otherText += "\n" +
                        KeyPrompt("Ctrl+Shift+" + UseKey) + " " +
                        (consented
                            ? "Withdraw your structure approval"
                            : "Approve near structures you built");
                }
                else if (group.Length != 0 && consented)
                {
                    otherText += "\n" +
                        KeyPrompt("Ctrl+Shift+" + UseKey) +
                        " Withdraw approval (deactivates field)";
                }
                if (_alignmentAnchor == zdo.m_uid)
                {
                    otherText += "\nCtrl snap anchor selected";
                }
                return otherText;
            }
            var text = "Linked Runestone (" + state + ")\n" +
                KeyPrompt(UseKey) + " Select / add    " +
                KeyPrompt("Ctrl+" + UseKey) + " Unlink";
            if (_selected == zdo.m_uid)
            {
                text += "\nSelected for next placement";
            }
            else if (group.Length != 0 && group == _selectedGroup)
            {
                text += "\n" + KeyPrompt(UseKey) + " Select for next placement";
            }
            if (_alignmentAnchor == zdo.m_uid)
            {
                text += "\nCtrl snap anchor selected";
            }
            if (draft)
            {
                text += "\n" + KeyPrompt("Shift+" + UseKey) + " Finish";
            }
            else if (group.Length == 0 && _selected != ZDOID.None &&
                     ZDOMan.instance != null)
            {
                var selectedZdo = ZDOMan.instance.GetZDO(_selected);
                if ((selectedZdo != null &&
                     !string.IsNullOrEmpty(
                        selectedZdo.GetString(FieldRegistry.GroupKey, "")) &&
                     selectedZdo.GetInt(FieldRegistry.ActiveKey, 1) == 0) ||
                    (selectedZdo == null && _selectedWasDraft))
                {
                    text += "\n" + KeyPrompt("Shift+" + UseKey) +
                        " Add + finish";
                }
            }
            if (_selected == ZDOID.None || ZDOMan.instance == null)
            {
                return text;
            }
            var selected = ZDOMan.instance.GetZDO(_selected);
            if (selected == null ||
                selected.GetPrefab() != StoneAccess.StonePrefabHash)
            {
                return text;
            }
            var selectedGroup = selected.GetString(FieldRegistry.GroupKey, "");
            var hoveredGroup = zdo.GetString(FieldRegistry.GroupKey, "");
            // When two different stones are both linked, the press only reselects, so no edge
            // lengths are shown.
            if (selectedGroup.Length != 0 && hoveredGroup.Length != 0 &&
                _selected != zdo.m_uid)
            {
                return text;
            }
            // The draft side is whichever of the pair is linked. It is the hovered stone only when
            // the selection is unlinked and the hovered stone is linked; otherwise it is the
            // selection.
            var draftZdo = selectedGroup.Length == 0 && hoveredGroup.Length != 0
                ? zdo : selected;
            var otherZdo = draftZdo == zdo ? selected : zdo;
            var firstPosition = draftZdo.GetPosition();
            var lastPosition = firstPosition;
            var savedGroup = draftZdo.GetString(FieldRegistry.GroupKey, "");
            // When an outline is known, its first and last stones replace the draft stone's own
            // position. The y value is kept, because Metric ignores height anyway.
            if (FieldRegistry.TryDecodeShape(
                    draftZdo.GetString(FieldRegistry.ShapeKey, ""),
                    out var stones) ||
                (savedGroup.Length != 0 &&
                 FieldRegistry.TryGetGroupOutline(savedGroup, out stones)))
            {
                firstPosition = new Vector3(
                    (float)stones[0].X, firstPosition.y, (float)stones[0].Z);
                lastPosition = new Vector3(
                    (float)stones[stones.Length - 1].X,
                    lastPosition.y, (float)stones[stones.Length - 1].Z);
            }
            var otherPosition = otherZdo.GetPosition();
            var maximum = BaseProtectionPlugin.Instance.MaxEdge.Value;
            // Hovering the selection itself shows only the closing edge, and only while it is a
            // draft.
            if (_selected == zdo.m_uid)
            {
                return draft
                    ? text + "\nClosing edge to first: " +
                        Metric(lastPosition, firstPosition, maximum)
                    : text;
            }
            // The next edge runs from the outline's last stone to the other stone. The distance
            // from the first stone is the edge that would close the field.
            return text + "\nNext edge: " +
                Metric(lastPosition, otherPosition, maximum) +
                "\nDistance from first: " +
                Metric(firstPosition, otherPosition, maximum) +
                " (closing edge if finished here)";
        }

        /// <summary>
        /// Returns true for every press it handles, including ones that only show a notice, so
        /// nothing else acts on them. Hold presses and non-player users return false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Do not start the vanilla hold bar: press once to select,
            // again to link/add, and a modified press to unlink.
            if (hold || !(user is Player player))
            {
                return false;
            }
            if (_view == null)
            {
                _view = GetComponent<ZNetView>();
            }
            var zdo = _view?.GetZDO();
            if (zdo == null)
            {
                Notify("Runestone network data is not ready. Try again shortly.");
                return true;
            }
            var playerId = player.GetPlayerID();
            if (playerId == 0L)
            {
                Notify("Player identity is not ready. Try again shortly.");
                return true;
            }
            UpdateSelectionCache();
            // Modifier keys are read straight from the keyboard rather than taken from the alt
            // argument.
            var unlink =
                Input.GetKey(KeyCode.LeftControl) ||
                Input.GetKey(KeyCode.RightControl);
            var finishModifier =
                Input.GetKey(KeyCode.LeftShift) ||
                Input.GetKey(KeyCode.RightShift);
            // On another player's stone, Ctrl+Shift on a linked stone toggles consent, any other
            // modified press is refused, and a plain press only sets the snap anchor.
            if (!IsOwnedBy(zdo, playerId))
            {
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                {
                    Notify("Runestone ownership is not ready. Try again shortly.");
                }
                else if (unlink && finishModifier &&
                         !string.IsNullOrEmpty(
                             zdo.GetString(FieldRegistry.GroupKey, "")))
                {
                    NetworkCommands.RequestToggleConsent(zdo.m_uid);
                }
                else if (unlink || finishModifier)
                {
                    Notify("Only the player who placed this stone can link or unlink it.");
                }
                else
                {
                    SetAlignmentAnchor(zdo.m_uid);
                    Notify("Ctrl snap anchor set (alignment only).");
                }
                return true;
            }
            // The selection is cleared before the unlink request so a stale selection cannot be
            // reused.
            if (unlink)
            {
                ClearLinkSelection();
                NetworkCommands.RequestUnlink(zdo.m_uid);
                return true;
            }
            if (finishModifier)
            {
                var selectedZdo = _selected == ZDOID.None ? null :
                    ZDOMan.instance?.GetZDO(_selected);
                // This is the same condition that shows "Add + finish": an unlinked stone under
                // the cursor and a selected draft. The hovered stone becomes the pending target so
                // the reply can reselect it. Any other Shift press finalizes the hovered stone.
                if (string.IsNullOrEmpty(
                        zdo.GetString(FieldRegistry.GroupKey, "")) &&
                    _selected != ZDOID.None &&
                    ((selectedZdo != null &&
                      !string.IsNullOrEmpty(
                          selectedZdo.GetString(FieldRegistry.GroupKey, "")) &&
                      selectedZdo.GetInt(FieldRegistry.ActiveKey, 1) == 0) ||
                     (selectedZdo == null && _selectedWasDraft)))
                {
                    var source = _selected;
                    ClearLinkSelection();
                    _pendingTarget = zdo.m_uid;
                    _pendingAnchorRevision = _anchorRevision;
                    NetworkCommands.RequestFinishWithStone(source, zdo.m_uid);
                }
                else
                {
                    ClearLinkSelection();
                    NetworkCommands.RequestFinalize(zdo.m_uid);
                }
                return true;
            }
            // A stone must have an action: select, use as an alignment anchor,
            // or link with its already selected field.
            SetAlignmentAnchor(zdo.m_uid);
            // With no selection, or when the stone is pressed again, the press selects it.
            if (_selected == ZDOID.None || _selected == zdo.m_uid)
            {
                SelectForLink(zdo.m_uid);
                Notify("Runestone selected. Use an unlinked stone or an " +
                    "existing field to link it.");
                return true;
            }
            // If the selected ZDO is unloaded, its group and linked state come from the cache.
            var selected = ZDOMan.instance?.GetZDO(_selected);
            var hoveredGroup = zdo.GetString(FieldRegistry.GroupKey, "");
            var selectedGroup = selected?.GetString(
                FieldRegistry.GroupKey, "") ?? _selectedGroup;
            var selectedLinked = selected == null
                ? _selectedLinked
                : selectedGroup.Length != 0;
            BaseProtectionPlugin.Instance.LogInfo(
                $"Runestone interaction: selected linked={selectedLinked}, " +
                $"hovered linked={hoveredGroup.Length != 0}.");
            // When both stones are linked, the press only moves the selection, and only within the
            // same field.
            if (hoveredGroup.Length != 0 && selectedLinked)
            {
                // Existing field plus a linked hovered stone replaces the
                // selection and does not modify either network.
                if (selectedGroup.Length != 0 && hoveredGroup != selectedGroup)
                {
                    Notify("Both stones belong to different fields. " +
                        "Select an unlinked stone to add.");
                    return true;
                }
                SelectForLink(zdo.m_uid);
                Notify("Runestone selected for alignment. Use an unlinked " +
                    "stone to add to this field.");
                return true;
            }
            var sourceUnlinked = selected != null
                ? string.IsNullOrEmpty(
                    selected.GetString(FieldRegistry.GroupKey, ""))
                : !_selectedLinked;
            // The pending target is the stone that was unlinked before the request, or the hovered
            // stone when both were unlinked. OnServerReply makes it the new draft selection.
            _pendingTarget = sourceUnlinked && hoveredGroup.Length != 0
                ? _selected : zdo.m_uid;
            _pendingSource = _selected;
            _pendingAnchorRevision = _anchorRevision;
            Notify("Linking runestones...");
            NetworkCommands.RequestLink(_selected, zdo.m_uid);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Measures horizontal distance from x and z only. Example: dx 3 and dz 4 with a maximum of
        /// 20 give "5.0 m / 20 m max"; above 20 the text turns red.
        /// </summary>
        private static string Metric(Vector3 a, Vector3 b, float maximum)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            var d = Mathf.Sqrt(dx * dx + dz * dz);
            var text = $"{d:0.0} m / {maximum:0.#} m max";
            return d > maximum ? "<color=red>" + text + "</color>" : text;
        }

        internal static void Notify(string message)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    message, 0, null, false, true);
            }
        }

        /// <summary>
        /// Matches on the server's literal reply text. An ownership rejection for the pending
        /// source drops the selection. A reply starting with "Draft has " reselects the pending
        /// target as a draft, with the flags set directly because its ZDO may not show the group
        /// yet.
        /// </summary>
        internal static void OnServerReply(string message)
        {
            if (message == "You can only link stones that you placed." &&
                _pendingSource != ZDOID.None && _selected == _pendingSource)
            {
                ClearLinkSelection();
                Notify(message.Replace("Shift+E", "Shift+" + UseKey));
                return;
            }
            if (_pendingTarget != ZDOID.None)
            {
                if (message.StartsWith("Draft has "))
                {
                    var selectedDraft = _pendingTarget;
                    // Example: the revision is 5 when the request is sent and the player then sets
                    // another anchor, making it 6. The reply reselects the draft but leaves the
                    // new anchor in place.
                    var anchorUnchanged = _anchorRevision == _pendingAnchorRevision;
                    SelectForLink(selectedDraft);
                    _selectedLinked = true;
                    _selectedWasDraft = true;
                    if (anchorUnchanged)
                    {
                        SetAlignmentAnchor(selectedDraft);
                    }
                }
                _pendingTarget = ZDOID.None;
            }
            _pendingSource = ZDOID.None;
            _pendingAnchorRevision = -1;
            // The server's text names Shift+E, so it is rewritten to the player's actual Use
            // binding.
            Notify(message.Replace("Shift+E", "Shift+" + UseKey));
        }
    }

    // Handle this mod's stones directly instead of the vanilla interaction.
    // Presses made while attacking or dodging are ignored.
    [HarmonyPatch(typeof(Player), "Interact", typeof(GameObject), typeof(bool),
        typeof(bool))]
    internal static class RunestoneInteractPatch
    {
        /// <summary>
        /// GetComponentInParent lets child colliders of a stone count. For a stone, returning false
        /// skips vanilla Player.Interact, and a press made during an attack or dodge is swallowed
        /// rather than passed on.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go,
            bool hold, bool alt)
        {
            if (go == null)
            {
                return true;
            }
            var stone = go.GetComponentInParent<RunestoneInteraction>();
            if (stone == null)
            {
                return true;
            }
            if (__instance.InAttack() || __instance.InDodge())
            {
                return false;
            }
            stone.Interact(__instance, hold, alt);
            return false;
        }
    }
}
