/*
 * Tests EEPROM programming over a BusLine pty pair. Each test calls a library write or setup
 * method, drains the frames the library put on the wire, and compares the (location, value) pairs
 * they carry. Confirmations come from the device side: sent by hand with Send, or sent
 * automatically while AnswerWrites is set. The library reports them through events or through the
 * wait variant's return value. The reset tests check the progress, end and error events, and that
 * a closed port starts nothing.
 */
using Drarerio.BBus.Core;
using Xunit;

public class EepromTests
{
    /// <summary>The (location, value) pairs of the EEPROM writes the library sends next.</summary>
    private static List<(int, int)> Writes(BusLine line)
    {
        // Drain keeps reading until 400 ms pass with no frame, so it returns every write of one
        // call, in order. The header check ties each frame to class 225 and destination 1, 44,
        // which is module 300.
        var frames = line.Drain();
        Assert.All(frames, frame => Assert.Equal(new byte[] { 55, 0, 250, 1, 44, 225 }, frame.Take(6)));
        // Byte 7 is the length field, 1 in these frames, so byte 6 holds the location and byte 8
        // the value.
        return frames.Select(frame => ((int)frame[6], (int)frame[8])).ToList();
    }

    [Fact]
    public void AConfirmedWriteIsReportedOnceAndAWrongConfirmationAsFailed()
    {
        using var line = new BusLine();
        var results = new List<bool>();
        line.Bus.EEpromWriteOkEvent += ok => results.Add(ok);
        line.Bus.ProgramEEpromLocation(300, 70, 9);
        // The frame is 10 + 1 bytes with its checksum at index 10: 55+0+250+1+44+225+70+1+9 = 655,
        // and 655 mod 256 = 143.
        Assert.Equal(new byte[] { 55, 0, 250, 1, 44, 225, 70, 1, 9, 0, 143 }, line.Next());
        // The confirmation has module 300 (1, 44) as its sender, class 226, and repeats location
        // 70 and value 9, so the event reports true.
        line.Send(55, 1, 44, 1, 44, 226, 70, 1, 9, 0, 0);
        BusLine.WaitFor(() => results.Count == 1);
        line.Bus.ProgramEEpromLocation(300, 70, 9);
        // Value 8 differs from the 9 that was written, so this confirmation counts as failed.
        line.Send(55, 1, 44, 1, 44, 226, 70, 1, 8, 0, 0);
        BusLine.WaitFor(() => results.Count == 2);
        // The pause gives any extra event time to arrive, so a second report of either write would
        // make the list longer and fail the comparison.
        Thread.Sleep(300);
        Assert.Equal(new[] { true, false }, results);
    }

    [Fact]
    public void WriteAndWaitReturnsWhetherTheModuleConfirmed()
    {
        using var line = new BusLine();
        line.AnswerWrites = true;
        // BusLine echoes each class 225 frame back as a class 226 confirmation, so the first try
        // succeeds.
        Assert.True(line.Bus.ProgramEEpromLocationAndWait(300, 20, 5));
        line.AnswerWrites = false;
        // With no echo, the call returns false only after its retries are used up.
        Assert.False(line.Bus.ProgramEEpromLocationAndWait(300, 20, 5));
        // Every unconfirmed try is written again: one answered write, then five tries.
        Assert.Equal(6, Writes(line).Count);
    }

    [Fact]
    public void DigitalOutputWritesFunctionTimeZonesAndInvertInOrder()
    {
        using var line = new BusLine();
        var parameters = new DigitalParameters { TempoGenerale = 300 };
        parameters.WriteZone[1] = true;
        parameters.Zone[1] = 7;
        parameters.WriteZone[5] = true;
        parameters.Zone[5] = 9;
        line.Bus.SetDigitalOutput(300, 2, DigitalOutput.Temporizzato, parameters, true);
        // Function 65, time low 49 (300 - 256) and high 57 (its high part + 1), zone 1 at 16 + 8 + 1, zone 5 at 88 + 8 + 1, invert 121.
        Assert.Equal(new[] { (65, 4), (49, 44), (57, 2), (25, 7), (97, 9), (121, 1) }, Writes(line));
        // 255 fits in the low byte, so the high part is 0 and location 57 gets 0 + 1.
        line.Bus.SetOutputTime(300, 2, 255);
        Assert.Equal(new[] { (49, 255), (57, 1) }, Writes(line));
        // Sequence 1 drives outputs 1 and 2; each gets its low time byte and its high part + 1.
        line.Bus.SetEngineOutput(300, 1, 600, 100);
        // 600 = 2 × 256 + 88 gives low 88 and high 3; 100 gives low 100 and high 1. Function 3
        // goes to 64 and 65 for outputs 1 and 2.
        Assert.Equal(new[] { (64, 3), (48, 88), (56, 3), (65, 3), (49, 100), (57, 1) }, Writes(line));
    }

