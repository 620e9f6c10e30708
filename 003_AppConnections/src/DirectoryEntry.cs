namespace App.Connections {
  /// <summary>
  /// One line of an SFTP directory listing: LongName the long (ls -l style) entry, FileName the file name,
  /// IsDirectory whether it is a directory, Size the size and FileTime the formatted modification time.
  /// </summary>
  internal sealed class DirectoryEntry {
    internal string LongName;
    internal string FileName;
    internal bool IsDirectory;
    internal long Size;
    internal string FileTime;

    internal DirectoryEntry(string longName, string fileName, bool isDir, long size, string time) {
      LongName = longName;
      FileName = fileName;
      IsDirectory = isDir;
      Size = size;
      FileTime = time;
    }
  }
}
