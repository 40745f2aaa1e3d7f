// Stand-in for a Modbus device (a host these machines lack): a Modbus slave with in-memory tables,
// serving Modbus TCP and RTU over TCP on 127.0.0.1 and RTU on a serial device path (e.g. a socat pty).
// Own code, written from the Modbus application protocol and serial line specifications.
// Address change, user function 0x64, a broadcast (slave address / unit id 0) that nobody answers:
//   PDU = [0x64][serial hi][serial lo][code hi][code lo][newAdr hi][newAdr lo]
//   RTU: [0x00] PDU [crc lo][crc hi]; Modbus TCP: MBAP header with unit id 0, then PDU.
//   The device takes newAdr as its address when serial is its serial number and code its model code.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusDevice
{
    static class Program
    {
        const int Gap = 50; // ms of silence that ends an RTU frame of unknown length
        static readonly ushort[] Holding = new ushort[65536], Input = new ushort[65536];
        static readonly bool[] Coils = new bool[65536], Discrete = new bool[65536];
        static readonly object Sync = new object();
        static int address = 1, serial = 12345, model = 100, modification = 1;

        static int Main(string[] args)
        {
            int tcpPort = 0, rtuPort = 0;
            string serialPath = null;
            try
            {
                if (args.Length % 2 != 0) throw new ArgumentException("option without value");
                for (int i = 0; i < args.Length; i += 2)
                {
                    string v = args[i + 1];
                    switch (args[i])
                    {
                        case "--address": address = Num(v); break;
                        case "--serial": serial = checked((ushort)Num(v)); break;
                        case "--model": model = checked((ushort)Num(v)); break;
                        case "--modification": modification = checked((ushort)Num(v)); break;
                        case "--tcp-port": tcpPort = Num(v); break;
                        case "--rtu-tcp-port": rtuPort = Num(v); break;
                        case "--serial-path": serialPath = v; break;
                        case "--holding": Holding[Num(v.Split('=')[0])] = checked((ushort)Num(v.Split('=')[1])); break;
                        case "--input": Input[Num(v.Split('=')[0])] = checked((ushort)Num(v.Split('=')[1])); break;
                        case "--coil": Coils[Num(v.Split('=')[0])] = Num(v.Split('=')[1]) != 0; break;
                        case "--discrete": Discrete[Num(v.Split('=')[0])] = Num(v.Split('=')[1]) != 0; break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
                if (address < 1 || address > 247) throw new ArgumentException("address must be 1..247");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\nusage: ModbusDevice [--address N] [--serial N] [--model N] [--modification N]"
                    + " [--tcp-port P] [--rtu-tcp-port P] [--serial-path PATH]"
                    + " [--holding ADR=VAL] [--input ADR=VAL] [--coil ADR=0|1] [--discrete ADR=0|1] ...");
                return 2;
            }
            Holding[0xFF69] = (ushort)model;
            Holding[0xFF68] = (ushort)modification;

            if (tcpPort > 0) Listen(tcpPort, ServeTcp);
            if (rtuPort > 0) Listen(rtuPort, c => ServeRtu(SocketReader(c.Client), b => c.Client.Send(b)));
            if (serialPath != null)
            {
                // Mono's SerialPort cannot open a pty (its DTR/RTS ioctl fails there), so the line is
                // read and written as plain streams; socat's raw,echo=0 sets up the pty.
                var rs = new FileStream(serialPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                var ws = new FileStream(serialPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                var q = new BlockingCollection<int>();
                Start(() =>
                {
                    var b = new byte[256];
                    try { for (int k; (k = rs.Read(b, 0, b.Length)) > 0;) for (int i = 0; i < k; i++) q.Add(b[i]); }
                    catch (IOException) { }
                    q.Add(-2);
                });
                Start(() =>
                {
                    try
                    {
                        ServeRtu(t => q.TryTake(out int b, t) ? b >= 0 ? b : throw new EndOfStreamException() : -1,
                            b => { ws.Write(b, 0, b.Length); ws.Flush(); });
                    }
                    catch (Exception e) { Console.Error.WriteLine(serialPath + ": " + e.Message); }
                });
            }
            Console.WriteLine("ready");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static int Num(string s) => Convert.ToInt32(s.Trim(), s.Trim().StartsWith("0x") ? 16 : 10);

        static void Start(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();

        // Accepts clients on 127.0.0.1:port, each on its own thread.
        static void Listen(int port, Action<TcpClient> serve)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Start(() =>
            {
                while (true)
                {
                    var c = l.AcceptTcpClient();
                    c.NoDelay = true;
                    Start(() => { using (c) try { serve(c); } catch (Exception) { } });
                }
            });
        }

        // Modbus TCP: MBAP header [transaction 2][protocol 0 2][length 2][unit 1], then the PDU.
        static void ServeTcp(TcpClient c)
        {
            var s = c.GetStream();
            var h = new byte[7];
            while (ReadAll(s, h))
            {
                int len = h[4] << 8 | h[5];
                if (len < 2 || len > 254) return;
                var pdu = new byte[len - 1];
                if (!ReadAll(s, pdu)) return;
                var r = h[2] == 0 && h[3] == 0 ? Handle(h[6], pdu) : null;
                if (r == null) continue;
                var o = new byte[7 + r.Length];
                Array.Copy(h, o, 4);
                o[4] = (byte)((r.Length + 1) >> 8);
                o[5] = (byte)(r.Length + 1);
                o[6] = h[6];
                r.CopyTo(o, 7);
                s.Write(o, 0, o.Length);
            }
        }

        static bool ReadAll(Stream s, byte[] b)
        {
            for (int i = 0, k; i < b.Length; i += k)
                if ((k = s.Read(b, i, b.Length - i)) <= 0) return false;
            return true;
        }

        // Next byte within t ms (t < 0: no limit), -1 on silence; throws when the peer closes.
        static Func<int, int> SocketReader(Socket s) => t =>
        {
            if (!s.Poll(t < 0 ? -1 : t * 1000, SelectMode.SelectRead)) return -1;
            var b = new byte[1];
            if (s.Receive(b) == 0) throw new EndOfStreamException();
            return b[0];
        };

        // RTU: [address][PDU][crc lo][crc hi]. The request length follows from the function code;
        // an unknown code's frame ends at a gap. Frames with a bad CRC are dropped with what follows up to a gap.
        static void ServeRtu(Func<int, int> rd, Action<byte[]> wr)
        {
            while (true)
            {
                var f = new System.Collections.Generic.List<byte>();
                int need = 4, b;
                while (f.Count < need && (b = rd(f.Count == 0 ? -1 : Gap)) >= 0)
                {
                    f.Add((byte)b);
                    if (f.Count == 2)
                        need = f[1] >= 1 && f[1] <= 6 ? 8 : f[1] == 0x64 ? 10 : f[1] == 15 || f[1] == 16 ? 7 : int.MaxValue;
                    else if (f.Count == 7 && need == 7)
                        need = 9 + f[6];
                }
                var a = f.ToArray();
                if (a.Length < 4 || Crc(a, a.Length - 2) != (a[a.Length - 2] | a[a.Length - 1] << 8))
                {
                    while (rd(Gap) >= 0) { }
                    continue;
                }
                var r = Handle(a[0], a.Skip(1).Take(a.Length - 3).ToArray());
                if (r == null) continue;
                var o = new byte[r.Length + 3];
                o[0] = a[0];
                r.CopyTo(o, 1);
                int crc = Crc(o, r.Length + 1);
                o[r.Length + 1] = (byte)crc;
                o[r.Length + 2] = (byte)(crc >> 8);
                wr(o);
            }
        }

        static int Crc(byte[] b, int n)
        {
            int c = 0xFFFF;
            for (int i = 0; i < n; i++)
            {
                c ^= b[i];
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? c >> 1 ^ 0xA001 : c >> 1;
            }
            return c;
        }

        static int W(byte[] p, int i) => p[i] << 8 | p[i + 1];

        static byte[] Ex(byte fc, byte code) => new byte[] { (byte)(fc | 0x80), code };

        // The reply PDU to a request PDU sent to unit, or null when none is due.
        static byte[] Handle(byte unit, byte[] p)
        {
            lock (Sync)
            {
                if (unit == 0 && p.Length == 7 && p[0] == 0x64)
                {
                    if (W(p, 1) == serial && W(p, 3) == model && W(p, 5) >= 1 && W(p, 5) <= 247) address = W(p, 5);
                    return null;
                }
                if (unit != address || p.Length == 0) return null;
                byte fc = p[0];
                if (fc < 1 || fc > 6 && fc != 15 && fc != 16) return Ex(fc, 1);
                if (p.Length < 5) return Ex(fc, 3);
                int adr = W(p, 1), n = W(p, 3);
                byte[] r;
                switch (fc)
                {
                    case 1:
                    case 2:
                        if (p.Length != 5 || n < 1 || n > 2000) return Ex(fc, 3);
                        if (adr + n > 65536) return Ex(fc, 2);
                        var bits = fc == 1 ? Coils : Discrete;
                        r = new byte[2 + (n + 7) / 8];
                        r[0] = fc;
                        r[1] = (byte)(r.Length - 2);
                        for (int i = 0; i < n; i++)
                            if (bits[adr + i]) r[2 + i / 8] |= (byte)(1 << i % 8);
                        return r;
                    case 3:
                    case 4:
                        if (p.Length != 5 || n < 1 || n > 125) return Ex(fc, 3);
                        if (adr + n > 65536) return Ex(fc, 2);
                        var regs = fc == 3 ? Holding : Input;
                        r = new byte[2 + 2 * n];
                        r[0] = fc;
                        r[1] = (byte)(2 * n);
                        for (int i = 0; i < n; i++)
                        {
                            r[2 + 2 * i] = (byte)(regs[adr + i] >> 8);
                            r[3 + 2 * i] = (byte)regs[adr + i];
                        }
                        return r;
                    case 5:
                        if (p.Length != 5 || n != 0 && n != 0xFF00) return Ex(fc, 3);
                        Coils[adr] = n != 0;
                        return p;
                    case 6:
                        if (p.Length != 5) return Ex(fc, 3);
                        Holding[adr] = (ushort)n;
                        return p;
                    case 15:
                        if (p.Length < 6 || n < 1 || n > 0x7B0 || p[5] != (n + 7) / 8 || p.Length != 6 + p[5]) return Ex(fc, 3);
                        if (adr + n > 65536) return Ex(fc, 2);
                        for (int i = 0; i < n; i++) Coils[adr + i] = (p[6 + i / 8] >> i % 8 & 1) != 0;
                        return p.Take(5).ToArray();
                    default:
                        if (p.Length < 6 || n < 1 || n > 123 || p[5] != 2 * n || p.Length != 6 + p[5]) return Ex(fc, 3);
                        if (adr + n > 65536) return Ex(fc, 2);
                        for (int i = 0; i < n; i++) Holding[adr + i] = (ushort)W(p, 6 + 2 * i);
                        return p.Take(5).ToArray();
                }
            }
        }
    }
}