    [Fact]
    public void InputAndLogicSetupWriteTheirCommandRegisters()
    {
        using var line = new BusLine();
        line.Bus.SetDigitalInputComand(300, 2, 301, 3, false, DigitalInput.Set);
        // Input 2's bank is 137, 145, 153, 161, then 129. Target 301 is split into 1 and 45, and
        // output 3 is sent as its bit, 4.
        Assert.Equal(new[] { (137, 1), (145, 45), (153, 4), (161, 1), (129, 1) }, Writes(line));
        line.Bus.SetDigitalInputGroup(300, 2, 6, true);
        // A group command clears the address parts and writes group 6 where the output bit went.
        Assert.Equal(new[] { (137, 0), (145, 0), (153, 6), (161, 0), (129, 0) }, Writes(line));
        line.Bus.LogicSetOperand(300, 45, 2, false, 2, 3);
        Assert.Equal(new[] { (26, 0), (74, 45), (106, 2) }, Writes(line));
        line.Bus.LogicSetCommand(300, 45, 2, 2);
        // This uses the same three locations as input 2's command, with 45 in the low address slot
        // and 2 as the value.
        Assert.Equal(new[] { (137, 0), (145, 45), (153, 2) }, Writes(line));
    }

    [Fact]
    public void ProbeCommandsUseTheBankOfTheirSeason()
    {
        using var line = new BusLine();
        line.Bus.SetSNDCommandOut(300, ThermoStatus.Winter, 301, 1);
        // Winter uses locations 22 and 24 and the command bank that starts at 136.
        Assert.Equal(new[] { (22, 0), (24, 0), (136, 1), (144, 45), (152, 1) }, Writes(line));
        line.Bus.SetSNDCommandOut(300, ThermoStatus.Summer, 301, 1);
        // Summer shifts every location up by one: 23, 25 and the bank from 137.
        Assert.Equal(new[] { (23, 0), (25, 0), (137, 1), (145, 45), (153, 1) }, Writes(line));
        line.Bus.SetSNDFancoilOut(300, ThermoStatus.Summer, 4);
        // The fancoil setting first zeroes the summer command bank, then writes 4 to location 23
        // and 1 to 25.
        Assert.Equal(new[] { (137, 0), (145, 0), (153, 0), (23, 4), (25, 1) }, Writes(line));
        line.Bus.SetSNDRHOut(300, 4, 301, 2);
        Assert.Equal(new[] { (138, 1), (146, 45), (154, 2) }, Writes(line));
    }

    [Fact]
    public void ResetWritesEveryLocationAndEnds()
    {
        using var line = new BusLine();
        line.AnswerWrites = true;
        var percents = new List<double>();
        long ended = 0;
        line.Bus.ResetEEpromPercentEvent += p => percents.Add(p);
        line.Bus.EndResetEEprom += adr => ended = adr;
        line.Bus.ResetModule(300, false, ModuleModel.BB_4in_4out_DIN, 300, true);
        // The assert runs right after the call, so ResetModule must return only after the end
        // event has fired.
        Assert.Equal(300, ended);
        // One progress event per location from 16 to 254, which is 239 events, the last at 100
        // percent.
        Assert.Equal(255 - 16, percents.Count);
        Assert.Equal(100, percents.Last());
        var writes = Writes(line);
        Assert.Equal(16, writes.First().Item1);
        Assert.Equal(254, writes.Last().Item1);
    }

    [Fact]
    public void ResetStopsAtALocationThatStaysUnconfirmed()
    {
        using var line = new BusLine();
        (long, byte) error = (0, 0);
        line.Bus.ErrorResetEEpromEvent += (adr, location) => error = (adr, location);
        // Nothing confirms the writes. The error event names module 300 and location 17, and the
        // five writes that follow are its tries, after which the reset goes no further.
        line.Bus.ResetModule(300, false, ModuleModel.BB_SND_TEMPRH, 100, true);
        Assert.Equal((300L, (byte)17), error);
        Assert.Equal(5, Writes(line).Count);
    }

    [Fact]
    public void ResetStartsNothingOnAClosedPort()
    {
        using var line = new BusLine(open: false);
        bool ended = false;
        line.Bus.EndResetEEprom += adr => ended = true;
        // The port was never opened, so no reset runs and the end event never fires.
        line.Bus.ResetModule(300, false, ModuleModel.BB_4in_4out_DIN, 100, true);
        Assert.False(ended);
    }
}
