namespace App.Connections {
  /// <summary>
  /// One line of an SFTP directory listing: v the long (ls -l style) entry, d the file name,
  /// O whether it is a directory, R the size and nc the formatted modification time.
  /// </summary>
  internal sealed class DirectoryEntry {
    internal string v;
    internal string d;
    internal bool O;
    internal long R;
    internal string nc;

    internal DirectoryEntry(string longName, string fileName, bool isDir, long size, string time) {
      v = longName;
      d = fileName;
      O = isDir;
      R = size;
      nc = time;
    }
  }
}
