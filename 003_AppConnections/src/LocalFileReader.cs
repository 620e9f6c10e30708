using System;
using System.IO;

namespace App.Connections {
sealed class LocalFileReader: TransferStream
{
   internal LocalFileReader(string path) : this(path, 0L) {}
   /// <summary>
   /// Reading starts at byte start; others may read the file meanwhile.
   /// </summary>
   internal LocalFileReader(string path, long start)
   {
      try {
         stream = LocalPath.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
         if (start > 0) stream.Seek(start, SeekOrigin.Begin);
      }
      catch(Exception e) {throw new IOException(e.Message, e);}
   }
}
}
