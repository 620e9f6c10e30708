/*
 * Tests the shared helpers underneath the connection clients. These cover regular expressions with
 * numeric flags, string splitting and tokenizing, hex and Base64 armor, Latin-1 and UTF-8
 * conversion, and option parsing by the SSH, SCP and session clients. They also cover SSH
 * wire-format reading and writing, error codes, local file streams, remote path normalization,
 * file attributes, time conversions, and stripping terminal escape sequences. Each test works on
 * small in-memory values or a temporary file and checks exact results.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Xunit;

namespace App.Connections.Tests {
  public class FoundationTests {
    private static string Ascii(byte[] data) { return Encoding.ASCII.GetString(data); }

    private static string Tokens(Tokenizer tokens) {
      // Ends every token with '|', so empty tokens and delimiter tokens show up in the result.
      StringBuilder seen = new StringBuilder();
      while (tokens.HasMoreTokens()) seen.Append(tokens.NextToken()).Append('|');
      return seen.ToString();
    }

    [Fact]
    public void RegexPatternMatchesAndReplaces() {
      Assert.True(new RegexPattern("b+").IsMatch("abbc"));
      Assert.False(new RegexPattern("x").IsMatch("abbc"));
      Assert.True(new RegexPattern(@"\d+").Matches("a1b22").HasMatches());
      Assert.Equal("a#b#", RegexPattern.Replace("a1b22", @"\d+", "#"));
      // $1 and $2 refer to the capture groups, so the two words swap.
      Assert.Equal("smith john", RegexPattern.Replace("john smith", @"(\w+) (\w+)", "$2 $1"));
      string input = "no digits";
      // When nothing matches, the very same string instance comes back.
      Assert.Same(input, RegexPattern.Replace(input, @"\d", "#"));
    }

    [Fact]
    public void RegexPatternFlags() {
      Assert.True(new RegexPattern("ABC", 4).IsMatch("xabc"));    // 4 ignore case
      Assert.False(new RegexPattern("ABC").IsMatch("xabc"));
      Assert.True(new RegexPattern("a.b", 1).IsMatch("a\nb"));    // 1 single line: '.' takes '\n'
      Assert.False(new RegexPattern("a.b").IsMatch("a\nb"));
      Assert.True(new RegexPattern("^b$", 2).IsMatch("a\nb\nc")); // 2 multi line
      Assert.False(new RegexPattern("^b$", 1 | 2).IsMatch("a\nb\nc")); // 1 wins over 2
    }

    [Fact]
    public void SplittingJoiningAndComparing() {
      Assert.Equal(new[] { "a", "", "b" }, CertificateEncoding.Split("a,,b", ","));
      // Entries are trimmed and blank ones dropped, so " , " disappears from the result.
      Assert.Equal(new[] { "53=1", "128=9600" }, CertificateEncoding.SplitNonEmpty(" 53=1, ,128=9600 ", ",", true));
      Assert.Empty(CertificateEncoding.SplitNonEmpty("", ",", true));
      // With these flags, repeated spaces yield no empty field; with the flags on the next line,
      // leading spaces and empty fields are kept.
      Assert.Equal(new[] { "ssh-rsa", "AAAA", "me" }, CertificateEncoding.Split("ssh-rsa  AAAA me", " ", true, false));
      Assert.Equal(new[] { " a", "", "b" }, CertificateEncoding.Split(" a,,b", ",", false, true));
      Assert.Equal("a,b", CertificateEncoding.Join(new[] { "a", "b" }, ","));
      // The end index is exclusive: indexes 1 to 4 of "C0644 12 f" are "0644".
      Assert.Equal("0644", CertificateEncoding.SubstringRange("C0644 12 f", 1, 5));
      Assert.Equal("12 f", CertificateEncoding.SubstringFrom("C0644 12 f", 6));
      Assert.Equal(255L, CertificateEncoding.ParseLong("ff", 16));
      // null and "" are not equal, and AreEqual compares case-sensitively.
      Assert.True(CertificateEncoding.EqualsIgnoreCase("True", "true") && !CertificateEncoding.EqualsIgnoreCase(null, ""));
      Assert.False(CertificateEncoding.AreEqual("CN=a", "cn=a"));
      Assert.True(CertificateEncoding.ContainsIgnoreCase(new[] { "password", "publickey" }, "PublicKey"));
      Assert.True(CertificateEncoding.IsNullOrEmpty(null) && CertificateEncoding.IsNullOrEmpty("") && !CertificateEncoding.IsNullOrEmpty(" "));
      // Consecutive delimiters produce no empty token; with the third argument true, delimiters
      // are returned as tokens themselves.
      Assert.Equal("1|0|2|0|", Tokens(new Tokenizer("1 0  2 0", " ", false)));
      Assert.Equal("a|,|b|", Tokens(new Tokenizer("a,b", ",", true)));
    }

    [Fact]
    public void FingerprintHexAndArmor() {
      byte[] key = Encoding.ASCII.GetBytes("abc");
      Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Ascii(CertificateEncoding.Encode(8, CertificateEncoding.Encode(6, key))));
      // The width counts bytes, so 1 gives two digits and 4 gives eight zero-padded digits.
      Assert.Equal("1F", CertificateEncoding.FormatHex(0x1F, 1, true));
      Assert.Equal("00000010", CertificateEncoding.FormatHex(16, 4, false));
      // Reads four bytes from offset 1 as big-endian, giving 01 02 03 04 as 0x01020304.
      Assert.Equal(0x01020304, CertificateEncoding.ReadInt32BigEndian(new byte[] { 9, 1, 2, 3, 4 }, 1));
      byte[] blob = new byte[100];
      new Random(1).NextBytes(blob);
      // 100 bytes make 136 Base64 characters, wrapped as 64, 64 and 8. The text ends with CRLF, so
      // the split leaves an empty last element, the footer sits at Length-2 and the short line at
      // Length-3.
      string[] lines = CertificateEncoding.FromLatin1Bytes(CertificateEncoding.Armor(blob, "SSH2 PUBLIC KEY", 4)).Split(new[] { "\r\n" }, StringSplitOptions.None);
      Assert.Equal("---- BEGIN SSH2 PUBLIC KEY ----", lines[0]);
      Assert.Equal("---- END SSH2 PUBLIC KEY ----", lines[lines.Length - 2]);
      Assert.True(lines[1].Length == 64 && lines[lines.Length - 3].Length < 64);
      Assert.True(CertificateEncoding.BytesEqual(blob, CertificateEncoding.FromBase64(string.Join("", lines, 1, lines.Length - 3))));
      Assert.Throws<ArgumentException>(() => CertificateEncoding.Encode(5, key));
    }

    [Fact]
    public void TextAndBytes() {
      char[] all = new char[256];
      for (int i = 0; i < all.Length; i++) all[i] = (char)i;
      byte[] raw = CertificateEncoding.ToLatin1Bytes(new string(all));
      Assert.Equal(256, raw.Length);
      // Every code point from 0 to 255 maps to exactly one byte and back.
      Assert.Equal(new string(all), CertificateEncoding.FromLatin1Bytes(raw));
      Assert.Equal(new byte[] { 0x61, 0xC3, 0xBC }, CertificateEncoding.ToUtf8Bytes("a\u00FC"));
      Assert.Equal("a\u00FC", CertificateEncoding.FromUtf8Bytes(CertificateEncoding.ToUtf8Bytes("a\u00FC")));
      Assert.Equal("", CertificateEncoding.FromUtf8Bytes(null));
      long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
      // Two seconds of slack allows for a clock tick between the two readings.
      Assert.InRange(CertificateEncoding.GetUnixTimeSeconds(), now - 2, now + 2);
    }

    [Fact]
    public void OptionQueryOrSet() {
      OptionReader query = new OptionReader("UseNone");
      // Text without '=' is a query, and name matching ignores case.
      Assert.True(query.IsQuery() && query.HasName("usenone"));
      OptionReader set = new OptionReader("StartByte = 5000000000");
      Assert.False(set.IsQuery());
      // Spaces around '=' are trimmed, and the value exceeds the Int32 range, so it is read as
      // Int64.
      Assert.True(set.HasName("StartByte") && set.GetInt64() == 5000000000L);
      Assert.True(new OptionReader("A=TRUE").GetBoolean() && new OptionReader("A=1").GetBoolean() && !new OptionReader("A=no").GetBoolean());
      // An empty value after '=' reads as null.
      Assert.Null(new OptionReader("KerberosRealm=").GetValueOrNull());
    }

    [Fact]
    public void OptionSenseInTheClients() {
      SshClient ssh = new SshClient(null, null);
      // Setting an option returns an empty string, and a query returns the current value in .NET
      // bool text.
      Assert.Equal("", ssh.HandleOption(new OptionReader("UseNone=false")));
      Assert.Equal("False", ssh.HandleOption(new OptionReader("UseNone")));
      ScpClient scp = new ScpClient(null, null);
      scp.HandleOption(new OptionReader("RecursiveMode=true"));
      Assert.Equal("True", scp.HandleOption(new OptionReader("RecursiveMode")));
      SessionCommand command = new SessionCommand(null, null);
      command.HandleOption(new OptionReader("TerminalModes= 53=1, ,128=9600"));
      // The stored list is normalized: spaces and blank entries are removed.
      Assert.Equal("53=1,128=9600", command.HandleOption(new OptionReader("TerminalModes")));
      command.HandleOption(new OptionReader("TerminalModes="));
      // After the modes are cleared, the encoded form is a single NUL character.
      Assert.Equal("\0", command.HandleOption(new OptionReader("EncodedTerminalModes")));
    }

    [Fact]
    public void WireFormatRoundTripAndErrors() {
      DataArgs writer = new DataArgs();
      writer.WriteByte(7);
      writer.WriteBoolean(true);
      writer.WriteUInt32(0x29b7f4aa);
      // A 64-bit value written from -2 reads back as -2 through the same signed long.
      writer.WriteUInt64(-2L);
      writer.WriteString("gr\u00FC\u00DFe");
      // 0x80 has its high bit set, so a positive value gains a leading 0x00, while -0x1234 is
      // stored in two's complement as ED CC.
      writer.WriteString(new BigNumber(1, new byte[] { 0x80 }).ToByteArray());
      writer.WriteString(new BigNumber(-1, new byte[] { 0x12, 0x34 }).ToByteArray());
      writer.WriteString(CertificateEncoding.Join(new[] { "zlib", "none" }, ","), "US-ASCII");
      byte[] wire = writer.ToArray();
      // The byte 7, a boolean as 1, and then the 32-bit value in big-endian order.
      Assert.Equal(new byte[] { 7, 1, 0x29, 0xb7, 0xf4, 0xaa }, CertificateEncoding.CopyBytes(wire, 0, 6));
      DataArgs reader = new DataArgs(wire);
      Assert.Equal(7, reader.ReadByte());
      Assert.True(reader.ReadBoolean());
      Assert.Equal(0x29b7f4aa, reader.ReadUInt32());
      Assert.Equal(-2L, reader.ReadUInt64());
      Assert.Equal("gr\u00FC\u00DFe", reader.ReadString());
      Assert.Equal(new byte[] { 0x00, 0x80 }, reader.ReadStringBytes());        // RFC 4251 mpint examples
      Assert.Equal(new byte[] { 0xED, 0xCC }, reader.ReadStringBytes());
      Assert.Equal(new[] { "zlib", "none" }, CertificateEncoding.Split(reader.ReadString(), ","));
      Assert.Equal(0, reader.GetRemaining());
      // Reading past the end throws code 1105, and so does a length prefix of 9 with one byte of
      // data, or an int with only two bytes.
      Assert.Equal(1105, Assert.Throws<ScpException>(() => reader.ReadByte()).GetCode());
      Assert.Equal(1105, Assert.Throws<ScpException>(() => new DataArgs(new byte[] { 0, 0, 0, 9, 1 }).ReadStringBytes()).GetCode());
      Assert.Equal(1105, Assert.Throws<ScpException>(() => new DataArgs(new byte[] { 0, 0 }).ReadUInt32()).GetCode());
    }

    [Fact]
    public void ErrorsKeepCodeAndText() {
      ScpException inner = new ScpException(1033, "failed");
      ScpException wrapped = new ScpException(inner);
      // Wrapping an ScpException keeps its code and message.
      Assert.Equal(1033, wrapped.GetCode());
      Assert.Equal("failed", wrapped.GetMessage());
      // Any other exception gets code -1 and keeps its message as the error text.
      Assert.Equal(-1, new ScpException(new IOException("disk")).GetCode());
      Assert.Equal("disk", ScpException.GetErrorText(new IOException("disk")));
    }

    [Fact]
    public void LocalFilesWriteAppendAndRead() {
      string path = Path.GetTempFileName();
      try {
        TransferStream writer = new LocalFileWriter(path);
        writer.Write(Encoding.ASCII.GetBytes("hello"));
        writer.Close();
        writer = new LocalFileWriter(path, true);
        // Only 6 of the 7 bytes are written, so the file holds "hello world" with 11 bytes.
        writer.Write(Encoding.ASCII.GetBytes(" world!"), 0, 6);
        writer.Close();
        // Reading from offset 6 returns the 5 bytes of "world", then -1 at the end, while
        // GetLength still reports the whole file.
        TransferStream reader = new LocalFileReader(path, 6);
        byte[] buffer = new byte[16];
        Assert.Equal(11L, reader.GetLength());
        Assert.Equal(5, reader.Read(buffer, 0, buffer.Length));
        Assert.Equal(-1, reader.Read(buffer, 0, buffer.Length));
        reader.Close();
        // A path below an ordinary file cannot be created.
        Assert.Throws<IOException>(() => new LocalFileWriter(Path.Combine(path, "x")));
        Assert.Equal(-1, new ByteArrayReader(new byte[0]).Read(buffer, 0, 4));
      } finally { File.Delete(path); }
    }

    [Fact]
    public void RemotePathsStayUnderRoot() {
      Assert.Equal("/a/c", PathUtil.Normalize("/a/./b/../c/"));
      // ".." above the root stays at "/", while a relative path keeps the ".." it cannot resolve.
      Assert.Equal("/x", PathUtil.Normalize("/../x"));
      Assert.Equal("../x", PathUtil.Normalize("a/../../x"));
      Assert.True(PathUtil.IsOutsideRoot("/r/../x", "/r"));
      // "/rx" only shares the text prefix "/r", so it counts as outside the root.
      Assert.True(PathUtil.IsOutsideRoot("/rx", "/r"));
      Assert.False(PathUtil.IsOutsideRoot("/r/a", "/r"));
      Assert.Equal("/r/a/b", PathUtil.Combine("/r/", "a/./b", true));
      Assert.Equal("/abs", PathUtil.Combine("/r", "/abs", true));
      // Each absolute element restarts the path: /a/b, then /c, then /c/d.
      Assert.Equal("/c/d", PathUtil.CombineAll("/a", new[] { "b", "/c", "d" }));
      // ".." is resolved before joining, so the local path cannot climb above the root.
      Assert.Equal(Path.Combine("root", "a", "b"), PathUtil.GetLocalPath("root", "/a/../a/b"));
    }

    [Fact]
    public void LocalAttributesApplyAndRead() {
      string path = Path.GetTempFileName();
      try {
        FileAttributes set = new FileAttributes();
        set.flags = 1 | 32;
        set.size = 3;
        // The modification time is in seconds; LocalPath reports 86400 seconds as 86400000
        // milliseconds.
        set.modifyTime = 86400;
        PathUtil.WriteAttributes(path, set);
        FileAttributes read = new FileAttributes();
        Assert.True(PathUtil.ReadAttributes(path, read, 3, true));
        Assert.Equal(3L, read.size);
        Assert.Equal(86400L, read.modifyTime);
        Assert.Equal(1, read.type);
        Assert.Equal(86400000L, new LocalPath(path).GetLastWriteTime());
        // A missing file returns false instead of throwing.
        Assert.False(PathUtil.ReadAttributes(path + ".none", read, 3, true));
      } finally { File.Delete(path); }
    }

    [Fact]
    public void TimesAndTables() {
      UnixTime start = new UnixTime("19700101000000+00:00").AddSeconds(90);
      // The epoch string plus 90 seconds gives 90000 milliseconds.
      Assert.Equal(90000L, start.GetMillis());
      Assert.Equal(1, new UnixTime().CompareTo(start));
      Assert.Equal(-1, start.CompareTo(UnixTime.Now()));
      // 90000 ms is 00:01:30 UTC on 1 January 1970, converted to local ticks.
      Assert.Equal(new DateTime(1970, 1, 1, 0, 1, 30, DateTimeKind.Utc).ToLocalTime().Ticks, DateUtil.ToLocalTicks(90000));
      Hashtable table = new Hashtable();
      SessionLock.Set(table, "a", 1);
      SessionLock.Set(table, "b", 2);
      // The snapshot lets entries be removed while iterating; a live Hashtable enumerator would
      // throw once the table changes.
      IEnumerator keys = SessionLock.GetKeySnapshot(table);
      while (keys.MoveNext()) table.Remove(keys.Current);
      Assert.Empty(table);
    }

    [Fact]
    public void TerminalEscapesDropped() {
      DataTransform transform = new DataTransform();
      // The CSI sequence is split across two calls, so the transform must carry state between
      // them. An OSC title ended by BEL and a character-set switch are removed as well.
      string text = Encoding.ASCII.GetString(transform.StripEscapeSequences(Encoding.ASCII.GetBytes("a\u001b[3")))
        + Encoding.ASCII.GetString(transform.StripEscapeSequences(Encoding.ASCII.GetBytes("1mb\u001b]0;title\u0007c\u001b(Bd")));
      Assert.Equal("abcd", text);
    }
  }
}
