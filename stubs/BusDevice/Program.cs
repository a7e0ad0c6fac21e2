// Stand-in for a bus device: the USB bus interface with its modules behind it, or (--tcp) the
// LAN bridge. It is not a rebuilt device, only enough of one to run the library against:
// - serial mode (argument: the far end of a socat pty pair) reads the binary frames the library
//   writes; TCP mode (--tcp PORT, on 127.0.0.1) reads the text frames of a LAN connection and
//   unscrambles them with the key each frame carries;
// - prints every frame as decimal bytes with whether its checksum is right;
// - answers each EEPROM write (class 225) with the module's confirmation: the same frame with the
//   module as sender in bytes 1-2 and the confirmation class 226;
// - sends each line typed on standard input (decimal bytes) to the library as one text frame:
//   each byte followed by '.', the frame ended by '+'.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

const byte EepromWrite = 225;
const byte EepromConfirm = 226;
const string LanSeparator = "{13294}";
const string LanEnd = "{13292}";

Stream link;
bool lan = args.Length == 2 && args[0] == "--tcp";
if (lan)
{
    var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
    listener.Start();
    Console.WriteLine("listening on 127.0.0.1:" + args[1]);
    link = listener.AcceptTcpClient().GetStream();
    Console.WriteLine("connected");
}
else if (args.Length == 1)
{
    link = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
}
else
{
    Console.Error.WriteLine("usage: BusDevice <pty path> | --tcp <port>");
    return 1;
}

object writeLock = new object();
void Send(byte[] frame)
{
    byte[] text = Encoding.ASCII.GetBytes(string.Concat(frame.Select(b => b + ".")) + "+");
    lock (writeLock)
    {
        link.Write(text, 0, text.Length);
        link.Flush();
    }
}

int ChecksumSlot(byte[] f) => f[0] == 56 ? 11 + f[9] : 9 + f[7];

void Received(byte[] frame, bool checksumOk)
{
    Console.WriteLine("rx " + string.Join(" ", frame) + (frame[0] == 126 ? "" : checksumOk ? " checksum ok" : " checksum BAD"));
    if (frame.Length > 8 && frame[0] == 55 && frame[5] == EepromWrite)
    {
        byte[] reply = (byte[])frame.Clone();
        reply[1] = frame[3];
        reply[2] = frame[4];
        reply[5] = EepromConfirm;
        int slot = ChecksumSlot(reply);
        reply[slot] = (byte)reply.Take(slot).Sum(b => b);
        Send(reply);
        Console.WriteLine("tx " + string.Join(" ", reply));
    }
}

new Thread(() =>
{
    var pending = new List<byte>();
    var text = new StringBuilder();
    var buffer = new byte[1024];
    int n;
    while ((n = link.Read(buffer, 0, buffer.Length)) > 0)
    {
        if (lan)
        {
            text.Append(Encoding.UTF8.GetString(buffer, 0, n));
            string all = text.ToString();
            int end;
            while ((end = all.IndexOf(LanEnd)) >= 0)
            {
                string body = all.Substring(0, end);
                all = all.Substring(end + LanEnd.Length);
                var fields = body.Split(LanSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => Regex.Match(f, @"\d+$").Value).Where(f => f != "").Select(byte.Parse).ToArray();
                if (fields.Length < 10)
                {
                    continue;
                }
                // The bridge clock frame (to 255,15) travels as it is; every other frame is
                // scrambled with the key stored right after its data, checksum over the scrambled bytes.
                if (fields[3] == 255 && fields[4] == 15)
                {
                    Received(fields, true);
                    continue;
                }
                int dataEnd = fields[7] + 8;
                bool ok = (byte)fields.Take(dataEnd + 1).Sum(b => b) == fields[dataEnd + 1];
                byte key = fields[dataEnd];
                for (int i = 1; i < dataEnd; i++)
                {
                    if (i != 7)
                    {
                        fields[i] = (byte)((fields[i] + 3 * key) % 256);
                    }
                }
                Received(fields, ok);
            }
            text.Clear().Append(all);
            continue;
        }
        pending.AddRange(buffer.Take(n));
        while (pending.Count > 0)
        {
            if (pending[0] == 126)
            {
                if (pending.Count < 6) break;
                Received(pending.Take(6).ToArray(), true);
                pending.RemoveRange(0, 6);
                continue;
            }
            if (pending[0] != 55 && pending[0] != 56)
            {
                Console.WriteLine("rx stray byte " + pending[0]);
                pending.RemoveAt(0);
                continue;
            }
            int lengthAt = pending[0] == 56 ? 9 : 7;
            if (pending.Count <= lengthAt) break;
            int size = (pending[0] == 56 ? 11 : 9) + pending[lengthAt] + 1;
            if (pending.Count < size) break;
            byte[] frame = pending.Take(size).ToArray();
            pending.RemoveRange(0, size);
            Received(frame, (byte)frame.Take(size - 1).Sum(b => b) == frame[size - 1]);
        }
    }
    Console.WriteLine("link closed");
    Environment.Exit(0);
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    Send(parts.Select(byte.Parse).ToArray());
}
Thread.Sleep(Timeout.Infinite);
return 0;
