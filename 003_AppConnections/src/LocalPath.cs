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
    internal static char R() { return Path.DirectorySeparatorChar; }

    /// <summary>The full path.</summary>
    internal string A() {
      try { return Path.GetFullPath(path); }
      catch (Exception e) { throw new IOException(e.Message, e); }
    }

    /// <summary>This path made full.</summary>
    internal LocalPath H() { return new LocalPath(A()); }

    /// <summary>The names in this folder, sorted; null when it is no folder.</summary>
    internal string[] W() {
      if (!c()) return null;
      try {
        string[] names = Directory.GetFileSystemEntries(path);
        for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
        Array.Sort(names, StringComparer.Ordinal);
        return names;
      } catch (Exception) { return null; }
    }

    /// <summary>True for an existing folder.</summary>
    internal bool c() { return Directory.Exists(path); }

    /// <summary>True when a file or folder exists here.</summary>
    internal bool L() { return File.Exists(path) || Directory.Exists(path); }

    /// <summary>The file's length, 0 when there is none.</summary>
    internal long p() { return File.Exists(path) ? new FileInfo(path).Length : 0L; }

    /// <summary>Creates the folder with any missing parents; true when it was created now.</summary>
    internal bool e() {
      if (L()) return false;
      try { Directory.CreateDirectory(path); return true; } catch (Exception) { return false; }
    }

    /// <summary>Deletes the file or empty folder.</summary>
    internal bool J() {
      try {
        if (Directory.Exists(path)) Directory.Delete(path);
        else if (File.Exists(path)) File.Delete(path);
        else return false;
        return true;
      } catch (Exception) { return false; }
    }

    /// <summary>Renames (moves) to target, which must not exist.</summary>
    internal bool s(LocalPath target) {
      try {
        if (target.L()) return false;
        if (Directory.Exists(path)) Directory.Move(path, target.path);
        else if (File.Exists(path)) File.Move(path, target.path);
        else return false;
        return true;
      } catch (Exception) { return false; }
    }

    private static long Millis(DateTime utc) { return (long)(utc - UnixTime.Epoch).TotalMilliseconds; }
    private static DateTime Utc(long millis) { return UnixTime.Epoch.AddMilliseconds(millis); }
    private FileSystemInfo Info() { return c() ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path); }

    /// <summary>The last write time, 0 when nothing exists here.</summary>
    internal long B() { return L() ? Millis(Info().LastWriteTimeUtc) : 0L; }
    /// <summary>The last access time, 0 when nothing exists here.</summary>
    internal long Y() { return L() ? Millis(Info().LastAccessTimeUtc) : 0L; }
    /// <summary>The creation time, 0 when nothing exists here.</summary>
    internal long t() { return L() ? Millis(Info().CreationTimeUtc) : 0L; }

    internal void O(long millis) { Info().LastWriteTimeUtc = Utc(millis); }
    internal void b(long millis) { Info().LastAccessTimeUtc = Utc(millis); }
    internal void j(long millis) { Info().CreationTimeUtc = Utc(millis); }
  }
}
