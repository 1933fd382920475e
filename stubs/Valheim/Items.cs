// Stand-in for the game's items, pieces and inventories: ObjectDB, ItemDrop data, Piece with its
// costs, PieceTable, WearNTear, HitData, Container/Inventory, InventoryGui, MessageHud and ZInput.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public UsageTagFlags m_usage;
    public bool m_waterPiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
        public DamageModifier m_nonPlayer;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood
    }

    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_supports = true;
    public bool m_burnable = true;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    private float m_healthNow = -1f;

    public float GetHealth() => m_healthNow < 0f ? m_health : m_healthNow;

    /// <summary>Back to full health; false when there was nothing to repair.</summary>
    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_healthNow = m_health;
        return true;
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    /// <summary>
    /// Gives null until Load runs, unlike the game, where a container makes its inventory on Awake;
    /// Load here reads nothing and leaves the inventory empty.
    /// </summary>
    public Inventory GetInventory() => m_inventory;

    // Reads the contents; the inventory exists from then on.
    private void Load() => m_inventory = new Inventory(m_width, m_height);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private float m_autoCloseDistance = 4f;
    private Container m_currentContainer;

    public Container CurrentContainer => m_currentContainer;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Only records the container; no window opens, unlike the game's InventoryGui.Show.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) => m_currentContainer = container;

    private void Update()
    {
        if (m_currentContainer != null) UpdateContainer(Player.m_localPlayer);
    }

    // Closes the open container once the player is farther from it than the auto-close distance,
    // or once it is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || player == null) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            m_currentContainer = null;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showInCenter, bool keepLast)
    {
        // Writes the text to the console instead of showing it on screen; the other arguments are
        // ignored.
        Console.WriteLine("[Message] " + text);
    }
}

public class ZInput
{
    public static ZInput instance = new ZInput();

    /// <summary>
    /// Gives E for Use and the name itself for any other action, rather than the key bound in the
    /// player's settings.
    /// </summary>
    public string GetBoundKeyString(string name, bool emptyNoBinding = false) => name == "Use" ? "E" : name;
}
