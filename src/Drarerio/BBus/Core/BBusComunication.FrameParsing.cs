/*
 * Collects incoming bus text until a frame delimiter arrives, then splits it into frames of
 * numeric fields, turns each frame into a byte array, bumps the owner's byte and packet counters,
 * and routes the bytes by DeviceKind to DispatchFrame or RaiseDataReceived before ProcessFrame.
 * PacketBuilder turns a received payload into one or more fixed-size packets for
 * RaiseDataReceived, and IncomingPacketParser hands frames to the owner's event or string handler.
 * SerialPortPump copies a template into a rented buffer and enqueues it on PacketQueue.
 * AutoAdrRequest stores address settings on the owner and loads a request packet through LoadTx.
 * The remaining small classes capture one value so that one of their methods can serve as a match
 * predicate.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication
    {
        private sealed partial class RxStringState
        {
            /// <summary>
            /// Appends Message to the owner's shared receiveBuffer and returns early while no
            /// complete frame is present, so partial text carries over to the next call. Once the
            /// delimiter test passes, it queues a broadcast of the raw text, parses every frame and
            /// finally empties the buffer.
            /// </summary>
            internal void ProcessReceived()
            {
                this.Owner.receiveBuffer = string.Concat(this.Owner.receiveBuffer, this.Message);
                Debug.Write(this.Message);
                // For a buffer longer than the CodeValues threshold, a character near the end must
                // be the frame delimiter, the same character later used for splitting. Otherwise
                // the method waits for more text.
                if (this.Owner.receiveBuffer.Length > CodeValues.to(5) && this.Owner.receiveBuffer[this.Owner.receiveBuffer.Length - CodeValues.to(0)] != CodeValues.to(43))
                {
                    return;
                }
                // This catches buffers that do not contain the delimiter at all, including short
                // ones that skip the length test above.
                if (!Enumerable.Contains(this.Owner.receiveBuffer, (char)CodeValues.to(43)))
                {
                    return;
                }
                // The WaitCallback is created on first use and reused for later broadcasts from
                // this instance.
                if (this.Callback == null)
                {
                    this.Callback = new WaitCallback(this.BroadcastReceived);
                }
                // The work item gets the complete text as it is now, because the buffer is
                // cleared at the end of this method.
                ThreadPool.QueueUserWorkItem(this.Callback, this.Owner.receiveBuffer);

                Debug.WriteLine("");
                // A StringTable token is stripped and the text trimmed before splitting on the
                // delimiter. The loop bound below stops short of the array's end, so the piece
                // after the last delimiter is not parsed as a frame.
                string[] frames = this.Owner.receiveBuffer.Replace(StringTable.tk(14621), "").Trim().Split(new char[] { (char)CodeValues.to(43) });
                Debug.WriteLine(string.Concat(StringTable.tk(16096), this.Owner.receiveBuffer));
                Debug.WriteLine("");

                // Each pass handles one frame in full: parse, count, route, log, then
                // ProcessFrame.
                for (int frameIndex = CodeValues.to(5); frameIndex < frames.Length - CodeValues.to(0); frameIndex += CodeValues.to(0))
                {
                    // The status text carries the total frame count, not the current index, so the
                    // same line is queued once for each frame.
                    this.Owner.QueueText(string.Concat(StringTable.tk(14619), (frames.Length - CodeValues.to(0)).ToString(), StringTable.tk(14655)));

                    // Fields are split on a second separator. The data array is sized from the
                    // field count less a CodeValues offset. A field that is empty or fails
                    // byte.TryParse, such as "300" or "x", leaves its slot at the default 0.
                    string[] fields = frames[frameIndex].Split(new char[] { (char)CodeValues.to(47) });
                    byte[] data = new byte[fields.Length - CodeValues.to(0)];
                    for (int fieldIndex = CodeValues.to(5); fieldIndex < fields.Length - CodeValues.to(0); fieldIndex += CodeValues.to(0))
                    {
                        if (fields[fieldIndex] != "")
                        {
                            byte value;
                            if (byte.TryParse(fields[fieldIndex], out value))
                            {
                                data[fieldIndex] = value;
                            }
                        }
                        // The counters are bumped once per field. If the addition throws, only
                        // RxByteCount is reset, and _globalbyte keeps its old value.
                        try
                        {
                            this.Owner.RxByteCount = this.Owner.RxByteCount + CodeValues.to(0);
                            this.Owner._globalbyte = this.Owner._globalbyte + CodeValues.to(0);
                        }
                        catch (Exception)
                        {
                            // Only RxByteCount is cleared here, so after an exception the two byte
                            // counters no longer agree.
                            this.Owner.RxByteCount = CodeValues.to(5);
                        }
                    }

                    try
                    {
                        // Runs once per frame after all its fields. An exception resets both
                        // packet counters together.
                        this.Owner._rxpacket = this.Owner._rxpacket + CodeValues.to(0);
                        this.Owner._globalpacket = this.Owner._globalpacket + CodeValues.to(0);
                    }
                    catch (Exception)
                    {
                        this.Owner._rxpacket = CodeValues.to(5);
                        this.Owner._globalpacket = CodeValues.to(5);
                    }

                    // DeviceKind decides the direction. One kind passes the frame to
                    // DispatchFrame, the other hands it to RaiseDataReceived. Any other kind does
                    // neither, but the frame is still logged and passed to ProcessFrame.
                    if ((int)this.Owner.DeviceKind == CodeValues.to(1))
                    {
                        this.Owner.LogMessageText(StringTable.tk(14650));
                        this.Owner.DispatchFrame(data);
                    }
                    else if ((int)this.Owner.DeviceKind == CodeValues.to(0))
                    {
                        this.Owner.LogMessageText(StringTable.tk(14675));
                        this.Owner.RaiseDataReceived(data);
                    }

                    // When a chosen byte of the frame equals a CodeValues marker, an extra status
                    // line is queued in addition to the byte dump below.
                    if (data != null && data.Length != 0 && data[CodeValues.to(5)] == CodeValues.to(18))
                    {
                        this.Owner.QueueText(StringTable.tk(14699));
                    }

                    // Builds a dump of every byte in data, each followed by a separator token,
                    // closed by another token and queued. ProcessFrame then gets the same array
                    // whatever DeviceKind chose above.
                    string text = StringTable.tk(14747);
                    for (int byteIndex = CodeValues.to(5); byteIndex < data.Length; byteIndex += CodeValues.to(0))
                    {
                        text = string.Concat(text, data[byteIndex].ToString(), StringTable.tk(14728));
                    }
                    text += StringTable.tk(14655);
                    this.Owner.QueueText(text);
                    this.Owner.ProcessFrame(data);
                }
                // Clearing only happens after a full parse. The early returns keep the text for
                // the next call.
                this.Owner.receiveBuffer = "";
            }

            /// <summary>
            /// Runs on a thread-pool thread. state is the buffer string captured when the work item
            /// was queued.
            /// </summary>
            internal void BroadcastReceived(object state)
            {
                this.Owner.BroadcastToClients((string)state);
            }
        }

        /// <summary>
        /// Owner and Payload must be set before BuildPacket is called.
        /// </summary>
        private sealed class PacketBuilder
        {
            public byte[] Payload;
            public BBusComunication Owner;

            /// <summary>
            /// One payload byte picks the branch, and some branches also test a second or third
            /// byte. Each branch writes a header code and selected payload bytes or constants into
            /// the packet and raises it one to four times. The payload and the final packet are
            /// logged even when no branch matched, in which case the logged packet is all zeros.
            /// </summary>
            internal void BuildPacket()
            {
                // One packet array is shared by every RaiseDataReceived in this call. Fields that a later
                // send does not overwrite keep the values from the previous send in the same
                // branch.
                byte[] packet = new byte[CodeValues.to(13)];
                // Within this branch, a second payload byte picks the code for the packet. A
                // sub-code that matches none of the cases leaves that slot at 0, and the packet is
                // still raised.
                if (this.Payload[CodeValues.to(13)] == CodeValues.to(1))
                {
                    packet[CodeValues.to(5)] = (byte)CodeValues.to(116);
                    packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];
                    if (this.Payload[CodeValues.to(14)] == CodeValues.to(0))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(51);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(11))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(48);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(12))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(50);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(55))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(1);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(52))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(5);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(54))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(0);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(42))
                    {
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(55);
                        // In this case only, the slot filled from one payload byte at the start of
                        // the branch is overwritten from a different payload byte.
                        packet[CodeValues.to(1)] = this.Payload[CodeValues.to(1)];
                    }
                    packet[CodeValues.to(11)] = this.Payload[CodeValues.to(17)];
                    packet[CodeValues.to(12)] = this.Payload[CodeValues.to(53)];
                    this.Owner.RaiseDataReceived(packet);
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(55))
                {
                    packet[CodeValues.to(5)] = (byte)CodeValues.to(116);
                    packet[CodeValues.to(0)] = (byte)CodeValues.to(49);
                    packet[CodeValues.to(1)] = this.Payload[CodeValues.to(17)];
                    // A sub-code other than the two tested leaves this slot at 0 before the packet
                    // is raised.
                    if (this.Payload[CodeValues.to(14)] == CodeValues.to(0))
                    {
                        packet[CodeValues.to(11)] = (byte)CodeValues.to(10);
                    }
                    else if (this.Payload[CodeValues.to(14)] == CodeValues.to(11))
                    {
                        packet[CodeValues.to(11)] = (byte)CodeValues.to(5);
                    }
                    packet[CodeValues.to(12)] = this.Payload[CodeValues.to(53)];
                    this.Owner.RaiseDataReceived(packet);
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(56))
                {
                    packet[CodeValues.to(5)] = (byte)CodeValues.to(117);
                    packet[CodeValues.to(0)] = (byte)CodeValues.to(5);
                    packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];
                    packet[CodeValues.to(11)] = this.Payload[CodeValues.to(14)];
                    packet[CodeValues.to(12)] = this.Payload[CodeValues.to(17)];
                    this.Owner.RaiseDataReceived(packet);
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(67))
                {
                    // This writes into Payload itself, so the array the field refers to changes,
                    // and the log at the end of the method shows the rewritten value.
                    if (this.Payload[CodeValues.to(14)] == CodeValues.to(12))
                    {
                        this.Payload[CodeValues.to(14)] = (byte)CodeValues.to(118);
                    }
                    packet[CodeValues.to(5)] = (byte)CodeValues.to(119);
                    packet[CodeValues.to(0)] = (byte)CodeValues.to(5);
                    packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];
                    packet[CodeValues.to(11)] = this.Payload[CodeValues.to(14)];
                    packet[CodeValues.to(12)] = this.Payload[CodeValues.to(17)];
                    this.Owner.RaiseDataReceived(packet);
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(11))
                {
                    // Both bytes must match, or nothing is raised in this branch. The four sends
                    // below differ only in their code slot and the payload byte placed in the last
                    // slot.
                    if (this.Payload[CodeValues.to(14)] == CodeValues.to(55) && this.Payload[CodeValues.to(17)] == CodeValues.to(65))
                    {
                        packet[CodeValues.to(5)] = (byte)CodeValues.to(120);
                        packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];
                        packet[CodeValues.to(11)] = (byte)CodeValues.to(5);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(0);
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(53)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(1);
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(6)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(11);
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(59)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(12);
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(60)];
                        this.Owner.RaiseDataReceived(packet);
                    }
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(12))
                {
                    if (this.Payload[CodeValues.to(14)] == CodeValues.to(55) && this.Payload[CodeValues.to(17)] == CodeValues.to(65))
                    {
                        packet[CodeValues.to(5)] = (byte)CodeValues.to(120);
                        packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];
                        packet[CodeValues.to(11)] = (byte)CodeValues.to(5);
                        packet[CodeValues.to(0)] = (byte)CodeValues.to(0);
                        // Computes (first byte × CodeValues factor + second byte) using integer
                        // division by a CodeValues divisor, so the fraction is dropped.
                        // Convert.ToByte throws OverflowException when the quotient is above 255;
                        // for example, a quotient of 300 throws before anything is raised.
                        packet[CodeValues.to(12)] = Convert.ToByte((this.Payload[CodeValues.to(53)] * CodeValues.to(7) + this.Payload[CodeValues.to(6)]) / CodeValues.to(12));
                        this.Owner.RaiseDataReceived(packet);
                    }
                }
                else if (this.Payload[CodeValues.to(13)] == CodeValues.to(13) && this.Payload[CodeValues.to(14)] == CodeValues.to(55))
                {
                    if (this.Payload[CodeValues.to(17)] == CodeValues.to(65))
                    {
                        packet[CodeValues.to(5)] = (byte)CodeValues.to(120);
                        packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(0);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(53)];
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(6)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(1);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(59)];
                        // This send puts a constant in the last slot instead of a payload byte, so
                        // the value from the previous send is replaced.
                        packet[CodeValues.to(12)] = (byte)CodeValues.to(5);
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(13);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(60)];
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(61)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(12);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(62)];
                        packet[CodeValues.to(12)] = (byte)CodeValues.to(5);
                        this.Owner.RaiseDataReceived(packet);
                    }
                    else if (this.Payload[CodeValues.to(17)] == CodeValues.to(66))
                    {
                        packet[CodeValues.to(5)] = (byte)CodeValues.to(120);
                        packet[CodeValues.to(1)] = this.Payload[CodeValues.to(12)];

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(0);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(53)];
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(6)];
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(1);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(59)];
                        // As in the sequence above, except that this one stops after three sends
                        // and its third send uses a different code.
                        packet[CodeValues.to(12)] = (byte)CodeValues.to(5);
                        this.Owner.RaiseDataReceived(packet);

                        packet[CodeValues.to(0)] = (byte)CodeValues.to(11);
                        packet[CodeValues.to(11)] = this.Payload[CodeValues.to(60)];
                        packet[CodeValues.to(12)] = this.Payload[CodeValues.to(61)];
                        this.Owner.RaiseDataReceived(packet);
                    }
                }

                // Both dumps join every byte with the same StringTable separator, and the two are
                // logged together as a single entry.
                string received = "";
                string sent = "";
                for (int index = CodeValues.to(5); index < this.Payload.Length; index += CodeValues.to(0))
                {
                    received = string.Concat(received, this.Payload[index].ToString(), StringTable.tk(14726));
                }
                for (int index = CodeValues.to(5); index < packet.Length; index += CodeValues.to(0))
                {
                    sent = string.Concat(sent, packet[index].ToString(), StringTable.tk(14726));
                }
                this.Owner.LogMessageText(string.Concat(StringTable.tk(14724), received, StringTable.tk(14760), sent));
            }
        }

        /// <summary>
        /// Owner and Frame must be set before ParseFrame is called.
        /// </summary>
        private sealed class IncomingPacketParser
        {
            public BBusComunication Owner;
            public byte[] Frame;

            /// <summary>
            /// DeviceKind is read once at the start. For one kind, the whole frame goes to the
            /// dataReceivedEventHandler event if it is long enough and not filtered out. For the
            /// other kind, five chosen bytes are formatted as text for dataReceivedHandler. Any
            /// other kind does nothing.
            /// </summary>
            internal void ParseFrame()
            {
                var kind = this.Owner.DeviceKind;
                if ((int)kind == CodeValues.to(0))
                {
                    // Frames shorter than the CodeValues minimum are dropped, and this also guards
                    // the index reads below.
                    if (this.Frame.Length < CodeValues.to(15))
                    {
                        return;
                    }
                    // A frame with this exact byte signature is never forwarded to
                    // dataReceivedEventHandler.
                    if (this.Frame[CodeValues.to(5)] == CodeValues.to(9)
                        && this.Frame[CodeValues.to(11)] == CodeValues.to(18)
                        && this.Frame[CodeValues.to(12)] == CodeValues.to(0)
                        && this.Frame[CodeValues.to(13)] == CodeValues.to(67)
                        && this.Frame[CodeValues.to(14)] == CodeValues.to(10))
                    {
                        return;
                    }
                    // Copying the delegate to a local first means a handler removed between the
                    // null check and the call cannot cause a null invocation.
                    EventHandler<DataReceivedEventArgs> handler = this.Owner.dataReceivedEventHandler;
                    if (handler == null)
                    {
                        return;
                    }
                    handler.Invoke(this.Owner, new DataReceivedEventArgs { DataStream = this.Frame });
                    return;
                }

                // The string path needs this device kind, a registered dataReceivedHandler and a
                // frame of exactly the CodeValues length. If any of these fails, nothing happens.
                if ((int)kind != CodeValues.to(1) || this.Owner.dataReceivedHandler == null || this.Frame.Length != CodeValues.to(13))
                {
                    return;
                }
                // Five bytes are picked out by CodeValues index and joined with the same
                // StringTable separator. The text is logged with a prefix, and then the unprefixed
                // text is passed to the handler.
                string text = string.Concat(new string[]
                {
                    this.Frame[CodeValues.to(5)].ToString(),
                    StringTable.tk(14756),
                    this.Frame[CodeValues.to(0)].ToString(),
                    StringTable.tk(14756),
                    this.Frame[CodeValues.to(1)].ToString(),
                    StringTable.tk(14756),
                    this.Frame[CodeValues.to(11)].ToString(),
                    StringTable.tk(14756),
                    this.Frame[CodeValues.to(12)].ToString()
                });
                this.Owner.LogMessageText(string.Concat(StringTable.tk(14754), text));
                this.Owner.dataReceivedHandler.Invoke(text);
            }
        }

        /// <summary>
        /// Owner and Template must be set before PumpSerial is called.
        /// </summary>
        private sealed class SerialPortPump
        {
            public BBusComunication Owner;
            public byte[] Template;

            internal void PumpSerial()
            {
                // "Not connected" is reported only when a port object exists but is closed, and
                // only without a LAN connection. A null port goes on to enqueue.
                if (!this.Owner.lanConnected && this.Owner.serialPort != null && !this.Owner.serialPort.IsOpen)
                {
                    if (this.Owner.busNotConnectHandler != null)
                    {
                        this.Owner.busNotConnectHandler.Invoke();
                    }
                    return;
                }
                // Buffer.BlockCopy copies Template.Length bytes at the CodeValues offsets and
                // throws ArgumentException when that range does not fit in the rented buffer.
                byte[] buffer = this.Owner.RentBuffer();
                Buffer.BlockCopy(this.Template, CodeValues.to(5), buffer, CodeValues.to(5), this.Template.Length);
                // The buffer is queued before it is logged. The log joins every byte of the rented
                // buffer, which includes any bytes past the template's length.
                this.Owner.PacketQueue.Enqueue(buffer);
                string text = string.Concat(StringTable.tk(14834), string.Join<byte>(StringTable.tk(14819), buffer));
                this.Owner.LogMessageText(string.Concat(StringTable.tk(14846), text));
                // The queued text carries an extra closing token that the logged text lacks.
                text += StringTable.tk(14817);
                this.Owner.QueueText(text);
            }
        }

        /// <summary>
        /// Used as a predicate over ModuleInfo, matching a module when both its high and low
        /// address bytes equal two entries of AddressBytes.
        /// </summary>
        private sealed class FrameAddressFilter
        {
            public byte[] AddressBytes;

            internal bool MatchesAddress(ModuleInfo module)
            {
                return module.AdrH == this.AddressBytes[CodeValues.to(0)] && module.AdrL == this.AddressBytes[CodeValues.to(1)];
            }

            /// <summary>
            /// Performs exactly the same comparison as MatchesAddress.
            /// </summary>
            internal bool MatchesAddressFallback(ModuleInfo module)
            {
                return module.AdrH == this.AddressBytes[CodeValues.to(0)] && module.AdrL == this.AddressBytes[CodeValues.to(1)];
            }
        }

        /// <summary>
        /// Holds an address as a long for matching CommandConstants items.
        /// </summary>
        private sealed class AddressedReading
        {
            public long Address;

            internal bool MatchesEcoAddress(CommandConstants item)
            {
                // The cast to int keeps only the low 32 bits, so an Address outside the int range
                // matches on those bits alone.
                return item._address == (int)this.Address;
            }
        }

        /// <summary>
        /// Matches a module on an exact high and low address byte pair held as separate fields.
        /// </summary>
        private sealed class ModuleAddressComparer
        {
            public byte AddrHigh;
            public byte AddrLow;

            internal bool MatchesAddressPair(ModuleInfo module)
            {
                return module.AdrH == this.AddrHigh && module.AdrL == this.AddrLow;
            }
        }

        /// <summary>
        /// The fields must be filled before ParseConfig is called. Text holds the addresses to
        /// ignore, and the two flags are copied to the owner.
        /// </summary>
        private sealed class AutoAdrRequest
        {
            public string Text;
            public BBusComunication Owner;
            public bool ShiftAddresses;
            public bool AutoAddress;

            /// <summary>
            /// Appends the parsed addresses to the owner's ignoredAddresses, stores both flags,
            /// resets IdleTicks and sets IsPaused, then builds a request packet and hands it to
            /// LoadTx. The owner's settings are all stored before the packet is loaded.
            /// </summary>
            internal void ParseConfig()
            {
                // A null or empty Text adds nothing, and the flags and the packet are still
                // applied.
                if (this.Text != null && this.Text != "")
                {
                    string[] parts = this.Text.Split(new char[] { (char)CodeValues.to(47) });
                    if (parts.Length != 0)
                    {
                        // Each part is parsed by FilterCache.Instance.ParseInt. AddRange appends,
                        // so addresses already in the list are kept and repeats pile up over
                        // several calls.
                        this.Owner.ignoredAddresses.AddRange(parts.Select<string, int>(FilterCache.Instance.ParseInt).ToList());
                    }
                }
                this.Owner.shiftAddresses = this.ShiftAddresses;
                this.Owner.autoAdrEnabled = this.AutoAddress;
                this.Owner.IdleTicks = CodeValues.to(5);
                // IsPaused comes from comparing a CodeValues constant with zero, not from a
                // literal.
                this.Owner.IsPaused = CodeValues.to(0) != 0;

                // The packet size and each byte are fixed CodeValues constants, so every call
                // loads an identical packet.
                byte[] packet = new byte[CodeValues.to(8)];
                packet[CodeValues.to(5)] = (byte)CodeValues.to(9);
                packet[CodeValues.to(0)] = (byte)CodeValues.to(10);
                packet[CodeValues.to(1)] = (byte)CodeValues.to(5);
                packet[CodeValues.to(11)] = (byte)CodeValues.to(5);
                packet[CodeValues.to(12)] = (byte)CodeValues.to(5);
                packet[CodeValues.to(13)] = (byte)CodeValues.to(69);
                packet[CodeValues.to(14)] = (byte)CodeValues.to(1);
                packet[CodeValues.to(15)] = (byte)CodeValues.to(5);
                this.Owner.LoadTx(packet);
            }
        }

        /// <summary>
        /// Matches modules against an address pair taken from later positions of a byte array.
        /// </summary>
        private sealed class TailAddressFilter
        {
            public byte[] TailAddressBytes;

            internal bool MatchesTailAddress(ModuleInfo module)
            {
                // Same pair comparison as FrameAddressFilter, but it reads the address from two later
                // positions in the array.
                return module.AdrH == this.TailAddressBytes[CodeValues.to(11)] && module.AdrL == this.TailAddressBytes[CodeValues.to(12)];
            }
        }

        /// <summary>
        /// Matches a module on its Mac value, compared as a long.
        /// </summary>
        private sealed class ModuleMacFilter
        {
            public long MacAddress;

            internal bool MatchesMac(ModuleInfo module)
            {
                return module.Mac == this.MacAddress;
            }

            /// <summary>
            /// Performs exactly the same comparison as MatchesMac.
            /// </summary>
            internal bool MatchesMacAddress(ModuleInfo module)
            {
                return module.Mac == this.MacAddress;
            }
        }

        /// <summary>
        /// Captures an id so that MatchesId can serve as an equality predicate over ints.
        /// </summary>
        private sealed class AddressRequest
        {
            public int ExpectedId;

            internal bool MatchesId(int value)
            {
                return value == this.ExpectedId;
            }
        }

        /// <summary>
        /// Captures a count so that MatchesCount can serve as an equality predicate over ints.
        /// </summary>
        private sealed class AddressAssignment
        {
            public int ExpectedCount;

            internal bool MatchesCount(int value)
            {
                return value == this.ExpectedCount;
            }
        }

        /// <summary>
        /// Captures an index so that MatchesIndex can serve as an equality predicate over ints.
        /// </summary>
        private sealed class AddressRelease
        {
            public int ExpectedIndex;

            internal bool MatchesIndex(int value)
            {
                return value == this.ExpectedIndex;
            }
        }

        private sealed partial class AdrChangeContext
        {
            /// <summary>
            /// The new address and the MAC are kept as strings here, together with the owning
            /// instance.
            /// </summary>
            public string NewAddress;
            public string Mac;
            public BBusComunication Owner;
        }
    }
}
