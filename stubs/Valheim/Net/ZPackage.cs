// Stand-in for Valheim's ZPackage, not the real game: a real binary buffer (BinaryWriter/Reader over one
// MemoryStream with a shared position) that RPC arguments and ZDO blobs are written to and read from.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    internal bool AtEnd => _stream.Position >= _stream.Length;

    public void Write(int data) => _writer.Write(data);
    public void Write(uint data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    public void Write(Vector3 v3)
    {
        _writer.Write(v3.x);
        _writer.Write(v3.y);
        _writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        _writer.Write(q.x);
        _writer.Write(q.y);
        _writer.Write(q.z);
        _writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        byte[] data = _reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return data;
    }

    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    // RPC arguments travel as their values only, in order; the handler's parameter types read them back.
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException($"ZPackage cannot carry {value?.GetType().Name ?? "null"}");
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException($"ZPackage cannot carry {type.Name}");
    }
}
