/*
 * Runs the remote scp command over an SSH exec channel to copy files between local paths or
 * streams and remote paths. Download, Upload, Connect and Abort all go through ExecuteAction,
 * which uses the action field under StateLock to allow one action at a time and restores it when
 * the action ends. Uploads write SCP "T", "C", "D" and "E" directive lines and wait for a status
 * reply after each file directive. Downloads read those lines through ReadResponse, while
 * OnChannelData sends file bytes straight to dataStream whenever receiving is set and queues all
 * other bytes in responseBuffer. Errors travel as ScpException: they are thrown, stored in
 * PendingError, or reported through HandleError and OnError, and the channelOpen flag cleared by
 * the channel's EOF or close ends the read loops.
 */
using System;
using System.Collections;
using System.IO;

namespace App.Connections {
  /// <summary>
  /// Transfer state lives in instance fields, so an instance runs one action at a time, and
  /// ExecuteAction rejects a second with error 143.
  /// </summary>
  internal sealed class ScpClient : SshClient {
    /// <summary>
    /// An owner that implements TransferEvents becomes the event target; otherwise the On*
    /// callbacks do nothing until SetEventTarget supplies one. The session blocks, throws errors,
    /// uses UTF-8 text, and uses 262144-byte (256 KiB) window and packet sizes.
    /// </summary>
    public ScpClient(object owner, object state) : base(owner, state) {
      if (owner is TransferEvents) {
        events = (TransferEvents)owner;
      }
      SetBlocking(true);
      SetThrowErrors(true);
      SetEncodingName("UTF-8");
      SetWindowSize(262144);
      SetMaxPacketSize(262144);
    }

    /// <summary>
    /// Only a TransferEvents target replaces events; any other object keeps the previous events but
    /// is still passed to the base.
    /// </summary>
    override public void SetEventTarget(object target) {
      if (target is TransferEvents) {
        events = (TransferEvents)target;
      }
      base.SetEventTarget(target);
    }

    /// <summary>
    /// Takes the ExecuteAction codes: 0 aborts, 1 connects, 3 downloads, 4 uploads; 2 passes the
    /// checks and marks the client busy but runs no step.
    /// </summary>
    public void RunAction(int actionCode) {
      ExecuteAction(actionCode);
    }

    public void SetLocalFile(string value) {
      localFile = value;
    }

    public string GetLocalFile() {
      return localFile;
    }

    public string GetRemotePath() {
      return remotePath;
    }
    public void SetRemotePath(string value) {
      remotePath = value;
    }

    public void SetRemoteFile(string value) {
      remoteFile = value;
    }

    public string GetRemoteFile() {
      return remoteFile;
    }

    public bool GetOverwrite() {
      return overwrite;
    }
    public void SetOverwrite(bool value) {
      overwrite = value;
    }

    public string GetFileMode() {
      return fileMode;
    }
    public void SetFileMode(string value) {
      // A null value is stored as empty, so GetFileMode does not return null.
      fileMode = (value != null) ? value : "";
    }

    /// <summary>
    /// Runs synchronously and connects first if needed; an ScpException is caught in ExecuteAction
    /// and passed to ReportError rather than thrown to the caller.
    /// </summary>
    public void Download() {
      ExecuteAction(3);
    }

    public void Upload() {
      ExecuteAction(4);
    }

    internal override void Abort() {
      ExecuteAction(0);
    }

    /// <summary>
    /// Goes through ExecuteAction so a connect also takes the busy slot; ExecuteAction then calls
    /// base.PerformConnect directly, which avoids re-entering this override.
    /// </summary>
    protected internal override void PerformConnect() {
      ExecuteAction(1);
    }

    /// <summary>
    /// When set, downloaded bytes go here instead of to LocalFile. The stream is closed at the end
    /// only if CloseCallerStreams is set.
    /// </summary>
    public void SetDownloadStream(TransferStream stream) {
      downloadStream = stream;
    }

    /// <summary>
    /// Takes precedence over LocalFile in DoUpload. Its GetLength gives the announced size, or 0 if
    /// that throws IOException.
    /// </summary>
    public void SetUploadStream(TransferStream stream) {
      uploadStream = stream;
    }

    /// <summary>
    /// A query returns the current value as text, e.g. "True" for a set boolean. A set assigns from
    /// the option and returns "". Unknown names go to the base. LastModifiedTime and
    /// LastAccessedTime match only for queries, so setting either falls through to
    /// base.HandleOption.
    /// </summary>
    protected internal override string HandleOption(OptionReader option) {
      if (option.HasName("RecursiveMode")) {
        if (option.IsQuery()) {
          return "" + recursiveMode;
        }
        recursiveMode = option.GetBoolean();
      }
      else if (option.HasName("DirectoryPermissions")) {
        if (option.IsQuery()) {
          return directoryMode;
        }
        directoryMode = option.GetValue();
      }
      else if (option.HasName("IgnoreWarning")) {
        if (option.IsQuery()) {
          return "" + ignoreWarning;
        }
        ignoreWarning = option.GetBoolean();
      }
      else if (option.HasName("ServerResponseWindow")) {
        if (option.IsQuery()) return "" + serverResponseWindow;
        // WaitResponseWindow turns this into one DoEvents pass per 20 units: the default 20 gives
        // one pass, and any value under 20 gives none.
        serverResponseWindow = option.GetInt32();
      }
      else if (option.HasName("LastModifiedTime") && option.IsQuery()) {
        // Holds seconds, as stored by UpdateFileTimes or parsed from a received T line; FormatTime
        // widens them to milliseconds before formatting.
        return FormatTime(lastModifiedTime);
      }
      else if (option.HasName("LastAccessedTime") && option.IsQuery()) {
        return FormatTime(lastAccessedTime);
      }
      else if (option.HasName("PreserveFileTime")) {
        if (option.IsQuery()) return "" + preserveFileTime;
        preserveFileTime = option.GetBoolean();
      }
      else {
        return base.HandleOption(option);
      }
      return "";
    }

