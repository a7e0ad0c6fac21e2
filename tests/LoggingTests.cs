/*
 * Tests the library's logging and external text paths. These are the per-port day log and the
 * error log under the app base directory, the event that hands raw bus text out, the TCP logger
 * console that takes commands and streams log lines, and a startup input port on 9999. Files are
 * found by pattern and content, and the checks poll because these writes may lag the call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Drarerio.BBus.Core;
using Xunit;

public class LoggingTests
{
    private static string FileText(string pattern, string needle)
    {
        // Returns the text of the first matching file that contains needle, or null, so callers
        // can poll until it appears.
        return Directory.GetFiles(AppContext.BaseDirectory, pattern).Select(File.ReadAllText).FirstOrDefault(t => t.Contains(needle));
    }

    [Fact]
    public void LinesReachTheDayLogOnlyAfterOpenWriteLogAndErrorsTheErrorLog()
    {
        using var line = new BusLine();
        // Sent before OpenWriteLog, so its line must not reach the day log; 475 checks this.
        line.Bus.SwitchOutput(301, 1, 1);
        line.Bus.OpenWriteLog();
        // The invalid MAC text 'x' must produce an entry in the error log, which 476 finds by that
        // text.
        line.Bus.ChangeAdrFromMac("x", "1");
        line.Bus.SwitchOutput(300, 1, 1);
        // The day file is named after the port's own name, though the port is named by a path.
        string portName = Path.GetFileName(line.PortPath);
        BusLine.WaitFor(() => FileText("*" + portName + "*", "{12759}300{12738}1") != null);
        Assert.DoesNotContain("{12759}301", FileText("*" + portName + "*", "{12759}300"));
        Assert.NotNull(FileText("{15711}", "'x'"));
    }

    [Fact]
    public void BusTextIsHandedToTheExternalSocketEventWhole()
    {
        using var line = new BusLine();
        var texts = new List<string>();
        line.Bus.BusToExternalCommunicationeSocketEvent += text => texts.Add(text);
        line.Send(55, 1, 44, 255, 0, 2, 130, 1, 1, 0, 0);
        BusLine.WaitFor(() => texts.Count == 1);
        line.Send(55, 1, 45, 255, 0, 2, 130, 1, 2, 0, 0);
        BusLine.WaitFor(() => texts.Count == 2);
        Assert.Equal(new[] { "55.1.44.255.0.2.130.1.1.0.0.+", "55.1.45.255.0.2.130.1.2.0.0.+" }, texts);
    }

    [Fact]
    public void ConsoleCommandsReachTheWireAndLogLinesReachTheClient()
    {
        using var line = new BusLine();
        line.Register(300, 56);
        // The port is taken by binding 0 and then released, so the console can listen on a port
        // that was free a moment ago.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        line.Bus.LoggerConsolleStart(port);
        using var client = new TcpClient();
        // Connecting is retried until the console's listener is up.
        BusLine.WaitFor(() =>
        {
            try { client.Connect(IPAddress.Loopback, port); } catch (SocketException) { }
            return client.Connected;
        });
        var stream = client.GetStream();
        var received = new StringBuilder();
        void ReadUntil(string text)
        {
            var buffer = new byte[4096];
            var end = DateTime.Now.AddSeconds(5);
            while (!received.ToString().Contains(text) && DateTime.Now < end)
            {
                // NUL characters are removed before the text is searched.
                received.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)).Replace("\0", ""));
            }
            Assert.Contains(text, received.ToString());
        }
        void Command(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(data, 0, data.Length);
        }
        // Commands are sent only after the greeting arrives.
        ReadUntil("RICEZIONE");
        Command("EnableLoggerData");
        Command("SwitchOn_Output;300;2;1");
        // Output 2 is sent as bit 2 with state 2, the bit set.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 1, 2, 2, 2 }, line.Next().Take(10));
        // Only the move command runs, not also the plain louver command its name contains.
        Command("SwitchLouverMoveUpDown;300;1");
        // Byte 9 is 1 in the move frame and 0 in the stop frame after it.
        Assert.Equal(new byte[] { 1, 0 }, line.Drain().Select(f => f[9]));
        // A malformed command is dropped and the next one is still served.
        Command("SwitchOn_Output;300;x;1");
        Thread.Sleep(300);
        Command("GetModuleInfo");
        // GetModuleInfo lists the module registered above as MAC;address;model code;model name.
        ReadUntil("258;300;56;BB_4in_4out_DIN");
        // The status report of a serial-only connection: its lines are hidden strings.
        Command("ConnectToTheBBusSerialPort");
        ReadUntil("{16301}");
    }

    [Fact]
    public void TextOnTheStartupInputPortIsHandledAsBusText()
    {
        // A file with this name in the current directory is what the test creates to bring the
        // port on 9999 up.
        string startupFile = Path.Combine(Environment.CurrentDirectory, "{15844}");
        File.WriteAllText(startupFile, "");
        try
        {
            var bus = new BBusComunication();
            var texts = new List<string>();
            bus.BusToExternalCommunicationeSocketEvent += text => texts.Add(text);
            // The port reads what a client has sent by the time it is accepted, so a send that
            // comes too late is tried again.
            BusLine.WaitFor(() =>
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", 9999);
                    client.GetStream().Write(Encoding.ASCII.GetBytes("55.1.44.255.0.2.130.1.1.0.0.+"));
                    Thread.Sleep(200);
                }
                catch (SocketException)
                {
                }
                return texts.Count > 0;
            }, 10000);
            Assert.Equal("55.1.44.255.0.2.130.1.1.0.0.+", texts[0]);
            // Each accepted connection is closed once its pass is over.
            using var last = new TcpClient("127.0.0.1", 9999);
            last.GetStream().ReadTimeout = 3000;
            // A read of 0 means the server closed the connection.
            Assert.Equal(0, last.GetStream().Read(new byte[1], 0, 1));
        }
        finally
        {
            // The file is removed even if the test fails, so later runs do not open the port on
            // it.
            File.Delete(startupFile);
        }
    }
}
