namespace App.Connections {
  /// <summary>
  /// File name masks: '*' matches any run of characters (also none), '?' exactly one.
  /// </summary>
  internal static class MaskMatcher {
    internal static bool IsMatch(string name, string mask, bool ignoreCase) {
      if (ignoreCase) {
        name = name.ToLowerInvariant();
        mask = mask.ToLowerInvariant();
      }
      int nameIndex = 0, maskIndex = 0, starMask = -1, starName = 0;
      while (nameIndex < name.Length) {
        if (maskIndex < mask.Length && (mask[maskIndex] == '?' || mask[maskIndex] == name[nameIndex])) {
          nameIndex++;
          maskIndex++;
        } else if (maskIndex < mask.Length && mask[maskIndex] == '*') {
          // Remember the star and first let it match nothing; on a later mismatch it takes one
          // more character.
          starMask = maskIndex++;
          starName = nameIndex;
        } else if (starMask >= 0) {
          maskIndex = starMask + 1;
          nameIndex = ++starName;
        } else {
          return false;
        }
      }
      while (maskIndex < mask.Length && mask[maskIndex] == '*') maskIndex++;
      return maskIndex == mask.Length;
    }
  }
}
