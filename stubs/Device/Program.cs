// Stand-in for the controller's backplane and the I/O modules on its serial ports, which can't be had here.
// For each port that its modules use it opens a pseudo-terminal and links it as COM<n> in the working
// directory, where IOAPI opens port n. On port 0 the module in the slot that the file SLOT names answers
// (at address 00 and its own), on other ports the module with the command's address; each answers only at
// its own baud rate and stop bits, in its protocol, from its state, which the set commands change.
// Usage: Device slot<N>:<ID>[:option]... com<N>@<AA>:<ID>[:option]...
//   options: fw=<firmware> baud=<DCON baud code> fmt=<0 N81|1 N82|2 even|3 odd> chk=<0|1> proto=<dcon|rtu|ascii> in=<v0>,<v1>,...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

class Module
{
    public string ID, Firmware = "C1.04";
    public int Address = 1, TypeCode = 0, BaudReg = 10, FF = 0, Protocol = 0;
    public int LiveBaud = 10, LiveFormat = 0, LiveChecksum = 0, LiveProtocol = 0;    // in force until the stand-in restarts
    public uint Mask = 0x3FF;
    public int[] ChType = new int[20];
    public double[] Input = new double[20];
    public int Single = 0, Delay = 0, Wdt = 0, DSub = 0;

    public int Channels
    {
        get { return ID.Contains("17Z") ? (Single == 1 ? 20 : 10) : ID.Contains("17D") ? (Single == 1 ? 16 : 8) : 8; }
    }
}

