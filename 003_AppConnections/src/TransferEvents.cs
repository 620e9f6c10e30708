/*
 * Lists the notifications a copy client raises to its listener: connection up, status changes and
 * teardown, then for each file a start, progress reports and an end, with errors carrying the same
 * path triple to identify the file.
 */
namespace App.Connections {
  /// <summary>
  /// Event sink of ScpClient. Direction 0 is an upload, 1 a download.
  /// </summary>
  internal interface TransferEvents {
    void FireConnected(int statusCode, string description);
    void FireConnectionStatus(string connectionEvent, int statusCode, string description);
    void FireDisconnected(int statusCode, string description);
    void FireStartTransfer(int direction, string localPath, string remoteName, string remoteDir, string[] mode);
    void FireTransfer(int direction, string localPath, string remoteName, string remoteDir, long bytesTransferred, int percentDone, byte[] data);
    void FireEndTransfer(int direction, string localPath, string remoteName, string remoteDir);
    void FireError(int errorCode, string description, string localPath, string remoteName, string remoteDir);
  }
}
