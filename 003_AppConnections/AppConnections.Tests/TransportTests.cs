/*
 * Creates one SessionCommand per test through Command, which applies option strings, then user and
 * password, before the test connects to the sshd shared by SshdFixture. Accept pins the server by
 * the fixture's host key fingerprint; other tests accept any key or trust a CA instead. The Sink
 * decodes stdout and stderr as UTF-8, records the fingerprint from the host key event, and answers
 * keyboard-interactive prompts with Answer, counting the non-empty ones. Failures come back as
 * ScpException codes, and the tests expect 1030 for a refused host, 1032 for a failed login and
 * 1033 for a lost server.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace App.Connections.Tests {
  /// <summary>The client transport against Debian's sshd: host key, authentication, remote command.</summary>
  public class TransportTests : IClassFixture<SshdFixture> {
    private readonly SshdFixture sshd;

    public TransportTests(SshdFixture fixture) { sshd = fixture; }

    private sealed class Sink : CommandEvents, IAuthEvents {
      internal readonly StringBuilder Out = new StringBuilder(), Err = new StringBuilder();
      internal string Answer, Fingerprint;
      internal int Prompts;
      public void FireStdout(byte[] data) { Out.Append(Encoding.UTF8.GetString(data)); }
      public void FireStderr(byte[] data) { Err.Append(Encoding.UTF8.GetString(data)); }
      public void FireError(int code, string description) {}
      public void FireConnected(int code, string description) {}
      public void FireDisconnected(int code, string description) {}
      public void FireSSHStatus(string message) {}
      public void FireSSHCustomAuth(string[] packet) {}
      public void FireSSHServerAuthentication(byte[] key, string fingerprint, string algorithm, bool[] accept) { Fingerprint = fingerprint; }
      /// <summary>
      /// response[0] carries the reply. An empty prompt is answered too but not counted.
      /// </summary>
      public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echo) {
        if (prompt.Length > 0) Prompts++;
        response[0] = Answer;
      }
    }

    private SessionCommand Command(Sink sink, string password, params string[] options) {
      SessionCommand command = new SessionCommand(sink, null);
      foreach (string option in options) command.HandleOption(new OptionReader(option));
      command.SetUsername(sshd.User);
      command.SetPassword(password);
      return command;
    }

    private string Accept { get { return "SSHAcceptServerHostKeyFingerPrint=" + sshd.HostKeyFingerprint; } }

    [Theory]
    [InlineData("password")]
    [InlineData("keyboard-interactive")]
    [InlineData("publickey")]
    public void ConnectsAndAuthenticates(string method) {
      Sink sink = new Sink { Answer = sshd.Password };
      // publickey and keyboard-interactive get an empty password, so only the key file or the
      // sink's Answer can log them in.
      SessionCommand command = method == "password" ? Command(sink, sshd.Password, Accept)
        : method == "publickey" ? Command(sink, "", Accept, "SSHPrivateKeyFile=" + sshd.KeyFile) : Command(sink, "", Accept);
      command.Connect("127.0.0.1", sshd.Port);
      Assert.True(command.IsConnected());
      // Only keyboard-interactive asks the sink, and only once.
      Assert.Equal(method == "keyboard-interactive" ? 1 : 0, sink.Prompts);
      command.Execute("whoami");
      Assert.Equal(sshd.User + "\n", sink.Out.ToString());
    }

    [Theory]
    [InlineData("diffie-hellman-group-exchange-sha256")]
    [InlineData("diffie-hellman-group14-sha256")]
    public void ExecutesCommandWithOutputsAndExitStatus(string kex) {
      Sink sink = new Sink();
      // Any host key is accepted, yet the event still reports the fingerprint, which is compared
      // with the fixture's at the end.
      SessionCommand command = Command(sink, sshd.Password, "SSHAcceptAnyServerHostKey=true", "SSHKeyExchangeAlgorithms=" + kex);
      command.Connect("127.0.0.1", sshd.Port);
      // Stdout, stderr and exit code 3 come back through separate routes.
      command.Execute("echo out; echo err >&2; exit 3");
      Assert.Equal("out\n", sink.Out.ToString());
      Assert.Equal("err\n", sink.Err.ToString());
      Assert.Equal(3, command.GetExitStatus());
      Assert.Equal(sshd.HostKeyFingerprint, sink.Fingerprint);
    }

    [Fact]
    public void HostCertificateSignedByTheAcceptedCaIsAccepted() {
      string ca = File.ReadAllText(sshd.CaKeyFile + ".pub").Trim();
      // The host is accepted because its certificate is signed by this CA. Using a plain key as
      // the CA gets the same 1030 as an unknown host key.
      SessionCommand command = Command(new Sink(), sshd.Password, "SSHAcceptServerCAKey=" + ca);
      command.Connect("127.0.0.1", sshd.Port);
      Assert.True(command.IsConnected());
      string other = File.ReadAllText(sshd.KeyFile + ".pub").Trim();
      command = Command(new Sink(), sshd.Password, "SSHAcceptServerCAKey=" + other);
      Assert.Equal(1030, Assert.Throws<ScpException>(() => command.Connect("127.0.0.1", sshd.Port)).GetCode());
    }

    [Fact]
    public void CommandEndedBySignalReportsTheSignalName() {
      SessionCommand command = Command(new Sink(), sshd.Password, Accept);
      command.Connect("127.0.0.1", sshd.Port);
      // The shell kills itself with TERM, so the command reports the signal name, without a SIG
      // prefix, instead of an exit status.
      command.Execute("kill -TERM $$");
      Assert.Equal("TERM", command.GetExitSignal());
    }

    [Fact]
    public void StdInReachesTheCommand() {
      Sink sink = new Sink();
      SessionCommand command = Command(sink, sshd.Password, Accept);
      command.Connect("127.0.0.1", sshd.Port);
      // Input written before Execute still reaches cat, which echoes it back.
      command.WriteStdIn(Encoding.UTF8.GetBytes("line one\nline two\n"));
      command.Execute("cat");
      Assert.Equal("line one\nline two\n", sink.Out.ToString());
    }

    [Fact]
    public void UnknownHostKeyIsRejected() {
      SessionCommand command = Command(new Sink(), sshd.Password, "SSHAcceptServerHostKeyFingerPrint=00:11:22:33:44:55:66:77:88:99:aa:bb:cc:dd:ee:ff");
      ScpException e = Assert.Throws<ScpException>(() => command.Connect("127.0.0.1", sshd.Port));
      Assert.Equal(1030, e.GetCode());
      Assert.False(command.IsConnected());
    }

    [Fact]
    public void WrongPasswordFailsWithTheServersMethods() {
      SessionCommand command = Command(new Sink(), "wrong", Accept);
      ScpException e = Assert.Throws<ScpException>(() => command.Connect("127.0.0.1", sshd.Port));
      Assert.Equal(1032, e.GetCode());
      // The message lists the login methods the server offers.
      Assert.Contains("publickey,password,keyboard-interactive", e.GetMessage());
    }

    [Fact]
    public void ServerGoneBeforeExitIsAnError() {
      SessionCommand command = Command(new Sink(), sshd.Password, Accept);
      command.Connect("127.0.0.1", sshd.Port);
      // After a second the shell kills its parent, the server-side session process, so the
      // connection drops before any exit status arrives.
      ScpException e = Assert.Throws<ScpException>(() => command.Execute("sleep 1; kill -9 $PPID; sleep 10"));
      Assert.Equal(1033, e.GetCode());
      Assert.Contains("server disconnected before the process exited", e.GetMessage());
      Assert.False(command.IsConnected());
    }
  }
}
