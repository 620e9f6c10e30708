using System.Collections;

namespace App.Connections {
  /// <summary>A growable list of objects (strings, packets, request ids, transfers).</summary>
  internal class StringList : ArrayList {
    /// <summary>Appends item.</summary>
    public void L(object item) { Add(item); }
    /// <summary>The number of items.</summary>
    public int R() { return Count; }
    /// <summary>The item at index.</summary>
    public object t(int index) { return this[index]; }
    /// <summary>The item at index.</summary>
    public object Y(int index) { return this[index]; }
    /// <summary>Removes the item at index.</summary>
    public void H(int index) { RemoveAt(index); }
  }

  /// <summary>A growable list of objects (the server's keyboard-interactive prompts).</summary>
  internal class ObjectList : StringList {}
}
