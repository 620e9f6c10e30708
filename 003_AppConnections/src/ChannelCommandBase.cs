/*
 * Runs one remote command over an SSH "session" channel and passes its output and exit details
 * back to the caller. ChannelCommandBase holds the per-command state: command text, line ending,
 * terminal modes, exit status and signal, and optional streams. Its channel callbacks act only on
 * its own Channel, copy stdout and stderr to the optional streams, optionally strip escape
 * sequences, and then hand the data to the abstract ReceiveStdout and ReceiveStderr.
 * SessionCommand.Execute resets that state, connects, opens the channel, starts "exec", sends any
 * queued stdin followed by EOF, and waits for the channel to close when Timeout is positive.
 * Connection, error and output notifications go to a CommandEvents target when the owner or the
 * event target is one.
 */
using System;
using System.IO;
using System.Text;

namespace App.Connections {
    internal abstract class ChannelCommandBase : SshClient   {
        public override void Close() {
            CloseConnection();
        }

        public abstract void Execute(string command);
        public abstract void ReceiveStderr(byte[] data);
        public abstract void ReceiveStdout(byte[] data);

        /// <summary>
        /// Execute appends this to any command that does not already end with it. SetCommandEol
        /// turns null into "", and since every string ends with "", nothing is appended in that
        /// case.
        /// </summary>
        protected internal string LineEnd = "\n";
        protected internal string Command = "";

        protected internal SshChannel Channel = null;

        /// <summary>
        /// Holds opcode-byte and 4-byte-value pairs ended by a zero byte. The single zero byte here
        /// is an empty list, for which GetTerminalModes returns "".
        /// </summary>
        protected internal byte[] EncodedTerminalModes = new byte[1];
        protected internal int ExitStatus = 0;

        protected internal string ExitSignal = "";

        /// <summary>
        /// Set by OnChannelClosed and cleared by ResetCommandState; WaitForExit loops until it
        /// becomes true.
        /// </summary>
        protected internal bool Closed = false;

        /// <summary>
        /// Filled by WriteStdIn only while no channel is open. Each such call replaces the previous
        /// reader, so only the last data written before Execute is sent.
        /// </summary>
        protected internal TransferStream StdInSource = null;
        protected internal TransferStream StdOutStream = null;

        protected internal TransferStream StdErrStream = null;

        protected internal int TerminalWidth = 80;
        protected internal int TerminalHeight = 24;
        protected internal bool TerminalUsePixel = false;




        /// <summary>
        /// When non-null, escape sequences are stripped only from the data passed to ReceiveStdout
        /// and ReceiveStderr. StdOutStream and StdErrStream still receive the raw bytes, because
        /// they are written first.
        /// </summary>
        protected internal DataTransform Transform = null;


        public ChannelCommandBase(object owner, object state) : base(owner, state) {}

        public string GetCommand() {
            return this.Command;
        }

        public void Send(string command) {
            Execute(command);
        }

        public bool HasTransform() {
            return Transform != null;
        }
        public void EnableTransform(bool enable) {
            // Enabling always creates a new DataTransform, replacing any existing one.
            if (enable) Transform = new DataTransform();
            else Transform = null;
        }
        public string GetCommandEol() {
            return this.LineEnd;
        }
        public void SetCommandEol(string value) {
            this.LineEnd = (value != null) ? value : "";
        }
        public string GetTerminalModes() {
            DataArgs reader = new DataArgs(EncodedTerminalModes);
            byte opcode;

            StringBuilder builder = new StringBuilder();
            // Reads pairs until a zero opcode ends the list. For example, opcode 3 with value 127
            // followed by opcode 53 with value 1 gives "3=127,53=1".
            for (opcode = 0; (opcode = reader.ReadByte()) != 0;) {
                if (builder.Length > 0) {
                  builder.Append(",");
                }
                builder.Append(opcode + "=" + reader.ReadUInt32());
            }
            return builder.ToString();
        }
        public void SetTerminalModes(string value) {
            // Parses comma-separated "opcode=value" pairs, so "3=127,53=1" writes byte 3, a 4-byte
            // 127, byte 53, a 4-byte 1, then the terminator. Byte.Parse throws for opcodes above
            // 255, and Int32.Parse throws for values beyond the int range.
            string[] pairs = CertificateEncoding.SplitNonEmpty(value, ",", true);

            DataArgs writer = new DataArgs();
            for (int i = 0; i < pairs.Length; i++) {
              string[] parts = CertificateEncoding.SplitNonEmpty(pairs[i], "=", true);
              byte opcode = Byte.Parse(parts[0]);
              // A pair with opcode 0 ends the list early, and any pairs after it are ignored.
              if (opcode == 0) {
                break;
              }
              writer.WriteByte(opcode);
              writer.WriteUInt32(Int32.Parse(parts[1]));
            }
            // The terminator is written even when no pairs were given, so an empty string produces
            // the same single zero byte as the default.
            writer.WriteLowByte(0);
            EncodedTerminalModes = writer.ToArray();
        }


