using System;

namespace App.Connections {
  /// <summary>
  /// One configuration setting: "Name" asks for the current value (a query, IsQuery() true),
  /// "Name=Value" sets it. The value is kept as given (line ends such as "\r\n" are values).
  /// </summary>
  internal sealed class OptionReader {
    private readonly string name;
    private readonly string value;
    private readonly bool query;

    internal OptionReader(string setting) {
      if (setting == null) setting = "";
      int equals = setting.IndexOf('=');
      query = equals < 0;
      name = (query ? setting : setting.Substring(0, equals)).Trim();
      value = query ? "" : setting.Substring(equals + 1);
    }

    /// <summary>True when the setting's name is name (ignoring case).</summary>
    internal bool HasName(string name) { return string.Equals(this.name, name, StringComparison.OrdinalIgnoreCase); }

    /// <summary>True when the setting asks for the value rather than setting it.</summary>
    internal bool IsQuery() { return query; }

    /// <summary>The value.</summary>
    internal string GetValue() { return value; }

    /// <summary>The value, or null when it is empty.</summary>
    internal string GetValueOrNull() { return value.Length > 0 ? value : null; }

    /// <summary>The value as a whole number.</summary>
    internal int GetInt32() { return int.Parse(value); }

    /// <summary>The value as a long whole number.</summary>
    internal long GetInt64() { return long.Parse(value); }

    /// <summary>The value as a flag: "true" (any case) or a nonzero number is true.</summary>
    internal bool GetBoolean() {
      int number;
      return value.Equals("true", StringComparison.OrdinalIgnoreCase) || (int.TryParse(value, out number) && number != 0);
    }
  }
}
