/*
 * Sets up the runestone protection plugin. It moves a legacy settings file into place, binds
 * admin-only settings, applies every Harmony patch in the assembly, and registers a linked
 * runestone build piece once the game's prefabs exist. The piece is cloned from the
 * "guard_stone_test" prefab, stripped of its area and circle components, and given a copied trader
 * rune mesh when that asset loads, plus snap points and an interaction component. Each frame,
 * Update first polls pending link, remove and repair commands. It then either clears outlines,
 * cached fields and selection once features become unavailable, or registers commands, sets
 * outline visibility and, at most once a second, refreshes ownership, the field registry and the
 * visuals.
 */
using System;
using System.IO;
using BaseProtection.Core;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using UnityEngine;

namespace BaseProtection.Plugin
{
    /// <summary>
    /// Clients must run the mod, and Jotunn's compatibility check compares versions down to the
    /// patch number.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Patch)]
    public sealed class BaseProtectionPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "valheim.runestone.baseprotection";
        public const string ModName = "Runestone Base Protection";
        public const string ModVersion = "1.1.2";
        public const string StonePrefabName = "piece_baseprotection_runestone";
        /// <summary>
        /// Number of Stone items one runestone costs, passed to the piece requirement in
        /// RegisterStone.
        /// </summary>
        public const int StoneCost = 10;

        /// <summary>
        /// Set first thing in Awake; static code such as RegisterStone and the patch classes reach
        /// settings and logging through it, so it is null before Awake.
        /// </summary>
        internal static BaseProtectionPlugin Instance;

        private Harmony _harmony;

        /// <summary>
        /// All settings entries are filled by BindConfiguration and stay null until Awake calls it.
        /// </summary>
        internal ConfigEntry<float> MaxEdge, MaxArea, FieldGap, ForeignStructureBuffer;
        internal ConfigEntry<int> MaxFieldsPerPlayer;
        internal ConfigEntry<float> MaxTotalAreaPerPlayer;
        internal ConfigEntry<LocationPointRule> LocationPoints;
        internal ConfigEntry<PhysicalSpawnerRule> PhysicalSpawners;
        internal ConfigEntry<string> BiomeCreatureOverrides;
        internal ConfigEntry<bool> FieldProvidesWorkbenchBuilding;
        internal ConfigEntry<bool> FieldProvidesForgeBuilding;
        internal ConfigEntry<bool> FieldProvidesStonecutterBuilding;
        internal ConfigEntry<bool> FieldProvidesArtisanTableBuilding;
        internal ConfigEntry<bool> FieldProvidesBlackForgeBuilding;
        internal ConfigEntry<bool> PreventRainWearInFields;
        internal ConfigEntry<bool> RepelHostileMobs;
        internal ConfigEntry<BoundaryDisplayMode> BoundaryVisibility;

        /// <summary>
        /// Kept so OnDestroy can release the held trader rune asset; it stays null when the asset
        /// was never loaded.
        /// </summary>
        private SoftReference<GameObject>? _traderRuneReference;
        /// <summary>
        /// The registered piece, whose m_enabled flag Update sets to FeaturesAvailable each frame.
        /// </summary>
        private Piece _stonePiece;
        /// <summary>
        /// Lets Update clear cached state only on the frame availability is lost, not on every
        /// unavailable frame.
        /// </summary>
        private bool _featuresWereAvailable;
        /// <summary>
        /// Last warning text logged, so ValidateConfigRelationships logs each new warning once
        /// instead of on every settings change.
        /// </summary>
        private string _lastLimitWarning = "";
        /// <summary>
        /// Time.time at which the next throttled registry and visuals refresh may run.
        /// </summary>
        private float _nextRefresh;

        internal void LogInfo(string message) => Logger.LogInfo(message);

        internal void LogError(Exception error) => Logger.LogError(error);

        internal void LogWarning(string message) => Logger.LogWarning(message);

        /// <summary>
        /// True on the server itself, or on a client whose server reports this mod loaded; false
        /// whenever no ZNet instance exists yet.
        /// </summary>
        internal static bool FeaturesAvailable =>
            ZNet.instance != null &&
            (ZNet.instance.IsServer() || ModCompatibility.IsModuleOnServer(ModGuid));