    /// <summary>
    /// Sets interrupted, which CheckInterrupted turns into error 301 inside the transfer loops. A
    /// call made while already interrupted returns at once. On the pump thread it returns without
    /// pulsing or waiting; elsewhere it pulses StateLock waiters and then pumps DoEvents until no
    /// download or upload is running.
    /// </summary>
    internal override void AbortAndWait() {
      lock (StateLock) {
        if (interrupted) return;
        interrupted = true;
        if (GetPumpThread() == SessionLock.GetCurrentThread()) return;
        SessionLock.PulseAll(StateLock);
      }
      while (IsTransferring()) DoEvents();
    }

    /// <summary>
    /// Only codes 3 and 4 count, so a connect in progress does not hold AbortAndWait.
    /// </summary>
    private bool IsTransferring() {
      lock (StateLock) {
        return (action == 3 || action == 4);
      }
    }

    private void CheckInterrupted() {
      lock (StateLock) {
        if (interrupted) {
          throw new ScpException(301, "Interrupted.");
        }
      }
    }

    private void WaitResponseWindow() {
      // With serverResponseWindow 60 this makes three DoEvents passes before upload data starts.
      for (int i = 0; i < (serverResponseWindow / 20); i++) DoEvents();
    }

    private void ExecuteAction(int actionCode) {
      int previous;
      // The busy check and the assignment of action share one lock, so two callers cannot both
      // pass the check.
      lock (StateLock) {
        // Abort is handled before the busy check because its job is to stop the action already
        // running.
        if (actionCode == 0) {
          AbortAndWait();
          return;
        }
        // This throw comes before the try below, so error 143 reaches the caller rather than
        // ReportError.
        if (action != 0) {
          throw new ScpException(143, "Busy performing current action.");
        }
        switch (actionCode) {
          case 1:
          case 2:
            break;
          default:
            // The nested connect runs while action is still 0, so it passes the busy check and
            // restores 0 before this call sets its own code. The lock is re-entrant, so the nested
            // call does not block.
            if (!IsConnected()) {
              RunAction(1);
            }
            break;
        }
        // previous is restored in finally. It is 0 on every path that reaches here, because a
        // nonzero action was rejected above.
        previous = action;
        action = actionCode;
        // Clears an interrupt left from an earlier abort so it does not stop this new action.
        interrupted = false;
      }
      ClearPendingError();
      try {
        switch (actionCode) {
          case 1:
            // A channel left from a previous command is closed before the session reconnects.
            CloseChannel();
            base.PerformConnect();
            ClearPendingError();
            break;
          case 3:
            DoDownload();
            break;
          case 4:
            DoUpload();
            break;
        }
      }
      catch (ScpException e) {
        ReportError(e);
      }
      finally {
        // Runs on every outcome. Waiters are woken, and action goes back to its prior value so a
        // new action can start. ProcessPendingInput is called while the lock is held.
        WakeWaiters();
        lock (StateLock) {
          action = previous;
          ProcessPendingInput();
        }
      }
    }

    /// <summary>
    /// Each command gets a new session channel, and the previous one is closed first. For example,
    /// arguments "-tpr /data/" run "scp -tpr /data/" on the server. channelOpen is set after the
    /// exec request, and only this channel's EOF or close clears it.
    /// </summary>
    private void StartCommand(string arguments) {
      CloseChannel();
      channel = OpenChannel("session");
      string command = (("scp " + (arguments)));
      OnStatus(("SCP command: " + (command)));
      StartChannelService(channel, "exec", command);
      channelOpen = true;
    }

    private void FinishCommand() {
      CloseChannel();
    }

    /// <summary>
    /// Walks one local directory and writes sink directives to the open channel. Each subdirectory,
    /// only in recursiveMode, is sent as a D line, then its contents, then an E line. Each file
    /// whose name matches mask goes to UploadFile. An ScpException for one item is reported through
    /// OnError and the walk continues, except code 1001, which is rethrown.
    /// </summary>
    private void UploadDirectory(string mask, string localDir, string remoteDir) {
      // An empty argument means the current directory, so child paths become "." plus the local
      // separator plus the name.
      if (localDir.Equals("")) localDir = ".";
      LocalPath directory = null;
      try {
        directory = new LocalPath(localDir).ToFullPath();
      }
      catch (System.IO.IOException e) {
        string msg = "Cannot open LocalFile: " + ScpException.GetErrorText(e);
        OnError(303, msg, localDir, "", remoteDir);
        return;
      }
      string[] local_list = directory.GetNames();
      if (null == local_list) return;
      int item_index;
      for (item_index = 0; item_index < local_list.Length; item_index++) {
        string item = (local_list[item_index]);
        // Called outside the per-item try, so an abort (301) escapes the item handler and ends the
        // whole upload.
        CheckInterrupted();
        ProcessPendingInput(1);
        string local_path = ((AppendSeparator(localDir, localSeparator)) + (item));
        string remote_path = ((AppendSeparator(remoteDir, '/')) + (item));
        try {
          LocalPath file_item = new LocalPath(local_path);
          if (file_item.IsDirectory()) {
            if (recursiveMode) {
              // The mode is passed in an array, so an OnStartTransfer handler can replace element
              // 0, and the D line uses whatever data[0] holds afterwards.
              var data = new string[] { directoryMode };
              OnStartTransfer(0, local_path, "", remote_path, data);
              // With mode 0700 and item "logs" the line is "D0700 0 logs\n". A name with a space
              // or backslash is wrapped in double quotes by QuotePath.
              string line = ("D" + (data[0]) + " 0 " + (QuotePath(item)) + "\n");
              WriteChannelData(channel, CertificateEncoding.ToUtf8Bytes(line));
              UploadDirectory(mask, local_path, remote_path);
              line = ("E\n");
              WriteChannelData(channel, CertificateEncoding.ToUtf8Bytes(line));
              OnEndTransfer(0, local_path, "", remote_path);
            }
          }
          else if (MaskMatcher.IsMatch(item, mask, '/' != localSeparator)) {
            UploadFile(local_path, remote_path);
          }
        }
        catch (ScpException e) {
          // Code 1001 means the server disconnected, so it ends the walk instead of being reported
          // per item.
          if (1001 == (e.GetCode())) {
            throw e;
          }
          OnError(e.GetCode(), e.GetMessage(), local_path, item, remoteDir);
        }
      }
    }

