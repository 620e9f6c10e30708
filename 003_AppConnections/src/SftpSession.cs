/*
 * Serves the SFTP subsystem of one SSH server connection. Bytes arriving on the SFTP channel are
 * reassembled into length-prefixed packets and dispatched by type byte to a handler. Each handler
 * parses its request, resolves paths against a per-user remote root (and, when a local root is
 * set, a host directory), performs any local file operation, and then reports to the owning
 * ServerHost. Results travel in one-element arrays, so the host callback can overwrite status[0],
 * names or handle ids that the local step set. StateLock guards the send flag, the dispatch flag
 * and the handle table, and negotiatedVersion stays 0 until HandleInit runs, so every reply before
 * then uses the version-3-or-lower layouts.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections;


namespace App.Connections {
/// <summary>
/// Server side of an SFTP session. Results of file operations come from the local file system, from
/// the ServerHost callbacks, or from both in that order.
/// </summary>
internal sealed class SftpSession : SshServerConnection  {
    /// <summary>
    /// Upper bound used in version negotiation. It is 0 until SetMaxVersion is called, so
    /// Math.Min(clientVersion, 0) negotiates 0 for any client.
    /// </summary>
    private int maxVersion;
    private int negotiatedVersion;
    private ServerHost host = null;
    /// <summary>
    /// Id of the SSH channel that carries SFTP traffic. An empty id makes GetSftpChannel return
    /// null.
    /// </summary>
    protected internal string SftpChannelId = "";
    /// <summary>
    /// True while one SendPacket call owns the channel, so that two replies are never written
    /// interleaved.
    /// </summary>
    private bool sending = false;
    /// <summary>
    /// Collects the 4-byte big-endian length prefix, which may arrive split across several data
    /// chunks.
    /// </summary>
    private byte[] headerBuffer = new byte[4];
    private int headerLength = 0;
    private int packetLength = 0;
    /// <summary>
    /// Holds the body of the packet being reassembled. It grows to the largest packet seen and is
    /// never shrunk.
    /// </summary>
    private byte[] packetBuffer = new byte[4096];
    private int packetOffset = 0;
    /// <summary>
    /// Reassembly state: 0 while reading the length prefix, 1 while reading the body.
    /// </summary>
    private int readState = 0;
    /// <summary>
    /// Set while a packet is being handled, so packets are processed strictly one at a time.
    /// </summary>
    private bool dispatching = false;
    private string languageTag = "";
    private string lastErrorMessage = "";
    private string longName = "";
    /// <summary>
    /// Attributes of the current request. They are rebuilt per request so that the host callbacks
    /// see them.
    /// </summary>
    private FileAttributes currentAttributes = null;
    /// <summary>
    /// Data buffer shared by the read and write paths. HandleWrite fills it before WriteFile, and
    /// ReadFile or the host (through SetPayload) fills it before HandleRead sends it.
    /// </summary>
    private byte[] payload = SessionState.EmptyBytes;
    private string localRoot = "";
    /// <summary>
    /// Open file and directory handles keyed by their string id.
    /// </summary>
    private Hashtable handles = new Hashtable();
    private int handleCounter = 0;
    /// <summary>
    /// Listing supplied by the host during NotifyOpenDirectory. directoryNamesSet records whether
    /// the host supplied one in that callback.
    /// </summary>
    private string[] directoryNames = EmptyStrings;
    private string remoteRoot = "";
    private string userName = "";
    private string statusMessage = "";
    private bool directoryNamesSet = false;
    /// <summary>
    /// When true, resolved paths that fall outside the remote root are replaced by the root itself.
    /// </summary>
    private bool clampToRoot = false;
    private bool followSymlinks = true;
    /// <summary>
    /// Caps how many entries one directory-read reply carries. HandleReadDir sizes its arrays from
    /// it.
    /// </summary>
    private int maxNamesPerReply = 200;
    /// <summary>
    /// host is set only when the owner is a ServerHost. Otherwise every Notify method does nothing
    /// and local results stand unchanged.
    /// </summary>
    internal SftpSession(object owner, Socket socket, string id) : base(owner, socket, id) { if (owner is ServerHost) {
    host = (ServerHost) owner;
    }

    }
    public void SetMaxVersion(int value) {
    maxVersion = value;
    }

    public int GetNegotiatedVersion() {
    return negotiatedVersion;
    }

    public string GetSftpChannelId() {
    return SftpChannelId;
    }

    public void SetSftpChannelId(string value) {
    SftpChannelId = value;
    }

    public string GetLastErrorMessage() {
    return lastErrorMessage;
    }

    public void SetLastErrorMessage(string value) {
    lastErrorMessage = value;
    }

    public byte[] GetPayload() {
    return payload;
    }

    public void SetPayload(byte[] value) {
    // A null array maps to a count of 0, which stores the shared empty array.
    this.SetPayloadRange(value, 0, (value != null) ? value.Length : 0);
    }

    /// <summary>
    /// Either a null array or a zero count leaves payload as SessionState.EmptyBytes. Otherwise
    /// only the given range is kept.
    /// </summary>
    public void SetPayloadRange(byte[] value, int index, int count) {
    if (value == null || count == 0) {
    payload = SessionState.EmptyBytes;
    }
    else {
    payload = CertificateEncoding.CopyBytes(value, index, count);
    }
    }

    public string[] GetDirectoryNames() {
    return directoryNames;
    }

    public void SetDirectoryNames(string[] value) {
    // The flag is set even for null. OpenDirectory clears it just before its host callback, so
    // only names set during that callback are used.
    directoryNamesSet = true;
    directoryNames = (value != null) ? value : EmptyStrings;
    }

    public string GetLocalRoot() {
    return localRoot;
    }

    /// <summary>
    /// An empty value clears the local root. Otherwise the value becomes a full path with one
    /// trailing slash or backslash trimmed, so "C:\data\" is stored as "C:\data". IO failures are
    /// rethrown as ScpException.
    /// </summary>
    public void SetLocalRoot(string value) {
    LocalPath localPath;
    bool skip = value.Length <= 0;
    if (!skip) {
    localPath = new LocalPath(value);
    try {
    value = localPath.GetFullPath();
    skip = !value.EndsWith("\\") && !value.EndsWith("/");
    if (!skip) {
    value = CertificateEncoding.SubstringRange(value, 0, value.Length - 1);
    }
    }

    catch (System.IO.IOException ioe) {
    throw new ScpException(ioe);
    }
    }

    localRoot = value;
    }

    public bool HasLocalRoot() {
    return localRoot.Length > 0;
    }

    public bool GetClampToRoot() {
    return clampToRoot;
    }

    public void SetClampToRoot(bool value) {
    clampToRoot = value;
    }

    public bool GetFollowSymlinks() {
    return followSymlinks;
    }

    public void SetFollowSymlinks(bool value) {
    followSymlinks = value;
    }

    public string GetRemoteRoot() {
    return remoteRoot;
    }

    public void SetRemoteRoot(string value) {
    // Combining with "/" makes the stored root an absolute remote path.
    remoteRoot = PathUtil.Combine("/", value, true);
    }

    /// <summary>
    /// Ids are the counter's decimal text, starting at "1" and increasing, and are never reused
    /// within a session. Monitor is reentrant, so callers that already hold StateLock can call
    /// this.
    /// </summary>
    private string NextHandleId() {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    return "" + (handleCounter = handleCounter + 1);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    public string GetUserName() {
    return userName;
    }

    public void SetUserName(string value) {
    userName = value;
    }

    public string GetLongName() {
    return longName;
    }

    public void SetLongName(string value) {
    longName = value;
    }

    public int GetMaxNamesPerReply() {
    return maxNamesPerReply;
    }

    public void SetMaxNamesPerReply(int value) {
    maxNamesPerReply = value;
    }

    public string GetStatusMessage() {
    return statusMessage;
    }

    public void SetStatusMessage(string value) {
    statusMessage = value;
    }

    /// <summary>
    /// Claims the send flag under StateLock, waiting with DoEvents while another send is in
    /// progress or the channel cannot open. It sends outside the lock, then clears the flag and
    /// wakes waiters in a finally block, so a failed send does not block later replies.
    /// </summary>
    private void SendPacket(DataArgs packet) {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    while (sending) {
    DoEvents();
    }
    while (!CanOpenChannel()) {
    DoEvents();
    }
    sending = true;
    }
    finally {
    Monitor.Exit(lockObject);
    }
    try {
    // Patches the placeholder length written by CreatePacket. A 13-byte buffer gets the prefix 9,
    // which counts every byte after the prefix itself.
    packet.SetUInt32At(0, packet.GetLength() - 4);
    SendChannelData(GetSftpChannel(), packet.GetBuffer(), 0, packet.GetLength());
    }
    finally {
    // Outgoing packets are logged even when the send threw.
    LogPacket(packet, true);
    Monitor.Enter(lockObject = StateLock);
    try {
    sending = false;
    SessionLock.PulseAll(StateLock);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }
    }

    protected internal SshChannel GetSftpChannel() {
    if (SftpChannelId == null || SftpChannelId.Length == 0) {
    return null;
    }
    return host.FindChannel(SftpChannelId);
    }

    /// <summary>
    /// For reassembled packets, byte 0 is the type, because the length prefix was consumed during
    /// reassembly.
    /// </summary>
    protected internal byte GetPacketType(DataArgs packet) {
    return packet.GetByteAt(0);
    }

    /// <summary>
    /// Writes a zero length placeholder that SendPacket overwrites once the packet is complete.
    /// </summary>
    private DataArgs CreatePacket(byte type) {
    DataArgs packet = new DataArgs();
    packet.WriteUInt32(0);
    packet.WriteByte(type);
    return packet;
    }

    /// <summary>
    /// First pass walks the 4-byte length fields from the current position without moving it, to
    /// count the strings. Second pass reads them. For the bytes 00 00 00 01 'a' 00 00 00 02 'b'
    /// 'c', the count is 2 and the result is "a" and "bc".
    /// </summary>
    private string[] ReadStringList(DataArgs packet) {
    int count = 0;
    int position = packet.GetPosition();
    while (position < packet.GetLength()) {
    int length = packet.GetUInt32At(position);
    position = position + 4 + length;
    count++;
    }
    string[] strings = new string[count];
    for (int i = 0; i < count; i++) {
    strings[i] = packet.ReadString("UTF-8");
    }
    return strings;
    }

    /// <summary>
    /// Codes without a case, such as 4 or any code above 31, fall through to "Server error."
    /// </summary>
    private string GetStatusText(int code) {
    switch (code) {
    case 0: {
        return "OK";
    }

    case 1: {
        return "End of file reached.";
    }

    case 2: {
        return "File does not exist.";
    }

    case 3: {
        return "Permission denied.";
    }

    case 5: {
        return "Bad message received.";
    }

    case 6: {
        return "No connection.";
    }

    case 7: {
        return "Connection lost";
    }

    case 8: {
        return "Operation not supported.";
    }

    case 9: {
        return "The handle value was invalid.";
    }

    case 10: {
        return "The file path does not exist or is invalid.";
    }

    case 11: {
        return "File already exists.";
    }

    case 12: {
        return "The file is on read-only media, or the media is write protected.";
    }

    case 13: {
        return "The requested operation cannot be completed because there is no" +
    "media available in the drive.";
    }

    case 14: {
        return "Out of space.";
    }

    case 15: {
        return "Quota exceeded.";
    }

    case 16: {
        return "The principal specified is unknown.";
    }

    case 17: {
        return "The file could not be opened because it is locked by another" +
    " process.";
    }

    case 18: {
        return "The directory is not empty.";
    }

    case 19: {
        return "The specified file is not a directory.";
    }

    case 20: {
        return "The filename is not valid.";
    }

    case 21: {
        return "Too many symbolic links.";
    }

    case 22: {
        return "The file cannot be deleted.";
    }

    case 23: {
        return "One of the parameters was invalid.";
    }

    case 24: {
        return "The specified file is a directory.";
    }

    case 25:
    case 26: {
        return "The byte range could not be locked.";
    }

    case 27: {
        return "An operation was attempted on a file for which a delete" +
    " operation is pending.";
    }

    case 28: {
        return "File is corrupt.";
    }

    case 29: {
        return "The specified owner is not valid.";
    }

    case 30: {
        return "The specified group is not valid.";
    }

    case 31: {
        return "The byte range lock could not be obtained.";
    }
    }
    return "Server error.";
    }

    /// <summary>
    /// A message the host set through SetStatusMessage replaces the stock text for this one reply.
    /// It is cleared afterwards, so the next status uses the stock text again.
    /// </summary>
    private void SendStatus(int requestId, int code) {
    if (statusMessage.Length == 0) {
    statusMessage = GetStatusText(code);
    }
    DataArgs reply = CreatePacket(101);
    reply.WriteUInt32(requestId);
    reply.WriteUInt32(code);
    reply.WriteString(statusMessage, "UTF-8");
    statusMessage = "";
    reply.WriteString(languageTag);
    SendPacket(reply);
    }

    /// <summary>
    /// For version 3 or lower, a long-name line follows the name. A long name set by the host wins.
    /// Otherwise a listing-style line of permissions, link count 1, owner, group, size, date and
    /// name is built, with "0" for an empty owner or group, and just the name when there are no
    /// attributes.
    /// </summary>
    private void WriteName(DataArgs packet, FileAttributes attributes, string longName, string name) {
    packet.WriteString(name, "UTF-8");
    if (negotiatedVersion <= 3) { // v3 or lower
        if (longName.Length > 0) {
            packet.WriteString(longName, "UTF-8");
        } else {
            string strLong = name;
            if (attributes != null) {
            strLong = attributes.GetPermissionText() + " 1";
            strLong += " " + (((attributes.GetOwner().Length > 0) ? attributes.GetOwner() : "0"));
            strLong += " " + (((attributes.GetGroup().Length > 0) ? attributes.GetGroup() : "0"));
            strLong += " " + attributes.GetSize();
            strLong = strLong + " " + UnixTime.FormatDate(new DateTime(DateUtil.ToLocalTicks(attributes.GetModifyTimeMillis())), "MMM d HH:mm") + " " + name;
            }
            packet.WriteString(strLong, "UTF-8");
        }
    }

    // Default attributes are written when none exist, so every entry keeps its full layout.
    if (attributes == null) {
    attributes = new FileAttributes();
    }
    attributes.Write(packet, negotiatedVersion);
    }

    /// <summary>
    /// Forces the flag mask 4799 on every attribute set sent back. For version 3 or lower it also
    /// ORs a type bit into the permissions for file types 2 and 1.
    /// </summary>
    private void NormalizeAttributes(FileAttributes attributes) {
    attributes.SetFlags(4799);
    if (negotiatedVersion <= 3) { // v3 or lower
        if (attributes.GetFileType() == 2) {
            attributes.SetPermissions(attributes.GetPermissions() | 16384);
        }
        if (attributes.GetFileType() == 1) {
            attributes.SetPermissions(attributes.GetPermissions() | 32768);
        }
    }
    }

    private void LogPacket(DataArgs packet, bool outgoing) {
    if (!IsLoggingPackets()) return;
    LogMessage(SftpClient.DescribePacket(packet, outgoing, false));
    }

    /// <summary>
    /// Spins with DoEvents until it can claim the dispatching flag, then routes the packet by its
    /// type byte. The finally block releases the flag even when a handler throws. Requests 7, 8 and
    /// 17 all go to HandleStat, and 9 and 10 both go to HandleSetStat.
    /// </summary>
    protected internal void DispatchPacket(DataArgs packet) {
    while (true) {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    if (!dispatching) {
    dispatching = true;
    break; }
    }
    finally {
    Monitor.Exit(lockObject);
    }
    DoEvents();
    }
    // Error text is per request, so a previous request's message is cleared here.
    lastErrorMessage = "";
    try {
    LogPacket(packet, false);
    switch (GetPacketType(packet)) {
    case 1: {
        HandleInit(packet);
        break;
    }

    case 16: {
        HandleRealPathRequest(packet);
        break;
    }

    case 11: {
        HandleOpenDir(packet);
        break;
    }

    case 12: {
        HandleReadDir(packet);
        break;
    }

    case 4: {
        HandleClose(packet);
        break;
    }

    case 7:
    case 8:
    case 17: {
        HandleStat(packet);
        break;
    }

    case 13: {
        HandleRemoveFile(packet);
        break;
    }

    case 18: {
        HandleRename(packet);
        break;
    }

    case 15: {
        HandleRmdir(packet);
        break;
    }

    case 14: {
        HandleCreateDirectory(packet);
        break;
    }

    case 9:
    case 10: {
        HandleSetStat(packet);
        break;
    }

    case 3: {
        HandleOpenFile(packet);
        break;
    }

    case 5: {
        HandleRead(packet);
        break;
    }

    case 6: {
        HandleWrite(packet);
        break;
    }

    default: {
        LogMessage("Received unsupported SFTP packet type: " +
    GetPacketType(packet) + ".");
        // The request id is read here so the status can still answer this request, with code 8
        // "Operation not supported."
        SendStatus(packet.ReadUInt32(), 8);
        break;
    }
    }
    }
    finally {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    dispatching = false;
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }
    }

    /// <summary>
    /// A client version of 0 or below is treated as 1, and the lower of the client and server
    /// versions wins. A client at 6 against maxVersion 3 gets 3.
    /// </summary>
    protected internal void HandleInit(DataArgs packet) {
    int clientVersion = packet.ReadUInt32();
    if (clientVersion <= 0) {
    clientVersion = 1;
    }
    negotiatedVersion = Math.Min(clientVersion, maxVersion);
    LogMessage("Negotiated SFTP protocol draft version: " + negotiatedVersion);
    packet = CreatePacket(2);
    packet.WriteUInt32(negotiatedVersion);
    // Above version 3, and only with a host, the version reply carries an extension pair naming
    // the host's newline sequence.
    if (host != null && negotiatedVersion > 3) {
        packet.WriteString("newline");
        packet.WriteString(host.GetNewline());
    }
    SendPacket(packet);
    }

    /// <summary>
    /// The control byte and the compose-path list are optional trailing fields, and control
    /// defaults to 1. After the path resolves, its attributes are read. Only when control is 3 does
    /// a failed attribute read turn into status 2. Otherwise a one-entry name reply is sent
    /// regardless.
    /// </summary>
    protected internal void HandleRealPathRequest(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    int control = 1;
    string[] composePaths = EmptyStrings;
    if (packet.GetRemaining() > 0) {
    control = packet.ReadByte();
    }
    if (packet.GetRemaining() > 0) {
    composePaths = ReadStringList(packet);
    }
    int[] status = new int[1];
    string[] result = new string[] { "" };
    currentAttributes = new FileAttributes();
    GetRealPath(path, control, composePaths, result, status);
    if (status[0] == 0) {
        ReadAttributes(result[0], false, 0, currentAttributes, status);
        if (control == 3 && status[0] != 0) {
        SendStatus(requestId, 2);
        } else {
        DataArgs reply = CreatePacket(104);
        reply.WriteUInt32(requestId);
        reply.WriteUInt32(1);
        // longName is whatever the host set during ReadAttributes, because that method clears it
        // before notifying the host.
        WriteName(reply, currentAttributes, longName, result[0]);
        SendPacket(reply);
        }
    } else {
        SendStatus(requestId, status[0]);
    }
    }

    protected internal void HandleOpenDir(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    int[] status = new int[1];
    string[] handleId = new string[] { "" };
    OpenDirectory(path, handleId, status);
    if (status[0] == 0) {
        DataArgs reply = CreatePacket(102);
        reply.WriteUInt32(requestId);
        reply.WriteString(handleId[0]);
        SendPacket(reply);
    } else {
        SendStatus(requestId, status[0]);
    }
    }

    /// <summary>
    /// Always answers with a status, which is 0 when the close succeeded.
    /// </summary>
    protected internal void HandleClose(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string handleId = packet.ReadString();
    int[] status = new int[1];
    CloseHandle(handleId, status);
    SendStatus(requestId, status[0]);
    }

    /// <summary>
    /// Fills up to maxNamesPerReply entries and stops when an entry returns 1 (end of listing) or 9
    /// (bad handle). The entry that stopped the loop is not counted. With 3 entries left, count
    /// becomes 3 and a names reply is sent. The next request gets count 0 and therefore status 1.
    /// </summary>
    protected internal void HandleReadDir(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string handleId = packet.ReadString();
    int[] status = new int[1];
    string[] name = new string[] { "" };
    FileAttributes[] attributesList = new FileAttributes[maxNamesPerReply];
    string[] names = new string[maxNamesPerReply];
    string[] longNames = new string[maxNamesPerReply];
    int count = maxNamesPerReply;
    int index = 0;
    while (index < maxNamesPerReply) {
    attributesList[index] = new FileAttributes();
    ReadDirectoryEntry(handleId, name, attributesList[index], status);
    names[index] = name[0];
    // longName is captured per entry, because each ReadAttributes call resets it and the host may
    // set it anew.
    longNames[index] = longName;
    if (status[0] == 1 || status[0] == 9) {
        count = index;
        break;
    } else {
        index++;
    }
    }
    if (count > 0) {
    DataArgs reply = CreatePacket(104);
    reply.WriteUInt32(requestId);
    reply.WriteUInt32(count);
    for (index = 0; index < count; index++) {
    WriteName(reply, attributesList[index], longNames[index], names[index]);
    }
    SendPacket(reply);
    return;
    }
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleStat(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    // Clients at version 3 or lower send no flags, so 65535 is passed to the host instead.
    int flags = 65535;
    if (negotiatedVersion > 3) {
    flags = packet.ReadUInt32();
    }
    // Type 8 looks the string up as a handle id. Types 7 and 17 treat it as a path.
    bool byHandle = GetPacketType(packet) == 8;
    int[] status = new int[1];
    currentAttributes = new FileAttributes();
    ReadAttributes(path, byHandle, flags, currentAttributes, status);
    if (status[0] == 0) {
    DataArgs reply = CreatePacket(105);
    reply.WriteUInt32(requestId);
    currentAttributes.Write(reply, negotiatedVersion);
    SendPacket(reply);
    return;
    }
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleSetStat(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    // Type 10 addresses a handle, and type 9 addresses a path.
    bool byHandle = GetPacketType(packet) == 10;
    // Attributes are decoded with the negotiated layout and read from the packet's current
    // position.
    currentAttributes = new FileAttributes(packet, negotiatedVersion);
    int[] status = new int[1];
    WriteAttributes(path, byHandle, currentAttributes, status);
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleCreateDirectory(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    currentAttributes = new FileAttributes(packet, negotiatedVersion);
    int[] status = new int[1];
    CreateDirectory(path, currentAttributes, status);
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleRename(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    string newPath = packet.ReadString("UTF-8");
    int flags = 0;
    // The flags came with version 5 and are read only when sent; this library's client sends none.
    if (negotiatedVersion > 3 && packet.GetRemaining() > 0) {
    flags = packet.ReadUInt32();
    }
    int[] status = new int[1];
    RenameFile(path, newPath, flags, status);
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleRemoveFile(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    int[] status = new int[1];
    RemoveFile(path, status);
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleRmdir(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    int[] status = new int[1];
    DeleteDirectory(path, status);
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleOpenFile(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string path = packet.ReadString("UTF-8");
    int access = 0;
    // The access field exists only from version 5, while the flags field is always present.
    if (negotiatedVersion >= 5) {
    access = packet.ReadUInt32();
    }
    int flags = packet.ReadUInt32();
    currentAttributes = new FileAttributes(packet, negotiatedVersion);
    int[] status = new int[1];
    string[] handleId = new string[] { "" };
    OpenFile(path, access, flags, currentAttributes, handleId, status);
    if (status[0] == 0) {
    DataArgs reply = CreatePacket(102);
    reply.WriteUInt32(requestId);
    reply.WriteString(handleId[0]);
    SendPacket(reply);
    return;
    }
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleRead(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string handleId = packet.ReadString();
    long offset = packet.ReadUInt64();
    int length = packet.ReadUInt32();
    // Cleared first so that a virtual handle returns no bytes unless the host calls SetPayload
    // during NotifyReadFile.
    payload = SessionState.EmptyBytes;
    int[] status = new int[1];
    ReadFile(handleId, offset, length, status);
    if (status[0] == 0) {
    DataArgs reply = CreatePacket(103);
    reply.WriteUInt32(requestId);
    reply.WriteString(payload);
    SendPacket(reply);
    return;
    }
    SendStatus(requestId, status[0]);
    }

    protected internal void HandleWrite(DataArgs packet) {
    int requestId = packet.ReadUInt32();
    string handleId = packet.ReadString();
    long offset = packet.ReadUInt64();
    // Stored in the shared field so that WriteFile and the host's ReportWrite (through GetPayload)
    // see the data.
    payload = packet.ReadStringBytes();
    int[] status = new int[1];
    WriteFile(handleId, offset, status);
    SendStatus(requestId, status[0]);
    }

    /// <summary>
    /// Forgets the SFTP channel when that channel closes, comparing ids without regard to case.
    /// Later data on another channel is then passed to the base class.
    /// </summary>
    protected internal override void NotifyChannelClosed(SshChannel channel) {
    if (CertificateEncoding.EqualsIgnoreCase(SftpChannelId, channel.GetId())) {
    SftpChannelId = "";
    }
    base.NotifyChannelClosed(channel);
    }

    /// <summary>
    /// Only data on the SFTP channel enters reassembly. All other channel data goes to the base
    /// class.
    /// </summary>
    protected internal override void NotifyChannelData(SshChannel channel, DataArgs packet) {
    if (!SftpChannelId.Equals(channel.GetId())) {
    base.NotifyChannelData(channel, packet);
    } else ProcessReceivedBytes(packet.ReadStringBytes());
    }

    /// <summary>
    /// Clamps count to the bytes left in the source and returns the number actually copied.
    /// </summary>
    private int CopyBytes(byte[] source, int sourceIndex, byte[] target, int targetIndex, int count) {
    count = Math.Min(source.Length - sourceIndex, count);
    Array.Copy(source, sourceIndex, target, targetIndex, count);
    return count;
    }

    protected internal void ProcessReceivedBytes(byte[] data) {
    ReassemblePackets(data);
    }

    /// <summary>
    /// Two-state reassembly that accepts packets split across or packed into data chunks. With "00
    /// 00 00 05 01 02", the header fills, packetLength becomes 5 and 2 body bytes are stored. The
    /// next chunk's first 3 bytes complete the packet and dispatch it, and any further bytes start
    /// a new header.
    /// </summary>
    protected internal void ReassemblePackets(byte[] data) {
    int remaining = data.Length;
    int position = 0;
    int chunk = 0;
    while (remaining > 0) {
    if (readState == 0) { // wait for header
        chunk = Math.Min(remaining, 4 - headerLength);
        position += CopyBytes(data, position, headerBuffer, headerLength, chunk);
        headerLength = headerLength + chunk;
        remaining = remaining - chunk;
        if (headerLength >= 4) {
        packetLength = CertificateEncoding.ReadInt32BigEndian(headerBuffer, 0);
        // A length of 0 or below, or one above SftpClient.MaxPacketLength, throws instead of
        // allocating a buffer.
        if (packetLength <= 0 || packetLength > SftpClient.MaxPacketLength) {
        throw new ScpException(1105, "Received invalid packet from client (packet length " + packetLength + ").");
        }
        if (packetLength > packetBuffer.Length) {
        this.packetBuffer = new byte[packetLength];
        }
        packetOffset = 0;
        readState = 1;
        }
        continue;
    }
    chunk = Math.Min(remaining, packetLength - packetOffset);
    position += CopyBytes(data, position, packetBuffer, packetOffset, chunk);
    packetOffset = packetOffset + chunk;
    remaining = remaining - chunk;
    if (packetOffset == packetLength) {
        DataArgs packet = new DataArgs(packetBuffer, 0, packetLength);
        // Consumes the type byte, so handlers start reading at the request id. GetPacketType still
        // reads it by absolute position.
        packet.ReadByte();
        // State is reset before dispatch because the handler may trigger further calls while the
        // next packet is being read.
        headerLength = 0;
        readState = 0;
        DispatchPacket(packet);
    }
    }
    }

    /// <summary>
    /// Assigns a fresh generated id. AddHandle instead keeps an id chosen by the file-open step or
    /// by the host.
    /// </summary>
    private void RegisterHandle(SftpFileHandle fileHandle) {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    fileHandle.SetId(NextHandleId());
    SessionLock.Set(handles, fileHandle.GetId(), fileHandle);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    private void AddHandle(SftpFileHandle fileHandle, string id) {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    fileHandle.SetId(id);
    SessionLock.Set(handles, fileHandle.GetId(), fileHandle);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    protected internal SftpFileHandle FindHandle(string id) {
    return (SftpFileHandle) SessionLock.Get(handles, id);
    }

    /// <summary>
    /// Takes no lock itself. CloseHandle calls it while holding StateLock.
    /// </summary>
    private void RemoveHandle(SftpFileHandle fileHandle) {
    handles.Remove(fileHandle.GetId());
    }

    /// <summary>
    /// Iterates a snapshot of the keys so that closing does not disturb enumeration. Close failures
    /// are ignored so every handle gets a close attempt before the table is cleared.
    /// </summary>
    private void CloseAllHandles() {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    IEnumerator keys = SessionLock.GetKeySnapshot(handles);
    while (keys.MoveNext()) {
    string id = (string) keys.Current;
    SftpFileHandle fileHandle = (SftpFileHandle) SessionLock.Get(handles, id);
    try {
    fileHandle.Close();
    }
    catch (Exception) {
    }
    }
    handles.Clear();
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    /// <summary>
    /// Relative paths are joined to the remote root. With clamping on, a path that lands outside
    /// the root becomes the root. The result is normalized, and every request path goes through
    /// here.
    /// </summary>
    protected internal string ResolveRemotePath(string path) {
    if (!PathUtil.IsAbsolute(path)) {
    path = PathUtil.Combine(GetRemoteRoot(), path, true);
    }
    if (clampToRoot && PathUtil.IsOutsideRoot(path, GetRemoteRoot())) {
        path = GetRemoteRoot();
    }
    return PathUtil.Normalize(path);
    }

    /// <summary>
    /// Takes the same root and clamp steps, then maps the remote path under the local root through
    /// PathUtil.GetLocalPath instead of normalizing it.
    /// </summary>
    protected internal string ResolveHostPath(string path) {
    if (!PathUtil.IsAbsolute(path)) {
    path = PathUtil.Combine(GetRemoteRoot(), path, true);
    }
    if (clampToRoot && PathUtil.IsOutsideRoot(path, GetRemoteRoot())) {
        path = GetRemoteRoot();
    }
    return PathUtil.GetLocalPath(GetLocalRoot(), path);
    }

    public void ReportException(ScpException error) {
    if (host != null) {
    host.ReportSessionError(base.GetConnectionId(), error.GetCode(), error.GetMessage());
    }
    }

    /// <summary>
    /// Closes open file handles before the base class handles the error.
    /// </summary>
    public override void NotifyError(int code, string message) {
    CloseAllHandles();
    base.NotifyError(code, message);
    }

    /// <summary>
    /// The host decides acceptance and may supply a root path for the user. Only on acceptance are
    /// the remote root and user name stored. Without a host, accepted[0] keeps whatever the caller
    /// set.
    /// </summary>
    protected internal override void DelegateAuthentication(string user, string service, string authMethod, string credential, bool[] accepted, bool[] partial, string[] methods) {
    string[] rootPath = new string[] { "" };
    if (host != null) {
    host.ReportUserAuthRequest(base.GetConnectionId(), user, service, authMethod, credential, accepted, partial, methods, rootPath);
    }
    if (accepted[0]) {
    SetRemoteRoot(rootPath[0]);
    SetUserName(user);
    }
    }

    protected internal void GetRealPath(string path, int control, string[] composePaths, string[] result, int[] status) {
    // Compose paths are joined onto the requested path before resolution. The host may then
    // rewrite result[0] or set a status.
    path = ResolveRemotePath(PathUtil.CombineAll(path, composePaths));
    result[0] = path;
    NotifyRealPath(base.GetConnectionId(), GetUserName(), path, control, result, status);
    }

    /// <summary>
    /// A handle lookup uses the path stored at open time, while a path lookup is resolved first. An
    /// unknown handle returns 9 without notifying the host. A local lookup failure sets 2, but the
    /// host is still notified and may override it, and normalization runs after the host callback.
    /// </summary>
    protected internal void ReadAttributes(string path, bool byHandle, int flags, FileAttributes attributes, int[] status) {
    string resolved = null;
    if (byHandle) {
    SftpFileHandle fileHandle = FindHandle(path);
    if (fileHandle == null) {
        status[0] = 9;
        return;
    }
    resolved = fileHandle.GetPath();
    } else {
    resolved = ResolveRemotePath(path);
    }
    if (HasLocalRoot()) {
    try {
        String hostPath = ResolveHostPath(resolved);
        if (!PathUtil.ReadAttributes(hostPath, attributes, negotiatedVersion, GetFollowSymlinks())) {
        status[0] = 2;
        }
    }
    catch (ScpException e) {
    status[0] = 2;
    ReportException(e);
        }
    }
    longName = "";
    NotifyReadAttributes(base.GetConnectionId(), GetUserName(), resolved, flags, attributes, status);
    NormalizeAttributes(attributes);
    }

    protected internal void WriteAttributes(string path, bool byHandle, FileAttributes attributes, int[] status) {
    string resolved = null;
    if (byHandle) {
    SftpFileHandle fileHandle = FindHandle(path);
    if (fileHandle == null) {
        status[0] = 9;
        return;
    }
    // Attributes that cannot be applied yet are kept on the handle. CloseHandle applies them after
    // closing, and no NotifySetAttributes call is made for them.
    if (!fileHandle.CanSetAttributesNow()) {
    fileHandle.SetPendingAttributes(attributes);
    return;
    }
    resolved = fileHandle.GetPath();
    } else {
    resolved = ResolveRemotePath(path);
    }
    ApplyLocalAttributes(attributes, status, resolved);
    NotifySetAttributes(base.GetConnectionId(), GetUserName(), resolved, attributes, status);
    }

    /// <summary>
    /// With no local root this does nothing. A path error gives status 2, and any other failure
    /// gives 4, reported as error 2003.
    /// </summary>
    private void ApplyLocalAttributes(FileAttributes attributes, int[] status, string path) {
    if (HasLocalRoot()) {
    try {
        String hostPath = ResolveHostPath(path);
        PathUtil.WriteAttributes(hostPath, attributes);
    }
    catch (ScpException e) {
    status[0] = 2;
    ReportException(e);
    }
    catch (Exception e2) {
    status[0] = 4;
    ReportException(new ScpException(2003, e2.Message));
        }
    }
    }

    /// <summary>
    /// The host is told first and can veto by setting a nonzero status. Only then is the local
    /// directory created and its attributes applied through WriteAttributes, which notifies the
    /// host a second time.
    /// </summary>
    protected internal void CreateDirectory(string path, FileAttributes attributes, int[] status) {
    path = ResolveRemotePath(path);
    NotifyCreateDirectory(base.GetConnectionId(), GetUserName(), path, attributes, status);
    if (status[0] != 0) return;
    if (HasLocalRoot()) {
    String hostPath;
    try {
    hostPath = ResolveHostPath(path);
    new LocalPath(hostPath).CreateDirectory();
    WriteAttributes(path, false, attributes, status);
    }
    catch (Exception e) {
    String message = "Could not create directory \"" +
    path + "\": " +
    ScpException.GetErrorText(e);
    status[0] = 2;
    // Any failure, including failures while applying attributes, reports status 2 and logs error
    // 2002.
    LogError(2002, message);
    }
    }
    }

    /// <summary>
    /// A host veto stops the local delete. A delete that returns false maps to 22, "The file cannot
    /// be deleted."
    /// </summary>
    protected internal void DeleteDirectory(string path, int[] status) {
    path = ResolveRemotePath(path);
    NotifyDeleteDirectory(base.GetConnectionId(), GetUserName(), path, status);
    if (status[0] != 0) return;
    if (HasLocalRoot()) {
    try {
        String hostPath = ResolveHostPath(path);
        LocalPath localPath = new LocalPath(hostPath);
        if (!localPath.Delete()) {
        status[0] = 22;
        }
    }
    catch (ScpException e) {
    status[0] = 2;
    ReportException(e);
        }
    }
    }

    /// <summary>
    /// With a local root, the handle opens the host directory for enumeration. Without one, the
    /// handle is virtual. If the host supplied names during its callback, they replace the listing
    /// and make the handle virtual. The handle is registered only when the final status is 0, and
    /// any exception yields 4.
    /// </summary>
    protected internal void OpenDirectory(string path, string[] handleId, int[] status) {
    try {
    path = ResolveRemotePath(path);
    SetDirectoryNames(EmptyStrings);
    SftpFileHandle fileHandle = new SftpFileHandle(path, true);
    if (HasLocalRoot()) {
        String hostPath = ResolveHostPath(path);
        fileHandle.SetHostPath(hostPath);
        status[0] = fileHandle.Open(0, 0, null,
    negotiatedVersion);
    } else {
        fileHandle.SetVirtual();
    }
    directoryNamesSet = false;
    NotifyOpenDirectory(base.GetConnectionId(), GetUserName(), path, status);
    if (status[0] == 0) {
    if (directoryNamesSet) {
        fileHandle.SetNames(GetDirectoryNames());
        fileHandle.SetVirtual();
    }
    RegisterHandle(fileHandle);
    SetDirectoryNames(EmptyStrings);
    handleId[0] = fileHandle.GetId();
    }
    }
    catch (ScpException e) {
    status[0] = 4;
    SetLastErrorMessage(e.GetMessage());
    LogError(e.GetCode(), e.GetMessage());
    }
    catch (Exception e2) {
    String message = "Could not get directory listing: " +
    ScpException.GetErrorText(e2);
    status[0] = 4;
    SetLastErrorMessage(message);
    LogError(-1, message);
        }
    }

    /// <summary>
    /// Runs under StateLock. A missing or non-directory handle gives 9, and an exhausted listing
    /// gives 1. Each entry's attributes come from ReadAttributes on the directory path joined with
    /// the entry name, so the host is consulted per entry.
    /// </summary>
    protected internal void ReadDirectoryEntry(string handleId, string[] name, FileAttributes attributes, int[] status) {
    SftpFileHandle fileHandle;
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    fileHandle = FindHandle(handleId);
    if (fileHandle == null || !fileHandle.IsDirectory()) {
        status[0] = 9;
        return;
    }
    if (fileHandle.ReadNextName(name, attributes, GetFollowSymlinks())) {
    String entryPath = PathUtil.Combine(fileHandle.GetPath(), name[0], true);
    ReadAttributes(entryPath, false, 0, attributes, status);
    NormalizeAttributes(attributes);
    } else {
        status[0] = 1;
    }
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    /// <summary>
    /// Records whether the local file existed so that a failed open can remove a file this attempt
    /// created. A successful local open gets its id before the host callback, so the host sees it.
    /// For a virtual handle the host may choose an id, and an empty id gets a generated one.
    /// </summary>
    protected internal void OpenFile(string path, int access, int flags, FileAttributes attributes, string[] handleId, int[] status) {
    SftpFileHandle fileHandle = null;
    bool existed = true;
    try {
    path = ResolveRemotePath(path);
    fileHandle = new SftpFileHandle(path, false);
    if (HasLocalRoot()) {
        String hostPath = ResolveHostPath(path);
        fileHandle.SetHostPath(hostPath);
        existed = new LocalPath(hostPath).Exists();
        status[0] = fileHandle.Open(access, flags, attributes, negotiatedVersion);
        if (status[0] == 0) {
        handleId[0] = NextHandleId();
        fileHandle.SetId(handleId[0]);
        }
    } else {
        fileHandle.SetVirtual();
    }
    NotifyOpenFile(base.GetConnectionId(), GetUserName(), path, access, flags, attributes, handleId, status);
    if (status[0] == 0) {
        if (!CertificateEncoding.IsNullOrEmpty(handleId[0])) {
        AddHandle(fileHandle, handleId[0]);
        } else {
        RegisterHandle(fileHandle);
        handleId[0] = fileHandle.GetId();
        }
    }
    }
    catch (ScpException e) {
    status[0] = 4;
    SetLastErrorMessage(e.GetMessage());
    LogError(e.GetCode(), e.GetMessage());
    }
    catch (Exception e2) {
    String message = "Could not open file: " +
    ScpException.GetErrorText(e2);
    SetLastErrorMessage(message);
    status[0] = 4;
    LogError(-1, message);
    }
    finally {
    // On any failure, the handle is closed, and a file that did not exist before but now does is
    // deleted. Errors here are ignored so the original status stands.
    if (status[0] != 0 && fileHandle != null) {
    try {
    fileHandle.Close();
    LocalPath localPath = new LocalPath(fileHandle.GetHostPath());
    if (!existed && localPath.Exists()) {
        localPath.Delete();
    }
    }
    catch (Exception) {
    }
    }
    }
    }

    /// <summary>
    /// Closes the handle, applies attributes deferred by WriteAttributes, removes the handle, and
    /// then tells the host. A failure while applying those attributes reaches the host through
    /// status[0].
    /// </summary>
    protected internal void CloseHandle(string handleId, int[] status) {
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    SftpFileHandle fileHandle = FindHandle(handleId);
    if (fileHandle == null) {
        status[0] = 9;
        return;
    }
    fileHandle.Close();
    FileAttributes pending = fileHandle.GetPendingAttributes();
    if (pending != null) {
    ApplyLocalAttributes(pending, status, fileHandle.GetPath());
    }
    RemoveHandle(fileHandle);
    NotifyClose(base.GetConnectionId(), GetUserName(), fileHandle.GetPath(), fileHandle.GetId(), status);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    protected internal void ReadFile(string handleId, long offset, int length, int[] status) {
    SftpFileHandle fileHandle;
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    fileHandle = FindHandle(handleId);
    // Directory handles cannot be read as files.
    if (fileHandle == null || fileHandle.IsDirectory()) {
        status[0] = 9;
        return;
    }
    if (length < 0) {
        status[0] = 23;
        return;
    }
    if (!fileHandle.IsVirtual()) {
    if (!fileHandle.CanRead()) {
        status[0] = 9;
        return;
    }
    try {
    // The buffer is limited to the bytes between the offset and the end of the file. A 100-byte
    // file read at offset 90 for 32 bytes gives 10 bytes. An offset past the end gives a 0-byte
    // buffer, a count of 0 and status 1.
    long available = new System.IO.FileInfo(fileHandle.GetHostPath()).Length - offset;
    payload = new byte[(int) Math.Max(0L, Math.Min(length, available))];
    int count = fileHandle.Read(payload, offset);
    if (count == 0) {
        status[0] = 1;
    } else {
    // A short read is trimmed so the reply carries exactly the bytes read.
    payload = CertificateEncoding.CopyBytes(payload, 0, count);
    }
    }
    catch (System.IO.IOException e) {
    String message = "Can't read from file \"" +
    fileHandle.GetPath() + "\": " +
    ScpException.GetErrorText(e);
    LogError(305, message);
    status[0] = 4;
    SetLastErrorMessage(message);
    }
    }
    // The host is told in every case where the handle was found and the length was valid, even
    // after a local read error. For virtual handles it supplies the data.
    NotifyReadFile(base.GetConnectionId(), GetUserName(), handleId, offset, length, status);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    /// <summary>
    /// Writes the payload stored by HandleWrite at the given offset. Virtual handles skip the local
    /// write and leave the data to the host.
    /// </summary>
    protected internal void WriteFile(string handleId, long offset, int[] status) {
    SftpFileHandle fileHandle;
    object lockObject;
    Monitor.Enter(lockObject = StateLock);
    try {
    fileHandle = FindHandle(handleId);
    if (fileHandle == null || fileHandle.IsDirectory()) {
        status[0] = 9;
        return;
    }
    if (!fileHandle.IsVirtual()) {
    if (!fileHandle.CanWrite()) {
        status[0] = 9;
        return;
    }
    try {
        fileHandle.Write(payload, offset);
    }
    catch (System.IO.IOException e) {
    String message = "Can't write to file \"" +
    fileHandle.GetPath() + "\": " +
    ScpException.GetErrorText(e);
    LogError(304, message);
    status[0] = 4;
    SetLastErrorMessage(message);
        }
    }
    NotifyWriteFile(base.GetConnectionId(), GetUserName(), handleId, offset, status);
    }
    finally {
    Monitor.Exit(lockObject);
    }
    }

    /// <summary>
    /// Unlike remove and mkdir, the local move happens before the host is told, and the host then
    /// sees and may change the outcome. A move that returns false gives 4 with a message naming
    /// both paths.
    /// </summary>
    protected internal void RenameFile(string path, string newPath, int flags, int[] status) {
    path = ResolveRemotePath(path);
    newPath = ResolveRemotePath(newPath);
    if (HasLocalRoot()) {
    try {
        String hostPath = ResolveHostPath(path);
        String newHostPath = ResolveHostPath(newPath);
        LocalPath localPath = new LocalPath(hostPath);
        if (!localPath.MoveTo(new LocalPath(newHostPath))) {
        status[0] = 4;
        SetLastErrorMessage("Cannot rename file \"" +
    path + "\" to \"" +
    newPath + "\".");
        }
    }
    catch (ScpException e) {
    status[0] = 2;
    ReportException(e);
        }
    }
    NotifyRename(base.GetConnectionId(), GetUserName(), path, newPath, flags, status);
    }

    /// <summary>
    /// The host is told first and can veto. A local delete that returns false, or a path error,
    /// gives 4.
    /// </summary>
    protected internal void RemoveFile(string path, int[] status) {
    path = ResolveRemotePath(path);
    NotifyRemoveFile(base.GetConnectionId(), GetUserName(), path, status);
    if (status[0] != 0) return;
    if (HasLocalRoot()) {
    try {
        String hostPath = ResolveHostPath(path);
        LocalPath localPath = new LocalPath(hostPath);
        if (!localPath.Delete()) {
        status[0] = 4;
        }
    }
    catch (ScpException e) {
    status[0] = 4;
    SetLastErrorMessage(e.GetMessage());
    ReportException(e);
        }
    }
    }

    /// <summary>
    /// These forwarders pass each operation to the owning ServerHost, which may change status[0]
    /// and the other array arguments in place. Without a host they leave everything unchanged.
    /// </summary>
    protected internal void NotifyRealPath(string connectionId, string user, string path, int control, string[] result, int[] status) {
    if (host != null) {
    host.ReportRealPath(connectionId, user, path, control, result, status);
    }
    }

    protected internal void NotifyReadAttributes(string connectionId, string user, string path, int flags, FileAttributes attributes, int[] status) {
    if (host != null) {
    host.ReportStat(connectionId, user, path, flags, attributes, status);
    }
    }

    protected internal void NotifySetAttributes(string connectionId, string user, string path, FileAttributes attributes, int[] status) {
    if (host != null) {
    host.ReportSetStat(connectionId, user, path, attributes, status);
    }
    }

    protected internal void NotifyCreateDirectory(string connectionId, string user, string path, FileAttributes attributes, int[] status) {
    if (host != null) {
    host.ReportMakeDirectory(connectionId, user, path, attributes, status);
    }
    }

    protected internal void NotifyDeleteDirectory(string connectionId, string user, string path, int[] status) {
    if (host != null) {
    host.ReportRemoveDirectory(connectionId, user, path, status);
    }
    }

    protected internal void NotifyOpenDirectory(string connectionId, string user, string path, int[] status) {
    if (host != null) {
    host.ReportOpenDirectory(connectionId, user, path, status);
    }
    }

    protected internal void NotifyOpenFile(string connectionId, string user, string path, int access, int flags, FileAttributes attributes, string[] handleId, int[] status) {
    if (host != null) {
    host.ReportOpen(connectionId, user, path, access, flags, attributes, handleId, status);
    }
    }

    protected internal void NotifyClose(string connectionId, string user, string path, string handleId, int[] status) {
    if (host != null) {
    host.ReportClose(connectionId, user, path, handleId, status);
    }
    }

    protected internal void NotifyReadFile(string connectionId, string user, string handleId, long offset, int length, int[] status) {
    if (host != null) {
    host.ReportRead(connectionId, user, handleId, offset, length, status);
    }
    }

    protected internal void NotifyWriteFile(string connectionId, string user, string handleId, long offset, int[] status) {
    if (host != null) {
    host.ReportWrite(connectionId, user, handleId, offset, status);
    }
    }

    protected internal void NotifyRename(string connectionId, string user, string path, string newPath, int flags, int[] status) {
    if (host != null) {
    host.ReportRename(connectionId, user, path, newPath, flags, status);
    }
    }

    protected internal void NotifyRemoveFile(string connectionId, string user, string path, int[] status) {
    if (host != null) {
    host.ReportRemove(connectionId, user, path, status);
    }
    }

    /// <summary>
    /// Shared zero-length array used wherever an empty list is needed.
    /// </summary>
    private static string[] EmptyStrings = new string[0];
}}
