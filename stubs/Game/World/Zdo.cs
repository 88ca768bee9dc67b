// Stand-in for the game: world objects (ZDO), their manager, extra data, views, scene and zones.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Keeps networked world objects as ZDO records whose typed values live in the shared static
/// ZDOExtraData tables, keyed by object id and name hash; a value write bumps DataRevision only
/// when the stored value actually changes. ZDOMan holds every object by id and in a grid of 64-unit
/// zones from ZoneSystem. It sends an object to a peer when its data or owner revision differs from
/// the pair last sent to or received from that peer. Saving runs PrepareSave, which snapshots
/// persistent objects and copies the value tables, then SaveChunks, which writes the snapshot and
/// clears it. ZNetScene instantiates a prefab for each object that has none and hands the object to
/// the new ZNetView's Awake through m_initZDO.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override bool Equals(object obj) => obj is Vector2i other && x == other.x && y == other.y;
    public override int GetHashCode() => x * 65536 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2s other && this == other;
    public override int GetHashCode() => x * 65536 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public int m_area, m_distant;
    public bool m_all;
    public SimulationDistance(int area, int distant, bool all) { m_area = area; m_distant = distant; m_all = all; }
}

public class BinarySearchDictionary<TKey, TValue> : SortedList<TKey, TValue>
{
}

public class ZDOConnectionHashData
{
}

