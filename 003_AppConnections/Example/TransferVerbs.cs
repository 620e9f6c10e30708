/*
 * Command-line verbs that copy and manage remote files over SCP and SFTP. Each verb splits its
 * arguments into -o options and positional values through Program.Split, checks the count, and
 * builds a client whose event listener is a fresh TransferVerbs. It then connects through
 * Program.Connect, sets the local and remote names, runs one operation and disconnects. The class
 * is the listener for both clients and prints transfer progress, directory entries and errors to
 * the console as the client raises them. Exit code 2 means a usage error; 0 comes back once the
 * operation and the disconnect are done.
 */
using System;
using System.Collections.Generic;

namespace App.Connections.Example {
  /// <summary>
  /// scp put|get [-o Name=Value]... HOST PORT USER PASSWORD LOCAL REMOTE: copies a file with SCP
  /// (a wildcard REMOTE fetches every matching file into the folder LOCAL).
  /// sftp ls|put|get|mv|rm|mkdir|rmdir|chmod [-o Name=Value]... HOST PORT USER PASSWORD ARGS...: ls [DIR [MASK]],
  /// put LOCAL REMOTE [STARTBYTE] (resumes at STARTBYTE), get REMOTE LOCAL, mv OLD NEW, rm FILE,
  /// mkdir DIR, rmdir DIR, chmod OCTALMODE FILE; after each the remote file's attributes are read and
  /// printed. Options go to the component, as for exec (SSHAcceptAnyServerHostKey=true,
  /// TransferMode=1, ...). Transfer events are printed as they come.
  /// </summary>
  internal sealed class TransferVerbs : TransferEvents, SftpEventListener {
    /// <summary>
    /// The positional values after the verb are HOST PORT USER PASSWORD LOCAL REMOTE, so exactly
    /// seven entries are accepted, with rest[0] being put or get.
    /// </summary>
    internal static int Scp(string[] args) {
      List<string> rest = Program.Split(args, out List<string> options);
      if (rest.Count != 7 || (rest[0] != "put" && rest[0] != "get")) {
        Console.Error.WriteLine("usage: scp put|get [-o Name=Value]... HOST PORT USER PASSWORD LOCAL REMOTE");
        return 2;
      }
      ScpClient scp = new ScpClient(new TransferVerbs(), null);
      Program.Connect(scp, options, rest[1], rest[2], rest[3], rest[4]);
      scp.SetLocalFile(rest[5]);
      scp.SetRemoteFile(rest[6]);
      // Overwrite is always on, so an existing target file is replaced.
      scp.SetOverwrite(true);
      if (rest[0] == "put") scp.Upload();
      else scp.Download();
      scp.Disconnect();
      return 0;
    }

