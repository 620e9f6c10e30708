using System.IO;

namespace App.Connections {
  /// <summary>
  /// Base of the data streams a transfer reads from or writes to; a subclass sets stream.
  /// </summary>
  internal abstract class TransferStream {
    protected internal Stream stream;

    /// <summary>Reads up to count bytes into buffer at offset; -1 at the end of the data.</summary>
    public virtual int Read(byte[] buffer, int offset, int count) {
      if (count == 0) return 0;
      int read = stream.Read(buffer, offset, count);
      return read > 0 ? read : -1;
    }

    /// <summary>Writes count bytes of buffer from offset.</summary>
    public virtual void Write(byte[] buffer, int offset, int count) { stream.Write(buffer, offset, count); }

    /// <summary>Writes all of data.</summary>
    public void Write(byte[] data) { Write(data, 0, data.Length); }

    /// <summary>Flushes written data.</summary>
    public virtual void Flush() { stream.Flush(); }

    /// <summary>Closes the stream.</summary>
    public virtual void Close() { stream.Close(); }

    /// <summary>The total length of the data.</summary>
    public virtual long GetLength() { return stream.Length; }
  }

  /// <summary>Reads from a byte array.</summary>
  internal sealed class ByteArrayReader : TransferStream {
    internal ByteArrayReader(byte[] data) { stream = new MemoryStream(data, false); }
  }
}