    /// <summary>
    /// A missing file gives 305, and a file that cannot be opened gives 303. UpdateFileTimes reads
    /// the file's times before SendFileData, so a T line, when enabled, carries them. The reader is
    /// closed on every path, and IOException from the close is ignored.
    /// </summary>
    private void UploadFile(string localPath, string remotePath) {
      LocalPath file = new LocalPath(localPath);
      if (!file.Exists()) {
        throw new ScpException(305, (("Could not open file \"" + (localPath)) + "\"."));
      }
      TransferStream stream = null;
      try {
        stream = new LocalFileReader(localPath);
      }
      catch (System.IO.IOException e) {
        string msg = "Cannot open LocalFile: " + ScpException.GetErrorText(e);
        throw new ScpException(303, msg);
      }
      try {
        UpdateFileTimes(localPath, true);
        // The remote path is split again: only the name goes into the C line, and the directory
        // appears only in events.
        SendFileData(stream, localPath, GetFileName(remotePath), GetDirectory(remotePath), file.GetLength());
      }
      finally {
        try {
          stream.Close();
        }
        catch (System.IO.IOException) {
        }
      }
    }

    /// <summary>
    /// Sends one file as an SCP source: an optional T line, then "C&lt;mode&gt; &lt;size&gt;
    /// &lt;name&gt;". Each line must be answered by a bare ack, which ReadResponse returns as "".
    /// Then size bytes follow in 1024-byte chunks, then a zero ack byte, then one final response
    /// read.
    /// </summary>
    private void SendFileData(TransferStream source, string localPath, string remoteName, string remoteDir, long size) {
      // The mode is passed in an array for the same reason as in UploadDirectory: a handler may
      // change it before the C line is built.
      string[] modes = new string[] { fileMode };
      OnStartTransfer(0, localPath, remoteName, remoteDir, modes);
      if (preserveFileTime) {
        // lastModifiedTime 100 and lastAccessedTime 200 give "T100 0 200 0\n".
        string tline = "T" + lastModifiedTime + " 0 " + lastAccessedTime + " 0" + '\n';
        WriteChannelData(channel, CertificateEncoding.ToUtf8Bytes(tline));
        string time_ack = ReadResponse();
        // A warning or error status makes ReadResponse throw 1104 or 1103 itself. A non-empty
        // result means a header line came back where an ack was expected, and that is reported as
        // 1103.
        if (!IsEmpty(time_ack)) {
          throw new ScpException(1103, ("SCP protocol error. " + (time_ack) + "."));
        }
      }
      string line = ("C" + (modes[0]) + " " + (size) + " " + (QuotePath(remoteName)) + "\n");
      WriteChannelData(channel, CertificateEncoding.ToUtf8Bytes(line));
      string ack = ReadResponse();
      if (!IsEmpty(ack)) {
        throw new ScpException(1103, ("SCP protocol error. " + (ack) + "."));
      }
      try {
        long bytesSent = 0;
        WaitResponseWindow();
        RestartTimeout(0);
        // The announced size bounds the loop. A negative count from Read ends it before size bytes
        // are sent.
        while (bytesSent < size) {
          if (!IsConnected()) {
            string msg = "Encountered error while waiting for packet: server disconnected.";
            throw new ScpException(1001, msg);
          }
          // Consumes stray acks and header lines, and throws on a status 1 or 2, so a server error
          // during the data stops the sending.
          CheckPendingResponse();
          CheckInterrupted();
          ProcessPendingInput();
          byte[] chunk_buffer = new byte[1024];
          int qty_read = source.Read(chunk_buffer, 0, chunk_buffer.Length);
          if (qty_read < 0) {
            break;
          }
          WriteChannelData(channel, chunk_buffer, 0, qty_read);
          RestartTimeout(0);
          bytesSent += qty_read;
          // DoEvents runs only when the running total is an exact multiple of 262144; with full
          // 1024-byte reads that is once every 256 chunks.
          if (0 == bytesSent % 262144) DoEvents();

          // Only the bytes actually read are passed to OnTransfer.
          byte[] data = (CertificateEncoding.CopyBytes(chunk_buffer, 0, qty_read));
          // For example, 512 of 2048 bytes gives 25; a zero size gives -1.
          int percent_done = (0 == size)
                ? -1
                : (int)(((double)(bytesSent) / (double)(size)) * 100d)
                ;
          OnTransfer(0, localPath, remoteName, remoteDir, bytesSent, percent_done, data);
        }
        OnEndTransfer(0, localPath, remoteName, remoteDir);
        // The zero byte ends the file data for the receiver. The response read afterwards is not
        // inspected, but a warning or error status still throws.
        WriteChannelData(channel, ackPacket);
        ReadResponse();
      }
      catch (System.IO.IOException e) {
        string msg = ("Cannot read file: " + ScpException.GetErrorText(e));
        throw new ScpException(305, msg);
      }
      catch (ScpException e) {
        // Before rethrowing, one non-blocking read takes any status the server has already sent.
        ReadResponse(true);
        throw e;
      }
    }

