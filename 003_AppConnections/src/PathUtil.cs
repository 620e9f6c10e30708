using System;
using System.Collections.Generic;
using System.IO;

namespace App.Connections {
  /// <summary>
  /// The SFTP server's paths: remote paths use '/', and map onto a local root folder.
  /// </summary>
  internal static class PathUtil {
    /// <summary>True for a path that starts at the root ("/...").</summary>
    internal static bool IsAbsolute(string path) { return path != null && path.StartsWith("/"); }

    /// <summary>
    /// path taken from basePath: an absolute path stays, a relative one is appended with one '/'
    /// between; normalize resolves "." and ".." (see Normalize).
    /// </summary>
    internal static string Combine(string basePath, string path, bool normalize) {
      if (path == null) path = "";
      string result = IsAbsolute(path) || basePath == null || basePath.Length == 0 ? path
        : path.Length == 0 ? basePath : basePath.TrimEnd('/') + "/" + path;
      return normalize ? Normalize(result) : result;
    }

    /// <summary>
    /// The path without empty, "." and ".." parts: "/a/./b/../c/" gives "/a/c"; ".." at the root
    /// stays at the root; a relative path keeps its leading "..".
    /// </summary>
    internal static string Normalize(string path) {
      bool absolute = IsAbsolute(path);
      List<string> parts = new List<string>();
      foreach (string part in path.Split('/')) {
        if (part.Length == 0 || part == ".") continue;
        if (part == "..") {
          if (parts.Count > 0 && parts[parts.Count - 1] != "..") parts.RemoveAt(parts.Count - 1);
          else if (!absolute) parts.Add(part);
        } else parts.Add(part);
      }
      string joined = string.Join("/", parts.ToArray());
      return absolute ? "/" + joined : joined.Length > 0 ? joined : ".";
    }

    /// <summary>True when path (resolved) lies outside root, so it must not be served.</summary>
    internal static bool IsOutsideRoot(string path, string root) {
      string full = Normalize(path), top = Normalize(root);
      if (top == "/") return !IsAbsolute(full);
      return !(full == top || full.StartsWith(top + "/"));
    }

    /// <summary>The local file of a remote path under the local root folder.</summary>
    internal static string GetLocalPath(string localRoot, string path) {
      string relative = Normalize(path).TrimStart('/');
      if (relative == ".." || relative.StartsWith("../")) throw new ScpException(2003, "Path is outside the root: " + path);
      return Path.Combine(localRoot, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>The path with each compose path applied in turn (SFTP realpath): absolute ones replace it.</summary>
    internal static string CombineAll(string path, string[] composePaths) {
      if (composePaths != null) foreach (string part in composePaths) path = Combine(path, part, false);
      return path;
    }

    /// <summary>
    /// Fills attributes from the local file: size, type, permissions and times. False when it does
    /// not exist; a symbolic link is described itself unless follow is set.
    /// </summary>
    internal static bool ReadAttributes(string hostPath, FileAttributes attributes, int version, bool follow) {
      try {
        FileSystemInfo info = Directory.Exists(hostPath) ? (FileSystemInfo)new DirectoryInfo(hostPath) : new FileInfo(hostPath);
        if (!info.Exists) return false;
        bool link = !follow && (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0;
        bool folder = info is DirectoryInfo;
        bool readOnly = (info.Attributes & System.IO.FileAttributes.ReadOnly) != 0;
        attributes.SetFlags(1 | 4);
        attributes.size = folder ? 0L : ((FileInfo)info).Length;
        attributes.SetFileType(link ? 3 : folder ? 2 : 1);
        attributes.SetPermissions(link ? 0xA1FF : folder ? 0x41ED : readOnly ? 0x8124 : 0x81A4);
        LocalPath local = new LocalPath(hostPath);
        attributes.SetModifyTimeMillis(local.GetLastWriteTime());
        attributes.SetAccessTimeMillis(local.GetLastAccessTime());
        if (version > 3) attributes.SetCreateTimeMillis(local.GetCreationTime());
        return true;
      } catch (Exception e) {
        throw new ScpException(e, 2003, "Cannot read attributes of \"" + hostPath + "\": " + ScpException.GetErrorText(e));
      }
    }

    /// <summary>
    /// Applies the attributes whose flags are set to the local file: size (cuts or extends a file),
    /// permissions (read-only when the owner may not write) and times.
    /// </summary>
    internal static void WriteAttributes(string hostPath, FileAttributes attributes) {
      LocalPath local = new LocalPath(hostPath);
      if (!local.Exists()) throw new ScpException(2003, "No such file: " + hostPath);
      bool file = File.Exists(hostPath);
      if ((attributes.flags & 1) != 0 && file) {
        using (FileStream stream = new FileStream(hostPath, FileMode.Open, FileAccess.Write)) stream.SetLength(attributes.size);
      }
      if ((attributes.flags & 4) != 0 && file) {
        System.IO.FileAttributes current = File.GetAttributes(hostPath);
        File.SetAttributes(hostPath, (attributes.GetPermissions() & 0x80) != 0 ? current & ~System.IO.FileAttributes.ReadOnly
          : current | System.IO.FileAttributes.ReadOnly);
      }
      if ((attributes.flags & 32) != 0) local.SetLastWriteTime(attributes.modifyTime * 1000L);
      if ((attributes.flags & 8) != 0) local.SetLastAccessTime(attributes.accessTime * 1000L);
      if ((attributes.flags & 16) != 0) local.SetCreationTime(attributes.createTime * 1000L);
    }
  }
}
