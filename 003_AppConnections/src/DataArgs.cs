/*
 * Growable byte buffer that reads and writes big-endian SSH wire types: bytes, booleans, 32- and
 * 64-bit integers and length-prefixed strings. Writers append at Length and grow the array as
 * needed. Readers advance Position and throw a malformed-packet ScpException instead of reading
 * past Length. The absolute accessors read or patch data without moving either mark.
 */
using System;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// The SSH wire-format buffer (RFC 4251 types), also used for SFTP packets. Writers append at the
  /// end, readers move a read position. Packets made by PacketTypeHelper.CreateMessage keep five header bytes
  /// (length, padding length) before the message type; received packets start at the type byte.
  /// </summary>
  internal class DataArgs {
    /// <summary>
    /// The array can be larger than Length, so only its first Length bytes are data.
    /// </summary>
    internal byte[] Bytes;
    internal int Length;
    internal int Position;
    /// <summary>
    /// Offset of the message type byte: 5 for packets from CreateMessage, 0 otherwise.
    /// </summary>
    internal int TypeOffset;

    public DataArgs() { Bytes = new byte[64]; }
    public DataArgs(byte[] data) : this(data, 0, data.Length) {}
    public DataArgs(byte[] data, int offset, int length) {
      // At least 16 bytes are allocated, and the caller's bytes are copied, so later changes to
      // data do not reach this buffer.
      Bytes = new byte[Math.Max(length, 16)];
      Buffer.BlockCopy(data, offset, Bytes, 0, length);
      Length = length;
    }

    private void EnsureCapacity(int count) {
      // Doubles the array, or grows it exactly to fit when doubling is not enough: 64 bytes with
      // 60 used and 100 more wanted becomes 160.
      if (Length + count > Bytes.Length) Array.Resize(ref Bytes, Math.Max(Bytes.Length * 2, Length + count));
    }

    private void EnsureAvailable(int count) {
      // A negative count, such as a string length with the high bit set, is rejected along with
      // any read past Length.
      if (count < 0 || Position + count > Length) throw new ScpException(1105, "Malformed packet: " + count + " bytes wanted at " + Position + " of " + Length + ".");
    }

    private static Encoding GetEncoding(string name) {
      // A null encoding name means UTF-8.
      return name == null ? Encoding.UTF8 : Encoding.GetEncoding(name);
    }

    // writing
    public void WriteByte(byte value) { EnsureCapacity(1); Bytes[Length++] = value; }
    public void WriteLowByte(int value) { WriteByte((byte)value); }
    public void WriteBoolean(bool value) { WriteByte((byte)(value ? 1 : 0)); }
    public void WriteUInt32(int value) { EnsureCapacity(4); SetUInt32At(Length, value); Length += 4; }
    /// <summary>
    /// The high 32 bits go first, keeping big-endian order.
    /// </summary>
    public void WriteUInt64(long value) { WriteUInt32((int)(value >> 32)); WriteUInt32((int)value); }
    public void WriteBytes(byte[] raw) { WriteBytes(raw, 0, raw.Length); }
    public void WriteString(byte[] data) { WriteString(data, 0, data.Length); }
    public void WriteString(byte[] data, int offset, int length) { WriteUInt32(length); WriteBytes(data, offset, length); }
    private void WriteBytes(byte[] data, int offset, int length) { EnsureCapacity(length); Buffer.BlockCopy(data, offset, Bytes, Length, length); Length += length; }
    public void WriteString(string text) { WriteString(text, "UTF-8"); }
    /// <summary>
    /// A null text is written as an empty string.
    /// </summary>
    public void WriteString(string text, string encoding) { WriteString(GetEncoding(encoding).GetBytes(text ?? "")); }
    /// <summary>Writes the 32-bit value at an absolute offset without moving anything.</summary>
    public void SetUInt32At(int offset, int value) {
      // Capacity is not checked here, so the offset must already lie inside the array.
      Bytes[offset] = (byte)(value >> 24); Bytes[offset + 1] = (byte)(value >> 16); Bytes[offset + 2] = (byte)(value >> 8); Bytes[offset + 3] = (byte)value;
    }

    // reading
    public byte ReadByte() { EnsureAvailable(1); return Bytes[Position++]; }
    public bool ReadBoolean() { return ReadByte() != 0; }
    public int ReadUInt32() { EnsureAvailable(4); int value = GetUInt32At(Position); Position += 4; return value; }
    /// <summary>
    /// Each half is widened through uint so the low word's sign bit does not spread into the high
    /// bits.
    /// </summary>
    public long ReadUInt64() { long hi = (uint)ReadUInt32(); return (hi << 32) | (uint)ReadUInt32(); }
    public byte[] ReadStringBytes() { return ReadBytes(ReadUInt32()); }
    public string ReadString() { return ReadString("UTF-8"); }
    public string ReadString(string encoding) { return GetEncoding(encoding).GetString(ReadStringBytes()); }
    public byte[] ReadBytes(int count) { EnsureAvailable(count); byte[] bytes = GetBytes(Position, count); Position += count; return bytes; }
    public void ReadBytes(byte[] target, int offset, int count) { EnsureAvailable(count); Buffer.BlockCopy(Bytes, Position, target, offset, count); Position += count; }

    // positions and views
    public int GetPosition() { return Position; }
    public void Rewind() { Position = 0; }
    public int GetRemaining() { return Length - Position; }
    public int GetUInt32At(int offset) { return CertificateEncoding.ReadInt32BigEndian(Bytes, offset); }
    public byte GetByteAt(int offset) { return Bytes[offset]; }
    public byte[] GetBuffer() { return Bytes; }
    public int GetLength() { return Length; }
    public byte[] ToArray() { return GetBytes(0, Length); }
    public byte[] GetBytes(int offset, int length) { byte[] bytes = new byte[length]; Buffer.BlockCopy(Bytes, offset, bytes, 0, length); return bytes; }
    /// <summary>
    /// Copies from offset up to Length.
    /// </summary>
    public byte[] GetBytes(int offset) { return GetBytes(offset, Length - offset); }
  }
}