// Values of all objects, by object id and key hash.
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;

    static bool Put<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out BinarySearchDictionary<int, T> values)) table[id] = values = new BinarySearchDictionary<int, T>();
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value;
        return true;
    }

    static bool Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        value = default;
        return table.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out value);
    }

    public static bool Set(ZDOID id, int hash, float value) => Put(s_floats, id, hash, value);
    public static bool Set(ZDOID id, int hash, Vector3 value) => Put(s_vec3, id, hash, value);
    public static bool Set(ZDOID id, int hash, Quaternion value) => Put(s_quats, id, hash, value);
    public static bool Set(ZDOID id, int hash, int value) => Put(s_ints, id, hash, value);
    public static bool Set(ZDOID id, int hash, long value) => Put(s_longs, id, hash, value);
    public static bool Set(ZDOID id, int hash, string value) => Put(s_strings, id, hash, value);
    public static bool Set(ZDOID id, int hash, byte[] value) => Put(s_byteArrays, id, hash, value);
    public static bool GetFloat(ZDOID id, int hash, out float value) => Get(s_floats, id, hash, out value);
    public static bool GetVec3(ZDOID id, int hash, out Vector3 value) => Get(s_vec3, id, hash, out value);
    public static bool GetInt(ZDOID id, int hash, out int value) => Get(s_ints, id, hash, out value);
    public static bool GetLong(ZDOID id, int hash, out long value) => Get(s_longs, id, hash, out value);
    public static bool GetString(ZDOID id, int hash, out string value) => Get(s_strings, id, hash, out value);
    public static bool GetByteArray(ZDOID id, int hash, out byte[] value) => Get(s_byteArrays, id, hash, out value);

    public static bool Remove(ZDOID id, int hash)
    {
        bool any = false;
        foreach (var table in new System.Collections.IDictionary[] { s_floats, s_vec3, s_quats, s_ints, s_longs, s_strings, s_byteArrays })
            if (table[id] is System.Collections.IDictionary values && values.Contains(hash)) { values.Remove(hash); any = true; }
        return any;
    }

    public static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id); s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id);
    }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        System.Collections.IDictionary table = type switch
        {
            Type.Float => s_floats, Type.Vec3 => s_vec3, Type.Quat => s_quats, Type.Int => s_ints,
            Type.Long => s_longs, _ => s_strings
        };
        List<ZDOID> ids = new List<ZDOID>();
        foreach (System.Collections.DictionaryEntry entry in table)
            if (((System.Collections.IDictionary)entry.Value).Contains(hash)) ids.Add((ZDOID)entry.Key);
        return ids;
    }

    static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table)
    {
        Dictionary<ZDOID, BinarySearchDictionary<int, T>> copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();
        foreach (var entry in table)
        {
            BinarySearchDictionary<int, T> values = new BinarySearchDictionary<int, T>();
            foreach (var value in entry.Value) values.Add(value.Key, value.Value);
            copy[entry.Key] = values;
        }
        return copy;
    }

    public static void PrepareSave()
    {
        s_saveFloats = Copy(s_floats); s_saveVec3s = Copy(s_vec3); s_saveQuats = Copy(s_quats); s_saveInts = Copy(s_ints);
        s_saveLongs = Copy(s_longs); s_saveStrings = Copy(s_strings); s_saveByteArrays = Copy(s_byteArrays);
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    public static void ClearSave()
    {
        s_saveConnections = null;
        s_saveFloats = null; s_saveVec3s = null; s_saveQuats = null; s_saveInts = null; s_saveLongs = null; s_saveStrings = null; s_saveByteArrays = null;
    }

    static List<KeyValuePair<int, T>> List<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id)
        => table != null && table.TryGetValue(id, out BinarySearchDictionary<int, T> values) ? new List<KeyValuePair<int, T>>(values) : new List<KeyValuePair<int, T>>();

    public static void GetSaveData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOConnectionHashData connection)
    {
        floats = List(s_saveFloats, id); vecs = List(s_saveVec3s, id); quats = List(s_saveQuats, id); ints = List(s_saveInts, id);
        longs = List(s_saveLongs, id); strings = List(s_saveStrings, id); byteArrays = List(s_saveByteArrays, id);
        connection = null;
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : byte { }

    public ZDOID m_uid = ZDOID.None;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool Created;

    public void Initialize(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public void Reset() { ZDOExtraData.Release(m_uid); m_uid = ZDOID.None; Persistent = false; Distant = false; DataRevision = 0; OwnerRevision = 0; m_prefab = 0; m_owner = 0L; }

    public void IncreaseDataRevision() => DataRevision++;
    public void IncreaseOwnerRevision() => OwnerRevision++;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner == uid) return; SetOwnerInternal(uid); IncreaseOwnerRevision(); }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; IncreaseDataRevision(); }
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { m_rotation = rotation; IncreaseDataRevision(); }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    void Changed(bool changed) { if (changed) IncreaseDataRevision(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(int hash, Quaternion value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Changed(ZDOExtraData.Set(m_uid, hash, value));
    public void Set(string name, ZDOID id) { Set(name + "_u", id.UserID); Set(name + "_i", (long)id.ID); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.GetFloat(m_uid, hash, out float v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => ZDOExtraData.GetVec3(m_uid, hash, out value);
    public bool GetVec3(string name, out Vector3 value) => GetVec3(name.GetStableHashCode(), out value);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.GetInt(m_uid, hash, out int v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.GetLong(m_uid, hash, out long v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ZDOExtraData.GetInt(m_uid, hash, out int v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.GetString(m_uid, hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash, out byte[] v) ? v : defaultValue;
    public bool RemoveInt(int hash) => ZDOExtraData.Remove(m_uid, hash);
    public void RemoveByteArray(int hash) { if (ZDOExtraData.Remove(m_uid, hash)) IncreaseDataRevision(); }

    static void WriteTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, Action<T> write)
    {
        if (table == null || !table.TryGetValue(id, out BinarySearchDictionary<int, T> values)) { pkg.Write(0); return; }
        pkg.Write(values.Count);
        foreach (var entry in values) { pkg.Write(entry.Key); write(entry.Value); }
    }

    static void ReadTable(ZPackage pkg, Action<int> read)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) read(pkg.ReadInt());
    }

    // Full object: header and every value; used for network sync and saves.
    public void Serialize(ZPackage pkg) => Write(pkg, false);
    public void Save(ZPackage pkg) => Write(pkg, true);

    void Write(ZPackage pkg, bool save)
    {
        pkg.Write(m_uid); pkg.Write(DataRevision); pkg.Write(OwnerRevision); pkg.Write(m_owner);
        pkg.Write(Persistent); pkg.Write(Distant); pkg.Write((byte)Type); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        WriteTable(pkg, save ? ZDOExtraData.s_saveFloats ?? ZDOExtraData.s_floats : ZDOExtraData.s_floats, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveVec3s ?? ZDOExtraData.s_vec3 : ZDOExtraData.s_vec3, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveQuats ?? ZDOExtraData.s_quats : ZDOExtraData.s_quats, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveInts ?? ZDOExtraData.s_ints : ZDOExtraData.s_ints, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveLongs ?? ZDOExtraData.s_longs : ZDOExtraData.s_longs, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveStrings ?? ZDOExtraData.s_strings : ZDOExtraData.s_strings, m_uid, v => pkg.Write(v));
        WriteTable(pkg, save ? ZDOExtraData.s_saveByteArrays ?? ZDOExtraData.s_byteArrays : ZDOExtraData.s_byteArrays, m_uid, v => pkg.Write(v));
    }

    public void Deserialize(ZPackage pkg) => Read(pkg);
    // A saved owner was a session of an earlier run: loaded objects start without one.
    public void Load(ZPackage pkg, int version) { Read(pkg); m_owner = 0L; }

    void Read(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); DataRevision = pkg.ReadUInt(); OwnerRevision = pkg.ReadUShort(); m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); Type = (ObjectType)pkg.ReadByte(); m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadSingle()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadVector3()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadQuaternion()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadInt()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadLong()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadString()));
        ReadTable(pkg, h => ZDOExtraData.Set(m_uid, h, pkg.ReadByteArray()));
    }

    public override string ToString() => "ZDO:" + m_uid + " prefab:" + m_prefab;
}