    internal static int Sftp(string[] args) {
      List<string> rest = Program.Split(args, out List<string> options);
      string verb = rest.Count > 0 ? rest[0] : "";
      // min and max bound the verb's own arguments: ls takes 0 to 2, put 2 to 3, get, mv and chmod
      // exactly 2, and the rest exactly 1.
      int min = verb == "ls" ? 0 : verb == "put" || verb == "get" || verb == "mv" || verb == "chmod" ? 2 : 1;
      // extra counts what follows the verb and the four connection values. For "sftp put h 22 u p
      // a.txt b.txt 100", rest has 8 entries and extra is 3, which selects a resumed upload. Fewer
      // than five entries give a negative extra that fails the min check, so rest[1] to rest[4]
      // exist once past the check.
      int max = verb == "ls" ? 2 : verb == "put" ? 3 : min, extra = rest.Count - 5;
      if (Array.IndexOf(new[] { "ls", "put", "get", "mv", "rm", "mkdir", "rmdir", "chmod" }, verb) < 0 || extra < min || extra > max) {
        Console.Error.WriteLine("usage: sftp ls [DIR [MASK]] | put LOCAL REMOTE [STARTBYTE] | get REMOTE LOCAL | mv OLD NEW | rm FILE"
          + " | mkdir DIR | rmdir DIR | chmod OCTALMODE FILE, each as: sftp VERB [-o Name=Value]... HOST PORT USER PASSWORD ARGS...");
        return 2;
      }
      SftpClient sftp = new SftpClient(new TransferVerbs(), null);
      Program.Connect(sftp, options, rest[1], rest[2], rest[3], rest[4]);
      // Missing arguments become empty strings; shown stays null unless the verb leaves a remote
      // path whose attributes are printed afterwards.
      string firstArg = extra > 0 ? rest[5] : "", secondArg = extra > 1 ? rest[6] : "", shown = null;
      switch (verb) {
        case "ls":
          // With no DIR the listing runs in the current remote directory; the MASK, or an empty
          // string, is set as the remote file before listing.
          if (firstArg.Length > 0) sftp.ChangeDirectory(firstArg);
          sftp.SetRemoteFile(secondArg);
          Console.WriteLine("directory " + sftp.GetRemotePath());
          sftp.ListRemoteDirectory();
          break;
        case "put":
          sftp.SetLocalFile(firstArg);
          sftp.SetRemoteFile(secondArg);
          sftp.SetOverwrite(true);
          shown = secondArg;
          // A STARTBYTE makes the upload resume from that offset instead of starting over;
          // long.Parse throws on a value that is not a number.
          if (extra > 2) {
            sftp.SetStartOffset(long.Parse(rest[7]));
            sftp.ResumeUpload();
          }
          else sftp.Upload();
          break;
        case "get":
          sftp.SetRemoteFile(firstArg);
          sftp.SetLocalFile(secondArg);
          sftp.SetOverwrite(true);
          sftp.Download();
          shown = firstArg;
          break;
        case "mv":
          sftp.SetRemoteFile(firstArg);
          sftp.RenameFile(secondArg);
          shown = secondArg;
          break;
        case "rm": sftp.DeleteFile(firstArg); break;
        case "mkdir": sftp.MakeDirectory(firstArg); shown = firstArg; break;
        case "chmod":
          FileAttributes mode = new FileAttributes();
          // Flag 4 alone marks permissions as the only attribute to send, so size, owner and times
          // are left out of the update.
          mode.SetFlags(4);
          // The mode is parsed as octal: "755" becomes 493, the bits rwxr-xr-x.
          mode.SetPermissions(Convert.ToInt32(firstArg, 8));
          sftp.SetRemoteFile(secondArg);
          sftp.SetAttributes(mode);
          sftp.UpdateFileAttributes();
          shown = secondArg;
          break;
        case "rmdir": sftp.RemoveDirectory(firstArg); break;
      }
      // rm and rmdir leave shown null because the path no longer exists; the other verbs read the
      // target's attributes back, printing for example "remote -rwxr-xr-x 1024 bytes".
      if (shown != null) {
        sftp.SetRemoteFile(shown);
        FileAttributes attributes = sftp.GetAttributes();
        Console.WriteLine("remote " + attributes.GetPermissionText() + " " + attributes.GetSize() + " bytes");
      }
      sftp.Disconnect();
      return 0;
    }

    /// <summary>
    /// Connection events print nothing.
    /// </summary>
    public void FireConnected(int code, string description) {}
    public void FireConnectionStatus(string connectionEvent, int code, string description) {}
    public void FireDisconnected(int code, string description) {}
    /// <summary>
    /// The handlers taking remoteName and remoteDir and those taking one remote string have
    /// different signatures and serve the two implemented listener interfaces; both print direction
    /// 0 as upload.
    /// </summary>
    public void FireStartTransfer(int direction, string local, string remoteName, string remoteDir, string[] mode) {
      Console.WriteLine((direction == 0 ? "upload " : "download ") + local + " <-> " + remoteDir + " " + remoteName + " mode " + mode[0]);
    }
    public void FireTransfer(int direction, string local, string remoteName, string remoteDir, long bytes, int percent, byte[] data) {
      Console.WriteLine("  " + bytes + " bytes (" + percent + "%)");
    }
    public void FireEndTransfer(int direction, string local, string remoteName, string remoteDir) {
      Console.WriteLine("done " + local);
    }
    public void FireError(int code, string description, string local, string remoteName, string remoteDir) {
      Console.Error.WriteLine("error " + code + ": " + description);
    }
    /// <summary>
    /// Entries print one per line, with the size right-aligned in nine columns.
    /// </summary>
    public void FireDirList(string entry, string name, bool isDir, long size, string time) {
      Console.WriteLine((isDir ? "dir  " : "file ") + size.ToString().PadLeft(9) + "  " + time + "  " + name);
    }
    public void FireStartTransfer(int direction, string local, string remote) {
      Console.WriteLine((direction == 0 ? "upload " : "download ") + local + " <-> " + remote);
    }
    public void FireTransfer(int direction, string local, string remote, long bytes, int percent, byte[] data, bool[] cancel) {
      Console.WriteLine("  " + bytes + " bytes (" + percent + "%)");
    }
    public void FireEndTransfer(int direction, string local, string remote) {
      Console.WriteLine("done " + remote);
    }
    public void FireError(int code, string description, string local, string remote) {
      Console.Error.WriteLine("error " + code + ": " + description);
    }
  }
}
