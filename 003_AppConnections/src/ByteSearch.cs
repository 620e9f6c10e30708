namespace App.Connections {
  internal static class ByteSearch {
    /// <summary>Where pattern first starts in the first count bytes of data, or -1.</summary>
    internal static int IndexOf(byte[] data, int count, byte[] pattern) {
      for (int i = 0; i + pattern.Length <= count; i++) {
        int k = 0;
        while (k < pattern.Length && data[i + k] == pattern[k]) k++;
        if (k == pattern.Length) return i;
      }
      return -1;
    }
  }
}
