// Stand-in for the game's networking, single-player: this client owns every ZDO. ZDOs hold a
// pose, a prefab hash and named values; ZNetScene keeps one instance per ZDO, creating what is
// missing and unloading what is no longer listed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, ZDOID> m_zdoids = new Dictionary<string, ZDOID>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    public ZDOID m_uid;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int v) ? v : defaultValue;
    public void Set(string name, int value) => m_ints[name] = value;
    public void RemoveInt(string name) => m_ints.Remove(name);
    public ZDOID GetZDOID(string name) => m_zdoids.TryGetValue(name, out ZDOID v) ? v : ZDOID.None;
    public void Set(string name, ZDOID value) => m_zdoids[name] = value;
    public void RemoveZDOID(string name) => m_zdoids.Remove(name);

    public string Describe() =>
        string.Join(" ", m_zdoids.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)
            .Concat(m_ints.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)));
}

public class ZDOMan
{
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public static ZDOMan instance { get; private set; }

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextId) };
        zdo.SetOwner(s_sessionID);
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Removes and invalidates the ZDO at once, without the game's ownership check or the destroy
    /// message sent to other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objects.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    internal List<ZDO> AllZDOs() => m_objects.Values.ToList();
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;

    /// <summary>While set, a new view takes no ZDO (a placement ghost).</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.StableHash(GetPrefabName()));
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public string GetPrefabName()
    {
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? n.Substring(0, clone).Trim() : n;
    }

    public void Register<T>(string name, Action<long, T> function) => m_functions[name] = function;

    /// <summary>Runs the handler here, the only peer, with this session as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate function)) return;
        function.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[StableHash(prefab.name)] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A hash of the name that is the same in every run.</summary>
    public static int StableHash(string text)
    {
        // This hash is not the game's GetStableHashCode, so a hash taken from the game's own
        // prefab names will not match prefabs here.
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[StableHash(prefab.name)] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(StableHash(name));
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    // Everything is near in this one-zone world.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        List<ZDO> near = ZDOMan.instance.AllZDOs();
        foreach (ZDO zdo in near)
        {
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
        }
        RemoveObjects(near, new List<ZDO>());
    }

    /// <summary>Unloads every instance, keeping the ZDOs, so the next frames load them again.</summary>
    public void UnloadAll() => RemoveObjects(new List<ZDO>(), new List<ZDO>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDOID>(currentNearObjects.Concat(currentDistantObjects).Select(z => z.m_uid));
        var gone = new List<ZNetView>();
        foreach (ZNetView view in m_instances.Values)
        {
            if (!keep.Contains(view.GetZDO().m_uid)) gone.Add(view);
        }
        foreach (ZNetView view in gone)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            Destroy(view.gameObject);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;

    /// <summary>The world save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        // Prints the game's log line only; no world data is written.
        Console.WriteLine("[Info   :      Game] World saved.");
    }
}

public class ZSyncTransform : MonoBehaviour
{
    private void LateUpdate() => SyncNow();

    /// <summary>Writes the object's pose to its ZDO when this client owns it.</summary>
    public void SyncNow()
    {
        // Only position and rotation are written; the game's ZSyncTransform can also sync velocity
        // and scale.
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        view.GetZDO().SetPosition(transform.position);
        view.GetZDO().SetRotation(transform.rotation);
    }
}
