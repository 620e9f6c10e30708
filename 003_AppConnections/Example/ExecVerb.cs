using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Connections.Example {
  /// <summary>
  /// exec [--stdin] [-o Name=Value]... HOST PORT USER PASSWORD COMMAND: runs COMMAND over SSH and
  /// prints its stdout, stderr and exit status; --stdin sends this program's input to the command. Options go to the component (for example
  /// SSHAcceptServerHostKeyFingerPrint=aa:bb:..., SSHAcceptAnyServerHostKey=true,
  /// SSHPrivateKeyFile=key.pem); keyboard-interactive prompts are answered with PASSWORD.
  /// </summary>
  internal sealed class ExecVerb : CommandEvents, IAuthEvents {
    private readonly string password;

    private ExecVerb(string password) { this.password = password; }

    internal static int Run(string[] args) {
      List<string> rest = Program.Split(args, out List<string> options);
      bool stdin = rest.Remove("--stdin");
      if (rest.Count != 5) {
        Console.Error.WriteLine("usage: exec [--stdin] [-o Name=Value]... HOST PORT USER PASSWORD COMMAND");
        return 2;
      }
      SessionCommand command = new SessionCommand(new ExecVerb(rest[3]), null);
      Program.Connect(command, options, rest[0], rest[1], rest[2], rest[3]);
      if (stdin) {
        MemoryStream input = new MemoryStream();
        Console.OpenStandardInput().CopyTo(input);
        command.WriteStdIn(input.ToArray());
      }
      command.Execute(rest[4]);
      Console.WriteLine("exit status: " + command.GetExitStatus());
      return 0;
    }

    public void FireStdout(byte[] data) { Console.Write("stdout: " + Encoding.UTF8.GetString(data)); }
    public void FireStderr(byte[] data) { Console.Write("stderr: " + Encoding.UTF8.GetString(data)); }
    public void FireError(int code, string description) { Console.Error.WriteLine("error " + code + ": " + description); }
    public void FireConnected(int code, string description) {}
    public void FireDisconnected(int code, string description) {}
    public void FireSSHStatus(string message) {}
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string algorithm, bool[] accept) {
      Console.Error.WriteLine("host key " + algorithm + " " + fingerprint + (accept[0] ? " accepted" : " not accepted"));
    }
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echo) {
      response[0] = password;
    }
  }
}
