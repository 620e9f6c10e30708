using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// String and byte helpers (the server file calls this class StringUtil).
  /// Text conversions: Yd/YI map each char to one byte (ISO-8859-1), YB/YE/Yt and ToBytes/ToText use UTF-8.
  /// </summary>
  internal static class CertificateEncoding {
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>True for null or "".</summary>
    internal static bool Yv(string value) { return value == null || value.Length == 0; }

    /// <summary>Equal ignoring case; two nulls are equal.</summary>
    internal static bool D(string a, string b) {
      return a == null ? b == null : b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ordinal equality; two nulls are equal.</summary>
    internal static bool AreEqual(string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }

    /// <summary>True when list holds value (compared as D does).</summary>
    internal static bool G(string[] list, string value) {
      if (list != null) foreach (string item in list) if (D(item, value)) return true;
      return false;
    }

    /// <summary>Splits at each separator, keeping empty pieces: "a,,b" gives a, "", b.</summary>
    internal static string[] s(string text, string separator) { return o(text, separator, false, true); }

    /// <summary>Splits at each separator and drops empty pieces; trim trims each piece first.</summary>
    internal static string[] U(string text, string separator, bool trim) { return o(text, separator, trim, false); }

    /// <summary>
    /// Splits text at each occurrence of separator. trim trims each piece; empty pieces (after
    /// trimming) are kept only when keepEmpty is set. Null text gives no pieces.
    /// </summary>
    internal static string[] o(string text, string separator, bool trim, bool keepEmpty) {
      List<string> result = new List<string>();
      if (text == null) return result.ToArray();
      foreach (string piece in text.Split(new string[] { separator }, StringSplitOptions.None)) {
        string item = trim ? piece.Trim() : piece;
        if (keepEmpty || item.Length > 0) result.Add(item);
      }
      return result.ToArray();
    }

    /// <summary>Joins the parts with separator between them.</summary>
    internal static string z(string[] parts, string separator) { return parts == null ? "" : string.Join(separator, parts); }

    /// <summary>The characters from begin up to (not including) end.</summary>
    internal static string j(string text, int begin, int end) { return text.Substring(begin, end - begin); }

    /// <summary>The characters from begin to the end.</summary>
    internal static string t(string text, int begin) { return text.Substring(begin); }

    /// <summary>Decodes base64 text (white space allowed).</summary>
    internal static byte[] t(string base64) { return Convert.FromBase64String(base64); }

    /// <summary>Parses a whole number in the given radix (2, 8, 10 or 16).</summary>
    internal static long a(string text, int radix) { return Convert.ToInt64(text.Trim(), radix); }

    /// <summary>Parses a decimal whole number.</summary>
    internal static long Yr(string text) { return a(text, 10); }

    /// <summary>A copy of count bytes of data from offset.</summary>
    internal static byte[] h(byte[] data, int offset, int count) {
      byte[] copy = new byte[count];
      Buffer.BlockCopy(data, offset, copy, 0, count);
      return copy;
    }

    /// <summary>
    /// Encodes data by mode: 4 base64 in lines of 64 chars joined by CRLF, 6 the MD5 digest,
    /// 8 lower-case hex digits (as ASCII bytes). Other modes are refused.
    /// </summary>
    internal static byte[] h(int mode, byte[] data) {
      switch (mode) {
        case 4: {
          string text = Convert.ToBase64String(data);
          StringBuilder lines = new StringBuilder();
          for (int i = 0; i < text.Length; i += 64) {
            if (i > 0) lines.Append("\r\n");
            lines.Append(text, i, Math.Min(64, text.Length - i));
          }
          return Yd(lines.ToString());
        }
        case 6:
          using (MD5 md5 = MD5.Create()) return md5.ComputeHash(data);
        case 8: {
          StringBuilder hex = new StringBuilder(data.Length * 2);
          foreach (byte b in data) hex.Append(b.ToString("x2"));
          return Yd(hex.ToString());
        }
      }
      throw new ArgumentException("Unknown encoding mode " + mode + ".");
    }

    /// <summary>
    /// Armors data between BEGIN and END lines naming label, the body encoded by h(mode); mode 4 gives
    /// the SSH2 public key file form (RFC 4716): "---- BEGIN label ----", base64 lines, "---- END label ----".
    /// </summary>
    internal static byte[] q(byte[] data, string label, int mode) {
      return Yd("---- BEGIN " + label + " ----\r\n" + YI(h(mode, data)) + "\r\n---- END " + label + " ----\r\n");
    }

    /// <summary>True when both arrays hold the same bytes (two nulls are equal).</summary>
    internal static bool m(byte[] a, byte[] b) {
      if (a == null || b == null) return a == b;
      if (a.Length != b.Length) return false;
      for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }

    /// <summary>The big-endian 32-bit integer at offset.</summary>
    internal static int E(byte[] data, int offset) {
      return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    /// <summary>value as hex digits, two per byte for the low size bytes, upper-case when upper.</summary>
    internal static string Y(long value, int size, bool upper) {
      string hex = value.ToString(upper ? "X" : "x").PadLeft(size * 2, '0');
      return hex.Substring(hex.Length - size * 2);
    }

    /// <summary>The current time in seconds since 1970 (UTC).</summary>
    internal static long Y() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L; }

    /// <summary>Text to bytes, one byte per char (ISO-8859-1).</summary>
    internal static byte[] Yd(string text) { return text == null ? new byte[0] : Latin1.GetBytes(text); }

    /// <summary>Bytes to text, one char per byte (ISO-8859-1).</summary>
    internal static string YI(byte[] data) { return data == null ? "" : Latin1.GetString(data); }

    /// <summary>Text to UTF-8 bytes.</summary>
    internal static byte[] YB(string text) { return ToBytes(text); }

    /// <summary>UTF-8 bytes to text.</summary>
    internal static string YE(byte[] data) { return ToText(data); }

    /// <summary>Text to UTF-8 bytes.</summary>
    internal static byte[] Yt(string text) { return ToBytes(text); }

    /// <summary>Text to UTF-8 bytes; null gives none.</summary>
    internal static byte[] ToBytes(string text) { return text == null ? new byte[0] : Encoding.UTF8.GetBytes(text); }

    /// <summary>UTF-8 bytes to text; null gives "".</summary>
    internal static string ToText(byte[] data) { return data == null ? "" : Encoding.UTF8.GetString(data); }
  }
}