        private void Awake()
        {
            Instance = this;

            // Migration must come before binding, because binding can write a settings file, and
            // migration skips as soon as the new file exists.
            MigratePreviousConfiguration();
            BindConfiguration();
            // Re-checks the area limits whenever any setting changes, then once now for the values
            // just loaded.
            Config.SettingChanged += (_, _) => ValidateConfigRelationships();
            ValidateConfigRelationships();
            // Registration waits for Jotunn's vanilla prefab event because the stone is cloned
            // from a game prefab.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterStone;

            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(typeof(BaseProtectionPlugin).Assembly);

            Logger.LogInfo($"Runestone Base Protection {ModVersion} loaded");
        }

        private void MigratePreviousConfiguration()
        {
            const string oldName = "lorrolin.valheim.baseprotection.cfg";
            string oldPath = Path.Combine(Paths.ConfigPath, oldName);
            string newPath = Config.ConfigFilePath;

            // Runs only when the current file is absent and the legacy file exists, so an existing
            // current file is never overwritten.
            if (File.Exists(newPath) || !File.Exists(oldPath)) return;

            try
            {
                File.Move(oldPath, newPath);
                try
                {
                    // If the reload fails, the file is moved back to its legacy name and the error
                    // is rethrown to the outer handler, which logs a warning and lets startup
                    // continue.
                    Config.Reload();
                }
                catch
                {
                    File.Move(newPath, oldPath);
                    throw;
                }
                Logger.LogInfo($"Renamed existing settings to {Path.GetFileName(newPath)}.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Could not rename the existing settings file: {exception.Message}");
            }
        }

        private void Update()
        {
            // These pending checks run on every frame, before the availability gate below returns
            // early.
            NetworkCommands.CheckPendingLink();
            NetworkCommands.CheckPendingRemove();
            StoneRepairCommands.CheckPending();
            var featuresAvailable = FeaturesAvailable;
            if (_stonePiece != null) _stonePiece.m_enabled = featuresAvailable;
            if (!featuresAvailable)
            {
                // Clearing happens only on the transition from available to unavailable; later
                // unavailable frames just return.
                if (_featuresWereAvailable)
                {
                    FieldVisuals.Clear();
                    FieldRegistry.ClearCachedFields();
                    RunestoneInteraction.ClearSelection();
                }
                _featuresWereAvailable = false;
                return;
            }
            _featuresWereAvailable = true;
            RunestoneInteraction.UpdateSelectionCache();
            NetworkCommands.TryRegister();
            StoneRepairCommands.TryRegister();
            // AlwaysShow and NeverShow override the hammer check; any other mode defers to
            // ShouldShowBoundary.
            bool showBoundary = BoundaryVisibility.Value switch
            {
                BoundaryDisplayMode.AlwaysShow => true,
                BoundaryDisplayMode.NeverShow => false,
                _ => ShouldShowBoundary()
            };
            FieldVisuals.SetVisibility(showBoundary);
            // Everything below runs at most once per second; a refresh at Time.time 10.2 sets the
            // next to 11.2, so frames before that return here.
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 1f;
            // Ownership adoption comes before the registry refresh, and the visuals are then
            // rebuilt from the refreshed outlines.
            StoneAccess.AdoptServerOwnership();
            FieldRegistry.Refresh();
            FieldVisuals.Refresh(FieldRegistry.VisibleOutlines, showBoundary);
        }

        /// <summary>
        /// True only while the local player is in placement mode holding a right-hand item whose
        /// drop prefab is named "Hammer".
        /// </summary>
        private static bool ShouldShowBoundary()
        {
            var player = Player.m_localPlayer;
            return player != null && player.InPlaceMode() &&
                   player.RightItem?.m_dropPrefab?.name == "Hammer";
        }

