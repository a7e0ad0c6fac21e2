/*
 * Tests the serial path end to end over a BusLine. The checks cover the exact frames commands
 * write, checksum included; calls that must write nothing (address or output 0, a closed port);
 * the connect and not-connect events; and registration of modules from their reports. They also
 * cover decoding each model's reply frames into typed events. Frames sent by the device are built
 * byte by byte, with the checksum bytes left 0.
 */
using Drarerio.BBus.Core;
using Xunit;

public class SerialBusTests
{
    [Fact]
    public void OpeningRaisesBusConnectAndAPortThatCannotOpenRaisesBusNotConnect()
    {
        using var line = new BusLine(open: false);
        int connected = 0, notConnected = 0;
        line.Bus.BusConnectEvent += () => connected++;
        line.Bus.BusNotConnectEvent += () => notConnected++;
        // A path that cannot be opened returns -1 and raises only the not-connect event.
        Assert.Equal(-1, line.Bus.OpenComunication("/tmp/no-such-port", 9600));
        Assert.Equal((0, 1), (connected, notConnected));
        // Opening the real pty returns 0 and raises the connect event once.
        Assert.Equal(0, line.Bus.OpenComunication(line.PortPath, 9600));
        Assert.Equal((1, 1), (connected, notConnected));
    }

    [Fact]
    public void ACommandOnAClosedPortRaisesBusNotConnectAndSendsNothing()
    {
        using var line = new BusLine();
        int notConnected = 0;
        line.Bus.BusNotConnectEvent += () => notConnected++;
        // After a close returns 0, the next command raises not-connect and the device reads
        // nothing.
        Assert.Equal(0, line.Bus.CloseComunication());
        line.Bus.SwitchOutput(300, 1, 1);
        Assert.Equal(1, notConnected);
        Assert.Null(line.Next(500));
    }

    [Fact]
    public void SwitchOutputSendsTheOutputBitWithItsChecksumAtNinePlusLength()
    {
        using var line = new BusLine();
        line.Bus.SwitchOutput(300, 3, 1);
        // Address 300 splits into 1 and 44; output 3 is bit 4; checksum = sum of bytes 0..10.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 1, 2, 4, 4, 0, 112 }, line.Next());
        line.Bus.SwitchOutput(300, 3, 0);
        // With state 0, byte 9 drops from 4 to 0, so the checksum drops by 4, from 112 to 108.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 1, 2, 4, 0, 0, 108 }, line.Next());
    }

    [Fact]
    public void AddressOrOutputZeroSendsNothing()
    {
        using var line = new BusLine();
        // Each of these calls has a zero address or output, and none may reach the wire.
        line.Bus.SwitchOutput(0, 1, 1);
        line.Bus.SwitchOutput(300, 0, 1);
        line.Bus.SwitchDimmer(0, 1, 50, 0);
        line.Bus.SwitchOutput_ButtonSimulation(300, 0);
        line.Bus.SwitchLouver(0, 1);
        Assert.Null(line.Next(500));
    }

