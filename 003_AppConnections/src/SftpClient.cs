/*
 * Runs an SFTP session over one SSH "session" channel and carries out one numbered action at a
 * time: connect, list, delete, rename, create or remove directories, change directory, read or set
 * attributes, and download or upload files. The public methods mostly set targetPath and call
 * ExecuteAction, which refuses to start while currentAction is nonzero, connects first when needed
 * and restores the previous action when done. CreatePacket builds each request and SendPacket
 * fills in its length and a new request id. OnChannelData reassembles the server's replies into
 * receivedPackets, and ReceiveResponse takes them in order and checks their id, type and status.
 * Transfers either wait for each reply (the Sync methods) or keep several requests in flight per
 * file through a numbered step machine (the Async methods), and pairs queued in pendingTransfers
 * run up to simultaneousTransferLimit at a time. Progress, listings and errors go out through the
 * optional listener.
 */
using System;
using System.Collections;
using System.Text;

namespace App.Connections {
  internal sealed class SftpClient : SshClient {

    /// <summary>
    /// Set during connect to the lower of requestedVersion and the server's version, and read by
    /// nearly every packet builder: from 4 up STAT carries an extra word and MKDIR an extra byte,
    /// and from 5 up OPEN carries an access word before its flags.
    /// </summary>
    public int NegotiatedVersion = 0;

    /// <summary>
    /// Version sent in the INIT packet; the ProtocolVersion option reads and sets it, and a change
    /// only takes effect at the next connect.
    /// </summary>
    private int requestedVersion = 3;

    /// <summary>
    /// Only 0 or 1 are accepted by SetTransferMode. With 1, transferred data goes through
    /// line-ending conversion when the two EOLs differ, and from version 4 up OPEN gets an extra
    /// flag bit.
    /// </summary>
    private int transferMode = 0;

    /// <summary>
    /// True while SendPacket is writing one packet to the channel; a second sender spins on it so
    /// the bytes of two packets never interleave.
    /// </summary>
    private bool sending = false;

    /// <summary>
    /// Raised while a caller waits for a reply and lowered, with waiters pulsed, once the wait
    /// ends, even when it ends in an exception.
    /// </summary>
    private bool waiting = false;

    /// <summary>
    /// Set by Abort and cleared when ExecuteAction starts a new action. ThrowIfInterrupted turns it
    /// into error 301, and the async transfer loops use it to move each file toward its closing
    /// steps.
    /// </summary>
    private bool interrupted = false;

    /// <summary>
    /// Status code of the last STATUS reply read by ReceiveResponse. Callers that allow one nonzero
    /// status (end of file or no such file) read it afterwards to tell which case they got, so
    /// SendAndReceive resets it to 0 first.
    /// </summary>
    private int lastStatusCode = 0;

    private int lastResponseId = 0;

    /// <summary>
    /// Number of the running action, 0 when idle. Besides the busy check, OpenRemoteFile and the
    /// upload loops branch on it to pick open flags (3 download, 4 upload, 5 resume, 12 attribute
    /// update).
    /// </summary>
    private int currentAction = 0;

    /// <summary>
    /// Channel opened by the connect action; every request and reply of the session goes through
    /// it.
    /// </summary>
    private SshChannel sftpChannel = null;

    /// <summary>
    /// When true, connect and change directory replace remotePath with the server's canonical form
    /// from REALPATH; the DisableRealPath option sets the inverse.
    /// </summary>
    private bool resolveRemotePath = true;

    /// <summary>
    /// Working directory on the server. Relative names are joined to it by CombinePath, and paths
    /// returned by ResolvePath always end with the SFTP separator, so joining does not need to add
    /// one.
    /// </summary>
    private string remotePath = "";

    /// <summary>
    /// Name of the file for single transfers, renames and attribute calls; during a listing it is
    /// also used as a mask that entry names must match, and when empty every entry is kept.
    /// </summary>
    private string remoteFile = "";

    /// <summary>
    /// Argument slot filled by ChangeDirectory, DeleteFile, MakeDirectory, RemoveDirectory and
    /// RenameFile just before they run their action; ExecuteAction empties it afterwards unless the
    /// finishing action is the connect action.
    /// </summary>
    private string targetPath = "";

    private string localFile = "";

    private bool ignoreMaskCase = true;

    /// <summary>
    /// When set, a single-file download writes here instead of opening localFile; whether it is
    /// closed afterwards depends on CloseCallerStreams.
    /// </summary>
    private TransferStream downloadStream = null;

    /// <summary>
    /// When set, a single-file upload reads from here instead of localFile; the transfer size then
    /// stays unknown, so progress is reported as -1.
    /// </summary>
    private TransferStream uploadStream = null;

    /// <summary>
    /// Offset at which the single-file transfer starts; it is reset to 0 once that transfer has
    /// started, so a later action starts at 0 unless it is set again.
    /// </summary>
    private long startOffset = 0L;

    /// <summary>
    /// Size of each READ or WRITE request, kept between 4096 and 131072 by SetFileBufferSize.
    /// </summary>
    private int fileBufferSize = 0;

    /// <summary>
    /// Holds the 4-byte big-endian length prefix of the next incoming packet, which may arrive
    /// split over several channel data events.
    /// </summary>
    private byte[] lengthBuffer = null;

    private int lengthBytesRead = 0;

    private int packetLength = 0;

    /// <summary>
    /// Receives the body of the incoming packet; OnChannelData enlarges it when a packet is longer.
    /// </summary>
    private byte[] packetBuffer = null;

    private int packetBytesRead = 0;

    /// <summary>
    /// Complete incoming packets in arrival order. OnChannelData appends, and ReceiveResponse
    /// removes only the first one, so replies must be read in the order they arrive.
    /// </summary>
    private ArrayList receivedPackets = new ArrayList();

    /// <summary>
    /// 0 while the length prefix is being collected, 1 while the body is being copied.
    /// </summary>
    private int readState = 0;

    /// <summary>
    /// Counter stamped into each outgoing packet except INIT. Right after SendPacket it holds the
    /// id just sent, which the transfer loops record as the outstanding request.
    /// </summary>
    private int requestId = 0;

    /// <summary>
    /// Handle from OPENDIR, or the empty array when no directory is open; CloseHandle skips the
    /// empty value.
    /// </summary>
    private byte[] directoryHandle = SessionState.EmptyBytes;

    /// <summary>
    /// Cached server attributes of remoteFile. SetRemoteFile clears it, GetAttributes fills it on
    /// demand, and the attribute-update action requires it to be set.
    /// </summary>
    private FileAttributes attributes = null;

    /// <summary>
    /// When not empty, it overrides every format passed to FormatFileTime.
    /// </summary>
    private string fileTimeFormat = "";

    /// <summary>
    /// Entries of the last listing, filled by AddDirectoryEntry and cleared at the start of a
    /// listing and on every change of directory.
    /// </summary>
    private ArrayList directoryListing = new ArrayList();

    private bool overwrite = false;

    /// <summary>
    /// Switches CombinePath to plain "/" joining, which keeps backslashes as part of names, and
    /// makes GetPathSeparator test for "/" on a system whose local separator is a backslash.
    /// </summary>
    private bool allowBackslash = false;

    /// <summary>
    /// Chooses between the pipelined Async transfer methods and the one-request-at-a-time Sync
    /// methods.
    /// </summary>
    private bool asyncTransfer = true;

    /// <summary>
    /// When true, downloads copy the server's times onto the local file and uploads send the local
    /// file's times to the server after closing it.
    /// </summary>
    private bool preserveFileTime = false;

    /// <summary>
    /// Limit on unanswered requests per file in the async loops; State.IsFull is checked before any
    /// new request is sent.
    /// </summary>
    private int maxOutstandingPackets = 8;

    private SftpEventListener listener = null;

    /// <summary>
    /// Line-ending bytes of the server; replaced during connect if a version above 3 announces a
    /// "newline" extension.
    /// </summary>
    private byte[] serverEol = SessionState.RemoteLineEnd;

    private byte[] localEol = SessionState.LocalLineEnd;

    /// <summary>
    /// When true, an upload that reads no data keeps polling its input until no data has arrived
    /// for realTimeUploadAgeLimit seconds, which suits files that are still growing.
    /// </summary>
    private bool realTimeUpload = false;

    /// <summary>
    /// When false, ThrowIfInterrupted does nothing, though the async loops still read interrupted
    /// directly.
    /// </summary>
    private bool checkInterrupt = true;

    private int realTimeUploadAgeLimit = 1;

    /// <summary>
    /// Flat list of pairs added by EnqueueTransfer: remote path at even indexes and local path
    /// right after it. Consumers always take two entries at once, so the pair order must be kept.
    /// </summary>
    private ArrayList pendingTransfers = new ArrayList();

    /// <summary>
    /// Number of queued transfers that may be open at the same time.
    /// </summary>
    private int simultaneousTransferLimit = 5;

    /// <summary>
    /// Only the values 2 and 3 are sent, as an extra byte after the path in REALPATH requests;
    /// other values send the plain request.
    /// </summary>
    private int realPathControlFlag = 1;

    /// <summary>
    /// Largest accepted incoming packet length, or the packet buffer length when that is larger.
    /// </summary>
    internal const int MaxPacketLength = 262144;

    /// <summary>
    /// Names hidden from listings, compared in lower case; set from a comma-separated option.
    /// </summary>
    private string[] ignoreEntries = new string[0];

    /// <summary>
    /// A target that implements SftpEventListener becomes the listener. SetFileBufferSize allocates
    /// packetBuffer here, so it exists before any channel data can arrive, and the window and
    /// packet size match MaxPacketLength.
    /// </summary>
    public SftpClient(object target, object owner) : base(target, owner) {
      if (target is SftpEventListener) {
        listener = (SftpEventListener) target;
      }

      lengthBuffer = new byte[4];
      SetBlocking(true);
      SetThrowErrors(true);
      SetFileBufferSize(32768);
      SetEncodingName("UTF-8");
      this.SetWindowSize(262144);
      this.SetMaxPacketSize(262144);
    }

    /// <summary>
    /// With allowBackslash, an absolute relative path wins and otherwise a "/" is inserted only
    /// when needed: "/home/u" and "a\b" give "/home/u/a\b". Otherwise Path.Combine joins the parts
    /// and every backslash is turned into the SFTP separator, so on a backslash system "dir" and
    /// "f" become "dir/f". Path.Combine throws on null arguments, so that branch needs non-null
    /// input.
    /// </summary>
    private string CombinePath(string basePath, string relativePath) {
      if (allowBackslash) {
        if (basePath == null) basePath = "";
        if (relativePath == null) relativePath = "";
        if (relativePath.StartsWith("/")) {
          return relativePath;
        }

        if (basePath.Length > 0 && !basePath.EndsWith("/")) basePath += "/";
        return basePath + relativePath;
      } else {
        string combined = System.IO.Path.Combine(basePath, relativePath);
        return combined.Replace("\\", KexUtil.SftpPathSeparator);
      }
    }

    /// <summary>
    /// Keeps the listener in step with the event target, so events reach a newly set target that
    /// implements SftpEventListener.
    /// </summary>
    public override void SetEventTarget(object target) {
      if (target is SftpEventListener) {
        listener = (SftpEventListener) target;
      }

      base.SetEventTarget(target);
    }

    public void RunAction(int action) {
      ExecuteAction(action);
    }

    public void SetTargetPath(string path) {
      targetPath = path;
    }

    public ArrayList GetDirectoryListing() {
      return this.directoryListing;
    }

    /// <summary>
    /// True only while no action runs, since ExecuteAction restores currentAction to the value it
    /// had before, 0 for a top-level call.
    /// </summary>
    public bool IsIdle() {
      return this.currentAction == 0;
    }

    public void SetIgnoreMaskCase(bool value) {
      ignoreMaskCase = value;
    }

    public bool IsIgnoringMaskCase() {
      return ignoreMaskCase;
    }

    /// <summary>
    /// Example: 1000 becomes 4096 and the packet buffer is max(4096 + 256, 32768) = 32768 bytes;
    /// 200000 becomes 131072 with a 131328-byte buffer. The 256 extra bytes leave room for the
    /// header around a chunk of data.
    /// </summary>
    public void SetFileBufferSize(int size) {
      fileBufferSize = System.Math.Max(4096, System.Math.Min(size, 131072));
      int bufferLength = System.Math.Max(fileBufferSize + 256, 32768);
      packetBuffer = new byte[bufferLength];
    }

    public int GetFileBufferSize() {
      return fileBufferSize;
    }

    /// <summary>
    /// Latin-1 maps each byte to one char and back, so any line-ending bytes survive the round trip
    /// through a string.
    /// </summary>
    private string GetLocalEol() {
      return CertificateEncoding.FromLatin1Bytes(localEol);
    }

    private void SetLocalEol(string value) {
      localEol = CertificateEncoding.ToLatin1Bytes(value);
    }

    private string GetServerEol() {
      return CertificateEncoding.FromLatin1Bytes(serverEol);
    }

    private void SetServerEol(string value) {
      serverEol = CertificateEncoding.ToLatin1Bytes(value);
    }

    /// <summary>
    /// Throws error 202 for any value other than 0 or 1, leaving the current mode unchanged.
    /// </summary>
    public void SetTransferMode(int mode) {
      if (!(mode == 0 || mode == 1)) {
        throw new ScpException(202, "TransferMode must be either tmBinary or tmASCII.");
      }

      transferMode = mode;
    }

    public int GetTransferMode() {
      return transferMode;
    }

    public void SetOverwrite(bool value) {
      overwrite = value;
    }

    public bool GetOverwrite() {
      return overwrite;
    }

    public void SetLocalFile(string path) {
      this.localFile = path;
    }

    public string GetLocalFile() {
      return this.localFile;
    }

