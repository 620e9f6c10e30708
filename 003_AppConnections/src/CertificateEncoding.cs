using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// String and byte helpers.
  /// Text conversions: ToLatin1Bytes/FromLatin1Bytes map each char to one byte (ISO-8859-1), ToUtf8Bytes/FromUtf8Bytes use UTF-8.
  /// </summary>
  internal static class CertificateEncoding {
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>True for null or "".</summary>
    internal static bool IsNullOrEmpty(string value) { return value == null || value.Length == 0; }

    /// <summary>Equal ignoring case; two nulls are equal.</summary>
    internal static bool EqualsIgnoreCase(string first, string second) {
      return first == null ? second == null : second != null && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ordinal equality; two nulls are equal.</summary>
    internal static bool AreEqual(string first, string second) { return string.Equals(first, second, StringComparison.Ordinal); }

    /// <summary>True when list holds value (compared as EqualsIgnoreCase does).</summary>
    internal static bool ContainsIgnoreCase(string[] list, string value) {
      if (list != null) foreach (string item in list) if (EqualsIgnoreCase(item, value)) return true;
      return false;
    }

    /// <summary>Splits at each separator, keeping empty pieces: "a,,b" gives a, "", b.</summary>
    internal static string[] Split(string text, string separator) { return Split(text, separator, false, true); }

    /// <summary>Splits at each separator and drops empty pieces; trim trims each piece first.</summary>
    internal static string[] SplitNonEmpty(string text, string separator, bool trim) { return Split(text, separator, trim, false); }

    /// <summary>
    /// Splits text at each occurrence of separator. trim trims each piece; empty pieces (after
    /// trimming) are kept only when keepEmpty is set. Null text gives no pieces.
    /// </summary>
    internal static string[] Split(string text, string separator, bool trim, bool keepEmpty) {
      List<string> result = new List<string>();
      if (text == null) return result.ToArray();
      foreach (string piece in text.Split(new string[] { separator }, StringSplitOptions.None)) {
        string item = trim ? piece.Trim() : piece;
        if (keepEmpty || item.Length > 0) result.Add(item);
      }
      return result.ToArray();
    }

    /// <summary>Joins the parts with separator between them.</summary>
    internal static string Join(string[] parts, string separator) { return parts == null ? "" : string.Join(separator, parts); }

    /// <summary>The characters from begin up to (not including) end.</summary>
    internal static string SubstringRange(string text, int begin, int end) { return text.Substring(begin, end - begin); }

    /// <summary>The characters from begin to the end.</summary>
    internal static string SubstringFrom(string text, int begin) { return text.Substring(begin); }

    /// <summary>Decodes base64 text (white space allowed).</summary>
    internal static byte[] FromBase64(string base64) { return Convert.FromBase64String(base64); }

    /// <summary>Parses a whole number in the given radix (2, 8, 10 or 16).</summary>
    internal static long ParseLong(string text, int radix) { return Convert.ToInt64(text.Trim(), radix); }

    /// <summary>Parses a decimal whole number.</summary>
    internal static long ParseLong(string text) { return ParseLong(text, 10); }

    /// <summary>A copy of count bytes of data from offset.</summary>
    internal static byte[] CopyBytes(byte[] data, int offset, int count) {
      byte[] copy = new byte[count];
      Buffer.BlockCopy(data, offset, copy, 0, count);
      return copy;
    }

    /// <summary>
    /// Encodes data by mode: 4 base64 in lines of 64 chars joined by CRLF, 6 the MD5 digest,
    /// 8 lower-case hex digits (as ASCII bytes). Other modes are refused.
    /// </summary>
    internal static byte[] Encode(int mode, byte[] data) {
      switch (mode) {
        case 4: {
          string text = Convert.ToBase64String(data);
          StringBuilder lines = new StringBuilder();
          for (int i = 0; i < text.Length; i += 64) {
            if (i > 0) lines.Append("\r\n");
            lines.Append(text, i, Math.Min(64, text.Length - i));
          }
          return ToLatin1Bytes(lines.ToString());
        }
        case 6:
          using (MD5 md5 = MD5.Create()) return md5.ComputeHash(data);
        case 8: {
          StringBuilder hex = new StringBuilder(data.Length * 2);
          foreach (byte b in data) hex.Append(b.ToString("x2"));
          return ToLatin1Bytes(hex.ToString());
        }
      }
      throw new ArgumentException("Unknown encoding mode " + mode + ".");
    }

    /// <summary>
    /// Armors data between BEGIN and END lines naming label, the body encoded by Encode(mode); mode 4 gives
    /// the SSH2 public key file form (RFC 4716): "---- BEGIN label ----", base64 lines, "---- END label ----".
    /// </summary>
    internal static byte[] Armor(byte[] data, string label, int mode) {
      return ToLatin1Bytes("---- BEGIN " + label + " ----\r\n" + FromLatin1Bytes(Encode(mode, data)) + "\r\n---- END " + label + " ----\r\n");
    }

    /// <summary>True when both arrays hold the same bytes (two nulls are equal).</summary>
    internal static bool BytesEqual(byte[] first, byte[] second) {
      if (first == null || second == null) return first == second;
      if (first.Length != second.Length) return false;
      for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
      return true;
    }

    /// <summary>The big-endian 32-bit integer at offset.</summary>
    internal static int ReadInt32BigEndian(byte[] data, int offset) {
      return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    /// <summary>value as hex digits, two per byte for the low size bytes, upper-case when upper.</summary>
    internal static string FormatHex(long value, int size, bool upper) {
      string hex = value.ToString(upper ? "X" : "x").PadLeft(size * 2, '0');
      return hex.Substring(hex.Length - size * 2);
    }

    /// <summary>The current time in seconds since 1970 (UTC).</summary>
    internal static long GetUnixTimeSeconds() { return (DateTime.UtcNow.Ticks - UnixTime.Epoch.Ticks) / TimeSpan.TicksPerSecond; }

    /// <summary>Text to bytes, one byte per char (ISO-8859-1).</summary>
    internal static byte[] ToLatin1Bytes(string text) { return text == null ? new byte[0] : Latin1.GetBytes(text); }

    /// <summary>Bytes to text, one char per byte (ISO-8859-1).</summary>
    internal static string FromLatin1Bytes(byte[] data) { return data == null ? "" : Latin1.GetString(data); }

    /// <summary>Text to UTF-8 bytes; null gives none.</summary>
    internal static byte[] ToUtf8Bytes(string text) { return text == null ? new byte[0] : Encoding.UTF8.GetBytes(text); }

    /// <summary>UTF-8 bytes to text; null gives "".</summary>
    internal static string FromUtf8Bytes(byte[] data) { return data == null ? "" : Encoding.UTF8.GetString(data); }
  }
}
