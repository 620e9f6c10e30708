namespace App.Connections {
  /// <summary>
  /// Event sink of SftpClient. Direction 0 is an upload, 1 a download; setting cancel[0] in
  /// FireTransfer ends that transfer.
  /// </summary>
  internal interface SftpEventListener {
    void FireConnected(int statusCode, string description);
    void FireConnectionStatus(string connectionEvent, int statusCode, string description);
    void FireDisconnected(int statusCode, string description);
    void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime);
    void FireStartTransfer(int direction, string localPath, string remotePath);
    void FireTransfer(int direction, string localPath, string remotePath, long bytesTransferred, int percentDone, byte[] data, bool[] cancel);
    void FireEndTransfer(int direction, string localPath, string remotePath);
    void FireError(int errorCode, string description, string localPath, string remotePath);
  }
}
