using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QUAROTEC;
using Xunit;

namespace ELLARA.Tests
{
    /// <summary>What the tests share: the window, its message loop and boxes, the program's static state, texts and frames.</summary>
    static class Kit
    {
        static readonly ResourceManager rm = new ResourceManager("ELLARA.Properties.Resources", typeof(MainForm).Assembly);

        /// <summary>Texts of the message boxes answered since Reset.</summary>
        public static readonly List<string> Boxes = new List<string>();

        /// <summary>The English texts of the resource keys, joined.</summary>
        public static string Text(params string[] keys)
        {
            return string.Concat(keys.Select(k => rm.GetString(k + "_en-001")));
        }

        /// <summary>Puts the program's static state back as it is at start.</summary>
        public static void Reset()
        {
            // MainForm's static flags: the links and the BTN_* requests.
            foreach (FieldInfo f in typeof(MainForm).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == typeof(bool))
                    f.SetValue(null, false);
            MainForm.com_timout = 5;
            MainForm.timout_count = MainForm.samp_count = MainForm.samp_timout = 0;
            wifi_udp.udp_equ_num = wifi_udp.search_count = 0;
            wifi_udp.udp_ota_start = wifi_udp.bms_not_show = false;
            wifi_udp.udp_ota_state = wifi_udp.udp_client_timout = 0;
            usbcan.CAN_BMS = new CAN_INFO[15];
            Boxes.Clear();
        }

        /// <summary>The board as click_udp_connect sets it for every request.</summary>
        public static void Target()
        {
            wifi_udp.target_type = "BMS";
            wifi_udp.target_ip = "127.0.0.1";
            wifi_udp.target_sn = Board.Sn;
        }

        public static MainForm Window()
        {
            MainForm fm = new Window();
            fm.Show();
            Application.DoEvents();
            return fm;
        }

        /// <summary>Search, the board's row, Connect (which starts sampling), and unless sample, Stop sample before any tick.</summary>
        public static void Connect(MainForm fm, bool sample)
        {
            Press(fm.btn_search);
            Assert.True(Pump(() => fm.btn_search.Enabled && fm.wifi_list.Items.Count > 0));
            fm.wifi_list.Items[0].Selected = true;
            Press(fm.btn_select);
            if (!sample)
                Press(fm.btn_samp);
        }

        /// <summary>Save_Monitor_Data's folder and file: under Linux each backslashed path is one name beside StartupPath.</summary>
        public static string[] SaveData()
        {
            return Directory.GetFileSystemEntries(Path.GetDirectoryName(Application.StartupPath),
                Path.GetFileName(Application.StartupPath) + "\\SaveData*");
        }

        public static void DeleteSaveData()
        {
            foreach (string path in SaveData())
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            }
        }

