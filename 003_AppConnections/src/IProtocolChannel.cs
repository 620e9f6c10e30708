using System.Threading;

namespace App.Connections {
  /// <summary>The calling-mode controls of a connection.</summary>
  internal interface IProtocolChannel {
    /// <summary>Blocking mode: the event pump waits for data when set.</summary>
    void SetBlocking(bool blocking);
    /// <summary>When set, errors passed to ReportError(...) are thrown; otherwise only reported through OnError.</summary>
    void SetThrowErrors(bool throwErrors);
    /// <summary>The thread that last ran the event pump.</summary>
    Thread GetPumpThread();
    /// <summary>Restarts the timeout clock, adding seconds of grace.</summary>
    void RestartTimeout(int seconds);
  }
}