public static class ZDOPool
{
    public static Stack<ZDO> s_free = new Stack<ZDO>();
    public static ZDO Create() => s_free.Count > 0 ? s_free.Pop() : new ZDO();
    public static void Release(ZDO zdo) { zdo.Reset(); s_free.Push(zdo); }
    public static void Release(Dictionary<ZDOID, ZDO> objects) { foreach (ZDO zdo in objects.Values) Release(zdo); }
}

public class ZDOMan
{
    public class SaveData
    {
        public long m_sessionID;
        public uint m_nextUid;
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
    }

    public static ZDOMan instance;
    public long m_sessionID;
    public uint m_nextUid = 1u;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector;
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public HashSet<ZDO> m_dirtySectors = new HashSet<ZDO>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public SaveData m_saveData;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(int width)
    {
        instance = this;
        m_objectsBySector = new List<ZDO>[width * width];
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // Revisions last sent to or received from each peer: an object goes out again once one of them moves on.
    readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (uint, ushort)>> m_peerRevisions = new Dictionary<ZNetPeer, Dictionary<ZDOID, (uint, ushort)>>();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_peerRevisions[peer] = new Dictionary<ZDOID, (uint, ushort)>();
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
    }

    public void SendZDOs()
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (!peer.IsReady()) continue;
            List<ZDO> toSync = new List<ZDO>();
            CreateSyncList(null, toSync);
            Send(peer, toSync);
        }
    }

    void Send(ZNetPeer peer, List<ZDO> toSync)
    {
        if (!m_peerRevisions.TryGetValue(peer, out var sent)) return;
        List<byte[]> changed = new List<byte[]>();
        foreach (ZDO zdo in toSync)
        {
            if (sent.TryGetValue(zdo.m_uid, out var revision) && revision == (zdo.DataRevision, zdo.OwnerRevision)) continue;
            sent[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
            ZPackage one = new ZPackage();
            zdo.Serialize(one);
            changed.Add(one.GetArray());
        }
        if (changed.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(changed.Count);
        foreach (byte[] one in changed) pkg.Write(one);
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        var sent = m_peerRevisions[peer];
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZPackage one = new ZPackage(pkg.ReadByteArray());
            ZDOID id = one.ReadZDOID();
            uint data = one.ReadUInt();
            ushort owner = one.ReadUShort();
            one.SetPos(0);
            ZDO zdo = GetZDO(id);
            if (zdo != null && data <= zdo.DataRevision && owner <= zdo.OwnerRevision) continue;
            if (zdo == null) zdo = m_objectsByID[id] = ZDOPool.Create();
            else { int index = SectorIndex(zdo.GetSector()); if (index >= 0) m_objectsBySector[index]?.Remove(zdo); }
            zdo.Deserialize(one);
            AddToSector(zdo);
            sent[id] = (zdo.DataRevision, zdo.OwnerRevision);
        }
    }

    int SectorIndex(Vector2s sector)
    {
        uint index = ZoneSystem.SectorToIndex(sector.x, sector.y).Sector;
        return index < m_objectsBySector.Length ? (int)index : -1;
    }

    void AddToSector(ZDO zdo)
    {
        int index = SectorIndex(zdo.GetSector());
        if (index < 0) return;
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = ZDOPool.Create();
        zdo.Initialize(uid, position);
        zdo.m_prefab = prefabHash;
        zdo.SetOwnerInternal(m_sessionID);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_destroySendList.Add(zdo.m_uid);
        int index = SectorIndex(zdo.GetSector());
        if (index >= 0) m_objectsBySector[index]?.Remove(zdo);
        m_onZDODestroyed?.Invoke(zdo);
        ZDOPool.Release(zdo);
    }

    // A saved object without an owner goes to the player in whose area (the zones around the position) it lies.
    public void GiveOwnerless(Vector3 position, long uid)
    {
        List<ZDO> near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, false), near);
        foreach (ZDO zdo in near) if (zdo.Persistent && !zdo.HasOwner()) zdo.SetOwner(uid);
    }

    public void SetDirtySector(ZDO zdo) => m_dirtySectors.Add(zdo);
    public bool m_portalsDirty;
    public void SetDirtyPortals() => m_portalsDirty = true;

    // Sends the object to a peer at once.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        ZNetPeer peer = m_peers.Find(p => p.m_uid == peerID);
        if (zdo != null && peer != null) Send(peer, new List<ZDO> { zdo });
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        for (int y = sector.y - distance.m_area; y <= sector.y + distance.m_area; y++)
            for (int x = sector.x - distance.m_area; x <= sector.x + distance.m_area; x++)
            {
                int index = SectorIndex(new Vector2s(x, y));
                if (index < 0 || m_objectsBySector[index] == null) continue;
                foreach (ZDO zdo in m_objectsBySector[index])
                    if (!zdo.Distant || distantSectorObjects == null) sectorObjects.Add(zdo);
                    else distantSectorObjects.Add(zdo);
            }
    }

    /// <summary>
    /// The peer argument is ignored in this stub and every object is listed, unlike the game, which
    /// picks the objects near that peer.
    /// </summary>
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        foreach (ZDO zdo in m_objectsByID.Values) toSync.Add(zdo);
    }

    // Older saves hold container items as base64 text; they become byte arrays.
    public void ConvertContainers()
    {
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ZDOVars.s_items))
        {
            ZDO zdo = GetZDO(id);
            string text = zdo?.GetString(ZDOVars.s_items, "");
            if (string.IsNullOrEmpty(text)) continue;
            zdo.Set(ZDOVars.s_items, Convert.FromBase64String(text));
            ZDOExtraData.s_strings[id].Remove(ZDOVars.s_items);
        }
    }

    public void UpdateSaveState() => m_dirtySectors.Clear();

    public void PrepareSave()
    {
        SaveData data = new SaveData { m_sessionID = m_sessionID, m_nextUid = m_nextUid };
        Dictionary<uint, List<ZDO>> chunks = new Dictionary<uint, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            Vector2s zone = zdo.GetSector();
            ZoneSystem.ChunkIndex chunk = ZoneSystem.SectorToIndex(zone.x, zone.y);
            if (!chunks.TryGetValue(chunk.Sector, out List<ZDO> list))
            {
                chunks[chunk.Sector] = list = new List<ZDO>();
                data.m_objectsByChunk.Add(Tuple.Create(chunk, list));
            }
            list.Add(zdo);
        }
        ZDOExtraData.PrepareSave();
        m_saveData = data;
    }

    public bool SaveChunks(string path)
    {
        if (m_saveData == null) PrepareSave();
        ZPackage pkg = new ZPackage();
        pkg.Write(m_saveData.m_sessionID);
        pkg.Write(m_saveData.m_nextUid);
        int count = 0;
        foreach (var chunk in m_saveData.m_objectsByChunk) count += chunk.Item2.Count;
        pkg.Write(count);
        foreach (var chunk in m_saveData.m_objectsByChunk)
            foreach (ZDO zdo in chunk.Item2) zdo.Save(pkg);
        FileWriter writer = new FileWriter(path, FileHelpers.FileHelperType.Binary, FileHelpers.FileSource.Local);
        writer.m_binary.Write(pkg.GetArray());
        writer.Finish();
        m_saveData = null;
        ZDOExtraData.ClearSave();
        return writer.Status == FileWriter.WriterStatus.Finished;
    }

    public void Load(World world)
    {
        string path = world.GetDBPath(world.m_fileSource);
        if (!File.Exists(path)) return;
        LoadChunks(new ZPackage(File.ReadAllBytes(path)));
        ConvertContainers();
    }

    public void LoadChunks(ZPackage pkg)
    {
        pkg.ReadLong();
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDOPool.Create();
            zdo.Load(pkg, (int)Version.Item.Current);
            m_objectsByID[zdo.m_uid] = zdo;
            AddToSector(zdo);
        }
    }
}

