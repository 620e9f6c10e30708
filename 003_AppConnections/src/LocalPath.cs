using System;
using System.IO;

namespace App.Connections {
  /// <summary>
  /// A file or folder on the local disk, by name. Times are milliseconds since 1970 (UTC);
  /// the bool answers are false when the disk refuses.
  /// </summary>
  internal sealed class LocalPath {
    private readonly string path;

    internal LocalPath(string path) { this.path = path; }

    internal static Stream Open(string path, FileMode mode, FileAccess access, FileShare share) {
      return new FileStream(path, mode, access, share);
    }

    /// <summary>The local path separator.</summary>
    internal static char GetSeparator() { return Path.DirectorySeparatorChar; }

    /// <summary>The full path.</summary>
    internal string GetFullPath() {
      try { return Path.GetFullPath(path); }
      catch (Exception e) { throw new IOException(e.Message, e); }
    }

    /// <summary>This path made full.</summary>
    internal LocalPath ToFullPath() { return new LocalPath(GetFullPath()); }

    /// <summary>The names in this folder, sorted; null when it is no folder.</summary>
    internal string[] GetNames() {
      if (!IsDirectory()) return null;
      try {
        string[] names = Directory.GetFileSystemEntries(path);
        for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
        Array.Sort(names, StringComparer.Ordinal);
        return names;
      } catch (Exception) { return null; }
    }

    /// <summary>True for an existing folder.</summary>
    internal bool IsDirectory() { return Directory.Exists(path); }

    /// <summary>True when a file or folder exists here.</summary>
    internal bool Exists() { return File.Exists(path) || Directory.Exists(path); }

    /// <summary>The file's length, 0 when there is none.</summary>
    internal long GetLength() { return File.Exists(path) ? new FileInfo(path).Length : 0L; }

    /// <summary>Creates the folder with any missing parents; true when it was created now.</summary>
    internal bool CreateDirectory() {
      if (Exists()) return false;
      try { Directory.CreateDirectory(path); return true; } catch (Exception) { return false; }
    }

    /// <summary>Deletes the file or empty folder.</summary>
    internal bool Delete() {
      try {
        if (Directory.Exists(path)) Directory.Delete(path);
        else if (File.Exists(path)) File.Delete(path);
        else return false;
        return true;
      } catch (Exception) { return false; }
    }

    /// <summary>Renames (moves) to target, which must not exist.</summary>
    internal bool MoveTo(LocalPath target) {
      try {
        if (target.Exists()) return false;
        if (Directory.Exists(path)) Directory.Move(path, target.path);
        else if (File.Exists(path)) File.Move(path, target.path);
        else return false;
        return true;
      } catch (Exception) { return false; }
    }

    private static long Millis(DateTime utc) { return (long)(utc - UnixTime.Epoch).TotalMilliseconds; }
    private static DateTime Utc(long millis) { return UnixTime.Epoch.AddMilliseconds(millis); }
    private FileSystemInfo Info() { return IsDirectory() ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path); }

    /// <summary>The last write time, 0 when nothing exists here.</summary>
    internal long GetLastWriteTime() { return Exists() ? Millis(Info().LastWriteTimeUtc) : 0L; }
    /// <summary>The last access time, 0 when nothing exists here.</summary>
    internal long GetLastAccessTime() { return Exists() ? Millis(Info().LastAccessTimeUtc) : 0L; }
    /// <summary>The creation time, 0 when nothing exists here.</summary>
    internal long GetCreationTime() { return Exists() ? Millis(Info().CreationTimeUtc) : 0L; }

    internal void SetLastWriteTime(long millis) { Info().LastWriteTimeUtc = Utc(millis); }
    internal void SetLastAccessTime(long millis) { Info().LastAccessTimeUtc = Utc(millis); }
    internal void SetCreationTime(long millis) { Info().CreationTimeUtc = Utc(millis); }
  }
}
