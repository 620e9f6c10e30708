using System;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// A growing byte buffer. Incoming data is appended as it arrives and complete messages are
  /// taken off the front, so a message split across reads is handed on only once whole.
  /// </summary>
  internal sealed class PacketBuffer {
    private byte[] data = new byte[256];
    private int count = 0;

    private void EnsureCapacity(int extra) {
      if (count + extra <= data.Length) return;
      Array.Resize(ref data, Math.Max(data.Length * 2, count + extra));
    }

    internal void Append(byte value) {
      EnsureCapacity(1);
      data[count++] = value;
    }

    internal void Append(byte[] bytes) {
      EnsureCapacity(bytes.Length);
      Array.Copy(bytes, 0, data, count, bytes.Length);
      count += bytes.Length;
    }

    internal void Append(string text) {
      Append(Encoding.UTF8.GetBytes(text));
    }

    internal int GetCount() {
      return count;
    }

    internal int GetByteAt(int index) {
      return data[index];
    }

    /// <summary>
    /// The bytes from start up to, not including, end.
    /// </summary>
    internal byte[] GetRange(int start, int end) {
      byte[] part = new byte[end - start];
      Array.Copy(data, start, part, 0, part.Length);
      return part;
    }

    internal void Remove(int start, int length) {
      Array.Copy(data, start + length, data, start, count - start - length);
      count -= length;
    }

    /// <summary>
    /// The index where pattern first starts, or -1.
    /// </summary>
    internal int IndexOf(byte[] pattern) {
      return ByteSearch.IndexOf(data, count, pattern);
    }

    internal byte[] ToArray() {
      return GetRange(0, count);
    }
  }
}