        public int GetExitStatus() {
            return ExitStatus;
        }

        public string GetExitSignal() {
            return this.ExitSignal;
        }

        /// <summary>
        /// With a channel open, the data is sent at once. Before Execute opens a channel, it is
        /// queued for PumpStdIn instead.
        /// </summary>
        public void WriteStdIn(byte[] data) {
            if (Channel != null) {
                Channel.SendData(data, 0, data.Length);
            }
            else {
                StdInSource = new ByteArrayReader(data);
            }
        }
        /// <summary>
        /// Called by Execute after "exec" has started and before SendEof, so Channel is already
        /// set. Copies the queued input in 16 KB chunks until Read returns zero, and turns any
        /// IOException into ScpException 305.
        /// </summary>
        protected internal void PumpStdIn() {
            if (StdInSource != null) {
                try {
                    int count;
                    byte[] buffer = new byte[16384];
                    while ((count = StdInSource.Read(buffer, 0, buffer.Length)) > 0) {
                        Channel.SendData(buffer, 0, count);
                    }
                }
                catch (System.IO.IOException ex) {
                    string message = "Could not send std in to executing command: " + ScpException.GetErrorText(ex);
                    throw new ScpException(ex, 305, message);
                }
            }
        }

        public void WriteBytes(byte[] data) {
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Unlike WriteStdIn, this drops the data when no channel is open rather than queuing it.
        /// </summary>
        public virtual void Write(byte[] data, int offset, int length) {
            if (Channel != null) {
                Channel.SendData(data, offset, length);
            }
        }

        /// <summary>
        /// A query, where IsQuery() is true, returns the current value. Setting a value returns an empty
        /// string, and options this class does not handle go to the base class.
        /// </summary>
        protected internal override string HandleOption(OptionReader option) {
            if (option.HasName("CommandEOL")) {
              if (option.IsQuery()) {
                return GetCommandEol();
              }
              SetCommandEol(option.GetValue());
            }
            else if (option.HasName("TerminalModes")) {
              if (option.IsQuery()) {
                return GetTerminalModes();
              }
              SetTerminalModes(option.GetValue());
            }
            else if (option.HasName("EncodedTerminalModes")) {
              if (option.IsQuery()) {
                // The raw bytes are mapped one character per byte through Latin-1, so a queried
                // value can be set back unchanged.
                return CertificateEncoding.FromLatin1Bytes(EncodedTerminalModes);
              }
              EncodedTerminalModes = CertificateEncoding.ToLatin1Bytes(option.GetValue());
            }
            else if (option.HasName("TerminalWidth")) {
              if (option.IsQuery()) {
                return "" + TerminalWidth;
              }
              TerminalWidth = option.GetInt32();
            }
            else if (option.HasName("TerminalHeight")) {
              if (option.IsQuery()) {
                return "" + TerminalHeight;
              }
              TerminalHeight = option.GetInt32();
            }
            else if (option.HasName("TerminalUsePixel")) {
              if (option.IsQuery()) {
                return "" + TerminalUsePixel;
              }
              TerminalUsePixel = option.GetBoolean();
            }
            else {
              return base.HandleOption(option);
            }    
            return "";
        }

        protected internal static string Nul = "\0";
        /// <summary>
        /// A single NUL character encoded through CertificateEncoding.ToLatin1Bytes.
        /// </summary>
        protected internal static byte[] NulBytes = CertificateEncoding.ToLatin1Bytes(Nul);

        /// <summary>
        /// Execute calls this first, so Closed from a previous command does not end WaitForExit
        /// early. Clearing the pending error keeps an earlier failure from being reported for the
        /// new run.
        /// </summary>
        public void ResetCommandState() {
            this.Command = "";
            Closed = false;
            ClearPendingError();
        }

        /*
        ** Notification that a channel has closed.
        */
        protected internal override void OnChannelClosed(SshChannel channel) {
            // Events for other channels sharing this connection are ignored. Setting Closed and
            // then calling PulseAll on StateLock lets WaitForExit stop looping.
            if (channel == Channel) {
                Closed = true;
                SessionLock.PulseAll(StateLock);
            }
        }

        /*
        ** Notification that data has arrived on a channel.
        */
        protected internal override void OnChannelData(SshChannel channel, DataArgs args) {
            if (channel == Channel) {
                // The payload is read as a length-prefixed byte string from the channel message.
                byte[] data = args.ReadStringBytes();
                if (StdOutStream != null) {
                    try {
                        StdOutStream.Write(data, 0, data.Length);
                    }
                    catch (System.IO.IOException ex) {
                        // After a write failure, error 304 is reported and the stream is dropped,
                        // so later data reaches only ReceiveStdout.
                        OnError(304, "Could not write to StdOutStream: " + ScpException.GetErrorText(ex));
                        StdOutStream = null;
                    }
                }
                if (Transform != null) data = Transform.StripEscapeSequences(data);
                this.ReceiveStdout(data);
            }
        }

        protected internal override void OnExtendedData(SshChannel channel, DataArgs args) {
           if (channel == Channel) {
                int dataType = args.ReadUInt32();
                // Only extended data type 1, the SSH stderr stream, is handled. Any other type is
                // reported as error 304, and its data is not read.
                if (dataType == 1) {
                  byte[] data = args.ReadStringBytes();
                  if (StdErrStream != null) {
                    try {
                      StdErrStream.Write(data, 0, data.Length);
                    }
                    catch (System.IO.IOException ex) {
                        OnError(304, "Could not write to StdErrStream: " + ScpException.GetErrorText(ex));
                        StdErrStream = null;
                    }
                  }
                  if (Transform != null) data = Transform.StripEscapeSequences(data);
                  ReceiveStderr(data);
                }
                else {
                  OnError(304, "Unexpected channel extended data type: " + dataType + ".");
                }
              }
        }

        /*
        ** Notification that a channel request has arrived.
        */
        protected internal override void OnChannelRequest(SshChannel channel, string request, DataArgs args, bool[] reply) {
            if (channel == Channel) {
                // The exit status is read as an unsigned 32-bit field and stored in the int
                // ExitStatus.
                if (request.Equals("exit-status")) {
                    ExitStatus = args.ReadUInt32();
                }
                else if (request.Equals("exit-signal")) {
                    // The exit-signal payload is read in field order, and only the signal name is
                    // kept as ExitSignal; the core-dumped flag, message and language are skipped.
                    this.ExitSignal = args.ReadString();
                    args.ReadBoolean();
                    args.ReadString("UTF-8");
                    args.ReadString();
                }
                else if (CanAnswerKeepalive() && request.Equals("keepalive@openssh.com")) {
                    reply[0] = false;
                    return;
                }
            }
            reply[0] = true;
        }
    }


