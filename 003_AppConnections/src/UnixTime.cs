using System;
using System.Globalization;

namespace App.Connections {
  /// <summary>
  /// A point in time (milliseconds since 1970, UTC). Formats use .NET date patterns in the local time
  /// zone with invariant month names.
  /// </summary>
  internal sealed class UnixTime {
    internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private long millis;

    /// <summary>Now.</summary>
    internal UnixTime() : this((long)(DateTime.UtcNow - Epoch).TotalMilliseconds) {}

    internal UnixTime(long millis) { this.millis = millis; }

    /// <summary>A time written "yyyyMMddHHmmss+hh:mm" (zone offset optional, UTC when left out).</summary>
    internal UnixTime(string text) {
      DateTimeOffset time = DateTimeOffset.ParseExact(text.Length > 14 ? text : text + "+00:00", "yyyyMMddHHmmsszzz",
        CultureInfo.InvariantCulture);
      millis = (long)(time.UtcDateTime - Epoch).TotalMilliseconds;
    }

    /// <summary>Now.</summary>
    internal static UnixTime Now() { return new UnixTime(); }

    /// <summary>Formats time by a date pattern.</summary>
    internal static string FormatDate(DateTime time, string pattern) { return time.ToString(pattern, CultureInfo.InvariantCulture); }

    /// <summary>Milliseconds since 1970.</summary>
    internal long GetMillis() { return millis; }

    /// <summary>Moves this time by seconds; returns this.</summary>
    internal UnixTime AddSeconds(long seconds) { millis += seconds * 1000L; return this; }

    /// <summary>Negative, zero or positive as this is before, at or after other.</summary>
    internal int CompareTo(UnixTime other) { return millis.CompareTo(other.millis); }

    /// <summary>This time in the local zone formatted by a date pattern.</summary>
    internal string Format(string pattern) { return FormatDate((Epoch.AddMilliseconds(millis)).ToLocalTime(), pattern); }
  }

  internal static class DateUtil {
    /// <summary>The local-time .NET ticks of milliseconds since 1970, for new DateTime(ticks).</summary>
    internal static long ToLocalTicks(long millis) {
      return UnixTime.Epoch.AddMilliseconds(millis).ToLocalTime().Ticks;
    }
  }
}