    /// <summary>
    /// Checks the targets, then takes one of three paths: UploadStream sent as one file to
    /// remoteTarget; a wildcard or directory LocalFile sent through UploadDirectory into the
    /// target's directory; or a single local file. The whole upload holds StateLock, and
    /// FinishCommand closes the channel however it ends.
    /// </summary>
    private void DoUpload() {
      lock (StateLock) {
        if (IsEmpty(remoteFile) && IsEmpty(remotePath)) {
          const string msg = "You must set RemoteFile or RemotePath before attempting a download or upload.";
          throw new ScpException(1101, msg);
        }
        if (uploadStream == null && IsEmpty(localFile)) {
          const string msg = "You must set LocalFile or UploadStream before attempting to upload.";
          throw new ScpException(1101, msg);
        }

        // remotePath "/data" and remoteFile "a.txt" give "/data/a.txt"; with an empty remotePath
        // the target is just remoteFile.
        string remoteTarget = (AppendSeparator(remotePath, '/')) + (remoteFile);
        bool uploadAsDirectory = false;
        // preserveFileTime and recursiveMode together give "-tpr ", and neither gives "-t ".
        string scpOptions = ("-t" + (preserveFileTime ? "p" : "") + ((recursiveMode) ? "r " : " "));
        try {
          if (uploadStream != null) {
            StartCommand(scpOptions + (QuotePath(remoteTarget)));
            try {
              long data_size = 0;
              try {
                // A stream whose length cannot be read is announced as 0 bytes, so SendFileData
                // sends no data for it.
                data_size = uploadStream.GetLength();
              }
              catch (System.IO.IOException) {
              }
              UpdateFileTimes("", true);
              SendFileData(uploadStream, "", GetFileName(remoteTarget), GetDirectory(remoteTarget), data_size);
            }
            finally {
              if (CloseCallerStreams) {
                try {
                  uploadStream.Close();
                }
                catch (System.IO.IOException) {
                }
              }
            }
          }
          else {
            string localDir = "", mask = "*";
            if (HasWildcard(localFile)) {
              uploadAsDirectory = true;
              localDir = GetDirectory(localFile);
              mask = GetFileName(localFile);
            }
            else {
              LocalPath file_item = new LocalPath(localFile);
              if (file_item.IsDirectory()) {
                uploadAsDirectory = true;
                // A directory named without a wildcard sends every entry, because mask stays "*".
                localDir = localFile;
              }
            }
            if (uploadAsDirectory) {
              // For a directory upload only the directory part of the target is kept, so
              // remoteFile is dropped: "/data/a.txt" becomes "/data", and the command gets
              // "/data/".
              remoteTarget = GetDirectory(remoteTarget);
              StartCommand(scpOptions + (QuotePath(AppendSeparator(remoteTarget, '/'))));
              UploadDirectory(mask, localDir, remoteTarget);
            }
            else {
              StartCommand(scpOptions + (QuotePath(remoteTarget)));
              UploadFile(localFile, remoteTarget);
            }
          }
        }
        finally {
          FinishCommand();
        }
      }
    }

