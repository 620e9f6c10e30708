using System.IO;

namespace App.Connections {
  /// <summary>
  /// Turns terminal output into plain text: drops ANSI/VT100 escape sequences (CSI "ESC [ ... final",
  /// OSC "ESC ] ... BEL or ESC \", "ESC intermediates final" as "ESC ( B", and two-byte "ESC x").
  /// A sequence split across calls is finished on the next call.
  /// </summary>
  internal sealed class DataTransform {
    // 0 text, 1 after ESC, 2 inside CSI, 3 inside OSC, 4 ESC inside OSC, 5 after an intermediate
    private int state = 0;

    internal byte[] StripEscapeSequences(byte[] data) {
      MemoryStream text = new MemoryStream(data.Length);
      foreach (byte b in data) {
        switch (state) {
          case 0:
            if (b == 27) state = 1; else text.WriteByte(b);
            break;
          case 1:
            state = b == '[' ? 2 : b == ']' ? 3 : b >= 0x20 && b <= 0x2F ? 5 : 0;
            break;
          case 2:
            if (b >= 0x40 && b <= 0x7E) state = 0;
            break;
          case 3:
            if (b == 7) state = 0; else if (b == 27) state = 4;
            break;
          case 4:
            state = b == '\\' ? 0 : 3;
            break;
          default:
            if (b >= 0x30) state = 0;
            break;
        }
      }
      return text.ToArray();
    }
  }
}