static class Device
{
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern uint cfgetispeed(byte[] termios);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    [DllImport("libc")] static extern int poll(ref PollFd fd, ulong count, int timeout);

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int fd; public short events, revents; }

    const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, CSTOPB = 0x40;

    // full range of each type code, as AIProtocol scales it (mV, V or mA; thermocouples as a fraction)
    static readonly double[] FullRange = { 15, 50, 100, 500, 1, 2.5, 20, 20, 10, 5, 1, 500, 150, 20,
                                           1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 20, 150 };
    // termios speed constants B1200 .. B115200 for DCON baud codes 3 .. 10
    static readonly uint[] Speeds = { 9, 11, 12, 13, 14, 15, 0x1001, 0x1002 };

    static readonly Module[] slots = new Module[8];
    static readonly Dictionary<int, List<Module>> ports = new Dictionary<int, List<Module>>();

    static void Main(string[] args)
    {
        foreach (string arg in args)
        {
            string[] part = arg.Split(':');
            Module m = new Module { ID = part[1] };
            for (int i = 0; i < 20; i++) m.ChType[i] = 8;
            for (int i = 2; i < part.Length; i++)
            {
                string key = part[i].Substring(0, part[i].IndexOf('=')), val = part[i].Substring(key.Length + 1);
                if (key == "fw") m.Firmware = val;
                else if (key == "baud") m.LiveBaud = int.Parse(val);
                else if (key == "fmt") m.LiveFormat = int.Parse(val);
                else if (key == "chk") m.LiveChecksum = int.Parse(val);
                else if (key == "proto") m.Protocol = m.LiveProtocol = Array.IndexOf(new[] { "dcon", "rtu", "ascii" }, val);
                else if (key == "in")
                {
                    string[] v = val.Split(',');
                    for (int j = 0; j < v.Length; j++) m.Input[j] = double.Parse(v[j], CultureInfo.InvariantCulture);
                }
            }
            m.FF = m.LiveChecksum << 6;
            m.BaudReg = m.LiveBaud | m.LiveFormat << 6;
            int port = 0;
            if (part[0].StartsWith("slot")) slots[int.Parse(part[0].Substring(4))] = m;
            else
            {
                port = int.Parse(part[0].Substring(3, part[0].IndexOf('@') - 3));
                m.Address = Convert.ToInt32(part[0].Substring(part[0].IndexOf('@') + 1), 16);
            }
            if (!ports.ContainsKey(port)) ports[port] = new List<Module>();
            ports[port].Add(m);
        }

        List<Thread> threads = new List<Thread>();
        foreach (int port in ports.Keys)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(master);
            unlockpt(master);
            string name = Marshal.PtrToStringAnsi(ptsname(master));
            int slave = open(name, O_RDWR | O_NOCTTY);    // kept open, so that a program's closing the port doesn't end it
            byte[] tio = new byte[256];
            tcgetattr(slave, tio);
            cfmakeraw(tio);
            tcsetattr(slave, 0, tio);
            string link = "COM" + port;
            File.Delete(link);
            File.CreateSymbolicLink(link, name);
            int p = port;
            Thread t = new Thread(() => Serve(p, master, slave));
            t.Start();
            threads.Add(t);
        }
        Action<PosixSignalContext> unlink = c => { foreach (int port in ports.Keys) File.Delete("COM" + port); };
        PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, unlink);
        PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, unlink);
        Console.WriteLine("ready: " + string.Join(" ", args));
        foreach (Thread t in threads) t.Join();
    }

    static void Serve(int port, int master, int slave)
    {
        List<byte> buf = new List<byte>();
        byte[] chunk = new byte[256];
        while (true)
        {
            PollFd pfd = new PollFd { fd = master, events = POLLIN };
            if (poll(ref pfd, 1, 100) == 0) { buf.Clear(); continue; }    // silence ends a partial frame
            int n = (int)read(master, chunk, (IntPtr)chunk.Length);
            if (n <= 0) { Thread.Sleep(10); continue; }
            for (int i = 0; i < n; i++) buf.Add(chunk[i]);

            byte[] tio = new byte[256];
            tcgetattr(slave, tio);
            int baud = Array.IndexOf(Speeds, cfgetispeed(tio)) + 3;
            bool stop2 = (BitConverter.ToUInt32(tio, 8) & CSTOPB) != 0;    // parity can't be seen on a pseudo-terminal
            byte[] reply = null;
            byte[] frame = buf.ToArray();
            if (frame.Length >= 4 && CRC16(frame, frame.Length) == 0)
            {
                buf.Clear();
                reply = Modbus(Find(port, frame[0], baud, stop2, 1, false), frame, frame.Length - 2, 1);
            }
            else if (buf.Contains(13))
            {
                int cr = buf.IndexOf(13);
                string text = Encoding.ASCII.GetString(frame, 0, cr);
                buf.RemoveRange(0, cr + 1 < buf.Count && buf[cr + 1] == 10 ? cr + 2 : cr + 1);    // a Modbus ASCII frame ends in CR LF
                int addr;
                if (text.Length < 3 || !int.TryParse(text.Substring(1, 2), NumberStyles.HexNumber, null, out addr)) continue;
                if (text[0] == ':')
                {
                    if (text.Length % 2 == 0) continue;
                    byte[] f = Convert.FromHexString(text.Substring(1));
                    if (LRC(f, f.Length - 1) == f[f.Length - 1]) reply = Modbus(Find(port, addr, baud, stop2, 2, false), f, f.Length - 1, 2);
                }
                else reply = Dcon(Find(port, addr, baud, stop2, 0, true), text);
            }
            if (reply != null) write(master, reply, (IntPtr)reply.Length);
        }
    }

    // the module on the port that answers this address at this baud rate and stop bits in this protocol
    static Module Find(int port, int addr, int baud, bool stop2, int protocol, bool slotAnswersZero)
    {
        List<Module> candidates = ports[port];
        if (port == 0)
        {
            int slot;
            candidates = new List<Module>();
            if (File.Exists("SLOT") && int.TryParse(File.ReadAllText("SLOT").Trim(), out slot) && slot < 8 && slots[slot] != null)
                candidates.Add(slots[slot]);
        }
        foreach (Module m in candidates)
            if ((m.Address == addr || (port == 0 && slotAnswersZero && addr == 0)) && m.LiveBaud == baud && (m.LiveFormat == 1) == stop2 && m.LiveProtocol == protocol)
                return m;
        return null;
    }

    static byte[] Dcon(Module m, string cmd)
    {
        if (m == null) return null;
        string aa = cmd.Substring(1, 2);
        bool hasSum = cmd.Length > 4 && Sum(cmd.Substring(0, cmd.Length - 2)) == cmd.Substring(cmd.Length - 2).ToUpper();
        string reply;
        if (m.LiveChecksum == 1)
        {
            if (!hasSum) return null;
            reply = Answer(m, cmd.Substring(0, cmd.Length - 2), aa);
            reply += Sum(reply);
        }
        else reply = hasSum ? "?" + aa : Answer(m, cmd, aa);
        return Encoding.ASCII.GetBytes(reply + "\r");
    }

    static string Answer(Module m, string cmd, string aa)
    {
        string body = cmd.Substring(3), ok = "!" + aa;
        int r = body.IndexOf('R');
        switch (cmd[0] + body)
        {
            case "$M": return ok + m.ID;
            case "$F": return ok + m.Firmware;
            case "$2": return ok + m.TypeCode.ToString("X2") + m.BaudReg.ToString("X2") + m.FF.ToString("X2");
            case "$P": return ok + "1" + m.Protocol;
            case "$6": return ok + m.Mask.ToString(m.Channels > 16 ? "X6" : m.Channels > 8 ? "X4" : "X2");
            case "$D": return ok + m.DSub;
            case "@S": return ok + m.Single;
            case "~RD": return ok + m.Delay.ToString("X2");
            case "~W": return ok + m.Wdt;
        }
        try
        {
            if (cmd[0] == '%' && body.Length == 8)
            {
                m.Address = Hex(body, 0, 2);
                m.TypeCode = Hex(body, 2, 2);
                m.BaudReg = Hex(body, 4, 2);
                m.FF = Hex(body, 6, 2);
                return "!" + body.Substring(0, 2);
            }
            if (cmd[0] == '#' && Hex(body, 0, body.Length) < 20)
            {
                int ch = Hex(body, 0, body.Length);
                double full = m.ChType[ch] < FullRange.Length ? FullRange[m.ChType[ch]] : 1;
                double v = m.Input[ch];
                if ((m.FF & 3) == 0) return ">" + v.ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture);
                if ((m.FF & 3) == 1) return ">" + (v / full * 100).ToString("+000.00;-000.00", CultureInfo.InvariantCulture);
                if ((m.FF & 3) == 2) return ">" + ((short)Math.Round(Math.Clamp(v / full, -1, 1) * 32767)).ToString("X4");
            }
            if (cmd.StartsWith("$") && body.StartsWith("5")) { m.Mask = (uint)Hex(body, 1, body.Length - 1); return ok; }
            if (cmd.StartsWith("$") && body.StartsWith("P") && body.Length == 2) { m.Protocol = Hex(body, 1, 1); return ok; }
            if (cmd.StartsWith("$") && body.StartsWith("8C") && Hex(body, 2, body.Length - 2) < 20)
                return ok + "C" + body.Substring(2) + "R" + m.ChType[Hex(body, 2, body.Length - 2)].ToString("X2");
            if (cmd.StartsWith("$") && body.StartsWith("7C") && r > 2 && Hex(body, 2, r - 2) < 20)
            {
                m.ChType[Hex(body, 2, r - 2)] = Hex(body, r + 1, 2);
                return ok;
            }
            if (cmd.StartsWith("@") && body.Length == 2 && body[0] == 'S') { m.Single = Hex(body, 1, 1); return ok; }
            if (cmd.StartsWith("~") && body.StartsWith("RD") && body.Length == 4) { m.Delay = Hex(body, 2, 2); return ok; }
            if (cmd.StartsWith("~") && body.Length == 2 && body[0] == 'W') { m.Wdt = Hex(body, 1, 1); return ok; }
        }
        catch (FormatException) { }
        return "?" + aa;
    }

    // Modbus function 70 (0x46) sub-functions, as Protocol sends them; frame holds address, function and data
    static byte[] Modbus(Module m, byte[] frame, int length, int protocol)
    {
        if (m == null || length < 3) return null;
        List<byte> pdu = new List<byte> { 0x46, frame[2] };
        byte[] args = new byte[length - 3];
        Array.Copy(frame, 3, args, 0, args.Length);
        switch (frame[1] == 0x46 ? frame[2] : -1)
        {
            case 0x00: pdu.AddRange(Encoding.ASCII.GetBytes(m.ID)); break;
            case 0x20: pdu.AddRange(Encoding.ASCII.GetBytes(m.Firmware)); break;
            case 0x05: pdu.AddRange(new byte[] { (byte)(m.BaudReg & 0x3F), (byte)((m.FF >> 6) & 1), 8, 0 }); break;
            case 0x07: pdu.Add((byte)m.TypeCode); break;
            case 0x25: pdu.Add((byte)((m.FF & 3) == 2 ? 0 : 1)); break;
            case 0x27: pdu.Add((byte)(m.FF & 0xA0)); break;
            case 0x04: m.Address = args[0]; pdu.AddRange(args); break;
            case 0x06:
                m.BaudReg = (args[0] & 0x3F) | (args[1] == 1 ? 3 : args[1]) << 6;
                m.Protocol = args[2];
                pdu.AddRange(args);
                break;
            case 0x26: m.FF = (m.FF & ~3) | (args[0] & 3); pdu.AddRange(args); break;
            case 0x28: m.FF = (m.FF & ~0xA0) | (args[0] & 0xA0); pdu.AddRange(args); break;
            default: pdu = new List<byte> { (byte)(frame[1] | 0x80), 1 }; break;
        }
        pdu.Insert(0, frame[0]);
        byte[] reply = pdu.ToArray();
        if (protocol == 2)
            return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(reply) + LRC(reply, reply.Length).ToString("X2") + "\r\n");
        ushort crc = CRC16(reply, reply.Length);
        pdu.Add((byte)crc);
        pdu.Add((byte)(crc >> 8));
        return pdu.ToArray();
    }

    static int Hex(string s, int start, int length)
    {
        return int.Parse(s.Substring(start, length), NumberStyles.HexNumber);
    }

    static string Sum(string s)
    {
        int sum = 0;
        foreach (char c in s) sum += c;
        return (sum & 0xFF).ToString("X2");
    }

    static byte LRC(byte[] data, int count)
    {
        int sum = 0;
        for (int i = 0; i < count; i++) sum += data[i];
        return (byte)(-sum);
    }

    static ushort CRC16(byte[] data, int count)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int b = 0; b < 8; b++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
