// Stand-in for Valheim's ZDO, not the real game: one network object's state in this process, typed
// values keyed by name hash, an owner session, a prefab and a DataRevision that grows on every change.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    public ZDOID m_uid;

    // Values of different types under one hash are separate, as each type has its own table.
    private readonly Dictionary<(Type, int), object> _values = new Dictionary<(Type, int), object>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
    }

    public uint DataRevision { get; private set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    // Cleared when ZDOMan destroys this object.
    internal bool Alive { get; set; } = true;

    public void SetPrefab(int prefab) => _prefab = prefab;
    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    internal void SetRotation(Quaternion rot) => _rotation = rot;
    internal Quaternion GetRotation() => _rotation;

    public void SetOwner(long uid) => _owner = uid;
    public bool HasOwner() => _owner != 0L;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    public void Set(int hash, byte[] value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetValue(hash, defaultValue);

    private void SetValue<T>(int hash, T value)
    {
        var key = (typeof(T), hash);
        if (_values.TryGetValue(key, out object old) && Same(old, value)) return;
        _values[key] = value;
        DataRevision++;
    }

    private T GetValue<T>(int hash, T defaultValue)
    {
        return _values.TryGetValue((typeof(T), hash), out object value) ? (T)value : defaultValue;
    }

    private static bool Same(object old, object value)
    {
        if (old is byte[] a && value is byte[] b) return a.AsSpan().SequenceEqual(b);
        return Equals(old, value);
    }

    public override string ToString() => $"ZDO {m_uid}";
}