    internal sealed class SessionCommand : ChannelCommandBase {

        private CommandEvents events = null;

        /// <summary>
        /// The owner becomes the event target when it implements CommandEvents. Blocking mode and
        /// thrown errors are switched on for every instance.
        /// </summary>
        public SessionCommand(object owner, object state) : base(owner, state) {
            if (owner is CommandEvents) {
                events = (CommandEvents)owner;
            }
            SetBlocking(true);
            SetThrowErrors(true);
        }

        public override void SetEventTarget(object target) {
            if (target is CommandEvents) {
                events = (CommandEvents)target;
            }
            base.SetEventTarget(target);
        }
        
        public override void ClearEventTargets() {
            events = null;
            base.ClearEventTargets();
        }

        protected internal override string HandleOption(OptionReader option) {
            if (option.HasName("CommandHasExited")) {
                // Reports Closed as "True" or "False", i.e., whether the channel close
                // notification has arrived.
                return "" + Closed;
            }
            else if (option.HasName("CloseStdIn")) {
                // Waits for the command to finish, then disconnects even if WaitForExit throws,
                // for example error 1001 on a dropped connection.
                try {
                  this.WaitForExit();
                }finally{
                  ((ChannelBase)this).Disconnect();
                }
            }   
            else {
                return base.HandleOption(option);
            }        
            return "";
        }

