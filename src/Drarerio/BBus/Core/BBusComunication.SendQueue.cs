/*
 * Builds outgoing byte frames from slash-separated text commands and passes workers and loops to
 * SafeInvoke. LoadTxBrain parses a command, fills a new frame and hands it to LoadTx. LoadTx wraps
 * the frame in a fresh SerialPortPump whose Owner is this instance and schedules PumpSerial.
 * DispatchFrame and RaiseDataReceived follow the same pattern with a PacketBuilder or
 * IncomingPacketParser, so no worker object is shared between calls. The send timer handler stops
 * sendTimer, schedules SendQueuedPackets and starts the timer again, while RentBuffer and
 * ReturnBuffer share bufferPool.
 */
using System;
using System.Timers;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        /// <summary>
        /// Wraps one frame in a new PacketBuilder, setting Payload and Owner before BuildPacket is
        /// handed to SafeInvoke; a new builder per call keeps frames from different calls apart.
        /// </summary>
        private void DispatchFrame(byte[] frame)
        {
            PacketBuilder builder = new PacketBuilder();
            builder.Payload = frame;
            builder.Owner = this;
            SafeInvoke(builder.BuildPacket);
        }

        /// <summary>
        /// Turns a command such as "t/1/2/3/4" into a frame and queues it with LoadTx. It returns
        /// -1 for a null or blank message, or for an "m" command whose field 3 is "baud115200". It
        /// returns 1 for a raw frame from the first letter group and 3 for a built frame from the
        /// second group. It returns 0 for fewer than five fields, an unknown letter, or a
        /// second-group command with more than five fields. Malformed numeric fields throw from
        /// Convert.ToByte instead of returning a code.
        /// </summary>
        public int LoadTxBrain(string msg, byte productcode)
        {
            // The message is logged before any check, so rejected and null messages are logged
            // too; concatenating a null string yields empty text rather than throwing.
            LogMessageText("msg:" + msg + " product:" + productcode.ToString());

            if (msg == null || string.IsNullOrEmpty(msg.Trim()))
                return -1;

            byte[] SendBytes;

            if (msg.Length > 0)
            {
                // Fields are counted after splitting on '/', so "t/1/2/3/4" gives five: the letter
                // at index 0 and four values. Empty fields from doubled or trailing slashes still
                // count, and Convert.ToByte throws on them if they are read.
                string[] Commands = msg.Split('/');
                // Both letter groups need at least five fields; shorter commands fall through to
                // the return of 0.
                if (Commands.Length > 4)
                {
                    if (Commands[0] == "t" || Commands[0] == "n" || Commands[0] == "c" || Commands[0] == "e" || Commands[0] == StringTable.tk(13565))
                    {
                        SendBytes = new byte[CodeValues.to(8)];

                        // The fields after the letter are copied by position into a zeroed frame.
                        // Positions past the last field stay 0. Each copied field goes through
                        // Convert.ToByte, which throws FormatException for non-numeric text and
                        // OverflowException above 255.
                        for (int i = 0; i < CodeValues.to(8); i++)
                        {
                            SendBytes[i] = 0;
                            // For "t/1/2/3/4" this gives bytes 1, 2, 3 and 4 at positions 0 to 3.
                            // Fields beyond the frame length are ignored because the loop stops at
                            // the frame length.
                            if (i + 1 < Commands.Length)
                                SendBytes[i] = Convert.ToByte(Commands[i + 1]);
                        }

                        // LoadTx returns nothing, so the 1 below only means a frame was built and
                        // passed on, not that it was sent.
                        LoadTx(SendBytes);
                        return 1;
                    }

                    if (Commands[0] == "o" || Commands[0] == "v" || Commands[0] == "a" || Commands[0] == "m" || Commands[0] == "d" || Commands[0] == "p" || Commands[0] == "r" || Commands[0] == StringTable.tk(13537) || Commands[0] == StringTable.tk(14109))
                    {
                        // This group needs exactly five fields, and more fields return 0 without
                        // building anything. Letters with no branch below, such as "o", "d" and
                        // "r", send just the header with the rest zeroed and still return 3.
                        if (Commands.Length == 5)
                        {
                            SendBytes = new byte[CodeValues.to(8)];
                            // Every built frame starts with the start byte and the PC's address, like
                            // every other frame the library sends, then 0. Later steps may read byte
                            // 3, so the header must be written first.
                            SendBytes[0] = (byte)CodeValues.to(9);
                            SendBytes[1] = (byte)CodeValues.to(10);
                            SendBytes[2] = 0;
                            SendBytes[3] = 0;

                            // For "v", field 1 selects the layout and field 2 goes to byte 4.
                            // Example: "v/0/5/7/9" puts 5 in byte 4, 2 in byte 5, 2 at position
                            // CodeValues.to(15), 7 at position CodeValues.to(17) and 9 at position
                            // CodeValues.to(53).
                            if (Commands[0] == "v")
                            {
                                SendBytes[4] = Convert.ToByte(Commands[2]);
                                byte mode = Convert.ToByte(Commands[1]);
                                switch (mode)
                                {
                                    case 0x0:
                                        SendBytes[5] = 2;
                                        SendBytes[CodeValues.to(14)] = (byte)CodeValues.to(52);
                                        SendBytes[CodeValues.to(15)] = 2;
                                        SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[3]);
                                        SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        break;
                                    // Mode 1 ignores fields 3 and 4 and writes zeros to the value
                                    // positions.
                                    case 0x1:
                                        SendBytes[5] = 2;
                                        SendBytes[CodeValues.to(14)] = (byte)CodeValues.to(54);
                                        SendBytes[CodeValues.to(15)] = 0;
                                        SendBytes[CodeValues.to(17)] = 0;
                                        SendBytes[CodeValues.to(53)] = 0;
                                        break;
                                    case 0x2:
                                        SendBytes[5] = 2;
                                        SendBytes[CodeValues.to(14)] = (byte)CodeValues.to(55);
                                        SendBytes[CodeValues.to(15)] = 2;
                                        SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[3]);
                                        SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        break;
                                    // Modes other than 0, 1 and 2 are compared with further
                                    // CodeValues entries; a mode matching none of them leaves only
                                    // byte 4 set after the header.
                                    default:
                                        if (mode == CodeValues.to(48))
                                        {
                                            SendBytes[5] = 2;
                                            SendBytes[CodeValues.to(14)] = 3;
                                            SendBytes[CodeValues.to(15)] = 2;
                                            SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[3]);
                                            SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        }
                                        else if (mode == CodeValues.to(49))
                                        {
                                            // This mode clears byte 4 and moves field 2 to
                                            // position CodeValues.to(17). It reads field 3 as a
                                            // baud text rather than a number, and text other than
                                            // the two listed leaves position CodeValues.to(14) at
                                            // 0.
                                            SendBytes[4] = 0;
                                            SendBytes[5] = (byte)CodeValues.to(55);
                                            if (Commands[3] == "baud115200")
                                            {
                                                SendBytes[CodeValues.to(14)] = 3;
                                            }
                                            else if (Commands[3] == "baud57600")
                                            {
                                                SendBytes[CodeValues.to(14)] = 1;
                                            }
                                            SendBytes[CodeValues.to(15)] = 2;
                                            SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[2]);
                                            SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        }
                                        else if (mode == CodeValues.to(50))
                                        {
                                            SendBytes[5] = 2;
                                            SendBytes[CodeValues.to(14)] = 4;
                                            SendBytes[CodeValues.to(15)] = 0;
                                            SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[3]);
                                            SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        }
                                        else if (mode == CodeValues.to(51))
                                        {
                                            SendBytes[5] = 2;
                                            SendBytes[CodeValues.to(14)] = 1;
                                            SendBytes[CodeValues.to(15)] = 2;
                                            SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[3]);
                                            SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                        }
                                        break;
                                }
                            }
                            else if (Commands[0] == "a")
                            {
                                // For "a", fields 1 and 4 are not read, and field 2 fills byte 4.
                                SendBytes[4] = Convert.ToByte(Commands[2]);
                                SendBytes[5] = (byte)CodeValues.to(24);
                                // The "setzero" text writes 4 in place of a number from field 3.
                                if (Commands[3] == "setzero")
                                    SendBytes[CodeValues.to(14)] = 4;
                                else
                                    SendBytes[CodeValues.to(14)] = Convert.ToByte(Commands[3]);
                                SendBytes[CodeValues.to(15)] = 0;
                            }
                            else if (Commands[0] == "m")
                            {
                                // This check comes before any field is parsed, so such a command
                                // returns -1 and nothing is queued; any other field 3 must be
                                // numeric.
                                if (Commands[3] == "baud115200")
                                    return -1;
                                SendBytes[4] = Convert.ToByte(Commands[2]);
                                SendBytes[5] = (byte)CodeValues.to(56);
                                SendBytes[CodeValues.to(14)] = Convert.ToByte(Commands[3]);
                                SendBytes[CodeValues.to(15)] = 1;
                                SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[4]);
                            }
                            else if (Commands[0] == "p")
                            {
                                // For "p", only field 2 is read. Byte 5 is chosen from productcode
                                // and stays 0 when the code matches none of the listed values.
                                SendBytes[4] = Convert.ToByte(Commands[2]);
                                if (productcode == CodeValues.to(16))
                                    SendBytes[5] = 3;
                                else if (productcode == CodeValues.to(19) || productcode == CodeValues.to(20))
                                    SendBytes[5] = 4;
                                else if (productcode == CodeValues.to(21) || productcode == CodeValues.to(22) || productcode == CodeValues.to(23))
                                    SendBytes[5] = 5;
                                SendBytes[CodeValues.to(14)] = 2;
                                SendBytes[CodeValues.to(15)] = 1;
                                SendBytes[CodeValues.to(17)] = (byte)CodeValues.to(18);
                            }
                            else if (Commands[0] == StringTable.tk(13537))
                            {
                                SendBytes[4] = Convert.ToByte(Commands[2]);
                                // Which fields are used depends on productcode. The first group
                                // reads fields 3 and 4, while the second reads fields 1 and 4 and
                                // writes a fixed 1. Any other product leaves only byte 4 set.
                                if (productcode == CodeValues.to(21) || productcode == CodeValues.to(22) || productcode == CodeValues.to(23))
                                {
                                    SendBytes[5] = 5;
                                    SendBytes[CodeValues.to(14)] = 1;
                                    SendBytes[CodeValues.to(15)] = 3;
                                    SendBytes[CodeValues.to(17)] = 1;
                                    SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[3]);
                                    SendBytes[CodeValues.to(6)] = Convert.ToByte(Commands[4]);
                                }
                                else if (productcode == CodeValues.to(16) || productcode == CodeValues.to(57))
                                {
                                    SendBytes[5] = 3;
                                    SendBytes[CodeValues.to(14)] = 1;
                                    SendBytes[CodeValues.to(15)] = 3;
                                    SendBytes[CodeValues.to(17)] = Convert.ToByte(Commands[1]);
                                    SendBytes[CodeValues.to(53)] = Convert.ToByte(Commands[4]);
                                    SendBytes[CodeValues.to(6)] = 1;
                                }
                            }
                            // Every second-group command that reaches this point is queued, even
                            // when no branch filled bytes past the header.
                            LoadTx(SendBytes);
                            return 3;
                        }
                        return 0;
                    }
                }
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Mirrors DispatchFrame for incoming data: a new parser per frame, with Owner and Frame
        /// set before ParseFrame is handed to SafeInvoke.
        /// </summary>
        private void RaiseDataReceived(byte[] frame)
        {
            IncomingPacketParser parser = new IncomingPacketParser();
            parser.Owner = this;
            parser.Frame = frame;
            SafeInvoke(parser.ParseFrame);
        }

        /// <summary>
        /// Takes a buffer from bufferPool when one is available and otherwise allocates a 58-byte
        /// one; a pooled buffer keeps whatever length it had when it was returned.
        /// </summary>
        private byte[] RentBuffer()
        {
            if (bufferPool.TryTake(out byte[] result))
                return result;
            // if none from bag, return new buffer
            return new byte[58];
        }

        private void ReturnBuffer(byte[] buffer)
        {
            // Clearing on return means a buffer handed out again by RentBuffer starts zeroed, so
            // bytes from an old frame cannot carry into a new one. The caller must not keep using
            // the buffer after returning it, since it may be rented again.
            Array.Clear(buffer, 0, buffer.Length);
            bufferPool.Add(buffer);
        }

        /// <summary>
        /// Each call gets its own SerialPortPump holding the buffer as Template. When Template
        /// reads back null, nothing is scheduled and no error reaches the caller.
        /// </summary>
        public void LoadTx(byte[] buffer)
        {
            SerialPortPump pump = new SerialPortPump();
            pump.Owner = this;
            pump.Template = buffer;
            if (pump.Template != null)
                SafeInvoke(pump.PumpSerial);
        }

        private void OnSendTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped while the send is scheduled and started again afterwards, so
            // elapsed events cannot pile up while scheduling runs. Starting it again also resets
            // the full interval from this point.
            sendTimer.Stop();
            SendQueuedPacketsInBackground();
            sendTimer.Start();
        }

        /// <summary>
        /// Runs SendQueuedPackets through SafeInvoke; the timer handler calls it between stopping
        /// and restarting sendTimer.
        /// </summary>
        private void SendQueuedPacketsInBackground()
        {
            SafeInvoke(SendQueuedPackets);
        }

        /// <summary>
        /// Runs PollLoop through the same SafeInvoke wrapper used for sending.
        /// </summary>
        private void PollLoopInBackground()
        {
            SafeInvoke(PollLoop);
        }
    }
}
