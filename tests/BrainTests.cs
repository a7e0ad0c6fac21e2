/*
 * Tests LoadTxBrain's command strings with their return codes and wire frames, plus the frames
 * sent when switching the interface. It also checks that a line opened at 57600 baud turns a
 * received frame into DataReceived text, without DataReceivedEvent.
 */
using Xunit;

public class BrainTests
{
    [Fact]
    public void RawAndBuiltCommandsReachTheWireWithTheirReturnCodes()
    {
        using var line = new BusLine();
        Assert.Equal(1, line.Bus.LoadTxBrain("t/55/255/0/1/44/2/1/2/1/1", 0));
        // The "t" fields go out unchanged, followed by 0 and a checksum byte. 106 is the byte sum
        // 55+255+0+1+44+2+1+2+1+1 = 362, minus 256.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 1, 2, 1, 1, 0, 106 }, line.Next());
        Assert.Equal(3, line.Bus.LoadTxBrain("v/0/44/1/1", 0));
        // Built commands return 3. The checksum 233 is the sum 489 of the bytes before it, taken
        // modulo 256.
        Assert.Equal(new byte[] { 55, 255, 0, 0, 44, 2, 129, 2, 1, 1, 0, 233 }, line.Next());
        Assert.Equal(3, line.Bus.LoadTxBrain("v/2/44/7/1", 0));
        Assert.Equal(new byte[] { 55, 255, 0, 0, 44, 2, 128, 2, 7, 1 }, line.Next().Take(10));
        Assert.Equal(3, line.Bus.LoadTxBrain("a/0/44/setzero/1", 0));
        Assert.Equal(new byte[] { 55, 255, 0, 0, 44, 224, 4, 0 }, line.Next().Take(8));
    }

    [Fact]
    public void BlankShortUnknownAndSixFieldCommandsSendNothing()
    {
        using var line = new BusLine();
        // A blank command, the "m" baud command, and commands with four, six or an unknown first
        // field return -1 or 0 and send no frame.
        Assert.Equal(-1, line.Bus.LoadTxBrain("  ", 0));
        Assert.Equal(0, line.Bus.LoadTxBrain("v/0/44/1", 0));
        Assert.Equal(0, line.Bus.LoadTxBrain("x/0/44/1/1", 0));
        Assert.Equal(0, line.Bus.LoadTxBrain("v/0/44/1/1/9", 0));
        Assert.Equal(-1, line.Bus.LoadTxBrain("m/0/44/baud115200/1", 0));
        Assert.Null(line.Next(500));
        Assert.Equal(0, line.Bus.KeyControl("1234"));
    }

    [Fact]
    public void SwitchingTheInterfaceSendsPollAndConfigurationFrames()
    {
        using var line = new BusLine();
        line.Bus.SwitchToBBus();
        // SwitchToBBus writes three identical six-byte frames that begin and end with 126.
        Assert.All(line.NextFrames(3), f => Assert.Equal(new byte[] { 126, 0, 0, 16, 0, 126 }, f));
        line.Bus.SwitchToBBus_USB();
        Assert.Equal(new byte[] { 55, 255, 0, 100, 1, 225, 16, 1, 0, 0, 141 }, line.Next());
    }

    [Fact]
    public void ABrainLineTurnsReceivedFramesIntoPacketText()
    {
        using var line = new BusLine(57600);
        var texts = new List<string>();
        int frames = 0;
        line.Bus.DataReceived += text => texts.Add(text);
        line.Bus.DataReceivedEvent += (sender, e) => frames++;
        line.Send(55, 1, 44, 1, 45, 2, 132, 2, 5, 3, 0, 0);
        BusLine.WaitFor(() => texts.Count == 1);
        // Packet "v", sub-mode 1 (status), destination 45, inputs 5, outputs 3; the separator
        // between the fields is a hidden string.
        Assert.Equal("118{14756}1{14756}45{14756}5{14756}3", texts[0]);
        // On this line the received frame reaches only DataReceived as text; DataReceivedEvent is
        // never raised.
        Assert.Equal(0, frames);
    }
}
