using System.Collections;
using System.Threading;

namespace App.Connections {
  /// <summary>Lock signalling and table helpers shared by the sessions.</summary>
  internal static class SessionLock {
    /// <summary>Wakes every thread waiting on lockObject (taking the lock if the caller does not hold it).</summary>
    internal static void PulseAll(object lockObject) { lock (lockObject) Monitor.PulseAll(lockObject); }

    /// <summary>Releases lockObject and waits up to milliseconds for a pulse (0 only lets others run); false on timeout.</summary>
    internal static bool Wait(object lockObject, int milliseconds) { lock (lockObject) return Monitor.Wait(lockObject, milliseconds); }

    /// <summary>The calling thread.</summary>
    internal static Thread GetCurrentThread() { return Thread.CurrentThread; }

    /// <summary>Stores value under key, replacing an earlier one.</summary>
    internal static void Set(Hashtable table, object key, object value) { table[key] = value; }

    /// <summary>The value under key, or null.</summary>
    internal static object Get(Hashtable table, object key) { return table[key]; }

    /// <summary>The keys as a snapshot, so the table may change while they are walked.</summary>
    internal static IEnumerator GetKeySnapshot(Hashtable table) { return new ArrayList(table.Keys).GetEnumerator(); }
  }
}
