// The game's part: installs the plugin under the game root, loads it as BepInEx does, loads the
// world, runs frames and carries out typed commands. Plugin objects are read through `dynamic`,
// since each load of the plugin has its own copy of its types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SafeHarborHost
{
    /// <summary>
    /// Installs the plugin files under the game root, then loads the plugin DLL into a fresh
    /// AssemblyLoadContext on every Start, giving it a new module id after the first load, and adds
    /// each type marked BepInPlugin to a manager object through Chainloader before it builds the
    /// world and runs one frame. Start calls Stop itself, so engine, Jotunn and Harmony state is
    /// cleared before each load. Execute splits a command line on whitespace and drives the world,
    /// usually with one 1/60 s frame per command, and prints errors instead of throwing them. State
    /// reads the plugin's components by type name and through dynamic, and writes them out as a
    /// text report. m_player is set by Start, and most commands and State need it.
    /// </summary>
    public class GameHost
    {
        /// <summary>
        /// Each simulated frame advances this much time. For example, wait 0.5 becomes
        /// RoundToInt(0.5 / (1/60)) = 30 frames.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        /// <summary>
        /// Only the DLL is refreshed when it is newer. The other files are copied only on the first
        /// install. Source files that do not exist are skipped.
        /// </summary>
        private static readonly string[] PluginFiles = { "SafeHarbor.dll", "dock.glb", "dock_icon.jpg" };
        /// <summary>
        /// Counts Start calls across every host in the process. It names each load context and
        /// decides when the module id is renewed, which is from the second load on.
        /// </summary>
        private static int s_loads;

        /// <summary>
        /// Start sets this and Stop clears it. Before Start, commands that use it throw
        /// NullReferenceException, which Execute prints as a bad command.
        /// </summary>
        private Player m_player;

        public GameHost(string gameRoot)
        {
            GameRoot = Path.GetFullPath(gameRoot);
            PluginDir = Path.Combine(GameRoot, "BepInEx", "plugins", "SafeHarbor");
            Install();
        }

        public string GameRoot { get; }

        /// <summary>The plugin's assembly as this game loaded it.</summary>
        public Assembly Plugin { get; private set; }
        public string PluginDir { get; }
        public string ConfigDir => Path.Combine(GameRoot, "BepInEx", "config");

        // The first time, the plugin's files are copied in, as a user installs them; a newer
        // SafeHarbor.dll replaces an older one.
        private void Install()
        {
            // This has to be read before CreateDirectory, because after that call the folder
            // always exists.
            bool first = !Directory.Exists(PluginDir);
            Directory.CreateDirectory(PluginDir);
            Directory.CreateDirectory(ConfigDir);
            foreach (string file in PluginFiles)
            {
                string from = Path.Combine(AppContext.BaseDirectory, file);
                string to = Path.Combine(PluginDir, file);
                // For the DLL, the file counts as newer when the target is missing or the source
                // was written later in UTC. For other files it is always false, so they are copied
                // only on the first install.
                bool newer = file.EndsWith(".dll") && (!File.Exists(to) || File.GetLastWriteTimeUtc(from) > File.GetLastWriteTimeUtc(to));
                if (File.Exists(from) && (first || newer)) File.Copy(from, to, true);
            }
        }

        /// <summary>Loads the plugin as at game start, then the world, then runs one frame.</summary>
        public void Start()
        {
            // Clears the previous game first, so its patches and objects do not stay alongside the
            // new load.
            Stop();
            // This is set before the plugin component is created, because the plugin's constructor
            // builds its config path from Paths.
            Paths.GameRootPath = GameRoot;

            var manager = new GameObject("BepInEx_Manager");
            string dll = Path.Combine(PluginDir, "SafeHarbor.dll");
            // The bytes are read into memory so the module id can be changed in the image before
            // it is loaded.
            byte[] image = File.ReadAllBytes(dll);
            // Pre-increment means the first Start sees 1 and loads the image unchanged. Every
            // later Start rewrites the id.
            if (++s_loads > 1) RenewModuleId(image);
            // Each Start gets its own named context (SafeHarbor1, SafeHarbor2, and so on), so each
            // game gets its own copy of the plugin's types.
            Plugin = new AssemblyLoadContext("SafeHarbor" + s_loads).LoadFromStream(new MemoryStream(image));
            // Only types carrying BepInPlugin become components. A type that fails to load makes
            // GetTypes throw, and the exception leaves Start.
            foreach (Type type in Plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                Chainloader.LoadPlugin(manager, type, dll);
            }

            // The world is built after the plugin components are added. The world-loaded event and
            // the first frame come after the world exists.
            m_player = World.Load();
            Jotunn.Main.RaiseWorldLoaded();
            EngineLoop.RunFrame(FrameTime, null);
        }

        // Harmony finds a patch method again by its module's id, so a second game in one process
        // loads the plugin under a new id; else an earlier load's copy of a patch could be taken.
        private static void RenewModuleId(byte[] image)
        {
            Guid mvid;
            using (var pe = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                // Reads the module's id from the metadata's GUID heap.
                mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid);
            }
            // ToByteArray gives the same 16-byte layout that the metadata GUID heap stores, so a
            // byte search finds the stored id.
            byte[] old = mvid.ToByteArray(), renewed = Guid.NewGuid().ToByteArray();
            // Each pass searches from the start again and overwrites one match with the single new
            // id. The loop stops once no copy of the old bytes is left.
            for (int at = image.AsSpan().IndexOf(old); at >= 0; at = image.AsSpan().IndexOf(old))
            {
                renewed.CopyTo(image, at);
            }
        }

        /// <summary>Ends the game: every object goes (the plugin's OnDestroy with it) and its patches.</summary>
        public void Stop()
        {
            EngineLoop.Reset();
            Jotunn.Main.Reset();
            // UnpatchAll with no id removes every Harmony patch in the process, not just those
            // made under this instance's id.
            new Harmony("SafeHarborHost").UnpatchAll();
            // Static state shared by every game in the process is reset, so the next Start begins
            // from these values.
            ZNetView.m_forceDisableInit = false;
            Player.m_localPlayer = null;
            m_player = null;
        }

        /// <summary>Carries out one command line; false once the command is quit.</summary>
        public bool Execute(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped. For
            // example, "  wait   2 " becomes ["wait", "2"]. A null line counts as blank and is
            // ignored.
            string[] args = (line ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) return true;
            // The catch below reports missing arguments, numbers that do not parse, unknown
            // prefabs and a player that does not exist yet. The command loop then carries on.
            try
            {
                switch (args[0])
                {
                    case "quit":
                        Stop();
                        return false;
                    case "wait":
                        // At least one frame always runs: wait 0 runs 1 frame, and wait 1 runs 60.
                        for (int i = Mathf.Max(1, Mathf.RoundToInt(Number(args[1]) / FrameTime)); i > 0; i--) Frame();
                        break;
                    case "screen":
                        Console.WriteLine(string.Join(Environment.NewLine, GUI.LastScreen.Select(l => "  " + l)));
                        break;
                    case "state":
                        Console.Write(State());
                        break;
                    case "build":
                    case "ship":
                        // build and ship take the same arguments: a prefab name, then x y z, then
                        // an optional yaw.
                        Place(args);
                        Frame();
                        break;
                    case "ghost":
                        // With a prefab name and a position, the player holds a placement ghost.
                        // With no arguments, the ghost is dropped.
                        if (args.Length > 1) m_player.HoldGhost(Prefab(args[1]), Vector(args, 2));
                        else m_player.DropGhost();
                        Frame();
                        break;
                    case "helm":
                        // Picks the ship closest to the player. When no ship is loaded, Nearest
                        // gives null.
                        Ship ship = Nearest(Ship.Instances.OfType<Ship>(), s => s.transform.position);
                        if (ship == null) Console.WriteLine("No ship is loaded.");
                        else ship.m_shipControlls.Interact(m_player, false, false);
                        Frame();
                        break;
                    case "leave":
                        m_player.AttachStop();
                        Frame();
                        break;
                    case "key":
                        // Parts are joined with '+' and matched to KeyCode names without regard to
                        // case. For example, "key LeftControl+E" runs one frame with both keys
                        // down. An unknown name throws and is reported.
                        EngineLoop.RunFrame(FrameTime, args[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)));
                        break;
                    case "use":
                        Use();
                        Frame();
                        break;
                    case "click":
                        // The words are rejoined with single spaces, so labels of several words
                        // match. After the frame, LastAnswered tells whether anything took the
                        // click.
                        GUI.QueueClick(string.Join(" ", args.Skip(1)));
                        Frame();
                        if (!GUI.LastAnswered) Console.WriteLine("Nothing on screen matches '" + string.Join(" ", args.Skip(1)) + "'.");
                        break;
                    case "slide":
                        // The first argument is a slider index as an integer; the second is the
                        // value as an invariant-culture float.
                        GUI.QueueSlider(int.Parse(args[1], CultureInfo.InvariantCulture), Number(args[2]));
                        Frame();
                        if (!GUI.LastAnswered) Console.WriteLine("There is no slider " + args[1] + " on screen.");
                        break;
                    case "save":
                        ZNet.instance.Save();
                        Frame();
                        break;
                    case "reload":
                        // Unloads the scene's networked objects and flushes pending destroys
                        // before the next frame runs.
                        ZNetScene.instance.UnloadAll();
                        EngineLoop.DestroyPending();
                        Frame();
                        break;
                    default:
                        Console.WriteLine("Unknown command '" + args[0] + "'. Commands: build, ship, ghost, helm, leave, key, use, click, slide, wait, screen, state, save, reload, quit.");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Bad command '" + line + "': " + e.Message);
            }
            // Also returns true after an error, so only quit ends the command loop.
            return true;
        }

        private static void Frame() => EngineLoop.RunFrame(FrameTime, null);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 Vector(string[] args, int from) => new Vector3(Number(args[from]), Number(args[from + 1]), Number(args[from + 2]));

        private static GameObject Prefab(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) throw new ArgumentException("no prefab named " + name);
            return prefab;
        }

        // A placed piece gets a fresh ZDO from its ZNetView, as the Hammer's placement does.
        private static void Place(string[] args)
        {
            // The yaw is the optional sixth word (index 5); without it the piece faces yaw 0.
            float yaw = args.Length > 5 ? Number(args[5]) : 0f;
            GameObject go = Object.Instantiate(Prefab(args[1]), Vector(args, 2), Quaternion.Euler(0f, yaw, 0f));
            Console.WriteLine("Placed " + go.name + " at " + go.transform.position + ".");
        }

        /// <summary>
        /// Orders by distance to the player and gives null for an empty sequence. m_player has to
        /// be set.
        /// </summary>
        private T Nearest<T>(IEnumerable<T> items, Func<T, Vector3> position) where T : class =>
            items.OrderBy(i => Vector3.Distance(position(i), m_player.transform.position)).FirstOrDefault();

        /// <summary>
        /// Matched by type name because the plugin's types belong to its own load context.
        /// FindObjectsOfTypeAll also returns inactive objects and prefabs, and the
        /// activeInHierarchy check drops those.
        /// </summary>
        private static IEnumerable<Component> Docks() =>
            Resources.FindObjectsOfTypeAll<Component>().Where(c => c.GetType().Name == "ShipDock" && c.gameObject.activeInHierarchy);

        // E on the nearest dock: its lever when it has one, else the first thing there to use.
        private void Use()
        {
            Component dock = Nearest(Docks(), d => d.transform.position);
            Component target = dock?.GetComponentsInChildren<Component>(true).FirstOrDefault(c => c.GetType().Name == "DockMechanism")
                ?? dock?.GetComponentsInChildren<Interactable>(true).OfType<Component>().FirstOrDefault();
            if (target == null)
            {
                Console.WriteLine("There is nothing to use here.");
                return;
            }
            // The casts require the chosen component to implement Hoverable and Interactable. The
            // hover text is printed before Interact, so it shows the state before the use.
            Console.WriteLine(((Hoverable)target).GetHoverName() + ": " + ((Hoverable)target).GetHoverText());
            ((Interactable)target).Interact(m_player, false, false);
        }

        /// <summary>
        /// Reads a public static Color field of the lamp's own class by reflection.
        /// </summary>
        private static Color LampColour(object lamp, string name) => (Color)lamp.GetType().GetField(name).GetValue(null);

        /// <summary>
        /// Two decimals in invariant culture. Small negatives such as -0.001 format as "-0.00" and
        /// are printed as "0.00".
        /// </summary>
        private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture).Replace("-0.00", "0.00");
        private static string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        /// <summary>
        /// Dock, handler and lamp members are read through dynamic at run time. A member the plugin
        /// lacks throws RuntimeBinderException, which Execute reports when State runs from a
        /// command.
        /// </summary>
        public string State()
        {
            var sb = new StringBuilder();
            foreach (dynamic dock in Docks())
            {
                Transform t = dock.transform;
                // IsModel is checked first, so a dock that is both model and blueprint reports as
                // model.
                string kind = dock.IsModel ? "model" : dock.IsBlueprint ? "blueprint" : "built-in";
                ZNetView view = t.GetComponent<ZNetView>();
                sb.AppendLine("dock " + t.name + " at " + V(t.position) + " yaw " + F(t.eulerAngles.y) + " kind " + kind
                    + " zdo " + (view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : "none"));
                Transform deck = t.Find("SafeHarborDeck");
                if (deck != null)
                {
                    Bounds b = deck.GetComponent<Renderer>().bounds;
                    sb.AppendLine("  deck " + F(b.size.x) + " x " + F(b.size.z) + " material " + deck.GetComponent<Renderer>().sharedMaterial.name);
                }
                // Counts pilings among all descendants, inactive ones included.
                int pilings = t.GetComponentsInChildren<Transform>(true).Count(c => c.name.StartsWith("SafeHarborPiling"));
                sb.AppendLine("  deck length " + F(dock.DeckLength) + ", pilings " + pilings);
                Transform model = t.Find("SafeHarborModel");
                if (model != null)
                {
                    sb.AppendLine("  model at " + V(model.localPosition) + " scale " + F(model.localScale.x) + " yaw " + F(model.localEulerAngles.y));
                    foreach (string part in new[] { "tripo_part_139", "tripo_part_13" })
                    {
                        Transform p = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == part);
                        if (p != null) sb.AppendLine("  " + part + " rotation " + V(p.localEulerAngles));
                    }
                }
                // Only direct children of the dock whose names start with SH_BP_ are listed.
                foreach (Transform piece in t.GetComponentsInChildren<Transform>(true).Where(c => c.parent == t && c.name.StartsWith("SH_BP_")))
                {
                    sb.AppendLine("  piece " + piece.name + " at " + V(piece.localPosition) + " rotation " + V(piece.localEulerAngles) + " scale " + V(piece.localScale));
                }
                // The number of berths, their world positions and their occupancy all come from
                // the plugin's dock.
                for (int i = 0; i < dock.Capacity; i++)
                {
                    sb.AppendLine("  berth " + i + " at " + V(dock.BerthWorldPosition(i)) + " ship " + (dock.IsBerthOccupied(i) ? dock.GetDockedShip(i).ToString() : "none"));
                }
                foreach (dynamic lamp in t.GetComponentsInChildren<Component>(true).Where(c => c.GetType().Name == "BerthLamp"))
                {
                    Light light = ((Component)lamp).GetComponentInChildren<Light>(true);
                    // Compared by exact Color equality with the lamp class's OpenColor and
                    // ClosedColor. Any other colour is printed raw.
                    string colour = light == null ? "unlit" : light.color == LampColour(lamp, "OpenColor") ? "green" : light.color == LampColour(lamp, "ClosedColor") ? "red" : light.color.ToString();
                    sb.AppendLine("  lamp berth " + lamp.Berth + " at " + V(((Component)lamp).transform.position) + " base " + V(lamp.BaseLocalPosition) + " " + colour);
                }
            }
            foreach (Ship ship in Ship.Instances.OfType<Ship>())
            {
                Rigidbody body = ship.GetComponent<Rigidbody>();
                dynamic handler = ship.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == "ShipDockHandler");
                // Checks run in order: docked, then docking, then busy (reported as undocking),
                // then idle.
                string phase = handler == null ? "none" : handler.IsDocked ? "docked" : handler.IsDocking ? "docking" : handler.IsBusy ? "undocking" : "idle";
                ZNetView view = ship.GetComponent<ZNetView>();
                sb.AppendLine("ship " + ship.name + " at " + V(ship.transform.position) + " rotation " + V(ship.transform.eulerAngles)
                    + " velocity " + V(body.linearVelocity) + " constraints " + body.constraints + " gravity " + body.useGravity.ToString().ToLowerInvariant()
                    + " handler " + phase + " zdo " + (view.IsValid() ? view.GetZDO().m_uid + " " + view.GetZDO().Describe() : "none"));
            }
            // The first ship whose helm has a valid user counts as steered. That takes precedence
            // over a plain attached state.
            Ship steered = Ship.Instances.OfType<Ship>().FirstOrDefault(s => s.m_shipControlls.HaveValidUser());
            sb.AppendLine("player at " + V(m_player.transform.position) + (steered != null ? " steering " + steered.name : m_player.IsAttached() ? " attached" : "")
                + (m_player.GetPlacementGhost() != null ? " ghost at " + V(m_player.GetPlacementGhost().transform.position) : ""));
            sb.AppendLine("hammer " + string.Join(", ", m_player.GetAvailablePieces().Select(p => p.name)));
            // The conditional access gives no open container when InventoryGui has no instance.
            Container open = InventoryGui.instance?.CurrentContainer;
            sb.AppendLine("container " + (open != null ? open.m_name + " on " + open.transform.root.name : "none"));
            return sb.ToString();
        }
    }
}
