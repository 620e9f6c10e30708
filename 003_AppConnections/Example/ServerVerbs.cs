using System;
using System.IO;
using System.Text;
using System.Threading;
using App.Connections;

namespace App.Connections.Example {
  /// <summary>The server verbs: serve (SFTP/SSH host) and tcphost (TCP host). Only the caller's part.</summary>
  internal static class ServerVerbs {
    /// <summary>serve PORT ROOT USER PASSWORD HOSTKEY [AUTHORIZED_KEYS]: runs the SFTP server until stopped.</summary>
    public static int Serve(string[] args) {
      if (args.Length < 6) {
        Console.Error.WriteLine("usage: serve PORT ROOT USER PASSWORD HOSTKEY [AUTHORIZED_KEYS]");
        return 2;
      }
      // The optional seventh argument is an authorized_keys file read line by line. Without it,
      // only the password can log in.
      ServeEvents sink = new ServeEvents(args[3], args[4], args.Length > 6 ? File.ReadAllLines(args[6]) : new string[0]);
      ServerHost host = new ServerHost(sink);
      host.SetHostKey(args[5], "");
      host.SetLocalRoot(args[2]);
      // Port 0 lets the system pick a port; the printed value is the one Listen bound.
      int port = host.Listen("127.0.0.1", int.Parse(args[1]));
      Console.WriteLine("serving " + args[2] + " on 127.0.0.1:" + port);
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    /// <summary>tcphost PORT: runs the TCP host until stopped, printing what arrives.</summary>
    public static int TcpHost(string[] args) {
      if (args.Length < 2) {
        Console.Error.WriteLine("usage: tcphost PORT");
        return 2;
      }
      ConnectionHost host = new ConnectionHost(new PrintEvents());
      Console.WriteLine("listening on 127.0.0.1:" + host.Listen("127.0.0.1", int.Parse(args[1])));
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }
  }

  internal class PrintEvents : HostEvents {
    public override void FireConnected(string id, int code, string description) { Console.WriteLine("[" + id + "] connected: " + description); }
    public override void FireDataIn(string id, byte[] text, bool eol) { Console.WriteLine("[" + id + "] data: " + Encoding.UTF8.GetString(text)); }
    public override void FireDisconnected(string id, int code, string description) { Console.WriteLine("[" + id + "] disconnected: " + code + " " + description); }
    public override void FireError(string id, int code, string description) { Console.WriteLine("[" + id + "] error: " + code + " " + description); }
  }

  /// <summary>Accepts USER with PASSWORD, or with a public key listed in the authorized keys.</summary>
  internal sealed class ServeEvents : PrintEvents {
    private string user, password;
    private string[] keys;
    public ServeEvents(string user, string password, string[] authorizedKeys) {
      this.user = user; this.password = password; keys = authorizedKeys;
    }

    /// <summary>
    /// Decides through accept[0], which this method only ever sets to true. The configured user
    /// passes with the exact password, or with a key whose base64 body equals the second field of
    /// an authorized line.
    /// </summary>
    public override void FireUserAuthRequest(string id, string user, string service, string method, string credential,
      bool[] accept, bool[] partial, string[] methods, string[] rootPath) {
      if (user == this.user && method == "password") accept[0] = credential == password;
      if (user == this.user && method == "publickey") {
        // The key arrives as RFC 4716 text; its base64 body is the second field of an authorized_keys line.
        StringBuilder keyBase64 = new StringBuilder();
        // Lines starting with ---- are the BEGIN and END markers. The rest are trimmed and joined
        // into one base64 string.
        foreach (string line in credential.Split('\n'))
          if (!line.StartsWith("----")) keyBase64.Append(line.Trim());
        foreach (string authorizedKey in keys) {
          string[] fields = authorizedKey.Split(' ');
          // A line with no space has no key field and is skipped.
          if (fields.Length > 1 && fields[1] == keyBase64.ToString()) accept[0] = true;
        }
      }
      // The none request that clients send first is not logged.
      if (method != "none") Console.WriteLine("[" + id + "] " + method + " login of " + user + ": " + (accept[0] ? "accepted" : "refused"));
    }

    public override void FireSftpRequest(string id, string user, string operation, string path, string otherPath,
      FileAttributes attributes, int[] status) {
      // status[0] holds the result code the host set. The second path is printed only when one is
      // given, as for a rename.
      if (operation != "read" && operation != "write" && operation != "stat")
        Console.WriteLine("[" + id + "] " + operation + " " + path + (otherPath.Length > 0 ? " " + otherPath : "") + " -> " + status[0]);
    }
  }
}
