/*
 * Registers one or two dock build pieces by cloning a wide, flat piece that already exists in the
 * game, then runs the docking interface every frame. Awake binds the configuration, finds the
 * optional dock.glb model, loads the blueprints and their JSON tuning, builds the variant list and
 * starts the web tuner. Registration is then retried from prefab and piece events, and once a
 * second from Update, until every variant sits in the Hammer table and the local player knows it.
 * Shared state lives in static fields (Docks, Tuning, Blueprint and the config entries) that other
 * types read, and the web server thread hands its edits to Update through volatile fields. Harmony
 * patches keep a docked ship's cargo window open at range, lift the placement ghost onto the
 * water, save tuning before the world saves, and drop dead network views so zone cleanup can
 * continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SafeHarbor
{
    /// <summary>
    /// Awake stores this instance in s_instance so static entry points such as OpenDockMenu and
    /// OpenShipPicker can reach the per-instance menu state. OnDestroy clears s_instance only if it
    /// still points at this object.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class SafeHarborPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch in this class is
        /// registered under this string.
        /// </summary>
        public const string PluginGUID = "com.safeharbor.safeharbor";
        public const string PluginName = "Safe Harbor";
        public const string PluginVersion = "1.0.29";

        /// <summary>
        /// PrepareDockSpawn matches spawned objects against these two names. IsOwnPrefab rejects
        /// any name that starts with "SafeHarbor", so neither clone can be picked as the base piece
        /// for another clone.
        /// </summary>
        public const string DockPrefabName = "SafeHarborDock";
        public const string SmallDockPrefabName = "SafeHarborSmallDock";
        /// <summary>
        /// TryRegisterDocks looks this up through FindVanillaPrefab and passes it to the appearance
        /// builders as the status lamp model. When it is missing, null is passed and a warning is
        /// logged.
        /// </summary>
        private const string LanternPrefabName = "item_lantern";

        /// <summary>
        /// Bound once in Awake and static so other types can read them. Entries whose descriptions
        /// say a restart is needed are read only while variants and prefabs are built, so a later
        /// change does not reach pieces that were already registered.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AddBuildPiece;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> ShowHudPrompt;
        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<bool> StatusLights;
        /// <summary>
        /// Clamped to 0.1–3 right after binding, the same range as the tuner's Lamp Scale slider.
        /// The clamped value is assigned back to the entry.
        /// </summary>
        internal static ConfigEntry<float> LampScale;
        internal static ConfigEntry<float> LampOffsetX;
        internal static ConfigEntry<float> LampOffsetY;
        internal static ConfigEntry<float> LampOffsetZ;
        internal static ConfigEntry<string> DeckMaterial;
        internal static ConfigEntry<KeyboardShortcut> GuiKey;
        internal static ConfigEntry<bool> UseBlueprint;
        internal static ConfigEntry<string> BlueprintPath;
        internal static ConfigEntry<string> SmallBlueprintPath;
        internal static ConfigEntry<bool> WebTuner;
        internal static ConfigEntry<int> WebPort;
        internal static ConfigEntry<float> DockRange;
        internal static ConfigEntry<float> DockDuration;
        internal static ConfigEntry<float> UndockDuration;
        internal static ConfigEntry<float> LiftHeight;
        internal static ConfigEntry<float> UndockDistance;
        internal static ConfigEntry<float> UndockSpeed;
        internal static ConfigEntry<float> MaxDockSpeed;
        internal static ConfigEntry<KeyboardShortcut> DockKey;
        /// <summary>
        /// Clamped to 1–6 right after binding and assigned back to the entry. A configured 10
        /// becomes 6, and 0 becomes 1.
        /// </summary>
        internal static ConfigEntry<int> BerthCount;
        internal static ConfigEntry<float> BerthSpacing;
        internal static ConfigEntry<float> DeckLength;
        internal static ConfigEntry<bool> AddPilings;
        internal static ConfigEntry<float> PilingLength;
        internal static ConfigEntry<float> Health;
        internal static ConfigEntry<bool> Indestructible;
        internal static ConfigEntry<bool> AddSmallDock;
        internal static ConfigEntry<float> SmallDeckWidth;
        internal static ConfigEntry<float> SmallDeckLength;

        /// <summary>
        /// True only after every variant has been cloned. While it is false, UpdateRegistration
        /// calls TryRegisterDocks once a second; afterwards it calls TryAddPieces instead.
        /// </summary>
        internal static bool PrefabRegistered;
        /// <summary>
        /// Rebuilt every frame by UpdatePrompt. Null or empty hides the HUD hint.
        /// </summary>
        internal static string CurrentPrompt;
        /// <summary>
        /// Path of a dock.glb found at load, or null. When it is set, the large dock is built from
        /// the model instead of the blueprint and uses the model tuning file.
        /// </summary>
        internal static string DockModelPath;

        private static readonly string[] BasePieceCandidates =
        {
            "piece_woodfloor2x2",
            "piece_woodfloor1x1",
            "piece_stonefloor2x2",
            "piece_stonefloor4x4",
            "piece_woodpole",
            "piece_woodwall"
        };

        /// <summary>
        /// Placed docks searched by GatherChoices, ApplyTune, ApplyTuningToAll and
        /// CaptureDockedShipPose. Entries can be null, and every loop over the list skips them.
        /// </summary>
        internal static readonly List<ShipDock> Docks = new List<ShipDock>();
        /// <summary>
        /// Piece positions in Tuning are stored relative to BlueprintCenter, so the two must come
        /// from the same blueprint. EnsureTuningPieces reseeds Tuning when the piece counts differ.
        /// </summary>
        internal static DockBlueprint Blueprint;
        internal static Vector3 BlueprintCenter;
        internal static DockTuning Tuning = new DockTuning();
        internal static string TuningPath;
        /// <summary>
        /// Can be the same object as Blueprint when no skiff blueprint loads. It still keeps its
        /// own center, tuning file and tuning object, so the two docks are adjusted independently.
        /// </summary>
        internal static DockBlueprint SmallBlueprint;
        internal static Vector3 SmallCenter;
        internal static string SmallTuningPath;
        internal static DockTuning SmallTuning = new DockTuning();

        /// <summary>
        /// Requirement items resolved by prefab name. A cached entry is returned only while its
        /// item data and shared data are still present; otherwise the lookup runs again.
        /// </summary>
        private readonly Dictionary<string, ItemDrop> m_requirementItems = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Snapshot of the berth list taken when the rudder menu opens. DrawMenu draws from it, so
        /// the rows do not change while the menu is up.
        /// </summary>
        private readonly List<BerthChoice> m_choices = new List<BerthChoice>();
        /// <summary>
        /// Snapshot of nearby ships taken when the ship picker opens. DrawShipMenu and SelectShip
        /// index into it.
        /// </summary>
        private readonly List<ShipChoice> m_shipChoices = new List<ShipChoice>();
        /// <summary>
        /// Filled by BuildVariants: the large dock first, then the skiff dock when it is enabled.
        /// Each entry carries its own registration progress.
        /// </summary>
        private readonly List<DockVariant> m_variants = new List<DockVariant>();

        private GUIStyle m_promptStyle;
        private GUIStyle m_menuTitleStyle;
        private GUIStyle m_menuDimStyle;
        /// <summary>
        /// Flags that keep one-time log lines from repeating on every retry.
        /// </summary>
        private bool m_loggedDiagnostics;
        private bool m_loggedBasePiece;
        /// <summary>
        /// Set once every variant's piece is known to the local player, which ends the checks in
        /// EnsureKnownPieces.
        /// </summary>
        private bool m_piecesKnown;
        /// <summary>
        /// Counts up to one second between registration retries in UpdateRegistration.
        /// </summary>
        private float m_retryTimer;
        /// <summary>
        /// Counts down between recipe-known checks. It starts at zero, so the first check runs
        /// right away.
        /// </summary>
        private float m_knownCheckTimer;
        /// <summary>
        /// Non-public methods found by reflection on first use and cached, so the lookup is not
        /// repeated on every unlock attempt.
        /// </summary>
        private static System.Reflection.MethodInfo s_addKnownPiece;
        private static System.Reflection.MethodInfo s_updatePieces;
        private static System.Reflection.MethodInfo s_refreshCategories;
        private static SafeHarborPlugin s_instance;
        /// <summary>
        /// Rudder berth menu, opened for the ship in m_menuShip.
        /// </summary>
        private bool m_menuOpen;
        private Ship m_menuShip;
        /// <summary>
        /// Ship picker, opened for one berth of one dock. The berth index is kept so SelectShip can
        /// check it again before docking.
        /// </summary>
        private bool m_shipMenuOpen;
        private ShipDock m_shipMenuDock;
        private int m_shipMenuBerth;
        /// <summary>
        /// Per-dock action menu opened through OpenDockMenu.
        /// </summary>
        private bool m_dockMenuOpen;
        private ShipDock m_dockMenuDock;
        /// <summary>
        /// Ship the player was just teleported onto. UpdatePendingBoard counts frames against it
        /// until the player is attached at the helm or the attempt is given up.
        /// </summary>
        private Ship m_pendingBoard;
        private int m_pendingBoardFrames;
        /// <summary>
        /// Tuner window state. The m_tune values are seeded from config only on the first opening
        /// and are written back only by SaveTune.
        /// </summary>
        private bool m_guiOpen;
        private bool m_tuneInit;
        private float m_tuneX, m_tuneY, m_tuneZ, m_tuneScale = 1f;
        private Vector2 m_matScroll;
        private List<string> m_materialNames;
        private Material m_currentDeckMaterial;
        /// <summary>
        /// Fixed id for GUILayout.Window, so the window keeps its identity from one GUI pass to the
        /// next.
        /// </summary>
        private const int GuiWindowId = 918273645;
        /// <summary>
        /// Starting position and size. DrawTuner stores the rect the window returns, so dragging
        /// the window persists while the game runs.
        /// </summary>
        private Rect m_guiRect = new Rect(40f, 140f, 360f, 500f);
        /// <summary>
        /// Created in Awake only when WebTuner is on, and stopped and cleared in OnDestroy.
        /// </summary>
        private static SafeHarborWebGui s_web;
        private const string BlueprintFileName = "safeDock.blueprint";
        /// <summary>
        /// Cached reflection handles for private game fields, filled on first use.
        /// </summary>
        private static System.Reflection.FieldInfo s_placementGhost;
        private static System.Reflection.FieldInfo s_instancesField;
        /// <summary>
        /// Makes the warning about dropped network objects appear only once per session.
        /// </summary>
        private static bool s_loggedBrokenInstances;
        /// <summary>
        /// The game's own auto-close distance for container windows, captured on the first pass of
        /// KeepDockCargoOpen. The value -1 means it has not been captured yet.
        /// </summary>
        private static float s_containerCloseRange = -1f;

        // Commands carried from the web server thread to the main thread (where Unity lives).
        private static volatile string s_pendingApply;
        /// <summary>
        /// 0 is the large dock and 1 the skiff. GetWebStateJson, ProcessWebQueue and SaveTuning all
        /// test target == 1, so any other value selects the large dock's data.
        /// </summary>
        private static volatile int s_pendingApplyTarget;
        /// <summary>
        /// QueueWebSave writes the target before it sets this flag, so the target is already
        /// visible on the main thread when the flag is seen.
        /// </summary>
        private static volatile bool s_pendingSave;
        private static volatile int s_pendingSaveTarget;

        /// <summary>
        /// The order matters. Config must be bound before LoadBlueprintAndTuning reads the
        /// blueprint paths, and BuildVariants needs the Blueprint and DockModelPath values that
        /// load sets. The TryRegisterDocks call at the end returns early when ZNetScene is not
        /// there yet, and the prefab events and Update retry it later.
        /// </summary>
        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Master toggle. When false Safe Harbor does nothing.");
            AddBuildPiece = Config.Bind("General", "AddBuildPiece", true,
                "Add the dock pieces to the Hammer build menu. Requires a game restart.");
            DebugLogging = Config.Bind("General", "DebugLogging", true,
                "Log docking activity to the BepInEx log. Turn off once everything behaves.");
            ShowHudPrompt = Config.Bind("General", "ShowHudPrompt", true,
                "Show the persistent 'dock' hint on screen while steering near a dock.");
            ShowMessages = Config.Bind("General", "ShowMessages", true,
                "Show a message when a ship docks or undocks.");
            StatusLights = Config.Bind("General", "StatusLights", true,
                "Show a status lamp per dock (green = open, red = docked). Requires a game restart.");
            LampScale = Config.Bind("General", "LampScale", 1.0f,
                "Scale of the status lamps. Requires a game restart.");
            // Written back to the entry, so a value outside 0.1–3 in the file is replaced rather
            // than only limited in memory.
            LampScale.Value = Mathf.Clamp(LampScale.Value, 0.1f, 3.0f);
            LampOffsetX = Config.Bind("General", "LampOffsetX", 0.0f,
                "Status lamp X offset (meters) from its default spot. Requires a game restart.");
            LampOffsetY = Config.Bind("General", "LampOffsetY", 0.5f,
                "Status lamp height (meters) above the deck. Requires a game restart.");
            LampOffsetZ = Config.Bind("General", "LampOffsetZ", 0.0f,
                "Status lamp Z offset (meters) from its default spot. Requires a game restart.");
            DeckMaterial = Config.Bind("General", "DeckMaterial", "",
                "Material name to apply to the dock deck (blank = the base piece's material). Requires a game restart.");
            GuiKey = Config.Bind("Controls", "GuiKey", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt),
                "Open the Safe Harbor tuner GUI (lamp position/scale + deck material).");
            UseBlueprint = Config.Bind("Blueprint", "UseBlueprint", true,
                "Build the large dock from an Infinity Hammer / PlanBuild blueprint when one is found.");
            BlueprintPath = Config.Bind("Blueprint", "BlueprintPath", "",
                "Full path to the large dock blueprint. Leave blank to auto-find 'safeDock.blueprint' in the PlanBuild blueprint folders.");
            SmallBlueprintPath = Config.Bind("Blueprint", "SmallBlueprintPath", "",
                "Full path to the skiff dock blueprint. Leave blank to auto-find 'safeSkiff.blueprint'/'smallDock.blueprint', or to reuse the large dock blueprint.");
            WebTuner = Config.Bind("Blueprint", "WebTuner", true,
                "Serve the localhost web tuner for moving the blueprint pieces live.");
            WebPort = Config.Bind("Blueprint", "WebPort", 8781,
                "Port for the web tuner (http://127.0.0.1:<port>/). 8777-8780 are used by other mods.");
            DockRange = Config.Bind("Docking", "DockRange", 50.0f,
                "Max distance (meters) from a dock at which the dock prompt appears.");
            DockDuration = Config.Bind("Docking", "DockDuration", 2.5f,
                "Seconds the ship takes to ease into the berth and lift onto the cradle.");
            UndockDuration = Config.Bind("Docking", "UndockDuration", 1.5f,
                "Seconds the ship takes to slide back out of the berth.");
            LiftHeight = Config.Bind("Docking", "LiftHeight", 1.8f,
                "How far (meters) the ship is raised above the water when docked. 0 = stay at the waterline.");
            UndockDistance = Config.Bind("Docking", "UndockDistance", 20.0f,
                "Distance (meters) forward of the berth the ship is released to when undocking. The ship is always pushed clear of the dock platform even if this is smaller.");
            UndockSpeed = Config.Bind("Docking", "UndockSpeed", 4.0f,
                "Forward push (m/s) given to the ship the moment it is released from the dock. 0 = no push.");
            MaxDockSpeed = Config.Bind("Docking", "MaxDockSpeed", 3.0f,
                "Ship must be slower than this (m/s) to dock, so you do not slam into the dock. 0 disables the check.");
            DockKey = Config.Bind("Controls", "DockKey", new KeyboardShortcut(KeyCode.D, KeyCode.LeftShift),
                "Key held while at the rudder to dock/undock. Default: Shift+D.");
            BerthCount = Config.Bind("Dock", "Berths", 1,
                "How many ships one large dock can hold. 1 is recommended (one boat per dock). Requires a game restart.");
            // Same write-back clamp as LampScale, keeping the berth count between 1 and 6.
            BerthCount.Value = Mathf.Clamp(BerthCount.Value, 1, 6);
            BerthSpacing = Config.Bind("Dock", "BerthSpacing", 9.0f,
                "Distance (meters) between berths across the dock, when Berths > 1. Requires a game restart.");
            DeckLength = Config.Bind("Dock", "DeckLength", 18.0f,
                "Length (meters) of the large dock platform. Requires a game restart.");
            AddPilings = Config.Bind("Dock", "AddPilings", true,
                "Add support pilings under the dock. Requires a game restart.");
            PilingLength = Config.Bind("Dock", "PilingLength", 20.0f,
                "Length (meters) of the support pilings. Longer legs let the dock stand in deeper water. Requires a game restart.");
            Health = Config.Bind("Dock", "Health", 5000.0f,
                "Hit points of the dock piece (ignored when Indestructible).");
            Indestructible = Config.Bind("Dock", "Indestructible", true,
                "Make the dock immune to all damage so it can never be destroyed.");
            AddSmallDock = Config.Bind("SmallDock", "Enabled", true,
                "Also add a smaller dock for karves and rafts. Requires a game restart.");
            SmallDeckWidth = Config.Bind("SmallDock", "DeckWidth", 6.0f,
                "Width (meters) of the small dock platform. Requires a game restart.");
            SmallDeckLength = Config.Bind("SmallDock", "DeckLength", 10.0f,
                "Length (meters) of the small dock platform. Requires a game restart.");

            // Must be set before any static entry point or LoadDockIcon runs, because they reach
            // the instance through this field.
            s_instance = this;

            Logger.LogInfo("Safe Harbor " + PluginVersion + " loading...");
            // PatchAll with this type applies only the Harmony-attributed methods declared in this
            // class.
            new Harmony(PluginGUID).PatchAll(typeof(SafeHarborPlugin));
            LoadBlueprintAndTuning();
            BuildVariants();
            if (WebTuner.Value)
            {
                // The server gets three callbacks. QueueWebApply and QueueWebSave only store
                // values, and the work runs on the main thread in ProcessWebQueue.
                s_web = new SafeHarborWebGui(WebPort.Value, GetWebStateJson, QueueWebApply, QueueWebSave);
                s_web.Start();
            }
            // Any of these three events, or the retry in Update, can finish registration. Repeated
            // calls are harmless because each variant records its own progress.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;
            TryRegisterDocks();
        }

        /// <summary>
        /// Rebuilds the variant list from the current config and load results. Example: Berths 1
        /// and BerthSpacing 9 give a large deck 9 m wide, while spacing 3 would give max(4, 3) = 4
        /// m. The large dock uses its blueprint only when a blueprint loaded and no model path was
        /// found, so the model takes precedence. The skiff dock is always single-berth and uses the
        /// skiff blueprint or, failing that, the large one.
        /// </summary>
        private void BuildVariants()
        {
            m_variants.Clear();
            m_variants.Add(new DockVariant
            {
                PrefabName = DockPrefabName,
                DisplayName = "Safe Harbor Dock",
                Description = "A sturdy cradle for longships. Steer a ship within range, then press Shift+D at the rudder to dock and lift it out of the water.",
                DeckWidth = Mathf.Max(4.0f, BerthCount.Value * BerthSpacing.Value),
                DeckLength = DeckLength.Value,
                Berths = BerthCount.Value,
                BerthSpacing = BerthSpacing.Value,
                Pilings = AddPilings.Value,
                PilingLength = PilingLength.Value,
                LampScale = LampScale.Value,
                UseModel = !string.IsNullOrEmpty(DockModelPath),
                UseBlueprint = UseBlueprint.Value && Blueprint != null
                    && string.IsNullOrEmpty(DockModelPath),
                Wood = 40,
                FineWood = 20,
                Iron = 10
            });

            // The skiff variant is added only when it is enabled, so m_variants holds one or two
            // entries.
            if (AddSmallDock.Value)
            {
                m_variants.Add(new DockVariant
                {
                    PrefabName = SmallDockPrefabName,
                    DisplayName = "Safe Harbor Skiff Dock",
                    Description = "A smaller cradle for karves and rafts. Steer a ship within range, then press Shift+D at the rudder to dock and lift it out of the water.",
                    DeckWidth = SmallDeckWidth.Value,
                    DeckLength = SmallDeckLength.Value,
                    Berths = 1,
                    BerthSpacing = 4.0f,
                    Pilings = AddPilings.Value,
                    PilingLength = PilingLength.Value,
                    LampScale = LampScale.Value,
                    UseBlueprint = SmallBlueprint != null || Blueprint != null,
                    Small = true,
                    Wood = 20,
                    FineWood = 8,
                    Iron = 3
                });
            }
        }

        /// <summary>
        /// Unsubscribes from the same three events Awake subscribed to, so a destroyed plugin is
        /// not called back. The web server is stopped here too.
        /// </summary>
        private void OnDestroy()
        {
            if (s_instance == this)
            {
                s_instance = null;
            }

            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            if (s_web != null)
            {
                s_web.Stop();
                s_web = null;
            }
        }

        private void OnVanillaPrefabsAvailable()
        {
            TryRegisterDocks();
        }

        private void OnPrefabsRegistered()
        {
            TryRegisterDocks();
        }

        /// <summary>
        /// Runs in this order: scrub broken network views, retry registration, finish a pending
        /// board, rebuild the prompt, then apply web tuner edits on the main thread.
        /// </summary>
        private void Update()
        {
            ScrubBrokenInstances(null, null);
            UpdateRegistration();
            UpdatePendingBoard();
            UpdatePrompt();
            ProcessWebQueue();
            // The shortcut toggles the tuner window. InitTune seeds its values only on the first
            // opening.
            if (GuiKey.Value.IsDown())
            {
                m_guiOpen = !m_guiOpen;
                if (m_guiOpen)
                {
                    InitTune();
                }
            }
            // Set again every frame rather than once, so the cursor stays free and visible for as
            // long as a menu or the tuner is open.
            if (m_guiOpen || m_dockMenuOpen || m_shipMenuOpen || m_menuOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Once every variant is in the Hammer table, only EnsureKnownPieces runs here each frame.
        /// Before that, retries are throttled to one a second and wait for ZNetScene: the first
        /// stage clones prefabs, and once they exist the second stage adds them to the table.
        /// </summary>
        private void UpdateRegistration()
        {
            if (!Enabled.Value || !AddBuildPiece.Value)
            {
                return;
            }

            if (AllPiecesInTable())
            {
                EnsureKnownPieces();
                return;
            }

            if (ZNetScene.instance == null)
            {
                return;
            }

            m_retryTimer += Time.deltaTime;
            if (m_retryTimer < 1.0f)
            {
                return;
            }
            m_retryTimer = 0.0f;

            if (!PrefabRegistered)
            {
                TryRegisterDocks();
            }
            else
            {
                TryAddPieces();
            }
        }

        /// <summary>
        /// An empty variant list counts as not done, so registration never looks finished before
        /// BuildVariants has run.
        /// </summary>
        private bool AllPiecesInTable()
        {
            if (m_variants.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < m_variants.Count; i++)
            {
                if (!m_variants[i].TableRegistered)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clones one prefab per variant from the best-scoring base piece, strips network pieces it
        /// should not carry, sets piece and damage settings, attaches a ShipDock, and builds the
        /// look from the model, a blueprint or the built-in layout. Variants that already have a
        /// Prefab are skipped, so a later retry only redoes the ones that failed. Any exception is
        /// logged and leaves PrefabRegistered false for the next retry.
        /// </summary>
        private void TryRegisterDocks()
        {
            if (PrefabRegistered || !Enabled.Value || !AddBuildPiece.Value)
            {
                return;
            }

            if (ZNetScene.instance == null || m_variants.Count == 0)
            {
                return;
            }

            try
            {
                // Null here means no candidate pieces were found at all, because
                // FindBasePiecePrefab returns even a heavily penalised piece when nothing scores
                // better.
                GameObject basePiece = FindBasePiecePrefab();

                if (basePiece == null)
                {
                    // The diagnostic counts are logged only on the first failure, since this path
                    // can run once a second.
                    if (!m_loggedDiagnostics)
                    {
                        m_loggedDiagnostics = true;
                        LogDiagnostics();
                    }
                    return;
                }

                if (!m_loggedBasePiece)
                {
                    m_loggedBasePiece = true;
                    Logger.LogInfo("Safe Harbor: using base piece '" + basePiece.name + "'. Top: " + DescribeTopPieces(5));
                }

                GameObject lamp = null;
                if (StatusLights.Value)
                {
                    // Looked up once per registration pass and shared by every variant's lamps.
                    lamp = FindVanillaPrefab(LanternPrefabName);
                    if (lamp == null)
                    {
                        Logger.LogWarning("Safe Harbor: could not find 'item_lantern'; using simple status lights.");
                    }
                    else
                    {
                        Logger.LogInfo("Safe Harbor: status lights use '" + lamp.name + "'.");
                    }
                }

                // Starts true and turns false when any clone fails, so PrefabRegistered becomes
                // true only when every variant has a prefab.
                bool anyRegistered = true;
                for (int i = 0; i < m_variants.Count; i++)
                {
                    DockVariant variant = m_variants[i];
                    if (variant.Prefab != null)
                    {
                        continue;
                    }

                    GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(variant.PrefabName, basePiece);

                    if (prefab == null)
                    {
                        Logger.LogWarning("Safe Harbor: failed to clone the base piece for '" + variant.PrefabName + "'.");
                        anyRegistered = false;
                        continue;
                    }

                    // The clone can carry live network views. They are released before and, if
                    // activation was needed, again after SetActive, so any view registered during
                    // activation is released as well.
                    ReleaseAccidentalViews(prefab);
                    StripNestedNetworkObjects(prefab);
                    if (!prefab.activeSelf)
                    {
                        prefab.SetActive(true);
                        ReleaseAccidentalViews(prefab);
                    }

                    // Sets the placement and damage fields that apply to every variant.
                    // FinalizeDockPiece sets the piece fields again after table registration.
                    ConfigurePiece(prefab);

                    ShipDock dock = prefab.AddComponent<ShipDock>();
                    // When the model fails to load, UseModel is cleared and dock.IsModel stays
                    // false. Because UseBlueprint was already false for a model variant, control
                    // then falls through to the built-in layout below.
                    if (variant.UseModel)
                    {
                        Shader dockShader = FindDockShader(basePiece);
                        GameObject model = DockGlb.Load(DockModelPath, dockShader);
                        if (model == null)
                        {
                            Logger.LogWarning("Safe Harbor: dock.glb failed to load; using the built-in dock.");
                            variant.UseModel = false;
                        }
                        else
                        {
                            Vector3 berthLocal;
                            float span;
                            SafeHarborAppearance.ApplyModel(prefab, model, Tuning, lamp, StatusLights.Value,
                                out berthLocal, out span);
                            dock.IsModel = true;
                            dock.BerthCount = variant.Berths;
                            dock.BerthSpacing = Mathf.Max(1.0f, variant.BerthSpacing);
                            // With the model, the deck length is the span the model reports rather
                            // than the configured DeckLength.
                            dock.DeckLength = span;
                            int lamps = prefab.GetComponentsInChildren<BerthLamp>(true).Length;
                            Logger.LogInfo("Safe Harbor: dock model built with "
                                + lamps + " status lights. Deck span " + span.ToString("0.0") + "m.");
                        }
                    }
                    if (variant.UseBlueprint)
                    {
                        // Each choice follows variant.Small, so the skiff takes its own blueprint,
                        // tuning and center even when the blueprint is shared with the large dock.
                        DockBlueprint blueprint = variant.Small ? SmallBlueprint : Blueprint;
                        DockTuning tune = variant.Small ? SmallTuning : Tuning;
                        Vector3 center = variant.Small ? SmallCenter : BlueprintCenter;
                        Vector3 berthLocal;
                        float span;
                        SafeHarborAppearance.ApplyBlueprint(prefab, blueprint, center, tune, lamp,
                            StatusLights.Value, out berthLocal, out span);
                        // Each blueprint holds one ship, so the docking code runs as single-berth.
                        dock.IsBlueprint = true;
                        dock.IsSmall = variant.Small;
                        dock.BerthCount = 1;
                        dock.BerthSpacing = 1.0f;
                        dock.DeckLength = span;
                        // Counts children whose names start with "SH_BP_" and logs the count
                        // against the blueprint's piece count, so the log shows whether every
                        // piece was built.
                        int bpPieces = 0;
                        Transform[] kids = prefab.GetComponentsInChildren<Transform>(true);
                        for (int k = 0; k < kids.Length; k++)
                        {
                            if (kids[k] != null && kids[k].name.StartsWith("SH_BP_"))
                            {
                                bpPieces++;
                            }
                        }
                        Logger.LogInfo("Safe Harbor: blueprint dock '" + variant.PrefabName + "' built with "
                            + bpPieces + "/" + (blueprint != null ? blueprint.Pieces.Count : 0) + " pieces.");
                    }
                    else if (!dock.IsModel)
                    {
                        SafeHarborAppearance.Apply(prefab, variant.DeckWidth, variant.DeckLength,
                            variant.Pilings, variant.PilingLength, variant.Berths, variant.BerthSpacing, lamp,
                            variant.LampScale, LampOffset, StatusLights.Value);
                        ApplyDeckMaterial(prefab);
                        dock.BerthCount = variant.Berths;
                        dock.BerthSpacing = Mathf.Max(1.0f, variant.BerthSpacing);
                        dock.DeckLength = variant.DeckLength;
                    }
                    // The prefab is recorded on the variant only after AddPrefab, so an exception
                    // before this point leaves the variant to be cloned again on the next retry.
                    PrefabManager.Instance.AddPrefab(prefab);
                    variant.Prefab = prefab;

                    int lampCount = prefab.GetComponentsInChildren<BerthLamp>(true).Length;
                    Logger.LogInfo("Safe Harbor: registered '" + variant.PrefabName + "' cloned from '"
                        + basePiece.name + "' (" + lampCount + " lamps).");
                }

                PrefabRegistered = anyRegistered;

                // Runs straight away so the pieces can reach the table in the same pass when
                // ObjectDB is already present.
                TryAddPieces();
            }
            catch (Exception e)
            {
                Logger.LogError("Safe Harbor: failed to register a dock prefab: " + e);
            }
        }

        private void OnPiecesRegistered()
        {
            TryAddPieces();
        }

        /// <summary>
        /// Works in two stages per variant. AddPiece runs until it succeeds once, and
        /// RegisterPieceInPieceTable runs until no exception is thrown. An exception leaves
        /// TableRegistered false, and the next once-a-second retry tries that variant again. The
        /// categories are refreshed only after every variant is in the table.
        /// </summary>
        private void TryAddPieces()
        {
            if (!Enabled.Value || !AddBuildPiece.Value)
            {
                return;
            }

            if (ObjectDB.instance == null)
            {
                return;
            }

            for (int i = 0; i < m_variants.Count; i++)
            {
                DockVariant variant = m_variants[i];
                if (variant.TableRegistered || variant.Prefab == null)
                {
                    continue;
                }

                try
                {
                    if (!variant.PieceAdded)
                    {
                        PieceConfig config = new PieceConfig
                        {
                            Name = variant.DisplayName,
                            Description = variant.Description,
                            PieceTable = "Hammer",
                            Category = "DFG",
                            Enabled = true
                        };

                        // PieceAdded is set here only on success, but it is also set after table
                        // registration below, so a later retry does not add the same piece again.
                        if (PieceManager.Instance.AddPiece(new CustomPiece(variant.Prefab, false, config)))
                        {
                            variant.PieceAdded = true;
                        }
                    }

                    PieceManager.Instance.RegisterPieceInPieceTable(variant.Prefab, "Hammer", "DFG");
                    FinalizeDockPiece(variant);
                    variant.PieceAdded = true;
                    variant.TableRegistered = true;
                    Logger.LogInfo("Safe Harbor: added '" + variant.DisplayName + "' to the Hammer DFG tab.");
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Safe Harbor: '" + variant.DisplayName + "' is not in the Hammer table yet: " + e.Message);
                }
            }

            if (AllPiecesInTable())
            {
                RefreshHammerCategories();
            }
        }

        /// <summary>
        /// Sets the piece's name, category and flags, gives it no crafting station, builds its cost
        /// and sets its icon. TryAddPieces only runs this once ObjectDB exists, so the requirement
        /// items can be resolved from it. When the icon file is missing, the base piece's icon
        /// stays.
        /// </summary>
        private void FinalizeDockPiece(DockVariant variant)
        {
            Piece piece = variant.Prefab != null ? variant.Prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            piece.m_name = variant.DisplayName;
            piece.m_description = variant.Description;
            piece.m_category = PieceManager.Instance.AddPieceCategory("DFG");
            piece.m_craftingStation = null;
            piece.m_usage = Piece.UsageTagFlags.None;
            piece.m_waterPiece = true;
            piece.m_groundPiece = true;
            piece.m_groundOnly = false;
            piece.m_clipGround = false;
            piece.m_noInWater = false;
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;
            piece.m_resources = BuildRequirements(variant);

            Sprite icon = LoadDockIcon();
            if (icon != null)
            {
                piece.m_icon = icon;
            }

            // The category is logged as a number so the log shows which id the category name was
            // given.
            Logger.LogInfo("Safe Harbor: '" + variant.DisplayName + "' category=" + (int)piece.m_category + ".");
        }

        /// <summary>
        /// The large dock asks 40 Wood, 20 FineWood and 10 Iron, the skiff 20, 8 and 3. Any item
        /// that cannot be resolved is left out, so the piece can end up cheaper, or even free,
        /// rather than unbuildable.
        /// </summary>
        private Piece.Requirement[] BuildRequirements(DockVariant variant)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            AddRequirement(requirements, "Wood", variant.Wood);
            AddRequirement(requirements, "FineWood", variant.FineWood);
            AddRequirement(requirements, "Iron", variant.Iron);
            return requirements.ToArray();
        }

        /// <summary>
        /// Amounts of zero or less are skipped, and m_recover lets the materials be returned when
        /// the piece is removed.
        /// </summary>
        private void AddRequirement(List<Piece.Requirement> requirements, string itemName, int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            ItemDrop item = ResolveRequirementItem(itemName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                Logger.LogWarning("Safe Harbor: build requirement '" + itemName + "' was not a real item, so it was left off the dock.");
                return;
            }

            requirements.Add(new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_recover = true
            });
        }

        /// <summary>
        /// Checks the cache first. It then searches the requirements of every loaded piece for an
        /// item with this exact prefab name, and finally tries ObjectDB.GetItemPrefab. Only items
        /// with item data and shared data count, and the first one found is cached. Returns null
        /// when no source has the item.
        /// </summary>
        private ItemDrop ResolveRequirementItem(string prefabName)
        {
            ItemDrop cached;
            if (m_requirementItems.TryGetValue(prefabName, out cached))
            {
                if (cached != null && cached.m_itemData != null && cached.m_itemData.m_shared != null)
                {
                    return cached;
                }
            }

            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            for (int i = 0; i < pieces.Length; i++)
            {
                Piece piece = pieces[i];
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }

                for (int j = 0; j < piece.m_resources.Length; j++)
                {
                    Piece.Requirement req = piece.m_resources[j];
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }

                    if (req.m_resItem.name != prefabName)
                    {
                        continue;
                    }

                    if (req.m_resItem.m_itemData != null && req.m_resItem.m_itemData.m_shared != null)
                    {
                        m_requirementItems[prefabName] = req.m_resItem;
                        return req.m_resItem;
                    }
                }
            }

            if (ObjectDB.instance != null)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    m_requirementItems[prefabName] = item;
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks every 1.5 seconds, and only when a local player exists, whether each dock piece
        /// is known to that player, and unlocks the ones that are not. When all are known, the
        /// Hammer categories are refreshed once and the checks stop for the rest of the session.
        /// </summary>
        private void EnsureKnownPieces()
        {
            if (m_piecesKnown || Player.m_localPlayer == null)
            {
                return;
            }

            m_knownCheckTimer -= Time.deltaTime;
            if (m_knownCheckTimer > 0.0f)
            {
                return;
            }
            m_knownCheckTimer = 1.5f;

            bool allKnown = true;
            for (int i = 0; i < m_variants.Count; i++)
            {
                DockVariant variant = m_variants[i];
                if (variant.Prefab != null && !UnlockPiece(variant.Prefab))
                {
                    allKnown = false;
                }
            }

            if (allKnown)
            {
                m_piecesKnown = true;
                RefreshHammerCategories();
                Logger.LogInfo("Safe Harbor: dock pieces unlocked in the Hammer DFG tab.");
            }
        }

        /// <summary>
        /// Returns true when the prefab has no Piece, because there is nothing to unlock, and false
        /// when there is no local player. Otherwise it tries to add the piece to the known list
        /// through reflection and then reads IsRecipeKnown again, so the result shows whether the
        /// unlock worked.
        /// </summary>
        private static bool UnlockPiece(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null || Player.m_localPlayer == null)
            {
                return piece == null;
            }

            if (!Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                if (s_addKnownPiece == null)
                {
                    s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }
                if (s_updatePieces == null)
                {
                    s_updatePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }
                try
                {
                    // The null-conditional calls do nothing when reflection found no such method,
                    // and the IsRecipeKnown check below then reports false.
                    s_addKnownPiece?.Invoke(Player.m_localPlayer, new object[] { piece });
                    s_updatePieces?.Invoke(Player.m_localPlayer, null);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Safe Harbor: could not unlock '" + piece.m_name + "': " + e.Message);
                }
            }

            return Player.m_localPlayer.IsRecipeKnown(piece.m_name);
        }

        /// <summary>
        /// Calls Jotunn's non-public RefreshCategories through reflection so the DFG tab appears
        /// after pieces are added late. When the method is not found, nothing happens.
        /// </summary>
        private static void RefreshHammerCategories()
        {
            try
            {
                if (s_refreshCategories == null)
                {
                    s_refreshCategories = typeof(PieceManager).GetMethod("RefreshCategories",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                }
                s_refreshCategories?.Invoke(PieceManager.Instance, null);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: could not refresh Hammer categories: " + e.Message);
            }
        }

        /// <summary>
        /// Lets the piece stand in water and on ground, makes it rotatable and removable, and turns
        /// off support and roof wear so the deck does not decay. With Indestructible, health is set
        /// to 1000000 and every damage type listed here is made Immune. The modifiers are copied
        /// into a local, changed and assigned back as a whole.
        /// </summary>
        private static void ConfigurePiece(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_waterPiece = true;
                piece.m_groundPiece = true;
                piece.m_groundOnly = false;
                piece.m_clipGround = false;
                piece.m_noInWater = false;
                piece.m_canRotate = true;
                piece.m_canBeRemoved = true;
            }

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
                wear.m_supports = false;
                wear.m_burnable = false;
                wear.m_materialType = WearNTear.MaterialType.Wood;
                wear.m_health = Health.Value;

                if (Indestructible.Value)
                {
                    wear.m_health = 1000000f;
                    HitData.DamageModifiers damages = wear.m_damages;
                    damages.m_blunt = HitData.DamageModifier.Immune;
                    damages.m_slash = HitData.DamageModifier.Immune;
                    damages.m_pierce = HitData.DamageModifier.Immune;
                    damages.m_chop = HitData.DamageModifier.Immune;
                    damages.m_pickaxe = HitData.DamageModifier.Immune;
                    damages.m_fire = HitData.DamageModifier.Immune;
                    damages.m_frost = HitData.DamageModifier.Immune;
                    damages.m_lightning = HitData.DamageModifier.Immune;
                    damages.m_poison = HitData.DamageModifier.Immune;
                    damages.m_spirit = HitData.DamageModifier.Immune;
                    damages.m_nonPlayer = HitData.DamageModifier.Immune;
                    wear.m_damages = damages;
                }
            }
        }

        /// <summary>
        /// Rebuilds the rudder hint every frame and handles the dock key for the ship the local
        /// player is steering. A ship that is docking or undocking shows progress, and a docked
        /// ship undocks on the key. Otherwise the docks in range are listed. Example: two docks in
        /// range, one of them occupied, gives "Shift+D to choose dock (1 open)", and the key opens
        /// the berth menu with that list frozen.
        /// </summary>
        private void UpdatePrompt()
        {
            CurrentPrompt = null;

            // Without a player, every menu is closed so none is left open across a logout or
            // death.
            if (!Enabled.Value || Player.m_localPlayer == null)
            {
                m_menuOpen = false;
                CloseShipMenu();
                CloseDockMenu(true);
                return;
            }

            // While the ship picker or the dock menu is open, no prompt is shown and the dock key
            // is not read here.
            if (m_shipMenuOpen || m_dockMenuOpen)
            {
                return;
            }

            Ship ship = FindSteeredShip();
            if (ship == null)
            {
                m_menuOpen = false;
                return;
            }

            ShipDockHandler linked = ShipDockHandler.FindActive(ship);
            if (linked != null && linked.IsBusy)
            {
                CurrentPrompt = linked.IsDocking ? "Docking..." : "Undocking...";
                m_menuOpen = false;
                return;
            }

            if (linked != null && linked.IsDocked)
            {
                CurrentPrompt = KeyLabel() + " to undock";
                m_menuOpen = false;

                // IsDown is true only on the frame the main key goes down with its modifiers held,
                // so holding the keys does not repeat the action.
                if (DockKey.Value.IsDown())
                {
                    linked.BeginUndock();
                    SetDockLever(linked.Dock, false);
                }
                return;
            }

            // The list is not gathered again while the menu is open, so the rows keep their
            // numbers until the player picks one or presses Escape.
            if (m_menuOpen && m_menuShip == ship)
            {
                return; // menu already open, keep it up
            }
            m_menuOpen = false;

            List<BerthChoice> choices = GatherChoices(ship);
            if (choices.Count == 0)
            {
                // The "no docks" message appears only when the key is pressed, not every frame.
                if (DockKey.Value.IsDown())
                {
                    Message("No docks in range.");
                }
                return;
            }

            int open = 0;
            for (int i = 0; i < choices.Count; i++)
            {
                if (choices[i].Open)
                {
                    open++;
                }
            }

            CurrentPrompt = open > 0
                ? KeyLabel() + " to choose dock (" + open + " open)"
                : "Safe Harbor: all berths occupied";

            if (DockKey.Value.IsDown())
            {
                m_menuOpen = true;
                m_menuShip = ship;
                m_choices.Clear();
                m_choices.AddRange(choices);
            }
        }

        /// <summary>
        /// Refuses when any handler already on the ship is docked or docking. Every other handler
        /// on the ship is destroyed before a fresh one is added, so the new docking run starts from
        /// a clean component. The dock's lever is pulled to show it is taking a ship.
        /// </summary>
        private void BeginDockWith(Ship ship, ShipDock dock, int berth)
        {
            m_menuOpen = false;

            if (ship == null || dock == null || berth < 0)
            {
                CloseShipMenu();
                return;
            }

            ShipDockHandler[] handlers = ship.GetComponents<ShipDockHandler>();
            for (int i = 0; i < handlers.Length; i++)
            {
                ShipDockHandler existing = handlers[i];
                if (existing != null && (existing.IsDocked || existing.IsDocking))
                {
                    Message("That ship is already docking.");
                    CloseShipMenu();
                    return;
                }
            }

            for (int i = 0; i < handlers.Length; i++)
            {
                if (handlers[i] != null)
                {
                    UnityEngine.Object.Destroy(handlers[i]);
                }
            }

            ShipDockHandler handler = ship.gameObject.AddComponent<ShipDockHandler>();
            handler.BeginDock(ship, dock, berth);
            m_shipMenuOpen = false;
            SetDockLever(dock, true);
        }

        /// <summary>
        /// Releases the lever of the dock the picker was opened for. Does nothing when the picker
        /// is not open.
        /// </summary>
        private void CloseShipMenu()
        {
            if (!m_shipMenuOpen)
            {
                return;
            }
            SetDockLever(m_shipMenuDock, false);
            m_shipMenuOpen = false;
        }

        /// <summary>
        /// Only the first DockMechanism found under the dock, inactive ones included, is moved. A
        /// null dock or a missing lever does nothing.
        /// </summary>
        private static void SetDockLever(ShipDock dock, bool pulled)
        {
            if (dock == null)
            {
                return;
            }
            DockMechanism lever = dock.GetComponentInChildren<DockMechanism>(true);
            if (lever != null)
            {
                lever.SetPulled(pulled);
            }
        }

        /// <summary>
        /// Static entry point for other types. It does nothing before Awake or after this instance
        /// is destroyed.
        /// </summary>
        internal static void OpenDockMenu(ShipDock dock)
        {
            if (s_instance == null || dock == null)
            {
                return;
            }
            s_instance.OpenDockMenuInternal(dock);
        }

        /// <summary>
        /// Opening the menu again on the same dock closes it. The lever is pulled only when a berth
        /// is free, so a dock that holds a ship keeps its lever as it is.
        /// </summary>
        private void OpenDockMenuInternal(ShipDock dock)
        {
            if (m_dockMenuOpen && m_dockMenuDock == dock)
            {
                CloseDockMenu(true);
                return;
            }

            m_menuOpen = false;
            m_dockMenuOpen = true;
            m_dockMenuDock = dock;

            int freeBerth;
            if (dock.TryFindFreeBerth(out freeBerth))
            {
                SetDockLever(dock, true);
            }
        }

        /// <summary>
        /// When releaseIfEmpty is true, the lever drops only if a berth is still free, so a dock
        /// holding a ship keeps its lever pulled.
        /// </summary>
        private void CloseDockMenu(bool releaseIfEmpty)
        {
            if (!m_dockMenuOpen)
            {
                return;
            }

            ShipDock dock = m_dockMenuDock;
            m_dockMenuOpen = false;

            int freeBerth;
            if (releaseIfEmpty && dock != null && dock.TryFindFreeBerth(out freeBerth))
            {
                SetDockLever(dock, false);
            }
        }

        /// <summary>
        /// Hands the dock from the dock menu to the ship picker. When the picker did not open (no
        /// ships in range or the berth taken), the lever is released here so it is not left pulled.
        /// </summary>
        private void ChooseDockShip()
        {
            ShipDock dock = m_dockMenuDock;
            m_dockMenuOpen = false;
            OpenShipPickerInternal(dock);
            int freeBerth;
            if (!m_shipMenuOpen && dock != null && dock.TryFindFreeBerth(out freeBerth))
            {
                SetDockLever(dock, false);
            }
        }

        /// <summary>
        /// Undocks the ship held by the dock chosen in the dock menu. When the ship has no handler,
        /// for example after a reload, one is created and LoadDocked restores its docked state
        /// before the checks. A handler that is mid-move or not docked yet is refused with a
        /// message.
        /// </summary>
        private void ChooseDeploy()
        {
            ShipDock dock = m_dockMenuDock;
            Ship ship;
            ShipDockHandler handler;
            int berth;
            if (!TryGetDockedShip(dock, out ship, out handler, out berth))
            {
                Message("No ship is docked.");
                return;
            }

            if (handler == null)
            {
                handler = ship.gameObject.AddComponent<ShipDockHandler>();
                handler.LoadDocked(ship, dock, berth);
            }
            if (handler.IsBusy)
            {
                Message(handler.IsDocking ? "The ship is still docking." : "The ship is still deploying.");
                return;
            }
            if (!handler.IsDocked)
            {
                Message("The ship is not ready.");
                return;
            }

            handler.BeginUndock();
            SetDockLever(dock, false);
            m_dockMenuOpen = false;
        }

        /// <summary>
        /// Teleports the player to the helm's attach point, or 1.6 m above the ship's origin when
        /// there is none. UpdatePendingBoard then attaches the player at the helm over the next
        /// frames, because the teleport is not complete within this frame.
        /// </summary>
        private void ChooseBoard()
        {
            Ship ship;
            ShipDockHandler handler;
            int berth;
            if (!TryGetDockedShip(m_dockMenuDock, out ship, out handler, out berth))
            {
                Message("No ship is docked.");
                return;
            }
            if (handler != null && handler.IsBusy)
            {
                Message(handler.IsDocking ? "The ship is still docking." : "The ship is still deploying.");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            ShipControlls controls = ship.GetComponentInChildren<ShipControlls>(true);
            Vector3 position = ship.transform.position + Vector3.up * 1.6f;
            Quaternion rotation = ship.transform.rotation;

            if (controls != null && controls.m_attachPoint != null)
            {
                position = controls.m_attachPoint.position;
                rotation = controls.m_attachPoint.rotation;
            }

            player.TeleportTo(position, rotation, false);
            m_pendingBoard = ship;
            m_pendingBoardFrames = 0;
            m_dockMenuOpen = false;
        }

        /// <summary>
        /// Runs every frame while a board is pending. It waits until the player stands on the ship,
        /// or up to 20 frames, and gives up after 45. Standing on the ship gives the normal helm
        /// interaction. Otherwise the player is attached directly and control is requested over
        /// RPC. Example: a player who is still not standing on the ship after 20 frames is attached
        /// at frame 20; one who lands on the deck at frame 8 uses Interact at frame 8.
        /// </summary>
        private void UpdatePendingBoard()
        {
            if (m_pendingBoard == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            m_pendingBoardFrames++;
            if (player == null || m_pendingBoardFrames > 45)
            {
                if (player != null)
                {
                    Message("Could not board the ship.");
                }
                m_pendingBoard = null;
                return;
            }

            bool standing = player.GetStandingOnShip() == m_pendingBoard;
            if (!standing && m_pendingBoardFrames < 20)
            {
                return;
            }

            ShipControlls controls = m_pendingBoard.GetComponentInChildren<ShipControlls>(true);
            Ship ship = m_pendingBoard;
            m_pendingBoard = null;

            if (controls == null || controls.m_attachPoint == null)
            {
                Message("Boarded.");
                return;
            }

            if (standing)
            {
                controls.Interact(player, false, false);
            }
            else
            {
                player.AttachStart(controls.m_attachPoint, null, false, false, true, controls.m_attachAnimation, controls.m_detachOffset, null);
                ZNetView view = controls.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.InvokeRPC("RequestControl", new object[] { player.GetPlayerID() });
                }
            }

            // "Boarded." appears only when the player is on the ship or attached afterwards, so a
            // failed attach stays silent.
            if (player.GetStandingOnShip() == ship || player.IsAttached())
            {
                Message("Boarded.");
            }
        }

        /// <summary>
        /// Opens the docked ship's largest container. Ownership is claimed and the inventory is
        /// loaded before the window opens, so the items shown are current and can be edited here.
        /// </summary>
        private void ChooseStorage()
        {
            Ship ship;
            Container container;
            ShipDockHandler handler;
            int berth;
            if (!TryGetDockedShip(m_dockMenuDock, out ship, out handler, out berth))
            {
                Message("No ship is docked.");
                return;
            }

            container = FindCargoHold(ship);
            if (container == null)
            {
                Message("This ship has no cargo hold.");
                return;
            }
            if (Player.m_localPlayer == null || InventoryGui.instance == null)
            {
                return;
            }

            m_dockMenuOpen = false;
            ClaimContainer(container);
            EnsureCargoLoaded(container);
            InventoryGui.instance.Show(container, 1);
        }

        /// <summary>
        /// Returns the container with the largest grid (width × height). Example: a 6×3 hold (18)
        /// beats a 2×2 chest (4), and on a tie the first one found stays. A container whose
        /// inventory is still null counts as 0 but is still returned when it is the only one.
        /// </summary>
        private static Container FindCargoHold(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }

            Container[] containers = ship.GetComponentsInChildren<Container>(true);
            Container best = null;
            int bestArea = -1;
            for (int i = 0; i < containers.Length; i++)
            {
                Container container = containers[i];
                if (container == null)
                {
                    continue;
                }
                EnsureCargoLoaded(container);
                Inventory inventory = container.GetInventory();
                int area = inventory != null ? inventory.GetWidth() * inventory.GetHeight() : 0;
                if (best == null || area > bestArea)
                {
                    best = container;
                    bestArea = area;
                }
            }
            return best;
        }

        /// <summary>
        /// A container whose inventory is still null gets its non-public Load method called through
        /// reflection. A loaded container is left alone.
        /// </summary>
        private static void EnsureCargoLoaded(Container container)
        {
            if (container == null || container.GetInventory() != null)
            {
                return;
            }
            System.Reflection.MethodInfo load = typeof(Container).GetMethod("Load",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (load != null)
            {
                load.Invoke(container, null);
            }
        }

        /// <summary>
        /// Uses the ZNetView on the container or, failing that, on a parent. Ownership is claimed
        /// only when the view is valid and not already owned, so edits from this client are
        /// accepted.
        /// </summary>
        private static void ClaimContainer(Container container)
        {
            if (container == null)
            {
                return;
            }
            ZNetView view = container.GetComponent<ZNetView>();
            if (view == null)
            {
                view = container.GetComponentInParent<ZNetView>();
            }
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
        }

        /// <summary>
        /// True only for a container on a ship whose active handler is tied to a dock and is docked
        /// or docking.
        /// </summary>
        private static bool IsDockedShipHold(Container container)
        {
            if (container == null)
            {
                return false;
            }
            Ship ship = container.GetComponentInParent<Ship>();
            if (ship == null)
            {
                return false;
            }
            ShipDockHandler handler = ShipDockHandler.FindActive(ship);
            return handler != null && handler.Dock != null && (handler.IsDocked || handler.IsDocking);
        }

        /// <summary>
        /// Runs before every container window update. The game's auto-close distance is captured on
        /// the first pass; a docked ship's hold then gets 40 m and every other container gets the
        /// captured value back. Ownership of the docked hold is claimed again on each pass so it
        /// stays with this client while the window is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPrefix]
        private static void KeepDockCargoOpen(InventoryGui __instance)
        {
            System.Reflection.FieldInfo range = typeof(InventoryGui).GetField("m_autoCloseDistance",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            System.Reflection.FieldInfo current = typeof(InventoryGui).GetField("m_currentContainer",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (range == null || current == null)
            {
                return;
            }
            if (s_containerCloseRange < 0f)
            {
                s_containerCloseRange = (float)range.GetValue(__instance);
            }

            Container container = current.GetValue(__instance) as Container;
            if (IsDockedShipHold(container))
            {
                ClaimContainer(container);
                range.SetValue(__instance, 40f);
            }
            else
            {
                range.SetValue(__instance, s_containerCloseRange);
            }
        }

        /// <summary>
        /// Returns the first berth whose stored ship id resolves to a loaded Ship. Berths with
        /// empty ids or unloaded ships are skipped, so false can mean the dock is empty or that its
        /// ship is not loaded. The handler is the first one that is docked or docking, otherwise
        /// the first one present, otherwise null.
        /// </summary>
        private static bool TryGetDockedShip(ShipDock dock, out Ship ship,
            out ShipDockHandler handler, out int berth)
        {
            ship = null;
            handler = null;
            berth = -1;
            if (dock == null || ZNetScene.instance == null)
            {
                return false;
            }

            int count = dock.Capacity;
            for (int i = 0; i < count; i++)
            {
                ZDOID docked = dock.GetDockedShip(i);
                if (docked.IsNone())
                {
                    continue;
                }

                GameObject instance = ZNetScene.instance.FindInstance(docked);
                ship = instance != null ? instance.GetComponent<Ship>() : null;
                if (ship == null)
                {
                    continue;
                }

                handler = null;
                ShipDockHandler[] handlers = ship.GetComponents<ShipDockHandler>();
                for (int h = 0; h < handlers.Length; h++)
                {
                    if (handlers[h] != null && (handlers[h].IsDocked || handlers[h].IsDocking))
                    {
                        handler = handlers[h];
                        break;
                    }
                }
                if (handler == null && handlers.Length > 0)
                {
                    handler = handlers[0];
                }

                berth = i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static entry point for other types. It does nothing when no instance exists.
        /// </summary>
        internal static void OpenShipPicker(ShipDock dock)
        {
            if (s_instance == null)
            {
                return;
            }

            s_instance.OpenShipPickerInternal(dock);
        }

        /// <summary>
        /// Opening it again on the same dock closes it. It refuses when no berth is free, with a
        /// message that tells a loaded docked ship apart from one that is recorded but not loaded.
        /// When no ship is in range, the message reports the nearest one. Otherwise the ship list
        /// is frozen, the free berth is remembered and the lever is pulled.
        /// </summary>
        private void OpenShipPickerInternal(ShipDock dock)
        {
            if (dock == null)
            {
                return;
            }

            if (m_shipMenuOpen && m_shipMenuDock == dock)
            {
                CloseShipMenu();
                return;
            }

            dock.ForgetReleasedShips();
            dock.RecoverLinkedShip();

            int berth;
            if (!dock.TryFindFreeBerth(out berth))
            {
                ShipDockHandler occupied;
                int occupiedBerth;
                Ship occupiedShip;
                if (TryGetDockedShip(dock, out occupiedShip, out occupied, out occupiedBerth))
                {
                    Message("A ship is already docked.");
                }
                else
                {
                    Message("The docked ship is not loaded yet.");
                }
                return;
            }

            List<ShipChoice> choices = ScanShips(dock, berth);
            if (choices.Count == 0)
            {
                Message(EmptyScanMessage(dock));
                return;
            }

            m_menuOpen = false;
            m_shipMenuOpen = true;
            m_shipMenuDock = dock;
            m_shipMenuBerth = berth;
            m_shipChoices.Clear();
            m_shipChoices.AddRange(choices);
            SetDockLever(dock, true);
        }

        /// <summary>
        /// Lists loaded ships within DockRange of the dock, nearest first, skipping ships whose
        /// handler is docked or busy.
        /// </summary>
        private static List<ShipChoice> ScanShips(ShipDock dock, int berth)
        {
            List<ShipChoice> choices = new List<ShipChoice>();
            if (Ship.Instances == null || dock == null)
            {
                return choices;
            }

            float range = DockRange.Value;
            List<IMonoUpdater> all = Ship.Instances;
            for (int i = 0; i < all.Count; i++)
            {
                Ship ship = all[i] as Ship;
                if (ship == null)
                {
                    continue;
                }

                ShipDockHandler linked = ShipDockHandler.FindActive(ship);
                if (linked != null && (linked.IsDocked || linked.IsBusy))
                {
                    continue;
                }

                float distance = DistanceToDock(dock, ship);
                if (distance > range)
                {
                    continue;
                }

                choices.Add(new ShipChoice { Ship = ship, Label = ShipLabel(ship), Distance = distance });
            }

            choices.Sort(delegate(ShipChoice a, ShipChoice b) { return a.Distance.CompareTo(b.Distance); });
            return choices;
        }

        /// <summary>
        /// Returns the smallest flat distance from the dock's anchor to the ship's middle or to
        /// points 14 m ahead of and behind it. Example: a ship whose middle is 45 m from the dock,
        /// pointing straight at it, measures about 31 m through the point ahead and counts as in
        /// range at the default 50 m.
        /// </summary>
        private static float DistanceToDock(ShipDock dock, Ship ship)
        {
            if (dock == null || ship == null)
            {
                return float.MaxValue;
            }

            // Check points ahead of and behind the middle as well as the middle itself.
            Vector3 middle = ship.transform.position;
            Vector3 toward = ship.transform.forward * 14f;
            return Mathf.Min(
                Mathf.Min(FlatDistance(DockAnchor(dock), middle), FlatDistance(DockAnchor(dock), middle + toward)),
                FlatDistance(DockAnchor(dock), middle - toward));
        }

        // With a dock model, distance and range checks measure against the model's own marker
        // instead of the piece's transform position.
        private static Vector3 DockAnchor(ShipDock dock)
        {
            Transform model = dock.transform.Find("SafeHarborModel");
            if (model != null)
            {
                return model.position;
            }
            return dock.transform.position;
        }

        /// <summary>
        /// Drops height, so a ship lifted onto the cradle measures the same as one on the water.
        /// Example: (0,5,0) and (3,0,4) give 5.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0.0f;
            b.y = 0.0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Counts every loaded ship, docked ones included, so the nearest distance can belong to a
        /// ship already on a dock. Example output: "No ships within 50m. Nearest is 73m."
        /// </summary>
        private static string EmptyScanMessage(ShipDock dock)
        {
            float range = DockRange.Value;
            int loaded = 0;
            float nearest = float.MaxValue;
            if (Ship.Instances != null)
            {
                for (int i = 0; i < Ship.Instances.Count; i++)
                {
                    Ship ship = Ship.Instances[i] as Ship;
                    if (ship == null)
                    {
                        continue;
                    }
                    loaded++;
                    nearest = Mathf.Min(nearest, DistanceToDock(dock, ship));
                }
            }

            if (loaded == 0)
            {
                return "No ships are loaded.";
            }
            return "No ships within " + Mathf.RoundToInt(range) + "m. Nearest is "
                + Mathf.RoundToInt(nearest) + "m.";
        }

        /// <summary>
        /// Strips the "(Clone)" suffix and renames two known hull prefabs; any other name is shown
        /// as it is.
        /// </summary>
        private static string ShipLabel(Ship ship)
        {
            string name = ship.gameObject.name;
            if (name.EndsWith("(Clone)"))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).Trim();
            }

            switch (name)
            {
                case "VikingShip":
                    return "Longship";
                case "VikingShip_Ashlands":
                    return "Drakkar";
                default:
                    return name;
            }
        }

        /// <summary>
        /// The number keys can give an index past the list, and those are ignored. The ship and the
        /// berth are checked again because the list is a snapshot and either may have changed since
        /// it was taken.
        /// </summary>
        private void SelectShip(int index)
        {
            if (index < 0 || index >= m_shipChoices.Count)
            {
                return;
            }

            Ship ship = m_shipChoices[index].Ship;
            if (ship == null)
            {
                Message("That ship is gone.");
                CloseShipMenu();
                return;
            }

            ShipDockHandler existing = ShipDockHandler.FindActive(ship);
            if (existing != null && (existing.IsDocked || existing.IsBusy))
            {
                Message("That ship is already docking.");
                return;
            }

            if (m_shipMenuDock == null || m_shipMenuDock.IsBerthOccupied(m_shipMenuBerth))
            {
                Message("That berth is taken.");
                CloseShipMenu();
                return;
            }

            BeginDockWith(ship, m_shipMenuDock, m_shipMenuBerth);
        }

        /// <summary>
        /// Makes one entry per berth of every dock whose anchor is within DockRange of the ship.
        /// Every berth of a dock shares that dock's distance. Dock numbers are given in the order
        /// docks appear in Docks, counting only docks in range, so "Dock 1" is not always the
        /// nearest. The list is sorted with open berths first, then by distance.
        /// </summary>
        private static List<BerthChoice> GatherChoices(Ship ship)
        {
            List<BerthChoice> choices = new List<BerthChoice>();
            Vector3 position = ship.transform.position;
            float range = DockRange.Value;
            Dictionary<ShipDock, int> dockNumbers = new Dictionary<ShipDock, int>();

            for (int d = 0; d < Docks.Count; d++)
            {
                ShipDock dock = Docks[d];
                if (dock == null)
                {
                    continue;
                }

                int number;
                int capacity = dock.Capacity;
                for (int berth = 0; berth < capacity; berth++)
                {
                    float distance = FlatDistance(DockAnchor(dock), position);
                    if (distance > range)
                    {
                        continue;
                    }

                    if (!dockNumbers.TryGetValue(dock, out number))
                    {
                        number = dockNumbers.Count + 1;
                        dockNumbers[dock] = number;
                    }

                    choices.Add(new BerthChoice
                    {
                        Dock = dock,
                        Berth = berth,
                        DockIndex = number,
                        Distance = distance,
                        Open = !dock.IsBerthOccupied(berth)
                    });
                }
            }

            choices.Sort(delegate(BerthChoice a, BerthChoice b)
            {
                if (a.Open != b.Open)
                {
                    return a.Open ? -1 : 1;
                }
                return a.Distance.CompareTo(b.Distance);
            });

            return choices;
        }

        /// <summary>
        /// Returns the first loaded ship whose controls have a valid user equal to the local
        /// player's id, or null when the player steers none.
        /// </summary>
        internal static Ship FindSteeredShip()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Ship.Instances == null)
            {
                return null;
            }

            long playerId = player.GetPlayerID();
            List<IMonoUpdater> all = Ship.Instances;
            for (int i = 0; i < all.Count; i++)
            {
                Ship ship = all[i] as Ship;
                if (ship == null)
                {
                    continue;
                }

                ShipControlls controls = ship.m_shipControlls;
                if (controls == null)
                {
                    continue;
                }

                if (controls.HaveValidUser() && controls.GetUser() == playerId)
                {
                    return ship;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the text shown in prompts from the configured shortcut. Example: LeftShift with D
        /// gives "Shift+D".
        /// </summary>
        private static string KeyLabel()
        {
            KeyboardShortcut shortcut = DockKey.Value;
            string label = "";
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                label += ModifierName(modifier) + "+";
            }
            return label + shortcut.MainKey.ToString();
        }

        private static string ModifierName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                default:
                    return key.ToString();
            }
        }

        /// <summary>
        /// Shown at the top left, and only when ShowMessages is on and the message HUD exists.
        /// </summary>
        internal static void Message(string text)
        {
            if (!ShowMessages.Value || MessageHud.instance == null)
            {
                return;
            }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, false);
        }

        internal static void Debug(string text)
        {
            if (DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo("Safe Harbor: " + text);
            }
        }

        /// <summary>
        /// The menus are drawn before the prompt and the tuner. DrawPrompt hides itself while any
        /// menu is open, so the hint never covers a menu.
        /// </summary>
        private void OnGUI()
        {
            if (!Enabled.Value || Player.m_localPlayer == null)
            {
                return;
            }
            DrawMenu();
            DrawDockMenu();
            DrawShipMenu();
            DrawPrompt();
            DrawTuner();
        }

        /// <summary>
        /// Draws a 500×36 band centred horizontally at 72% of the screen height. The dark
        /// background comes from tinting GUI.color and drawing the white texture; the color is
        /// restored first so the label is not tinted. The style is created lazily because GUI.skin
        /// can only be used inside OnGUI.
        /// </summary>
        private void DrawPrompt()
        {
            if (m_menuOpen || m_shipMenuOpen || m_dockMenuOpen || !ShowHudPrompt.Value || string.IsNullOrEmpty(CurrentPrompt))
            {
                return;
            }

            if (m_promptStyle == null)
            {
                m_promptStyle = new GUIStyle(GUI.skin.label);
                m_promptStyle.alignment = TextAnchor.MiddleCenter;
                m_promptStyle.fontSize = 20;
                m_promptStyle.fontStyle = FontStyle.Bold;
                m_promptStyle.normal.textColor = Color.white;
            }

            float width = 500.0f;
            float height = 36.0f;
            Rect rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.72f, width, height);

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;

            GUI.Label(rect, CurrentPrompt, m_promptStyle);
        }

        /// <summary>
        /// Lists the frozen berth choices in a panel centred on screen. Example: three rows give a
        /// height of 34 + 3×32 + 24 = 154 px. Only open berths are numbered and clickable, counting
        /// 1, 2, … in the order shown, and occupied berths are drawn dimmed without a number.
        /// </summary>
        private void DrawMenu()
        {
            if (!m_menuOpen || m_menuShip == null)
            {
                return;
            }

            EnsureMenuStyles();

            float width = 520.0f;
            float rowHeight = 32.0f;
            float titleHeight = 34.0f;
            float padding = 12.0f;
            float height = titleHeight + m_choices.Count * rowHeight + padding * 2.0f;

            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = prev;

            GUI.Label(new Rect(panel.x, panel.y + padding, panel.width, titleHeight), "Select a dock", m_menuTitleStyle);

            float rowY = panel.y + padding + titleHeight;
            int openIndex = 0;

            for (int i = 0; i < m_choices.Count; i++)
            {
                BerthChoice choice = m_choices[i];
                Rect rect = new Rect(panel.x + padding, rowY, width - padding * 2.0f, rowHeight - 2.0f);

                string name = "Dock " + choice.DockIndex;
                if (choice.Dock.Capacity > 1)
                {
                    name += "  -  Berth " + (choice.Berth + 1);
                }
                name += "   (" + Mathf.RoundToInt(choice.Distance) + " m)";

                if (choice.Open)
                {
                    openIndex++;
                    if (GUI.Button(rect, openIndex + ".   " + name + "   -   Open"))
                    {
                        // Returns right after docking starts, because BeginDockWith closes the
                        // menu and the remaining rows should not be drawn.
                        BeginDockWith(m_menuShip, choice.Dock, choice.Berth);
                        return;
                    }
                }
                else
                {
                    GUI.Label(rect, "       " + name + "   -   Docked", m_menuDimStyle);
                }

                rowY += rowHeight;
            }

            Event e = Event.current;
            if (e == null)
            {
                return;
            }

            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                m_menuOpen = false;
                return;
            }

            // Number keys pick the Nth open row, matching the numbers drawn on the buttons.
            // Example: with the rows open, occupied, open, pressing 2 skips the occupied row and
            // docks at the third row.
            if (e.type == EventType.KeyDown && e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha9)
            {
                int wanted = (int)e.keyCode - (int)KeyCode.Alpha1;
                int seen = 0;
                for (int i = 0; i < m_choices.Count; i++)
                {
                    if (!m_choices[i].Open)
                    {
                        continue;
                    }
                    if (seen == wanted)
                    {
                        BeginDockWith(m_menuShip, m_choices[i].Dock, m_choices[i].Berth);
                        return;
                    }
                    seen++;
                }
            }
        }

        /// <summary>
        /// Works out the dock's state on every GUI pass and draws its four actions: dock, deploy,
        /// board and storage. Deploy and board need a settled ship (loaded, not moving, docked or
        /// without a handler), storage only a loaded ship, and docking an empty berth that has no
        /// unloaded occupant. Keys 1–4 map to the same four actions, and Escape closes the menu.
        /// </summary>
        private void DrawDockMenu()
        {
            if (!m_dockMenuOpen)
            {
                return;
            }

            if (m_dockMenuDock == null)
            {
                m_dockMenuOpen = false;
                return;
            }

            EnsureMenuStyles();
            m_dockMenuDock.ForgetReleasedShips();
            m_dockMenuDock.RecoverLinkedShip();
            Ship ship;
            ShipDockHandler handler;
            int occupiedBerth;
            bool docked = TryGetDockedShip(m_dockMenuDock, out ship, out handler, out occupiedBerth);
            // Only berth 0 is checked for an occupant that is recorded but not loaded.
            bool unloadedOccupant = !docked && m_dockMenuDock.IsBerthOccupied(0);
            bool busy = handler != null && handler.IsBusy;
            bool settled = docked && !busy && (handler == null || handler.IsDocked);
            string shipName = docked ? ShipLabel(ship) : "";
            string[] labels =
            {
                unloadedOccupant ? "Dock ship    -    ship not loaded"
                    : (docked ? "Dock ship    -    berth occupied" : "Dock ship"),
                !docked ? "Deploy ship    -    no ship"
                    : (busy ? "Deploy ship    -    busy" : "Deploy ship    -    " + shipName),
                !docked ? "Board ship    -    no ship"
                    : (busy ? "Board ship    -    busy" : "Board ship    -    " + shipName),
                !docked ? "Dock storage    -    no ship" : "Dock storage    -    " + shipName
            };
            bool[] enabled =
            {
                !docked && !unloadedOccupant,
                settled,
                settled,
                docked
            };

            float width = 560.0f;
            float rowHeight = 32.0f;
            float titleHeight = 34.0f;
            float padding = 12.0f;
            float height = titleHeight + labels.Length * rowHeight + padding * 2.0f;
            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = prev;

            GUI.Label(new Rect(panel.x, panel.y + padding, panel.width, titleHeight), "Dry dock", m_menuTitleStyle);
            float rowY = panel.y + padding + titleHeight;
            for (int i = 0; i < labels.Length; i++)
            {
                Rect rect = new Rect(panel.x + padding, rowY, width - padding * 2.0f, rowHeight - 2.0f);
                string text = (i + 1) + ".   " + labels[i];
                if (enabled[i])
                {
                    if (GUI.Button(rect, text))
                    {
                        RunDockAction(i);
                        return;
                    }
                }
                else
                {
                    GUI.Label(rect, "       " + labels[i], m_menuDimStyle);
                }
                rowY += rowHeight;
            }

            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown)
            {
                return;
            }

            if (e.keyCode == KeyCode.Escape)
            {
                CloseDockMenu(true);
                e.Use();
                return;
            }
            // Keys 1–4 map straight to action indexes 0–3. A disabled action still consumes the
            // key press so it is not handled anywhere else.
            if (e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha4)
            {
                int index = (int)e.keyCode - (int)KeyCode.Alpha1;
                if (enabled[index])
                {
                    RunDockAction(index);
                }
                e.Use();
            }
        }

        /// <summary>
        /// The indexes match the order of the labels array in DrawDockMenu, so the two must change
        /// together.
        /// </summary>
        private void RunDockAction(int index)
        {
            switch (index)
            {
                case 0:
                    ChooseDockShip();
                    break;
                case 1:
                    ChooseDeploy();
                    break;
                case 2:
                    ChooseBoard();
                    break;
                case 3:
                    ChooseStorage();
                    break;
            }
        }

        /// <summary>
        /// Closes itself when the dock is gone or the berth was taken after the list was frozen.
        /// Rows are numbered by list position and keys 1–9 map straight to those indexes;
        /// SelectShip ignores indexes past the end.
        /// </summary>
        private void DrawShipMenu()
        {
            if (!m_shipMenuOpen)
            {
                return;
            }

            if (m_shipMenuDock == null || m_shipMenuDock.IsBerthOccupied(m_shipMenuBerth))
            {
                CloseShipMenu();
                return;
            }

            EnsureMenuStyles();

            float width = 520.0f;
            float rowHeight = 32.0f;
            float titleHeight = 34.0f;
            float padding = 12.0f;
            float height = titleHeight + m_shipChoices.Count * rowHeight + padding * 2.0f;

            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = prev;

            GUI.Label(new Rect(panel.x, panel.y + padding, panel.width, titleHeight), "Select a ship", m_menuTitleStyle);

            float rowY = panel.y + padding + titleHeight;
            for (int i = 0; i < m_shipChoices.Count; i++)
            {
                ShipChoice choice = m_shipChoices[i];
                Rect rect = new Rect(panel.x + padding, rowY, width - padding * 2.0f, rowHeight - 2.0f);
                string text = (i + 1) + ".   " + choice.Label + "   (" + Mathf.RoundToInt(choice.Distance) + " m)";
                if (GUI.Button(rect, text))
                {
                    SelectShip(i);
                    return;
                }
                rowY += rowHeight;
            }

            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown)
            {
                return;
            }

            if (e.keyCode == KeyCode.Escape)
            {
                CloseShipMenu();
                e.Use();
                return;
            }

            if (e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha9)
            {
                SelectShip((int)e.keyCode - (int)KeyCode.Alpha1);
                e.Use();
            }
        }

        /// <summary>
        /// Both styles are created together on first use inside OnGUI, where GUI.skin can be used.
        /// </summary>
        private void EnsureMenuStyles()
        {
            if (m_menuTitleStyle != null)
            {
                return;
            }

            m_menuTitleStyle = new GUIStyle(GUI.skin.label);
            m_menuTitleStyle.alignment = TextAnchor.MiddleCenter;
            m_menuTitleStyle.fontSize = 20;
            m_menuTitleStyle.fontStyle = FontStyle.Bold;
            m_menuTitleStyle.normal.textColor = Color.white;

            m_menuDimStyle = new GUIStyle(GUI.skin.label);
            m_menuDimStyle.alignment = TextAnchor.MiddleLeft;
            m_menuDimStyle.fontSize = 16;
            m_menuDimStyle.normal.textColor = new Color(0.75f, 0.45f, 0.45f);
        }

        /// <summary>
        /// Built from the three offset entries every time it is read, so it reflects the current
        /// config values.
        /// </summary>
        private static Vector3 LampOffset
        {
            get { return new Vector3(LampOffsetX.Value, LampOffsetY.Value, LampOffsetZ.Value); }
        }

        /// <summary>
        /// Looks up the configured material by name and sets it on the MeshRenderer of the child
        /// named "SafeHarborDeck" only. A blank setting, an unknown name or a missing deck child
        /// leaves the base piece's material.
        /// </summary>
        private static void ApplyDeckMaterial(GameObject prefab)
        {
            if (string.IsNullOrEmpty(DeckMaterial.Value))
            {
                return;
            }
            Material mat = FindMaterial(DeckMaterial.Value);
            if (mat == null)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: deck material '" + DeckMaterial.Value + "' not found.");
                return;
            }
            Transform deck = prefab.transform.Find("SafeHarborDeck");
            if (deck != null)
            {
                MeshRenderer r = deck.GetComponent<MeshRenderer>();
                if (r != null)
                {
                    r.sharedMaterial = mat;
                }
            }
        }

        /// <summary>
        /// Returns the first loaded material whose name matches, ignoring case, or null.
        /// </summary>
        private static Material FindMaterial(string name)
        {
            Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null)
                {
                    continue;
                }

                if (string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Seeds the sliders from config only the first time the tuner opens, so unsaved slider
        /// values are kept when it is closed and opened again. The material list is built once and
        /// then reused.
        /// </summary>
        private void InitTune()
        {
            if (!m_tuneInit)
            {
                m_tuneInit = true;
                m_tuneX = LampOffsetX.Value;
                m_tuneY = LampOffsetY.Value;
                m_tuneZ = LampOffsetZ.Value;
                m_tuneScale = LampScale.Value;
                m_currentDeckMaterial = string.IsNullOrEmpty(DeckMaterial.Value)
                    ? null : FindMaterial(DeckMaterial.Value);
            }
            EnsureMaterialNames();
        }

        /// <summary>
        /// Builds the sorted list of pickable material names. Names that are empty or start with
        /// "Hidden" or "Sprites" are skipped, as are materials with neither _MainTex nor _Color.
        /// Duplicate names are kept once.
        /// </summary>
        private void EnsureMaterialNames()
        {
            if (m_materialNames != null)
            {
                return;
            }
            m_materialNames = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null)
                {
                    continue;
                }
                string n = m.name;
                if (string.IsNullOrEmpty(n) || n.StartsWith("Hidden", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Sprites", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!m.HasProperty("_MainTex") && !m.HasProperty("_Color"))
                {
                    continue;
                }
                if (seen.Add(n))
                {
                    m_materialNames.Add(n);
                }
            }
            m_materialNames.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Model docks and blueprint docks reapply their own tuning objects. Only docks with the
        /// built-in layout take the tuner's lamp offset, scale and deck material.
        /// </summary>
        private void ApplyTune()
        {
            Vector3 lamp = new Vector3(m_tuneX, m_tuneY, m_tuneZ);
            for (int d = 0; d < Docks.Count; d++)
            {
                ShipDock dock = Docks[d];
                if (dock == null)
                {
                    continue;
                }
                if (dock.IsModel)
                {
                    dock.ApplyModelTuning();
                    continue;
                }
                if (dock.IsBlueprint)
                {
                    dock.ApplyBlueprintTuning();
                    continue;
                }
                dock.ApplyLayout(lamp, m_tuneScale, m_currentDeckMaterial, true);
            }
        }

        /// <summary>
        /// Writes the slider values into the config entries and saves the large dock's tuning file,
        /// which also records the docked ship's pose first. The skiff tuning is not saved here.
        /// </summary>
        private void SaveTune()
        {
            LampOffsetX.Value = m_tuneX;
            LampOffsetY.Value = m_tuneY;
            LampOffsetZ.Value = m_tuneZ;
            LampScale.Value = m_tuneScale;
            SaveTuning(0);
            Message("Safe Harbor settings saved.");
        }

        private void DrawTuner()
        {
            if (!m_guiOpen)
            {
                return;
            }
            m_guiRect = GUILayout.Window(GuiWindowId, m_guiRect, DrawTunerWindow, "Safe Harbor Tuner");
        }

        /// <summary>
        /// Slider changes are applied live. The nudge sliders edit the light offsets in Tuning
        /// directly and mark a change, and the lamp sliders are compared with the stored values
        /// before ApplyTune runs. Picking a material writes DeckMaterial at once, but the lamp
        /// values reach config only through Save defaults.
        /// </summary>
        private void DrawTunerWindow(int id)
        {
            bool changed = false;

            GUILayout.Label("Changes apply live to all placed docks.");
            float nx = LabeledSlider("Lamp X", m_tuneX, -10f, 10f);
            float ny = LabeledSlider("Lamp Y", m_tuneY, -10f, 10f);
            float nz = LabeledSlider("Lamp Z", m_tuneZ, -10f, 10f);
            float ns = LabeledSlider("Lamp Scale", m_tuneScale, 0.1f, 3f);

            if (Tuning != null)
            {
                changed |= NudgeSlider("Light 1 X", ref Tuning.LightNudgeX);
                changed |= NudgeSlider("Light 1 Y", ref Tuning.LightNudgeY);
                changed |= NudgeSlider("Light 1 Z", ref Tuning.LightNudgeZ);
                changed |= NudgeSlider("Light 2 X", ref Tuning.Light2NudgeX);
                changed |= NudgeSlider("Light 2 Y", ref Tuning.Light2NudgeY);
                changed |= NudgeSlider("Light 2 Z", ref Tuning.Light2NudgeZ);
                changed |= NudgeSlider("Light 3 X", ref Tuning.Light3NudgeX);
                changed |= NudgeSlider("Light 3 Y", ref Tuning.Light3NudgeY);
                changed |= NudgeSlider("Light 3 Z", ref Tuning.Light3NudgeZ);
                float prevLevel = Tuning.ShipLevel;
                float newLevel = LabeledSlider("Ship level", prevLevel, -45f, 45f);
                if (newLevel != prevLevel)
                {
                    Tuning.ShipLevel = newLevel;
                }

                if (changed)
                {
                    ApplyTune();
                }
            }

            if (nx != m_tuneX || ny != m_tuneY || nz != m_tuneZ || ns != m_tuneScale)
            {
                m_tuneX = nx; m_tuneY = ny; m_tuneZ = nz; m_tuneScale = ns;
                ApplyTune();
            }

            GUILayout.Space(6);
            GUILayout.Label("Deck material: " + (m_currentDeckMaterial != null ? m_currentDeckMaterial.name : "(base)"));
            m_matScroll = GUILayout.BeginScrollView(m_matScroll, GUILayout.Height(200));
            if (GUILayout.Button("(use base piece material)"))
            {
                m_currentDeckMaterial = null;
                DeckMaterial.Value = "";
                ApplyTune();
            }
            for (int i = 0; i < m_materialNames.Count; i++)
            {
                string name = m_materialNames[i];
                if (GUILayout.Button(name))
                {
                    m_currentDeckMaterial = FindMaterial(name);
                    DeckMaterial.Value = name;
                    ApplyTune();
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save defaults"))
            {
                SaveTune();
            }
            if (GUILayout.Button("Close"))
            {
                m_guiOpen = false;
            }
            GUILayout.EndHorizontal();
            GUI.DragWindow();
        }

        /// <summary>
        /// Draws a label with the value at two decimals next to a horizontal slider and returns the
        /// slider's value. The caller compares it with the old value to spot a change.
        /// </summary>
        private static float LabeledSlider(string label, float value, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + "  " + value.ToString("0.00"), GUILayout.Width(180));
            float newValue = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndHorizontal();
            return newValue;
        }

        /// <summary>
        /// Nudges range from -1.5 to 1.5. The referenced field is written only when the slider
        /// moved, and true is returned in that case.
        /// </summary>
        private static bool NudgeSlider(string label, ref float value)
        {
            float nv = LabeledSlider(label, value, -1.5f, 1.5f);
            if (nv != value)
            {
                value = nv;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Three cases for the large dock. With dock.glb, Tuning comes from the model file or the
        /// model defaults, and a blueprint is loaded but not centred or tuned. Without the model
        /// but with a blueprint, it is centred, its tuning loaded from the dock file and its pieces
        /// seeded. With neither, Tuning keeps its default object and TuningPath stays null, which
        /// turns off saving before the world saves. The skiff then loads its own blueprint or
        /// shares the large one.
        /// </summary>
        private void LoadBlueprintAndTuning()
        {
            DockModelPath = ResolveDockModelPath();
            if (!string.IsNullOrEmpty(DockModelPath))
            {
                TuningPath = Path.Combine(Paths.ConfigPath, "safeharbor_model.json");
                Tuning = LoadTuning(TuningPath);
                if (Tuning == null)
                {
                    Tuning = CreateDefaultModelTuning();
                }
                Logger.LogInfo("Safe Harbor: using dock.glb for the default dock (" + DockModelPath + ").");
            }

            string largePath = ResolveBlueprintPath(false);
            Blueprint = DockBlueprint.Load(largePath);
            if (Blueprint == null)
            {
                if (string.IsNullOrEmpty(DockModelPath))
                {
                    Logger.LogWarning("Safe Harbor: no large dock blueprint found"
                        + (string.IsNullOrEmpty(largePath) ? "." : " at '" + largePath + "'.")
                        + " Using the built-in model.");
                }
            }
            else if (string.IsNullOrEmpty(DockModelPath))
            {
                BlueprintCenter = ComputeCenter(Blueprint);
                TuningPath = Path.Combine(Paths.ConfigPath, "safeharbor_dock.json");
                Tuning = LoadTuning(TuningPath);
                if (Tuning == null)
                {
                    Tuning = new DockTuning();
                }
                EnsureTuningPieces(Blueprint, Tuning, BlueprintCenter);
                Logger.LogInfo("Safe Harbor: loaded large blueprint '" + Blueprint.Name
                    + "' (" + Blueprint.Pieces.Count + " pieces).");
            }
            else
            {
                Logger.LogInfo("Safe Harbor: dock.glb replaces the large blueprint dock.");
            }

            // The skiff dock is a smaller blueprint of its own when one is present, otherwise it
            // reuses the large dock's pieces with its own tuning and position.
            SmallBlueprint = DockBlueprint.Load(ResolveBlueprintPath(true));
            if (SmallBlueprint == null)
            {
                SmallBlueprint = Blueprint;
                SmallCenter = BlueprintCenter;
            }
            else
            {
                SmallCenter = ComputeCenter(SmallBlueprint);
            }

            if (SmallBlueprint != null)
            {
                SmallTuningPath = Path.Combine(Paths.ConfigPath, "safeharbor_skiff.json");
                SmallTuning = LoadTuning(SmallTuningPath);
                if (SmallTuning == null)
                {
                    SmallTuning = new DockTuning();
                }
                EnsureTuningPieces(SmallBlueprint, SmallTuning, SmallCenter);
                if (!ReferenceEquals(SmallBlueprint, Blueprint))
                {
                    Logger.LogInfo("Safe Harbor: loaded skiff blueprint '" + SmallBlueprint.Name
                        + "' (" + SmallBlueprint.Pieces.Count + " pieces).");
                }
                else
                {
                    Logger.LogInfo("Safe Harbor: no skiff blueprint; the skiff dock reuses the large blueprint (separate tuning).");
                }
            }
        }

        /// <summary>
        /// Checks dock.glb next to the plugin, then a second fixed absolute path, and returns the
        /// first that exists. When the plugin location cannot be read, the first candidate becomes
        /// the relative name "dock.glb".
        /// </summary>
        private string ResolveDockModelPath()
        {
            string modDir = "";
            try { modDir = Path.GetDirectoryName(this.Info.Location); } catch { }

            string[] candidates = {
                Path.Combine(modDir ?? "", "dock.glb"),
                @"C:\Users\modder\Documents\MelvoVia\SafeHarbor\dock.glb"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (!string.IsNullOrEmpty(candidates[i]) && File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Scales the model so its length matches the configured DeckLength. Example: 18 /
        /// 0.9702759 ≈ 18.55, and a result below 0.01 (a zero or negative length) falls back to 1.
        /// The two lamp positions differ only in the sign of X, so the lamps sit mirrored on either
        /// side.
        /// </summary>
        private DockTuning CreateDefaultModelTuning()
        {
            float globalScale = DeckLength.Value / 0.9702759f;
            if (globalScale < 0.01f)
            {
                globalScale = 1.0f;
            }

            return new DockTuning
            {
                GlobalScale = globalScale,
                LampX = -0.3743897f,
                LampY = 0.2619019f,
                LampZ = 0.4851379f,
                Lamp2X = 0.3743897f,
                Lamp2Y = 0.2619019f,
                Lamp2Z = 0.4851379f,
                LampScale = 1.0f,
                BerthY = 0.2619019f
            };
        }

        /// <summary>
        /// Tries shaders in order: "Custom/Creature" by name, the shader on the first renderer of a
        /// few creature prefabs, "Standard", the base piece's own shader, and finally
        /// "Unlit/Texture".
        /// </summary>
        private static Shader FindDockShader(GameObject prefab)
        {
            Shader sh = Shader.Find("Custom/Creature");
            if (sh != null)
            {
                return sh;
            }

            if (ZNetScene.instance != null)
            {
                string[] refs = { "Greydwarf", "Boar", "Deer", "Skeleton" };
                for (int i = 0; i < refs.Length; i++)
                {
                    GameObject go = ZNetScene.instance.GetPrefab(refs[i]);
                    if (go == null)
                    {
                        continue;
                    }

                    Renderer rr = go.GetComponentInChildren<Renderer>(true);
                    if (rr != null && rr.sharedMaterial != null && rr.sharedMaterial.shader != null)
                    {
                        return rr.sharedMaterial.shader;
                    }
                }
            }

            sh = Shader.Find("Standard");
            if (sh != null)
            {
                return sh;
            }

            if (prefab != null)
            {
                Renderer r = prefab.GetComponentInChildren<Renderer>(true);
                if (r != null && r.sharedMaterial != null)
                {
                    return r.sharedMaterial.shader;
                }
            }

            return Shader.Find("Unlit/Texture");
        }

        /// <summary>Folders Infinity Hammer and PlanBuild use for blueprint files.</summary>
        private static List<string> BlueprintDirs()
        {
            // The order matters, because FindBlueprintFile returns the first hit by folder before
            // name. Path building that throws leaves the folders added so far.
            List<string> dirs = new List<string>();
            try
            {
                dirs.Add(Path.Combine(Paths.ConfigPath, "PlanBuild", "blueprints"));
                dirs.Add(Path.Combine(Paths.GameRootPath, "BepInEx", "config", "PlanBuild", "blueprints"));
                dirs.Add(Path.Combine(Paths.ConfigPath, "PlanBuild"));
                dirs.Add(Path.Combine(Paths.GameRootPath, "BepInEx", "config", "PlanBuild"));
            }
            catch
            {
            }
            return dirs;
        }

        /// <summary>
        /// Searches folder by folder, and within each folder name by name. A later name in the
        /// first folder therefore wins over the first name in a later folder.
        /// </summary>
        private static string FindBlueprintFile(string[] names)
        {
            List<string> dirs = BlueprintDirs();
            for (int d = 0; d < dirs.Count; d++)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string candidate = Path.Combine(dirs[d], names[i]);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return null;
        }

        /// <summary>Where a dock's blueprint is — a configured path or one that is around.</summary>
        private static string ResolveBlueprintPath(bool small)
        {
            // A configured path is returned without checking that the file exists. The skiff falls
            // back to the large dock's path. With no file found, the large dock still gets the
            // default name in the first folder, so the warning in LoadBlueprintAndTuning shows
            // where the file was expected.
            if (small)
            {
                if (!string.IsNullOrEmpty(SmallBlueprintPath.Value))
                {
                    return SmallBlueprintPath.Value;
                }
                string found = FindBlueprintFile(new string[] { "safeSkiff.blueprint", "smallDock.blueprint", "safeDockSmall.blueprint", "skiff.blueprint" });
                return found != null ? found : ResolveBlueprintPath(false);
            }

            if (!string.IsNullOrEmpty(BlueprintPath.Value))
            {
                return BlueprintPath.Value;
            }

            string existing = FindBlueprintFile(new string[] { BlueprintFileName });
            if (existing != null)
            {
                return existing;
            }

            List<string> dirs = BlueprintDirs();
            return dirs.Count > 0 ? Path.Combine(dirs[0], BlueprintFileName) : "";
        }

        /// <summary>
        /// Returns the middle of the axis-aligned box around all piece positions, not their
        /// average. Example: X values from -4 to 10 give a center X of 3, however many pieces sit
        /// near either end. An empty or null blueprint gives the origin.
        /// </summary>
        private static Vector3 ComputeCenter(DockBlueprint blueprint)
        {
            if (blueprint == null || blueprint.Pieces.Count == 0)
            {
                return Vector3.zero;
            }
            Vector3 lo = blueprint.Pieces[0].Position;
            Vector3 hi = lo;
            for (int i = 1; i < blueprint.Pieces.Count; i++)
            {
                Vector3 p = blueprint.Pieces[i].Position;
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>
        /// Seeds one PieceTune per blueprint piece, offset from the center with no yaw and scale 1.
        /// Example: a piece at (5,1,2) with center (3,0,2) gets (2,1,0). A tuning whose piece count
        /// already matches is kept as it is.
        /// </summary>
        private static void EnsureTuningPieces(DockBlueprint blueprint, DockTuning tuning, Vector3 center)
        {
            if (blueprint == null)
            {
                return;
            }

            // A tuning file from an older blueprint with a different piece count cannot be applied
            // to this one, so it gets reseeded from the blueprint.
            if (tuning.Pieces != null && tuning.Pieces.Count == blueprint.Pieces.Count)
            {
                return;
            }
            tuning.Pieces = new List<PieceTune>();
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                BlueprintPiece bp = blueprint.Pieces[i];
                tuning.Pieces.Add(new PieceTune
                {
                    Name = bp.Name,
                    X = bp.Position.x - center.x,
                    Y = bp.Position.y - center.y,
                    Z = bp.Position.z - center.z,
                    Yaw = 0f,
                    Scale = 1f
                });
            }
        }

        /// <summary>
        /// Returns null when the path is blank, the file is missing or it cannot be read or parsed,
        /// and every caller then builds a default tuning. A file without the text "Light2NudgeX" is
        /// read as the older single-nudge format.
        /// </summary>
        private static DockTuning LoadTuning(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    DockTuning tuning = JsonUtility.FromJson<DockTuning>(json);
                    if (tuning != null && json.IndexOf("Light2NudgeX", StringComparison.Ordinal) < 0)
                    {
                        // Tuning saved before the per-light nudges existed: every lantern moves together.
                        tuning.Light2NudgeX = tuning.LightNudgeX;
                        tuning.Light2NudgeY = tuning.LightNudgeY;
                        tuning.Light2NudgeZ = tuning.LightNudgeZ;
                        tuning.Light3NudgeX = tuning.LightNudgeX;
                        tuning.Light3NudgeY = tuning.LightNudgeY;
                        tuning.Light3NudgeZ = tuning.LightNudgeZ;
                    }
                    return tuning;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: could not read tuning file: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Records the docked hull's pose in dock-local terms so it can be restored on reload.
        /// </summary>
        internal static void CaptureDockedShipPose()
        {
            // Only docks using the model are considered, and only the first one holding a fully
            // docked ship is recorded before the method returns. Because Tuning is shared, one
            // saved pose serves every model dock.
            if (Tuning == null || Docks == null)
            {
                return;
            }

            for (int i = 0; i < Docks.Count; i++)
            {
                ShipDock dock = Docks[i];
                if (dock == null || !dock.IsModel)
                {
                    continue;
                }

                Ship ship;
                ShipDockHandler handler;
                int berth;
                // Only a ship that has finished docking has a docked pose to record.
                if (!TryGetDockedShip(dock, out ship, out handler, out berth) || handler == null || !handler.IsDocked)
                {
                    continue;
                }

                Transform model = dock.transform.Find("SafeHarborModel");
                if (model == null)
                {
                    model = dock.transform;
                }

                // The pose is stored in the model's local frame, so it can be restored correctly
                // even if the dock is rotated or moved.
                Vector3 local = model.InverseTransformPoint(ship.transform.position);
                Quaternion localRot = Quaternion.Inverse(model.rotation) * ship.transform.rotation;
                Tuning.HasShipPose = true;
                Tuning.ShipX = local.x;
                Tuning.ShipY = local.y;
                Tuning.ShipZ = local.z;
                Tuning.ShipRotX = localRot.x;
                Tuning.ShipRotY = localRot.y;
                Tuning.ShipRotZ = localRot.z;
                Tuning.ShipRotW = localRot.w;
                return;
            }
        }

        /// <summary>
        /// Turns the saved local pose back into world space for this dock. Returns false for
        /// non-model docks or when no pose was recorded.
        /// </summary>
        internal static bool TryGetSavedShipPose(ShipDock dock, out Vector3 worldPos, out Quaternion worldRot)
        {
            worldPos = Vector3.zero;
            worldRot = Quaternion.identity;
            if (dock == null || !dock.IsModel || Tuning == null || !Tuning.HasShipPose)
            {
                return false;
            }

            Transform model = dock.transform.Find("SafeHarborModel");
            if (model == null)
            {
                model = dock.transform;
            }

            worldPos = model.TransformPoint(new Vector3(Tuning.ShipX, Tuning.ShipY, Tuning.ShipZ));
            Quaternion local = new Quaternion(Tuning.ShipRotX, Tuning.ShipRotY, Tuning.ShipRotZ, Tuning.ShipRotW);
            // An all-zero quaternion is not a rotation. It is what the rotation fields hold when
            // they were never written, and identity is used instead.
            if (local.x == 0f && local.y == 0f && local.z == 0f && local.w == 0f)
            {
                local = Quaternion.identity;
            }
            worldRot = model.rotation * local;
            return true;
        }

        /// <summary>Keeps the dock standing on the water while being placed.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void LiftDockPlacementGhost(Player __instance)
        {
            // Runs after the game positions the placement ghost, and acts only on ghosts that
            // contain a "SafeHarborModel" child.
            if (s_placementGhost == null)
            {
                s_placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
            }
            if (s_placementGhost == null || __instance == null)
            {
                return;
            }

            GameObject ghost = s_placementGhost.GetValue(__instance) as GameObject;
            if (ghost == null || ghost.transform.Find("SafeHarborModel") == null)
            {
                return;
            }

            // Turn the ghost's colliders off for the preview.
            if (ghost.GetComponent<DockGhostLift>() == null)
            {
                Collider[] cols = ghost.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < cols.Length; c++)
                {
                    if (cols[c] != null)
                    {
                        cols[c].enabled = false;
                    }
                }
                ghost.AddComponent<DockGhostLift>();
            }

            // The water level counts only when a water volume was found and it lies more than 0.3
            // m above the ghost. Otherwise the ghost's own height is used. The ghost is then
            // raised so its lowest non-piling mesh sits at that level. Example: ghost at 28, water
            // at 30 and mesh bottom at 27.5 give a rise of 2.5, so the ghost moves to 30.5. A rise
            // of 0.05 m or less leaves it in place, so the ghost is never lowered.
            Vector3 pos = ghost.transform.position;
            float waterLevel = pos.y;
            WaterVolume wv = null;
            float h = Floating.GetWaterLevel(pos, ref wv);
            if (wv != null && h > waterLevel + 0.3f)
            {
                waterLevel = h;
            }

            float meshBottom = DockMeshBottom(ghost.transform);
            float rise = waterLevel - meshBottom;
            if (rise > 0.05f)
            {
                ghost.transform.position = new Vector3(pos.x, pos.y + rise, pos.z);
            }
        }

        /// <summary>Lowest point of the visible dock meshes, in world space.</summary>
        private static float DockMeshBottom(Transform root)
        {
            Transform model = root.Find("SafeHarborModel");
            if (model == null)
            {
                return root.position.y;
            }

            float min = float.MaxValue;
            Renderer[] rends = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer r = rends[i];
                if (r == null)
                {
                    continue;
                }

                // Pilings are skipped so they do not anchor the placement ghost.
                bool piling = false;
                for (Transform t = r.transform; t != null && t != model; t = t.parent)
                {
                    if (t.name == "SafeHarborLegs")
                    {
                        piling = true;
                        break;
                    }
                }
                if (piling)
                {
                    continue;
                }

                min = Mathf.Min(min, r.bounds.min.y);
            }
            return min == float.MaxValue ? root.position.y : min;
        }

        /// <summary>
        /// Saves the tuning, with the docked ship's pose, just before the world saves.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Save")]
        [HarmonyPrefix]
        private static void SaveLinedUpShip()
        {
            if (string.IsNullOrEmpty(TuningPath))
            {
                return;
            }
            SaveTuning(0);
        }

        /// <summary>
        /// Target 0 (the large dock) records the docked ship's pose before writing, and any other
        /// target selects the large or skiff file by target == 1. A blank path writes nothing. The
        /// file is written as indented JSON, and a write failure is only logged.
        /// </summary>
        private static void SaveTuning(int target)
        {
            if (target == 0)
            {
                CaptureDockedShipPose();
            }

            string path = target == 1 ? SmallTuningPath : TuningPath;
            DockTuning tuning = target == 1 ? SmallTuning : Tuning;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                File.WriteAllText(path, JsonUtility.ToJson(tuning, true));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: could not save tuning file: " + e.Message);
            }
        }

        /// <summary>
        /// Placed docks and the registered prefabs both get the current tuning, so docks placed
        /// later match the ones already built. Docks that do not use the model get the blueprint
        /// tuning.
        /// </summary>
        private void ApplyTuningToAll()
        {
            for (int i = 0; i < Docks.Count; i++)
            {
                ShipDock dock = Docks[i];
                if (dock == null)
                {
                    continue;
                }
                if (dock.IsModel)
                {
                    dock.ApplyModelTuning();
                }
                else
                {
                    dock.ApplyBlueprintTuning();
                }
            }

            // The registered prefabs get the same retune so new placements match.
            for (int i = 0; i < m_variants.Count; i++)
            {
                DockVariant variant = m_variants[i];
                if (variant.Prefab == null)
                {
                    continue;
                }

                ShipDock prefabDock = variant.Prefab.GetComponent<ShipDock>();
                if (prefabDock == null)
                {
                    continue;
                }
                if (prefabDock.IsModel)
                {
                    prefabDock.ApplyModelTuning();
                }
                else
                {
                    prefabDock.ApplyBlueprintTuning();
                }
            }
        }

        /// <summary>State returned to the web tuner. Main thread only (JsonUtility needs it).</summary>
        private static string GetWebStateJson(int target)
        {
            // Any serialisation failure returns "{}" so the web tuner still receives valid JSON.
            try
            {
                return JsonUtility.ToJson(target == 1 ? SmallTuning : Tuning);
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>Web tuner edit: stash the JSON; it is applied on the next Unity Update.</summary>
        private static void QueueWebApply(int target, string json)
        {
            s_pendingApplyTarget = target;
            s_pendingApply = json;
        }

        private static void QueueWebSave(int target)
        {
            s_pendingSaveTarget = target;
            s_pendingSave = true;
        }

        /// <summary>
        /// Takes the queued JSON and clears the slot only if it still holds that same string, so a
        /// newer payload that arrived meanwhile stays queued for the next frame. The payload is
        /// merged into the existing tuning object; piece entries are reseeded when their count no
        /// longer matches, and every dock is retuned. Payloads for a target with neither a
        /// blueprint nor model tuning are dropped silently.
        /// </summary>
        private void ProcessWebQueue()
        {
            string apply = s_pendingApply;
            if (apply != null)
            {
                int target = s_pendingApplyTarget;
                System.Threading.Interlocked.CompareExchange(ref s_pendingApply, null, apply);

                DockBlueprint blueprint = target == 1 ? SmallBlueprint : Blueprint;
                DockTuning tuning = target == 1 ? SmallTuning : Tuning;
                Vector3 center = target == 1 ? SmallCenter : BlueprintCenter;
                try
                {
                    // With dock.glb the large dock is tuned through the model tuning, without blueprint pieces.
                    bool modelTune = (target == 0) && !string.IsNullOrEmpty(DockModelPath);
                    if (blueprint != null || modelTune)
                    {
                        JsonUtility.FromJsonOverwrite(apply, tuning);
                        if (blueprint != null && !modelTune)
                        {
                            EnsureTuningPieces(blueprint, tuning, center);
                        }
                        ApplyTuningToAll();
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Safe Harbor: bad tuner payload: " + e.Message);
                }
            }

            if (s_pendingSave)
            {
                // The flag is cleared before saving, so a save queued while this one runs is kept
                // for the next frame.
                s_pendingSave = false;
                SaveTuning(s_pendingSaveTarget);
            }
        }

        /// <summary>
        /// Returns the highest-scoring piece, keeping the first one on a tie. The -100000 penalty
        /// does not exclude a piece: when nothing scores better, a penalised piece is still
        /// returned, and null comes back only when no candidates were collected.
        /// </summary>
        private static GameObject FindBasePiecePrefab()
        {
            List<GameObject> candidates = CollectPiecePrefabs();

            GameObject best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                GameObject go = candidates[i];
                if (go == null)
                {
                    continue;
                }

                float score = ScorePiece(go);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = go;
                }
            }

            return best;
        }

        /// <summary>All pieces the game defines: live scene pieces plus Hammer recipes.</summary>
        private static List<GameObject> CollectPiecePrefabs()
        {
            List<GameObject> list = new List<GameObject>();
            HashSet<int> seen = new HashSet<int>();

            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            if (pieces != null)
            {
                foreach (Piece p in pieces)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    GameObject go = p.gameObject;
                    if (go == null || IsOwnPrefab(go.name))
                    {
                        continue;
                    }

                    if (seen.Add(go.GetInstanceID()))
                    {
                        list.Add(go);
                    }
                }
            }

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                    if (table == null || table.m_pieces == null)
                    {
                        continue;
                    }

                    foreach (GameObject pieceGo in table.m_pieces)
                    {
                        if (pieceGo == null || pieceGo.GetComponent<Piece>() == null)
                        {
                            continue;
                        }

                        if (IsOwnPrefab(pieceGo.name))
                        {
                            continue;
                        }

                        if (seen.Add(pieceGo.GetInstanceID()))
                        {
                            list.Add(pieceGo);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Cached after the first successful load. A failed load leaves it null, so the next call
        /// tries again.
        /// </summary>
        private static Sprite s_dockIcon;

        /// <summary>The dock icon, read from dock_icon.jpg next to the plugin.</summary>
        private static Sprite LoadDockIcon()
        {
            if (s_dockIcon != null)
            {
                return s_dockIcon;
            }

            string path = ResolveDockIconPath();
            if (string.IsNullOrEmpty(path))
            {
                Jotunn.Logger.LogWarning("Safe Harbor: dock_icon.jpg was not next to the plugin.");
                return null;
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    return null;
                }

                // Pixels whose red and blue rise well above green are made transparent,
                // with a soft edge.
                Color[] px = tex.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    float magenta = Mathf.Min(c.r, c.b) - c.g; // how far red and blue rise above green

                    if (magenta > 0.35f)
                    {
                        c.a = 0f;
                    }
                    else if (magenta > 0.08f)
                    {
                        c.a = Mathf.Clamp01(1f - (magenta - 0.08f) / 0.27f);
                    }
                    px[i] = c;
                }

                tex.SetPixels(px);
                tex.Apply();
                tex.filterMode = FilterMode.Bilinear;
                s_dockIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                return s_dockIcon;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Safe Harbor: could not load the dock icon: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same search as the model path: next to the plugin first, then a second fixed absolute
        /// path. Returns null when neither exists.
        /// </summary>
        private static string ResolveDockIconPath()
        {
            string modDir = "";
            try
            {
                if (s_instance != null)
                {
                    modDir = Path.GetDirectoryName(s_instance.Info.Location);
                }
            }
            catch
            {
            }

            string[] candidates =
            {
                Path.Combine(modDir ?? "", "dock_icon.jpg"),
                @"C:\Users\modder\Documents\MelvoVia\SafeHarbor\dock_icon.jpg"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (!string.IsNullOrEmpty(candidates[i]) && File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The comparison ignores case, so any prefab whose name starts with "SafeHarbor" counts as
        /// this plugin's own.
        /// </summary>
        private static bool IsOwnPrefab(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.StartsWith("SafeHarbor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects ships, movable or tall objects, stone and metal pieces, and pieces without
        /// meshes. The rest are scored by footprint area plus bonuses for wood floors. Example: a
        /// 2×0.2×2 "piece_woodfloor2x2" scores 4 + 12000 + 4000 + 200 = 16204.
        /// </summary>
        private static float ScorePiece(GameObject go)
        {
            string name = go.name.ToLowerInvariant();

            if (go.GetComponent<Ship>() != null)
            {
                return -100000.0f;
            }

            if (name.Contains("ship") || name.Contains("boat") || name.Contains("raft") ||
                name.Contains("karve") || name.Contains("cart") || name.Contains("wagon") ||
                name.Contains("portal") || name.Contains("armorstand") || name.Contains("throne") ||
                name.Contains("bed") || name.Contains("stair") || name.Contains("roof") ||
                name.Contains("wall") || name.Contains("door") || name.Contains("gate") ||
                name.Contains("window") || name.Contains("lantern") || name.Contains("torch") ||
                name.Contains("ladder"))
            {
                return -100000.0f;
            }

            if (name.Contains("grausten") || name.Contains("blackmarble") || name.Contains("marble") ||
                name.Contains("stone") || name.Contains("iron") || name.Contains("flametal") ||
                name.Contains("crystal") || name.Contains("metal"))
            {
                return -100000.0f;
            }

            Bounds b;
            if (!TryGetPieceFootprint(go, out b))
            {
                return -100000.0f;
            }

            // Both horizontal axes must be wide enough, and tall pieces are kept out.
            float minHorizontal = Mathf.Min(b.size.x, b.size.z);
            if (minHorizontal < 1.5f)
            {
                return -100000.0f;
            }

            if (b.size.y > Mathf.Max(1.2f, minHorizontal * 0.6f))
            {
                return -100000.0f;
            }

            float score = b.size.x * b.size.z;

            if (name.Contains("woodfloor") || name.Contains("wood_floor") || name.Contains("wood floor"))
            {
                score += 12000.0f;
            }
            else if (name.Contains("floor"))
            {
                score += 6000.0f;
            }
            else if (name.Contains("ground"))
            {
                score += 2000.0f;
            }
            else if (name.Contains("platform"))
            {
                score += 1000.0f;
            }

            if (name.Contains("wood"))
            {
                score += 4000.0f;
            }

            if (name.StartsWith("piece_"))
            {
                score += 200.0f;
            }

            return score;
        }

        /// <summary>
        /// Used only for the log line naming the base piece. It scores every candidate again and
        /// lists the highest ones with their rounded scores.
        /// </summary>
        private static string DescribeTopPieces(int count)
        {
            List<GameObject> list = CollectPiecePrefabs();

            List<KeyValuePair<string, float>> scored = new List<KeyValuePair<string, float>>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    scored.Add(new KeyValuePair<string, float>(list[i].name, ScorePiece(list[i])));
                }
            }

            scored.Sort(delegate(KeyValuePair<string, float> a, KeyValuePair<string, float> b)
            {
                return b.Value.CompareTo(a.Value);
            });

            string result = "";
            int n = Mathf.Min(count, scored.Count);
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    result += ", ";
                }
                result += scored[i].Key + "(" + Mathf.RoundToInt(scored[i].Value) + ")";
            }

            return result;
        }

        /// <summary>
        /// Harmony passes the two lists to this prefix by parameter name, and Update calls it with
        /// nulls to clean only the instance table. Null ZDOs are removed from the lists. When any
        /// view in the instance table is destroyed or has no ZDO, the table is rebuilt without
        /// them, keyed by each view's current ZDO. The first pass only counts, so nothing is
        /// allocated when the table is clean.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyPrefix]
        private static void ScrubBrokenInstances(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            RemoveNullZdos(currentNearObjects);
            RemoveNullZdos(currentDistantObjects);

            Dictionary<ZDO, ZNetView> instances = CurrentInstances();
            if (instances == null || instances.Count == 0)
            {
                return;
            }

            int broken = 0;
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                ZNetView v = kv.Value;
                if (v == null || v.GetZDO() == null)
                {
                    broken++;
                }
            }
            if (broken == 0)
            {
                return;
            }

            Dictionary<ZDO, ZNetView> cleaned = new Dictionary<ZDO, ZNetView>(instances.Count);
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                ZNetView v = kv.Value;
                if (v == null)
                {
                    continue;
                }
                ZDO zdo = v.GetZDO();
                if (zdo != null)
                {
                    cleaned[zdo] = v;
                }
            }

            // The field is not null here, because CurrentInstances fills it before it can return a
            // non-null table.
            s_instancesField.SetValue(ZNetScene.instance, cleaned);
            if (!s_loggedBrokenInstances)
            {
                s_loggedBrokenInstances = true;
                Jotunn.Logger.LogWarning("Safe Harbor: dropped " + broken + " broken networked object(s) so zone cleanup can continue.");
            }
        }

        /// <summary>
        /// Walks backwards so removing an entry does not skip the one after it.
        /// </summary>
        private static void RemoveNullZdos(List<ZDO> list)
        {
            if (list == null)
            {
                return;
            }
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == null)
                {
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reads ZNetScene's private instance table through reflection. Returns null when there is
        /// no scene or the field cannot be found.
        /// </summary>
        private static Dictionary<ZDO, ZNetView> CurrentInstances()
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            if (s_instancesField == null)
            {
                s_instancesField = typeof(ZNetScene).GetField("m_instances",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            }

            if (s_instancesField == null)
            {
                return null;
            }

            return s_instancesField.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPrefix]
        private static void PrepareDockSpawn(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null)
            {
                return;
            }

            if (prefab.name != DockPrefabName && prefab.name != SmallDockPrefabName)
            {
                return;
            }

            if (!prefab.activeSelf)
            {
                prefab.SetActive(true);
                ReleaseAccidentalViews(prefab);
            }

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view != null && !view.enabled)
            {
                view.enabled = true;
            }
        }

        /// <summary>
        /// Covers the root and every child, inactive ones included.
        /// </summary>
        private static void ReleaseAccidentalViews(GameObject prefab)
        {
            ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                ReleaseAccidentalView(views[i]);
            }
        }

        /// <summary>
        /// Detaches the view from its ZDO, removes the pair from the scene's instance table, and
        /// destroys the ZDO when this client owns it, so a prefab template does not leave a
        /// networked object in the world. A view without a ZDO only triggers the scrub.
        /// </summary>
        internal static void ReleaseAccidentalView(ZNetView view)
        {
            if (view == null || ZNetScene.instance == null)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                ScrubBrokenInstances(null, null);
                return;
            }

            Dictionary<ZDO, ZNetView> instances = CurrentInstances();
            if (instances != null)
            {
                instances.Remove(zdo);
            }

            view.ResetZDO();
            if (ZDOMan.instance != null && zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }

            ScrubBrokenInstances(null, null);
        }

        /// <summary>
        /// Keeps the root's own components. On child objects every ZNetView is released and then
        /// destroyed, and every ZSyncTransform is destroyed. DestroyImmediate is used so they are
        /// gone before the prefab is registered a few steps later.
        /// </summary>
        private static void StripNestedNetworkObjects(GameObject prefab)
        {
            Component[] comps = prefab.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component c = comps[i];
                if (c == null || c is Transform || c.gameObject == prefab)
                {
                    continue;
                }

                if (c is ZNetView view)
                {
                    ReleaseAccidentalView(view);
                    UnityEngine.Object.DestroyImmediate(view);
                }
                else if (c is ZSyncTransform)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        /// <summary>
        /// Merges every mesh's bounds into one box in the root's local space. Size uses each mesh's
        /// absolute world scale per axis and ignores rotation. Example: a 1×0.2×1 mesh scaled
        /// (2,1,2) counts as 2×0.2×2. Returns false when no mesh is found.
        /// </summary>
        private static bool TryGetPieceFootprint(GameObject go, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);

            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                if (f == null || f.sharedMesh == null)
                {
                    continue;
                }

                Bounds localBounds = f.sharedMesh.bounds;
                Transform t = f.transform;

                Vector3 worldCenter = t.TransformPoint(localBounds.center);
                Vector3 worldScale = t.lossyScale;
                Vector3 worldSize = new Vector3(
                    Mathf.Abs(worldScale.x) * localBounds.size.x,
                    Mathf.Abs(worldScale.y) * localBounds.size.y,
                    Mathf.Abs(worldScale.z) * localBounds.size.z);

                Vector3 localCenter = go.transform.InverseTransformPoint(worldCenter);
                Bounds b = new Bounds(localCenter, worldSize);

                if (!any)
                {
                    bounds = b;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(b);
                }
            }

            return any;
        }

        /// <summary>
        /// Tries Jotunn's exact lookup first, then case-insensitive scans of the scene prefabs, the
        /// ObjectDB items and every loaded Piece. Returns the first match or null.
        /// </summary>
        internal static GameObject FindVanillaPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }

            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return go;
                    }
                }
            }

            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    if (go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return go;
                    }
                }
            }

            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            if (pieces != null)
            {
                foreach (Piece p in pieces)
                {
                    if (p != null && string.Equals(p.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return p.gameObject;
                    }
                }
            }

            return null;
        }

        private static GameObject FindPieceInHammerTable()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return null;
            }

            GameObject fallback = null;

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null)
                {
                    continue;
                }

                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }

                PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null)
                {
                    continue;
                }

                foreach (GameObject pieceGo in table.m_pieces)
                {
                    if (pieceGo == null || pieceGo.GetComponent<Piece>() == null)
                    {
                        continue;
                    }

                    if (fallback == null)
                    {
                        fallback = pieceGo;
                    }

                    if (IsCandidateName(pieceGo.name))
                    {
                        return pieceGo;
                    }
                }
            }

            return fallback;
        }

        private static GameObject FindPieceViaResources()
        {
            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            if (pieces == null || pieces.Length == 0)
            {
                return null;
            }

            GameObject fallback = null;
            for (int i = 0; i < pieces.Length; i++)
            {
                Piece p = pieces[i];
                if (p == null)
                {
                    continue;
                }

                GameObject go = p.gameObject;
                if (fallback == null)
                {
                    fallback = go;
                }

                if (IsCandidateName(go.name))
                {
                    return go;
                }
            }

            return fallback;
        }

        private static bool IsCandidateName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string lower = name.ToLowerInvariant();
            foreach (string candidate in BasePieceCandidates)
            {
                if (lower == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A count of -1 means that source did not exist yet, while 0 means it existed but held
        /// nothing, which tells the two failures apart in the log.
        /// </summary>
        private static void LogDiagnostics()
        {
            int znetCount = ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null
                ? ZNetScene.instance.m_prefabs.Count : -1;

            int pieceCount = 0;
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go != null && go.GetComponent<Piece>() != null)
                    {
                        pieceCount++;
                    }
                }
            }

            int objectDbCount = ObjectDB.instance != null && ObjectDB.instance.m_items != null
                ? ObjectDB.instance.m_items.Count : -1;

            int resourcesPieceCount = 0;
            Piece[] rp = Resources.FindObjectsOfTypeAll<Piece>();
            if (rp != null)
            {
                resourcesPieceCount = rp.Length;
            }

            GameObject byExact = PrefabManager.Instance?.GetPrefab("piece_woodfloor2x2");
            Jotunn.Logger.LogWarning(
                "Safe Harbor: no base piece found. znet_prefabs=" + znetCount +
                " prefabs_with_Piece=" + pieceCount +
                " objectdb_items=" + objectDbCount +
                " Resources.Piece=" + resourcesPieceCount +
                " GetPrefab(piece_woodfloor2x2)=" + (byExact != null ? byExact.name : "null"));
        }

        /// <summary>
        /// Settings for one dock piece, taken from config when BuildVariants runs. Prefab is set
        /// once the clone is registered, and PieceAdded and TableRegistered track the two table
        /// stages so a retry resumes where it stopped.
        /// </summary>
        private class DockVariant
        {
            public string PrefabName;
            public string DisplayName;
            public string Description;
            public float DeckWidth;
            public float DeckLength;
            public int Berths;
            public float BerthSpacing;
            public bool Pilings;
            public float PilingLength;
            public float LampScale;
            public bool UseBlueprint;
            public bool UseModel;
            public bool Small;
            public int Wood;
            public int FineWood;
            public int Iron;
            public GameObject Prefab;
            public bool PieceAdded;
            public bool TableRegistered;
        }

        /// <summary>
        /// One row of the ship picker. Distance is the flat distance from DistanceToDock used for
        /// sorting and display.
        /// </summary>
        private class ShipChoice
        {
            public Ship Ship;
            public string Label;
            public float Distance;
        }

        /// <summary>
        /// One row of the rudder berth menu. DockIndex is the 1-based dock number shown to the
        /// player, and Open is read when the list is gathered, not when a row is clicked.
        /// </summary>
        private class BerthChoice
        {
            public ShipDock Dock;
            public int Berth;
            public int DockIndex;
            public float Distance;
            public bool Open;
        }
    }
}
