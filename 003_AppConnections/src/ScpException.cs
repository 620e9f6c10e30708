using System;

namespace App.Connections {
  /// <summary>
  /// The library's error: a numeric code and a message.
  /// </summary>
  internal class ScpException : Exception {
    private readonly int code;

    public ScpException(int code, string message) : base(message) { this.code = code; }

    /// <summary>Wraps e keeping its code and message when it is an ScpException; other errors get code -1.</summary>
    public ScpException(Exception e) : this(e, e is ScpException ? ((ScpException)e).code : -1, GetErrorText(e)) {}

    public ScpException(Exception e, int code, string message) : base(message, e) { this.code = code; }

    /// <summary>The error code.</summary>
    public int GetCode() { return code; }

    /// <summary>The error message.</summary>
    public string GetMessage() { return Message; }

    /// <summary>The text to report for any exception: its message, or its type name when it has none.</summary>
    public static string GetErrorText(Exception e) {
      if (e == null) return "";
      return string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message;
    }
  }
}
