/*
 * Opens a local file for writing as a transfer stream, and wraps any failure to open it in an
 * IOException that keeps the original as its inner exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace App.Connections {
sealed class LocalFileWriter: TransferStream
{
   internal LocalFileWriter(string path) : this(path, false) {}
   internal LocalFileWriter(string path, bool append) : this(path, append, FileShare.None) {}
   internal LocalFileWriter(string path, bool append, FileShare share)
   {
      // Append writes after the existing content, while Create truncates any existing file or
      // makes a new one; share defaults to None through the shorter constructors.
      try { stream = LocalPath.Open(path, append? FileMode.Append:FileMode.Create, FileAccess.Write, share); }
      catch(Exception e) {throw new IOException(e.Message, e);}
   }
}
}
