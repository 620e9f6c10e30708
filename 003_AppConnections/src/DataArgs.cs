using System;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// The SSH wire-format buffer (RFC 4251 types), also used for SFTP packets. Writers append at the
  /// end, readers move a read position. Packets made by PacketTypeHelper.lo keep five header bytes
  /// (length, padding length) before the message type; received packets start at the type byte.
  /// </summary>
  internal class DataArgs {
    internal byte[] a;
    internal int c;
    internal int e;
    internal int Ty;

    public DataArgs() { a = new byte[64]; }
    public DataArgs(byte[] data) : this(data, 0, data.Length) {}
    public DataArgs(byte[] data, int offset, int length) {
      a = new byte[Math.Max(length, 16)];
      Buffer.BlockCopy(data, offset, a, 0, length);
      c = length;
    }

    private void Need(int n) {
      if (c + n > a.Length) Array.Resize(ref a, Math.Max(a.Length * 2, c + n));
    }

    private void Has(int n) {
      if (n < 0 || e + n > c) throw new ScpException(1105, "Malformed packet: " + n + " bytes wanted at " + e + " of " + c + ".");
    }

    private static Encoding Enc(string name) {
      return name == null ? Encoding.UTF8 : Encoding.GetEncoding(name);
    }

    // writing
    public void s(byte v) { Need(1); a[c++] = v; }
    public void i(int v) { s((byte)v); }
    public void H(bool v) { s((byte)(v ? 1 : 0)); }
    public void G(int v) { Need(4); T(c, v); c += 4; }
    public void L(long v) { G((int)(v >> 32)); G((int)v); }
    public void t(byte[] raw) { n(raw, 0, raw.Length, false); }
    public void Z(byte[] data) { n(data, 0, data.Length); }
    public void n(byte[] data, int offset, int length) { G(length); n(data, offset, length, false); }
    private void n(byte[] data, int offset, int length, bool unused) { Need(length); Buffer.BlockCopy(data, offset, a, c, length); c += length; }
    public void v(string text) { W(text, "UTF-8"); }
    public void W(string text, string encoding) { Z(Enc(encoding).GetBytes(text ?? "")); }
    /// <summary>Writes the 32-bit value at an absolute offset without moving anything.</summary>
    public void T(int offset, int v) {
      a[offset] = (byte)(v >> 24); a[offset + 1] = (byte)(v >> 16); a[offset + 2] = (byte)(v >> 8); a[offset + 3] = (byte)v;
    }

    // reading
    public byte b() { Has(1); return a[e++]; }
    public bool V() { return b() != 0; }
    public int n() { Has(4); int v = p(e); e += 4; return v; }
    public long X() { long hi = (uint)n(); return (hi << 32) | (uint)n(); }
    public byte[] Y() { return Jd(n()); }
    public string h() { return Jp("UTF-8"); }
    public string Jp(string encoding) { return Enc(encoding).GetString(Y()); }
    public byte[] Jd(int count) { Has(count); byte[] r = m(e, count); e += count; return r; }
    public void V(byte[] target, int offset, int count) { Has(count); Buffer.BlockCopy(a, e, target, offset, count); e += count; }

    // positions and views
    public int f() { return e; }
    public void o() { e = 0; }
    public int I() { return c - e; }
    public int p(int offset) { return CertificateEncoding.ReadInt32BigEndian(a, offset); }
    public byte d(int offset) { return a[offset]; }
    public byte[] E() { return a; }
    public int W() { return c; }
    public byte[] k() { return m(0, c); }
    public byte[] m(int offset, int length) { byte[] r = new byte[length]; Buffer.BlockCopy(a, offset, r, 0, length); return r; }
    public byte[] O(int offset) { return m(offset, c - offset); }
  }
}
