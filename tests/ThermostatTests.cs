/*
 * Checks thermostat commands end to end: each test registers devices on a BusLine, calls a set
 * method on its Bus, then reads the emitted frames with Next or Drain and compares fixed byte
 * ranges.
 */
using Drarerio.BBus.Core;
using Xunit;

public class ThermostatTests
{
    [Fact]
    public void SetPointGoesToARegisteredThermostatOnly()
    {
        using var line = new BusLine();
        line.Register(303, 64);
        line.Register(304, 56, 2);
        line.Bus.SetThermostatSetPoint(999, 21.5);
        line.Bus.SetThermostatSetPoint(304, 21.5);
        line.Bus.SetThermostatSetPoint(303, 45);
        // Address 999, the second registered device 304 and a set point of 45 on 303 all produce
        // no frame within 500.
        Assert.Null(line.Next(500));

        line.Bus.SetThermostatSetPoint(303, 21.5);
        var frames = line.Drain();
        // Manual mode first (output 2 on), then the set point page write, then a status request.
        Assert.Equal(new byte[] { 2, 1, 2, 2, 2 }, frames[0].Skip(5).Take(5));
        // Single also proves the set point page write is sent exactly once.
        byte[] setPoint = frames.Single(f => f[5] == 5 && f[6] == 1);
        // The value 21.5 appears as the two bytes 21 and 5.
        Assert.Equal(new byte[] { 1, 47, 5, 1, 3, 1, 21, 5 }, setPoint.Skip(3).Take(8));
        Assert.Contains(frames, f => f[5] == 2 && f[6] == 4);
    }

    [Fact]
    public void OffsetIsWrittenAndTheStatusIsPolledAfterwards()
    {
        using var line = new BusLine();
        line.Register(303, 64);
        line.Bus.SetThermostatOffset(303, -1.5);
        // Offset cell gets offset * 10 + 127; the RH probe also gets its second cell.
        Assert.Equal(new byte[] { 55, 255, 0, 1, 47, 225, 26, 1, 112 }, line.Next().Take(9));
        Assert.Equal(new byte[] { 55, 255, 0, 1, 47, 225, 27, 1, 6 }, line.Next().Take(9));
        // No frame within 1000 but one within 5000, so the status request comes later rather than
        // at once.
        Assert.Null(line.Next(1000));
        byte[] poll = line.Next(5000);
        Assert.Equal(new byte[] { 55, 255, 0, 1, 47, 2, 4, 0 }, poll.Take(8));
    }

    [Fact]
    public void ModeSeasonAndHumiditySetPointSwitchTheirOutputs()
    {
        using var line = new BusLine();
        line.Register(303, 64);
        line.Bus.SetThermostatSeason(303, Drarerio.BBus.Core.ThermoStatus.Summer);
        var season = line.Drain();
        // The season change emits two frames, matched here by their order.
        Assert.Equal(new byte[] { 2, 1, 2, 32, 0 }, season[0].Skip(5).Take(5));
        Assert.Equal(new byte[] { 2, 1, 2, 4, 4 }, season[1].Skip(5).Take(5));
        line.Bus.SetThermostatMode(303, Drarerio.BBus.Core.ThermoStatus.Off);
        Assert.Equal(new byte[] { 2, 1, 2, 2, 0 }, line.Drain()[0].Skip(5).Take(5));
        line.Bus.SetThermostatSpRh(303, 120);
        // A humidity set point of 120 is sent as 100.
        Assert.Equal(new byte[] { 225, 126, 1, 100 }, line.Drain()[0].Skip(5).Take(4));
    }
}
