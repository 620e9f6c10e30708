using System.Text;
using System.Text.RegularExpressions;

namespace App.Connections {
  /// <summary>The matches of a pattern in one input.</summary>
  internal sealed class RegexMatchSet {
    private readonly string input;
    private readonly MatchCollection matches;

    internal RegexMatchSet(string input, MatchCollection matches) {
      this.input = input;
      this.matches = matches;
    }

    /// <summary>True when there is at least one match.</summary>
    internal bool HasMatches() { return matches.Count > 0; }

    /// <summary>The input with every match replaced by replacement ($1, ${name} and $$ are expanded).</summary>
    internal string Replace(string replacement) {
      StringBuilder result = new StringBuilder();
      int position = 0;
      foreach (Match match in matches) {
        result.Append(input, position, match.Index - position).Append(match.Result(replacement));
        position = match.Index + match.Length;
      }
      return result.Append(input, position, input.Length - position).ToString();
    }
  }
}