public class ZDOPeer
{
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    // The object a scene is creating this view for, so components see it from their Awake on.
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    [NonSerialized] public ZDO m_zdo;
    public Dictionary<int, ZRoutedRpc.RoutedMethod> m_functions = new Dictionary<int, ZRoutedRpc.RoutedMethod>();

    public void Awake()
    {
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; return; }
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Type = m_type;
        m_zdo.Distant = m_distant;
        m_zdo.m_rotation = transform.rotation;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.m_uid != ZDOID.None;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    void Add(string name, Delegate d, params Type[] types) => m_functions[name.GetStableHashCode()] = new ZRoutedRpc.RoutedMethod { m_action = d, m_types = types };
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(long targetID, string method, params object[] parameters)
        => ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    public void InvokeRPC(string method, params object[] parameters)
        => ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out ZRoutedRpc.RoutedMethod method)) method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }

    public void Destroy()
    {
        if (m_zdo != null) { ZNetScene.instance?.RemoveInstance(m_zdo); ZDOMan.instance?.DestroyZDO(m_zdo); m_zdo = null; }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => CreateDestroyObjects();

    public void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            if (!m_instances.ContainsKey(zdo) && zdo.GetPrefab() != 0) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) { ZLog.LogWarning("Missing prefab " + zdo.GetPrefab()); return null; }
        bool disabled = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        ZNetView.m_initZDO = zdo;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_forceDisableInit = disabled; ZNetView.m_initZDO = null; }
        go.name = prefab.name;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) { view.SetZDO(zdo); m_instances[zdo] = view; }
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) { ZDO zdo = view.GetZDO(); view.SetZDO(null); m_instances.Remove(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view)) { m_instances.Remove(zdo); if (view != null) UnityEngine.Object.Destroy(view.gameObject); }
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(point);

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
}