        public override void Execute(string command) {
            lock (StateLock){
                // Remembered before connecting, so the finally block disconnects again only if
                // this call opened the connection and Timeout is positive.
                bool disconnectWhenDone = !IsConnected() && Timeout > 0;
                if (command != null && command.Length > 0) {
                    try {
                        this.ResetCommandState();
                        // With LineEnd "\n", "ls" becomes "ls\n", while "ls\n" is left as it is.
                        if (!command.EndsWith(this.GetCommandEol())) {
                            command += this.GetCommandEol();
                        }
                        this.Command = command;

                        if (!IsConnected()) {
                            this.ChangeConnection(true);
                        }
                        // Spins on DoEvents with no limit of its own until the connection reports
                        // connected.
                        while (!IsConnected()) {
                            this.DoEvents();
                        }
                        // When Timeout is zero any existing connection state is torn down before the
                        // session channel is opened.
                        if (Timeout == 0) {
                            ((ChannelBase)this).Disconnect();
                        }
                        // Opens the session channel and starts "exec" with the full command text,
                        // line ending included. Queued stdin is then sent, followed by EOF, so the
                        // remote process sees the end of its input.
                        Channel = OpenChannel("session");
                        this.StartChannelService(Channel, "exec", this.Command);

                        this.PumpStdIn();

                        Channel.SendEof();

                        // When Timeout is zero the call returns without waiting for the exit, and
                        // ExitStatus and ExitSignal may still hold their reset or earlier values.
                        if (Timeout > 0) {
                            this.WaitForExit();
                        }
                        return;
                    }
                    catch (System.Exception ex) {
                        string message = "Error executing command: " + ScpException.GetErrorText(ex);
                        if (ex is ScpException && ((ScpException)ex).GetCode() == 301) {
                            message = ScpException.GetErrorText(ex);
                        }
                        // Every failure is passed to ReportError as error 1033; a 301 error keeps its own
                        // text without the "Error executing command" prefix.
                        ReportError(new ScpException(ex, 1033, message));
                        return;
                    }
                    finally {
                        // ChangeConnection(false) runs only when this call opened the connection.
                        // With a positive Timeout, Disconnect also runs, and ProcessPendingInput
                        // always runs last.
                        if (disconnectWhenDone) {
                          this.ChangeConnection(false);
                        }
                        if (Timeout > 0) {
                          ((ChannelBase)this).Disconnect();
                        }
                        this.ProcessPendingInput();
                    }
                }
            }
        }

        /*
        ** Waits until the command's channel has closed, then closes the channel.
        */
        private void WaitForExit() {
            lock (StateLock){
                // Each DoEvents pass processes incoming events until OnChannelClosed sets Closed; if the
                // connection drops first, the channel is dropped and error 1001 is thrown rather
                // than looping forever.
                while (!Closed) {
                    this.DoEvents();
                    if (!IsConnected()) {
                        // Clearing Channel here leaves WaitForExit's close step nothing to close.
                        Channel = null;
                        string message = "Command execution failed: server disconnected before the process exited.";
                        throw new ScpException(1001, message);
                    }
                }
                try {
                    if (Channel != null) {
                        Channel.Close();
                    }
                }
                catch (ScpException ex) {
                    // Errors from Close are reported through OnError instead of being thrown, so
                    // the finally block still clears Channel.
                    OnError(ex.GetCode(), ex.GetMessage());
                }
                finally {
                    // The channel is cleared even when Close fails, so later writes through Write or
                    // WriteStdIn are skipped or queued instead of going to a dead channel.
                    Channel = null;
                }
            }
        }

        /// <summary>
        /// Each notification override forwards to the CommandEvents target when one is set. Without
        /// a target, the notification is dropped.
        /// </summary>
        public override void OnConnected(int code, string description) {
            if (events != null) {
                events.FireConnected(code, description);
            }
        }


        public override void OnDisconnected(int code, string description) {
            if (events != null) {
                events.FireDisconnected(code, description);
            }
        }


        public override void OnError(int code, string description) {
            if (events != null) {
                events.FireError(code, description);
            }
        }


        public override void ReceiveStderr(byte[] data) {
            if (events != null) {
                events.FireStderr(data);
            }
        }


        public override void ReceiveStdout(byte[] data) {
            if (events != null) {
                events.FireStdout(data);
            }
        }
    }
}
