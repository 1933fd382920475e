// Stand-in for Jotunn: its logger, the piece config and custom piece, the prefab and piece
// managers with their events (raised by the host once the world has loaded), and a type in each
// namespace that the plugin imports.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Raises the world-loaded events in the order Jotunn does.</summary>
        public static void RaiseWorldLoaded()
        {
            Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
            Managers.PrefabManager.RaisePrefabsRegistered();
            Managers.PieceManager.RaisePiecesRegistered();
        }

        /// <summary>Forgets the last game's registrations.</summary>
        public static void Reset()
        {
            Managers.PrefabManager.s_instance = null;
            Managers.PieceManager.s_instance = null;
        }
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => s_log.LogInfo(data);
        public static void LogWarning(object data) => s_log.LogWarning(data);
        public static void LogError(object data) => s_log.LogError(data);
    }
}

namespace Jotunn.Utils
{
    /// <summary>The plugin imports this namespace without using it; this type keeps it present.</summary>
    public static class PathHelper
    {
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public bool Enabled = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece piece = piecePrefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = pieceConfig.Name;
                piece.m_description = pieceConfig.Description;
                piece.m_enabled = pieceConfig.Enabled;
            }
        }

        public GameObject PiecePrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        internal static PrefabManager s_instance;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        internal static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        /// <summary>
        /// The copy lives under an inactive holder, so none of its Awake or OnEnable runs: it stays
        /// a template.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) return null;
            if (m_container == null)
            {
                m_container = new GameObject("JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(baseObject, m_container.transform, false);
            copy.name = name;
            m_prefabs[name] = copy;
            return copy;
        }

        public void AddPrefab(GameObject prefab)
        {
            m_prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            return ZNetScene.instance?.GetPrefab(name);
        }
    }

    public class PieceManager
    {
        internal static PieceManager s_instance;
        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        public static event Action OnPiecesRegistered;

        internal static void RaisePiecesRegistered() => OnPiecesRegistered?.Invoke();

        /// <summary>False when a piece of that prefab name was already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || m_pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            m_pieces[customPiece.PiecePrefab.name] = customPiece;
            return true;
        }

        /// <summary>Puts the prefab in the table of the tool item of that name.</summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) throw new ArgumentException("Prefab " + prefab.name + " has no Piece");
            PieceTable table = FindTable(pieceTable);
            if (table == null) throw new InvalidOperationException("Could not find piece table " + pieceTable);
            if (!string.IsNullOrEmpty(category)) piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }

        private static PieceTable FindTable(string name)
        {
            GameObject item = ObjectDB.instance?.GetItemPrefab(name);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared?.m_buildPieces;
        }

        /// <summary>A vanilla name gives its own category; each new name gets the next free one.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && vanilla < Piece.PieceCategory.Max) return vanilla;
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = Piece.PieceCategory.Max + m_categories.Count;
                m_categories[name] = category;
            }
            return category;
        }

        // Rebuilds each tool's list of category tabs from the pieces in its table.
        private void RefreshCategories()
        {
            foreach (GameObject item in ObjectDB.instance?.m_items ?? new List<GameObject>())
            {
                PieceTable table = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null) continue;
                table.m_categories = table.m_pieces.Where(p => p != null && p.GetComponent<Piece>() != null)
                    .Select(p => p.GetComponent<Piece>().m_category).Distinct().OrderBy(c => c).ToList();
            }
        }
    }
}
