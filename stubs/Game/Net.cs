// Stand-in for the game's network layer: object data (ZDO), packages, views and RPCs. There is one
// local peer: it owns every object it makes, and RPCs to it are handled at once; others reach nobody.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Values on a ZDO are keyed by the string hashes computed here, and ZDOVars holds the ones the
/// game reads. ZNetScene.CreateObject parks a ZDO in ZNetView.s_initZDO just before Instantiate,
/// and the view's Awake, which runs inside that call, takes it and enters the view in
/// ZNetScene.m_instances. A view made any other way gets a fresh ZDO owned by the local peer.
/// ZRoutedRpc finds an object's handlers through that map, so once ZNetScene.Destroy has run, RPCs
/// to the object find nothing, though its GameObject lingers until the frame ends.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return unchecked((int)h);
    }
}

public static class ZDOVars
{
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>An object's shared data: typed values by hash (or by name), its id, prefab and owner.</summary>
public class ZDO
{
    private static uint s_next;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public ZDOID m_uid;
    public int m_prefab;
    private long _owner;

    public ZDO(int prefab)
    {
        m_uid = new ZDOID(ZNet.GetUID(), ++s_next);
        m_prefab = prefab;
        _owner = ZNet.GetUID();
    }

    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;
    public bool IsOwner() => _owner == ZNet.GetUID();

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, long value) => _values[hash] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(int hash, bool value) => _values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
}

/// <summary>Bytes written and read in order, as they cross the network.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? "");
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
}

/// <summary>A live object's link to its ZDO, made on Awake, and its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO s_initZDO;
    private ZDO _zdo;
    internal readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        _zdo = s_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[_zdo] = this;
    }

    private void OnDestroy()
    {
        if (_zdo != null) ZNetScene.instance?.m_instances.Remove(_zdo);
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    internal void ResetZDO() => _zdo = null;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>To the owner of the object.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(_zdo.GetOwner(), method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, _zdo.m_uid, method, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// <summary>Remote calls between peers; here only the local peer answers.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> _functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => _functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (Reaches(targetPeerID) && _functions.TryGetValue(methodName, out var f)) Call(f, parameters);
    }
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (!Reaches(targetPeerID)) return;
        var go = ZNetScene.instance?.FindInstance(targetZDO);
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.m_functions.TryGetValue(methodName, out var f)) Call(f, parameters);
    }

    private static bool Reaches(long peer) => peer == Everybody || peer == ZNet.GetUID();

    /// <summary>As received: the sender is the local peer, and a package arrives as a fresh copy.</summary>
    private static void Call(Delegate f, object[] parameters) =>
        f.DynamicInvoke(new object[] { ZNet.GetUID() }
            .Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p)).ToArray());
}

public class ZNetPeer { }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime s_start = new DateTime(2026, 1, 1, 6, 0, 0);
    private static long s_uid;

    /// <summary>The local peer's id.</summary>
    public static long GetUID()
    {
        if (s_uid == 0) s_uid = Math.Abs(Environment.MachineName.GetStableHashCode()) + 1L;
        return s_uid;
    }

    private void Awake() => instance = this;
    public DateTime GetTime() => s_start.AddSeconds(Time.time);
    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
}

/// <summary>The game's prefabs by name and the live instances by their ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.LastOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) =>
        m_instances.FirstOrDefault(kv => kv.Key.m_uid == id && kv.Value != null).Value?.gameObject;

    /// <summary>An object loaded from its saved data.</summary>
    public GameObject CreateObject(ZDO zdo, Vector3 position, Quaternion rotation)
    {
        var prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        return Instantiate(prefab, position, rotation);
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}