    /// <summary>
    /// Clears the cached attributes because they belong to the previous file; the next
    /// GetAttributes fetches them again.
    /// </summary>
    public void SetRemoteFile(string path) {
      remoteFile = path;
      attributes = null;
    }

    public string GetRemoteFile() {
      return remoteFile;
    }

    public long GetStartOffset() {
      return startOffset;
    }

    public void SetStartOffset(long offset) {
      startOffset = offset;
    }

    /// <summary>
    /// StateLock is held across the whole action; Monitor locks are reentrant, so ExecuteAction can
    /// take it again inside.
    /// </summary>
    public void ChangeDirectory(string path) {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        this.SetTargetPath(path);
        ExecuteAction(11);
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    public string GetRemotePath() {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        return remotePath;
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    public void SetResolveRemotePath(bool value) {
      resolveRemotePath = value;
    }

    public bool GetResolveRemotePath() {
      return resolveRemotePath;
    }

    /// <summary>
    /// Action 5 opens the remote file and, when it already exists, continues writing at its current
    /// size.
    /// </summary>
    public void ResumeUpload() {
      ExecuteAction(5);
    }

    public void DeleteFile(string path) {
      this.SetTargetPath(path);
      ExecuteAction(6);
    }

    public void Download() {
      ExecuteAction(3);
    }

    /// <summary>
    /// Action 0 is never set as currentAction; ExecuteAction turns it into Abort, so it also works
    /// while another action is running.
    /// </summary>
    public override void CancelAction() {
      ExecuteAction(0);
    }

    public void ListRemoteDirectory() {
      ExecuteAction(8);
    }

    /// <summary>
    /// Routes the base class's connect through ExecuteAction so connecting gets the busy check and
    /// the SFTP setup of action 1.
    /// </summary>
    protected internal override void PerformConnect() {
      ExecuteAction(1);
    }

    public void MakeDirectory(string path) {
      this.SetTargetPath(path);
      ExecuteAction(9);
    }

    public void RemoveDirectory(string path) {
      this.SetTargetPath(path);
      ExecuteAction(10);
    }

    /// <summary>
    /// The file named by remoteFile is renamed to newName; a relative newName is taken as relative
    /// to remotePath.
    /// </summary>
    public void RenameFile(string newName) {
      this.SetTargetPath(newName);
      ExecuteAction(7);
    }

    public void SetDownloadStream(TransferStream stream) {
      downloadStream = stream;
    }

    public void Upload() {
      ExecuteAction(4);
    }

    public void SetUploadStream(TransferStream stream) {
      uploadStream = stream;
    }

    /// <summary>
    /// Action 12 sends the cached attributes to the server; they must first be set with
    /// SetAttributes.
    /// </summary>
    public void UpdateFileAttributes() {
      RunAction(12);
    }

    /// <summary>
    /// The remote path is added first and the local path second; transfer code relies on this order
    /// when it takes the pair off the front.
    /// </summary>
    public void EnqueueTransfer(string localPath, string remotePathName) {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        pendingTransfers.Add(remotePathName);
        pendingTransfers.Add(localPath);
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    public void ClearPendingTransfers() {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        pendingTransfers.Clear();
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Each named option returns its current value as a string when queried, and otherwise takes
    /// the new value and returns "". Names not handled here go to the base class.
    /// NegotiatedProtocolVersion is query-only, while ReadLink and SendSFTPPacket only act when not
    /// queried; the other form of these three falls through to the base class.
    /// </summary>
    protected internal override string HandleOption(OptionReader option) {
      if (option.HasName("FileTimeFormat")) {
        if (option.IsQuery()) {
          return fileTimeFormat;
        }

        fileTimeFormat = option.GetValue();
      } else if (option.HasName("TransferMode")) {
        if (option.IsQuery()) {
          return "" + this.GetTransferMode();
        }

        SetTransferMode(option.GetInt32());
      } else if (option.HasName("DisableRealPath")) {
        if (option.IsQuery()) {
          return "" + !GetResolveRemotePath();
        }

        SetResolveRemotePath(!option.GetBoolean());
      } else if (option.HasName("MaxFileData")) {
        if (option.IsQuery()) {
          return "" + GetFileBufferSize();
        }

        SetFileBufferSize(option.GetInt32());
      } else if (option.HasName("ProtocolVersion")) {
        if (option.IsQuery()) {
          return "" + requestedVersion;
        }

        requestedVersion = option.GetInt32();
      } else if (option.HasName("IgnoreFileMaskCasing")) {
        if (option.IsQuery()) {
          return "" + this.IsIgnoringMaskCase();
        }

        SetIgnoreMaskCase(option.GetBoolean());
      } else if (option.HasName("StartByte")) {
        if (option.IsQuery()) {
          return "" + GetStartOffset();
        }

        this.SetStartOffset(option.GetInt64());
      } else if (option.HasName("ResetRemotePath")) {
        if (option.IsQuery()) {
          return remotePath;
        }

        SetRemotePath(option.GetValue());
      } else if (option.HasName("LocalEOL")) {
        if (option.IsQuery()) {
          return "" + this.GetLocalEol();
        }

        SetLocalEol(option.GetValue());
      } else if (option.HasName("ServerEOL")) {
        if (option.IsQuery()) {
          return "" + this.GetServerEol();
        }

        SetServerEol(option.GetValue());
      } else if (option.HasName("RealTimeUpload")) {
        if (option.IsQuery()) {
          return "" + realTimeUpload;
        }

        realTimeUpload = option.GetBoolean();
      } else if (option.HasName("CheckInterrupt")) {
        if (option.IsQuery()) {
          return "" + checkInterrupt;
        }

        checkInterrupt = option.GetBoolean();
      } else if (option.HasName("RealTimeUploadAgeLimit")) {
        if (option.IsQuery()) {
          return "" + realTimeUploadAgeLimit;
        }

        realTimeUploadAgeLimit = option.GetInt32();
      } else if (option.HasName("IgnoreEntries")) {
        if (option.IsQuery()) {
          return CertificateEncoding.Join(ignoreEntries, ",");
        }

        ignoreEntries = CertificateEncoding.SplitNonEmpty(option.GetValue(), ",", true);
      } else if (option.HasName("SimultaneousTransferLimit")) {
        if (option.IsQuery()) {
          return "" + simultaneousTransferLimit;
        }

        simultaneousTransferLimit = option.GetInt32();
      } else if (option.HasName("NegotiatedProtocolVersion") && option.IsQuery()) {
        return "" + NegotiatedVersion;
      } else if (option.HasName("RealPathControlFlag")) {
        if (option.IsQuery()) {
          return "" + realPathControlFlag;
        }

        realPathControlFlag = option.GetInt32();
      } else if (option.HasName("AllowBackslashInName")) {
        if (option.IsQuery()) {
          return "" + allowBackslash;
        }

        allowBackslash = option.GetBoolean();
      } else if (option.HasName("ReadLink") && !option.IsQuery()) {
        return ReadLink(option.GetValue());
      } else if (option.HasName("SendSFTPPacket") && !option.IsQuery()) {
        return SendRawPacket(option.GetValue());
      } else if (option.HasName("AsyncTransfer")) {
        if (option.IsQuery()) {
          return "" + asyncTransfer;
        }

        asyncTransfer = option.GetBoolean();
      } else if (option.HasName("PreserveFileTime")) {
        if (option.IsQuery()) {
          return "" + preserveFileTime;
        }

        preserveFileTime = option.GetBoolean();
      } else if (option.HasName("MaxOutstandingPackets")) {
        if (option.IsQuery()) {
          return "" + maxOutstandingPackets;
        }

        maxOutstandingPackets = option.GetInt32();
      } else {
        return base.HandleOption(option);
      }

      return "";
    }

    /// <summary>
    /// Outgoing packets still start with the 4-byte length that SendPacket filled in, so their type
    /// byte is at offset 4; incoming packets are stored from the type byte on, so theirs is at
    /// offset 0.
    /// </summary>
    public static string DescribePacket(DataArgs packet, bool outgoing, bool includeDump) {
      StringBuilder text = new StringBuilder();
      StringBuilder ascii = new StringBuilder();
      text.Append("[SFTP] ");
      text.Append(outgoing ? "Outgoing" : "Incoming");
      text.Append(" packet type ");
      int offset = outgoing ? 4 : 0;
      string typeName = "------";
      text.Append("(" + packet.GetByteAt(offset) + ")");
      // Types not listed keep the "------" placeholder, but the number is already printed in
      // parentheses.
      switch (packet.GetByteAt(offset)) {
        case 1:
          typeName = "SSH_FXP_INIT";
          break;

        case 2:
          typeName = "SSH_FXP_VERSION";
          break;

        case 3:
          typeName = "SSH_FXP_OPEN";
          break;

        case 4:
          typeName = "SSH_FXP_CLOSE";
          break;

        case 5:
          typeName = "SSH_FXP_READ";
          break;

        case 6:
          typeName = "SSH_FXP_WRITE";
          break;

        case 7:
          typeName = "SSH_FXP_LSTAT";
          break;

        case 8:
          typeName = "SSH_FXP_FSTAT";
          break;

        case 9:
          typeName = "SSH_FXP_SETSTAT";
          break;

        case 10:
          typeName = "SSH_FXP_FSETSTAT1";
          break;

        case 11:
          typeName = "SSH_FXP_OPENDIR";
          break;

        case 12:
          typeName = "SSH_FXP_READDIR";
          break;

        case 13:
          typeName = "SSH_FXP_REMOVE";
          break;

        case 14:
          typeName = "SSH_FXP_MKDIR";
          break;

        case 15:
          typeName = "SSH_FXP_RMDIR";
          break;

        case 16:
          typeName = "SSH_FXP_REALPATH";
          break;

        case 17:
          typeName = "SSH_FXP_STAT";
          break;

        case 18:
          typeName = "SSH_FXP_RENAME";
          break;

        case 19:
          typeName = "SSH_FXP_READLINK";
          break;

        case 20:
          typeName = "SSH_FXP_SYMLINK";
          break;

        case 101:
          typeName = "SSH_FXP_STATUS";
          break;

        case 102:
          typeName = "SSH_FXP_HANDLE";
          break;

        case 103:
          typeName = "SSH_FXP_DATA";
          break;

        case 104:
          typeName = "SSH_FXP_NAME";
          break;

        case 105:
          typeName = "SSH_FXP_ATTRS";
          break;

      }

      text.Append(typeName);
      // A separate reader over a copy of the bytes leaves the caller's packet and its read
      // position untouched. It skips the offset bytes and then the fields before the one shown.
      DataArgs reader = new DataArgs(packet.ToArray());
      reader.ReadBytes(offset);
      long length = 0L;
      switch (packet.GetByteAt(offset)) {
        // READ and WRITE share the layout type, id, handle, 64-bit offset and 32-bit length; for
        // READ that is the requested length, for WRITE it is the length prefix of the data. The
        // mask shows it as unsigned.
        case 5:
          reader.ReadByte();
          reader.ReadUInt32();
          reader.ReadString();
          reader.ReadUInt64();
          length = reader.ReadUInt32() & 0xFFFFFFFFL;
          text.Append(" (Len=" + length + ")");
          break;

        case 6:
          reader.ReadByte();
          reader.ReadUInt32();
          reader.ReadString();
          reader.ReadUInt64();
          length = reader.ReadUInt32() & 0xFFFFFFFFL;
          text.Append(" (Len=" + length + ")");
          break;

        case 17:
          reader.ReadByte();
          reader.ReadUInt32();
          text.Append(" (Path=" + reader.ReadString("UTF-8") + ")");
          break;

        // DATA carries type, id and then the data string, so its length prefix gives the number of
        // data bytes.
        case 103:
          reader.ReadByte();
          reader.ReadUInt32();
          text.Append(" (Len=" + reader.ReadUInt32() + ")");
          break;

      }

      // The dump rounds up to whole rows of 16 and adds a full row when the length is already a
      // multiple: 20 bytes give 32 positions, 32 bytes give 48. Positions past the data are shown
      // as blanks.
      if (includeDump) {
        byte[] data = packet.GetBuffer();
        int dataLength = packet.GetLength() - offset;
        int paddedLength = dataLength + (16 - dataLength % 16);
        text.Append(data[offset]);
        text.Append(".");
        int position = 0;
        while (position < paddedLength) {
          text.Append("\r\n");
          // Each row shows a 4-digit hex offset, 16 hex byte columns and then the same bytes as
          // text, where bytes from 32 to 126 appear as themselves and all others as '.'.
          text.Append(CertificateEncoding.FormatHex(position, 4, true));
          text.Append("  ");
          ascii.Length = 0;
          for (int column = 0; column < 16; column++) {
            char shown;
            if (position < dataLength) {
              text.Append(CertificateEncoding.FormatHex(data[offset + position], 1, true));
              if (data[offset + position] >= 32 && data[offset + position] <= 126) {
                shown = (char) data[offset + position];
              } else {
                shown = (char) 46;
              }
            } else {
              text.Append("  ");
              shown = ' ';
            }

            text.Append(' ');
            ascii.Append(shown);
            position++;
          }

          text.Append("  ").Append(ascii.ToString());
        }
      }

      return text.ToString();
    }

    /// <summary>
    /// Logging goes through OnStatus without the hex dump, and only when packet logging is on.
    /// </summary>
    private void LogPacket(DataArgs packet, bool outgoing) {
      if (!IsLoggingPackets()) {
        return;
      }

      OnStatus(DescribePacket(packet, outgoing, false));
    }

    private void SetRemotePath(string path) {
      remotePath = path;
    }

    /// <summary>
    /// Actions 3, 4, 5 and 8 run loops that check interrupted, so Abort can let them wind down
    /// instead of closing the connection under them.
    /// </summary>
    private bool IsTransferring() {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        return this.currentAction == 3 || this.currentAction == 4 || this.currentAction == 5 || this.currentAction == 8;
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// When a transfer or listing runs, Abort only sets interrupted and wakes waiters, and the
    /// running loop then closes its files and raises error 301. When nothing of that kind runs, it
    /// aborts the base session and marks the client disconnected. A second call returns early while
    /// the flag is still set.
    /// </summary>
    internal override void Abort() {
      if (!IsConnected()) {
        return;
      }

      bool idle = !IsTransferring();
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        if (interrupted) {
          return;
        }

        interrupted = true;
        SessionLock.PulseAll(StateLock);
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      if (idle) {
        base.Abort();
        this.SetConnected(false, false);
      }
    }

    /// <summary>
    /// Used to decide whether a path is absolute. With allowBackslash on a system whose local
    /// separator is a backslash it tests for "/"; otherwise it tests for the local separator.
    /// </summary>
    private string GetPathSeparator() {
      if (allowBackslash && SessionState.LocalPathSeparator.Equals("\\")) {
        return "/";
      } else {
        return SessionState.LocalPathSeparator;
      }
    }

    /// <summary>
    /// previousAction is taken before the lock so it can be restored at the end; for a top-level
    /// call it is 0, which is what makes the client idle again afterwards.
    /// </summary>
    private void ExecuteAction(int action) {
      int previousAction = this.currentAction;
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        if (action == 0) {
          Abort();
          return;
        }

        // Because of this check, a nested RunAction(1) can only run before currentAction is set.
        if (this.currentAction != 0) {
          throw new ScpException(143, "Busy performing current action.");
        }

        // Every action except connect (1), 2 and change directory (11) connects first if needed.
        // The nested call sees currentAction 0, runs as action 1 and restores 0, and only then
        // does the outer call set its own action.
        switch (action) {
          case 1:
          case 2:
          case 11:
            break;

          default:
            if (!IsConnected()) {
              RunAction(1);
            }

            break;

        }

        this.currentAction = action;
        interrupted = false;
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      // From here on the lock is released, so waits inside the action can pump events.
      ClearPendingError();
      try {
        DataArgs request = null;
        DataArgs response = null;
        string path = null;
        switch (action) {
          case 1:
            // Opens a session channel and asks for the sftp subsystem; if that request fails, the
            // same channel is started as a shell instead and the SFTP exchange is tried over it.
            base.PerformConnect();
            ClearPendingError();
            sftpChannel = OpenChannel("session");
            try {
              StartChannelService(sftpChannel, "subsystem", "sftp");
            } catch (ScpException) {
              OnStatus("Request for sftp subsystem failed; attempting fallback.");
              StartChannelService(sftpChannel, "shell", null);
            }

            // INIT carries only the version and no request id (CreatePacket leaves it out for type
            // 1), and the reply must be VERSION (type 2).
            request = CreatePacket(1);
            request.WriteUInt32(requestedVersion);
            response = SendAndReceive(request, 2, 0, "FXP initialization");
            int serverVersion = response.ReadUInt32();
            // Example: requested 3 and server 6 give 3; requested 6 and server 4 give 4.
            NegotiatedVersion = System.Math.Min(requestedVersion, serverVersion);
            // Name/value extension pairs are read only above version 3, and the loop stops at the
            // first "newline" pair, whose value becomes the server EOL.
            if (NegotiatedVersion > 3) {
              while (response.GetPosition() < response.GetLength()) {
                string extensionName = response.ReadString();
                string extensionData = response.ReadString();
                if (extensionName.Equals("newline")) {
                  serverEol = CertificateEncoding.ToLatin1Bytes(extensionData);
                  break;
                }
              }
            }

            OnStatus("Negotiated SFTP protocol draft version: " + NegotiatedVersion);
            // First tries the configured remotePath, then ".", reporting each failure through
            // OnError. If both fail, or the first path already was ".", remotePath becomes "" and
            // the connection stays up.
            if (resolveRemotePath) {
              bool resolved = false;
              try {
                remotePath = ResolvePath(remotePath);
                resolved = true;
              } catch (ScpException resolveError) {
                string message = "Could not resolve initial remote path \"" + remotePath + "\": " + resolveError.GetMessage();
                OnError(resolveError.GetCode(), message);
              }

              if (!resolved) {
                try {
                  if (!remotePath.Equals(".")) {
                    remotePath = ResolvePath(".");
                    resolved = true;
                  }
                } catch (ScpException resolveError) {
                  string message = "Could not resolve initial remote path \".\": " + resolveError.GetMessage();
                  OnError(resolveError.GetCode(), message);
                }

                if (!resolved) {
                  remotePath = "";
                }
              }
            }

            break;

          case 2:
            break;

          case 3:
            // Resume (5) shares the upload code; the upload methods read currentAction to pick the
            // open flags.
            if (asyncTransfer) {
              DownloadAsync();
            } else {
              DownloadSync();
            }

            break;

          case 4:
          case 5:
            if (asyncTransfer) {
              UploadAsync();
            } else {
              UploadSync();
            }

            break;

          // A targetPath that starts with the path separator is used as is; anything else is taken
          // relative to remotePath. The REMOVE reply must be a STATUS with code 0.
          case 6:
            string deletePath = "";
            if (targetPath.StartsWith(GetPathSeparator())) {
              deletePath = targetPath;
            } else {
              deletePath = CombinePath(remotePath, targetPath);
            }

            request = CreatePacket(13);
            request.WriteString(deletePath, GetEncodingName());
            SendAndReceive(request, 101, 0, "File delete");
            break;

          case 7:
            string newPath = targetPath;
            if (!targetPath.StartsWith(GetPathSeparator())) {
              newPath = CombinePath(remotePath, newPath);
            }

            // Version 1 is refused before any packet is sent; every other version sends RENAME
            // with the old and new path.
            if (NegotiatedVersion == 1) {
              throw new ScpException(1104, "Server does not support renaming (version " + NegotiatedVersion + ").");
            }

            // The source is always remoteFile joined to remotePath.
            path = CombinePath(remotePath, remoteFile);
            request = CreatePacket(18);
            request.WriteString(path, GetEncodingName());
            request.WriteString(newPath, GetEncodingName());
            SendAndReceive(request, 101, 0, "File rename");
            break;

          case 8:
            ListDirectory();
            break;

          // Creates each missing directory along the path, one component at a time. Example:
          // remotePath "/home/u/" and targetPath "a/b" check "/home/u/a", then "/home/u/a/b", and
          // send MKDIR for each one that does not exist. An absolute targetPath starts from "/".
          case 9:
            string directory = null;
            if (targetPath.StartsWith(KexUtil.SftpPathSeparator)) {
              directory = "/";
            } else {
              directory = remotePath;
            }

            string[] parts = CertificateEncoding.Split(targetPath, KexUtil.SftpPathSeparator);
            for (int i = 0; i < parts.Length; i++) {
              directory = CombinePath(directory, parts[i]);
              if (!CheckFileExists(directory)) {
                request = CreatePacket(14);
                request.WriteString(directory, GetEncodingName());
                // A zero 32-bit word follows the path, plus one more byte from version 4 up.
                request.WriteUInt32(0);
                if (NegotiatedVersion >= 4) {
                  request.WriteLowByte(2);
                }

                SendAndReceive(request, 101, 0, "Make directory");
              }
            }

            break;

          case 10:
            string removePath = "";
            if (targetPath.StartsWith(KexUtil.SftpPathSeparator)) {
              removePath = targetPath;
            } else {
              removePath = CombinePath(remotePath, targetPath);
            }

            request = CreatePacket(15);
            request.WriteString(removePath, GetEncodingName());
            SendAndReceive(request, 101, 0, "Remove directory");
            break;

          // An empty target means ".", and the result is joined to remotePath. Example: remotePath
          // "/home/u/" and target "docs" give "/home/u/docs", which REALPATH turns into
          // "/home/u/docs/". While disconnected, or when resolving is off, only the string join
          // happens.
          case 11:
            path = targetPath;
            if (path == null || path.Length == 0) {
              path = ".";
            }

            if (remotePath != null && remotePath.Length > 0) {
              path = CombinePath(remotePath, path);
            }

            if (IsConnected() && resolveRemotePath) {
              path = ResolvePath(path);
            }

            remotePath = path;
            // The old listing belongs to the previous directory, so it is dropped.
            this.directoryListing.Clear();
            break;

          // From version 4 up the file is opened and the attributes are sent by handle (FSETSTAT);
          // otherwise they are sent by path (SETSTAT). The finally block closes the handle even
          // when the update fails, and the attributes are read back afterwards so the cache holds
          // what the server stored.
          case 12:
            if (attributes == null) {
              throw new ScpException(1100, "FileAttributes must be set to a valid value before attempting to update remote file properties.");
            }

            RemoteTransfer openFile = null;
            try {
              if (NegotiatedVersion >= 4) {
                openFile = this.OpenRemoteFile(remoteFile, startOffset);
              }

              if (openFile != null) {
                request = CreatePacket(10);
                request.WriteString(openFile.GetHandle());
              } else {
                path = CombinePath(remotePath, remoteFile);
                request = CreatePacket(9);
                request.WriteString(path, GetEncodingName());
              }

              attributes.Write(request, NegotiatedVersion);
              SendAndReceive(request, 101, 0, "Set file properties");
            } finally {
              if (NegotiatedVersion >= 4 && IsConnected() && openFile != null) {
                CloseRemoteFile(openFile.GetHandle());
              }
            }

            attributes = FetchAttributes(remoteFile);
            break;

          // Action 13 only refreshes the cached attributes; GetAttributes uses it, so reading
          // attributes also connects when needed.
          case 13:
            attributes = FetchAttributes(remoteFile);
            break;

          default:
            break;

        }
      } catch (ScpException e) {
        this.ReportError(e);
      } finally {
        // The finally block runs after failures too: waiters are woken, targetPath is emptied
        // unless the finishing action is connect, currentAction goes back to its earlier value,
        // and queued input is processed.
        WakeWaiters();
        System.Threading.Monitor.Enter(sync = StateLock);
        try {
          if (this.currentAction != 1) {
            targetPath = "";
          }

          this.currentAction = previousAction;
          ProcessPendingInput();
        } finally {
          System.Threading.Monitor.Exit(sync);
        }
      }
    }

    /// <summary>
    /// Sends STAT for a path that is relative to remotePath unless it starts with the separator;
    /// from version 4 up a 32-bit mask word follows. The reply must be ATTRS, and any error status
    /// throws.
    /// </summary>
    private FileAttributes FetchAttributes(string path) {
      if (!path.StartsWith(GetPathSeparator())) {
        path = CombinePath(remotePath, path);
      }

      DataArgs request = CreatePacket(17);
      request.WriteString(path, GetEncodingName());
      if (NegotiatedVersion >= 4) {
        request.WriteUInt32(65535);
      }

      DataArgs response = SendAndReceive(request, 105, 0, "Get file properties");
      return new FileAttributes(response, NegotiatedVersion);
    }

    /// <summary>
    /// Layout is [4-byte length][type][4-byte request id], with zeros as placeholders that
    /// SendPacket fills in. INIT has no id field, so its body starts right after the type.
    /// </summary>
    private DataArgs CreatePacket(byte type) {
      DataArgs packet = new DataArgs();
      packet.WriteUInt32(0);
      packet.WriteByte(type);
      if (!(type == 1)) {
        packet.WriteUInt32(0);
      }

      return packet;
    }

    /// <summary>
    /// SendPacket assigns the id and leaves it in requestId, so the reply is checked against the
    /// request just sent. lastStatusCode is reset first so a status from an earlier exchange cannot
    /// be mistaken for this one.
    /// </summary>
    private DataArgs SendAndReceive(DataArgs request, byte expectedType, int allowedStatus, string operation) {
      object sync;
      try {
        System.Threading.Monitor.Enter(sync = StateLock);
        try {
          this.waiting = true;
          lastStatusCode = 0;
        } finally {
          System.Threading.Monitor.Exit(sync);
        }

        SendPacket(request);
        return ReceiveResponse(expectedType, allowedStatus, requestId, operation);
      } finally {
        System.Threading.Monitor.Enter(sync = StateLock);
        try {
          this.waiting = false;
          SessionLock.PulseAll(StateLock);
        } finally {
          System.Threading.Monitor.Exit(sync);
        }
      }
    }

    /// <summary>
    /// The hex bytes must start with the type byte and an id slot, since only the length is added
    /// here and SendPacket overwrites bytes 5 to 8 with a new id unless the type is 1. Expected
    /// type 0 and allowed status -1 turn off the type and status checks, but the reply id is still
    /// checked.
    /// </summary>
    private string SendRawPacket(string text) {
      byte[] raw = ParseHex(text);
      DataArgs request = new DataArgs();
      request.WriteUInt32(0);
      request.WriteBytes(raw);
      DataArgs response = SendAndReceive(request, 0, -1, "");
      return ToHex(response.ToArray());
    }

    /// <summary>
    /// Sending also waits while a key exchange is in progress.
    /// </summary>
    protected internal override bool IsReady() {
      return base.IsReady() && !KexInProgress;
    }

    /// <summary>
    /// Waits, while pumping events, until no other packet is being sent and the session is ready,
    /// then claims the sending flag under the lock.
    /// </summary>
    private void SendPacket(DataArgs packet) {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        while (sending) {
          DoEvents();
        }

        if (!sending) {
          while (!IsReady()) {
            DoEvents();
          }
        }

        sending = true;
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      try {
        // The length excludes its own 4 bytes: a CLOSE with a 4-byte handle is 4 + 1 + 4 + 4 + 4 =
        // 17 bytes, so 13 is written.
        packet.SetUInt32At(0, packet.GetLength() - 4);
        // The id is incremented before it is written, so the first request of a session gets id 1,
        // and requestId always holds the latest id sent.
        if (packet.GetByteAt(4) != 1) {
          packet.SetUInt32At(5, requestId = requestId + 1);
        }

        sftpChannel.SendData(packet.GetBuffer(), 0, packet.GetLength());
      } finally {
        // The packet is logged and the sending flag released even if the channel write throws, so
        // later senders are not blocked.
        this.LogPacket(packet, true);
        System.Threading.Monitor.Enter(sync = StateLock);
        try {
          sending = false;
          SessionLock.PulseAll(StateLock);
        } finally {
          System.Threading.Monitor.Exit(sync);
        }
      }
    }

    /// <summary>
    /// Waits for the oldest unread packet while pumping events and throws error 1001 if the
    /// connection drops. The packet's read position is already past the type byte, so the id is
    /// read next; VERSION has no id and is not checked.
    /// </summary>
    protected internal DataArgs ReceiveResponse(int expectedType, int allowedStatus, int expectedId, string operation) {
      string message;
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        this.waiting = true;
        try {
          while (receivedPackets.Count == 0) {
            DoEvents();
            if (!IsConnected()) {
              message = "Encountered error while waiting for packet: server disconnected.";
              throw new ScpException(1001, message);
            }
          }
        } finally {
          this.waiting = false;
          SessionLock.PulseAll(StateLock);
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      DataArgs response = (DataArgs) receivedPackets[0];
      receivedPackets.RemoveAt(0);
      int packetType = PacketTypeHelper.GetMessageType(response);
      if (packetType != 2) {
        lastResponseId = response.ReadUInt32();
        // Since only the first queued packet is examined, a reply to a different request than
        // expectedId throws error 1105 and that packet is already removed.
        if (lastResponseId != expectedId) {
          object[] parts = new object[6];
          parts[0] = operation;
          parts[1] = " failed: received invalid response from server (expected response id ";
          parts[2] = expectedId;
          parts[3] = "; received ";
          parts[4] = lastResponseId;
          parts[5] = ").";
          message = System.String.Concat(parts);
          throw new ScpException(1105, message);
        }
      }

      // Allowed status -1 skips all type and status checks. A STATUS with code 0 or with
      // allowedStatus is returned so the caller can read lastStatusCode; any other code throws
      // error 1103.
      if (allowedStatus != -1) {
        if (packetType == 101) {
          lastStatusCode = response.ReadUInt32();
          if (lastStatusCode != 0 && lastStatusCode != allowedStatus) {
            string statusText = null;
            // From version 3 up the server sends its own message text; older versions take it from
            // StatusMessages by code. Example at version 2 with code 3: "File delete failed [3]:
            // permission denied."
            if (NegotiatedVersion > 2) {
              statusText = response.ReadString(GetEncodingName());
            } else {
              statusText = StatusMessages[lastStatusCode];
            }

            object[] parts = new object[4];
            parts[0] = operation;
            parts[1] = " failed [";
            parts[2] = lastStatusCode;
            parts[3] = "]";
            message = System.String.Concat(parts);
            if (statusText != null && statusText.Length > 0) {
              message = message + ": " + statusText;
            }

            if (!message.EndsWith(".")) {
              message = message + ".";
            }

            throw new ScpException(1103, message);
          }
        } else if (packetType != expectedType) {
          object[] parts = new object[6];
          parts[0] = operation;
          parts[1] = " failed: received invalid response from server (expected response type ";
          parts[2] = expectedType;
          parts[3] = "; received ";
          parts[4] = packetType;
          parts[5] = ").";
          message = System.String.Concat(parts);
          throw new ScpException(1105, message);
        }
      }

      // This waits until the channel reports a positive value for GetRemoteWindow() before the packet is handed
      // back.
      while (sftpChannel.GetRemoteWindow() <= 0L) {
        DoEvents();
      }

      this.LogPacket(response, false);
      return response;
    }

    /// <summary>
    /// Does nothing when disconnected or when the handle is the empty placeholder; otherwise CLOSE
    /// must be answered with status 0.
    /// </summary>
    private void CloseHandle(byte[] handle) {
      if (!IsConnected()) {
        return;
      }

      if (!CertificateEncoding.BytesEqual(handle, SessionState.EmptyBytes)) {
        DataArgs request = CreatePacket(4);
        request.WriteString(handle);
        SendAndReceive(request, 101, 0, "Close file handle");
      }
    }

    /// <summary>
    /// The handle is kept as raw bytes and later sent back as is in READDIR and CLOSE.
    /// </summary>
    private void OpenDirectory(string path) {
      DataArgs request = CreatePacket(11);
      request.WriteString(path, GetEncodingName());
      DataArgs response = SendAndReceive(request, 102, 0, "Open remote directory");
      directoryHandle = response.ReadStringBytes();
    }

    private void CloseDirectory() {
      CloseHandle(directoryHandle);
      directoryHandle = SessionState.EmptyBytes;
    }

    /// <summary>
    /// Listing needs a non-empty remotePath. Each READDIR reply holds a batch of entries, status 1
    /// (end of file in StatusMessages) is accepted, and CloseDirectory runs in the finally block so
    /// the handle is released even after an error or interruption.
    /// </summary>
    private void ListDirectory() {
      this.directoryListing.Clear();
      if (remotePath == null || remotePath.Length == 0) {
        throw new ScpException(1106, "You must set RemotePath before attempting to list the directory.");
      }

      OpenDirectory(remotePath);
      bool done = false;
      try {
        RaiseStartTransfer(1, "", remotePath);
        do {
          // Checked before every READDIR, so an Abort stops the listing between batches.
          ThrowIfInterrupted();
          DataArgs request = CreatePacket(12);
          request.WriteString(directoryHandle);
          DataArgs response = SendAndReceive(request, 104, 1, "Read remote directory");
          if (PacketTypeHelper.GetMessageType(response) == 104) {
            int count = response.ReadUInt32();
            for (int i = 0; i < count; i++) {
              string fileName = response.ReadString(GetEncodingName());
              string longName = fileName;
              // Up to version 3 each entry carries a long name after the file name; later versions
              // have none, so the file name is used in both places.
              if (NegotiatedVersion <= 3) {
                longName = response.ReadString(GetEncodingName());
              }

              FileAttributes entryAttributes = new FileAttributes(response, NegotiatedVersion);
              // The modification time is shown as "MM/dd/yyyy HH:mm:ss" unless fileTimeFormat is
              // set.
              DirectoryEntry entry = new DirectoryEntry(longName, fileName, entryAttributes.isDirectory, entryAttributes.size, FormatFileTime(entryAttributes.modifyTime, "MM/dd/yyyy HH:mm:ss"));
              // Entries are kept only when remoteFile is empty or matches the name as a mask, with
              // case handling from ignoreMaskCase.
              if (remoteFile == null || remoteFile.Length == 0 || MaskMatcher.IsMatch(fileName, remoteFile, ignoreMaskCase)) {
                AddDirectoryEntry(entry);
              }
            }
          } else if (PacketTypeHelper.GetMessageType(response) == 101) {
            done = lastStatusCode != 1 || lastStatusCode != 0;
          }
        } while (!done);
      } finally {
        CloseDirectory();
      }

      RaiseEndTransfer(1, "", remotePath);
    }

    /// <summary>
    /// Opens remoteName for the running action and returns a RemoteTransfer holding the handle. The
    /// name must not be empty and is taken relative to remotePath unless it starts with the
    /// separator.
    /// </summary>
    private RemoteTransfer OpenRemoteFile(string remoteName, long offset) {
      if (remoteName.Length == 0) {
        throw new ScpException(1107, "You must set RemoteFile before attempting a download or upload.");
      }

      string path = remoteName;
      if (!path.StartsWith(GetPathSeparator())) {
        path = CombinePath(remotePath, remoteName);
      }

      FileAttributes existing = null;
      // Downloads, and resumes of a file that already exists, STAT the file first so its size and
      // times are known before it is opened.
      if (this.currentAction == 3 || (this.currentAction == 5 && CheckFileExists(remoteName))) {
        existing = FetchAttributes(remoteName);
      }

      DataArgs request = CreatePacket(3);
      request.WriteString(path, GetEncodingName());
      int flags = 0;
      // Each action sends its own flag word; from version 5 up an access word is written before
      // it. For upload (4) the flags also depend on whether the offset is 0 and on overwrite.
      switch (this.currentAction) {
        case 3:
          if (NegotiatedVersion >= 5) {
            request.WriteUInt32(129);
          }

          if (NegotiatedVersion <= 4) {
            flags = 1;
          } else {
            flags = 2;
          }

          break;

        case 12:
          if (NegotiatedVersion >= 5) {
            int access = 258;
            request.WriteUInt32(access);
          }

          if (NegotiatedVersion <= 4) {
            flags = 1;
          } else {
            flags = 2;
          }

          break;

        case 4:
          if (NegotiatedVersion >= 5) {
            int access = 258;
            if (offset > 0L) {
              access |= 4;
            }

            request.WriteUInt32(access);
          }

          if (NegotiatedVersion <= 4) {
            flags = 2;
            if (offset == 0L) {
              flags |= 8;
              if (overwrite) {
                flags |= 16;
              } else {
                flags |= 32;
              }
            }
          } else {
            if (overwrite) {
              flags = 1;
            } else {
              flags = 0;
            }
          }

          break;

        case 5:
          if (NegotiatedVersion >= 5) {
            request.WriteUInt32(262);
          }

          if (NegotiatedVersion <= 4) {
            flags = 14;
          } else {
            flags = 11;
          }

          break;

        default:
          break;

      }

      // ASCII mode adds one more flag bit, whose value differs between version 4 and later
      // versions.
      if (transferMode == 1 && NegotiatedVersion >= 4) {
        if (NegotiatedVersion == 4) {
          flags |= 64;
        } else {
          flags |= 32;
        }
      }

      request.WriteUInt32(flags);
      // The open request ends with an attribute block of file type 1 and no flags set.
      FileAttributes openAttributes = new FileAttributes();
      openAttributes.SetFileType(1);
      openAttributes.SetFlags(0);
      openAttributes.Write(request, NegotiatedVersion);
      DataArgs response = SendAndReceive(request, 102, 0, "Open remote file");
      RemoteTransfer transfer = new RemoteTransfer(remoteName, response.ReadStringBytes());
      // A resume continues at the current remote size: with a 1000-byte remote file the first
      // write goes to offset 1000. Every other case uses the offset passed in.
      if (this.currentAction == 5 && existing != null) {
        transfer.SetOffset(existing.size);
      } else {
        transfer.SetOffset(offset);
      }

      if (existing != null) {
        transfer.SetSize(existing.size);
        transfer.SetModifiedSeconds(existing.modifyTime);
        transfer.SetAccessedSeconds(existing.accessTime);
        transfer.SetCreatedSeconds(existing.createTime);
      }

      return transfer;
    }

    private void CloseRemoteFile(byte[] handle) {
      CloseHandle(handle);
    }

    /// <summary>
    /// Runs under StateLock and moves queued pairs into transfers until the queue runs out or
    /// simultaneousTransferLimit files are open. A failing pair is reported through RaiseError with
    /// its paths and the loop goes on with the next pair; only a lost connection ends the loop with
    /// an exception.
    /// </summary>
    private void StartQueuedTransfers(ArrayList transfers) {
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        while (pendingTransfers.Count >= 2 && transfers.Count < simultaneousTransferLimit) {
          if (!IsConnected()) {
            throw new ScpException(32000, "Connection closed unexpectedly.");
          }

          string queuedRemote = (string) pendingTransfers[0];
          string queuedLocal = (string) pendingTransfers[1];
          pendingTransfers.RemoveAt(0);
          pendingTransfers.RemoveAt(0);
          try {
            RemoteTransfer transfer = null;
            // For downloads the remote file is opened first and the local output second, so a
            // local failure must close the remote handle again. For uploads the local file is
            // opened first, so a remote failure closes the local stream.
            if (this.currentAction == 3) {
              transfer = this.OpenRemoteFile(queuedRemote, 0L);
              try {
                transfer.OpenOutputFile(queuedLocal, overwrite);
              } catch (ScpException e) {
                try {
                  CloseRemoteFile(transfer.GetHandle());
                } catch (ScpException) {
                }

                throw e;
              }
              RaiseStartTransfer(1, transfer.GetLocalPath(), transfer.GetRemotePath());
            } else {
              long[] fileSize = new long[1];
              TransferStream source = null;
              try {
                source = RemoteTransfer.OpenUploadFile(queuedLocal, fileSize, 0L);
                transfer = this.OpenRemoteFile(queuedRemote, 0L);
                transfer.SetInput(queuedLocal, source, true);
                transfer.SetSize(fileSize[0]);
                RaiseStartTransfer(0, transfer.GetLocalPath(), transfer.GetRemotePath());
              } catch (ScpException e) {
                if (source != null) {
                  try {
                    source.Close();
                  } catch (System.IO.IOException) {
                  }
                }

                throw e;
              }
            }

            if (transfer != null) {
              transfers.Add(transfer);
            }
          } catch (ScpException e) {
            RaiseError(e.GetCode(), e.GetMessage(), queuedLocal, queuedRemote);
          }
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Needs version 3 or later. Status 2 (no such file) is allowed so it can be turned into a
    /// clearer error 1106; otherwise the name count is skipped and the first name is returned.
    /// </summary>
    private string ReadLink(string path) {
      if (NegotiatedVersion < 3) throw new ScpException(1103, "Not supported for SFTP version " + NegotiatedVersion);
      DataArgs request = CreatePacket(19);
      request.WriteString(path, GetEncodingName());
      DataArgs response = SendAndReceive(request, 104, 2, "Read link.");
      if (lastStatusCode == 2) {
        string message = "Cannot resolve symbol link \"" + path + "\": link target does not exist.";
        throw new ScpException(1106, message);
      }

      response.ReadUInt32();
      path = response.ReadString(GetEncodingName());
      return path;
    }

    /// <summary>
    /// Downloads one or more files with up to maxOutstandingPackets requests in flight per file.
    /// Each file moves through steps: 0 send STAT, 2 await ATTRS, 3 send OPEN, 4 await HANDLE, 5
    /// send READs and take DATA, 6 send CLOSE, 7 await its reply, 10 finished, 1 closed and ready
    /// for removal. Everything after the setup runs under StateLock, and queued pairs are started
    /// as slots free up.
    /// </summary>
    private void DownloadAsync() {
      ArrayList transfers = new ArrayList();
      bool singleFile = false;
      object sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        // With an empty queue this is a single-file download starting at step 0, so STAT runs
        // before OPEN. The local output is opened before any request is sent, and startOffset is
        // reset once the transfer exists.
        if (pendingTransfers.Count <= 0) {
          singleFile = true;
          RemoteTransfer first = new RemoteTransfer(remoteFile, null);
          first.SetOffset(startOffset);
          first.SetLocalPath(this.localFile);
          first.SetRemotePath(remoteFile);
          first.State.SetLimit(maxOutstandingPackets);
          first.State.SetStep(0);
          try {
            if (downloadStream != null) {
              first.SetOutput(downloadStream, CloseCallerStreams);
            } else {
              first.OpenOutputFile(this.localFile, overwrite);
            }
          } catch (ScpException e) {
            try {
              first.Close();
            } catch (ScpException) {
            }

            throw e;
          }

          transfers.Add(first);
          RaiseStartTransfer(1, first.GetLocalPath(), first.GetRemotePath());
          startOffset = 0L;
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      if (!IsConnected()) {
        throw new ScpException(32000, "Connection closed unexpectedly.");
      }

      sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        try {
          while (pendingTransfers.Count > 0 || transfers.Count > 0) {
            if (pendingTransfers.Count > 0) {
              // After an interruption, queued pairs are not started; once no active transfers
              // remain the loop ends and leaves them in the queue.
              if (interrupted && transfers.Count == 0) {
                break;
              }

              while (!interrupted && pendingTransfers.Count >= 2 && transfers.Count < simultaneousTransferLimit) {
                if (!IsConnected()) {
                  throw new ScpException(32000, "Connection closed unexpectedly.");
                }

                string queuedRemote = (string) pendingTransfers[0];
                string queuedLocal = (string) pendingTransfers[1];
                pendingTransfers.RemoveAt(0);
                pendingTransfers.RemoveAt(0);
                try {
                  RemoteTransfer queued = new RemoteTransfer(queuedRemote, null);
                  queued.SetLocalPath(queuedLocal);
                  queued.SetRemotePath(queuedRemote);
                  queued.State.SetLimit(maxOutstandingPackets);
                  queued.State.SetStep(0);
                  queued.OpenOutputFile(queuedLocal, overwrite);
                  RaiseStartTransfer(1, queued.GetLocalPath(), queued.GetRemotePath());
                  if (queued != null) {
                    transfers.Add(queued);
                  }
                } catch (ScpException e) {
                  RaiseError(e.GetCode(), e.GetMessage(), queuedLocal, queuedRemote);
                }
              }
            }

            // Each round gives every transfer at most one new request and then handles at most one
            // reply, so several files progress together.
            for (int index = 0; index < transfers.Count; index++) {
              if (!IsConnected()) {
                throw new ScpException(32000, "Connection closed unexpectedly.");
              }

              RemoteTransfer transfer = (RemoteTransfer) transfers[index];
              // A closed transfer is moved to step 1 so the sweep at the end of the round removes
              // it.
              if (transfer.IsClosed()) {
                transfer.State.SetStep(1);
                continue;
              }

              // On interruption, a transfer that holds a handle (steps 4 and 5) goes to step 6 so
              // CLOSE is sent, while one at step 3 or below has no handle and is finished at step
              // 10.
              if (interrupted && !transfer.State.IsFull()) {
                if (3 < transfer.State.GetStep() && transfer.State.GetStep() < 6) {
                  transfer.State.SetStep(6);
                } else if (transfer.State.GetStep() <= 3) {
                  transfer.State.SetStep(10);
                }
              }

              if (transfer.State.GetStep() == 0 && !transfer.State.IsFull()) {
                if (transfer.GetRemotePath().Length == 0) {
                  throw new ScpException(1107, "You must set RemoteFile before attempting a download or upload.");
                }

                string path = transfer.GetRemotePath();
                if (!path.StartsWith(GetPathSeparator())) {
                  path = CombinePath(remotePath, transfer.GetRemotePath());
                }

                DataArgs request = CreatePacket(17);
                request.WriteString(path, GetEncodingName());
                if (NegotiatedVersion >= 4) {
                  request.WriteUInt32(65535);
                }

                SendPacket(request);
                // The id just sent is recorded so the reply can be matched to this transfer.
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(2);
              } else if (transfer.State.GetStep() == 3 && !transfer.State.IsFull()) {
                string path = transfer.GetRemotePath();
                if (!path.StartsWith(GetPathSeparator())) {
                  path = CombinePath(remotePath, transfer.GetRemotePath());
                }

                DataArgs request = CreatePacket(3);
                request.WriteString(path, GetEncodingName());
                int flags = 0;
                if (NegotiatedVersion >= 5) {
                  request.WriteUInt32(129);
                }

                if (NegotiatedVersion <= 4) {
                  flags = 1;
                } else {
                  flags = 2;
                }

                if (transferMode == 1 && NegotiatedVersion >= 4) {
                  if (NegotiatedVersion == 4) {
                    flags = flags | 64;
                  } else {
                    flags = flags | 32;
                  }
                }

                request.WriteUInt32(flags);
                FileAttributes openAttributes = new FileAttributes();
                openAttributes.SetFileType(1);
                openAttributes.SetFlags(0);
                openAttributes.Write(request, NegotiatedVersion);
                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(4);
              } else if (transfer.State.GetStep() == 5 && !transfer.State.IsFull()) {
                DataArgs request = CreatePacket(5);
                request.WriteString(transfer.GetHandle());
                request.WriteUInt64(transfer.GetOffset() + transfer.State.GetOutstandingCount() * fileBufferSize);
                request.WriteUInt32(fileBufferSize);
                SendPacket(request);
                transfer.State.AddRequest(requestId);
              } else if (transfer.State.GetStep() == 6 && !transfer.State.IsFull()) {
                DataArgs request = CreatePacket(4);
                request.WriteString(transfer.GetHandle());
                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(7);
              }

              DoEvents();
              ScpException error = null;
              try {
                // The reply is taken as belonging to the transfer whose oldest outstanding id is
                // lowest, since ReceiveResponse reads the first queued packet and checks its id;
                // this matches when the server answers in the order requests were sent. Note that
                // transfer now refers to that chosen file, not necessarily the one at index.
                if (receivedPackets.Count > 0) {
                  int responseId = requestId;
                  for (int candidateIndex = 0; candidateIndex < transfers.Count; candidateIndex++) {
                    RemoteTransfer candidate = (RemoteTransfer) transfers[candidateIndex];
                    if (candidate.State.GetOutstandingCount() > 0 && candidate.State.GetOldestRequestId() < responseId) {
                      transfer = candidate;
                      responseId = candidate.State.GetOldestRequestId();
                    }
                  }

                  if (transfer.State.GetStep() == 2) {
                    DataArgs response = ReceiveResponse(105, 0, responseId, "Get file properties");
                    transfer.State.RemoteAttributes = new FileAttributes(response, NegotiatedVersion);
                    transfer.State.RemoveRequest(responseId);
                    transfer.State.SetStep(3);
                  } else if (transfer.State.GetStep() == 4) {
                    DataArgs response = ReceiveResponse(102, 0, responseId, "Open remote file");
                    transfer.SetHandle(response.ReadStringBytes());
                    if (transfer.State.RemoteAttributes != null) {
                      transfer.SetSize(transfer.State.RemoteAttributes.size);
                      transfer.SetModifiedSeconds(transfer.State.RemoteAttributes.modifyTime);
                      transfer.SetAccessedSeconds(transfer.State.RemoteAttributes.accessTime);
                      transfer.SetCreatedSeconds(transfer.State.RemoteAttributes.createTime);
                    }

                    transfer.State.RemoveRequest(responseId);
                    transfer.State.SetStep(5);
                  } else if (transfer.State.GetStep() == 5) {
                    // Status 1 (end of file) is accepted, and then the transfer moves to closing
                    // instead of throwing.
                    DataArgs response = ReceiveResponse(103, 1, responseId, "Remote remote file");
                    transfer.State.RemoveRequest(responseId);
                    if (PacketTypeHelper.GetMessageType(response) == 103) {
                      byte[] data = response.ReadStringBytes();
                      transfer.SetOffset(transfer.GetOffset() + data.Length);
                      TransferStream output = transfer.GetOutput();
                      if (output != null) {
                        // In ASCII mode with differing EOLs, each server line ending in the data
                        // is written as the local one.
                        if (transferMode == 1 && NeedsEolConversion()) {
                          WriteConvertedEol(output, data, serverEol, localEol);
                        } else {
                          output.Write(data);
                        }
                      }

                      int percent;
                      // Example: offset 16384 of a 65536-byte file reports 25; an unknown size of
                      // 0 reports -1.
                      if (transfer.GetSize() == 0L) {
                        percent = -1;
                      } else {
                        percent = (int) ((double) transfer.GetOffset() / (double) transfer.GetSize() * 100d);
                      }

                      bool[] cancel = new bool[1];
                      RaiseTransfer(1, transfer.GetLocalPath(), transfer.GetRemotePath(), transfer.GetOffset(), percent, data, cancel);
                      // A listener that sets cancel[0] stops further reads and sends the transfer
                      // to CLOSE.
                      if (cancel[0]) {
                        transfer.State.SetStep(6);
                      }
                    } else if (PacketTypeHelper.GetMessageType(response) == 101) {
                      if (lastStatusCode == 1) {
                        transfer.State.SetStep(6);
                      }
                    }
                  } else if (transfer.State.GetStep() == 7) {
                    DataArgs response = ReceiveResponse(103, 1, responseId, "Close file handle");
                    transfer.State.RemoveRequest(responseId);
                    // The transfer finishes only when the close reply arrives with no other
                    // request of this file still open, so late replies to reads are consumed
                    // first.
                    if (PacketTypeHelper.GetMessageType(response) == 101 && transfer.State.GetOutstandingCount() == 0) {
                      transfer.State.SetStep(10);
                    }
                  }
                }
              } catch (ScpException e) {
                error = e;
              } catch (System.IO.IOException e) {
                error = new ScpException(304, "Cannot write LocalFile: " + ScpException.GetErrorText(e));
              }

              bool finished = false;
              if (transfer.State.GetStep() == 10 || error != null) {
                transfer.Close();
                // Error 1103 comes from a failing server status, and then the partial local file
                // is deleted.
                if (error != null && error.GetCode() == 1103) {
                  LocalPath partialFile = new LocalPath(transfer.GetLocalPath());
                  partialFile.Delete();
                }

                finished = true;
              }

              // A single-file download throws the error; with several files it is reported through
              // RaiseError and the others continue.
              if (error != null) {
                if (singleFile) {
                  throw error;
                }

                RaiseError(error.GetCode(), error.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
              } else if (finished) {
                RaiseEndTransfer(1, transfer.GetLocalPath(), transfer.GetRemotePath());
                if (preserveFileTime) {
                  this.SetLocalFileTimes(transfer.GetLocalPath(), transfer.GetModifiedMillis(), transfer.GetAccessedMillis(), transfer.GetCreatedMillis());
                }
              }
            }

            // Removes closed and finished transfers after the round, which frees slots for queued
            // pairs.
            int position = 0;
            while (position < transfers.Count) {
              RemoteTransfer transfer = (RemoteTransfer) transfers[position];
              if (transfer.IsClosed() || transfer.State.GetStep() == 10 || transfer.State.GetStep() == 1) {
                transfers.RemoveAt(position);
              } else {
                position = position + 1;
              }
            }
          }
        } finally {
          // Local outputs still open after an exit, normal or not, are closed, and an interrupted
          // run then ends with error 301.
          for (int index = 0; index < transfers.Count; index++) {
            RemoteTransfer transfer = (RemoteTransfer) transfers[index];
            if (!transfer.IsClosed()) {
              transfer.Close();
            }
          }
          ThrowIfInterrupted();
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Downloads by sending one READ per file and waiting for its reply, taking the files in turn.
    /// Queued pairs are opened through StartQueuedTransfers; otherwise remoteFile is opened at
    /// startOffset and written to downloadStream or localFile.
    /// </summary>
    private void DownloadSync() {
      ArrayList transfers = new ArrayList();
      bool throwOnError = false;
      bool singleFile = false;
      object sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        if (pendingTransfers.Count > 0) {
          StartQueuedTransfers(transfers);
        } else {
          singleFile = true;
          throwOnError = true;
          RemoteTransfer first = this.OpenRemoteFile(remoteFile, startOffset);
          try {
            if (downloadStream != null) {
              first.SetOutput(downloadStream, CloseCallerStreams);
            } else {
              first.OpenOutputFile(this.localFile, overwrite);
            }
          } catch (ScpException e) {
            // If the local output cannot be opened, both the transfer and the remote handle are
            // closed before the error is rethrown.
            try {
              first.Close();
              CloseRemoteFile(first.GetHandle());
            } catch (ScpException) {
            }

            throw e;
          }

          transfers.Add(first);
          RaiseStartTransfer(1, first.GetLocalPath(), first.GetRemotePath());
          startOffset = 0L;
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      if (!IsConnected()) {
        throw new ScpException(32000, "Connection closed unexpectedly.");
      }

      sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        try {
          while (true) {
            bool completed = false;
            for (int index = 0; index < transfers.Count; index++) {
              if (!IsConnected()) {
                throw new ScpException(32000, "Connection closed unexpectedly.");
              }

              ThrowIfInterrupted();
              ProcessPendingInput();
              RemoteTransfer transfer = (RemoteTransfer) transfers[index];
              if (transfer.IsClosed()) {
                completed = true;
                continue;
              }

              ScpException error = null;
              bool done = false;
              try {
                DataArgs request = CreatePacket(5);
                request.WriteString(transfer.GetHandle());
                request.WriteUInt64(transfer.GetOffset());
                request.WriteUInt32(fileBufferSize);
                // Each READ asks for one chunk at the current offset; the reply is DATA or status
                // 1 (end of file), which finishes the file.
                DataArgs response = SendAndReceive(request, 103, 1, "Remote remote file");
                if (PacketTypeHelper.GetMessageType(response) == 103) {
                  byte[] data = response.ReadStringBytes();
                  transfer.SetOffset(transfer.GetOffset() + data.Length);
                  TransferStream output = transfer.GetOutput();
                  if (output != null) {
                    if (transferMode == 1 && NeedsEolConversion()) {
                      WriteConvertedEol(output, data, serverEol, localEol);
                    } else {
                      output.Write(data);
                    }
                  }

                  int percent;
                  if (transfer.GetSize() == 0L) {
                    percent = -1;
                  } else {
                    percent = (int) ((double) transfer.GetOffset() / (double) transfer.GetSize() * 100d);
                  }

                  bool[] cancel = new bool[1];
                  RaiseTransfer(1, transfer.GetLocalPath(), transfer.GetRemotePath(), transfer.GetOffset(), percent, data, cancel);
                  done = cancel[0];
                } else if (PacketTypeHelper.GetMessageType(response) == 101) {
                  done = lastStatusCode == 1;
                }
              } catch (ScpException e) {
                error = e;
              } catch (System.IO.IOException e) {
                error = new ScpException(304, "Cannot write LocalFile: " + ScpException.GetErrorText(e));
              }

              if (done || error != null) {
                completed = true;
                transfer.Close();
                // The remote handle is closed unless the error code is 201. A failing close
                // becomes the error when there was none, or is reported on its own otherwise.
                if (!(error != null && error.GetCode() == 201)) {
                  try {
                    CloseRemoteFile(transfer.GetHandle());
                  } catch (ScpException closeError) {
                    if (error == null) {
                      error = closeError;
                    } else {
                      RaiseError(closeError.GetCode(), "Failed to close remote file: " + closeError.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
                    }
                  }
                }
              }

              if (error != null) {
                if (throwOnError) {
                  throw error;
                }

                RaiseError(error.GetCode(), error.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
              } else if (done) {
                RaiseEndTransfer(1, transfer.GetLocalPath(), transfer.GetRemotePath());
                if (preserveFileTime) {
                  this.SetLocalFileTimes(transfer.GetLocalPath(), transfer.GetModifiedMillis(), transfer.GetAccessedMillis(), transfer.GetCreatedMillis());
                }
              }
            }

            // The sweep runs only when a transfer completed in this round.
            int position = 0;
            while (completed && position < transfers.Count) {
              RemoteTransfer transfer = (RemoteTransfer) transfers[position];
              if (transfer.IsClosed()) {
                transfers.RemoveAt(position);
              } else {
                position = position + 1;
              }
            }

            // Only a queued run refills its slots from pendingTransfers after each round.
            if (!singleFile) {
              ProcessPendingInput(0);
              StartQueuedTransfers(transfers);
            }

            if (transfers.Count <= 0) {
              break;
            }

            // Errors are thrown only for a single-file run and only while at most one transfer
            // remains; otherwise they go to RaiseError.
            throwOnError = throwOnError && transfers.Count <= 1;
          }
        } finally {
          for (int index = 0; index < transfers.Count; index++) {
            RemoteTransfer transfer = (RemoteTransfer) transfers[index];
            if (!transfer.IsClosed()) {
              transfer.Close();
            }
          }
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Uploads with up to maxOutstandingPackets requests in flight per file, using the same step
    /// numbers as DownloadAsync, where step 5 sends WRITEs and steps 8 and 9 set the remote times
    /// after CLOSE. A plain upload starts at step 3 and goes straight to OPEN, while a resume
    /// starts at step 0 so STAT can give the remote size.
    /// </summary>
    private void UploadAsync() {
      ArrayList transfers = new ArrayList();
      bool throwOnError = false;
      bool singleFile = false;
      object sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        ClearPendingError();
        if (pendingTransfers.Count <= 0) {
          throwOnError = true;
          singleFile = true;
          long[] fileSize = new long[1];
          TransferStream source = null;
          try {
            if (uploadStream == null) {
              source = RemoteTransfer.OpenUploadFile(this.localFile, fileSize, startOffset);
            }
          } catch (ScpException e) {
            if (source != null) {
              try {
                source.Close();
              } catch (System.IO.IOException) {
              }
            }

            throw e;
          }

          RemoteTransfer first = new RemoteTransfer(remoteFile, null);
          first.SetOffset(startOffset);
          first.SetLocalPath(this.localFile);
          first.SetRemotePath(remoteFile);
          first.State.SetLimit(maxOutstandingPackets);
          if (this.currentAction == 4) {
            first.State.SetStep(3);
          } else if (this.currentAction == 5) {
            first.State.SetStep(0);
          }

          try {
            if (uploadStream != null) {
              // With a caller stream the size stays unknown, so progress is reported as -1.
              first.SetInput("", uploadStream, CloseCallerStreams);
            } else {
              first.SetInput(this.localFile, source, true);
              first.SetSize(fileSize[0]);
            }
          } catch (ScpException e) {
            try {
              first.Close();
              CloseRemoteFile(first.GetHandle());
            } catch (ScpException) {
            }

            throw e;
          }

          transfers.Add(first);
          RaiseStartTransfer(0, first.GetLocalPath(), first.GetRemotePath());
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      if (!IsConnected()) {
        throw new ScpException(32000, "Connection closed unexpectedly.");
      }

      // One read buffer is shared by all files, and sentData keeps a copy of the last chunk
      // written so the progress event can pass it on.
      byte[] buffer = new byte[fileBufferSize];
      byte[] sentData = null;
      ScpException error = null;
      sync = StateLock;
      System.Threading.Monitor.Enter(sync);
      try {
        try {
          while (pendingTransfers.Count > 0 || transfers.Count > 0) {
            if (pendingTransfers.Count > 0) {
              if (interrupted && transfers.Count == 0) {
                break;
              }

              while (!interrupted && pendingTransfers.Count >= 2 && transfers.Count < simultaneousTransferLimit) {
                if (!IsConnected()) {
                  throw new ScpException(32000, "Connection closed unexpectedly.");
                }

                string queuedRemote = (string) pendingTransfers[0];
                string queuedLocal = (string) pendingTransfers[1];
                pendingTransfers.RemoveAt(0);
                pendingTransfers.RemoveAt(0);
                try {
                  RemoteTransfer queued = new RemoteTransfer(queuedRemote, null);
                  queued.SetLocalPath(queuedLocal);
                  queued.SetRemotePath(queuedRemote);
                  queued.State.SetLimit(maxOutstandingPackets);
                  if (this.currentAction == 4) {
                    queued.State.SetStep(3);
                  } else if (this.currentAction == 5) {
                    queued.State.SetStep(0);
                  }

                  long[] queuedSize = new long[1];
                  TransferStream queuedSource = null;
                  try {
                    queuedSource = RemoteTransfer.OpenUploadFile(queuedLocal, queuedSize, 0L);
                    queued.SetInput(queuedLocal, queuedSource, true);
                    queued.SetSize(queuedSize[0]);
                    RaiseStartTransfer(0, queued.GetLocalPath(), queued.GetRemotePath());
                  } catch (ScpException e) {
                    if (queuedSource != null) {
                      try {
                        queuedSource.Close();
                      } catch (System.IO.IOException) {
                      }
                    }

                    throw e;
                  }

                  if (queued != null) {
                    transfers.Add(queued);
                  }
                } catch (ScpException e) {
                  RaiseError(e.GetCode(), e.GetMessage(), queuedLocal, queuedRemote);
                }
              }
            }

            for (int index = 0; index < transfers.Count; index++) {
              if (!IsConnected()) {
                throw new ScpException(32000, "Connection closed unexpectedly.");
              }

              RemoteTransfer transfer = (RemoteTransfer) transfers[index];
              if (transfer.IsClosed()) {
                transfer.State.SetStep(1);
                continue;
              }

              error = null;
              if (interrupted && !transfer.State.IsFull()) {
                if (3 < transfer.State.GetStep() && transfer.State.GetStep() < 6) {
                  transfer.State.SetStep(6);
                } else if (transfer.State.GetStep() <= 3) {
                  transfer.State.SetStep(10);
                }
              }

              if (transfer.State.GetStep() == 0 && !transfer.State.IsFull()) {
                if (transfer.GetRemotePath().Length == 0) {
                  throw new ScpException(1107, "You must set RemoteFile before attempting a download or upload.");
                }

                string path = transfer.GetRemotePath();
                if (!path.StartsWith(GetPathSeparator())) {
                  path = CombinePath(remotePath, transfer.GetRemotePath());
                }

                DataArgs request = CreatePacket(17);
                request.WriteString(path, GetEncodingName());
                if (NegotiatedVersion >= 4) {
                  request.WriteUInt32(65535);
                }

                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(2);
              } else if (transfer.State.GetStep() == 3 && !transfer.State.IsFull()) {
                if (transfer.GetRemotePath().Length == 0) {
                  throw new ScpException(1107, "You must set RemoteFile before attempting a download or upload.");
                }

                string path = transfer.GetRemotePath();
                if (!path.StartsWith(GetPathSeparator())) {
                  path = CombinePath(remotePath, transfer.GetRemotePath());
                }

                DataArgs request = CreatePacket(3);
                request.WriteString(path, GetEncodingName());
                int flags = 0;
                if (this.currentAction == 4) {
                  if (NegotiatedVersion >= 5) {
                    int access = 258;
                    if (startOffset > 0L) {
                      access = access | 4;
                    }

                    request.WriteUInt32(access);
                  }

                  if (NegotiatedVersion <= 4) {
                    flags = 2;
                    if (startOffset == 0L) {
                      flags = flags | 8;
                      if (overwrite) {
                        flags = flags | 16;
                      } else {
                        flags = flags | 32;
                      }
                    }
                  } else {
                    if (overwrite) {
                      flags = 1;
                    } else {
                      flags = 0;
                    }
                  }
                } else if (this.currentAction == 5) {
                  if (NegotiatedVersion >= 5) {
                    request.WriteUInt32(262);
                  }

                  if (NegotiatedVersion <= 4) {
                    flags = 14;
                  } else {
                    flags = 11;
                  }
                }

                if (transferMode == 1 && NegotiatedVersion >= 4) {
                  if (NegotiatedVersion == 4) {
                    flags = flags | 64;
                  } else {
                    flags = flags | 32;
                  }
                }

                request.WriteUInt32(flags);
                FileAttributes openAttributes = new FileAttributes();
                openAttributes.SetFileType(1);
                openAttributes.SetFlags(0);
                openAttributes.Write(request, NegotiatedVersion);
                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(4);
              } else if (transfer.State.GetStep() == 5 && !transfer.State.IsFull()) {
                // The age limit starts when the file first reaches step 5 and is pushed on each
                // acknowledged write.
                if (realTimeUpload && transfer.GetDeadline() == null) {
                  transfer.SetDeadline(new UnixTime().AddSeconds(realTimeUploadAgeLimit));
                }

                try {
                  int read = transfer.GetInput().Read(buffer, 0, buffer.Length);
                  // With no data, a real-time upload skips this round until its deadline has
                  // passed; otherwise CLOSE is sent once every WRITE has been acknowledged.
                  if (read <= 0) {
                    if (realTimeUpload && transfer.GetDeadline().CompareTo(UnixTime.Now()) > 0) {
                      continue;
                    }

                    if (transfer.State.GetOutstandingCount() == 0) {
                      transfer.State.SetStep(6);
                    }
                  } else {
                    DataArgs request = CreatePacket(6);
                    request.WriteString(transfer.GetHandle());
                    request.WriteUInt64(transfer.GetOffset());
                    // Conversion changes the chunk length, so the size is adjusted to keep the
                    // percentage correct: local "\r\n" to server "\n" turns 10 bytes with two line
                    // endings into 8, lowering the size by 2.
                    if (transferMode == 1 && NeedsEolConversion()) {
                      int originalLength = read;
                      sentData = ConvertEol(buffer, localEol, serverEol, read);
                      read = sentData.Length;
                      request.WriteString(sentData, 0, read);
                      if (!realTimeUpload) {
                        transfer.SetSize(transfer.GetSize() + (read - originalLength));
                      }
                    } else {
                      request.WriteString(buffer, 0, read);
                      sentData = new byte[read];
                      Array.Copy(buffer, 0, sentData, 0, read);
                    }

                    SendPacket(request);
                    transfer.State.AddRequest(requestId);
                    // Offset and sent count advance by the bytes actually sent, after conversion.
                    transfer.SetOffset(transfer.GetOffset() + read);
                    transfer.SetSent(transfer.GetSent() + read);
                  }
                } catch (ScpException e) {
                  error = e;
                } catch (System.IO.IOException e) {
                  error = new ScpException(305, "Cannot read LocalFile: " + ScpException.GetErrorText(e));
                }
              } else if (transfer.State.GetStep() == 6 && !transfer.State.IsFull()) {
                DataArgs request = CreatePacket(4);
                request.WriteString(transfer.GetHandle());
                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(7);
              } else if (transfer.State.GetStep() == 8 && !transfer.State.IsFull()) {
                DataArgs request = CreateSetTimesPacket(transfer);
                SendPacket(request);
                transfer.State.AddRequest(requestId);
                transfer.State.SetStep(9);
              }

              DoEvents();
              try {
                if (receivedPackets.Count > 0) {
                  int responseId = requestId;
                  for (int candidateIndex = 0; candidateIndex < transfers.Count; candidateIndex++) {
                    RemoteTransfer candidate = (RemoteTransfer) transfers[candidateIndex];
                    if (candidate.State.GetOutstandingCount() > 0 && candidate.State.GetOldestRequestId() < responseId) {
                      transfer = candidate;
                      responseId = candidate.State.GetOldestRequestId();
                    }
                  }

                  // A failing STAT is ignored (for example a resume of a file that does not exist
                  // yet), so OPEN proceeds without remote attributes and the transfer keeps its
                  // starting offset.
                  if (transfer.State.GetStep() == 2) {
                    try {
                      DataArgs response = ReceiveResponse(105, 0, responseId, "Get file properties");
                      transfer.State.RemoteAttributes = new FileAttributes(response, NegotiatedVersion);
                    } catch (ScpException) {
                    }

                    transfer.State.RemoveRequest(responseId);
                    transfer.State.SetStep(3);
                  } else if (transfer.State.GetStep() == 4) {
                    // For a single file an open error ends the upload; for a queued file its input
                    // is closed, the file is finished at step 10 with the error reported, and the
                    // rest of this iteration is skipped.
                    DataArgs response = null;
                    if (singleFile) {
                      response = ReceiveResponse(102, 0, responseId, "Open remote file");
                    } else {
                      try {
                        response = ReceiveResponse(102, 0, responseId, "Open remote file");
                      } catch (ScpException openError) {
                        if (transfer.GetInput() != null) {
                          try {
                            transfer.GetInput().Close();
                          } catch (System.IO.IOException) {
                          }
                        }

                        transfer.State.RemoveRequest(responseId);
                        transfer.State.SetStep(10);
                        RaiseError(openError.GetCode(), openError.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
                        continue;
                      }
                    }

                    if (error == null) {
                      transfer.SetHandle(response.ReadStringBytes());
                      // Only a resume sets the offset to the remote size, so writing continues
                      // after the data already on the server.
                      if (this.currentAction == 5 && transfer.State.RemoteAttributes != null) {
                        transfer.SetOffset(transfer.State.RemoteAttributes.size);
                      }

                      if (transfer.State.RemoteAttributes != null) {
                        transfer.SetSize(transfer.State.RemoteAttributes.size);
                      }

                      transfer.State.SetStep(5);
                    }

                    startOffset = 0L;
                    transfer.State.RemoveRequest(responseId);
                  } else if (transfer.State.GetStep() == 5) {
                    // Each WRITE acknowledgement raises a progress event with the bytes sent so
                    // far, and a listener cancel sends the file to CLOSE.
                    ReceiveResponse(101, 0, responseId, "Write remote file");
                    transfer.State.RemoveRequest(responseId);
                    int percent;
                    if (transfer.GetSize() == 0L || realTimeUpload) {
                      percent = -1;
                    } else {
                      percent = (int) ((double) transfer.GetSent() / (double) transfer.GetSize() * 100d);
                    }

                    bool[] cancel = new bool[1];
                    RaiseTransfer(0, transfer.GetLocalPath(), transfer.GetRemotePath(), transfer.GetSent(), percent, sentData, cancel);
                    if (cancel[0]) {
                      transfer.State.SetStep(6);
                    }

                    if (realTimeUpload) {
                      transfer.SetDeadline(new UnixTime().AddSeconds(realTimeUploadAgeLimit));
                    }
                  } else if (transfer.State.GetStep() == 7) {
                    DataArgs response = ReceiveResponse(103, 1, responseId, "Close file handle");
                    transfer.State.RemoveRequest(responseId);
                    if (PacketTypeHelper.GetMessageType(response) == 101 && transfer.State.GetOutstandingCount() == 0) {
                      // After a successful close, times are set only when preserveFileTime is on
                      // and the run was not interrupted.
                      if (preserveFileTime && !interrupted) {
                        transfer.State.SetStep(8);
                      } else {
                        transfer.State.SetStep(10);
                      }
                    }
                  } else if (transfer.State.GetStep() == 9) {
                    DataArgs response = ReceiveResponse(17, 0, responseId, "Set file properties");
                    transfer.State.RemoveRequest(responseId);
                    if (PacketTypeHelper.GetMessageType(response) == 101 && transfer.State.GetOutstandingCount() == 0) {
                      transfer.State.SetStep(10);
                    }
                  }
                }
              } catch (ScpException e) {
                error = e;
              }

              // An error closes the input and is thrown for a single file, or reported while the
              // other files continue.
              bool finished = false;
              if (transfer.State.GetStep() == 10 || error != null) {
                transfer.Close();
                finished = true;
              }

              if (error != null) {
                if (throwOnError) {
                  throw error;
                }

                RaiseError(error.GetCode(), error.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
              } else if (finished) {
                RaiseEndTransfer(0, transfer.GetLocalPath(), transfer.GetRemotePath());
              }
            }

            // Removes closed and finished uploads so queued pairs can take their slots.
            int position = 0;
            while (position < transfers.Count) {
              RemoteTransfer transfer = (RemoteTransfer) transfers[position];
              if (transfer.IsClosed() || transfer.State.GetStep() == 10 || transfer.State.GetStep() == 1) {
                transfers.RemoveAt(position);
              } else {
                position = position + 1;
              }
            }
          }
        } finally {
          for (int index = 0; index < transfers.Count; index++) {
            RemoteTransfer transfer = (RemoteTransfer) transfers[index];
            if (!transfer.IsClosed()) {
              transfer.Close();
            }
          }
          ThrowIfInterrupted();
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Uploads one chunk at a time per file, taking the files in turn. A single-file upload sends
    /// WRITEs without waiting and collects replies through pendingWrites; queued uploads wait for
    /// each WRITE reply with SendAndReceive.
    /// </summary>
    private void UploadSync() {
      ArrayList transfers = new ArrayList();
      bool throwOnError = false;
      ArrayList pendingWrites = null;
      object sync;
      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        ClearPendingError();
        if (pendingTransfers.Count > 0) {
          StartQueuedTransfers(transfers);
        } else {
          pendingWrites = new ArrayList();
          throwOnError = true;
          long[] fileSize = new long[1];
          TransferStream source = null;
          try {
            if (uploadStream == null) {
              source = RemoteTransfer.OpenUploadFile(this.localFile, fileSize, startOffset);
            }
          } catch (ScpException e) {
            if (source != null) {
              try {
                source.Close();
              } catch (System.IO.IOException) {
              }
            }

            throw e;
          }

          RemoteTransfer first = null;
          try {
            // For a resume this open sets the offset to the existing remote size, so the local
            // file is read from startOffset but written after the remote data.
            first = this.OpenRemoteFile(remoteFile, startOffset);
          } catch (ScpException e) {
            if (source != null) {
              try {
                source.Close();
              } catch (System.IO.IOException) {
              }
            }

            // When the remote open fails, a caller stream is closed too if CloseCallerStreams says
            // so.
            if (uploadStream != null && CloseCallerStreams) {
              try {
                uploadStream.Close();
              } catch (System.IO.IOException) {
              }
            }

            throw e;
          }

          try {
            if (uploadStream != null) {
              first.SetInput("", uploadStream, CloseCallerStreams);
            } else {
              first.SetInput(this.localFile, source, true);
              first.SetSize(fileSize[0]);
            }
          } catch (ScpException e) {
            try {
              first.Close();
              CloseRemoteFile(first.GetHandle());
            } catch (ScpException) {
            }

            throw e;
          }

          transfers.Add(first);
          RaiseStartTransfer(0, first.GetLocalPath(), first.GetRemotePath());
          startOffset = 0L;
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }

      if (!IsConnected()) {
        throw new ScpException(32000, "Connection closed unexpectedly.");
      }

      System.Threading.Monitor.Enter(sync = StateLock);
      try {
        try {
          byte[] buffer = new byte[fileBufferSize];
          while (true) {
            bool completed = false;
            for (int index = 0; index < transfers.Count; index++) {
              if (!IsConnected()) {
                throw new ScpException(32000, "Connection closed unexpectedly.");
              }

              ThrowIfInterrupted();
              ProcessPendingInput();
              RemoteTransfer transfer = (RemoteTransfer) transfers[index];
              if (transfer.IsClosed()) {
                completed = true;
                continue;
              }

              // The age limit starts before the first read and is pushed after each chunk sent.
              if (realTimeUpload && transfer.GetDeadline() == null) {
                transfer.SetDeadline(new UnixTime().AddSeconds(realTimeUploadAgeLimit));
              }

              ScpException error = null;
              bool done = false;
              byte[] sentData = null;
              try {
                int read = transfer.GetInput().Read(buffer, 0, buffer.Length);
                // No data finishes the file, except in real-time mode before the deadline, where
                // the file is skipped for this round.
                if (read <= 0) {
                  if (realTimeUpload && transfer.GetDeadline().CompareTo(UnixTime.Now()) > 0) {
                    continue;
                  }

                  done = true;
                }

                if (!done) {
                  DataArgs request = CreatePacket(6);
                  request.WriteString(transfer.GetHandle());
                  request.WriteUInt64(transfer.GetOffset());
                  if (transferMode == 1 && NeedsEolConversion()) {
                    int originalLength = read;
                    sentData = ConvertEol(buffer, localEol, serverEol, read);
                    read = sentData.Length;
                    request.WriteString(sentData, 0, read);
                    if (!realTimeUpload) transfer.SetSize(transfer.GetSize() + (read - originalLength));
                  } else {
                    request.WriteString(buffer, 0, read);
                    sentData = new byte[read];
                    Array.Copy(buffer, 0, sentData, 0, read);
                  }

                  // Cleared so a status left from an earlier exchange is not read as the result of
                  // this write.
                  lastStatusCode = 0;
                  if (pendingWrites == null) {
                    SendAndReceive(request, 101, 0, "Write remote file");
                  } else {
                    // Pipelined writes record their ids; past 200 unanswered writes
                    // ProcessPendingInput(0) is called. Replies already received are then matched
                    // in send order, and only the first write error is kept.
                    SendPacket(request);
                    pendingWrites.Add(requestId);
                    if (pendingWrites.Count > 200) ProcessPendingInput(0);
                    while (receivedPackets.Count > 0) {
                      try {
                        try {
                          ReceiveResponse(101, 0, (int) pendingWrites[0], "Write remote file");
                        } catch (ScpException writeError) {
                          if (error == null) {
                            error = writeError;
                          }
                        }
                      } finally {
                        pendingWrites.RemoveAt(0);
                      }
                    }
                  }

                  transfer.SetOffset(transfer.GetOffset() + read);
                  transfer.SetSent(transfer.GetSent() + read);
                  // Example: 65536 bytes sent of a 262144-byte file gives 25; an unknown size or
                  // real-time mode gives -1.
                  int percent = !(transfer.GetSize() == 0L || realTimeUpload) ? (int) ((double) transfer.GetSent() / (double) transfer.GetSize() * 100d) : -1;
                  bool[] cancel = new bool[1];
                  RaiseTransfer(0, transfer.GetLocalPath(), transfer.GetRemotePath(), transfer.GetSent(), percent, sentData, cancel);
                  done = cancel[0];
                  if (realTimeUpload) {
                    transfer.SetDeadline(new UnixTime().AddSeconds(realTimeUploadAgeLimit));
                  }
                }
              } catch (ScpException e) {
                error = e;
              } catch (System.IO.IOException e) {
                error = new ScpException(305, "Cannot read LocalFile: " + ScpException.GetErrorText(e));
              }

              // Before CLOSE, every pipelined write reply is collected, so a write error is not
              // lost and the handle is closed only after all writes are answered. pendingWrites
              // becomes null afterwards, which lets the loop below look at the queue.
              if (done || error != null) {
                completed = true;
                transfer.Close();
                try {
                  while (pendingWrites != null && pendingWrites.Count > 0) {
                    try {
                      try {
                        ReceiveResponse(101, 0, (int) pendingWrites[0], "Write remote file");
                      } catch (ScpException writeError) {
                        if (error == null) {
                          error = writeError;
                        }
                      }
                    } finally {
                      pendingWrites.RemoveAt(0);
                    }
                  }

                  pendingWrites = null;
                  CloseRemoteFile(transfer.GetHandle());
                } catch (ScpException closeError) {
                  error = closeError;
                }
              }

              if (error != null) {
                if (throwOnError) {
                  throw error;
                }

                RaiseError(error.GetCode(), error.GetMessage(), transfer.GetLocalPath(), transfer.GetRemotePath());
              } else if (done) {
                // Setting the times failed is reported through OnError only; the transfer still
                // counts as finished.
                if (preserveFileTime) {
                  try {
                    DataArgs timesRequest = CreateSetTimesPacket(transfer);
                    SendAndReceive(timesRequest, 101, 0, "Set file properties");
                  } catch (System.Exception timesError) {
                    OnError(1100, "Failed to set remote file times. (" + ScpException.GetErrorText(timesError) + ")");
                  }
                }

                RaiseEndTransfer(0, transfer.GetLocalPath(), transfer.GetRemotePath());
              }
            }

            int position = 0;
            while (completed && position < transfers.Count) {
              RemoteTransfer transfer = (RemoteTransfer) transfers[position];
              if (transfer.IsClosed()) {
                transfers.RemoveAt(position);
              } else {
                position++;
              }
            }

            // Only queued runs, or a single run after its close, reach here, and
            // StartQueuedTransfers does nothing on an empty queue.
            if (pendingWrites == null) {
              ProcessPendingInput(0);
              StartQueuedTransfers(transfers);
            }

            if (transfers.Count <= 0) break;
            // Errors are thrown only for a single-file run while it is the only transfer.
            throwOnError = throwOnError && !(transfers.Count > 1);
          }
        } finally {
          int index = 0;
          while (index < transfers.Count) {
            RemoteTransfer transfer = (RemoteTransfer) transfers[index];
            if (!transfer.IsClosed()) {
              transfer.Close();
            }

            index = index + 1;
          }
        }
      } finally {
        System.Threading.Monitor.Exit(sync);
      }
    }

    /// <summary>
    /// Builds a SETSTAT carrying the local file's write, access and creation times for the
    /// transferred file. Any exception while reading the local times is reported as error 1100
    /// through OnError instead of being thrown.
    /// </summary>
    private DataArgs CreateSetTimesPacket(RemoteTransfer transfer) {
      DataArgs packet = null;
      try {
        string path;
        // The times are set after CLOSE, when the handle is gone, so in every version by the
        // path of the transferred file.
        path = CombinePath(remotePath, transfer.GetRemotePath());
        packet = CreatePacket(9);
        packet.WriteString(path, GetEncodingName());

        FileAttributes times = new FileAttributes();
        LocalPath local = new LocalPath(transfer.GetLocalPath());
        times.SetFlags(56);
        times.SetModifyTimeMillis(local.GetLastWriteTime());
        times.SetAccessTimeMillis(local.GetLastAccessTime());
        times.SetCreateTimeMillis(local.GetCreationTime());
        times.Write(packet, NegotiatedVersion);
      } catch (System.Exception e) {
        OnError(1100, "Failed to set remote file times. (" + ScpException.GetErrorText(e) + ")");
      }

      return packet;
    }

    /// <summary>
    /// Raises error 301 once Abort has set interrupted; callers use it between requests so an
    /// interruption stops the work at a safe point.
    /// </summary>
    private void ThrowIfInterrupted() {
      if (checkInterrupt) {
        object sync;
        System.Threading.Monitor.Enter(sync = StateLock);
        try {
          SessionLock.Wait(StateLock, 0);
          if (interrupted) {
            throw new ScpException(301, "Interrupted.");
          }
        } finally {
          System.Threading.Monitor.Exit(sync);
        }
      }
    }

    /// <summary>
    /// Sends REALPATH, with the control byte only for flag values 2 and 3. Status 2 (no such file)
    /// becomes error 1106 with the path in the message; otherwise the first returned name is used
    /// and a trailing separator is added, so "." might come back as "/home/u" and be returned as
    /// "/home/u/".
    /// </summary>
    private string ResolvePath(string path) {
      DataArgs request = CreatePacket(16);
      request.WriteString(path, GetEncodingName());
      if (realPathControlFlag == 2 || realPathControlFlag == 3) {
        request.WriteByte((byte) realPathControlFlag);
      }

      DataArgs response = SendAndReceive(request, 104, 2, "Canonicalize path");
      if (lastStatusCode == 2) {
        string message = "Cannot resolve path \"" + path + "\": path does not exist.";
        throw new ScpException(1106, message);
      }

      response.ReadUInt32();
      path = response.ReadString(GetEncodingName());
      if (!path.EndsWith(KexUtil.SftpPathSeparator)) {
        path = path + KexUtil.SftpPathSeparator;
      }

      return path;
    }

    public bool HasRemoteFile() {
      return CheckFileExists(remoteFile);
    }

    /// <summary>
    /// Returns false while disconnected. The STAT uses a zero mask from version 4 up. ATTRS means
    /// the file exists, status 2 (no such file) means it does not, status 0 counts as existing, and
    /// any other status throws from ReceiveResponse.
    /// </summary>
    public bool CheckFileExists(string path) {
      if (!IsConnected()) {
        return false;
      } else {
        if (!path.StartsWith(GetPathSeparator())) {
          path = CombinePath(remotePath, path);
        }

        DataArgs request = CreatePacket(17);
        request.WriteString(path, GetEncodingName());
        if (NegotiatedVersion >= 4) {
          request.WriteUInt32(0);
        }

        DataArgs response = SendAndReceive(request, 105, 2, "Get file properties");
        if (PacketTypeHelper.GetMessageType(response) == 101) {
          return !(lastStatusCode == 2);
        } else return PacketTypeHelper.GetMessageType(response) == 105;
      }
    }

    /// <summary>
    /// Fetches on first use through action 13, which connects when needed and refuses to run while
    /// another action is busy.
    /// </summary>
    public FileAttributes GetAttributes() {
      if (attributes == null) {
        RunAction(13);
      }

      return attributes;
    }

    public void SetAttributes(FileAttributes value) {
      attributes = value;
    }

    /// <summary>
    /// Turns seconds since the Unix epoch into text. fileTimeFormat wins when set, then the format
    /// argument; with neither, times before now get "MMM dd  yyyy" and later ones "MMM dd HH:mm".
    /// </summary>
    private string FormatFileTime(long seconds, string format) {
      UnixTime now = new UnixTime();
      UnixTime fileTime = new UnixTime("19700101000000+00:00").AddSeconds(seconds);
      if (fileTimeFormat.Length > 0) {
        return fileTime.Format(fileTimeFormat);
      } else {
        if (format != null && format.Length > 0) {
          return fileTime.Format(format);
        } else {
          if (fileTime.GetMillis() < now.GetMillis()) {
            return fileTime.Format("MMM dd  yyyy");
          } else {
            return fileTime.Format("MMM dd HH:mm");
          }
        }
      }
    }

    /// <summary>
    /// Writes data to output, replacing each occurrence of pattern with replacement and copying all
    /// other bytes one at a time. Example: pattern "\n" and replacement "\r\n" turn "a\nb" into
    /// "a\r\nb".
    /// </summary>
    private static void WriteConvertedEol(TransferStream output, byte[] data, byte[] pattern, byte[] replacement) {
      for (int position = 0; position < data.Length; ) {
        bool matched = true;
        if (position + pattern.Length > data.Length) {
          matched = false;
        } else {
          for (int offset = 0; offset < pattern.Length; offset++) {
            matched = data[position + offset] == pattern[offset];
            if (!matched) {
              break;
            }
          }
        }

        if (matched) {
          output.Write(replacement);
          position += pattern.Length;
        } else {
          output.Write(data, position, 1);
          position++;
        }
      }
    }

    /// <summary>
    /// Same replacement as WriteConvertedEol, but into a new array and only over the first count
    /// bytes of data. growth follows the length change: count 10 with two "\r\n" replaced by "\n"
    /// gives growth -2 and an 8-byte result.
    /// </summary>
    private static byte[] ConvertEol(byte[] data, byte[] pattern, byte[] replacement, int count) {
      PacketBuffer result = new PacketBuffer();
      int position = 0;
      int growth = 0;
      while (position < count) {
        bool matched = true;
        if (position + pattern.Length > count) {
          matched = false;
        } else {
          for (int offset = 0; offset < pattern.Length; offset++) {
            matched = data[position + offset] == pattern[offset];
            if (!matched) {
              break;
            }
          }
        }

        if (matched) {
          for (int offset = 0; offset < replacement.Length; offset++) {
            result.Append(replacement[offset]);
          }

          growth += replacement.Length - pattern.Length;
          position += pattern.Length;
        } else {
          result.Append(data[position]);
          position++;
        }
      }

      byte[] converted = new byte[count + growth];
      Array.Copy(result.ToArray(), 0, converted, 0, converted.Length);
      return converted;
    }

    /// <summary>
    /// Conversion happens only when both EOLs are set, not empty and different.
    /// </summary>
    private bool NeedsEolConversion() {
      string local = this.GetLocalEol();
      string server = this.GetServerEol();
      return local != null && local.Length > 0 && server != null && server.Length > 0 && !local.Equals(server);
    }

    /// <summary>
    /// Times are milliseconds; values of 0 or less are skipped, and each failing setter is reported
    /// on its own through OnError so the others are still tried.
    /// </summary>
    private void SetLocalFileTimes(string path, long modified, long accessed, long created) {
      LocalPath file = new LocalPath(path);
      if (modified > 0L) {
        try {
          file.SetLastWriteTime(modified);
        } catch (System.Exception) {
          OnError(1100, "Failed to set last modified time. (file: " + path + ")");
        }
      }

      if (accessed > 0L) {
        try {
          file.SetLastAccessTime(accessed);
        } catch (System.Exception) {
          OnError(1100, "Failed to set last accessed time. (file: " + path + ")");
        }
      }

      if (created > 0L) {
        try {
          file.SetCreationTime(created);
        } catch (System.Exception) {
          OnError(1100, "Failed to set creation time. (file: " + path + ")");
        }
      }
    }

    public override void OnConnected(int code, string description) {
      if (listener != null) {
        listener.FireConnected(code, description);
      }
    }

    /// <summary>
    /// Reassembles SFTP packets from channel data, which may split or join them. The chunk's own
    /// byte count is read first; state 0 then collects the 4-byte length, possibly over several
    /// calls, and state 1 copies the body.
    /// </summary>
    protected internal override void OnChannelData(SshChannel sender, DataArgs data) {
      int remaining = data.ReadUInt32();
      int count = 0;
      while (remaining > 0) {
        if (readState == 0) {
          count = System.Math.Min(remaining, 4 - lengthBytesRead);
          data.ReadBytes(lengthBuffer, lengthBytesRead, count);
          lengthBytesRead += count;
          remaining -= count;
          if (lengthBytesRead < 4) {
            continue;
          }

          packetLength = CertificateEncoding.ReadInt32BigEndian(lengthBuffer, 0);
          // A length of 0 or less, or one above the larger of MaxPacketLength and the buffer,
          // throws error 1105 after resetting the length bytes.
          if (packetLength <= 0 || packetLength > System.Math.Max(MaxPacketLength, packetBuffer.Length)) {
            lengthBytesRead = 0;
            throw new ScpException(1105, "Received invalid packet from server (packet length " + packetLength + ").");
          }

          // The buffer only ever grows here. SetFileBufferSize sizes it to the chunk size plus 256
          // bytes (at least 32768), which can be less than an accepted packet.
          if (packetLength > packetBuffer.Length) {
            packetBuffer = new byte[packetLength];
          }

          packetBytesRead = 0;
          readState = 1;
          continue;
        }

        count = System.Math.Min(remaining, packetLength - packetBytesRead);
        data.ReadBytes(packetBuffer, packetBytesRead, count);
        packetBytesRead += count;
        remaining -= count;
        // A complete packet has its type byte consumed, is queued and wakes waiters in
        // ReceiveResponse; the state then returns to collecting the next length.
        if (packetBytesRead == packetLength) {
          DataArgs packet = new DataArgs(packetBuffer, 0, packetLength);
          packet.ReadByte();
          receivedPackets.Add(packet);
          lengthBytesRead = 0;
          readState = 0;
          SessionLock.PulseAll(StateLock);
        }
      }
    }

    public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {
      if (listener != null) {
        listener.FireConnectionStatus(connectionEvent, statusCode, description);
      }
    }

    /// <summary>
    /// A closed channel marks the client disconnected, which ends the wait loops that check
    /// IsConnected.
    /// </summary>
    protected internal override void OnChannelClosed(SshChannel closedChannel) {
      base.OnChannelClosed(closedChannel);
      this.SetConnected(false, false);
    }

    /// <summary>
    /// Entries whose name is on the ignore list are dropped before they reach the listing or the
    /// listener.
    /// </summary>
    public void AddDirectoryEntry(DirectoryEntry entry) {
      int index = 0;
      while (index < ignoreEntries.Length) {
        // Names are compared lowercased with the lowercased ignore list.
        if (entry.FileName.ToLower().Equals(ignoreEntries[index].ToLower())) {
          return;
        }

        ++index;
      }

      this.directoryListing.Add(entry);
      if (listener == null) {
        return;
      }

      listener.FireDirList(entry.LongName, entry.FileName, entry.IsDirectory, entry.Size, entry.FileTime);
    }

    public override void OnDisconnected(int code, string description) {
      if (listener != null) {
        listener.FireDisconnected(code, description);
      }
    }

    public void RaiseEndTransfer(int direction, string localPath, string remotePathName) {
      if (listener != null) {
        listener.FireEndTransfer(direction, localPath, remotePathName);
      }
    }

    /// <summary>
    /// Errors without a file context go to the listener with empty local and remote paths.
    /// </summary>
    public override void OnError(int code, string description) {
      RaiseError(code, description, "", "");
    }

    public void RaiseError(int code, string description, string localPath, string remotePathName) {
      if (listener != null) {
        listener.FireError(code, description, localPath, remotePathName);
      }
    }

    public void RaiseStartTransfer(int direction, string localPath, string remotePathName) {
      if (listener != null) {
        listener.FireStartTransfer(direction, localPath, remotePathName);
      }
    }

    /// <summary>
    /// The one-element cancel array lets the listener ask to stop a transfer by setting cancel[0]
    /// to true.
    /// </summary>
    public void RaiseTransfer(int direction, string localPath, string remotePathName, long bytesTransferred, int percentDone, byte[] data, bool[] cancel) {
      if (listener != null) {
        listener.FireTransfer(direction, localPath, remotePathName, bytesTransferred, percentDone, data, cancel);
      }
    }

    /// <summary>
    /// Messages indexed by status code, used only up to version 2, where the server sends no text
    /// of its own.
    /// </summary>
    private static string[] StatusMessages = new string[] {
      "OK",
      "end of file reached",
      "no such file",
      "permission denied",
      "general failure",
      "bad message",
      "no connection",
      "connection lost",
      "unsupported"
    };
  }
}
