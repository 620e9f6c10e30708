using System;

namespace App.Connections.Example {
  /// <summary>Verb regex: the library's regex helper on the caller's text.</summary>
  internal static class RegexVerb {
    internal static int Run(string[] args) {
      if (args.Length < 4 || (args[1] == "replace" && args.Length < 5)) {
        Console.Error.WriteLine("usage: regex match|replace [-i] PATTERN INPUT [REPLACEMENT]");
        return 2;
      }
      bool ignoreCase = args[2] == "-i";
      int patternIndex = ignoreCase ? 3 : 2;
      if (args[1] == "replace") {
        // The static Replace has no flags, so "-i" is written into the pattern.
        Console.WriteLine(RegexPattern.Replace(args[patternIndex + 1], (ignoreCase ? "(?i)" : "") + args[patternIndex], args[patternIndex + 2]));
        return 0;
      }
      RegexPattern pattern = new RegexPattern(args[patternIndex], ignoreCase ? 4 : 0);
      bool found = pattern.IsMatch(args[patternIndex + 1]);
      Console.WriteLine(found ? "match" : "no match");
      return found ? 0 : 1;
    }
  }
}
