using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace App.Connections.Tests {
  /// <summary>
  /// Debian's OpenSSH server on 127.0.0.1 with its own config, port, RSA host key and a test user
  /// (password, keyboard-interactive through PAM, and the RSA key in KeyFile; ssh-rsa signatures
  /// allowed). The host key also has a certificate, valid forever, signed by the CA key in CaKeyFile.
  /// Needs root (useradd, chpasswd, sshd). Use as an xunit class fixture; Dispose stops it.
  /// </summary>
  public sealed class SshdFixture : IDisposable {
    public readonly string Dir, User = "appconntest", Password = "Test-pass-4812";
    /// <summary>The host key's MD5 fingerprint "aa:bb:..." and the PEM RSA private key of the user.</summary>
    public readonly string HostKeyFingerprint, KeyFile, CaKeyFile;
    public readonly int Port;
    private Process sshd;
    private static readonly object UserLock = new object();

    public SshdFixture() {
      Dir = Path.Combine(Path.GetTempPath(), "sshd-fixture-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      Directory.CreateDirectory(Dir);
      Directory.CreateDirectory("/run/sshd");
      lock (UserLock) {
        if (Run("id", User) != 0) Run("useradd", "-m -s /bin/sh " + User);
        for (int i = 0; i < 5 && Run("sh", "-c \"echo '" + User + ":" + Password + "' | chpasswd\"") != 0; i++) Thread.Sleep(500);
      }
      string hostKey = Path.Combine(Dir, "host_rsa");
      KeyFile = Path.Combine(Dir, "id_rsa");
      Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + hostKey);
      Run("ssh-keygen", "-q -t rsa -b 2048 -m PEM -N \"\" -f " + KeyFile);
      CaKeyFile = Path.Combine(Dir, "ca");
      Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -C ca@test -f " + CaKeyFile);
      Run("ssh-keygen", "-q -s " + CaKeyFile + " -I host -h " + hostKey + ".pub");
      File.Copy(KeyFile + ".pub", Path.Combine(Dir, "authorized_keys"));
      HostKeyFingerprint = Output("ssh-keygen", "-l -E md5 -f " + hostKey + ".pub").Split(' ')[1].Substring(4);
      Port = FreePort();
      string config = Path.Combine(Dir, "sshd_config");
      File.WriteAllText(config, "Port " + Port + "\nListenAddress 127.0.0.1\nHostKey " + hostKey + "\nHostCertificate " + hostKey + "-cert.pub"
        + "\nHostKeyAlgorithms +ssh-rsa-cert-v01@openssh.com"
        + "\nPidFile none\nUsePAM yes\nPasswordAuthentication yes\nKbdInteractiveAuthentication yes\n"
        + "PubkeyAuthentication yes\nPubkeyAcceptedAlgorithms +ssh-rsa\nStrictModes no\n"
        + "AuthorizedKeysFile " + Path.Combine(Dir, "authorized_keys") + "\nSubsystem sftp internal-sftp\n");
      sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + config) {
        UseShellExecute = false, RedirectStandardError = true });
      sshd.ErrorDataReceived += (s, e) => {};
      sshd.BeginErrorReadLine();
      for (int i = 0; i < 100; i++) {
        try { using (new TcpClient("127.0.0.1", Port)) return; }
        catch (SocketException) { Thread.Sleep(100); }
      }
      throw new InvalidOperationException("sshd did not start on port " + Port);
    }

    public void Dispose() {
      try { sshd.Kill(); sshd.WaitForExit(5000); } catch (Exception) {}
      try { Directory.Delete(Dir, true); } catch (Exception) {}
    }

    private static int FreePort() {
      TcpListener l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    private static int Run(string file, string args) {
      using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
      }
    }

    private static string Output(string file, string args) {
      using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
      }
    }
  }
}
