/*
 * Tests the library's hosts end to end on the loopback address. Each test gets its own temporary
 * folder holding the served root plus an RSA host key and user key made by ssh-keygen. It starts a
 * fresh ServerHost or ConnectionHost on a port the system picks, and Dispose stops that host and
 * deletes the folder. Host events go to a Sink that answers login requests and records one line
 * per event, which tests await with WaitFor instead of checking at once. The clients are OpenSSH's
 * ssh and sftp run through Run, the library's SftpClient, or a raw TcpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Connections;
using Xunit;

namespace App.Connections.Tests {
  // The hosts: each test starts its own host on 127.0.0.1 (a free port) and uses OpenSSH's clients
  // (sshpass or an askpass script for passwords), the library's SftpClient or a plain socket.
  public class ServerTests : IDisposable {
    /// <summary>
    /// A new folder per test instance, named from eight hex digits of a Guid, so no two instances
    /// share keys, roots or known_hosts files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    private readonly string root, hostKey, userKey;
    private readonly Sink sink = new Sink();
    /// <summary>
    /// Whichever host the test started, kept so Dispose stops it even when an assertion fails.
    /// </summary>
    private ConnectionHost host;

    public ServerTests() {
      root = Path.Combine(dir, "root");
      Directory.CreateDirectory(root);
      hostKey = Path.Combine(dir, "host_rsa");
      userKey = Path.Combine(dir, "user_rsa");
      // Both keys have no passphrase, so OpenSSH uses the user key without prompting; the host key
      // is written in PEM form for SetHostKey.
      Run("ssh-keygen", "-q -t rsa -b 2048 -m PEM -N \"\" -f " + hostKey);
      Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + userKey);
    }

    public void Dispose() {
      if (host != null) host.Stop();
      // Cleanup errors are swallowed so a leftover file can't turn a passed test into a failure.
      try { Directory.Delete(dir, true); } catch (Exception) {}
    }

    /// <summary>
    /// Each event is stored as a string such as "open 1" or "data 1 hello" in a list guarded by its
    /// own lock. Add pulses the list so a waiting WaitFor rechecks at once.
    /// </summary>
    private sealed class Sink : HostEvents {
      public string Key = "";
      public int PasswordTries;
      private readonly List<string> seen = new List<string>();
      private void Add(string s) { lock (seen) { seen.Add(s); Monitor.PulseAll(seen); } }
      public bool WaitFor(string s) {
        // At most 100 waits of 100 ms, about ten seconds. The second check returns false on
        // timeout instead of throwing, so the assertion message can show the client output.
        lock (seen) for (int i = 0; i < 100 && !seen.Contains(s); i++) Monitor.Wait(seen, 100);
        lock (seen) return seen.Contains(s);
      }
      /// <summary>
      /// Replies through the one-element arrays, where accept[0] set true grants the attempt. Only
      /// user tester passes: with password secret, or with a key whose credential text, line breaks
      /// removed, contains Key. While Key is empty every key is refused.
      /// </summary>
      public override void FireUserAuthRequest(string id, string user, string service, string method, string credential,
        bool[] accept, bool[] partial, string[] methods, string[] rootPath) {
        // Counted atomically because the test thread reads PasswordTries while the host raises
        // events.
        if (method == "password") { Interlocked.Increment(ref PasswordTries); accept[0] = user == "tester" && credential == "secret"; }
        if (method == "publickey") accept[0] = user == "tester" && Key.Length > 0 && credential.Replace("\r\n", "").Contains(Key);
      }
      public override void FireChannelOpened(string id, string channelId) { Add("open " + id); }
      public override void FireConnected(string id, int code, string d) { Add("connected " + id); }
      public override void FireDisconnected(string id, int code, string d) { Add("disconnected " + id); }
      public override void FireDataIn(string id, byte[] text, bool eol) { Add("data " + id + " " + Encoding.ASCII.GetString(text)); }
    }

    /// <summary>
    /// Returns stdout, then stderr, then a line "exit N", so a test can search one string for both
    /// messages and the exit code.
    /// </summary>
    private string Run(string file, string args, string askpass = null) {
      ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
      if (askpass != null) {
        // Writes a throwaway script that echoes the password and makes it executable.
        // SSH_ASKPASS_REQUIRE=force makes OpenSSH use it for every prompt, even without a
        // terminal.
        File.WriteAllText(Path.Combine(dir, "askpass"), "#!/bin/sh\necho " + askpass + "\n");
        Process.Start("chmod", "+x " + Path.Combine(dir, "askpass")).WaitForExit();
        psi.EnvironmentVariables["SSH_ASKPASS"] = Path.Combine(dir, "askpass");
        psi.EnvironmentVariables["SSH_ASKPASS_REQUIRE"] = "force";
      }
      using (Process p = Process.Start(psi)) {
        // Closing stdin at once stops a tool that reads input from waiting forever.
        p.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so a child that fills one pipe
        // can't stall.
        System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // A client still running after 60 s is killed, so a hang ends the test instead of blocking
        // it.
        if (!p.WaitForExit(60000)) p.Kill();
        return output + err.Result + "\nexit " + p.ExitCode;
      }
    }

    private int StartSftp(int attempts) {
      ServerHost h = new ServerHost(sink);
      h.SetHostKey(hostKey, "");
      h.SetLocalRoot(root);
      h.SetMaxAuthAttempts(attempts);
      // Stored before Listen so Dispose can still stop the host if anything later fails.
      host = h;
      // Port 0 lets the system choose a free port, and Listen returns the one bound.
      int port = h.Listen("127.0.0.1", 0);
      // OpenSSH writes non-default ports as [host]:port in known_hosts. This line pins the
      // generated host key, so StrictHostKeyChecking=yes succeeds only against this host.
      File.WriteAllText(Path.Combine(dir, "known_hosts"), "[127.0.0.1]:" + port + " " + File.ReadAllText(hostKey + ".pub"));
      return port;
    }

    // OpenSSH's ssh or sftp against the host, checking its key; password null = public key.
    private string Ssh(string tool, int port, string password, string options) {
      // ssh takes the port with -p and runs the remote command true, so the session ends right
      // after login. sftp takes -P and gets its commands from options.
      string args = (tool == "ssh" ? "-p " : "-P ") + port + " -o UserKnownHostsFile=" + dir + "/known_hosts -o StrictHostKeyChecking=yes "
        + options + " tester@127.0.0.1" + (tool == "ssh" ? " true" : "");
      // BatchMode=yes forbids prompts, so the key route can't fall back to a password. sshpass
      // supplies the password, and BatchMode=no lets it be asked for.
      return password == null ? Run(tool, "-o BatchMode=yes " + args) : Run("sshpass", "-p " + password + " " + tool + " -o BatchMode=no " + args);
    }

    private SftpClient Library(int port, params string[] options) {
      // No event sinks are needed here. Any host key is accepted, and the extra options are
      // applied before the credentials and Connect.
      SftpClient sftp = new SftpClient(null, null);
      sftp.HandleOption(new OptionReader("SSHAcceptAnyServerHostKey=true"));
      foreach (string option in options) sftp.HandleOption(new OptionReader(option));
      sftp.SetUsername("tester");
      sftp.SetPassword("secret");
      sftp.Connect("127.0.0.1", port);
      return sftp;
    }

    [Fact]
    public void SshLogsInWithPasswordOrKeyAndOpensASession() {
      int port = StartSftp(3);
      // With -v ssh prints "Authenticated to". The host's first connection gets id 1, so "open 1"
      // shows that its session channel was opened.
      string output = Ssh("ssh", port, "secret", "-v -o PreferredAuthentications=password");
      Assert.Contains("Authenticated to 127.0.0.1", output);
      Assert.True(sink.WaitFor("open 1"), output);
      // The second field of a .pub line is the key's base64 body, which the sink looks for in the
      // key credential.
      sink.Key = File.ReadAllText(userKey + ".pub").Split(' ')[1];
      output = Ssh("ssh", port, null, "-v -i " + userKey + " -o PreferredAuthentications=publickey");
      Assert.Contains("Authenticated to 127.0.0.1", output);
      output = Ssh("ssh", port, "wrong", "-o PreferredAuthentications=password");
      Assert.Contains("Permission denied", output);
      // A first request with no method gets one failure reply, and the password that follows is accepted.
      Library(port, "UseNone=false").Disconnect();
    }

    [Fact]
    public void SftpClientsWorkInsideTheRoot() {
      int port = StartSftp(3);
      File.WriteAllText(Path.Combine(dir, "up.txt"), "uploaded data");
      File.WriteAllText(Path.Combine(dir, "outside.txt"), "not for clients");
      // A leading - lets the sftp batch go on after that command fails, so exit 0 still holds.
      // Because .. above / stays at /, the get names a missing /outside.txt in root, not the file
      // beside root.
      File.WriteAllText(Path.Combine(dir, "batch"), "mkdir d\nput " + dir + "/up.txt d/a.txt\nls d\nrename d/a.txt d/b.txt\n"
        + "get d/b.txt " + dir + "/down.txt\nrm d/b.txt\nmkdir e\nrmdir e\ncd /..\npwd\n-get ../outside.txt " + dir + "/leak.txt\n");
      string output = Ssh("sftp", port, "secret", "-b " + dir + "/batch");
      Assert.Contains("exit 0", output);
      Assert.Contains("d/a.txt", output);
      Assert.Contains("Remote working directory: /\n", output);
      Assert.Equal("uploaded data", File.ReadAllText(Path.Combine(dir, "down.txt")));
      // put, rename, get and rm leave d empty, and mkdir followed by rmdir leaves no e.
      Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "d")));
      Assert.False(Directory.Exists(Path.Combine(root, "e")));
      Assert.False(File.Exists(Path.Combine(dir, "leak.txt")));

      DateTime time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
      File.SetLastWriteTimeUtc(Path.Combine(dir, "up.txt"), time);
      // Protocol version 6 with PreserveFileTime must carry the local write time to the uploaded
      // file.
      SftpClient sftp = Library(port, "ProtocolVersion=6", "PreserveFileTime=true");
      sftp.SetLocalFile(Path.Combine(dir, "up.txt"));
      sftp.SetRemoteFile("/d/c.txt");
      sftp.Upload();
      Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(root, "d", "c.txt")));
      // RenameFile acts on the current remote file, /d/c.txt, so the remote file is pointed at the
      // new name before the download.
      sftp.RenameFile("/d/f.txt");
      sftp.SetRemoteFile("/d/f.txt");
      sftp.SetLocalFile(Path.Combine(dir, "back.txt"));
      sftp.Download();
      Assert.Equal("uploaded data", File.ReadAllText(Path.Combine(dir, "back.txt")));
      Assert.Equal("uploaded data", File.ReadAllText(Path.Combine(root, "d", "f.txt")));
      sftp.DeleteFile("/d/f.txt");
      sftp.RemoveDirectory("/d");
      Assert.Empty(Directory.GetFileSystemEntries(root));
      // Traced as in the path test: /../outside.txt becomes /outside.txt under root, which doesn't
      // exist, so the download throws.
      sftp.SetRemoteFile("/../outside.txt");
      Assert.Throws<ScpException>(() => sftp.Download());
      sftp.Disconnect();
    }

    [Fact]
    public void TcpHostReportsDataForwardsAndDisconnects() {
      // Connection ids start at 1, and each read from the client is reported as a data event whose
      // bytes are decoded as ASCII.
      ConnectionHost h = new ConnectionHost(sink);
      host = h;
      int port = h.Listen("127.0.0.1", 0);
      using (TcpClient client = new TcpClient("127.0.0.1", port)) {
        NetworkStream net = client.GetStream();
        Assert.True(sink.WaitFor("connected 1"));
        net.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
        Assert.True(sink.WaitFor("data 1 hello"));
        ClientConnection c = (ClientConnection)h.GetConnection("1");
        // Clone on a host-side connection is refused with code 702.
        Assert.Equal(702, Assert.Throws<ScpException>(() => c.Clone()).GetCode());
        File.WriteAllText(Path.Combine(dir, "fwd.txt"), "forwarded");
        c.Forward(new LocalFileReader(Path.Combine(dir, "fwd.txt")));
        byte[] buffer = new byte[9];
        // Read may return fewer bytes than asked, so the loop keeps reading until all nine
        // forwarded bytes are in.
        for (int n = 0; n < 9;) n += net.Read(buffer, n, 9 - n);
        Assert.Equal("forwarded", Encoding.ASCII.GetString(buffer));
      }
      // Disposing the TcpClient closes the socket, which the host reports as "disconnected 1".
      Assert.True(sink.WaitFor("disconnected 1"));
    }

    [Fact]
    public void PathsResolveInsideTheLocalRoot() {
      // A session with no connection or events is enough for path mapping. ResolveRemotePath joins
      // relative paths to the remote root and folds . and .., and ResolveHostPath maps the result
      // under the local root.
      SftpSession s = new SftpSession(null, null, "1");
      s.SetLocalRoot(root);
      s.SetRemoteRoot("/home");
      Assert.Equal("/home/a/b", s.ResolveRemotePath("a/./x/../b"));
      // Traced: .. at the top stays at /, giving /etc/passwd, which maps to root/etc/passwd.
      Assert.Equal(Path.Combine(root, "etc", "passwd"), s.ResolveHostPath(s.ResolveRemotePath("/../../etc/passwd")));
      // From /home, three .. steps stop at /, then home/f gives /home/f under root.
      Assert.Equal(Path.Combine(root, "home", "f"), s.ResolveHostPath(s.ResolveRemotePath("../../../home/f")));
    }

    [Fact]
    public void AuthenticationEndsAfterTheAttemptLimit() {
      int port = StartSftp(2);
      // ssh would try five wrong passwords through askpass. The host ends the session after the
      // second, and the count of two confirms it.
      string output = Run("ssh", "-p " + port + " -o UserKnownHostsFile=" + dir + "/known_hosts -o PreferredAuthentications=password "
        + "-o NumberOfPasswordPrompts=5 tester@127.0.0.1 true", "wrong");
      Assert.Contains("maximum number of authentication attempts", output);
      Assert.Equal(2, sink.PasswordTries);
    }

    [Fact]
    public void SftpStatusCodesForMissingFiles() {
      SftpClient sftp = Library(StartSftp(3));
      sftp.SetRemoteFile("/nofile");
      sftp.SetLocalFile(Path.Combine(dir, "x"));
      // The bracketed SFTP status is 2 for the missing file on download, 4 for deleting or
      // renaming it, and 22 for removing a missing directory.
      Assert.Contains("[2]", Assert.Throws<ScpException>(() => sftp.Download()).GetMessage());
      Assert.Contains("[4]", Assert.Throws<ScpException>(() => sftp.DeleteFile("/nofile")).GetMessage());
      Assert.Contains("[4]", Assert.Throws<ScpException>(() => sftp.RenameFile("/other")).GetMessage());
      Assert.Contains("[22]", Assert.Throws<ScpException>(() => sftp.RemoveDirectory("/nodir")).GetMessage());
      sftp.Disconnect();
    }
  }
}
