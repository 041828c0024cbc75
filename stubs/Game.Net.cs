// Stand-in for the game's network layer (global namespace): ZDOs holding values by key, views
// that own them on this one peer, RPCs run locally, the scene of prefabs and instances, and the
// network clock. There is no server: this peer owns every ZDO it makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface IMonoUpdater
{
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userId, uint id)
    {
        UserID = userId;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_escape = "escape".GetStableHashCode();
    public static readonly int s_hooked = "hooked".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        Owner = owner;
    }

    public ZDOID m_uid;

    /// <summary>The peer that owns this ZDO.</summary>
    public long Owner { get; set; }

    public bool IsOwner() => Owner == ZNet.LocalId;

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    private T Get<T>(int key, T fallback) => _values.TryGetValue(key, out var v) && v is T t ? t : fallback;

    public void Set(int key, float value) => _values[key] = value;
    public void Set(int key, int value) => _values[key] = value;
    public void Set(int key, long value) => _values[key] = value;
    public void Set(int key, bool value) => _values[key] = value;
    public void Set(int key, Vector3 value) => _values[key] = value;
    /// <summary>
    /// The whole ZDOID is stored under the first hash of the pair only, and the second hash is
    /// ignored. Reading either half as a long under its own key therefore gives the fallback,
    /// whereas the game's ZDO keeps the user id and the id as two longs under the two hashes.
    /// </summary>
    public void Set(KeyValuePair<int, int> key, ZDOID id) => _values[key.Key] = id;
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public float GetFloat(int key, float fallback = 0f) => Get(key, fallback);
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0L) => Get(key, fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public Vector3 GetVec3(int key, Vector3 fallback) => Get(key, fallback);
    public ZDOID GetZDOID(KeyValuePair<int, int> key) => Get(key.Key, ZDOID.None);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
}

public class ZNet : MonoBehaviour
{
    /// <summary>This peer's id; it owns what it makes.</summary>
    public const long LocalId = 1;
    private static readonly DateTime Start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public static ZNet instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The network clock, running with the game's time.</summary>
    public DateTime GetTime() => Start.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    private static uint _nextId;
    private Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    internal override void Copied() => _rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(ZNet.LocalId, ++_nextId), ZNet.LocalId);
        ZNetScene.instance?.AddInstance(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo.m_uid);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> handler) => _rpcs[name] = handler;
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => _rpcs[name] = handler;

    /// <summary>Runs the RPC here, as its only peer, with this peer as the sender.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (_rpcs.TryGetValue(method, out var handler)) handler.DynamicInvoke(new object[] { ZNet.LocalId }.Concat(parameters).ToArray());
    }

    /// <summary>Destroys the object on every peer.</summary>
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();

    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddInstance(ZDOID id, ZNetView view) => _instances[id] = view;
    internal void RemoveInstance(ZDOID id) => _instances.Remove(id);

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public GameObject FindInstance(ZDOID id) => _instances.TryGetValue(id, out var view) && view != null ? view.gameObject : null;

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}
