using System.Text;

namespace App.Connections {
  /// <summary>A text builder.</summary>
  internal sealed class TextAccumulator {
    private readonly StringBuilder text = new StringBuilder();

    /// <summary>Appends value; returns this, so calls chain.</summary>
    public TextAccumulator Append(string value) { text.Append(value); return this; }
    public TextAccumulator Append(char value) { text.Append(value); return this; }
    /// <summary>Appends the number in decimal.</summary>
    public TextAccumulator Append(long value) { text.Append(value); return this; }
    /// <summary>The length so far.</summary>
    public int GetLength() { return text.Length; }
    /// <summary>Cuts (or pads with NULs) the text to length.</summary>
    public void SetLength(int length) { text.Length = length; }
    /// <summary>The text.</summary>
    public string GetText() { return text.ToString(); }
  }
}
