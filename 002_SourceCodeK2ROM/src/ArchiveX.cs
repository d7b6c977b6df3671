using System;
using System.IO;
using System.Text;

namespace SourceCode.K2ROM
{

/// <summary>
/// The buffer that every request, reply and object Save/Load travels in. Each value is its
/// ArchiveValueKind tag byte and then the value, little-endian; strings and byte arrays carry
/// their length, -1 for null. A Get of another kind than the one written throws.
/// </summary>
internal class ArchiveX
{
    internal MemoryStream   m_Stream;
    internal BinaryWriter   m_Writer;
    internal BinaryReader   m_Reader;
    internal sbyte          m_Version;
    internal byte[]         m_Buffer;

    /// <summary>Version written by AddVersion, or read first from a received archive.</summary>
    internal sbyte Version
    {
        get {return m_Version;}
    }
    /// <summary>Position of the next value written or read.</summary>
    internal int Position
    {
        get {return (int)m_Stream.Position;}
    }

    internal ArchiveX()
    {
        m_Stream = new MemoryStream();
        m_Writer = new BinaryWriter(m_Stream);
        m_Reader = new BinaryReader(m_Stream);
    }
    /// <summary>
    /// Reads a received archive, which starts with the version that AddVersion wrote.
    /// </summary>
    internal ArchiveX(byte[] buffer)
    {
        m_Buffer = buffer;
        m_Stream = new MemoryStream(buffer);
        m_Writer = new BinaryWriter(m_Stream);
        m_Reader = new BinaryReader(m_Stream);
        Expect(ArchiveValueKind.XVersion);
        m_Version = m_Reader.ReadSByte();
    }

    /// <summary>
    /// Takes what was written so far as the archive's buffer, the bytes that Client sends.
    /// </summary>
    internal void Update()
    {
        m_Buffer = m_Stream.ToArray();
    }

    /// <summary>
    /// Overwrites the Int32 that AddInt32 wrote at the position, then goes on writing at the end.
    /// </summary>
    internal void SetInt32(int position, int value)
    {
        long end = m_Stream.Position;
        m_Stream.Position = position;
        AddInt32(value);
        m_Stream.Position = end;
    }

    internal void AddVersion(sbyte value)
    {
        Tag(ArchiveValueKind.XVersion);
        m_Writer.Write(value);
        m_Version = value;
    }
    internal void AddString(string value)
    {
        Tag(ArchiveValueKind.XString);
        WriteBytes(value == null ? null : Encoding.UTF8.GetBytes(value));
    }
    internal void AddInt32(int value)
    {
        Tag(ArchiveValueKind.XInt32);
        m_Writer.Write(value);
    }
    internal void AddInt64(long value)
    {
        Tag(ArchiveValueKind.XInt64);
        m_Writer.Write(value);
    }
    internal void AddBool(bool value)
    {
        Tag(ArchiveValueKind.XBool);
        m_Writer.Write(value);
    }
    internal void AddByte(byte value)
    {
        Tag(ArchiveValueKind.XByte);
        m_Writer.Write(value);
    }
    internal void AddDateTime(DateTime value)
    {
        // ToBinary keeps the Kind, so a local time comes back local.
        Tag(ArchiveValueKind.XDateTime);
        m_Writer.Write(value.ToBinary());
    }
    internal void AddGuid(Guid value)
    {
        Tag(ArchiveValueKind.XGuid);
        m_Writer.Write(value.ToByteArray());
    }
    internal void AddDouble(double value)
    {
        Tag(ArchiveValueKind.XDouble);
        m_Writer.Write(value);
    }
    internal void AddDecimal(decimal value)
    {
        Tag(ArchiveValueKind.XDecimal);
        m_Writer.Write(value);
    }
    internal void AddByteArray(byte[] value)
    {
        Tag(ArchiveValueKind.XByteArray);
        WriteBytes(value);
    }

