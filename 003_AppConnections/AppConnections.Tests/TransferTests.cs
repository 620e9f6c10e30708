/*
 * Drives ScpClient and SftpClient against the sshd shared by SshdFixture across the class. Each
 * test gets a fresh temp folder whose remote subfolder is made writable for everyone with chmod
 * 777, so the login user can store files there. data holds repeatable pseudo-random bytes for
 * byte-for-byte checks. Connect applies options and credentials before connecting. A Sink logs
 * start, end, error and listing events and keeps the latest progress figures. The last tests need
 * no server: OnChannelData reassembling split packets, and the wildcard matcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace App.Connections.Tests {
  /// <summary>
  /// SCP and SFTP clients against Debian's sshd. The "remote" side is a folder of this machine the
  /// test user may write, so the tests read what arrived straight from disk.
  /// </summary>
  public class TransferTests : IClassFixture<SshdFixture>, IDisposable {
    private readonly SshdFixture sshd;
    private readonly string local, remote;
    /// <summary>
    /// Seed 6 gives the same bytes on every run, and 150000 bytes produce well over 100 progress
    /// events on upload.
    /// </summary>
    private readonly byte[] data = new byte[150000];

    public TransferTests(SshdFixture fixture) {
      sshd = fixture;
      local = Path.Combine(Path.GetTempPath(), "xfer-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      remote = Path.Combine(local, "remote");
      Directory.CreateDirectory(remote);
      Process.Start("chmod", "777 " + remote).WaitForExit();
      new Random(6).NextBytes(data);
    }

    public void Dispose() { try { Directory.Delete(local, true); } catch (Exception) {} }

    private string L(string name) { return Path.Combine(local, name); }
    private string R(string name) { return Path.Combine(remote, name); }

    /// <summary>
    /// Implements both listener interfaces. The five-argument start and end overloads, used by SCP
    /// here, log the local file name. The three-argument ones, used by SFTP, log the remote path.
    /// Direction 0 is upload and 1 is download.
    /// </summary>
    private sealed class Sink : TransferEvents, SftpEventListener {
      internal readonly List<string> Log = new List<string>();
      internal long Bytes;
      internal int Percent, Progress;
      public void FireConnected(int code, string description) {}
      public void FireConnectionStatus(string connectionEvent, int code, string description) {}
      public void FireDisconnected(int code, string description) {}
      public void FireStartTransfer(int direction, string local, string name, string dir, string[] mode) { Log.Add("start " + direction + " " + Path.GetFileName(local)); }
      public void FireTransfer(int direction, string local, string name, string dir, long bytes, int percent, byte[] data) { Count(bytes, percent); }
      public void FireEndTransfer(int direction, string local, string name, string dir) { Log.Add("end " + direction + " " + Path.GetFileName(local)); }
      public void FireError(int code, string description, string local, string name, string dir) { Log.Add("error " + code + " " + description); }
      public void FireDirList(string entry, string name, bool isDir, long size, string time) { Log.Add(name + (isDir ? " dir" : " " + size)); }
      public void FireStartTransfer(int direction, string local, string remote) { Log.Add("start " + direction + " " + remote); }
      public void FireTransfer(int direction, string local, string remote, long bytes, int percent, byte[] data, bool[] cancel) { Count(bytes, percent); }
      public void FireEndTransfer(int direction, string local, string remote) { Log.Add("end " + direction + " " + remote); }
      public void FireError(int code, string description, string local, string remote) { Log.Add("error " + code + " " + description); }
      /// <summary>
      /// Keeps only the latest byte count and percent but counts every call, so tests check both
      /// the final totals and the number of updates.
      /// </summary>
      private void Count(long bytes, int percent) { Bytes = bytes; Percent = percent; Progress++; }
    }

    /// <summary>
    /// Generic so callers keep the concrete client type. Options are handled before the credentials
    /// and Connect, and any host key is accepted.
    /// </summary>
    private T Connect<T>(T client, params string[] options) where T : SshClient {
      client.HandleOption(new OptionReader("SSHAcceptAnyServerHostKey=true"));
      foreach (string option in options) client.HandleOption(new OptionReader(option));
      client.SetUsername(sshd.User);
      client.SetPassword(sshd.Password);
      client.Connect("127.0.0.1", sshd.Port);
      return client;
    }

    [Fact]
    public void ScpCopiesAFileUpAndDownByteForByteWithEvents() {
      File.WriteAllBytes(L("up.bin"), data);
      Sink sink = new Sink();
      ScpClient scp = Connect(new ScpClient(sink, null));
      scp.SetLocalFile(L("up.bin"));
      scp.SetRemoteFile(R("copy.bin"));
      scp.Upload();
      Assert.Equal(data, File.ReadAllBytes(R("copy.bin")));
      // One start and one end event for the upload, followed by over 100 progress events, the last
      // at all 150000 bytes and 100 percent.
      Assert.Equal(new[] { "start 0 up.bin", "end 0 up.bin" }, sink.Log);
      Assert.True(sink.Progress > 100);
      Assert.Equal(data.Length, sink.Bytes);
      Assert.Equal(100, sink.Percent);

      // Reset so the download's events are checked alone. The remote file is still copy.bin.
      sink.Log.Clear();
      sink.Progress = 0;
      scp.SetLocalFile(L("down.bin"));
      scp.Download();
      scp.Disconnect();
      Assert.Equal(data, File.ReadAllBytes(L("down.bin")));
      Assert.Equal(new[] { "start 1 down.bin", "end 1 down.bin" }, sink.Log);
      Assert.True(sink.Progress > 1);
      Assert.Equal(data.Length, sink.Bytes);
    }

    [Fact]
    public void ScpWildcardFetchesTheMatchesAndAMissingFileIsReported() {
      File.WriteAllText(R("a1.txt"), "one");
      File.WriteAllText(R("a2.txt"), "two");
      File.WriteAllText(R("b.log"), "log");
      Directory.CreateDirectory(L("dl"));
      Sink sink = new Sink();
      ScpClient scp = Connect(new ScpClient(sink, null));
      // With a folder as the local file and a wildcard remote name, each match lands in the folder
      // under its own name, and b.log is left out.
      scp.SetLocalFile(L("dl"));
      scp.SetRemoteFile(R("a*.txt"));
      scp.Download();
      Assert.Equal(new[] { "a1.txt", "a2.txt" }, Directory.GetFiles(L("dl")).Select(Path.GetFileName).OrderBy(n => n));
      Assert.Equal("two", File.ReadAllText(Path.Combine(L("dl"), "a2.txt")));

      // With a wildcard the server's warning is an error event and the download ends normally.
      sink.Log.Clear();
      scp.SetRemoteFile(R("none*.txt"));
      scp.Download();
      // The sink's error line carries code 1104 and the server's warning text.
      Assert.Equal(new[] { "error 1104 scp: " + R("none*.txt") + ": No such file or directory" }, sink.Log);

      // A single file's failure ends the call.
      scp.SetLocalFile(L("none.txt"));
      scp.SetRemoteFile(R("none.txt"));
      ScpException e = Assert.Throws<ScpException>(() => scp.Download());
      Assert.Equal(1104, e.GetCode());
      Assert.Equal("scp: " + R("none.txt") + ": No such file or directory", e.GetMessage());
      // The failed single-file download leaves no local file behind.
      Assert.False(File.Exists(L("none.txt")));
      // So does a local write failure.
      File.WriteAllBytes(R("big.bin"), data);
      // /dev/full already exists, so overwrite is switched on. Writes to it fail, which ends the
      // download with 304.
      scp.SetOverwrite(true);
      scp.SetLocalFile("/dev/full");
      scp.SetRemoteFile(R("big.bin"));
      Assert.Equal(304, Assert.Throws<ScpException>(() => scp.Download()).GetCode());
      scp.Disconnect();
    }

    [Fact]
    public void SftpListsTransfersResumesRenamesDeletesAndSetsAttributes() {
      File.WriteAllBytes(L("part.bin"), data.Take(40000).ToArray());
      File.WriteAllBytes(L("full.bin"), data);
      Sink sink = new Sink();
      SftpClient sftp = Connect(new SftpClient(sink, null));
      // Creates the nested folder s/t, then changes into s. The reported path ends with a slash.
      sftp.MakeDirectory(R("s/t"));
      sftp.ChangeDirectory(R("s"));
      Assert.Equal(R("s") + "/", sftp.GetRemotePath());

      sftp.SetLocalFile(L("part.bin"));
      // Relative remote names resolve against the current directory, so f.bin means s/f.bin.
      sftp.SetRemoteFile("f.bin");
      sftp.Upload();
      Assert.Equal(40000, new FileInfo(R("s/f.bin")).Length);
      Assert.Equal(new[] { "start 0 f.bin", "end 0 f.bin" }, sink.Log);
      sftp.SetLocalFile(L("full.bin"));
      // Resuming at byte 40000 of full.bin adds the rest of data to the 40000 bytes uploaded
      // first.
      sftp.SetStartOffset(40000);
      sftp.ResumeUpload();
      Assert.Equal(data, File.ReadAllBytes(R("s/f.bin")));

      sftp.SetLocalFile(L("back.bin"));
      sftp.Download();
      Assert.Equal(data, File.ReadAllBytes(L("back.bin")));
      Assert.Equal(data.Length, sink.Bytes);
      Assert.Equal(100, sink.Percent);

      sink.Log.Clear();
      // An empty remote file lists the current directory. The listing also raises a start event
      // with direction 1 and the path. The filter drops . and .. entries and end events, then
      // sorts what is left.
      sftp.SetRemoteFile("");
      sftp.ListRemoteDirectory();
      Assert.Equal(new[] { "f.bin 150000", "start 1 " + R("s") + "/", "t dir" },
        sink.Log.Where(s => !s.StartsWith(".") && !s.StartsWith("end")).OrderBy(s => s));
      Assert.Contains("f.bin", sftp.GetDirectoryListing().Cast<DirectoryEntry>().Select(d => d.FileName));

      FileAttributes mode = new FileAttributes();
      // Flag 4 is the SFTP attribute bit for permissions, so only mode 600 (octal) is sent and the
      // size is untouched.
      mode.SetFlags(4);
      mode.SetPermissions(Convert.ToInt32("600", 8));
      sftp.SetRemoteFile("f.bin");
      sftp.SetAttributes(mode);
      sftp.UpdateFileAttributes();
      Assert.Equal("-rw-------", sftp.GetAttributes().GetPermissionText());
      Assert.Equal(data.Length, sftp.GetAttributes().GetSize());
      Assert.False(sftp.GetAttributes().isDirectory);

      sftp.RenameFile("g.bin");
      Assert.True(File.Exists(R("s/g.bin")));
      sftp.DeleteFile("g.bin");
      Assert.False(File.Exists(R("s/g.bin")));
      sftp.RemoveDirectory("t");
      Assert.False(Directory.Exists(R("s/t")));

      // Deleting the file again fails with 1103, and the server's status 2 appears in the message.
      ScpException e = Assert.Throws<ScpException>(() => sftp.DeleteFile("g.bin"));
      Assert.Equal(1103, e.GetCode());
      Assert.Equal("File delete failed [2]: No such file.", e.GetMessage());
      sftp.Disconnect();
    }

    [Fact]
    public void SftpQueuedUploadsKeepEachFilesTime() {
      DateTime time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      foreach (string name in new[] { "q1.txt", "q2.txt" }) {
        File.WriteAllText(L(name), name);
        File.SetLastWriteTimeUtc(L(name), time);
      }
      SftpClient sftp = Connect(new SftpClient(new Sink(), null), "PreserveFileTime=true");
      // Both queued pairs are sent by the one Upload call, and each file keeps its own write time.
      sftp.EnqueueTransfer(L("q1.txt"), R("q1.txt"));
      sftp.EnqueueTransfer(L("q2.txt"), R("q2.txt"));
      sftp.Upload();
      sftp.Disconnect();
      Assert.Equal("q2.txt", File.ReadAllText(R("q2.txt")));
      Assert.Equal(time, File.GetLastWriteTimeUtc(R("q1.txt")));
      Assert.Equal(time, File.GetLastWriteTimeUtc(R("q2.txt")));
    }

    [Fact]
    public void SftpTextModeConvertsLineEndsBothWays() {
      File.WriteAllText(L("dos.txt"), "one\r\ntwo\r\n\r\nend");
      // TransferMode=1 converts line ends. Local CRLF becomes LF on the server, including the
      // blank line, the unterminated last line stays as it is, and the download converts back.
      SftpClient sftp = Connect(new SftpClient(new Sink(), null), "TransferMode=1", "LocalEOL=\r\n", "ServerEOL=\n");
      sftp.SetLocalFile(L("dos.txt"));
      sftp.SetRemoteFile(R("unix.txt"));
      sftp.Upload();
      Assert.Equal("one\ntwo\n\nend", File.ReadAllText(R("unix.txt")));
      sftp.SetLocalFile(L("again.txt"));
      sftp.Download();
      Assert.Equal("one\r\ntwo\r\n\r\nend", File.ReadAllText(L("again.txt")));
      sftp.Disconnect();
    }

    [Fact]
    public void SftpReportsLocalFailuresBeforeTouchingTheServer() {
      File.WriteAllText(L("there.txt"), "keep");
      File.WriteAllText(R("r.txt"), "remote");
      SftpClient sftp = Connect(new SftpClient(new Sink(), null));
      sftp.SetLocalFile(L("missing.txt"));
      sftp.SetRemoteFile(R("up.txt"));
      // A missing local file fails with 303 before anything is created remotely.
      Assert.Equal(303, Assert.Throws<ScpException>(() => sftp.Upload()).GetCode());
      Assert.False(File.Exists(R("up.txt")));
      sftp.SetLocalFile(L("there.txt"));
      sftp.SetRemoteFile(R("r.txt"));
      // Downloading onto an existing local file without overwrite fails with 1102 and leaves that
      // file intact.
      Assert.Equal(1102, Assert.Throws<ScpException>(() => sftp.Download()).GetCode());
      Assert.Equal("keep", File.ReadAllText(L("there.txt")));
      sftp.Disconnect();
    }

    private static DataArgs Chunk(byte[] bytes, int offset, int count) {
      // Wraps a slice of bytes in DataArgs, the form in which channel data reaches the client.
      DataArgs chunk = new DataArgs();
      chunk.WriteString(bytes, offset, count);
      return chunk;
    }

    [Fact]
    public void SftpPacketsSplitAcrossReadsAreReassembled() {
      DataArgs first = new DataArgs(), second = new DataArgs();
      // Two SFTP status replies (type 101): a length placeholder, then type, request id, status
      // code, message and language tag, with strings carrying four-byte lengths. The first reply
      // has id 1 and status 2, the second id 2 and status 4.
      first.WriteUInt32(0); first.WriteByte(101); first.WriteUInt32(1); first.WriteUInt32(2); first.WriteString("No such file"); first.WriteString("en");
      second.WriteUInt32(0); second.WriteByte(101); second.WriteUInt32(2); second.WriteUInt32(4); second.WriteString("Failure"); second.WriteString("");
      // A length field excludes its own four bytes. The first packet is 35 bytes, so 31 is
      // written; the second is 28, so 24.
      first.SetUInt32At(0, first.GetLength() - 4);
      second.SetUInt32At(0, second.GetLength() - 4);
      byte[] stream = first.ToArray().Concat(second.ToArray()).ToArray();
      SftpClient sftp = new SftpClient(null, null);
      // Set directly because no connection negotiates the version here.
      sftp.NegotiatedVersion = 3;
      // Pieces of 1, 2, 3, ... bytes: lengths and bodies arrive in parts.
      for (int at = 0, size = 1; at < stream.Length; at += size, size++) {
        // Traced on the 63-byte stream: pieces 1 to 7 cover bytes 0 to 27, and the eighth, bytes
        // 28 to 35, ends the first packet and starts the second.
        sftp.OnChannelData(null, Chunk(stream, at, Math.Min(size, stream.Length - at)));
      }
      // The reply with id 1 becomes an exception whose text combines the operation name, the
      // status and the message.
      ScpException e = Assert.Throws<ScpException>(() => sftp.ReceiveResponse(101, 0, 1, "File delete"));
      Assert.Equal("File delete failed [2]: No such file.", e.GetMessage());
      // The next stored reply has id 2, so expecting id 3 fails with the mismatch code 1105.
      e = Assert.Throws<ScpException>(() => sftp.ReceiveResponse(101, 0, 3, "Read"));
      Assert.Equal(1105, e.GetCode());
      Assert.Contains("expected response id 3; received 2", e.GetMessage());

      // Four zero bytes make a packet whose length is zero, which is refused with 1105 as well.
      e = Assert.Throws<ScpException>(() => sftp.OnChannelData(null, Chunk(new byte[4], 0, 4)));
      Assert.Equal(1105, e.GetCode());
    }

    [Theory]
    [InlineData("report.txt", "*.txt", false, true)]
    [InlineData("report.txt", "r?port.*", false, true)]
    [InlineData("report.txt", "*.log", false, false)]
    [InlineData("a.txt", "?.txt", false, true)]
    [InlineData("ab.txt", "?.txt", false, false)]
    [InlineData("abcbc", "a*bc", false, true)]
    [InlineData("abcbd", "a*bc", false, false)]
    [InlineData("", "*", false, true)]
    [InlineData("README.TXT", "*.txt", false, false)]
    [InlineData("README.TXT", "*.txt", true, true)]
    public void FileMasksMatchWildcards(string name, string mask, bool ignoreCase, bool matches) {
      // * matches any run, even an empty one, and ? matches exactly one character. abcbc matches
      // only when the star takes the inner bc. Case counts unless ignoreCase is set.
      Assert.Equal(matches, MaskMatcher.IsMatch(name, mask, ignoreCase));
    }
  }
}