    /// <summary>
    /// Sends a first ack to start the remote source, then handles one directive per pass. T sets
    /// times for the next file. D pushes a name onto dir_traversal_list and creates the local
    /// directory. E pops a name. C receives one file's bytes through OnChannelData into dataStream.
    /// The list mirrors the remote depth, and both local and remote paths are built from it.
    /// </summary>
    private void DoDownload() {
      lock (StateLock) {
        if (downloadStream == null && IsEmpty(localFile)) {
          const string msg = "You must set LocalFile or DownloadStream before attempting to download.";
          throw new ScpException(1101, msg);
        }
        if (IsEmpty(remoteFile) && IsEmpty(remotePath)) {
          const string msg = "You must set RemoteFile or RemotePath before attempting a download or upload.";
          throw new ScpException(1101, msg);
        }

        string remoteTarget = ((AppendSeparator(remotePath, '/')) + (remoteFile));
        // multipleFiles decides both how local paths are formed and whether per-file errors are
        // only reported instead of ending the download.
        bool multipleFiles = recursiveMode || HasWildcard(remoteTarget);
        string scpOptions = ("-f" + (preserveFileTime ? "p" : "") + (recursiveMode ? "r " : " "));
        StartCommand(scpOptions + (QuotePath(remoteTarget)));
        // With reportOnly false, any stored error is rethrown before the transfer starts.
        HandleError(PendingError, "", "", "", false);
        // This zero byte tells the remote source to begin sending.
        WriteChannelData(channel, ackPacket);
        try {
          ArrayList dir_traversal_list = new ArrayList();
          do {
            // Per-file fields are reset on each pass so events and OnChannelData do not carry
            // values from the previous entry.
            currentLocalPath = "";
            currentRemoteFile = "";
            currentRemoteDir = "";
            fileSize = -1;
            receiving = false;
            bytesReceived = 0;
            PendingError = null;
            string line = "";
            // Empty results are bare acks, so reading repeats until a header line arrives or the
            // channel closes. A warning (1104) is only reported when ignoreWarning is set and
            // several files are expected; any other error is thrown.
            while ((IsEmpty(line)) && channelOpen) {
              try {
                line = ReadResponse();
              }
              catch (ScpException e) {
                HandleError(e, "", "", "", ((ignoreWarning) && (multipleFiles) && (1104 == (e.GetCode()))));
              }
            }
            // After the remote side closes, one non-blocking read takes any final status before
            // the loop ends.
            if (!channelOpen) {
              try {
                ReadResponse(true);
              }
              catch (ScpException e) {
                HandleError(e, "", "", "", ((ignoreWarning) && (multipleFiles) && (1104 == (e.GetCode()))));
              }
              break;
            }

            HandleError(PendingError, "", "", "", false);

            if (line.StartsWith("T")) {
              // "T100 0 200 0" sets lastModifiedTime 100 and lastAccessedTime 200: each "0" field
              // parses to 0, which leaves the slot open for the next value. A token that cannot be
              // parsed is skipped.
              Tokenizer split_times = new Tokenizer((CertificateEncoding.SubstringFrom(line, 1)), " ", false);
              lastModifiedTime = lastAccessedTime = 0;
              while (split_times.HasMoreTokens()) {
                string next_item = split_times.NextToken();
                if (next_item.Trim().Length == 0) {
                  continue;
                }
                try {
                  if (0 == lastModifiedTime) {
                    lastModifiedTime = Int32.Parse(next_item);
                  }
                  else if (0 == lastAccessedTime) {
                    lastAccessedTime = Int32.Parse(next_item);
                  }
                  else {
                    break;
                  }
                }
                catch (Exception) {
                }
              }
              WriteChannelData(channel, ackPacket);
            }
            else if (line.StartsWith("E")) {
              // Paths are built before the pop, so the event names the directory being left.
              currentRemoteDir = BuildPath(GetDirectory(remoteTarget), dir_traversal_list, '/');
              currentLocalPath = BuildPath(localFile, dir_traversal_list, localSeparator);
              OnEndTransfer(1, currentLocalPath, "", currentRemoteDir);
              dir_traversal_list.RemoveAt(dir_traversal_list.Count - 1);
              WriteChannelData(channel, ackPacket);
            }
            else {
              // For "C0644 12 notes.txt" the size parses as 12 and the name is "notes.txt"; the
              // field after the type letter is the mode.
              string header = line.Trim();
              int idx = header.IndexOf(' ');
              string modes = CertificateEncoding.SubstringRange(header, 1, idx);
              header = CertificateEncoding.SubstringFrom(header, idx + 1);
              idx = header.IndexOf(' ');
              long fsize = CertificateEncoding.ParseLong(CertificateEncoding.SubstringRange(header, 0, idx), 10);
              string fname = CertificateEncoding.SubstringFrom(header, idx + 1);
              // An empty name, ".", "..", or a name containing a separator is rejected with 1103
              // before any local path is built from it; HandleError throws here.
              if ((line.StartsWith("D") || line.StartsWith("C")) && !IsValidEntryName(fname)) {
                string msg = ("SCP protocol error. Invalid file name: " + (fname));
                HandleError(new ScpException(1103, msg), "", "", "", false);
                continue;
              }
              // The received mode is stored in directoryMode, and the local directory is created
              // before the ack.
              if (line.StartsWith("D")) {
                dir_traversal_list.Add(fname);
                currentRemoteDir = BuildPath(GetDirectory(remoteTarget), dir_traversal_list, '/');
                currentLocalPath = BuildPath(localFile, dir_traversal_list, localSeparator);
                directoryMode = modes;
                OnStartTransfer(1, currentLocalPath, "", currentRemoteDir, new string[] { modes });
                LocalPath tmp_file = new LocalPath(currentLocalPath);
                tmp_file.CreateDirectory();
                WriteChannelData(channel, ackPacket);
                continue;
              }
              else if (line.StartsWith("C")) {
                currentRemoteDir = BuildPath(GetDirectory(remoteTarget), dir_traversal_list, '/');
                currentRemoteFile = fname;
                bool local_exists = false;
                // For a single file, LocalFile is the target, unless it is an existing directory,
                // in which case the remote name is appended: LocalFile "dl" as a directory and
                // "a.txt" give "dl" plus the separator plus "a.txt".
                if (!(multipleFiles)) {
                  currentLocalPath = localFile;
                  local_exists = (new LocalPath(currentLocalPath)).IsDirectory();
                }

                if (multipleFiles || local_exists) {
                  currentLocalPath = (BuildPath(localFile, dir_traversal_list, localSeparator)) + (currentRemoteFile);
                }
                OnStartTransfer(1, currentLocalPath, currentRemoteFile, currentRemoteDir, new string[] { modes });
                fileSize = fsize;
                // Each received file's mode replaces fileMode, which later uploads also use.
                fileMode = modes;
              }
              else {
                // Any other leading character is treated as a protocol error and thrown as 1103.
                string msg = ("SCP protocol error. " + (CertificateEncoding.SubstringFrom(line, 1)));
                HandleError(new ScpException(1103, msg), "", "", "", false);
                continue;
              }
              CheckInterrupted();
              bool close_data_stream = false;
              dataStream = downloadStream;
              if (dataStream == null) {
                LocalPath targetFile = new LocalPath(currentLocalPath);
                // An existing file with Overwrite off throws 1102 for a single file. For several
                // files the error is reported, a warning is sent back to the server, and the next
                // header is read.
                if (!(overwrite) && (targetFile.Exists())) {
                  string msg = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                  HandleError(new ScpException(1102, msg), currentLocalPath, currentRemoteFile, currentRemoteDir, multipleFiles);
                  SendWarning(msg);
                  continue;
                }
                try {
                  dataStream = new LocalFileWriter(currentLocalPath, (!(overwrite)));
                }
                catch (System.IO.IOException ie) {
                  string msg = ("Cannot create file: " + ScpException.GetErrorText(ie));
                  HandleError(new ScpException(306, msg), "", "", "", multipleFiles);
                  SendWarning(msg);
                  continue;
                }
                close_data_stream = true;
              }
              try {
                try {
                  receiving = true;
                  // This ack asks the source for the file bytes. From here OnChannelData writes
                  // them and clears receiving once fileSize bytes have arrived.
                  WriteChannelData(channel, ackPacket);
                  // Pumps events until the bytes are in or OnChannelData stores a write error. A
                  // disconnect throws 1001, and an abort throws 301.
                  while (receiving && (PendingError == null)) {
                    DoEvents();
                    if (!IsConnected()) {
                      string msg = "Encountered error while waiting for packet: server disconnected.";
                      throw new ScpException(1001, msg);
                    }
                    CheckInterrupted();
                    if (HandleError(PendingError, currentLocalPath, currentRemoteFile, currentRemoteDir, multipleFiles)) {
                      break;
                    }
                  }
                  // Sent when the wait ends normally or on a stored write error, but not after a
                  // thrown 1001 or 301.
                  WriteChannelData(channel, ackPacket);
                  OnEndTransfer(1, currentLocalPath, currentRemoteFile, currentRemoteDir);
                }
                catch (ScpException e) {
                  // The error is stored rather than thrown, so the finally can flush and close the
                  // file first; the check after UpdateFileTimes decides whether to rethrow it.
                  PendingError = e;
                }
              }
              finally {
                receiving = (false);
                if (null != dataStream) {
                  try {
                    dataStream.Flush();
                  }
                  catch (System.IO.IOException) {
                  }
                  // Only a writer opened by this method is closed here; a caller's DownloadStream
                  // stays open from one file to the next.
                  if (close_data_stream) {
                    try {
                      dataStream.Close();
                    }
                    catch (System.IO.IOException) {
                    }
                  }
                  dataStream = null;
                }
              }
              UpdateFileTimes(currentLocalPath, false);
              // Error 201 ends the whole download here, and so does any stored error of a single
              // file; for several files the next header is read.
              if ((PendingError) != null && ((PendingError.GetCode()) == 201 || !multipleFiles)) {
                throw PendingError;
              }
            }
          } while (IsConnected() && channelOpen);
          // A caller-supplied stream is only closed when CloseCallerStreams is set.
          if ((downloadStream != null) && (CloseCallerStreams)) {
            try {
              downloadStream.Close();
            }
            catch (System.IO.IOException) {
            }
          }
        }
        finally {
          FinishCommand();
        }
      }
    }