        /// <summary>
        /// Undoes what Awake and RegisterStone set up: the prefab event subscription, this
        /// instance's patches, the drawn outlines and the held trader rune asset.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterStone;
            _harmony?.UnpatchSelf();
            FieldVisuals.Clear();
            _traderRuneReference?.Release();
        }

        private void BindConfiguration()
        {
            // Each numeric entry carries a range with its default; the key strings are what the
            // settings file stores, so renaming one leaves the old value behind.
            MaxEdge = Config.Bind("Fields", "Maximum edge length (m)", 200f,
                ConfigDescription("Maximum length of a finalized polygon edge, or the diameter of a two-stone circle.",
                new SafeFloatRange(1f, 10000f, 200f)));
            MaxArea = Config.Bind("Fields", "Maximum area (m2)", 40000f,
                ConfigDescription("Largest area one finalized field may cover.",
                new SafeFloatRange(1f, 100000000f, 40000f)));
            FieldGap = Config.Bind("Fields", "Minimum field gap (m)", 5f,
                ConfigDescription("Minimum separation between active fields; 0 removes extra clearance, but touching boundaries still count as overlap.",
                new SafeFloatRange(0f, 10000f, 5f)));
            ForeignStructureBuffer = Config.Bind("Anti-grief", "Foreign structure buffer (m)", 20f,
                ConfigDescription("A field cannot approach another player's structures closer than this; 0 disables the buffer.",
                new SafeFloatRange(0f, 10000f, 20f)));
            MaxFieldsPerPlayer = Config.Bind("Anti-grief", "Maximum fields per player", 4,
                ConfigDescription("Maximum active fields owned by one player; 0 prevents activation.",
                new SafeIntegerRange(0, 1000)));
            MaxTotalAreaPerPlayer = Config.Bind("Anti-grief", "Maximum total area per player (m2)", 160000f,
                ConfigDescription("Maximum combined area of one player's active fields; 0 prevents activation.",
                new SafeFloatRange(0f, 1000000000f, 160000f)));
            LocationPoints = Config.Bind("Spawning", "Location spawn points", LocationPointRule.MatchWorkbench,
                ConfigDescription("MatchWorkbench honors each location point's spawnInPlayerBase flag. Does not control physical spawner objects."));
            PhysicalSpawners = Config.Bind("Spawning", "Physical spawner objects", PhysicalSpawnerRule.Allow,
                ConfigDescription("Controls destructible spawners such as nests and bone piles; Allow matches workbench behavior."));
            BiomeCreatureOverrides = Config.Bind("Spawning", "Biome creature overrides", "",
                ConfigDescription("Optional semicolon-separated prefab=Allow or prefab=Block entries, e.g. Boar=Allow;Goblin=Allow. Use exact internal prefab names. Unlisted biome creatures are blocked; raids are unaffected by this list."));
            FieldProvidesWorkbenchBuilding = Config.Bind("Building", "Field provides workbench building range", false,
                ConfigDescription("If true, standing inside an active field provides workbench range for hammer placement, removal, and structure repair, including targets just outside the field. Item crafting, item repair, and placing station upgrades still require a real station."));
            // Binds the same boolean setting for each extra station, building the key and
            // description from the station name, so the four calls below differ only in that name.
            ConfigEntry<bool> BindBuildStation(string stationName) => Config.Bind("Building",
                $"Field provides {stationName} building range", false,
                ConfigDescription($"If true, standing inside an active field satisfies the {stationName} range requirement for hammer placement, removal, and structure repair. Item crafting, item repair, and placing station upgrades still require a real station."));
            FieldProvidesForgeBuilding = BindBuildStation("forge");
            FieldProvidesStonecutterBuilding = BindBuildStation("stonecutter");
            FieldProvidesArtisanTableBuilding = BindBuildStation("artisan table");
            FieldProvidesBlackForgeBuilding = BindBuildStation("black forge");
            PreventRainWearInFields = Config.Bind("Building", "Prevent rain and water wear inside active fields", false,
                ConfigDescription("If true, exposed structures inside an active field do not weather from rain or water. This does not repair existing damage or prevent attacks, support failure, snow, ash, or lava damage."));
            RepelHostileMobs = Config.Bind("Defense", "Repel ordinary hostile creatures", false,
                ConfigDescription("If true, ordinary hostile creatures approaching an active field turn away at its boundary. Bosses, raid creatures, tamed creatures, and creatures already inside a field are unaffected. This changes AI movement; it is not a physical barrier."));
            // Bound with a plain string description, so unlike every other entry here it bypasses
            // the ConfigDescription helper and is not marked admin-only.
            BoundaryVisibility = Config.Bind("Visuals", "Boundary visibility", BoundaryDisplayMode.ShowWithHammer,
                "Client-only display preference: always show field outlines, show them only with the build hammer, or never show them.");
        }

        /// <summary>
        /// Wraps text and an optional accepted-value range with configuration manager attributes
        /// marking the entry admin-only and not advanced; a null range leaves the value
        /// unconstrained.
        /// </summary>
        internal static ConfigDescription ConfigDescription(string text,
            AcceptableValueBase accepted = null) =>
            new ConfigDescription(text, accepted, new ConfigurationManagerAttributes
            {
                IsAdminOnly = true,
                IsAdvanced = false
            });

        private void ValidateConfigRelationships()
        {
            // Example: MaxArea 40000 and total 30000 produce the warning once; raising total back
            // to 160000 stores an empty string, so a later drop below logs again.
            string warning = MaxTotalAreaPerPlayer.Value < MaxArea.Value
                ? "Maximum total area per player is smaller than maximum area per field; the per-player limit will be the effective cap."
                : "";
            if (warning == _lastLimitWarning) return;
            _lastLimitWarning = warning;
            if (warning.Length > 0) Logger.LogWarning(warning);
        }

        private static void RegisterStone()
        {
            var spec = new PieceConfig
            {
                Name = "Linked Runestone",
                Description =
                    "Select a stone, then hold Ctrl while placing to align or snap a corner. Link two to eight stones; Shift+E to finish.",
                PieceTable = PieceTables.Hammer,
                CraftingStation = CraftingStations.Workbench,
                Category = PieceCategories.Misc
            };
            spec.AddRequirement("Stone", StoneCost, true);

            // Jotunn clones the "guard_stone_test" prefab under StonePrefabName; every change
            // below edits that clone, not the source prefab.
            var custom = new CustomPiece(StonePrefabName, "guard_stone_test", spec);
            var prefab = custom.PiecePrefab;

            // DestroyImmediate is needed because this is a prefab, not a scene object; the true
            // flag also reaches inactive children.
            foreach (var area in prefab.GetComponentsInChildren<PrivateArea>(true)) UnityEngine.Object.DestroyImmediate(area);
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(area);
            foreach (var circle in prefab.GetComponentsInChildren<CircleProjector>(true)) UnityEngine.Object.DestroyImmediate(circle);
            // Fragment roots start empty here; UseTraderRuneVisual replaces them with its copied
            // visual only when the swap succeeds.
            if (prefab.GetComponent<WearNTear>() is { } wearNTear)
            {
                wearNTear.m_noRoofWear = false;
                wearNTear.m_autoCreateFragments = true;
                wearNTear.m_fragmentRoots = Array.Empty<GameObject>();
            }
            // The visual swap runs after the original components are removed; on any failure the
            // cloned stone keeps its own look.
            Instance.UseTraderRuneVisual(prefab);
            foreach (var target in prefab.GetComponentsInChildren<StaticTarget>(true))
            {
                // Remove the target from natural target lists, but leave hover and damage working.
                target.m_primaryTarget = false;
                target.m_randomTarget = false;
            }
            // The interaction component and snap points are added before AddPiece, so every placed
            // copy inherits them.
            prefab.AddComponent<RunestoneInteraction>();
            AddSnapPoints(prefab);
            custom.Piece.m_targetNonPlayerBuilt = false;
            // Skipped in batch mode; a null render or an exception leaves the cloned prefab's
            // existing icon and logs a warning.
            if (!Application.isBatchMode)
            {
                try
                {
                    var icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                    if (icon != null)
                        custom.Piece.m_icon = icon;
                    else
                        Instance.Logger.LogWarning("Could not render the runestone icon; using the prefab icon.");
                }
                catch (Exception exception)
                {
                    Instance.Logger.LogWarning($"Could not render the runestone icon: {exception}");
                }
            }

            PieceManager.Instance.AddPiece(custom);
            // Stored so Update can switch the piece on and off with FeaturesAvailable.
            Instance._stonePiece = custom.Piece;
            // Unsubscribing makes registration run once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterStone;

            Instance.Logger.LogInfo("Registered linked runestone piece");
        }

        private void UseTraderRuneVisual(GameObject prefab)
        {
            try
            {
                // Every early return keeps the original stone visual, and exceptions are logged
                // rather than rethrown, so RegisterStone continues either way.
                if (!AssetManager.Instance.IsReady())
                {
                    Logger.LogWarning("TraderRune assets are not ready; retaining the original stone visual.");
                    return;
                }

                var reference = AssetManager.Instance.GetSoftReference<GameObject>("TraderRune");
                if (!reference.IsValid)
                {
                    Logger.LogWarning("TraderRune prefab was not found; retaining the original stone visual.");
                    return;
                }

                // The reference is held and stored before the mesh check, so OnDestroy releases it
                // even when that check falls back.
                reference.Load();
                reference.HoldReference();
                _traderRuneReference = reference;
                var source = reference.Asset;
                // Checked before hiding anything, because hiding the originals with no replacement
                // mesh would leave the stone invisible.
                if (source == null || source.GetComponentsInChildren<MeshRenderer>(true).Length == 0)
                {
                    Logger.LogWarning("TraderRune has no visible mesh; retaining the original stone visual.");
                    return;
                }

                // Hide the default stone model and its effects.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                // Stopping with clear removes live particles, and disabling emission keeps the
                // systems from emitting again.
                foreach (var effect in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var emission = effect.emission;
                    emission.enabled = false;
                }

                // The copy becomes the wear component's only fragment root, replacing the empty
                // array set in RegisterStone.
                var visual = CopyTraderVisual(source.transform, prefab.transform);
                if (prefab.GetComponent<WearNTear>() is { } wear)
                    wear.m_fragmentRoots = new[] { visual };
                Logger.LogInfo("Using the trader barrier runestone visual.");
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not use the TraderRune visual: {exception}");
            }
        }

        /// <summary>
        /// Recursively rebuilds the source hierarchy under destination, copying each node's local
        /// transform and any MeshFilter and MeshRenderer pair, including its shared mesh, materials
        /// and shadow settings; colliders and other components are not copied. The asset root,
        /// which has no parent, gets an identity transform so the visual sits at the prefab origin,
        /// while children keep their offsets. Returns the copy of source.
        /// </summary>
        private static GameObject CopyTraderVisual(Transform source, Transform destination)
        {
            var copy = new GameObject("TraderRuneVisual_" + source.name);
            copy.transform.SetParent(destination, false);
            copy.transform.localPosition = source.parent == null ? Vector3.zero : source.localPosition;
            copy.transform.localRotation = source.parent == null ? Quaternion.identity : source.localRotation;
            copy.transform.localScale = source.parent == null ? Vector3.one : source.localScale;

            if (source.GetComponent<MeshFilter>() is { } sourceMesh &&
                source.GetComponent<MeshRenderer>() is { } sourceRenderer)
            {
                var mesh = copy.AddComponent<MeshFilter>();
                mesh.sharedMesh = sourceMesh.sharedMesh;
                var visual = copy.AddComponent<MeshRenderer>();
                visual.sharedMaterials = sourceRenderer.sharedMaterials;
                visual.shadowCastingMode = sourceRenderer.shadowCastingMode;
                visual.receiveShadows = sourceRenderer.receiveShadows;
            }

            foreach (Transform child in source) CopyTraderVisual(child, copy.transform);
            return copy;
        }

        private static void AddSnapPoints(GameObject prefab)
        {
            var nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            // NameToLayer returns -1 for an unknown layer, the only case that skips the detector.
            if (nonsolid >= 0)
            {
                // This small trigger belongs to the stone, so Valheim's normal snap
                // search includes it without adding a usable standing platform.
                var detector = new GameObject("BaseProtectionSnapDetector");
                detector.transform.SetParent(prefab.transform, false);
                detector.layer = nonsolid;
                var collider = detector.AddComponent<BoxCollider>();
                // A box 1.5 m square and 1.4 m tall, centred at 0.7 m so it rests on the ground,
                // spanning the same ±0.75 m as the corner snap points.
                collider.center = new Vector3(0f, 0.7f, 0f);
                collider.size = new Vector3(1.5f, 1.4f, 1.5f);
            }
            else
            {
                Instance.Logger.LogWarning("piece_nonsolid layer unavailable; nearby piece snapping may fail.");
            }

            Vector3[] corners =
            {
                new Vector3(-0.75f, 0f, -0.75f),
                new Vector3(0.75f, 0f, -0.75f),
                new Vector3(0.75f, 0f, 0.75f),
                new Vector3(-0.75f, 0f, 0.75f)
            };

            // Creates five points: index 0 is the centre and indices 1 to 4 map to corners[index -
            // 1], so the bound is inclusive; index 4 gives corners[3] at (-0.75, 0, 0.75).
            for (int index = 0; index <= corners.Length; index++)
            {
                var point = new GameObject(index == 0 ? "Center" : $"Corner {index}");
                point.tag = "snappoint";
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = index == 0 ? Vector3.zero : corners[index - 1];
            }
        }
    }
}
