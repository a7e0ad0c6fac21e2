/*
 * Runs a background send loop that takes frames off a shared packet queue and sends them. For two
 * frame kinds it stamps a checksum first, then writes to the serial port or, on a LAN link, hands
 * the frame to SendFrame. The loop then sleeps for an interval chosen per pass. Frame builders put
 * fixed frames on that queue through LoadTx, and each dequeued buffer goes back through
 * ReturnBuffer. The send counters updated here feed ReportStatus, which builds a text dump of port
 * settings, counters and queued frames. Helpers trim the log buffer, reset discovered modules,
 * start a TCP listener and hold USB port and type pairs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        #region 方法
        /// <summary>
        /// Repeats until IsTransmitting turns true, handling at most one queued frame per pass and
        /// then sleeping currentInterval milliseconds. It exits at once if serialPort is null.
        /// </summary>
        private void PollLoop()
        {
            // Carries over between passes: when the port is open but the queue is empty, no branch
            // sets it, so the previous pass's interval is reused.
            int currentInterval = DefaultInterval; // local variable

            while (!IsTransmitting)
            {
                // Checked on every pass, so clearing serialPort elsewhere ends the loop at the
                // next pass.
                if (serialPort == null)
                {
                    return;
                }

                if (!serialPort.IsOpen && !lanConnected)
                {
                    // When the port is closed and no LAN connection is up, queued frames are not sent:
                    // one frame is dropped and returned to the pool on each pass, and the
                    // disconnect handler is raised for each one.
                    if (PacketQueue.TryDequeue(out byte[] dropped))
                    {
                        ReturnBuffer(dropped);
                        currentInterval = CodeValues.to(6);
                        if (busNotConnectHandler != null)
                        {
                            busNotConnectHandler();
                        }
                    }
                    else
                    {
                        // Nothing left to drop, so the loop falls back to the normal polling pace.
                        currentInterval = DefaultInterval;
                    }
                }
                else if (PacketQueue.Count > 0)
                {
                    // Queue size is logged before the dequeue; the log just below shows it after,
                    // so the two normally differ by one.
                    QueueText(string.Concat(StringTable.tk(15588), PacketQueue.Count, "\r\n"));

                    if (PacketQueue.TryDequeue(out byte[] frame))
                    {
                        try
                        {
                            QueueText(string.Concat("Queue num:", PacketQueue.Count, "\r\n"));

                            // Only three leading command bytes are accepted. Any other frame is
                            // logged as a wrong command and the loop waits the CodeValues.to(6)
                            // interval.
                            if (frame[0] == CodeValues.to(9)
                              || frame[0] == CodeValues.to(30)
                              || frame[0] == CodeValues.to(78))
                            {
                                currentInterval = (frame[CodeValues.to(8)] == 0) ? DefaultInterval : frame[CodeValues.to(8)] * CodeValues.to(6);
                                QueueText(string.Concat("Await finish:", currentInterval, "\r\n"));

                                if (frame[0] == CodeValues.to(9)
                                    || frame[0] == CodeValues.to(30))
                                {
                                    // Len is both the number of bytes summed for the checksum and
                                    // the number copied into the outgoing buffer.
                                    var Len = (byte)CodeValues.to(8);

                                    var Sum = 0;

                                    // Checksum is the sum of the first Len bytes modulo
                                    // CodeValues.to(7). For example, leading bytes 10, 20 and 30
                                    // sum to 60, giving 60 % CodeValues.to(7).
                                    for (int i = 0; i < Len; i++)
                                    {
                                        Sum += frame[i];
                                    }
                                    Checksum = (byte)(Sum % CodeValues.to(7));

                                    // The frame's own contents decide where the checksum goes and
                                    // how many bytes are sent. It is CodeValues.to(53) plus the
                                    // byte at CodeValues.to(15), or for the CodeValues.to(30)
                                    // kind, CodeValues.to(59) plus the byte at CodeValues.to(53).
                                    // For example, BuildConfigFrame stores 1 at CodeValues.to(15),
                                    // giving CodeValues.to(53) + 1.
                                    int checksumIndex = CodeValues.to(53) + frame[CodeValues.to(15)];
                                    if (frame[0] == CodeValues.to(30))
                                        checksumIndex = CodeValues.to(59) + frame[CodeValues.to(53)];
                                    // Written after summing, so the checksum covers the bytes as
                                    // they were before this slot was set. Checksum is a shared
                                    // field, not a local.
                                    frame[checksumIndex] = Checksum;
                                    // Cleared before either send path, including the LAN one.
                                    serialPort.RtsEnable = false;

                                    // Copied after the checksum is stamped so the copy carries it.
                                    // The original frame goes back to the pool in the finally
                                    // block.
                                    var buffData = new byte[Len];
                                    for (int j = 0; j < Len; j++)
                                    {
                                        buffData[j] = frame[j];
                                    }
                                    if (!lanConnected)
                                    {
                                        try
                                        {
                                            // Only checksumIndex + 1 bytes go out, meaning everything up
                                            // to and including the checksum, even though buffData
                                            // holds the full copied prefix.
                                            serialPort?.Write(buffData, 0, checksumIndex + 1);
                                            var str = "Tx:";
                                            foreach (var i in buffData)
                                            {
                                                str += i + " ";
                                            }
                                            str += "\r\n";

                                            QueueText(str);
                                            // If updating the counters throws, all four are zeroed
                                            // together.
                                            try
                                            {
                                                _globalbyte += checksumIndex + 1;
                                                _txpacket++;
                                                TxByteCount = TxByteCount + checksumIndex + 1;
                                                _globalpacket++;
                                            }
                                            catch
                                            {

                                                _globalbyte = 0L;
                                                _txpacket = 0L;
                                                TxByteCount = 0L;
                                                _globalpacket = 0L;

                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            if (busNotConnectHandler != null)
                                            {
                                                busNotConnectHandler();
                                            }
                                            QueueText("Error Data:" + exception + "\r\n");
                                        }

                                    }
                                    else
                                    {
                                        // Over a LAN connection the frame goes through SendFrame
                                        // instead of writing to the port here; the counters are
                                        // not updated on this path.
                                        SendFrame(buffData, (byte)(checksumIndex + 1));
                                    }
                                    currentInterval = DefaultInterval;
                                }
                                else if (frame[0] == CodeValues.to(78))
                                {
                                    // This kind gets no checksum. Exactly 6 bytes are written to
                                    // the serial port even when lanConnected is set, and each
                                    // counter grows by 6 bytes or one packet.
                                    var buffData = new byte[CodeValues.to(8)];
                                    for (int j = 0; j < CodeValues.to(8); j++)
                                    {
                                        buffData[j] = frame[j];
                                    }
                                    try
                                    {
                                        serialPort?.Write(buffData, 0, 6);
                                        var str = "Tx:";
                                        foreach (var i in buffData)
                                        {
                                            str += i + " ";
                                        }
                                        str += "\r\n";
                                        QueueText(str);
                                        try
                                        {
                                            _globalpacket++;
                                            _globalbyte += 6;
                                            _txpacket++;
                                            TxByteCount += 6;
                                        }
                                        catch
                                        {
                                            // Unlike the other branch, this reset also clears
                                            // RxByteCount.
                                            _globalbyte = 0L;
                                            RxByteCount = 0L;
                                            _txpacket = 0L;
                                            TxByteCount = 0L;
                                            _globalpacket = 0L;
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        if (busNotConnectHandler != null)
                                        {
                                            busNotConnectHandler();
                                        }
                                        QueueText("Error Data:" + exception + "\r\n");
                                    }
                                    currentInterval = DefaultInterval;
                                }
                            }
                            else
                            {
                                // Calling ToString on a byte array yields its type name, so the
                                // frame's bytes are not in this log line.
                                QueueText(string.Concat(new object[]
                                {
                                    "TxQueue had a wrong cmd,",
                                    frame == null ? null : frame.ToString(),
                                    "\r\n"
                                }));
                                currentInterval = CodeValues.to(6);
                            }
                        }
                        finally
                        {
                            // Runs on success, on write failure and on a wrong command, so every
                            // dequeued buffer is returned exactly once per dequeue.
                            ReturnBuffer(frame);
                        }
                    }
                }

                // The chosen interval is mirrored into sendTimer as well as used for the sleep.
                sendTimer.Interval = currentInterval;
                Thread.Sleep(currentInterval);
            }
        }

        /// <summary>
        /// Builds a frame of the CodeValues.to(78) kind, of which the send loop writes only the
        /// first 6 bytes with no checksum. The same array is queued three times, so all three
        /// entries refer to one buffer.
        /// </summary>
        private void BuildPollFrame()
        {
            var frame = new byte[CodeValues.to(8)];
            frame[0] = (byte)CodeValues.to(78);
            frame[1] = 0;
            frame[2] = 0;
            frame[3] = (byte)CodeValues.to(48);
            frame[4] = 0;
            frame[5] = (byte)CodeValues.to(78);
            LoadTx(frame);
            LoadTx(frame);
            LoadTx(frame);
        }

        /// <summary>
        /// The leading CodeValues.to(9) byte makes the send loop compute a checksum for this frame.
        /// The 1 stored at CodeValues.to(15) places that checksum at CodeValues.to(53) + 1 and sets
        /// the count of bytes sent to one more than that.
        /// </summary>
        private void BuildConfigFrame()
        {
            var frame = new byte[CodeValues.to(8)];
            frame[0] = (byte)CodeValues.to(9);
            frame[1] = (byte)CodeValues.to(71);
            frame[2] = 0;
            frame[3] = (byte)CodeValues.to(18);
            frame[4] = 1;
            frame[5] = (byte)CodeValues.to(56);
            frame[CodeValues.to(15)] = 1;
            frame[6] = (byte)CodeValues.to(48);
            frame[CodeValues.to(17)] = 0;
            LoadTx(frame);
        }

        /// <summary>
        /// Acts only while IsPaused. It empties the discovered module list and sets IdleTicks to a
        /// fixed starting value.
        /// </summary>
        private void ResetModules()
        {
            if (IsPaused)
            {
                discoveredModules.Clear();
                IdleTicks = CodeValues.to(108);
            }
        }

        /// <summary>
        /// Uses the same checksummed kind as BuildConfigFrame, but with 0 at CodeValues.to(15), so
        /// its checksum lands at CodeValues.to(53) + 0.
        /// </summary>
        private void BuildResetFrame()
        {
            var frame = new byte[CodeValues.to(8)];
            frame[0] = (byte)CodeValues.to(9);
            frame[1] = (byte)CodeValues.to(10);
            frame[2] = 0;
            frame[3] = 0;
            frame[4] = 0;
            frame[5] = (byte)CodeValues.to(69);
            frame[6] = (byte)CodeValues.to(15);
            frame[CodeValues.to(15)] = 0;
            LoadTx(frame);
        }

        /// <summary>
        /// Drops the oldest entry by shifting each slot down one and blanking the slot behind it.
        /// For example, with a bound of 2, lines [a, b, c] become [b, c, ""]. LogLines needs at
        /// least CodeValues.to(114) + 1 slots, and LogCount falls by one per call.
        /// </summary>
        private void TrimLog()
        {
            if (LogCount > 0)
            {
                for (int i = 0; i < CodeValues.to(114); i++)
                {
                    LogLines[i] = LogLines[i + 1];
                    LogLines[i + 1] = "";
                }
                LogCount--;
            }
        }

        /// <summary>
        /// Builds one multi-line report from StringTable pieces and passes it to LogMessageText. It
        /// does nothing when serialPort is null.
        /// </summary>
        private void ReportStatus()
        {
            if (serialPort == null)
            {
                return;
            }

            string text = StringTable.tk(16301);
            text = text + StringTable.tk(16342) + DeviceKind.ToString() + StringTable.tk(16326);

            // With neither the port open nor a connected socket, the report holds only the header,
            // the device kind and one fixed extra string.
            if (!serialPort.IsOpen && (socket == null || !socket.Connected))
            {
                text += StringTable.tk(16068);
            }
            else
            {
                text = text + StringTable.tk(16325) + serialPort.PortName + StringTable.tk(16371) + serialPort.BaudRate.ToString() + StringTable.tk(16326);
                text = text + StringTable.tk(16029) + _globalpacket.ToString() + StringTable.tk(15918) + _globalbyte.ToString() + StringTable.tk(16326);
                text = text + StringTable.tk(15881) + _rxpacket.ToString() + StringTable.tk(15918) + RxByteCount.ToString() + StringTable.tk(16326);
                text = text + StringTable.tk(15955) + _txpacket.ToString() + StringTable.tk(15918) + TxByteCount.ToString() + StringTable.tk(16326);
                text += StringTable.tk(16326);
                text = text + StringTable.tk(15909) + serialPort.IsOpen.ToString() + StringTable.tk(16326);
                // A serial-only connection has no socket, which reports as not connected.
                text = text + StringTable.tk(15889) + (socket != null && socket.Connected).ToString() + StringTable.tk(16326);
                text = text + StringTable.tk(15992) + PacketQueue.Count.ToString() + StringTable.tk(16326);

                // Enumerating the concurrent queue walks a snapshot, so the entries listed may not
                // match the count printed just above if another thread enqueues or dequeues in
                // between.
                if (PacketQueue.Count > 0)
                {
                    text += StringTable.tk(16358);
                    int index = 0;
                    foreach (byte[] queued in PacketQueue)
                    {
                        text = text + StringTable.tk(16044) + index.ToString() + StringTable.tk(16035);
                        foreach (byte b in queued)
                        {
                            text = text + b.ToString() + StringTable.tk(16095);
                        }
                        text += StringTable.tk(16326);
                        index++;
                    }
                }

                text = text + StringTable.tk(16093) + DefaultInterval.ToString() + StringTable.tk(16326);
            }

            LogMessageText(text);
        }

        /// <summary>
        /// Starts listening on a fixed port from CodeValues with a fixed StringTable argument.
        /// </summary>
        private void RunTcpListener()
        {
            ListenOnTcpPort(CodeValues.to(115), StringTable.tk(16112));
        }
        #endregion

        private class PortState
        {
            private readonly byte[] Frame;

            private readonly byte Marker;
        }

        #region UsbConnectedInfo Class
        /// <summary>
        /// Pairs a COM port name with a type string. Both values start as null until set.
        /// </summary>
        public class UsbConnectedInfo
        {
            private string _comPort;

            private string _type;

            public string ComPort
            {
                get
                {
                    return _comPort;
                }
                set
                {
                    _comPort = value;
                }
            }

            public string Type
            {
                get
                {
                    return _type;
                }
                set
                {
                    _type = value;
                }
            }
        }
        #endregion
    }
}
