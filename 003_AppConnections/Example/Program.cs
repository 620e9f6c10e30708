using System;
using System.Collections.Generic;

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
        Console.Error.WriteLine("error " + e.GetCode() + ": " + e.GetMessage());
        return 1;
      }
    }

    /// <summary>The arguments after the verb, without the "-o Name=Value" options, which go to options.</summary>
    internal static List<string> Split(string[] args, out List<string> options) {
      List<string> rest = new List<string>();
      options = new List<string>();
      for (int i = 1; i < args.Length; i++) {
        if (args[i] == "-o" && i + 1 < args.Length) options.Add(args[++i]);
        else rest.Add(args[i]);
      }
      return rest;
    }

    /// <summary>Hands the options to the component, then connects to HOST PORT as USER with PASSWORD.</summary>
    internal static void Connect(SshClient client, List<string> options, string host, string port, string user, string password) {
      foreach (string option in options) client.HandleOption(new OptionReader(option));
      client.SetUsername(user);
      client.SetPassword(password);
      client.Connect(host, int.Parse(port));
    }
  }
}