    /// <summary>
    /// Any failure while closing is ignored, and the finally always clears channel so StartCommand
    /// can open a new one.
    /// </summary>
    private void CloseChannel() {
      try {
        if (channel != null) {
          SendClose(channel);
        }
      }
      catch (System.Exception) {
      }
      finally {
        channel = null;
      }
    }

    /// <summary>
    /// Writes 1, the message text and SessionState.ScpLineEnd to the current channel, the status-1
    /// form that ReadResponse maps to 1104.
    /// </summary>
    private void SendWarning(string message) {
      PacketBuffer packet = new PacketBuffer();
      packet.Append(1);
      packet.Append(message);
      packet.Append(SessionState.ScpLineEnd);
      WriteChannelData(channel, packet.ToArray());
    }

    private string ReadResponse() {
      return ReadResponse(false);
    }

    /// <summary>
    /// The first buffered byte is a status. 0 is a bare ack: it is consumed and an empty string
    /// returned. 1 is a warning (1104) and 2 an error (1103), each carrying text up to the
    /// SessionState.ScpLineEnd terminator. Any other byte starts a header line ("T…", "C…", "D…", "E…"),
    /// returned without its terminator. With nonBlocking set, one pass is made even if the channel
    /// is closed, and "" is returned when nothing complete is buffered.
    /// </summary>
    private string ReadResponse(bool nonBlocking) {
      string result = "";
      // In blocking mode the loop repeats until a complete item is buffered. OnChannelData feeds
      // the buffer, and DoEvents runs under StateLock on each pass.
      while (channelOpen || nonBlocking) {
        lock (StateLock) {
          DoEvents();
          if (responseBuffer.GetCount() > 0) {
            int msg_index = -1;
            if (0 == responseBuffer.GetByteAt(0)) {
              responseBuffer.Remove(0, 1);
              return result;
            }
            else if (1 == responseBuffer.GetByteAt(0) || 2 == responseBuffer.GetByteAt(0)) {
              msg_index = responseBuffer.IndexOf(SessionState.ScpLineEnd);
              if (msg_index > 0) {
                string msg = CertificateEncoding.FromUtf8Bytes(responseBuffer.GetRange(1, msg_index));
                int error_code = (1 == responseBuffer.GetByteAt(0)) ? 1104 : 1103;
                // The status byte, the text and the terminator are removed together, so the next
                // read starts at the following item.
                responseBuffer.Remove(0, msg_index + 1);
                throw new ScpException(error_code, msg);
              }
            }
            else {
              msg_index = responseBuffer.IndexOf(SessionState.ScpLineEnd);
              if (msg_index > 0) {
                result = CertificateEncoding.FromUtf8Bytes(responseBuffer.GetRange(0, msg_index));
                responseBuffer.Remove(0, msg_index + 1);
                return result;
              }
            }
          }
        }
        if (nonBlocking) return result;
        // A dropped connection ends a blocking wait with 1001.
        if (!IsConnected()) {
          string msg = "Encountered error while waiting for packet: server disconnected.";
          throw new ScpException(1001, msg);
        }
      }
      // Reached when the channel closes in blocking mode without a complete item; DoDownload's
      // read loop then sees channelOpen false and stops.
      return result;
    }

