// Stand-in for the game's ships and sea: Ship.Instances, the helm (ShipControlls) that a player
// takes over an RPC, and one flat sea whose surface is at y = 30. There is no buoyancy or sailing.
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater
{
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public ShipControlls m_shipControlls;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
}

public class ShipControlls : MonoBehaviour, Interactable
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    private ZNetView m_nview;
    private long m_userID;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null) m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    // The helm is granted when free or already this player's; the player then sits at it.
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (HaveValidUser() && m_userID != playerID) return;
        m_userID = playerID;
        Player player = Player.m_localPlayer;
        if (player != null && player.GetPlayerID() == playerID)
        {
            player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        }
    }

    public bool HaveValidUser()
    {
        Player player = Player.m_localPlayer;
        return m_userID != 0L && player != null && player.GetPlayerID() == m_userID && player.GetAttachPoint() == m_attachPoint;
    }

    public long GetUser() => m_userID;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class WaterVolume : MonoBehaviour
{
    internal static WaterVolume s_sea;
    public float m_surfaceLevel = 30f;

    private void Awake() => s_sea = this;

    private void OnDestroy()
    {
        if (s_sea == this) s_sea = null;
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>The surface height of the water at the point, and the volume found there.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = WaterVolume.s_sea;
        return previousAndOut != null ? previousAndOut.m_surfaceLevel : -10000f;
    }
}
