using System;
using System.Collections.Generic;

namespace App.Connections {
  /// <summary>
  /// One SFTP file transfer: the remote handle, the local stream, the offset reached and the
  /// request pipeline state S. Remote times are kept in seconds and handed out in milliseconds
  /// for the local file.
  /// </summary>
  internal sealed class RemoteTransfer {
    /// <summary>
    /// The pipeline state of a transfer: the step it is in and the ids of its requests still
    /// waiting for a reply, oldest first.
    /// </summary>
    internal sealed class Pipeline {
      private int step = 0;
      private int limit = 1;
      private readonly List<int> outstanding = new List<int>();
      internal FileAttributes aen = null;

      internal void d(int maxOutstanding) { limit = maxOutstanding; }
      internal void t(int value) { step = value; }
      internal int f() { return step; }
      /// <summary>True while as many requests wait as allowed, so no new one is sent.</summary>
      internal bool q() { return outstanding.Count >= limit; }
      internal void k(int requestId) { outstanding.Add(requestId); }
      internal void s(int requestId) { outstanding.Remove(requestId); }
      internal int O() { return outstanding.Count; }
      internal int j() { return outstanding.Count > 0 ? outstanding[0] : int.MaxValue; }
    }

    internal Pipeline S = new Pipeline();
    private string remotePath;
    private string localPath = "";
    private byte[] handle;
    private long offset = 0;
    private long size = 0;
    private long sent = 0;
    private long modified = 0, accessed = 0, created = 0;
    private TransferStream output = null, input = null;
    private bool closeOutput = true, closeInput = true, closed = false;
    private UnixTime deadline = null;

    internal RemoteTransfer(string remoteName, byte[] remoteHandle) {
      remotePath = remoteName;
      handle = remoteHandle;
    }

    /// <summary>
    /// Opens a local file for upload from byte start; size[0] gets the bytes left to send.
    /// </summary>
    internal static TransferStream H(string path, long[] size, long start) {
      try {
        LocalFileReader reader = new LocalFileReader(path, start);
        size[0] = Math.Max(0L, reader.y() - start);
        return reader;
      } catch (System.IO.IOException e) {
        throw new ScpException(303, "Cannot open LocalFile: " + ScpException.p(e));
      }
    }

    internal string m() { return remotePath; }
    internal void t(string value) { remotePath = value; }
    internal string j() { return localPath; }
    internal void v(string value) { localPath = value; }
    internal byte[] k() { return handle; }
    internal void j(byte[] value) { handle = value; }
    internal long d() { return offset; }
    internal void p(long value) { offset = value; }
    internal long L() { return size; }
    internal void U(long value) { size = value; }
    internal long E() { return sent; }
    internal void w(long value) { sent = value; }
    internal void b(long seconds) { modified = seconds; }
    internal long b() { return modified * 1000L; }
    internal void H(long seconds) { accessed = seconds; }
    internal long f() { return accessed * 1000L; }
    internal void G(long seconds) { created = seconds; }
    internal long n() { return created * 1000L; }
    internal UnixTime c() { return deadline; }
    internal void O(UnixTime value) { deadline = value; }
    internal TransferStream A() { return output; }
    internal TransferStream q() { return input; }
    internal bool U() { return closed; }

    /// <summary>
    /// Sets the stream a download is written to.
    /// </summary>
    internal void j(TransferStream stream, bool closeAfter) {
      output = stream;
      closeOutput = closeAfter;
    }

    /// <summary>
    /// Opens the local file a download is written to. A download resumed at a nonzero offset
    /// appends; otherwise an existing file is only replaced when overwrite is set.
    /// </summary>
    internal void x(string path, bool overwrite) {
      localPath = path;
      if (offset == 0L && !overwrite && new LocalPath(path).L()) {
        throw new ScpException(1102, "Cannot download file: LocalFile exists and Overwrite is set to false.");
      }
      try {
        j(new LocalFileWriter(path, offset > 0L), true);
      } catch (System.IO.IOException e) {
        throw new ScpException(306, "Cannot create file: " + ScpException.p(e));
      }
    }

    /// <summary>
    /// Sets the stream an upload is read from.
    /// </summary>
    internal void p(string path, TransferStream stream, bool closeAfter) {
      localPath = path;
      input = stream;
      closeInput = closeAfter;
    }

    /// <summary>
    /// Ends the transfer: flushes the output and closes the streams it owns.
    /// </summary>
    internal void p() {
      if (closed) return;
      closed = true;
      try {
        if (output != null) {
          output.l();
          if (closeOutput) output.W();
        }
        if (input != null && closeInput) input.W();
      } catch (System.IO.IOException e) {
        throw new ScpException(304, "Cannot close LocalFile: " + ScpException.p(e));
      }
    }
  }
}