public class ZoneSystem : MonoBehaviour
{
    public struct ChunkIndex
    {
        public uint Sector;
        public ChunkIndex(uint sector) { Sector = sector; }
    }

    public const float c_ZoneSize = 64f;
    public const int c_SectorWidth = 512;
    public static ZoneSystem instance;
    public GameObject m_locationProxyPrefab;
    public int m_solidRayMask;
    public int m_terrainRayMask;
    public float m_waterLevel = 30f;
    public bool LocationsGenerated = true;
    public float GenerateLocationsProgress = 1f;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    public Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    // Zones around the reference position count as loaded.
    public void Update()
    {
        if (ZNet.instance == null) return;
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = -1; y <= 1; y++)
            for (int x = -1; x <= 1; x++) PokeLocalZone(new Vector2s(centre.x + x, centre.y + y));
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static ChunkIndex SectorToIndex(int x, int y)
    {
        int half = c_SectorWidth / 2;
        bool inside = x >= -half && y >= -half && x < half && y < half;
        return new ChunkIndex(inside ? (uint)((y + half) * c_SectorWidth + x + half) : uint.MaxValue);
    }

    public bool IsZoneLoaded(Vector2s zoneID) => m_loadedZones.Contains(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool PokeLocalZone(Vector2s zoneID) => m_loadedZones.Add(zoneID) || true;

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    /// <summary>
    /// In this stub the height always comes from WorldGenerator.Ground, the result is always true,
    /// and the margin and the ray masks are unused, unlike the game, which casts a ray against
    /// solid colliders and can report no hit.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = WorldGenerator.Ground(p); return true; }
}

public enum GlobalKeys
{
    DeathSkillsReset, AllPiecesUnlocked, AllRecipesUnlocked, TeleportAll
}