    /// <summary>
    /// Writes the value under its own kind, so that GetObjectW gives it back as the same type; an
    /// enum goes as its number and null as XObject alone.
    /// </summary>
    internal void AddObject(object value)
    {
        switch (Convert.GetTypeCode(value))
        {
            case TypeCode.Empty:
                Tag(ArchiveValueKind.XObject);
                break;
            case TypeCode.String:
                AddString((string)value);
                break;
            case TypeCode.Int32:
                AddInt32(Convert.ToInt32(value));
                break;
            case TypeCode.Int64:
                AddInt64(Convert.ToInt64(value));
                break;
            case TypeCode.Boolean:
                AddBool((bool)value);
                break;
            case TypeCode.Byte:
                AddByte(Convert.ToByte(value));
                break;
            case TypeCode.DateTime:
                AddDateTime((DateTime)value);
                break;
            case TypeCode.Double:
                AddDouble((double)value);
                break;
            case TypeCode.Decimal:
                AddDecimal((decimal)value);
                break;
            default:
                throw new Exception("An archive cannot hold a value of type " + value.GetType());
        }
    }

    internal object GetObjectW()
    {
        // The tag is only looked at here; the Get that follows reads it again.
        ArchiveValueKind kind = (ArchiveValueKind)m_Reader.ReadSByte();
        m_Stream.Position--;
        switch (kind)
        {
            case ArchiveValueKind.XObject:
                m_Stream.Position++;
                return null;
            case ArchiveValueKind.XString:
                return GetString();
            case ArchiveValueKind.XInt32:
                return GetInt32();
            case ArchiveValueKind.XInt64:
                return GetInt64();
            case ArchiveValueKind.XBool:
                return GetBool();
            case ArchiveValueKind.XByte:
                return GetByte();
            case ArchiveValueKind.XDateTime:
                return GetDateTime();
            case ArchiveValueKind.XDouble:
                return GetDouble();
            case ArchiveValueKind.XDecimal:
                return GetDecimal();
            default:
                throw new Exception("An archive holds no object of kind " + kind);
        }
    }

    internal string GetString()
    {
        Expect(ArchiveValueKind.XString);
        byte[] b = ReadBytes();
        return b == null ? null : Encoding.UTF8.GetString(b);
    }
    internal int GetInt32()
    {
        Expect(ArchiveValueKind.XInt32);
        return m_Reader.ReadInt32();
    }
    internal long GetInt64()
    {
        Expect(ArchiveValueKind.XInt64);
        return m_Reader.ReadInt64();
    }
    internal bool GetBool()
    {
        Expect(ArchiveValueKind.XBool);
        return m_Reader.ReadBoolean();
    }
    internal byte GetByte()
    {
        Expect(ArchiveValueKind.XByte);
        return m_Reader.ReadByte();
    }
    internal DateTime GetDateTime()
    {
        Expect(ArchiveValueKind.XDateTime);
        return DateTime.FromBinary(m_Reader.ReadInt64());
    }
    internal Guid GetGuid()
    {
        Expect(ArchiveValueKind.XGuid);
        return new Guid(m_Reader.ReadBytes(16));
    }
    internal double GetDouble()
    {
        Expect(ArchiveValueKind.XDouble);
        return m_Reader.ReadDouble();
    }
    internal decimal GetDecimal()
    {
        Expect(ArchiveValueKind.XDecimal);
        return m_Reader.ReadDecimal();
    }
    internal byte[] GetByteArray()
    {
        Expect(ArchiveValueKind.XByteArray);
        return ReadBytes();
    }

    private void Tag(ArchiveValueKind kind)
    {
        m_Writer.Write((sbyte)kind);
    }
    private void Expect(ArchiveValueKind kind)
    {
        ArchiveValueKind found = (ArchiveValueKind)m_Reader.ReadSByte();
        if (found != kind)
            throw new Exception("Archive holds " + found + " where " + kind + " was expected");
    }
    private void WriteBytes(byte[] value)
    {
        m_Writer.Write(value == null ? -1 : value.Length);
        if (value != null)
            m_Writer.Write(value);
    }
    private byte[] ReadBytes()
    {
        int length = m_Reader.ReadInt32();
        return length < 0 ? null : m_Reader.ReadBytes(length);
    }
}

}
