/*
 * Runs a TCP console that serves one client at a time on the owner's port. On connect it sends a
 * greeting, then loops while the socket stays connected. Each pass sends a one-byte keep-alive,
 * forwards at most one queued line from the owner's LogLines, and reads any pending bytes. Pending
 * bytes are treated as one command, trimmed, and matched by substring against a set of command
 * names that call back into the owning BBusComunication. The file also holds an address matcher,
 * callback delegate types and small data holders for module and input details.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Management;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Priority_Queue;
using System.Collections.Concurrent;
using System.Linq;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        private sealed partial class CommandState
        {
            /// <summary>
            /// Blocks the calling thread indefinitely once the listener starts, since the accept
            /// loop has no exit. Only one client is served at a time: the next AcceptSocket call
            /// waits until the current client's inner loop ends.
            /// </summary>
            internal void RunListener()
            {
                // Only written by the GetModuleInfo branch. It is declared here so every pass of
                // the loop reuses it.
                int address;
                // IPAddress.Any binds every local interface on the configured Port.
                var listener = new TcpListener(IPAddress.Any, this.Port);
                try
                {
                    // If Start throws, for example because the port is already bound, the method
                    // returns silently and no console is available.
                    listener.Start();
                }
                catch ( Exception )
                {
                    return;
                }

                // Shared across clients, so it holds the last dequeued line until the next one
                // replaces it.
                string logLine = "";

                while (true)
                {
                    using Socket client = listener.AcceptSocket();
                    // AcceptSocket blocks until a client arrives. The using declaration above
                    // disposes the socket when this outer iteration ends.
                    if (!client.Connected)
                    {
                        continue;
                    }

                    // Greeting line sent once per connection, ended with CRLF like every other
                    // line this loop sends.
                    client.Send(Encoding.UTF8.GetBytes("RICEZIONE\r\n"));

                    // Socket.Connected reflects the last send or receive. A keep-alive or log send
                    // that fails against a dropped peer is what turns it false and ends this loop.
                    while (client.Connected)
                    {
                        try
                        {
                            // A single zero byte sent on every pass. Errors are swallowed so the
                            // Connected check above decides when to stop.
                            byte[] keepAlive = new byte[1];
                            client.Send(keepAlive);
                        }
                        catch ( Exception )
                        {
                        }

                        // LogLines works as a FIFO: only the oldest entry is taken and removed,
                        // one per pass. A backlog of N lines therefore needs N passes to drain.
                        if (this.Owner.LogLines.Count > 0)
                        {
                            logLine = this.Owner.LogLines[0];
                            this.Owner.LogLines.RemoveAt(0);
                            // Null and empty entries are dequeued but not sent. The
                            // non-short-circuit & is harmless here because both operands are plain
                            // comparisons.
                            if (logLine != "" & logLine != null)
                            {
                                logLine = logLine + "\r\n";
                                try
                                {
                                    client.Send(Encoding.UTF8.GetBytes(logLine));
                                }
                                catch ( Exception )
                                {
                                }
                            }
                        }

                        // Receive is called only when bytes are already waiting, so the loop never
                        // blocks on a silent client and log lines keep flowing.
                        if (client.Available > 0)
                        {
                            // One Receive yields at most buff.Length bytes. Whatever arrived in
                            // that read is handled as a single command string, so two commands
                            // sent together are matched as one text.
                            var buff = new byte[CodeValues.to(121)];
                            long len = client.Receive(buff, buff.Length, SocketFlags.None);
                            if( len > 0 )
                            // A malformed command is dropped, and the next one is still served.
                            try
                            {
                                // Decoded as ASCII, so any non-ASCII byte becomes '?' before
                                // matching.
                                string command = Encoding.ASCII.GetString(buff, 0, (int)len);
                                // == Rimuove i caratteri spuri alla fine delle chiamate con parametri
                                command = command.Trim();
                                // Each Trim only strips from the two ends. Running the whitespace
                                // trim, the character trim and the newline trim in sequence
                                // removes mixed trailing runs that one pass alone would leave.
                                command = command.Trim((char)CodeValues.to(61));
                                command = command.Trim('\n');
                                command = command.Trim((char)CodeValues.to(61));
                                // Every check below is an independent if, so a command text that
                                // contains several names triggers each matching branch in order.
                                if (command.Contains("StopServer"))
                                {
                                    // Only logs a notice through the owner; nothing here stops the
                                    // listener or closes the socket.
                                    string mess_err = @"Stop server - Questo comando e' stato inviato dal cient TCP/IP connesso al device con indirizzo ip " + "=> [" + "]";
                                    this.Owner.LogMessageText(mess_err);
                                }

                                if (command.Contains("CloseComunication"))
                                {
                                    this.Owner.CloseComunication();
                                }

                                if (command.Contains("ConnectToTheBBusSerialPort"))
                                {
                                    this.Owner.ReportStatusInBackground();
                                }

                                if (command.Contains("CloseALL"))
                                {
                                    this.Owner.CloseALL();
                                }

                                if (command.Contains("ApplicationUpLoadLauncher0"))
                                {
                                    // The 0 and 1 suffixes of this name switch isLogEnabled on and
                                    // off, and each branch echoes the command name to the log.
                                    this.Owner.isLogEnabled = true;
                                    string rx_tmp = @"ApplicationUpLoadLauncher0";
                                    this.Owner.LogMessageText(rx_tmp);
                                }

                                if (command.Contains("LouversCorrectFormatting0"))
                                {
                                    // The same pairing as above for isRecording: suffix 0 sets it,
                                    // suffix 1 clears it.
                                    this.Owner.isRecording = true;
                                    string rx_tmp = @"LouversCorrectFormatting0";
                                    this.Owner.LogMessageText(rx_tmp);
                                }

                                if (command.Contains("LouversCorrectFormatting1"))
                                {
                                    this.Owner.isRecording = false;
                                    string rx_tmp = @"LouversCorrectFormatting1";
                                    this.Owner.LogMessageText(rx_tmp);
                                }

                                if (command.Contains("ApplicationUpLoadLauncher1"))
                                {
                                    this.Owner.isLogEnabled = false;
                                    string rx_tmp = @"ApplicationUpLoadLauncher1";
                                    this.Owner.LogMessageText(rx_tmp);
                                }

                                if (command.Contains("DisableLoggerData"))
                                {
                                    // Disabling also clears isStarted. The enable branch below
                                    // does not set it back.
                                    this.Owner.LoggingOn = false;
                                    this.Owner.LogMessageText(@"DisableLoggerData");
                                    this.Owner.isStarted = false;
                                }

                                if (command.Contains("EnableLoggerData"))
                                {
                                    this.Owner.LoggingOn = true;
                                    string rx_tmp = @"EnableLoggerData";
                                    this.Owner.LogMessageText(rx_tmp);
                                    // The log file is opened after LoggingOn is set, so the owner
                                    // already sees logging as on when the writer opens.
                                    this.Owner.OpenWriteLog();
                                }

                                if (command.Contains("Status_RequestModule"))
                                {
                                    // Expected form is name;module, for example
                                    // "Status_RequestModule;12" giving RequestModuleStatus(12).
                                    // Any other part count is ignored, and non-numeric text throws
                                    // into the outer catch.
                                    string[] parts = command.Split(';');
                                    if (parts.Length == 2)
                                    {
                                        this.Owner.RequestModuleStatus(System.Convert.ToInt16(parts[1]));
                                    }
                                }

                                if (command.Contains("SwitchOn_Output"))
                                {
                                    // Expected form is name;address;byte;byte, for example
                                    // "SwitchOn_Output;300;2;1" giving SwitchOutput(300, 2, 1). A
                                    // text containing SwitchOn_Output_Simula_Premuto also matches
                                    // here but has three parts, so only the branch below acts on
                                    // it.
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 4)
                                    {
                                        // Convert.ToByte throws OverflowException for values above
                                        // 255, which skips this and all later branches for the
                                        // command.
                                        this.Owner.SwitchOutput(Convert.ToInt64(outp[1]), System.Convert.ToByte(outp[2]), System.Convert.ToByte(outp[3]));
                                    }
                                }

                                if (command.Contains("SwitchOn_Output_Simula_Premuto"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        this.Owner.SwitchOutput_ButtonSimulation(
                                            Convert.ToInt16(outp[1]),
                                            System.Convert.ToByte(outp[2]));
                                    }
                                }

                                if (command.Contains("SwitchLouverMoveUpDown"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        this.Owner.SwitchLouverMoveUpDown(Convert.ToInt16(outp[1]),
                                                                        System.Convert.ToByte(outp[2]));
                                    }
                                }

                                // The explicit exclusion keeps a SwitchLouverMoveUpDown command
                                // from also driving SwitchLouver, since both split into three
                                // parts.
                                if (command.Contains("SwitchLouver") && !command.Contains("SwitchLouverMoveUpDown"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        this.Owner.SwitchLouver(Convert.ToInt16(outp[1]),
                                                             System.Convert.ToByte(outp[2]));
                                    }
                                }

                                if (command.Contains("SwitchDimmer"))
                                {
                                    string[] outp = command.Split(';');
                                    // SwitchDimmerRGB texts also contain SwitchDimmer, but they
                                    // split into six parts. The count of five keeps this branch
                                    // from acting on them.
                                    if (outp.Length == 5)
                                    {
                                        this.Owner.SwitchDimmer(Convert.ToInt16(outp[1]),
                                                             System.Convert.ToByte(outp[2]),
                                                             System.Convert.ToByte(outp[3]),
                                                             System.Convert.ToByte(outp[4]));
                                    }
                                }

                                if (command.Contains("SwitchDimmerRGB"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 6)
                                    {
                                        this.Owner.SwitchDimmerRGB(Convert.ToInt16(outp[1]),
                                                                Convert.ToByte(outp[2]),
                                                                Convert.ToByte(outp[3]),
                                                                Convert.ToByte(outp[4]),
                                                                Convert.ToByte(outp[5]));
                                    }
                                }

                                if (command.Contains("SetThermostatSetPoint"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        this.Owner.SetThermostatSetPoint(Convert.ToInt16(outp[1]),
                                                                        Convert.ToDouble(outp[2]));
                                    }
                                }

                                if (command.Contains("SetThermostatSpRh"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        this.Owner.SetThermostatSpRh(Convert.ToInt16(outp[1]),
                                                                    Convert.ToByte(outp[2]));
                                    }
                                }

                                if (command.Contains("SetThermostatMode"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        // The comparison is exact and case-sensitive. Only "Off"
                                        // selects Off, and every other value, including "off",
                                        // selects Cool.
                                        ThermoStatus mode = ThermoStatus.Cool;
                                        if (outp[2] == "Off")
                                        {
                                            mode = ThermoStatus.Off;
                                        }

                                        this.Owner.SetThermostatMode(Convert.ToInt16(outp[1]),
                                                                    mode);
                                    }
                                }

                                if (command.Contains("SetThermostatSeason"))
                                {
                                    string[] outp = command.Split(';');
                                    if (outp.Length == 3)
                                    {
                                        // Likewise, only the exact text "Summer" selects Summer,
                                        // and anything else falls back to Winter.
                                        ThermoStatus season = ThermoStatus.Winter;
                                        if (outp[2] == "Summer")
                                        {
                                            season = ThermoStatus.Summer;
                                        }

                                        this.Owner.SetThermostatSeason(Convert.ToInt16(outp[1]),
                                                                    season);
                                    }
                                }

                                if (command.Contains("GetModuleInfo"))
                                {
                                    int moduleCount = this.Owner.modules.Count;
                                    string rx_tmp = @"Adr;Nome;Descrizione;Codice;H;L;Modello;Tentativi";
                                    // Each module adds a CRLF and then Mac, the computed address,
                                    // Code, Model and Description, each followed by ';'. With no
                                    // modules the loop adds nothing.
                                    for (int i = 0; i < moduleCount; i++)
                                    {
                                        ModuleInfo module = this.Owner.modules[i];
                                        // The combined address is built from the high and low
                                        // address bytes with the high byte scaled by a fixed
                                        // factor.
                                        address = module.AdrH * CodeValues.to(7) + module.AdrL;
                                        rx_tmp += "\r\n";
                                        rx_tmp += module.Mac;
                                        rx_tmp += ";";
                                        rx_tmp += address;
                                        rx_tmp += ";";
                                        rx_tmp += module.Code;
                                        rx_tmp += ";";
                                        rx_tmp += module.Model;
                                        rx_tmp += ";";
                                        rx_tmp += module.Description;
                                        rx_tmp += ";";
                                    }

                                    if (moduleCount == 0)
                                    {
                                        // Appended right after the header with no line break in
                                        // between.
                                        rx_tmp += @"NOT FOUND";
                                    }

                                    rx_tmp += @"";

                                    // The table goes out through the owner's log routine, not
                                    // straight to this socket.
                                    this.Owner.LogMessageText(rx_tmp);
                                }

                                if (command.Contains("SetClockBroadcast"))
                                {
                                    this.Owner.SetClockBroadcast();
                                }

                                // The lowercase check makes the match case-insensitive. The
                                // argument is the second space-separated token:
                                // "GetAssociatedInputsList 1234" passes "1234". A command with no
                                // space throws IndexOutOfRangeException into the outer catch.
                                if (command.Contains("GetAssociatedInputsList") || command.ToLower().Contains("getassociatedinputslist"))
                                {
                                    string[] filtrato = command.Split(' ');
                                    if (this.Owner.dataReceivedHandler != null)
                                    {
                                        this.Owner.dataReceivedHandler.Invoke(filtrato[1]);
                                    }
                                }
                            }
                            catch ( Exception )
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds one target address in two forms: a high/low byte pair for module records and a
        /// single number for CommandConstants entries. Each matcher reads only its own form.
        /// </summary>
        private sealed class AddressFilter
        {
            public byte addressHigh;
            public byte addressLow;
            public long address;

            /// <summary>
            /// True only when both AdrH and AdrL equal the stored bytes. The high byte is checked
            /// first and a mismatch returns false at once.
            /// </summary>
            internal bool MatchesModule(ModuleInfo module)
            {
                if (module.AdrH == this.addressHigh)
                {
                    return module.AdrL == this.addressLow;
                }
                return false;
            }

            internal bool MatchesEcoAddress(CommandConstants eco)
            {
                // The long address is cast to int before comparing, so only its low 32 bits take
                // part.
                return eco._address == (int)this.address;
            }
        }

        /// <summary>
        /// Callback signature that takes one string. The other delegates below deliver addresses,
        /// statuses, alarms or readings to handlers outside this class.
        /// </summary>
        public delegate void BusToExternalCommunicationSocket(string rx);

        public delegate void ErrorResetEEpromHandler(long adr, byte location);

        public delegate void MotorStatusHandler(long address, MotorStatus status);

        public delegate void ResetEEpromPercentHandler(double percent);

        public delegate void SensorBatteryHandler(string voltage, SensorAlarm batteryAlarm);

        public delegate void SensorEndEnrollProcedure();

        public delegate void SensorEnrollHandler(SensorEnroll status);

        public delegate void SensorFindNewHandler(long adr);

        public delegate void SensorLuxChangedHandler(string lux);

        public delegate void SensorOpenCloseHandler(SensorAlarm status);

        public delegate void SensorPirHandler(SensorAlarm status);

        public delegate void SensorStartEnrollProcedure();

        public delegate void SensorTemperatureChangedHandler(string temp);

        public delegate void SensorVibrHandler(SensorAlarm status);
    }

    /// <summary>
    /// Carries a raw received byte array. The property stores and returns the same array reference,
    /// so changes made by the sender after raising the event are visible to handlers.
    /// </summary>
    public class DataReceivedEventArgs: EventArgs
    {
        private byte[] dataStream;

        public byte[] DataStream
        {
            get
            {
                return this.dataStream;
            }
            set
            {
                this.dataStream = value;
            }
        }
    }

    /// <summary>
    /// Describes a module model with its input and output counts, each held in a byte and so
    /// limited to 0–255.
    /// </summary>
    public class ModuleConfiguration
    {
        public byte AvailableInputs
        {
            get
            {
                return this.availableInputs;
            }
            set
            {
                this.availableInputs = value;
            }
        }

        public byte AvailableOutputs
        {
            get
            {
                return this.availableOutputs;
            }
            set
            {
                this.availableOutputs = value;
            }
        }

        public ModuleModel Model
        {
            get
            {
                return this.model;
            }
            set
            {
                this.model = value;
            }
        }

        private byte availableInputs;
        private byte availableOutputs;
        private ModuleModel model;

        /// <summary>
        /// Fixed lookup from six known input values to results; for example 161 gives 56 and 163
        /// gives -59. Any unlisted input gives -1, and no listed input maps to -1, so -1 alone
        /// marks an unmatched value.
        /// </summary>
        internal static int SelectValue(int value)
        {
            switch (value)
            {
                case 154:
                    return 55;
                case 156:
                    return 62;
                case 161:
                    return 56;
                case 163:
                    return -59;
                case 166:
                    return 15;
                case 169:
                    return 14;
                default:
                    return -1;
            }
        }
    }

    /// <summary>
    /// Pairs a long module address with a byte input number. Both properties read and write their
    /// backing fields directly with no checks.
    /// </summary>
    public class AssociatedInputs
    {
        public long Address
        {
            get
            {
                return this.address;
            }
            set
            {
                this.address = value;
            }
        }

        public byte Input
        {
            get
            {
                return this.input;
            }
            set
            {
                this.input = value;
            }
        }

        private long address;
        private byte input;
    }
}
