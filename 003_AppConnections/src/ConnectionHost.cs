/*
 * Accepts TCP sockets on a background thread and serves each one on its own background thread.
 * Serve builds a connection object through the overridable CreateConnection, stores it in the
 * shared synchronized table under a numeric text id, and then RunConnection pumps its events until
 * it disconnects. Connections call back into the Report methods, which forward to the event sink
 * when one was given. Stop clears the listener field first so the accept loop ends, then closes
 * each connection.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace App.Connections {
  /// <summary>
  /// A TCP host: listens on an address and port, accepts each socket and gives it one connection
  /// object with its own id (here a ClientConnection), and passes what the connections report to
  /// the event sink the program handed in.
  /// </summary>
  internal class ConnectionHost {
    protected internal HostEvents events;
    private TcpListener listener = null;
    private Thread acceptThread = null;
    /// <summary>
    /// Raised with Interlocked.Increment, so ids run "1", "2", "3" and so on across all accepting,
    /// and no id is given twice.
    /// </summary>
    private int lastId = 0;
    protected internal Hashtable connections = Hashtable.Synchronized(new Hashtable());
    private string localHost = "0.0.0.0";

    public ConnectionHost(HostEvents events) {
      this.events = events;
    }

    public string GetLocalHost() { return localHost; }

    /// <summary>Starts listening; port 0 takes a free port. Returns the port.</summary>
    public int Listen(string address, int port) {
      // A second Listen before Stop throws with code 120.
      if (listener != null) throw new ScpException(120, "The host is already listening.");
      localHost = (address == null || address.Length == 0) ? "0.0.0.0" : address;
      listener = new TcpListener(IPAddress.Parse(localHost), port);
      listener.Start();
      acceptThread = new Thread(AcceptLoop);
      acceptThread.IsBackground = true;
      acceptThread.Start();
      // The port is read from the bound endpoint after Start, so with port 0 the caller learns the
      // port the system picked.
      return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Stops listening and closes every connection.</summary>
    public void Stop() {
      TcpListener oldListener = listener;
      // Clearing the field first makes the accept loop's comparison fail, and stopping the old
      // listener makes a pending AcceptSocket throw, which breaks the loop.
      listener = null;
      if (oldListener != null) oldListener.Stop();
      // A snapshot of the ids is used because closing a connection removes it from the table.
      foreach (string id in GetConnectionIds()) CloseConnection(id);
    }

    public string[] GetConnectionIds() {
      // Copying the keys under SyncRoot keeps other threads from changing the table while it is
      // read.
      lock (connections.SyncRoot) {
        string[] ids = new string[connections.Count];
        connections.Keys.CopyTo(ids, 0);
        return ids;
      }
    }

    public object GetConnection(string connectionId) {
      return connections[connectionId];
    }

    private void AcceptLoop() {
      TcpListener activeListener = listener;
      while (activeListener != null && listener == activeListener) {
        Socket socket;
        try { socket = activeListener.AcceptSocket(); }
        catch (Exception) { break; }
        // socket and id are declared inside the loop, so each thread's lambda captures its own
        // pair.
        string id = "" + Interlocked.Increment(ref lastId);
        Thread thread = new Thread(() => Serve(socket, id));
        thread.IsBackground = true;
        thread.Start();
      }
    }

    private void Serve(Socket socket, string id) {
      object connection = null;
      try {
        connection = CreateConnection(socket, id);
        connections[id] = connection;
        RunConnection(connection, id);
      }
      catch (Exception e) {
        // A failure while creating or running a connection is reported with code -1, and the
        // socket is closed here because no pump will close it.
        ReportError(id, -1, ScpException.GetErrorText(e));
        connections.Remove(id);
        try { socket.Close(); } catch (Exception) {}
      }
    }

    /// <summary>One connection object per accepted socket.</summary>
    protected internal virtual object CreateConnection(Socket socket, string id) {
      return new ClientConnection(this, socket, null, id);
    }

    /// <summary>Reports the connection and runs its event pump on the accepting thread until it closes.</summary>
    protected internal virtual void RunConnection(object connection, string id) {
      ReportConnected(id, 0, "Connected.");
      Pump((ChannelBase)connection, id);
    }

    protected internal void Pump(ChannelBase connection, string id) {
      try {
        while (connection.IsConnected()) connection.DoEvents();
      }
      catch (Exception e) {
        // Other exceptions are wrapped so that a code and a message are always available.
        ScpException error = e as ScpException ?? new ScpException(e);
        if (connection is PacketTypeHelper) ((PacketTypeHelper)connection).NotifyError(error.GetCode(), error.GetMessage());
        else ReportError(id, error.GetCode(), error.GetMessage());
        connection.Close();
      }
      // Reached after a normal end as well as after an error, so the id leaves the table either
      // way.
      connections.Remove(id);
    }

    /// <summary>Closes one connection; the close is reported as its disconnection.</summary>
    public void CloseConnection(string connectionId) {
      ChannelBase connection = GetConnection(connectionId) as ChannelBase;
      if (connection != null) connection.Close();
    }

    // Called by the connections.
    internal void ReportDisconnected(object connectionId, int statusCode, string description) {
      connections.Remove((string)connectionId);
      if (events != null) events.FireDisconnected((string)connectionId, statusCode, description);
    }
    internal void CloseConnection(object connectionId) {
      CloseConnection((string)connectionId);
    }
    internal void ReportDataIn(string connectionId, byte[] data, bool eol) {
      if (events != null) events.FireDataIn(connectionId, data, eol);
    }
    internal void ReportError(string connectionId, int errorCode, string description) {
      if (events != null) events.FireError(connectionId, errorCode, description);
    }
    internal void ReportConnected(string connectionId, int statusCode, string description) {
      if (events != null) events.FireConnected(connectionId, statusCode, description);
    }
  }
}
