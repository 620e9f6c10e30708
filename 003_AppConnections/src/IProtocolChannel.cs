using System.Threading;

namespace App.Connections {
  /// <summary>The calling-mode controls of a connection.</summary>
  internal interface IProtocolChannel {
    /// <summary>Blocking mode: the event pump waits for data when set.</summary>
    void Y(bool blocking);
    /// <summary>When set, errors passed to l(...) are thrown; otherwise only reported through OnError.</summary>
    void v(bool throwErrors);
    /// <summary>The thread that last ran the event pump.</summary>
    Thread k();
    /// <summary>Restarts the timeout clock, adding seconds of grace.</summary>
    void p(int seconds);
  }
}
