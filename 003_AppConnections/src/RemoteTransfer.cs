using System;
using System.Collections.Generic;

namespace App.Connections {
  /// <summary>
  /// One SFTP file transfer: the remote handle, the local stream, the offset reached and the
  /// request pipeline State. Remote times are kept in seconds and handed out in milliseconds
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
      internal FileAttributes RemoteAttributes = null;

      internal void SetLimit(int maxOutstanding) { limit = maxOutstanding; }
      internal void SetStep(int value) { step = value; }
      internal int GetStep() { return step; }
      /// <summary>True while as many requests wait as allowed, so no new one is sent.</summary>
      internal bool IsFull() { return outstanding.Count >= limit; }
      internal void AddRequest(int requestId) { outstanding.Add(requestId); }
      internal void RemoveRequest(int requestId) { outstanding.Remove(requestId); }
      internal int GetOutstandingCount() { return outstanding.Count; }
      internal int GetOldestRequestId() { return outstanding.Count > 0 ? outstanding[0] : int.MaxValue; }
    }

    internal Pipeline State = new Pipeline();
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
    internal static TransferStream OpenUploadFile(string path, long[] size, long start) {
      try {
        LocalFileReader reader = new LocalFileReader(path, start);
        size[0] = Math.Max(0L, reader.GetLength() - start);
        return reader;
      } catch (System.IO.IOException e) {
        throw new ScpException(303, "Cannot open LocalFile: " + ScpException.GetErrorText(e));
      }
    }

    internal string GetRemotePath() { return remotePath; }
    internal void SetRemotePath(string value) { remotePath = value; }
    internal string GetLocalPath() { return localPath; }
    internal void SetLocalPath(string value) { localPath = value; }
    internal byte[] GetHandle() { return handle; }
    internal void SetHandle(byte[] value) { handle = value; }
    internal long GetOffset() { return offset; }
    internal void SetOffset(long value) { offset = value; }
    internal long GetSize() { return size; }
    internal void SetSize(long value) { size = value; }
    internal long GetSent() { return sent; }
    internal void SetSent(long value) { sent = value; }
    internal void SetModifiedSeconds(long seconds) { modified = seconds; }
    internal long GetModifiedMillis() { return modified * 1000L; }
    internal void SetAccessedSeconds(long seconds) { accessed = seconds; }
    internal long GetAccessedMillis() { return accessed * 1000L; }
    internal void SetCreatedSeconds(long seconds) { created = seconds; }
    internal long GetCreatedMillis() { return created * 1000L; }
    internal UnixTime GetDeadline() { return deadline; }
    internal void SetDeadline(UnixTime value) { deadline = value; }
    internal TransferStream GetOutput() { return output; }
    internal TransferStream GetInput() { return input; }
    internal bool IsClosed() { return closed; }

    /// <summary>
    /// Sets the stream a download is written to.
    /// </summary>
    internal void SetOutput(TransferStream stream, bool closeAfter) {
      output = stream;
      closeOutput = closeAfter;
    }

    /// <summary>
    /// Opens the local file a download is written to. A download resumed at a nonzero offset
    /// appends; otherwise an existing file is only replaced when overwrite is set.
    /// </summary>
    internal void OpenOutputFile(string path, bool overwrite) {
      localPath = path;
      if (offset == 0L && !overwrite && new LocalPath(path).Exists()) {
        throw new ScpException(1102, "Cannot download file: LocalFile exists and Overwrite is set to false.");
      }
      try {
        SetOutput(new LocalFileWriter(path, offset > 0L), true);
      } catch (System.IO.IOException e) {
        throw new ScpException(306, "Cannot create file: " + ScpException.GetErrorText(e));
      }
    }

    /// <summary>
    /// Sets the stream an upload is read from.
    /// </summary>
    internal void SetInput(string path, TransferStream stream, bool closeAfter) {
      localPath = path;
      input = stream;
      closeInput = closeAfter;
    }

    /// <summary>
    /// Ends the transfer: flushes the output and closes the streams it owns.
    /// </summary>
    internal void Close() {
      if (closed) return;
      closed = true;
      try {
        if (output != null) {
          output.Flush();
          if (closeOutput) output.Close();
        }
        if (input != null && closeInput) input.Close();
      } catch (System.IO.IOException e) {
        throw new ScpException(304, "Cannot close LocalFile: " + ScpException.GetErrorText(e));
      }
    }
  }
}
