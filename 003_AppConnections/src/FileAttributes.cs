/*
 * SFTP file attributes, decoded from and encoded to the layout of protocol version 3 or of version
 * 4 and later, with a single flag set always kept in the newer layout. The reading constructor
 * parses the fields that the flag word announces and skips version 6 fields it does not keep.
 * Write picks the flags each version can carry. Callers set only the fields they want sent and the
 * flags that mark them, as chmod does with flag 4 and permissions.
 */
using System;
using System.Text;

namespace App.Connections {
  /// <summary>
  /// SFTP file attributes. The flags are kept in the version 4+ layout: 1 size, 2 uid/gid
  /// (version 3), 4 permissions, 8 access time, 16 creation time, 32 modification time,
  /// 64 ACL, 128 owner/group names, 256 subsecond times, 512 bits, 0x80000000 extended pairs.
  /// Version 3 carries 1, 2, 4 and 8 (access and modification time together) on the wire.
  /// Times are seconds since 1970.
  /// </summary>
  internal sealed class FileAttributes {
    /// <summary>
    /// Marks which fields hold values; Write sends only the flagged ones.
    /// </summary>
    internal int flags = 0;
    /// <summary>
    /// File type code as TypeOf returns it; 5 is what TypeOf gives when no type bits are present.
    /// </summary>
    internal int type = 5;
    internal long size = 0;
    internal int uid = 0;
    internal int gid = 0;
    internal string owner = "";
    internal string group = "";
    internal int permissions = 0;
    internal long accessTime = 0;
    internal long createTime = 0;
    internal long modifyTime = 0;
    internal string acl = "";
    internal int bits = 0;
    /// <summary>
    /// Names and values alternate, so pair k sits at indexes 2k and 2k+1.
    /// </summary>
    internal string[] extended = new string[0];
    internal bool isDirectory = false;

    internal FileAttributes() {}

    internal FileAttributes(DataArgs packet, int version) {
      string enc = "UTF-8";
      int wire = packet.ReadUInt32();
      if (version <= 3) {
        // Version 3 has no type byte. Size, uid/gid and permissions keep their bits, while its
        // single time bit 8 is mapped to 8 and 32 below.
        flags = wire & 7;
        if ((wire & 1) != 0) size = packet.ReadUInt64();
        if ((wire & 2) != 0) {
          uid = packet.ReadUInt32();
          gid = packet.ReadUInt32();
          owner = "" + uid;
          group = "" + gid;
        }
        if ((wire & 4) != 0) permissions = packet.ReadUInt32();
        if ((wire & 8) != 0) {
          flags |= 40;
          // Version 3 times are unsigned 32-bit, so the mask keeps values past 2^31 positive.
          accessTime = packet.ReadUInt32() & 0xFFFFFFFFL;
          modifyTime = packet.ReadUInt32() & 0xFFFFFFFFL;
        }
        // The type is derived from the POSIX mode bits.
        type = TypeOf(permissions);
      } else {
        // The extended bit is cleared here and set again only after the pairs are read.
        flags = wire & 0x7FFFFFFF;
        type = packet.ReadByte();
        if ((wire & 1) != 0) size = packet.ReadUInt64();
        // Version 6 fields that this class does not keep are still read in wire order, so the
        // position stays right for the fields that follow.
        if (version >= 6 && (wire & 0x400) != 0) packet.ReadUInt64();
        if ((wire & 128) != 0) {
          owner = packet.ReadString(enc);
          group = packet.ReadString(enc);
        }
        if ((wire & 4) != 0) permissions = packet.ReadUInt32();
        // With flag 256, each time is followed by a 32-bit subsecond value, which is read and
        // dropped.
        if ((wire & 8) != 0) { accessTime = packet.ReadUInt64(); if ((wire & 256) != 0) packet.ReadUInt32(); }
        if ((wire & 16) != 0) { createTime = packet.ReadUInt64(); if ((wire & 256) != 0) packet.ReadUInt32(); }
        if ((wire & 32) != 0) { modifyTime = packet.ReadUInt64(); if ((wire & 256) != 0) packet.ReadUInt32(); }
        if (version >= 6 && (wire & 0x8000) != 0) { packet.ReadUInt64(); if ((wire & 256) != 0) packet.ReadUInt32(); }
        if ((wire & 64) != 0) acl = packet.ReadString(enc);
        // Version 6 follows the bits word with a second 32-bit word, which is skipped.
        if ((wire & 512) != 0) { bits = packet.ReadUInt32(); if (version >= 6) packet.ReadUInt32(); }
        if (version >= 6 && (wire & 0x800) != 0) packet.ReadByte();
        if (version >= 6 && (wire & 0x1000) != 0) packet.ReadString(enc);
        if (version >= 6 && (wire & 0x2000) != 0) packet.ReadUInt32();
        if (version >= 6 && (wire & 0x4000) != 0) packet.ReadString(enc);
      }
      if ((wire & unchecked((int)0x80000000)) != 0) {
        int pairs = packet.ReadUInt32();
        // The count is of pairs, and each pair is two strings.
        extended = new string[pairs * 2];
        for (int k = 0; k < extended.Length; k++) extended[k] = packet.ReadString(enc);
        flags |= unchecked((int)0x80000000);
      }
      isDirectory = type == 2;
    }

    /// <summary>
    /// Maps the mode's file-type bits: 0x8000 regular gives 1, 0x4000 directory gives 2, 0xA000
    /// symlink gives 3, no bits gives 5 and any other kind gives 4.
    /// </summary>
    private static int TypeOf(int mode) {
      switch (mode & 0xF000) {
        case 0x8000: return 1;
        case 0x4000: return 2;
        case 0xA000: return 3;
        case 0: return 5;
        default: return 4;
      }
    }