    [Fact]
    public void ButtonSimulationPressesThenReleases()
    {
        using var line = new BusLine();
        line.Bus.SwitchOutput_ButtonSimulation(300, 2);
        var frames = line.NextFrames(2);
        // Command 3 presses with the output bit set, then releases with 0, and each frame carries
        // its own checksum.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 3, 2, 2, 2, 0, 110 }, frames[0]);
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 3, 2, 2, 0, 0, 108 }, frames[1]);
    }

    [Fact]
    public void LouverMovesAndMoveUpDownStopsAgain()
    {
        using var line = new BusLine();
        line.Bus.SwitchLouver(300, 1);
        // A louver move uses the same command 3 frame with bit 1.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 3, 2, 1, 1, 0, 108 }, line.Next());
        line.Bus.SwitchLouverMoveUpDown(300, 1);
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 3, 2, 1, 1, 0, 108 }, line.Next());
        // The second frame clears the state, so the checksum falls by one, to 107.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 3, 2, 1, 0, 0, 107 }, line.Next());
    }

    [Fact]
    public void DimmerPercentIsScaledToTheBusRangeAndClamped()
    {
        using var line = new BusLine();
        line.Bus.SwitchDimmer(301, 1, 50, 2);
        // 50 × 255 / 100 = 127.5 is cut to 127. Length 3 gives a 13-byte frame with its checksum
        // at 12: 493 mod 256 = 237.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 45, 3, 1, 3, 1, 127, 2, 0, 237 }, line.Next());
        line.Bus.SwitchDimmer(301, 1, 150, 2);
        // 150 percent is clamped to 255.
        Assert.Equal(255, line.Next()[9]);
    }

    [Fact]
    public void RgbDimmerSendsTheLuxLevelAsASecondFrame()
    {
        using var line = new BusLine();
        line.Bus.SwitchDimmerRGB(301, 10, 20, 200, 40, 1);
        // 10 and 20 percent scale to 25 and 51; 200 percent is clamped to 255.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 45, 3, 1, 5, 100, 25, 51, 255, 1, 0, 29 }, line.Next());
        // The lux value 40 becomes 102 under command 4, sent as a separate frame.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 45, 3, 1, 3, 4, 102, 1, 0, 214 }, line.Next());
        line.Bus.SwitchDimmerRGB(301, 10, 20, 30, 1);
        // 30 percent gives 76, and this overload sends no lux frame, as 673 checks.
        Assert.Equal(76, line.Next()[11]);
        Assert.Null(line.Next(300));
        line.Bus.NightDimmerSet(50, 3);
        // Night dimming goes to address 0, 0 with class 229, and 50 percent is again 127.
        Assert.Equal(new byte[] { 55, 255, 0, 0, 0, 229, 0, 3, 127, 3, 0, 0, 160 }, line.Next());
    }

    [Fact]
    public void ClockBroadcastGoesToTheBroadcastAddressWithTheTime()
    {
        using var line = new BusLine();
        line.Bus.SetClockBroadcast();
        byte[] frame = line.Next();
        DateTime now = DateTime.Now;
        Assert.Equal(new byte[] { 55, 255, 0, 255, 255, 230, 1, 7 }, frame.Take(8));
        // The frame carries the hour at byte 10, the day at 12 and the two-digit year at 14.
        Assert.Equal(now.Hour, frame[10]);
        Assert.Equal(now.Day, frame[12]);
        Assert.Equal(now.Year - 2000, frame[14]);
    }

    [Fact]
    public void AReportedModuleIsRegisteredOnceAndItsStatusRepliesRaiseEvents()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.AutoAdrEvent += (adr, code, fw, mac) => events.Add($"adr {adr} {code} {fw} {mac}");
        line.Bus.FindAutoAddressEvent += (adr, model, fw, mac) => events.Add($"find {adr} {model}");
        line.Bus.OutputStatusChanged += (adr, output, status) => events.Add($"out {adr} {output} {status}");
        line.Bus.InputStatusChanged += (adr, input, status) => events.Add($"in {adr} {input} {status}");
        line.Bus.DataReceivedEvent += (sender, e) => events.Add("data " + e.DataStream.Length);
        line.Report(300, 56);
        // The same report is sent twice; 703 waits until both have raised the find event.
        line.Report(300, 56);
        BusLine.WaitFor(() => events.Count(e => e.StartsWith("find")) == 2);
        Assert.Contains("adr 300 56 9 258", events);
        Assert.Contains("find 300 BB_4in_4out_DIN", events);
        // The report frame is 10 + 5 = 15 bytes, the size DataReceivedEvent gets.
        Assert.Contains("data 15", events);

        line.Bus.RequestModuleStatus(300);
        // A status request is class 2, command 4, length 0: ten bytes with checksum 105.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 44, 2, 4, 0, 0, 105 }, line.Next());
        // Only one frame is written for the request.
        Assert.Null(line.Next(300));

        events.Clear();
        // Class 132 is output status. The second data byte, 3, sets outputs 1 and 2.
        line.Send(55, 1, 44, 255, 0, 2, 132, 2, 5, 3, 0, 0);
        BusLine.WaitFor(() => events.Count(e => e.StartsWith("out")) == 4);
        Assert.Equal(new[] { "out 300 1 1", "out 300 2 1", "out 300 3 0", "out 300 4 0" }, events.Where(e => e.StartsWith("out")));
        // Class 130 is input status: 6 sets bits 2 and 3, so inputs 2 and 3 are on.
        line.Send(55, 1, 44, 255, 0, 2, 130, 1, 6, 0, 0);
        BusLine.WaitFor(() => events.Count(e => e.StartsWith("in")) == 4);
        Assert.Equal(new[] { "in 300 1 0", "in 300 2 1", "in 300 3 1", "in 300 4 0" }, events.Where(e => e.StartsWith("in")));
    }

    [Fact]
    public void AnUnknownAddressGetsNoStatusRequest()
    {
        using var line = new BusLine();
        line.Bus.RequestModuleStatus(999);
        // 999 was never reported, so no request is sent.
        Assert.Null(line.Next(500));
    }

    [Fact]
    public void ReplyFramesOfEachModelRaiseTheEventOfTheirKind()
    {
        using var line = new BusLine();
        var events = new List<string>();
        line.Bus.DimmerStatusChanged += (adr, l1, l2, l3, l4) => events.Add($"dimmer {adr} {l1} {l2} {l3} {l4}");
        line.Bus.EcoPowerValueEvent += (adr, a, b, c) => events.Add($"eco {adr} {a} {b} {c}");
        line.Bus.ThermostatTemperatureEvent += (adr, t, rh) => events.Add($"temp {adr} {t} {rh}");
        line.Bus.ThermostatStatusChange += (adr, s, f, st1, st2, st3, mode) => events.Add($"thermo {adr} {s} {st1} {st2} {st3} {mode}");
        line.Bus.MotorStatusEvent += (adr, status) => events.Add($"motor {adr} {status}");
        line.Bus.SensorDoorEvent += status => events.Add($"door {status}");
        line.Bus.SensorTemperatureEvent += temp => events.Add($"sensor {temp}");
        // One module per model code; how replies are decoded depends on the model registered for
        // the sender.
        line.Report(301, 57, 1);
        line.Report(302, 61, 2);
        line.Report(303, 64, 3);
        line.Report(304, 1, 4);
        line.Report(305, 107, 5);
        // The pause lets the five reports be handled before the replies arrive.
        Thread.Sleep(500);

        // Dimmer levels scale by 100 / 255: 255 gives 100, 128 gives 50 and 51 gives 20.
        line.Send(55, 1, 45, 255, 0, 3, 128, 5, 101, 255, 0, 128, 51, 0, 0);
        line.Send(55, 1, 46, 255, 0, 4, 128, 7, 101, 0, 100, 1, 0, 0, 10, 0, 0);
        // Bytes 21 and 5 give 21.5 degrees, and 55 is the humidity.
        line.Send(55, 1, 47, 255, 0, 5, 128, 7, 101, 21, 5, 40, 55, 0, 60, 0, 0);
        line.Send(55, 1, 47, 255, 0, 2, 132, 2, 2, 0x07, 0, 0);
        line.Send(55, 1, 48, 255, 0, 2, 130, 1, 1, 0, 0);
        // Model 107's class 6 frame drives both the door and the temperature events.
        line.Send(55, 1, 49, 255, 0, 6, 0, 7, 0, 20, 5, 0, 9, 0, 0, 0);
        BusLine.WaitFor(() => events.Count >= 7);
        Assert.Contains("dimmer 301 100 0 50 20", events);
        Assert.Contains("eco 302 10 25 1", events);
        Assert.Contains("temp 303 21.5 55", events);
        Assert.Contains("thermo 303 1 Fail Max Old 2", events);
        Assert.Contains("motor 304 Open", events);
        // A new sensor reads as in alarm, so its first normal report changes the door state.
        Assert.Contains("door NotAlarm", events);
        // The sensor's decimal separator is a hidden string: the stand-in shows its marker.
        Assert.Contains("sensor 20{13952}5", events);
    }
}
