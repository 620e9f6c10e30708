namespace App.Connections {
  /// <summary>
  /// The part of the base the file transfer clients build on.
  /// </summary>
  internal partial class PacketTypeHelper {
    /// <summary>
    /// Whether a stream the caller hands in for a transfer is closed when the transfer ends.
    /// </summary>
    protected internal bool CloseCallerStreams = true;

    /// <summary>
    /// The caller's cancel; a transfer client turns it into an interrupt of its running action.
    /// </summary>
    public virtual void CancelAction() {
      Abort();
    }

    internal virtual void Abort() {
      AbortAndWait();
    }

    /// <summary>
    /// Interrupts the running action and waits until it has ended; the plain session has none.
    /// </summary>
    internal virtual void AbortAndWait() {
    }

    /// <summary>
    /// Handles the input already arrived, so replies do not pile up during a long send; rounds
    /// above 0 also wait that many pump rounds for more.
    /// </summary>
    public void ProcessPendingInput(int rounds) {
      ProcessPendingInput();
      for (int i = 0; i < rounds; i++) DoEvents();
    }
  }
}