        /// <summary>Clicks a button as the user does: it must be unlocked, then its Click handler runs.</summary>
        public static void Press(Button button)
        {
            Assert.True(button.Enabled, button.Name + " is locked");
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Runs action and answers each message box it shows, keeping its text in Boxes. Under Mono
        /// a box is a modal form: the timer started here ticks inside its loop.
        /// </summary>
        public static void Answering(Action action, DialogResult answer = DialogResult.OK)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // The message is the box's first string field.
                        Boxes.Add(box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                            .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).First(t => t != null));
                        box.DialogResult = answer;
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>Runs the message loop, answering boxes, until done() or the seconds are over; returns done().</summary>
        public static bool Pump(Func<bool> done, double seconds = 5)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            Answering(() =>
            {
                while (!done() && DateTime.Now < end)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            });
            return done();
        }

        /// <summary>The bytes followed by their CRC-16/MODBUS, low byte first.</summary>
        public static byte[] WithCrc(IEnumerable<byte> bytes)
        {
            List<byte> f = bytes.ToList();
            ushort crc = 0xFFFF;
            foreach (byte b in f)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        /// <summary>v in n bytes, big-endian.</summary>
        public static byte[] Be(long v, int n)
        {
            return Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();
        }

        /// <summary>A reply payload: code, data length, data.</summary>
        public static byte[] Reply(int code, byte[] data)
        {
            return Be(code, 2).Concat(Be(data.Length, 2)).Concat(data).ToArray();
        }

        /// <summary>
        /// The status block that Deal_Data.BMS_Decode_Data reads: -5200 mA; 98000, 96500, 63700 mAh;
        /// 52.83 V; SOC 65 %; 37 cycles; protect 0x0020, alarm 0x0201, status 0x0013; MOS 31 and
        /// ambient 23 degrees; cell i 3300+i mV, temperature i 25+i degrees; extra byte i = i.
        /// </summary>
        public static byte[] Status(int cells, int temps, int extra)
        {
            var d = new List<byte>();
            foreach (long v in new long[] { -5200, 98000, 96500, 63700 })
                d.AddRange(Be(v, 4));
            foreach (int v in new[] { 5283, 5283, 65, 37, 0x0020, 0x0201, 0x0013, 0, 31, 23, 3300 + cells - 1, 3300 })
                d.AddRange(Be(v, 2));
            d.AddRange(new[] { (byte)cells, (byte)1 });
            d.AddRange(Be(25 + temps - 1, 2).Concat(Be(25, 2)));
            d.AddRange(new[] { (byte)temps, (byte)1, (byte)temps });
            for (int i = 0; i < temps; i++)
                d.AddRange(Be(25 + i, 2));
            d.Add((byte)cells);
            for (int i = 0; i < cells; i++)
                d.AddRange(Be(3300 + i, 2));
            d.AddRange(Be(0x12345678, 4));
            d.AddRange(new[] { (byte)0, (byte)extra });
            d.AddRange(Enumerable.Range(0, extra).Select(i => (byte)i));
            return d.ToArray();
        }
    }

    /// <summary>
    /// The window of a test. Its UDP receive thread is stopped and ended, and what it handed on is
    /// handled (boxes answered), before the window goes: a datagram handed to a destroyed window
    /// ends the runner.
    /// </summary>
    sealed class Window : MainForm
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var receiver = (Thread)typeof(wifi_udp).GetField("thrRecv", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                wifi_udp.StopReceive();
                if (receiver != null)
                    receiver.Join(5000);
                Kit.Answering(Application.DoEvents);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The board on loopback: keeps the payload of each request on wifi_udp.Client_Port whose
    /// CRC holds, and sends what answer gives back to the sender's wifi_udp.Service_Port.
    /// </summary>
    sealed class Board : IDisposable
    {
        public const string Sn = "ELB2412160000001";
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, wifi_udp.Client_Port));
        readonly Func<byte[], byte[][]> answer;
        readonly List<byte[]> got = new List<byte[]>();

        public Board(Func<byte[], byte[][]> answer = null)
        {
            this.answer = answer ?? (p => new byte[0][]);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public List<byte[]> Got
        {
            get { lock (got) return got.ToList(); }
        }

        public int[] Codes
        {
            get { return Got.Select(p => p[0] << 8 | p[1]).ToArray(); }
        }

        /// <summary>A reply frame as udp_server_deal reads it: name "BMS", IP, serial, payload length, payload, CRC.</summary>
        public static byte[] Frame(string ip, string sn, byte[] payload)
        {
            return Kit.WithCrc(new byte[] { 3 }.Concat(Encoding.ASCII.GetBytes("BMS")).Concat(IPAddress.Parse(ip).GetAddressBytes())
                .Concat(Encoding.ASCII.GetBytes(sn)).Concat(Kit.Be(payload.Length, 2)).Concat(payload));
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] f = udp.Receive(ref from);
                    if (!Kit.WithCrc(f.Take(f.Length - 2)).SequenceEqual(f))
                        continue;
                    // Name length, name, IP, serial, payload length, payload.
                    int head = 1 + f[0] + 4 + 16;
                    byte[] p = f.Skip(head + 2).Take(f[head] << 8 | f[head + 1]).ToArray();
                    lock (got)
                        got.Add(p);
                    foreach (byte[] a in answer(p))
                    {
                        byte[] r = Frame("127.0.0.1", Sn, a);
                        udp.Send(r, r.Length, new IPEndPoint(from.Address, wifi_udp.Service_Port));
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            udp.Close();
        }
    }

    /// <summary>
    /// stubs/BmsBoard with stubs/BmsBoard/battery.txt as start.sh runs it (built by test.sh), keeping
    /// its image in ImagePath; with serial, socat joins its serial line to HostPort, the pty that the
    /// window opens (the runner has stubs/modemlines preloaded).
    /// </summary>
    sealed class StubBoard : IDisposable
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StubBoard).Assembly.Location), "../../../../.."));
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<Process> started = new List<Process>();

        public StubBoard(bool serial)
        {
            Directory.CreateDirectory(dir);
            var args = new List<string> { Repo + "/stubs/BmsBoard/bin/Release/net48/BmsBoard.exe", Repo + "/stubs/BmsBoard/battery.txt", "--image", ImagePath };
            if (serial)
            {
                Start("socat", "pty,raw,echo=0,link=" + dir + "/ttyBoard pty,raw,echo=0,link=" + HostPort);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(HostPort), 5000));
                args.AddRange(new[] { "--serial", dir + "/ttyBoard" });
            }
            Process board = Start("mono", string.Join(" ", args));
            bool listening = false;
            board.OutputDataReceived += (s, e) => listening |= e.Data != null && e.Data.StartsWith("listening");
            board.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => listening, 10000));
        }

        public string HostPort
        {
            get { return dir + "/ttyHost"; }
        }

        public string ImagePath
        {
            get { return dir + "/image.bin"; }
        }

        Process Start(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            started.Add(p);
            return p;
        }

        public void Dispose()
        {
            foreach (Process p in started.Where(p => !p.HasExited))
            {
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(dir, true);
        }
    }
}
