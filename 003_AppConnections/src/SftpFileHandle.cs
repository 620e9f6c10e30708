using System;
using System.IO;

namespace App.Connections {
  /// <summary>
  /// A file or directory opened by a client of the SFTP server. GetPath() is the path the client
  /// sees, GetHostPath() the local file behind it. A handle with no local file (IsVirtual()) only carries its
  /// id and, for directories, the names given to SetNames().
  /// </summary>
  internal sealed class SftpFileHandle {
    private readonly string path;
    private readonly bool directory;
    private string hostPath = "";
    private string id = "";
    private bool virtualHandle = false;
    private FileStream file = null;
    private bool readable = false, writable = false, append = false;
    private string[] names = new string[0];
    private int next = 0;
    private FileAttributes pending = null;

    internal SftpFileHandle(string path, bool isDirectory) {
      this.path = path;
      directory = isDirectory;
    }

    internal string GetPath() { return path; }
    internal string GetHostPath() { return hostPath; }
    internal void SetHostPath(string value) { hostPath = value; }
    internal string GetId() { return id; }
    internal void SetId(string value) { id = value; }
    internal bool IsDirectory() { return directory; }
    internal bool IsVirtual() { return virtualHandle; }
    internal void SetVirtual() { virtualHandle = true; }
    internal bool CanRead() { return readable; }
    internal bool CanWrite() { return writable; }
    internal FileAttributes GetPendingAttributes() { return pending; }
    internal void SetPendingAttributes(FileAttributes value) { pending = value; }

    /// <summary>
    /// True when attributes can be set at once; on an open file they wait for the close.
    /// </summary>
    internal bool CanSetAttributesNow() { return directory || file == null; }

    /// <summary>
    /// Sets the names a directory handle lists.
    /// </summary>
    internal void SetNames(string[] value) {
      names = value ?? new string[0];
      next = 0;
    }

    /// <summary>
    /// Opens the local file or reads the local directory. Returns an SFTP status code: 0 ok,
    /// 2 no such file, 3 permission denied, 4 failure, 11 file exists (version 4 and later).
    /// Version 5 and later send an access mask and a disposition in flags; earlier versions
    /// send 1 read, 2 write, 4 append, 8 create, 16 truncate, 32 exclusive.
    /// </summary>
    internal int Open(int access, int flags, FileAttributes attributes, int version) {
      try {
        if (directory) {
          if (!Directory.Exists(hostPath)) return 2;
          string[] entries = Directory.GetFileSystemEntries(hostPath);
          for (int k = 0; k < entries.Length; k++) entries[k] = Path.GetFileName(entries[k]);
          SetNames(entries);
          return 0;
        }
        FileMode mode;
        if (version >= 5) {
          readable = (access & 1) != 0;
          writable = (access & 6) != 0;
          append = (flags & 24) != 0;
          FileMode[] dispositions = { FileMode.CreateNew, FileMode.Create, FileMode.Open, FileMode.OpenOrCreate, FileMode.Truncate };
          mode = dispositions[Math.Min(flags & 7, 4)];
        } else {
          readable = (flags & 1) != 0;
          writable = (flags & 2) != 0;
          append = (flags & 4) != 0;
          bool create = (flags & 8) != 0, truncate = (flags & 16) != 0;
          mode = create ? ((flags & 32) != 0 ? FileMode.CreateNew : truncate ? FileMode.Create : FileMode.OpenOrCreate)
                        : (truncate ? FileMode.Truncate : FileMode.Open);
        }
        if (mode != FileMode.Open) writable = true;
        if (mode == FileMode.CreateNew && File.Exists(hostPath)) return version >= 4 ? 11 : 4;
        FileAccess rights = readable && writable ? FileAccess.ReadWrite : writable ? FileAccess.Write : FileAccess.Read;
        readable = rights != FileAccess.Write;
        file = new FileStream(hostPath, mode, rights, FileShare.ReadWrite);
        return 0;
      } catch (FileNotFoundException) {
        return 2;
      } catch (DirectoryNotFoundException) {
        return 2;
      } catch (UnauthorizedAccessException) {
        return 3;
      } catch (IOException) {
        return 4;
      }
    }

    /// <summary>
    /// Puts the next directory name in name[0]; false when all were given.
    /// </summary>
    internal bool ReadNextName(string[] name, FileAttributes attributes, bool followLinks) {
      if (next >= names.Length) return false;
      name[0] = names[next++];
      return true;
    }

    /// <summary>
    /// Reads up to buffer.Length bytes at offset; 0 at the end of the file.
    /// </summary>
    internal int Read(byte[] buffer, long offset) {
      file.Seek(offset, SeekOrigin.Begin);
      int total = 0, read;
      while (total < buffer.Length && (read = file.Read(buffer, total, buffer.Length - total)) > 0) total += read;
      return total;
    }

    /// <summary>
    /// Writes at offset, or at the end for a file opened to append.
    /// </summary>
    internal void Write(byte[] data, long offset) {
      if (append) file.Seek(0, SeekOrigin.End);
      else file.Seek(offset, SeekOrigin.Begin);
      file.Write(data, 0, data.Length);
    }

    internal void Close() {
      if (file != null) {
        file.Close();
        file = null;
      }
    }
  }
}
