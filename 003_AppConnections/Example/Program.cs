using System;

namespace App.Connections.Example {
  /// <summary>The library's example: one verb per job, each doing only the caller's part.</summary>
  internal static class Program {
    private static int Main(string[] args) {
      string verb = args.Length > 0 ? args[0] : "";
      try {
        switch (verb) {
          case "exec": return ExecVerb.Run(args);
          case "scp": return TransferVerbs.Scp(args);
          case "sftp": return TransferVerbs.Sftp(args);
          case "serve": return ServerVerbs.Serve(args);
          case "tcphost": return ServerVerbs.TcpHost(args);
          case "certs": return CertsVerb.Run(args);
          case "regex": return RegexVerb.Run(args);
          default:
            Console.Error.WriteLine("usage: AppConnections.Example VERB ARGS...\n"
              + "  exec [--stdin] [-o Name=Value]... HOST PORT USER PASSWORD COMMAND");
            return 2;
        }
      }
      catch (ScpException e) {
        Console.Error.WriteLine("error " + e.R() + ": " + e.m());
        return 1;
      }
    }
  }
}
