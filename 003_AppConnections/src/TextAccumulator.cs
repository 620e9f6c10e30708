using System.Text;

namespace App.Connections {
  /// <summary>A text builder.</summary>
  internal sealed class TextAccumulator {
    private readonly StringBuilder text = new StringBuilder();

    /// <summary>Appends value; returns this, so calls chain.</summary>
    public TextAccumulator W(string value) { text.Append(value); return this; }
    public TextAccumulator W(char value) { text.Append(value); return this; }
    /// <summary>Appends the number in decimal.</summary>
    public TextAccumulator W(long value) { text.Append(value); return this; }
    /// <summary>The length so far.</summary>
    public int R() { return text.Length; }
    /// <summary>Cuts (or pads with NULs) the text to length.</summary>
    public void E(int length) { text.Length = length; }
    /// <summary>The text.</summary>
    public string d() { return text.ToString(); }
  }
}
