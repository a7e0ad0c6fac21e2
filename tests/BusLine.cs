using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Drarerio.BBus.Core;
using Xunit;

/// <summary>
/// A socat pty pair with the library's BBusComunication open on one end and the test as the
/// bus device on the other: frames the library writes are read back, and frames the device
/// sends go to the library as text ("b.b.b.+").
/// </summary>
public sealed class BusLine : IDisposable
{
    private readonly Process socat;
    private readonly FileStream device;
    private readonly BlockingCollection<byte[]> written = new BlockingCollection<byte[]>();

    public readonly BBusComunication Bus = new BBusComunication();
    public readonly string PortPath;

    /// <summary>When set, the device confirms every EEPROM write it reads.</summary>
    public bool AnswerWrites;

    public BusLine(int speed = 9600, bool open = true)
    {
        string name = "/tmp/bbus-" + Guid.NewGuid().ToString("N");
        PortPath = name + "-a";
        socat = Process.Start("socat", $"pty,raw,echo=0,link={PortPath} pty,raw,echo=0,link={name}-b");
        for (int i = 0; i < 100 && !(File.Exists(PortPath) && File.Exists(name + "-b")); i++)
        {
            Thread.Sleep(20);
        }
        device = new FileStream(name + "-b", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        new Thread(ReadFrames) { IsBackground = true }.Start();
        if (open)
        {
            Assert.Equal(0, Bus.OpenComunication(PortPath, speed));
        }
    }

    private void ReadFrames()
    {
        var pending = new List<byte>();
        var buffer = new byte[256];
        try
        {
            int n;
            while ((n = device.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(n));
                while (pending.Count > 0)
                {
                    int size = pending[0] == 126 ? 6 : pending.Count > 7 ? 10 + pending[7] : int.MaxValue;
                    if (pending.Count < size)
                    {
                        break;
                    }
                    byte[] frame = pending.Take(size).ToArray();
                    pending.RemoveRange(0, size);
                    written.Add(frame);
                    if (AnswerWrites && frame[0] == 55 && frame[5] == 225)
                    {
                        // The module confirms an EEPROM write: same frame, itself as sender, class 226.
                        Send(new byte[] { 55, frame[3], frame[4], frame[3], frame[4], 226 }.Concat(frame.Skip(6)).ToArray());
                    }
                }
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>The next frame the library wrote, or null after the timeout.</summary>
    public byte[] Next(int ms = 3000)
    {
        return written.TryTake(out byte[] frame, ms) ? frame : null;
    }

    /// <summary>Every frame the library writes next, until it has been quiet for 400 ms.</summary>
    public List<byte[]> Drain()
    {
        var frames = new List<byte[]>();
        byte[] frame;
        while ((frame = Next(frames.Count == 0 ? 3000 : 400)) != null)
        {
            frames.Add(frame);
        }
        return frames;
    }

    public List<byte[]> NextFrames(int count)
    {
        return Enumerable.Range(0, count).Select(_ => Next()).ToList();
    }

    /// <summary>Sends one frame to the library as the device does, its checksum at 9 + length.</summary>
    public void Send(params byte[] frame)
    {
        byte[] text = Encoding.ASCII.GetBytes(string.Concat(frame.Select(b => b + ".")) + "+");
        device.Write(text, 0, text.Length);
        device.Flush();
    }

    /// <summary>Makes a module report itself on the bus: address, model code, firmware and MAC.</summary>
    public void Report(int address, byte model, int mac = 258, byte firmware = 9)
    {
        Send(55, (byte)(address / 256), (byte)(address % 256), 255, 0, 227, 1, 5, model,
            (byte)(mac / 65536), (byte)(mac / 256 % 256), (byte)(mac % 256), firmware, 0, 0);
    }

    /// <summary>Reports a module and waits until the library has raised its address event.</summary>
    public void Register(int address, byte model, int mac = 258)
    {
        int seen = 0;
        AutoAdrEventHandler counter = (adr, code, fw, macText) => seen++;
        Bus.AutoAdrEvent += counter;
        Report(address, model, mac);
        WaitFor(() => seen > 0);
        Bus.AutoAdrEvent -= counter;
    }

    public static void WaitFor(Func<bool> condition, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    public void Dispose()
    {
        Bus.CloseALL();
        device.Dispose();
        if (!socat.HasExited)
        {
            socat.Kill();
        }
    }
}