    /// <summary>
    /// Parses like ReadResponse but never waits and discards header lines instead of returning
    /// them. It handles at most one item per call and is used between upload chunks so server
    /// errors surface during the transfer.
    /// </summary>
    private void CheckPendingResponse() {
      lock (StateLock) {
        if (responseBuffer.GetCount() > 0) {
          int msg_index = -1;
          if (0 == responseBuffer.GetByteAt(0)) {
            responseBuffer.Remove(0, 1);
          }
          else if (1 == responseBuffer.GetByteAt(0) || 2 == responseBuffer.GetByteAt(0)) {
            msg_index = responseBuffer.IndexOf(SessionState.ScpLineEnd);
            if (msg_index > 0) {
              string msg = CertificateEncoding.FromUtf8Bytes(responseBuffer.GetRange(1, msg_index));
              int error_code = (1 == responseBuffer.GetByteAt(0)) ? 1104 : 1103;
              responseBuffer.Remove(0, msg_index + 1);
              throw new ScpException(error_code, msg);
            }
          }
          else {
            msg_index = responseBuffer.IndexOf(SessionState.ScpLineEnd);
            if (msg_index > 0) {
              responseBuffer.Remove(0, msg_index + 1);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns false for null. With reportOnly the error goes to OnError and true is returned, so
    /// callers can skip or break; otherwise the error is thrown.
    /// </summary>
    private bool HandleError(ScpException error, string localPath, string remoteName, string remoteDir, bool reportOnly) {
      if (error != null) {
        if (reportOnly) {
          OnError(error.GetCode(), error.GetMessage(), localPath, remoteName, remoteDir);
        }
        else {
          throw error;
        }
        return true;
      }
      return false;
    }

    private string FormatTime(int seconds) {
      // Multiplying by 1000L widens to long first, so large second counts do not overflow int.
      UnixTime time = new UnixTime((seconds * 1000L));
      return (time.Format("MM/dd/yyyy HH:mm:ss"));
    }

    /// <summary>
    /// With reading true, before an upload, both times come from the file's write time in
    /// milliseconds divided by 1000, or from the current time if the path does not exist, or stay 0
    /// when not preserving. With reading false, after a download, lastModifiedTime is applied to
    /// the file, and a failure is reported as 1105 without stopping the transfer.
    /// </summary>
    private void UpdateFileTimes(string path, bool reading) {
      if (reading) {
        lastModifiedTime = lastAccessedTime = 0;
        if (preserveFileTime) {
          if (new LocalPath(path).Exists()) {
            LocalPath file = new LocalPath(path);
            lastModifiedTime = (int)(file.GetLastWriteTime() / 1000);
            // Access time is set equal to write time, so the T line repeats the write time.
            lastAccessedTime = lastModifiedTime;
          }
          else {
            lastModifiedTime = (int)(new UnixTime().GetMillis() / 1000);
            lastAccessedTime = lastModifiedTime;
          }
        }
      }
      else {
        try {
          if (preserveFileTime) {
            long tmp_time = lastModifiedTime * 1000L;
            new LocalPath(path).SetLastWriteTime(tmp_time);
          }
        }
        catch (System.Exception) {
          OnError(1105, ("Failed to set the file time.(file:" + (path) + ")"));
        }
      }
    }

    /// <summary>
    /// Handles incoming channel data.
    /// </summary>
    /// <param name="source">The channel the data arrived on.</param>
    /// <param name="args">The received data.</param>
    protected internal override void OnChannelData(SshChannel source, DataArgs args) {
      byte[] data = args.ReadStringBytes();
      // While a file body is expected during a download, bytes go to dataStream. Everything else,
      // including the status bytes and header lines that ReadResponse parses, is queued in
      // responseBuffer.
      if ((action == 3) && (receiving)) {
        try {
          // Takes only the bytes still owed for this file: fileSize 1000, bytesReceived 900 and a
          // 300-byte packet take 100.
          int chunk_size = (int)(Math.Min((fileSize - bytesReceived), data.Length));
          bytesReceived += chunk_size;
          if (null != dataStream) {
            dataStream.Write(data, 0, chunk_size);
          }
          data = (CertificateEncoding.CopyBytes(data, 0, chunk_size));

          int percent_done = (0 == fileSize)
                ? -1
                : (int)(((double)(bytesReceived) / (double)(fileSize)) * 100d)
                ;
          OnTransfer(1, currentLocalPath, currentRemoteFile, currentRemoteDir, bytesReceived, percent_done, data);
          if (bytesReceived >= fileSize) {
            // Clearing receiving ends the wait loop in DoDownload.
            receiving = false;
          }
        }
        catch (System.IO.IOException e) {
          string emsg = ("Cannot write LocalFile: " + ScpException.GetErrorText(e));
          // A write failure is stored as 304 rather than thrown, and DoDownload's wait loop picks
          // it up from PendingError.
          PendingError = new ScpException(304, emsg);
          receiving = false;
        }
      }
      else if (data.Length > 0) {
        responseBuffer.Append(data);
      }
    }

    /// <summary>
    /// A single zero byte, the SCP ok status, written after directives and after file data.
    /// </summary>
    private static byte[] ackPacket = new byte[1];

    private static char localSeparator = LocalPath.GetSeparator();

    private static bool IsEmpty (string value) {
      return ((value == null) || (value.Length <= 0));
    }

    private static bool IsValidEntryName(string name) {
      if (IsEmpty(name) || name.Equals(".") || name.Equals("..")) return false;
      // '/', '\' and the local separator are all rejected on every platform.
      return name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(localSeparator) < 0;
    }

    /// <summary>
    /// The result always ends in separator: base "dl", parts "a" and "b", and '/' give "dl/a/b/".
    /// An empty base gives "a/b/".
    /// </summary>
    private static string BuildPath(string basePath, ArrayList parts, char separator) {
      basePath = AppendSeparator(basePath, separator);
      for (int i = 0; i < parts.Count; i++) {
        basePath = basePath + ((string)(parts[i])) + separator;
      }
      return basePath;
    }

    /// <summary>
    /// A path ending in either '/' or the local separator is returned unchanged, and an empty or
    /// null path gives "".
    /// </summary>
    private static string AppendSeparator(string path, char separator) {
      if (IsEmpty(path)) {
        return "";
      }
      char last = path[path.Length - 1];
      if ((last == localSeparator) || (last == '/')) return path;
      return path + separator;
    }

    /// <summary>
    /// Quotes only a path that contains a space or backslash and is not already wrapped in quotes:
    /// "my file" gets quotes, and "a.txt" is unchanged.
    /// </summary>
    private static string QuotePath(string path) {
      if (IsEmpty(path)) return path;
      if (path[0] == '"' && path[path.Length - 1] == '"') return path;
      if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0) return path;
      return "\"" + path + "\"";
    }

    public static bool HasWildcard(string path) {
      for (int i = 0; i < path.Length; i++) {
        char c = (path[i]);
        if ((c == '*') || (c == '?') ||
                (c == '<'))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Uses whichever of '\' or '/' comes last, so a mixed path splits at its final separator of
    /// either kind; returns -1 when there is none.
    /// </summary>
    private static int LastSeparatorIndex(string path) {
      int backslash = path.LastIndexOf('\\');
      int slash = path.LastIndexOf('/');
      if (backslash > slash) slash = backslash;
      return slash;
    }

    /// <summary>
    /// "/a.txt" gives "/", a path with no separator gives "", "C:\a.txt" keeps the separator as
    /// "C:\", and "dir/sub/a" gives "dir/sub".
    /// </summary>
    private static string GetDirectory(string path) {
      int i = LastSeparatorIndex(path);
      if (0 == i) return CertificateEncoding.SubstringRange(path, 0, 1);
      if (-1 == i) return "";
      if (i > 1 && path[i - 1] == ':') return (CertificateEncoding.SubstringRange(path, 0, (i + 1)));
      return (CertificateEncoding.SubstringRange(path, 0, i));
    }

    /// <summary>
    /// Returns the text after the last separator, or the whole path when there is none; a trailing
    /// separator gives "".
    /// </summary>
    private static string GetFileName(string path) {
      int i = LastSeparatorIndex(path);
      if (i == -1) {
        return path;
      }
      return CertificateEncoding.SubstringFrom(path, i + 1);
    }

    /// <summary>
    /// Called when the channel reaches the end of its data.
    /// </summary>
    /// <param name="source">The channel associated with the event.</param>
    protected internal override void OnChannelEof(SshChannel source) {
      // The previous command's channel may end after the next one has started.
      if (source == channel) channelOpen = false;
    }

    protected internal override void OnChannelClosed(SshChannel source) {
      if (source == channel) channelOpen = false;
    }

    /// <summary>
    /// Each On* callback forwards to the TransferEvents target when one is set and otherwise does
    /// nothing.
    /// </summary>
    public override void OnConnected(int statusCode, string description) {
      if (null != events) {
        events.FireConnected(statusCode, description);
      }
    }

    /// <summary>
    /// detail is not forwarded to the event target.
    /// </summary>
    public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {
      if (null != events) {
        events.FireConnectionStatus(connectionEvent, statusCode, description);
      }
    }

    public override void OnDisconnected(int statusCode, string description) {
      if (null != events) {
        events.FireDisconnected(statusCode, description);
      }
    }

    public void OnEndTransfer(int direction, string localPath, string remoteName, string remoteDir) {
      if (null != events) {
        events.FireEndTransfer(direction, localPath, remoteName, remoteDir);
      }
    }

    /// <summary>
    /// This short form reports empty paths.
    /// </summary>
    public override void OnError(int errorCode, string description) {
      OnError(errorCode, description, "", "", "");
    }

    public void OnError(int errorCode, string description, string localPath, string remoteName, string remoteDir) {
      if (null != events) {
        events.FireError(errorCode, description, localPath, remoteName, remoteDir);
      }
    }

    public void OnStartTransfer(int direction, string localPath, string remoteName, string remoteDir, string[] mode) {
      if (null != events) {
        events.FireStartTransfer(direction, localPath, remoteName, remoteDir, mode);
      }
    }

    public void OnTransfer(int direction, string localPath, string remoteName, string remoteDir, long bytesTransferred, int percentDone, byte[] data) {
      if (null != events) {
        events.FireTransfer(direction, localPath, remoteName, remoteDir, bytesTransferred, percentDone, data);
      }
    }

    /// <summary>
    /// Holds 0 when idle, otherwise the code ExecuteAction is running. OnChannelData compares it
    /// with 3 to route file bytes.
    /// </summary>
    private int action = 0; // current action
    private SshChannel channel = null; // channel used for the transfer
    private TransferStream downloadStream = null; // stream to download to
    private TransferStream dataStream = null; // stream being written during a download
    private TransferStream uploadStream = null; // stream to upload from
    private TransferEvents events = null; // event delegation object
    private string remotePath = ""; // remote dir default
    private string remoteFile = ""; // remote file default
    private string localFile = ""; // local file default
    /// <summary>
    /// Set by AbortAndWait and cleared when each action starts; CheckInterrupted turns it into 301.
    /// </summary>
    private bool interrupted = false;

    /// <summary>
    /// Stays -1 until a C header supplies the size.
    /// </summary>
    private long fileSize = -1; // size of the file being downloaded
    private string currentLocalPath = ""; // local file name/path
    private string currentRemoteFile = ""; // remote file name
    private string currentRemoteDir = ""; // remote dir
    private long bytesReceived = 0; // bytes transferred so far
    /// <summary>
    /// Used as the mode in upload C lines; each downloaded file's mode replaces it.
    /// </summary>
    private string fileMode = "0600";
    private string directoryMode = "0700"; // directory mode
    private bool overwrite = false; // overwrite
    private bool receiving = false; // file data is being received

    /// <summary>
    /// Holds channel bytes that were not taken as file data; ReadResponse and CheckPendingResponse
    /// remove complete items from its front.
    /// </summary>
    private PacketBuffer responseBuffer = new PacketBuffer();
    private bool recursiveMode = false;
    /// <summary>
    /// Set by StartCommand and cleared only by EOF or close of the current channel; it ends the
    /// download read loops.
    /// </summary>
    private bool channelOpen = false;
    /// <summary>
    /// Applies only to 1104 warnings during multi-file downloads.
    /// </summary>
    private bool ignoreWarning = true;
    private int serverResponseWindow = 20;
    /// <summary>
    /// In seconds; during T-line parsing, 0 marks the slot as still unset.
    /// </summary>
    private int lastModifiedTime = 0;
    private int lastAccessedTime = 0;
    private bool preserveFileTime = false;
  }
}
