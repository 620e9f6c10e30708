namespace App.Connections {
  /// <summary>
  /// Walks the tokens of a text: runs of characters that are not in delimiters. With
  /// returnDelimiters each delimiter character also comes as a token of its own.
  /// </summary>
  internal sealed class Tokenizer {
    private readonly string text;
    private readonly string delimiters;
    private readonly bool returnDelimiters;
    private int position = 0;

    internal Tokenizer(string text, string delimiters, bool returnDelimiters) {
      this.text = text;
      this.delimiters = delimiters;
      this.returnDelimiters = returnDelimiters;
    }

    private bool IsDelimiter(int index) { return delimiters.IndexOf(text[index]) >= 0; }

    private void SkipDelimiters() {
      if (!returnDelimiters) while (position < text.Length && IsDelimiter(position)) position++;
    }

    /// <summary>True when another token follows.</summary>
    internal bool HasMoreTokens() {
      SkipDelimiters();
      return position < text.Length;
    }

    /// <summary>The next token; an InvalidOperationException when there is none.</summary>
    internal string NextToken() {
      if (!HasMoreTokens()) throw new System.InvalidOperationException("No more tokens.");
      int start = position;
      if (IsDelimiter(position)) position++;
      else while (position < text.Length && !IsDelimiter(position)) position++;
      return text.Substring(start, position - start);
    }
  }
}
