// Stand-in for the WiFi BMS board: the battery it measures and its settings, read from a battery
// file, and the status and system-info blocks that the board builds from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BmsBoard
{
    class Battery
    {
        public int[] Cells;                 // cell voltages, mV
        public int[] Temps;                 // temperatures, whole degrees C
        public int Current;                 // mA, negative while discharging
        public uint FullCharge, FullDischarge, Remaining, Design;   // mAh
        public int Cycles, Status, Alarm, Protect, Balance, MosTemp, AmbientTemp;
        public uint CanAlerts;
        public byte[] Extra;
        public string Serial;
        public uint SoftwareVersion, HardwareVersion;
        public int SoftwareSuffix;
        public string PackageName, ProjectName;
        public int Limiter, Address, ParallelCount, InverterType, Inverter485Type, DisplayType;
        // Inverter limits in the board's units of 100 mV and 100 mA.
        public int MaxChargeVolt, MinDischargeVolt, MaxChargeCurrent, MaxDischargeCurrent;

        public static Battery Load(string path)
        {
            var v = new Dictionary<string, string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0)
                    line = line.Substring(0, hash);
                int eq = line.IndexOf('=');
                if (line.Trim() == "")
                    continue;
                if (eq < 0)
                    throw new FormatException("battery file: no '=' in line: " + raw);
                v[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            Func<string, string> get = key =>
            {
                if (!v.ContainsKey(key))
                    throw new FormatException("battery file: missing key " + key);
                return v[key];
            };
            Func<string, long> num = key => Num(get(key));
            Func<string, long[]> list = key =>
                get(key).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();

            var b = new Battery();
            b.Cells = list("cells").Select(x => (int)x).ToArray();
            b.Temps = list("temps").Select(x => (int)x).ToArray();
            b.Current = (int)num("current");
            b.FullCharge = (uint)num("full_charge_capacity");
            b.FullDischarge = (uint)num("full_discharge_capacity");
            b.Remaining = (uint)num("remaining_capacity");
            b.Design = (uint)num("design_capacity");
            b.Cycles = (int)num("cycles");
            b.Status = (int)num("status");
            b.Alarm = (int)num("alarm");
            b.Protect = (int)num("protect");
            b.Balance = (int)num("balance");
            b.MosTemp = (int)num("mos_temp");
            b.AmbientTemp = (int)num("ambient_temp");
            b.CanAlerts = (uint)num("can_alerts");
            b.Extra = v.ContainsKey("extra") ? list("extra").Select(x => (byte)x).ToArray() : new byte[0];
            b.Serial = get("serial");
            b.SoftwareVersion = (uint)num("software_version");
            b.SoftwareSuffix = (int)num("software_suffix");
            b.HardwareVersion = (uint)num("hardware_version");
            b.PackageName = get("package_name");
            b.ProjectName = get("project_name");
            b.Limiter = (int)num("limiter");
            b.Address = (int)num("address");
            b.ParallelCount = (int)num("parallel_count");
            b.InverterType = (int)num("inverter_type");
            b.Inverter485Type = (int)num("inverter_485_type");
            b.DisplayType = (int)num("display_type");
            b.MaxChargeVolt = (int)(num("max_charge_voltage") / 100);
            b.MinDischargeVolt = (int)(num("min_discharge_voltage") / 100);
            b.MaxChargeCurrent = (int)(num("max_charge_current") / 100);
            b.MaxDischargeCurrent = (int)(num("max_discharge_current") / 100);

            if (b.Cells.Length == 0 || b.Cells.Length > 64 || b.Temps.Length == 0 || b.Temps.Length > 16)
                throw new FormatException("battery file: need 1..64 cells and 1..16 temperatures");
            if (b.Serial.Length != 16)
                throw new FormatException("battery file: serial must be 16 characters");
            if (b.PackageName.Length > 16 || b.ProjectName.Length > 32 || b.Extra.Length > 128)
                throw new FormatException("battery file: package_name max 16, project_name max 32, extra max 128 bytes");
            if (b.InverterType >= 16 || b.Inverter485Type >= 16 || b.DisplayType >= 3)
                throw new FormatException("battery file: inverter types must be below 16, display_type below 3");
            return b;
        }

        static long Num(string s)
        {
            bool neg = s.StartsWith("-");
            if (neg)
                s = s.Substring(1);
            long n = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(s.Substring(2), 16) : long.Parse(s);
            return neg ? -n : n;
        }

        // Sum of the cells and the pack terminal voltage, both in 10 mV.
        public int SumVolt { get { return Cells.Sum() / 10; } }
        public int PackVolt { get { return SumVolt; } }

        public int Soc { get { return FullCharge == 0 ? 0 : (int)Math.Min(100, (long)Remaining * 100 / FullCharge); } }

        // The status word carries the limiter state in bit 15.
        public int StatusWord { get { return (Status & 0x7FFF) | (Limiter == 0xAA ? 0x8000 : 0); } }

        // The block that Deal_Data.BMS_Decode_Data reads.
        public byte[] StatusData()
        {
            var d = new List<byte>();
            Put32(d, (uint)Current);
            Put32(d, FullCharge);
            Put32(d, FullDischarge);
            Put32(d, Remaining);
            foreach (int x in new[] { SumVolt, PackVolt, Soc, Cycles, Protect, Alarm, StatusWord, Balance, MosTemp, AmbientTemp })
                Put16(d, x);
            // Highest and lowest cell, then highest and lowest temperature, each with its 1-based position.
            foreach (int[] a in new[] { Cells, Temps })
            {
                int hi = Array.IndexOf(a, a.Max()), lo = Array.IndexOf(a, a.Min());
                Put16(d, a[hi]);
                Put16(d, a[lo]);
                d.Add((byte)(hi + 1));
                d.Add((byte)(lo + 1));
            }
            d.Add((byte)Temps.Length);
            foreach (int t in Temps)
                Put16(d, t);
            d.Add((byte)Cells.Length);
            foreach (int c in Cells)
                Put16(d, c);
            Put32(d, CanAlerts);
            d.Add(0);
            d.Add((byte)Extra.Length);
            d.AddRange(Extra);
            return d.ToArray();
        }

        // The block that Deal_Data.BMS_SYS_Data reads.
        public byte[] SystemData()
        {
            var d = new List<byte>();
            Put32(d, Design);
            Put32(d, SoftwareVersion);
            Put32(d, HardwareVersion);
            d.Add((byte)PackageName.Length);
            d.AddRange(Encoding.ASCII.GetBytes(PackageName));
            d.AddRange(Encoding.ASCII.GetBytes(Serial));
            d.AddRange(new[] { (byte)Limiter, (byte)InverterType, (byte)Address, (byte)ParallelCount, (byte)0, (byte)0, (byte)0, (byte)0,
                (byte)DisplayType, (byte)SoftwareSuffix, (byte)Inverter485Type, (byte)0 });
            byte[] project = new byte[32];
            Encoding.ASCII.GetBytes(ProjectName).CopyTo(project, 0);
            d.AddRange(project);
            d.AddRange(new byte[4]);
            foreach (int x in new[] { MaxChargeCurrent, MaxChargeVolt, MinDischargeVolt, MaxDischargeCurrent })
                Put16(d, x);
            return d.ToArray();
        }

        public string Summary()
        {
            return string.Format("serial {0}, {1} cells, sum {2} x10mV, current {3} mA, remaining {4}/{5} mAh, SOC {6}%, status 0x{7:X4}",
                Serial, Cells.Length, SumVolt, Current, Remaining, FullCharge, Soc, StatusWord);
        }

        static void Put16(List<byte> d, int x) { d.Add((byte)(x >> 8)); d.Add((byte)x); }
        static void Put32(List<byte> d, uint x) { d.Add((byte)(x >> 24)); d.Add((byte)(x >> 16)); d.Add((byte)(x >> 8)); d.Add((byte)x); }

        // CRC-16/MODBUS: init 0xFFFF, reflected polynomial 0xA001.
        public static ushort Crc16(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
