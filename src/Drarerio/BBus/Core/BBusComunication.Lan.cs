/*
 * Sends and receives LAN traffic for the bus controller. Setup and file requests go out as UDP
 * broadcasts to BroadcastAddress, and only while no TCP socket is connected. Commands such as
 * WriteTime are passed to LoadTx, and only while a socket is connected. A UDP listener re-arms
 * itself after each datagram and forwards the text to lanDebugEventHandler. HeartbeatLoop probes
 * the TCP socket and clears lanConnected and lanReceiving when a send fails, while connections are
 * opened on background threads by worker objects given this instance as Owner.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public partial class BBusComunication : ComClass1Interface
    {
        #region Network
        public void UdpChangeIp(string ipn, string mac, bool dhcp)
        {
            // The broadcast goes out only while the TCP link is down; with a connected socket the
            // call does nothing.
            if (socket != null && socket.Connected)
            {
                return;
            }
            using UdpClient udpc = new UdpClient();
            IPEndPoint broadcast = new IPEndPoint(BroadcastAddress, CodeValues.to(97));
            byte[] dgram = new byte[CodeValues.to(60)];
            dgram[0] = (byte)CodeValues.to(98);
            string[] ipParts = ipn.Split((char)CodeValues.to(47));
            string[] macParts = mac.Split((char)CodeValues.to(47));
            // When the address does not split into exactly four parts, nothing past byte 0 is
            // filled, and the datagram still goes out with only its leading byte.
            if (ipParts.Length == 4)
            {
                for (int i = 0; i < macParts.Length; i++)
                {
                    // Each separated part is parsed as decimal; a part above 255 or not a
                    // number throws before anything is sent.
                    dgram[i + 1] = Convert.ToByte(macParts[i]);
                }
                for (int i = 0; i < ipParts.Length; i++)
                {
                    dgram[i + CodeValues.to(15)] = Convert.ToByte(ipParts[i]);
                }
                // Byte to(59) carries the dhcp flag: it is 0x01 by default and is overwritten with
                // 0x00 when dhcp is true.
                dgram[CodeValues.to(59)] = 0x01;
                if (dhcp)
                {
                    dgram[CodeValues.to(59)] = 0x00;
                }
            }
            udpc.Send(dgram, dgram.Length, broadcast);
            udpc.Close();
        }
        #endregion
        #region BBC
        public void WriteTime(byte sec, byte min, byte hour, byte dayInWeek, byte day, byte month, byte year)
        {
            // Unlike the broadcast methods, this needs a connected socket and returns silently
            // otherwise; the frame is handed to LoadTx rather than sent here.
            if (socket == null || !socket.Connected)
            {
                return;
            }
            byte[] tx = new byte[CodeValues.to(58)];
            tx[0] = (byte)CodeValues.to(9);
            tx[1] = (byte)CodeValues.to(10);
            tx[2] = 0x00;
            tx[3] = (byte)CodeValues.to(10);
            tx[4] = (byte)CodeValues.to(63);
            tx[5] = (byte)CodeValues.to(99);
            tx[6] = 0x01;
            tx[CodeValues.to(15)] = (byte)CodeValues.to(15);
            // Each time field is written as its decimal digits prefixed with tk(13114), then
            // parsed back in base to(48). The byte therefore holds those digits reread in that
            // base, not the plain value, and digits invalid in that base make Convert throw.
            tx[CodeValues.to(17)] = (byte)Convert.ToInt32(StringTable.tk(13114) + sec.ToString(), CodeValues.to(48));
            tx[CodeValues.to(53)] = (byte)Convert.ToInt32(StringTable.tk(13114) + min.ToString(), CodeValues.to(48));
            tx[CodeValues.to(6)] = (byte)Convert.ToInt32(StringTable.tk(13114) + hour.ToString(), CodeValues.to(48));
            tx[CodeValues.to(59)] = (byte)Convert.ToInt32(StringTable.tk(13114) + dayInWeek.ToString(), CodeValues.to(48));
            tx[CodeValues.to(60)] = (byte)Convert.ToInt32(StringTable.tk(13114) + day.ToString(), CodeValues.to(48));
            tx[CodeValues.to(61)] = (byte)Convert.ToInt32(StringTable.tk(13114) + month.ToString(), CodeValues.to(48));
            tx[CodeValues.to(62)] = (byte)Convert.ToInt32(StringTable.tk(13114) + year.ToString(), CodeValues.to(48));
            LoadTx(tx);
        }
        #endregion
        #region Audio
        public void ReadFile(string mac, string filename)
        {
            if (socket != null && socket.Connected)
            {
                return;
            }
            using UdpClient udpc = new UdpClient();
            IPEndPoint broadcast = new IPEndPoint(BroadcastAddress, CodeValues.to(97));
            byte[] dgram = new byte[CodeValues.to(63)];
            dgram[0] = (byte)CodeValues.to(100);
            string[] macParts = mac.Split((char)CodeValues.to(47));
            // Only a filename of exactly to(17) characters is copied; otherwise the datagram is
            // sent with only its leading byte set.
            if (filename.Length == CodeValues.to(17))
            {
                for (int i = 0; i < macParts.Length; i++)
                {
                    dgram[i + 1] = Convert.ToByte(macParts[i]);
                }
                for (int j = 0; j < filename.Length; j++)
                {
                    // Each character becomes one byte from its character code, so a character
                    // above 255 makes Convert.ToByte throw before anything is sent.
                    dgram[j + CodeValues.to(15)] = Convert.ToByte(filename[j]);
                }
            }
            udpc.Send(dgram, dgram.Length, broadcast);
            udpc.Close();
        }
        private void StartListener(int port)
        {
            // Any failure to open the port is swallowed, which leaves no receive loop running.
            try
            {
                IPEndPoint listenOn = new IPEndPoint(IPAddress.Any, port);
                udpClient = new UdpClient(listenOn);
                udpClient.BeginReceive(new AsyncCallback(OnReceive), null);
            }
            catch
            {
            }
        }
        #endregion
        #region "UDP Server handle"
        private void OnReceive(IAsyncResult ar)
        {
            // EndReceive replaces remoteEP with the actual sender, so the initial port does not
            // affect the reported address.
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, CodeValues.to(101));
            byte[] data = udpClient.EndReceive(ar, ref remoteEP);
            string message = Encoding.UTF8.GetString(data, 0, data.Length);
            string remoteIp = remoteEP.ToString();
            if (lanDebugEventHandler != null)
            {
                lanDebugEventHandler(message + remoteIp);
            }
            // Re-arming after handling keeps one receive pending at a time; if EndReceive throws,
            // this line is not reached and listening stops.
            udpClient.BeginReceive(new AsyncCallback(OnReceive), null);
        }
        /// <summary>
        /// UDP text arrives in pieces, so each call appends to udpTextBuffer; a frame is only
        /// split and reported once a piece containing '+' arrives, and the buffer is cleared only
        /// then.
        /// </summary>
        private void ParseIncoming(string text)
        {
            udpTextBuffer = udpTextBuffer + text;
            if (text.Contains('+'))
            {
                string[] fields = udpTextBuffer.Split((char)CodeValues.to(47));
                string[] frame = new string[4];
                // Fields are grouped by their position after splitting on to(47): the first six go to
                // frame[0], the next group to frame[1], one index maps to a flag in frame[2], and
                // the rest go to frame[3].
                for (int j = 0; j < fields.Length; j++)
                {
                    if (j < 6)
                    {
                        frame[0] += fields[j] + StringTable.tk(13113);
                    }
                    else if (j >= 6 && j < CodeValues.to(6))
                    {
                        frame[1] += fields[j] + StringTable.tk(13113);
                    }
                    else if (j == CodeValues.to(6))
                    {
                        frame[2] = StringTable.tk(13111);
                        if (fields[j] == StringTable.tk(13102))
                        {
                            frame[2] = StringTable.tk(13100);
                        }
                    }
                    else
                    {
                        frame[3] += fields[j] + StringTable.tk(13113);
                    }
                }
                OnFindLanBus(frame);
                // The whole buffer, including any text after '+' in the same piece, goes into this
                // frame, so nothing is carried over to the next one.
                udpTextBuffer = "";
                return;
            }
            // Text without '+' stays buffered and is also reported as debug output unless it
            // contains tk(13097).
            if (!text.Contains(StringTable.tk(13097)))
            {
                OnLanDebug(text);
            }
        }
        public void Ping(string localIp)
        {
            // The scan runs on a background thread, so the caller is not held up by the sequence
            // of ping timeouts and the thread does not keep the process alive.
            Thread thread = new Thread(new ThreadStart(new PingHostsAction { Owner = this, LocalIp = localIp }.Execute));
            thread.IsBackground = true;
            thread.Start();
        }
        #endregion
        #region "TCP Client handle"
        private void HeartbeatLoop()
        {
            while (true)
            {
                // idleTicks counts sleeps of to(6) milliseconds, so a probe is sent on every
                // (to(18)+1)th pass.
                if (idleTicks < CodeValues.to(18))
                {
                    idleTicks = (byte)(idleTicks + 1);
                }
                else
                {
                    idleTicks = 0;
                    if (socket != null && socket.Connected)
                    {
                        byte[] probe = new byte[1];
                        probe[0] = 0x00;
                        try
                        {
                            // A single zero byte tests the link, and a failed send is this loop's
                            // only way of noticing a dropped connection. On failure the
                            // not-connected event is raised before the flags are cleared.
                            socket.Send(probe);
                        }
                        catch
                        {
                            OnLanBusNotConnected();
                            lanConnected = false;
                            lanReceiving = false;
                        }
                    }
                }
                // The loop has no exit condition and runs for the life of its thread.
                Thread.Sleep(CodeValues.to(6));
            }
        }
        private void PingHosts(string localIp)
        {
            int timeout = 1;
            // The prefix is built from the first three parts of localIp, so fewer than three parts
            // throws IndexOutOfRangeException before any ping.
            string[] parts = localIp.Split((char)CodeValues.to(47));
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            string baseIp = parts[0] + StringTable.tk(13095) + parts[1] + StringTable.tk(13095) + parts[2] + StringTable.tk(13095);
            if (lanPingHandler == null)
            {
                return;
            }
            // For each host number from 0 to to(10)-1, the handler first receives the bare number
            // as progress, then the full address only if the ping succeeded within the 1 ms
            // timeout.
            for (int i = 0; i < CodeValues.to(10); i++)
            {
                lanPingHandler(i.ToString());
                if (ping.Send(baseIp + i.ToString(), timeout).Status == IPStatus.Success)
                {
                    lanPingHandler(baseIp + i.ToString());
                }
            }
        }
        #endregion
        #region "Lan bus"
        public void LanBusConnect(string ip, int port)
        {
            ConnectWorker worker = new ConnectWorker();
            worker.Owner = this;
            worker.Ip = ip;
            worker.Port = port;
            // When lanConnected is already set, no connect thread is started.
            if (!lanConnected)
            {
                new Thread(new ThreadStart(worker.Execute))
                {
                    IsBackground = true
                }.Start();
            }
        }
        public bool LanBusConnectSync(string ip, int port)
        {
            ConnectSyncWorker action = new ConnectSyncWorker();
            action.Owner = this;
            action.Ip = ip;
            action.Port = port;
            LogMessageText(StringTable.tk(13093) + action.Ip + StringTable.tk(13136) + action.Port.ToString() + StringTable.tk(13126) + lanConnected.ToString());
            if (lanConnected)
            {
                LogMessageText(StringTable.tk(13270));
                // Returns true at once when lanConnected is already set, without starting a new
                // attempt.
                return lanConnected;
            }
            // A fresh unsignalled event and a reset result on each attempt keep an earlier
            // attempt's outcome from being returned.
            connectEvent = new ManualResetEvent(false);
            connectSucceeded = false;
            LogMessageText(StringTable.tk(13250) + connectSucceeded.ToString());
            Thread thread = new Thread(new ThreadStart(action.Execute));
            LogMessageText(StringTable.tk(13173));
            thread.IsBackground = true;
            thread.Start();
            LogMessageText(StringTable.tk(13156));
            // The wait is bounded; the result is whatever connectSucceeded holds when the wait
            // ends, whether or not the worker signalled.
            connectEvent.WaitOne(CodeValues.to(102));
            LogMessageText(StringTable.tk(13235));
            connectEvent = null;
            LogMessageText(StringTable.tk(13270));
            return connectSucceeded;
        }
        public void LanBusDisconnect()
        {
            try
            {
                // The flags are cleared and the event raised before the socket is touched, so the
                // state reads disconnected even if Disconnect throws, and that exception is
                // swallowed.
                lanConnected = false;
                lanReceiving = false;
                OnLanBusNotConnected();
                if (socket != null)
                {
                    // Disconnect(false) leaves this socket unusable for a new connection.
                    socket.Disconnect(false);
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
