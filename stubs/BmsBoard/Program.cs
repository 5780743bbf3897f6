// Stand-in for the WiFi BMS board: answers the program's UDP requests on port 5555 (replies go to
// the sender on port 8888), takes firmware images over OTA, and with --serial also serves the
// board's serial protocol on a pty.
// Usage: BmsBoard.exe <battery-file> [--ip A.B.C.D] [--image <file>] [--fail-write] [--serial <device-path>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BmsBoard
{
    static class Program
    {
        const int BoardPort = 5555;   // wifi_udp.Client_Port
        const int HostPort = 8888;    // wifi_udp.Service_Port

        static Battery bat;
        static readonly object gate = new object();
        static byte[] boardIp = { 127, 0, 0, 1 };
        static string imagePath;
        static bool failWrite;
        static readonly Dictionary<uint, byte> image = new Dictionary<uint, byte>();

        static int Main(string[] args)
        {
            string serialPath = null;
            try
            {
                if (args.Length < 1 || args[0].StartsWith("--"))
                    throw new ArgumentException("no battery file");
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i] == "--ip" && i + 1 < args.Length)
                        boardIp = IPAddress.Parse(args[++i]).GetAddressBytes();
                    else if (args[i] == "--image" && i + 1 < args.Length)
                        imagePath = args[++i];
                    else if (args[i] == "--fail-write")
                        failWrite = true;
                    else if (args[i] == "--serial" && i + 1 < args.Length)
                        serialPath = args[++i];
                    else
                        throw new ArgumentException("unknown option " + args[i]);
                }
                bat = Battery.Load(args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: BmsBoard.exe <battery-file> [--ip A.B.C.D] [--image <file>] [--fail-write] [--serial <device-path>]");
                return 2;
            }

            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, BoardPort));
            Log("board {0}: {1}", new IPAddress(boardIp), bat.Summary());
            Log("listening on UDP 0.0.0.0:{0}, replying to port {1}", BoardPort, HostPort);
            if (serialPath != null)
                new Thread(() => SerialLoop(serialPath)) { IsBackground = true }.Start();

            while (true)
            {
                IPEndPoint from = null;
                byte[] f = udp.Receive(ref from);
                foreach (byte[] frame in UdpRequest(f, from.Address).Select(UdpFrame))
                    udp.Send(frame, frame.Length, new IPEndPoint(from.Address, HostPort));
            }
        }

        static void Log(string format, params object[] args) { Console.WriteLine(format, args); Console.Out.Flush(); }

        // Request: name length, name, 4 IP bytes, 16-byte serial, payload length (BE), payload, CRC lo/hi.
        static byte[][] UdpRequest(byte[] f, IPAddress from)
        {
            int n = f.Length > 0 ? f[0] : 0;
            int head = 1 + n + 4 + 16;
            if (n > 16 || f.Length < head + 2 + 2 + 2)
            {
                Log("UDP {0}: dropped, too short ({1} bytes)", from, f.Length);
                return new byte[0][];
            }
            ushort crc = Battery.Crc16(f, f.Length - 2);
            if (crc != (f[f.Length - 2] | f[f.Length - 1] << 8))
            {
                Log("UDP {0}: dropped, bad CRC (got 0x{1:X2}{2:X2}, want 0x{3:X4})", from, f[f.Length - 1], f[f.Length - 2], crc);
                return new byte[0][];
            }
            int len = f[head] << 8 | f[head + 1];
            if (len < 2 || head + 2 + len + 2 > f.Length)
            {
                Log("UDP {0}: dropped, payload length {1} does not fit the {2}-byte frame", from, len, f.Length);
                return new byte[0][];
            }
            byte[] p = new byte[len];
            Array.Copy(f, head + 2, p, 0, len);
            string who = string.Format("UDP {0} [{1} {2}.{3}.{4}.{5} {6}]", from, Encoding.ASCII.GetString(f, 1, n),
                f[1 + n], f[2 + n], f[3 + n], f[4 + n], Encoding.ASCII.GetString(f, 5 + n, 16));
            lock (gate)
                return Command(who, p);
        }

        // Reply: name length 3, "BMS", board IP, board serial, payload length (BE), payload, CRC lo/hi.
        static byte[] UdpFrame(byte[] payload)
        {
            var f = new List<byte> { 3 };
            f.AddRange(Encoding.ASCII.GetBytes("BMS"));
            f.AddRange(boardIp);
            lock (gate)
                f.AddRange(Encoding.ASCII.GetBytes(bat.Serial));
            f.Add((byte)(payload.Length >> 8));
            f.Add((byte)payload.Length);
            f.AddRange(payload);
            return WithCrc(f);
        }

        static byte[] WithCrc(List<byte> f)
        {
            ushort crc = Battery.Crc16(f.ToArray(), f.Count);
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        // Reply payload: 2-byte code, 2-byte data length, data.
        static byte[] Reply(int code, byte[] data)
        {
            var p = new List<byte> { (byte)(code >> 8), (byte)code, (byte)(data.Length >> 8), (byte)data.Length };
            p.AddRange(data);
            return p.ToArray();
        }

        static byte[][] Ack(int code) { return new[] { Reply(code, new byte[0]) }; }

        static int U16(byte[] d, int i) { return d[i] << 8 | d[i + 1]; }
        static uint U32(byte[] d, int i) { return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]); }

        // Data bytes each set command carries (Wifi_Send_BMS_Func).
        static readonly Dictionary<int, int> DataNeeded = new Dictionary<int, int> {
            { 0x13, 16 }, { 0x14, 4 }, { 0x1D, 4 }, { 0x15, 1 }, { 0x18, 1 }, { 0x16, 1 }, { 0x1E, 1 }, { 0x1C, 1 },
            { 0x1F, 8 }, { 0x10, 2 }, { 0x11, 4 }, { 0xAA, 4 }, { 0xC0, 1 }, { 0xC1, 1 }, { 0xC2, 1 } };

        // One payload: 2-byte code, then (mostly) a 2-byte data length and the data. Returns the reply payloads.
        static byte[][] Command(string who, byte[] p)
        {
            int code = U16(p, 0);
            byte[] d = new byte[0];
            if (p.Length >= 4)
                d = p.Skip(4).Take(U16(p, 2)).ToArray();
            string name = string.Format("{0} 0x{1:X4}", who, code);
            int need;
            if (DataNeeded.TryGetValue(code, out need) && d.Length < need)
            {
                Log("{0}: dropped, {1} data bytes, need {2}", name, d.Length, need);
                return new byte[0][];
            }
            switch (code)
            {
                case 0x03:
                case 0x05:
                    Log("{0} {1} -> status: {2}", name, code == 0x03 ? "search" : "read", bat.Summary());
                    return new[] { Reply(code, bat.StatusData()) };
                case 0x17:
                    Log("{0} read system info -> design {1} mAh, sn {2}, limiter 0x{3:X2}, inverter {4}, address {5}, 485 type {6}, display {7}",
                        name, bat.Design, bat.Serial, bat.Limiter, bat.InverterType, bat.Address, bat.Inverter485Type, bat.DisplayType);
                    return new[] { Reply(0x17, bat.SystemData()) };
                case 0x13:
                    bat.Serial = Encoding.ASCII.GetString(d, 0, 16);
                    Log("{0} set serial {1}", name, bat.Serial);
                    return Ack(code);
                case 0x14:
                    bat.Design = U32(d, 0);
                    Log("{0} set design capacity {1} mAh", name, bat.Design);
                    return Ack(code);
                case 0x1D:
                    bat.Remaining = U32(d, 0);
                    Log("{0} set remaining capacity {1} mAh (SOC {2}%)", name, bat.Remaining, bat.Soc);
                    return Ack(code);
                case 0x15:
                    Log("{0} set limiter 0x{1:X2}{2}", name, d[0], d[0] != 0xAA && d[0] != 0 ? " -> refused (0x0095)" : "");
                    if (d[0] != 0xAA && d[0] != 0)
                        return Ack(code + 0x80);
                    bat.Limiter = d[0];
                    return Ack(code);
                case 0x18:
                    bat.Address = d[0];
                    Log("{0} set address {1}", name, bat.Address);
                    return Ack(code);
                case 0x16:
                case 0x1E:
                case 0x1C:
                    bool bad = d[0] >= (code == 0x1C ? 3 : 16);
                    Log("{0} set {1} {2}{3}", name, code == 0x16 ? "inverter type" : code == 0x1E ? "inverter 485 type" : "display type",
                        d[0], bad ? string.Format(" -> refused (0x{0:X4})", code + 0x80) : "");
                    if (bad)
                        return Ack(code + 0x80);
                    if (code == 0x16)
                        bat.InverterType = d[0];
                    else if (code == 0x1E)
                        bat.Inverter485Type = d[0];
                    else
                        bat.DisplayType = d[0];
                    return Ack(code);
                case 0x1F:
                    bat.MaxChargeVolt = U16(d, 0);
                    bat.MinDischargeVolt = U16(d, 2);
                    bat.MaxChargeCurrent = U16(d, 4);
                    bat.MaxDischargeCurrent = U16(d, 6);
                    Log("{0} set inverter limits: max charge {1} mV, min discharge {2} mV, max charge {3} mA, max discharge {4} mA", name,
                        bat.MaxChargeVolt * 100, bat.MinDischargeVolt * 100, bat.MaxChargeCurrent * 100, bat.MaxDischargeCurrent * 100);
                    return Ack(code);
                case 0x10:
                    bat.Cells[0] = U16(d, 0);
                    Log("{0} calibrate voltage: cell 1 = {1} mV", name, bat.Cells[0]);
                    return Ack(code);
                case 0x11:
                    bat.Current = (int)U32(d, 0) * (bat.Current < 0 ? -1 : 1);
                    Log("{0} calibrate current: {1} mA", name, bat.Current);
                    return Ack(code);
                case 0xAA:
                    Log("{0} motor PWM {1}, steering PWM {2}", name, (short)U16(d, 0), (short)U16(d, 2));
                    return Ack(code);
                case 0xC0:
                case 0xC1:
                case 0xC2:
                    Log("{0} gimbal {1} {2}", name, code == 0xC0 ? "offset" : code == 0xC1 ? "max left" : "max right", d[0]);
                    return new byte[0][];
                case 0x60:
                    Log("{0} enter OTA -> 0x0060, 0x0061", name);
                    return new[] { Reply(0x60, new byte[0]), Reply(0x61, new byte[0]) };
                case 0x62:
                    image.Clear();
                    Log("{0} erase image", name);
                    return Ack(code);
                case 0x63:
                    return FlashWrite(name, p);
                case 0x65:
                    Log("{0} OTA end, frame CRC {1}", name, p.Length >= 6 && Battery.Crc16(p, 4) == (p[4] | p[5] << 8) ? "ok" : "bad");
                    SaveImage();
                    return new[] { Reply(0x65, new byte[0]), Reply(0x66, new byte[0]) };
                default:
                    Log("{0} unknown command, {1} data bytes, ignored", name, d.Length);
                    return new byte[0][];
            }
        }

        // Data frame: 0x00 0x63, 4-byte flash address, 2-byte length, data. The ack echoes the address.
        static byte[][] FlashWrite(string name, byte[] p)
        {
            if (p.Length < 8 || p.Length < 8 + U16(p, 6))
            {
                Log("{0} flash write: dropped, {1} payload bytes", name, p.Length);
                return new byte[0][];
            }
            uint addr = U32(p, 2);
            int len = U16(p, 6);
            if (failWrite)
            {
                Log("{0} flash write 0x{1:X8}, {2} bytes -> 0x0064 (--fail-write)", name, addr, len);
                return Ack(0x64);
            }
            for (int i = 0; i < len; i++)
                image[addr + (uint)i] = p[8 + i];
            Log("{0} flash write 0x{1:X8}, {2} bytes ({3} stored)", name, addr, len, image.Count);
            return new[] { new byte[] { 0x00, 0x63, p[2], p[3], p[4], p[5] } };
        }

        // Lowest to highest written address, gaps 0xFF.
        static void SaveImage()
        {
            byte[] img = new byte[0];
            uint lo = 0;
            if (image.Count > 0)
            {
                lo = image.Keys.Min();
                img = Enumerable.Repeat((byte)0xFF, (int)(image.Keys.Max() - lo + 1)).ToArray();
                foreach (var kv in image)
                    img[kv.Key - lo] = kv.Value;
            }
            if (imagePath != null)
                File.WriteAllBytes(imagePath, img);
            Log("image: {0} bytes from 0x{1:X8}{2}", img.Length, lo, imagePath != null ? " written to " + imagePath : " (no --image)");
        }

        // Serial frames both ways: command, 0x00, data length (BE), data, CRC lo/hi.
        static void SerialLoop(string path)
        {
            try
            {
                using (var port = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    Log("serial {0} open", path);
                    var buf = new List<byte>();
                    byte[] chunk = new byte[512];
                    while (true)
                    {
                        int n = port.Read(chunk, 0, chunk.Length);
                        if (n <= 0)
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                        buf.AddRange(chunk.Take(n));
                        int total;
                        while (buf.Count >= 4 && buf.Count >= (total = 4 + (buf[2] << 8 | buf[3]) + 2))
                        {
                            byte[] f = buf.GetRange(0, total).ToArray();
                            buf.RemoveRange(0, total);
                            byte[] reply = SerialRequest(f);
                            if (reply != null)
                            {
                                port.Write(reply, 0, reply.Length);
                                port.Flush();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("serial {0}: {1}", path, e.Message);
            }
        }

        static byte[] SerialRequest(byte[] f)
        {
            ushort crc = Battery.Crc16(f, f.Length - 2);
            if (crc != (f[f.Length - 2] | f[f.Length - 1] << 8))
            {
                Log("serial: dropped 0x{0:X2} frame, bad CRC (want 0x{1:X4})", f[0], crc);
                return null;
            }
            byte[] data;
            lock (gate)
            {
                if (f[0] == 0x05)
                {
                    Log("serial 0x05 read status -> {0}", bat.Summary());
                    data = bat.StatusData();
                }
                else if (f[0] == 0x17)
                {
                    Log("serial 0x17 read system info -> sn {0}, design {1} mAh", bat.Serial, bat.Design);
                    data = bat.SystemData();
                }
                else
                {
                    Log("serial 0x{0:X2}: {1} data bytes, ignored", f[0], f.Length - 6);
                    return null;
                }
            }
            var r = new List<byte> { f[0], 0x00, (byte)(data.Length >> 8), (byte)data.Length };
            r.AddRange(data);
            return WithCrc(r);
        }
    }
}
