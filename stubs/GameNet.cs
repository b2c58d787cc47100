// Stand-in for the game's network and data layer (global namespace): a single-player session in one
// process, where this client is the server. Every networked object has a ZDO that holds its saved
// values and belongs to the id that created it; RPCs are called by name on the object's components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) ? (int)v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v) ? (float)v : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetHashCode();
    public static readonly int s_fuel = "fuel".GetHashCode();
    public static readonly int s_health = "health".GetHashCode();
    public static readonly int s_support = "support".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++) };
        zdo.SetOwner(owner);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public static class ZNet
{
    /// This client's id; it is also the server.
    public static long GetUID() => 1;
}

public class ZNetView : MonoBehaviour
{
    /// Set while the game makes objects that are not saved, such as the placement ghost.
    public static bool m_forceDisableInit;
    /// The peer whose RPC runs now: what it makes is its own (0: this client).
    private static long s_maker;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(s_maker != 0 ? s_maker : ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();
    public ZDO GetZDO() => m_zdo;

    /// The owner's copy takes the call; here every peer is in this process, so it runs at once.
    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(ZNet.GetUID(), method, parameters);

    /// An RPC that arrives from the peer with id sender: the method of that name on this object's
    /// components, called with the sender first, run by the object's owner.
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        foreach (MonoBehaviour c in GetComponents<MonoBehaviour>())
        {
            MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) continue;
            long was = s_maker;
            s_maker = m_zdo.GetOwner();
            try { m.Invoke(c, new object[] { sender }.Concat(parameters).ToArray()); }
            finally { s_maker = was; }
            return;
        }
    }

    /// The live objects of a kind: saved ones only, so no ghost or prefab.
    internal static IEnumerable<T> Valid<T>() where T : Component =>
        FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.GetComponent<ZNetView>()?.IsValid() == true);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name] = p;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject p) ? p : null;

    public GameObject FindInstance(ZDOID id) =>
        ZNetView.Valid<ZNetView>().FirstOrDefault(v => v.GetZDO().m_uid == id)?.gameObject;

    /// Takes a networked object out of the world, its ZDO with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class HitData { }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    /// What a dropped item turns into, by prefab name; null drops nothing.
    public Dictionary<string, GameObject> m_dropConversions = new Dictionary<string, GameObject>();

    private void Awake() => instance = this;

    public GameObject CheckDropConversion(HitData hitData, ItemDrop itemDrop, GameObject dropPrefab, ref int stack)
    {
        if (!m_dropConversions.TryGetValue(dropPrefab.name, out GameObject to)) return dropPrefab;
        if (to == null) stack = 0;
        return to;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    public void SetGlobalKey(string key) => m_globalKeys.Add(key.ToLowerInvariant());
    public void RemoveGlobalKey(string key) => m_globalKeys.Remove(key.ToLowerInvariant());
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key.ToLowerInvariant());
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public void AddWord(string key, string text) => m_translations[key] = text;

    /// "$piece_woodwall" becomes its word; a token without one shows its key in brackets.
    public string Localize(string text) =>
        text != null && text.StartsWith("$") ? m_translations.TryGetValue(text.Substring(1), out string t) ? t : "[" + text.Substring(1) + "]" : text;
}
