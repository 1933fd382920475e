// Stand-in for the game's characters: the local player with known pieces, attaching to a
// ship's helm, teleporting and a placement ghost. There is no movement or animation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    [SerializeField] private LayerMask m_interactMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "item", "vehicle", "character");
    private GameObject m_placementGhost;
    private Vector3 m_placementPoint;
    private long m_playerID;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private Transform m_attachPoint;

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public List<Piece> GetAvailablePieces() => m_availablePieces;

    private void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    // The Hammer's pieces that this player knows.
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        PieceTable table = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (table == null) return;
        foreach (GameObject go in table.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && IsRecipeKnown(piece.m_name)) m_availablePieces.Add(piece);
        }
    }

    private void Update()
    {
        if (m_placementGhost != null) UpdatePlacementGhost(false);
    }

    /// <summary>Holds a ghost of the prefab at the point; it has no ZDO.</summary>
    public void HoldGhost(GameObject prefab, Vector3 point)
    {
        DropGhost();
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(prefab, point, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
        m_placementPoint = point;
        UpdatePlacementGhost(false);
    }

    public void DropGhost()
    {
        if (m_placementGhost != null) DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
    }

    public GameObject GetPlacementGhost() => m_placementGhost;

    /// <summary>
    /// Only puts the ghost back on the point given to HoldGhost; the game aims the ghost from the
    /// player's view each frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost != null) m_placementGhost.transform.position = m_placementPoint;
    }

    /// <summary>
    /// Moves the player at once and returns true, ignoring distantTeleport, whereas the game starts
    /// a teleport that completes later.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        AttachStop();
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    /// <summary>The ship whose hull box, raised 2 m, holds the player.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.Instances.OfType<Ship>())
        {
            foreach (Collider c in ship.GetComponents<Collider>())
            {
                Bounds b = c.bounds;
                b.max += Vector3.up * 2f;
                if (c.enabled && b.Contains(transform.position)) return ship;
            }
        }
        return null;
    }

    /// <summary>
    /// Snaps the player to the point once and ignores the other arguments; the game keeps the
    /// player on it each frame.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attachPoint = attachPoint;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attachPoint != null;
    public Transform GetAttachPoint() => m_attachPoint;
}
