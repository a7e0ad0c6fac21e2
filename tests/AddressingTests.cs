/*
 * Drives the addressing and enrollment commands of BBusComunication over a BusLine. It checks the
 * frames written, byte by byte, and the events raised, in order. The module MAC travels as three
 * bytes, and addresses travel as a high and a low byte.
 */
using Drarerio.BBus.Core;
using Xunit;

public class AddressingTests
{
    private static void Unaddressed(BusLine line, byte model, int mac)
    {
        // Sender bytes 1-2 are 255,255, which the events report as address 65535. Byte 8 is the
        // model, bytes 10-11 split the MAC into high and low (259 gives 1,3), and byte 12, 3, is
        // reported as the firmware.
        line.Send(55, 255, 255, 255, 0, 227, 1, 5, model, 0, (byte)(mac / 256), (byte)(mac % 256), 3, 0, 0);
    }

    [Fact]
    public void RollCallReportsEachModuleAtOnceWithoutAutomaticAddressing()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.AutoAdrEvent += (adr, code, fw, mac) => events.Add($"raw {adr} {code} {fw} {mac}");
        line.Bus.FindModulesInBroadcast += (adr, code, fw, mac) => events.Add($"serial {adr} {mac}");
        line.Bus.FindAutoAddressEvent += (adr, model, fw, mac) => events.Add($"typed {adr} {model} {fw}");
        line.Bus.AutoAdrEndEvent += () => events.Add("end");
        line.Bus.StartAutoAdrRequest("", false, false);
        Assert.Equal(new byte[] { 55, 255, 0, 0, 0, 227, 2, 0, 0, 27 }, line.Next());
        line.Report(300, 56, 258);
        Unaddressed(line, 59, 259);
        BusLine.WaitFor(() => events.Count == 6);
        // Each report raises three events in this order: raw, serial and typed. Model 56 maps to
        // BB_4in_4out_DIN and 59 to BB_0in_8out_DIN. The first serial number is taken from
        // GetSerialNumber itself.
        Assert.Equal(new[] { "raw 300 56 9 258", "serial 300 " + line.Bus.GetSerialNumber("258"), "typed 300 BB_4in_4out_DIN 9",
            "raw 65535 59 3 259", "serial 65535 00002592", "typed 65535 BB_0in_8out_DIN 3" }, events);
        line.Bus.StopAutoAdrResquest();
        BusLine.WaitFor(() => events.Contains("end"));
    }

    [Fact]
    public void AutomaticAddressingSkipsUsedAddressesRetriesAndReportsTheModuleThatNeverAnswers()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.AutoAdrEvent += (adr, code, fw, mac) => events.Add($"addressed {adr} {mac}");
        line.Bus.AutoAdrErrorEvent += (mac, code) => events.Add($"error {mac} {code}");
        line.Bus.AutoAdrRollCallEndEvent += () => events.Add("roll call end");
        line.Bus.AutoAdrEndEvent += () => events.Add("end");
        // Each offer carries address 0,3 in bytes 3-4 and the MAC 0,1,3 (259) in bytes 9-11. After
        // five offers get no reply, the sixth goes to MAC 0,1,4 (260). Only 260 answers, so 259
        // ends in an error with its model code 56.
        line.Bus.StartAutoAdrRequest("1.2", true, false);
        Assert.Equal(227, line.Next()[5]);
        Unaddressed(line, 56, 259);
        Unaddressed(line, 57, 260);
        // Both are only queued; the first gets address 3 offered five times and never answers.
        var offers = Enumerable.Range(0, 5).Select(_ => line.Next(4000)).ToList();
        Assert.All(offers, f => Assert.Equal(new byte[] { 55, 255, 0, 0, 3, 227, 0, 3, 0, 1, 3 }, f.Take(11)));
        Assert.Equal(new byte[] { 55, 255, 0, 0, 3, 227, 0, 3, 0, 1, 4 }, line.Next(4000).Take(11));
        line.Send(55, 0, 3, 255, 0, 227, 1, 5, 57, 0, 1, 4, 3, 0, 0);
        BusLine.WaitFor(() => events.Contains("end"), 8000);
        Assert.Equal(new[] { "roll call end", "error 259 56", "addressed 3 260", "end" }, events);
    }

    [Fact]
    public void AnAssignmentRequestReportsTheQueuedModuleWithTheSameMac()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.AutoAdrEvent += (adr, code, fw, mac) => events.Add($"addressed {adr} {code} {mac}");
        // With the third argument true, the offer has 1 in byte 3 instead of 0. The module's
        // class-226 reply, with MAC 0,1,3, gets the queued module reported with address 259, code
        // 56 and MAC 259.
        line.Bus.StartAutoAdrRequest("1.2", true, true);
        Assert.Equal(227, line.Next()[5]);
        Unaddressed(line, 56, 259);
        Assert.Equal(new byte[] { 55, 255, 0, 1, 3, 227, 0, 3, 0, 1, 3 }, line.Next(4000).Take(11));
        // The module asks for address 1 * 256 + 3 (bytes 8 and 4) with its MAC in bytes 9 to 11.
        line.Send(55, 1, 3, 1, 3, 226, 1, 4, 1, 0, 1, 3, 0, 0);
        BusLine.WaitFor(() => events.Count == 1, 3000);
        Assert.Equal("addressed 259 56 259", events[0]);
    }

    [Fact]
    public void AddressCommandsSendTheirFrames()
    {
        using var line = new BusLine();
        line.Bus.ResetAllAddress();
        Assert.Equal(new byte[] { 55, 255, 0, 0, 0, 227, 7, 0 }, line.Next().Take(8));
        line.Bus.ChangeAdrFromMac("300", "66051");
        // 300 = 1*256 + 44 gives bytes 3-4 as 1,44, and 66051 = 1*65536 + 2*256 + 3 gives bytes
        // 8-10 as 1,2,3.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 227, 0, 3, 1, 2, 3 }, line.Next().Take(11));
        line.Bus.FindModuleFromMac("66051");
        Assert.Equal(new byte[] { 55, 255, 0, 0, 0, 227, 5, 3, 1, 2, 3 }, line.Next().Take(11));
    }

    [Fact]
    public void AnEnrollingSensorGetsTheFirstFreeAddressAndTheWindowEnds()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.SensorStartEnrollProcedureEvent += () => events.Add("start");
        line.Bus.SensorEndEnrollProcedureEvent += () => events.Add("end");
        line.Register(1, 107, 5);
        // Outside the window an enrollment reply is ignored.
        line.Send(55, 255, 255, 255, 0, 227, 0, 4, 240, 0, 1, 6, 0, 0);
        // The same reply sent before Sensor_StartEnroll must produce no frame within 500 ms.
        Assert.Null(line.Next(500));
        line.Bus.Sensor_StartEnroll(600);
        line.Send(55, 255, 255, 255, 0, 227, 0, 4, 240, 0, 1, 6, 0, 0);
        // The sensor's MAC 0,1,6 from bytes 9-11 of its reply is repeated in the offer, with
        // address 0,2 in bytes 3-4.
        Assert.Equal(new byte[] { 55, 255, 0, 0, 2, 227, 0, 3, 0, 1, 6 }, line.Next().Take(11));
        line.Bus.Sensor_StopEnroll();
        BusLine.WaitFor(() => events.Count == 2, 3000);
        Assert.Equal(new[] { "start", "end" }, events);
    }
}
