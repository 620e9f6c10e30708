namespace App.Connections {
  /// <summary>
  /// File name masks: '*' matches any run of characters (also none), '?' exactly one.
  /// </summary>
  internal static class MaskMatcher {
    internal static bool j(string name, string mask, bool ignoreCase) {
      if (ignoreCase) {
        name = name.ToLowerInvariant();
        mask = mask.ToLowerInvariant();
      }
      int n = 0, m = 0, starMask = -1, starName = 0;
      while (n < name.Length) {
        if (m < mask.Length && (mask[m] == '?' || mask[m] == name[n])) {
          n++;
          m++;
        } else if (m < mask.Length && mask[m] == '*') {
          // Remember the star and first let it match nothing; on a later mismatch it takes one
          // more character.
          starMask = m++;
          starName = n;
        } else if (starMask >= 0) {
          m = starMask + 1;
          n = ++starName;
        } else {
          return false;
        }
      }
      while (m < mask.Length && mask[m] == '*') m++;
      return m == mask.Length;
    }
  }
}
