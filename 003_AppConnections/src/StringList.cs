using System.Collections;

namespace App.Connections {
  /// <summary>A growable list of objects (strings, packets, request ids, transfers).</summary>
  internal class StringList : ArrayList {
    /// <summary>Appends item.</summary>
    public void Append(object item) { Add(item); }
    /// <summary>The number of items.</summary>
    public int GetCount() { return Count; }
    /// <summary>The item at index.</summary>
    public object GetItem(int index) { return this[index]; }
    /// <summary>The item at index.</summary>
    public object GetItemAt(int index) { return this[index]; }
    /// <summary>Removes the item at index.</summary>
    public void RemoveItemAt(int index) { RemoveAt(index); }
  }

  /// <summary>A growable list of objects (the server's keyboard-interactive prompts).</summary>
  internal class ObjectList : StringList {}
}
