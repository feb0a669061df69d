// Stand-in for the game's ZDO (assembly_valheim): only what OblaLin uses.
using System;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Vector3 m_rotation;
    public float m_tempSortValue;
    public bool Persistent;
    public bool Owned;
    public bool Owner;
    public bool SaveClone;
    public bool Created;
    public bool OutsideZones;
    public ushort OwnerRevision;
    public uint DataRevision;
    public ObjectType Type;
    private bool m_distant;
    private long m_owner;

    public bool Distant
    {
        get { return m_distant; }
        set { m_distant = value; }
    }

    public void SetDistant(bool distant)
    {
        Distant = distant;
    }

    public ZDO Clone()
    {
        return (ZDO)MemberwiseClone();
    }

    public bool IsValid()
    {
        return !m_uid.IsNone();
    }

    public void Reset()
    {
        ZDOExtraData.Release(m_uid);
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_owner = 0L;
        Persistent = false;
        Distant = false;
        Created = false;
        DataRevision = 0U;
        OwnerRevision = 0;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public Quaternion GetRotation()
    {
        return Quaternion.Euler(m_rotation);
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot.eulerAngles;
    }

    public void SetPosition(Vector3 pos)
    {
        InternalSetPosition(pos);
    }

    public void InternalSetPosition(Vector3 pos)
    {
        ZoneSystem.SectorIndex before = GetSectorIndex();
        m_position = pos;
        ZoneSystem.SectorIndex after = GetSectorIndex();
        if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this && before.Sector != after.Sector)
        {
            ZDOMan.instance.RemoveFromSector(this, before);
            ZDOMan.instance.AddToSector(this, after);
        }
    }

    public Vector2s GetSector()
    {
        return ZoneSystem.GetZone(m_position);
    }

    public ZoneSystem.SectorIndex GetSectorIndex()
    {
        return ZoneSystem.GetSectorIndex(m_position);
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
        OwnerRevision++;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        // The type argument is ignored and any stored connection is returned, unlike the game,
        // which matches the connection type.
        return ZDOExtraData.s_connections.TryGetValue(m_uid, out ZDOID target) ? target : ZDOID.None;
    }

    // A changed object's chunk is written by the next save.
    private void Changed()
    {
        DataRevision++;
        ZDOMan.instance?.SetDirtySector(this);
    }

    public void Set(int hash, float value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, Vector3 value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, Quaternion value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, long value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, string value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, byte[] value) { ZDOExtraData.Add(m_uid, hash, value); Changed(); }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }

    public float GetFloat(int hash, float defaultValue = 0f) { return ZDOExtraData.Get(ZDOExtraData.s_floats, m_uid, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return ZDOExtraData.Get(ZDOExtraData.s_vec3, m_uid, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return ZDOExtraData.Get(ZDOExtraData.s_ints, m_uid, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return ZDOExtraData.Get(ZDOExtraData.s_longs, m_uid, hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return ZDOExtraData.Get(ZDOExtraData.s_strings, m_uid, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return ZDOExtraData.Get(ZDOExtraData.s_byteArrays, m_uid, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetInt(hash, defaultValue ? 1 : 0) != 0; }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }

    public bool GetFloat(int hash, out float value) { value = GetFloat(hash); return ZDOExtraData.s_floats.TryGetValue(m_uid, out var t) && t.ContainsKey(hash); }
    public bool GetVec3(int hash, out Vector3 value) { value = GetVec3(hash, Vector3.zero); return ZDOExtraData.s_vec3.TryGetValue(m_uid, out var t) && t.ContainsKey(hash); }
    public bool GetInt(int hash, out int value) { value = GetInt(hash); return ZDOExtraData.s_ints.TryGetValue(m_uid, out var t) && t.ContainsKey(hash); }
    public bool GetString(int hash, out string value) { value = GetString(hash); return ZDOExtraData.s_strings.TryGetValue(m_uid, out var t) && t.ContainsKey(hash); }
    public bool GetBool(int hash, out bool value) { bool found = GetInt(hash, out int v); value = v != 0; return found; }
    public bool GetFloat(string name, out float value) { return GetFloat(name.GetStableHashCode(), out value); }
    public bool GetVec3(string name, out Vector3 value) { return GetVec3(name.GetStableHashCode(), out value); }
    public bool GetInt(string name, out int value) { return GetInt(name.GetStableHashCode(), out value); }
    public bool GetString(string name, out string value) { return GetString(name.GetStableHashCode(), out value); }
    public bool GetBool(string name, out bool value) { return GetBool(name.GetStableHashCode(), out value); }

    public bool RemoveInt(int hash)
    {
        return ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash);
    }

    public static int ReadNumItems(ZPackage pkg)
    {
        // Reads a plain four-byte int here; the game reads the count as one or two bytes.
        return pkg.ReadInt();
    }

    public static int ReadNumItems(ZPackage pkg, Version.World version)
    {
        // The version is ignored and a plain four-byte int is read; the game reads older counts as
        // one byte and newer ones as one or two bytes.
        return pkg.ReadInt();
    }

    // ZdoDeserializeNoDelegates' transpiler needs these seven ReadData calls, each handed a new ZPackage read
    // delegate and a new ZDOExtraData.Add delegate.
    public void Deserialize(ZPackage pkg)
    {
        int flags = pkg.ReadInt();
        ZDODataHelper.ReadData((flags & 2) != 0, pkg, ZDOExtraData.Type.Float, m_uid, new Func<float>(pkg.ReadSingle), new Action<ZDOID, int, float>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 4) != 0, pkg, ZDOExtraData.Type.Vec3, m_uid, new Func<Vector3>(pkg.ReadVector3), new Action<ZDOID, int, Vector3>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 8) != 0, pkg, ZDOExtraData.Type.Quat, m_uid, new Func<Quaternion>(pkg.ReadQuaternion), new Action<ZDOID, int, Quaternion>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 16) != 0, pkg, ZDOExtraData.Type.Int, m_uid, new Func<int>(pkg.ReadInt), new Action<ZDOID, int, int>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 32) != 0, pkg, ZDOExtraData.Type.Long, m_uid, new Func<long>(pkg.ReadLong), new Action<ZDOID, int, long>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 64) != 0, pkg, ZDOExtraData.Type.String, m_uid, new Func<string>(pkg.ReadString), new Action<ZDOID, int, string>(ZDOExtraData.Add));
        ZDODataHelper.ReadData((flags & 128) != 0, pkg, ZDOExtraData.Type.ByteArray, m_uid, new Func<byte[]>(pkg.ReadByteArray), new Action<ZDOID, int, byte[]>(ZDOExtraData.Add));
    }

    // The same layout WorldLoad's ZDO.Load prefix reads.
    public void Load(ZPackage pkg, Version.World version)
    {
        m_uid.SetID(++ZDOID.m_loadID);
        ushort num = pkg.ReadUShort();
        Persistent = (num & 256) != 0;
        Distant = (num & 512) != 0;
        Type = (ObjectType)((num >> 10) & 3);
        if (version < Version.World.ZDOHasRevisionAndOwner)
        {
            pkg.ReadVector2s();
        }
        if ((num & 8192) != 0)
        {
            Vector2s xz = pkg.ReadVector2s();
            m_position = new Vector3(xz.x, 0f, xz.y);
        }
        else
        {
            m_position = pkg.ReadVector3();
        }
        m_prefab = pkg.ReadInt();
        if ((num & 4096) != 0)
        {
            m_rotation = version >= Version.World.ZDOHasRevisionAndOwner ? pkg.ReadSmallRotation() : pkg.ReadVector3();
        }
        if ((num & 1) != 0)
        {
            ZDOExtraData.ConnectionType type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
            ZDOExtraData.SetConnectionData(m_uid, type, pkg.ReadInt());
        }
        ZDODataHelper.ReadFromDisk((num & 2) != 0, pkg, version, ZDOExtraData.Type.Float, m_uid, pkg.ReadSingle, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 4) != 0, pkg, version, ZDOExtraData.Type.Vec3, m_uid, pkg.ReadVector3, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 8) != 0, pkg, version, ZDOExtraData.Type.Quat, m_uid, pkg.ReadQuaternion, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 16) != 0, pkg, version, ZDOExtraData.Type.Int, m_uid, pkg.ReadInt, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 32) != 0, pkg, version, ZDOExtraData.Type.Long, m_uid, pkg.ReadLong, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 64) != 0, pkg, version, ZDOExtraData.Type.String, m_uid, pkg.ReadString, ZDOExtraData.Add);
        ZDODataHelper.ReadFromDisk((num & 128) != 0, pkg, version, ZDOExtraData.Type.ByteArray, m_uid, pkg.ReadByteArray, ZDOExtraData.Add);
    }
}