    /// <summary>
    /// Writes the attributes in the layout of the given protocol version.
    /// </summary>
    internal void Write(DataArgs packet, int version) {
      string enc = "UTF-8";
      // Extended pairs are sent only when at least one full pair is present.
      int ext = extended.Length > 1 ? unchecked((int)0x80000000) : 0;
      if (version <= 3) {
        // Version 3 merges access (8) and modification (32) into its single time bit; uid/gid
        // keeps bit 2.
        int wire = (flags & 7) | ((flags & 40) != 0 ? 8 : 0) | ext;
        packet.WriteUInt32(wire);
        if ((wire & 1) != 0) packet.WriteUInt64(size);
        if ((wire & 2) != 0) {
          // An owner that parses as a number wins over uid: owner "1000" sends 1000, while a
          // non-numeric owner sends uid.
          packet.WriteUInt32(Number(owner, uid));
          packet.WriteUInt32(Number(group, gid));
        }
        if ((wire & 4) != 0) packet.WriteUInt32(permissions);
        if ((wire & 8) != 0) {
          // Both time slots are always filled. With only modification flagged, for example after
          // SetModifyTimeMillis(1500000), both slots carry 1500.
          packet.WriteUInt32((int)(((flags & 8) != 0 ? accessTime : modifyTime) & 0xFFFFFFFFL));
          packet.WriteUInt32((int)(((flags & 32) != 0 ? modifyTime : accessTime) & 0xFFFFFFFFL));
        }
      } else {
        // Only these bits go out in the newer layout. Uid/gid (2) and subsecond times (256) are
        // dropped, so no subsecond words follow the times.
        int wire = (flags & (1 | 4 | 8 | 16 | 32 | 64 | 128 | 512)) | ext;
        packet.WriteUInt32(wire);
        packet.WriteByte((byte)type);
        if ((wire & 1) != 0) packet.WriteUInt64(size);
        if ((wire & 128) != 0) {
          // An empty owner or group falls back to the numeric id as text.
          packet.WriteString(owner.Length > 0 ? owner : "" + uid, enc);
          packet.WriteString(group.Length > 0 ? group : "" + gid, enc);
        }
        if ((wire & 4) != 0) packet.WriteUInt32(permissions);
        if ((wire & 8) != 0) packet.WriteUInt64(accessTime);
        if ((wire & 16) != 0) packet.WriteUInt64(createTime);
        if ((wire & 32) != 0) packet.WriteUInt64(modifyTime);
        if ((wire & 64) != 0) packet.WriteString(acl, enc);
        if ((wire & 512) != 0) {
          packet.WriteUInt32(bits);
          // Version 6 expects a second word after the bits; zero is written there.
          if (version >= 6) packet.WriteUInt32(0);
        }
      }
      if (ext != 0) {
        packet.WriteUInt32(extended.Length / 2);
        // A trailing entry with no partner is skipped.
        for (int k = 0; k + 1 < extended.Length; k += 2) {
          packet.WriteString(extended[k], enc);
          packet.WriteString(extended[k + 1], enc);
        }
      }
    }

    private static int Number(string text, int fallback) {
      int value;
      // Returns fallback when text is not a whole number.
      return int.TryParse(text, out value) ? value : fallback;
    }

    /// <summary>
    /// Replaces the whole flag set; it does not add to it.
    /// </summary>
    internal void SetFlags(int value) {
      flags = value;
    }

    internal void SetFileType(int value) {
      type = value;
      isDirectory = value == 2;
    }

    internal int GetFileType() {
      return type;
    }

    internal void SetPermissions(int value) {
      permissions = value;
    }

    internal int GetPermissions() {
      return permissions;
    }

    internal string GetOwner() {
      return owner;
    }

    internal string GetGroup() {
      return group;
    }

    internal long GetSize() {
      return size;
    }

    /// <summary>
    /// The modification time in milliseconds since 1970.
    /// </summary>
    internal long GetModifyTimeMillis() {
      return modifyTime * 1000L;
    }

    /// <summary>
    /// The setters below take milliseconds, as local file times come.
    /// </summary>
    internal void SetModifyTimeMillis(long milliseconds) {
      // Integer division drops the milliseconds, so 1500999 ms stores 1500 s. The flag is set so
      // that Write sends the field.
      modifyTime = milliseconds / 1000L;
      flags |= 32;
    }

    internal void SetAccessTimeMillis(long milliseconds) {
      accessTime = milliseconds / 1000L;
      flags |= 8;
    }

    internal void SetCreateTimeMillis(long milliseconds) {
      createTime = milliseconds / 1000L;
      flags |= 16;
    }

    /// <summary>
    /// The ls-style permission text, for example "drwxr-xr-x".
    /// </summary>
    internal string GetPermissionText() {
      // Type bits inside permissions take precedence over the type byte.
      int fileType = (permissions & 0xF000) != 0 ? TypeOf(permissions) : type;
      StringBuilder text = new StringBuilder(fileType == 2 ? "d" : fileType == 3 ? "l" : "-");
      string letters = "rwxrwxrwx";
      // 256 >> k walks from the owner read bit (256) down to the others execute bit (1); 0x41ED
      // gives "drwxr-xr-x".
      for (int k = 0; k < 9; k++) text.Append((permissions & (256 >> k)) != 0 ? letters[k] : '-');
      return text.ToString();
    }
  }
}
