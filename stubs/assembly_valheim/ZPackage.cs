// Stand-in for the game's ZPackage (assembly_valheim): only what OblaLin uses.
using System.IO;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void SetReader(BinaryReader reader)
    {
        m_reader = reader;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public int GetPos()
    {
        return (int)m_reader.BaseStream.Position;
    }

    public void SetPos(int pos)
    {
        m_reader.BaseStream.Position = pos;
    }

    public int Size()
    {
        return (int)m_reader.BaseStream.Length;
    }

    public void Write(int value) { m_writer.Write(value); }
    public void Write(short value) { m_writer.Write(value); }
    public void Write(ushort value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(double value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value ?? ""); }
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }
    public void Write(byte value) { m_writer.Write(value); }
    public void Write(Quaternion value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); m_writer.Write(value.w); }
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }

    public void WriteCompressed(ZPackage value)
    {
        // Writes the bytes unchanged; the game's version compresses them with GZip first, so data
        // written here is not in the game's format.
        Write(value.GetArray());
    }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public Vector3 ReadSmallRotation() { return new Vector3(ReadShort(), ReadShort(), ReadShort()); }
    public Vector2s ReadVector2s() { return new Vector2s(ReadShort(), ReadShort()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), ReadUInt()); }
}
