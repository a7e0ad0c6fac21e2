/*
 * Tests the LAN side of the library. The Bridge class plays the TCP bridge the library connects to
 * as a client: it reads the marked-up frame text the library sends and writes bus text back. The
 * UDP tests bind port 8888 to catch the library's discovery, change-IP and read-file datagrams,
 * and answer on 8889. Sent frames carry a per-frame key applied to most bytes, and the test
 * reverses it to compare plain bytes. The UDP tests use the shared Instance, so they remove their
 * handlers in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Drarerio.BBus.Core;
using Xunit;

public class LanTests
{
    /// <summary>The LAN bridge: a TCP listener on 127.0.0.1 that the library connects to.</summary>
    private sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads it back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private NetworkStream stream;
        /// <summary>
        /// Holds text already received but not yet consumed, since one Read may stop mid-frame or
        /// hold more than one frame.
        /// </summary>
        private string text = "";

        public readonly BBusComunication Bus = new BBusComunication();
        public readonly List<string> Events = new List<string>();

        public Bridge()
        {
            listener.Start();
            Bus.LanBusConnectEvent += () => Events.Add("connected");
            Bus.LanBusNotConnectEvent += () => Events.Add("not connected");
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Connect()
        {
            // LanBusConnectSync is asserted to report success, and AcceptTcpClient then takes that
            // connection from the listener's backlog.
            Assert.True(Bus.LanBusConnectSync("127.0.0.1", Port));
            stream = listener.AcceptTcpClient().GetStream();
            // With a timeout, a frame that never comes fails the test with an IOException instead
            // of blocking it forever.
            stream.ReadTimeout = 3000;
        }

        /// <summary>The next frame's bytes as sent: decimal fields between hidden separators.</summary>
        public byte[] NextFrame()
        {
            var buffer = new byte[1024];
            while (!text.Contains("{13292}"))
            {
                text += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
            }
            int end = text.IndexOf("{13292}");
            string body = text.Substring(0, end);
            // 7 is the length of the end marker, so the remaining text starts right after it.
            text = text.Substring(end + 7);
            // Empty entries around separators are dropped. The regex keeps only the digits at the
            // end of each field, so any marker text before the number is ignored.
            return body.Split("{13294}", StringSplitOptions.RemoveEmptyEntries)
                .Select(f => byte.Parse(Regex.Match(f, @"\d+$").Value)).ToArray();
        }

        /// <summary>Reads what arrives until the keep-alive's zero byte is among it.</summary>
        public void WaitForZeroByte()
        {
            var buffer = new byte[1024];
            int count;
            do
            {
                count = stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the library closed the connection, which fails the
                // test.
                Assert.True(count > 0);
            }
            while (Array.IndexOf(buffer, (byte)0, 0, count) < 0);
        }

        public void Send(string frameText)
        {
            byte[] data = Encoding.ASCII.GetBytes(frameText);
            stream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            Bus.LanBusDisconnect();
            listener.Stop();
        }
    }

    [Fact]
    public void ConnectingRaisesItsEventAndARefusedConnectionReportsNotConnected()
    {
        using var bridge = new Bridge();
        bridge.Connect();
        BusLine.WaitFor(() => bridge.Events.Contains("connected"));
        int closedPort = bridge.Port;
        // Disposing stops the listener, so a connection to its old port number is refused.
        bridge.Dispose();
        using var other = new Bridge();
        Assert.False(other.Bus.LanBusConnectSync("127.0.0.1", closedPort));
        // A refused connection raises only the not-connected event, once.
        Assert.Equal(new[] { "not connected" }, other.Events);
    }

    [Fact]
    public void AnIdleConnectionGetsTheKeepAliveZeroByte()
    {
        using var bridge = new Bridge();
        bridge.Connect();
        bridge.WaitForZeroByte();
    }

    [Fact]
    public void AQueuedFrameGoesOutScrambledAndUnscramblesToItsBytes()
    {
        using var bridge = new Bridge();
        bridge.Connect();
        bridge.Bus.SwitchOutput(300, 1, 1);
        byte[] sent = bridge.NextFrame();
        // The fields are ten frame bytes, then the key, then the checksum.
        Assert.Equal(12, sent.Length);
        byte key = sent[10];
        // The checksum is the sum of the first 11 fields, key included, cut to one byte.
        Assert.Equal(sent[11], (byte)sent.Take(11).Sum(b => b));
        // Fields 0 and 7 are sent as they are. Every other byte is restored by adding 3 × key mod
        // 256; for key 5, a sent 29 gives 29 + 15 = 44.
        byte[] plain = sent.Take(10).Select((b, i) => i == 0 || i == 7 ? b : (byte)((b + 3 * key) % 256)).ToArray();
        // 55 starts the frame, then sender 255, 0, module 300 as 1, 44, class 2, command 1, length
        // 2, output bit 1 and state 1.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 1, 2, 1, 1 }, plain);
        // Module 15 matches only one of the two clock-frame markers, so it gets a random key too.
        bridge.Bus.SwitchOutput(15, 1, 1);
        bridge.Bus.SwitchOutput(15, 1, 1);
        // The predicate passes if at least one of the two keys is nonzero.
        Assert.Contains(new[] { bridge.NextFrame()[10], bridge.NextFrame()[10] }, key => key != 0);
    }

    [Fact]
    public void TextFromTheBridgeIsDecodedLikeSerialInput()
    {
        using var bridge = new Bridge();
        bridge.Connect();
        var inputs = new List<string>();
        bridge.Bus.InputStatusChanged += (adr, input, status) => inputs.Add($"{adr} {input} {status}");
        // The report registers module 300 with model code 56. The pause lets it be handled before
        // the status frame depends on it.
        bridge.Send("55.1.44.255.0.227.1.5.56.0.1.2.9.0.0.+");
        Thread.Sleep(300);
        // Class 130 with value 1 gives one event for each of the model's four inputs, with input 1
        // on.
        bridge.Send("55.1.44.255.0.2.130.1.1.0.0.+");
        BusLine.WaitFor(() => inputs.Count == 4);
        Assert.Equal("300 1 1", inputs[0]);
    }

    [Fact]
    public void DiscoveryRepliesRaiseFindLanBusAndOtherTextLanDebug()
    {
        var bus = BBusComunication.Instance;
        var found = new List<string[]>();
        var debug = new List<string>();
        FindLanBusHandler onFound = info => found.Add(info);
        LanDebugHandler onDebug = text => debug.Add(text);
        bus.FindLanBusEvent += onFound;
        bus.LanDebug += onDebug;
        try
        {
            // Binding 8888 before UdpSearch makes sure the broadcast "Find" datagram is caught.
            using var bridge = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8888));
            bus.UdpSearch();
            IPEndPoint from = null;
            Assert.Equal("Find", Encoding.ASCII.GetString(bridge.Receive(ref from)));
            byte[] reply = Encoding.ASCII.GetBytes("0.1.2.3.4.5.127.0.0.1.1.+");
            // The reply gives six MAC fields, then four address fields, then one more field, and
            // it goes to 8889, where the library listens.
            bridge.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, 8889));
            BusLine.WaitFor(() => found.Count == 1);
            // MAC and address parts, each followed by a hidden separator.
            Assert.Equal("0{13113}1{13113}2{13113}3{13113}4{13113}5{13113}", found[0][0]);
            Assert.Equal("127{13113}0{13113}0{13113}1{13113}", found[0][1]);
            // Text that is not in that shape is passed to LanDebug instead.
            bridge.Send(Encoding.ASCII.GetBytes("hello"), 5, new IPEndPoint(IPAddress.Loopback, 8889));
            BusLine.WaitFor(() => debug.Count == 1);
            Assert.StartsWith("hello", debug[0]);
        }
        finally
        {
            bus.FindLanBusEvent -= onFound;
            bus.LanDebug -= onDebug;
        }
    }

    [Fact]
    public void ChangeIpAndReadFileDatagramsCarryMacAddressAndName()
    {
        using var bridge = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8888));
        var bus = BBusComunication.Instance;
        IPEndPoint from = null;
        bus.UdpChangeIp("10.0.0.7", "0.1.2.3.4.5", false);
        // 83, the six MAC bytes, the four IP bytes, then 1 when the last argument is false.
        Assert.Equal(new byte[] { 83, 0, 1, 2, 3, 4, 5, 10, 0, 0, 7, 1 }, bridge.Receive(ref from));
        bus.UdpChangeIp("10.0.0.7", "0.1.2.3.4.5", true);
        // With true, the final flag byte becomes 0.
        Assert.Equal(0, bridge.Receive(ref from)[11]);
        bus.ReadFile("0.1.2.3.4.5", "ABCDEFGH");
        // 82, the six MAC bytes, then the name as ASCII.
        Assert.Equal(new byte[] { 82, 0, 1, 2, 3, 4, 5, 65, 66, 67, 68, 69, 70, 71, 72 }, bridge.Receive(ref from));
    }
}
