/*
 * Turns frames received from a battery management unit into on-screen values and a running log
 * file. BMS_Data_Analysis checks each frame's CRC and dispatches on its first byte. Telemetry
 * frames (0x05) pass through BMS_Decode_Data into the static BMS fields, then BMS_Info_DisPlay and
 * BMS_Staus_DisPlay render those fields, and BMS_Save_Data appends a row. Fixed-information frames
 * (0x17) are rendered directly by BMS_SYS_Data. The BMS fields, SaveDataHeaderString and
 * SaveDataString are shared static state, so the decode, display and save steps must run in that
 * order for the row to match the frame just received.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using ELLARA.Properties;
using System.Resources;

namespace QUAROTEC
{
    /// <summary>
    /// Holds only static members: one shared snapshot of the last decoded frame plus the methods
    /// that decode, display and log it.
    /// </summary>
    public class Deal_Data
    {

        /// <summary>
        /// Localized text is fetched by key plus the current language code, e.g. "on_" followed by
        /// the code, so each key must exist once per supported language.
        /// </summary>
        private static System.Resources.ResourceManager rmResource = new System.Resources.ResourceManager("ELLARA.Properties.Resources", typeof(ELLARA.Properties.Resources).Assembly);
        #region Cmd
        /// <summary>
        /// One comma-separated data row, rebuilt from scratch by GetRTInfoString and written by
        /// WriteRTInfoData.
        /// </summary>
        public static string SaveDataString;     //要保存的一串数据
        /// <summary>
        /// Column titles built by Init_Excel; WriteRTInfoData writes them only when it creates a
        /// new file.
        /// </summary>
        public static string SaveDataHeaderString;     //要保存的表头字符串
        /// <summary>
        /// Latest decoded telemetry; BMS_Decode_Data overwrites these fields on each 0x05 frame,
        /// and the display and save methods read them afterwards.
        /// </summary>
        public static class BMS
        {
            public static ushort Sum_Volt;		//总电压
            public static ushort Pack_Volt;		//总电压
            /// <summary>
            /// Signed, so a top byte of 0x80 or more in the frame yields a negative current.
            /// </summary>
            public static Int32 Current;		//Total current
            public static UInt32 FCC_Capacity;  //Capacity = 满充容量mAh
            public static UInt32 FDC_Capacity;  //可用容量 mAh
            public static UInt32 Remain_Capacity;   //剩余容量 mAh
            public static UInt32 Design_Capacity;       //工厂设计容量
            public static ushort SOC;		    //State of charge
            public static ushort Cycle_Count;   //当前电池循环寿命次数
            public static ushort Protect;		//保护状态
            public static ushort Alarm;		    //告警状态
            public static ushort Status;		//FET/Config/BatteryStatus状态
            /// <summary>
            /// Capacities are 168 cell voltages, 64 temperatures and 14 balance words; a frame
            /// fills only the first cell_num and temp_num entries, and only Balance[0] is written
            /// here, so later entries keep older values.
            /// </summary>
            public static ushort[] Volt = new ushort[168];			    //单体电压
            public static short[] Temp = new short[64];				    //温度
            public static ushort[] Balance = new ushort[14];			//均衡
            public static ushort MAX_Volt;		//最高单体电压
            public static ushort MIN_Volt;		//最低单体电压
            public static ushort MAX_Volt_NUM;	//发生最高单体电压的节数
            public static ushort MIN_Volt_NUM;	//发生最低单体电压的节数

            public static Int16 MAX_Temp;	    //最高单体温度
            public static Int16 MIN_Temp;	    //最低单体温度
            public static ushort MAX_Temp_NUM;	//最高温度串数
            public static ushort MIN_Temp_NUM;	//最低温度串数


            public static Int16 MOS_Temp;	    //MOS温度
            public static Int16 ENV_Temp;	    //环境温度
            public static Int16 rs232_addr;

            public static byte Addr;			//pack序号
            public static byte temp_num;
            public static byte cell_num;

            //New protocol information
            public static UInt32 can_alerts;
            /// <summary>
            /// Count of extension bytes in ext_buf; set to 0 when the frame is too short to carry
            /// the length field.
            /// </summary>
            public static byte ext_buf_len;
            public static byte[] ext_buf = new byte[128];
        }
        #endregion


        #region Deal Data
        /// <summary>
        /// Reads two bytes as a big-endian value: {0x12, 0x34} at start gives 0x1234 = 4660. start
        /// is a copy, so the caller must advance its own offset by 2.
        /// </summary>
        public static UInt16 HexToWord(byte[] buf, byte start)
        {

            return ((UInt16)((((buf[start++]) << 8) | buf[start++]) & (0xffff)));

        }
        /// <summary>
        /// Reads four bytes as a big-endian unsigned value: {0x00, 0x00, 0x27, 0x10} gives 10000.
        /// The caller advances its offset by 4.
        /// </summary>
        public static UInt32 HexToLong(byte[] buf, byte start)
        {

            return ((UInt32)((((((((buf[start++]) << 8) | buf[start++]) << 8) | buf[start++]) << 8) | buf[start++])));

        }
        #endregion
        #region BMS
        /// <summary>
        /// Walks a telemetry frame from start with fixed big-endian fields. From offset 4 these
        /// are: current at 4, three capacities at 8, 12 and 16, then eight words at 20 to 35
        /// (Sum_Volt, Pack_Volt, SOC, Cycle_Count, Protect, Alarm, Status, Balance[0]). Two
        /// temperatures follow at 36 and 38, max/min voltage at 40 and 42, and their cell numbers
        /// at 44 and 45. After that come the temperature block and the counted temperature and cell
        /// lists, then optional trailing fields.
        /// </summary>
        public static void BMS_Decode_Data(byte start, byte[] rxbuf)
        {
            byte i;
            // Each step shifts the running value left 8 bits and adds the next byte: FF FF FF 38
            // becomes 0xFFFFFF00 = -256, plus 0x38 = -200.
            BMS.Current = rxbuf[start++];
            BMS.Current = BMS.Current << 8;
            BMS.Current = BMS.Current + rxbuf[start++];

            BMS.Current = BMS.Current << 8;
            BMS.Current = BMS.Current + rxbuf[start++];

            BMS.Current = BMS.Current << 8;
            BMS.Current = BMS.Current + rxbuf[start++];

            BMS.FCC_Capacity = HexToLong(rxbuf, start); start += 4;
            BMS.FDC_Capacity = HexToLong(rxbuf, start); start += 4;
            BMS.Remain_Capacity = HexToLong(rxbuf, start); start += 4;

            BMS.Sum_Volt = HexToWord(rxbuf, start); start += 2;
            BMS.Pack_Volt = HexToWord(rxbuf, start); start += 2;
            BMS.SOC = HexToWord(rxbuf, start); start += 2;
            BMS.Cycle_Count = HexToWord(rxbuf, start); start += 2;

            BMS.Protect = HexToWord(rxbuf, start); start += 2;
            BMS.Alarm = HexToWord(rxbuf, start); start += 2;
            BMS.Status = HexToWord(rxbuf, start); start += 2;
            BMS.Balance[0] = HexToWord(rxbuf, start); start += 2;
            // C# evaluates operands left to right, so the first start++ reads the high byte. The
            // 16-bit result is cast to signed: FF F6 gives -10.
            BMS.MOS_Temp = (Int16)(((rxbuf[start++]) << 8) | (rxbuf[start++]));
            BMS.ENV_Temp = (Int16)(((rxbuf[start++]) << 8) | (rxbuf[start++]));

            BMS.MAX_Volt = HexToWord(rxbuf, start); start += 2;
            BMS.MIN_Volt = HexToWord(rxbuf, start); start += 2;
            // The cell numbers are single bytes, unlike the two-byte voltages before them.
            BMS.MAX_Volt_NUM = rxbuf[start++];
            BMS.MIN_Volt_NUM = rxbuf[start++];

            // 温度
            BMS.MAX_Temp = (Int16)(((rxbuf[start++]) << 8) | (rxbuf[start++]));
            BMS.MIN_Temp = (Int16)(((rxbuf[start++]) << 8) | (rxbuf[start++]));
            BMS.MAX_Temp_NUM = rxbuf[start++];
            BMS.MIN_Temp_NUM = rxbuf[start++];

            // The sensor count byte decides how many two-byte signed temperatures follow.
            BMS.temp_num = rxbuf[start++];		//temp sensor num
            for (i = 0; i < BMS.temp_num; i++)
            {
                BMS.Temp[i] = (Int16)(((rxbuf[start++]) << 8) | (rxbuf[start++]));
            }

            //Cell num
            BMS.cell_num = rxbuf[start++];
            // Likewise the cell count byte decides how many two-byte voltages follow; together
            // these two counts fix where the optional tail starts.
            for (i = 0; i < BMS.cell_num; i++)
            {
                BMS.Volt[i] = HexToWord(rxbuf, start);
                start += 2;
            }


            // The CAN alert word is read only if at least six bytes remain in the array from here;
            // otherwise can_alerts keeps its previous value. start moves past four bytes either
            // way.
            if (start + 4 + 2 <= rxbuf.Length)
            {
                BMS.can_alerts = HexToLong(rxbuf, start);
            }
            start += 4;

            // The extension length is the second of two bytes here; the first is skipped. For
            // example, 00 10 means 16 extension bytes follow.
            if (start + 2 + 2 <= rxbuf.Length)
            {
                BMS.ext_buf_len = rxbuf[start + 1];
            }
            else
            {
                BMS.ext_buf_len = 0;
            }
            // Both length bytes are skipped whether or not the length was read, so the extension
            // data starts right after them.
            start += 1;
            start += 1;

            // Bytes are copied only for lengths 1 to 128, the size of ext_buf. Other lengths leave
            // ext_buf holding the previous frame's bytes.
            if (BMS.ext_buf_len > 0 && BMS.ext_buf_len <= 128)
            {
                for (i = 0; i < BMS.ext_buf_len; i++)
                {
                    BMS.ext_buf[i] = rxbuf[start++];
                }
            }

        }
        //数据显示
        public static void BMS_Info_DisPlay(MainForm fm)
        {
            // Copies the BMS snapshot into form controls, including the three hex status boxes
            // that GetRTInfoString later reads back, so it must run before saving.
            byte alarm1, alarm2;
            string buffer = "";
            int i;

            // The grid shows a fixed layout: rows 0 to 15 hold Volt[0..15] and rows 16 to 19 hold
            // Temp[0..3], whatever cell_num and temp_num say. The grid needs at least 20 rows.
            for (i = 0; i < 16; i++)
            {
                fm.dataGridView.Rows[i].Cells[1].Value = Deal_Data.BMS.Volt[i].ToString(); //更新表格中的数据
            }
            for (i = 16; i < 20; i++)
            {
                fm.dataGridView.Rows[i].Cells[1].Value = Deal_Data.BMS.Temp[i - 16].ToString();	//更新表格中的数据
            }

            fm.CCurrent.Text = Deal_Data.BMS.Current.ToString();
            // Divided by 100, so 5120 shows as 51.2; GetRTInfoString logs it with the same
            // scaling.
            fm.SumV.Text = (Deal_Data.BMS.Sum_Volt / 100f).ToString();
            fm.CCapacity.Text = Deal_Data.BMS.FCC_Capacity.ToString();
            fm.RemainCapacity.Text = Deal_Data.BMS.Remain_Capacity.ToString();
            fm.RTSOC.Text = Deal_Data.BMS.SOC.ToString();
            // The ushorts are promoted to int before subtracting, so the spread is shown as a
            // plain signed number.
            fm.MAXOffsetV.Text = (Deal_Data.BMS.MAX_Volt - Deal_Data.BMS.MIN_Volt).ToString();
            fm.MAXV.Text = Deal_Data.BMS.MAX_Volt.ToString();
            fm.MAXNo.Text = Deal_Data.BMS.MAX_Volt_NUM.ToString();
            fm.MINV.Text = Deal_Data.BMS.MIN_Volt.ToString();
            fm.MINNo.Text = Deal_Data.BMS.MIN_Volt_NUM.ToString();
            fm.max_temp.Text = Deal_Data.BMS.MAX_Temp.ToString();
            fm.min_temp.Text = Deal_Data.BMS.MIN_Temp.ToString();
            fm.TMOS.Text = Deal_Data.BMS.MOS_Temp.ToString();
            fm.TBMS.Text = Deal_Data.BMS.ENV_Temp.ToString();
            fm.CircleTimes.Text = Deal_Data.BMS.Cycle_Count.ToString();

            // Each byte becomes two lowercase hex digits, and a "0" is added when the high nibble
            // is zero, because Convert.ToString(byte, 16) drops leading zeros: 0x0A05 shows as
            // "0a05".
            alarm1 = (byte)(Deal_Data.BMS.Alarm >> 8);
            alarm2 = (byte)(Deal_Data.BMS.Alarm);
            if ((alarm1 & 0xf0) == 0x00)
                buffer = "0" + Convert.ToString(alarm1, 16);
            else
                buffer = Convert.ToString(alarm1, 16);
            if ((alarm2 & 0xf0) == 0x00)
                buffer = buffer + "0" + Convert.ToString(alarm2, 16);
            else
                buffer += Convert.ToString(alarm2, 16);
            fm.alarm_byte.Text = buffer;

            buffer = "";
            alarm1 = (byte)(Deal_Data.BMS.Protect >> 8);
            alarm2 = (byte)(Deal_Data.BMS.Protect);
            if ((alarm1 & 0xf0) == 0x00)
                buffer = "0" + Convert.ToString(alarm1, 16);
            else
                buffer = Convert.ToString(alarm1, 16);
            if ((alarm2 & 0xf0) == 0x00)
                buffer = buffer + "0" + Convert.ToString(alarm2, 16);
            else
                buffer += Convert.ToString(alarm2, 16);
            fm.prt_byte.Text = buffer;

            buffer = "";
            alarm1 = (byte)(Deal_Data.BMS.Status >> 8);
            alarm2 = (byte)(Deal_Data.BMS.Status);
            if ((alarm1 & 0xf0) == 0x00)
                buffer = "0" + Convert.ToString(alarm1, 16);
            else
                buffer = Convert.ToString(alarm1, 16);
            if ((alarm2 & 0xf0) == 0x00)
                buffer = buffer + "0" + Convert.ToString(alarm2, 16);
            else
                buffer += Convert.ToString(alarm2, 16);
            fm.state_byte.Text = buffer;

            // Status bit 0 drives the DMOS on/off label and bit 1 drives the CMOS on/off label.
            if ((Deal_Data.BMS.Status & 0x0001) == 0x0001)
                fm.lab_DMOS.Text = rmResource.GetString("dmos_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("on_" + MultiLanguage.getCurrentLanguage());
            else
                fm.lab_DMOS.Text = rmResource.GetString("dmos_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("off_" + MultiLanguage.getCurrentLanguage());
            if ((Deal_Data.BMS.Status & 0x0002) == 0x0002)
                fm.lab_CMOS.Text = rmResource.GetString("cmos_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("on_" + MultiLanguage.getCurrentLanguage());
            else
                fm.lab_CMOS.Text = rmResource.GetString("cmos_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("off_" + MultiLanguage.getCurrentLanguage());

            // Status bits 4 and 5 choose the state: neither set means idle. Bit 4 is tested first,
            // so when both are set the label reads discharging.
            if (((Deal_Data.BMS.Status & 0x0010) == 0) && ((Deal_Data.BMS.Status & 0x0020) == 0))
                fm.lab_STATE.Text = rmResource.GetString("idle_" + MultiLanguage.getCurrentLanguage());
            else if ((Deal_Data.BMS.Status & 0x0010) == 0x0010)
                fm.lab_STATE.Text = rmResource.GetString("discharging_" + MultiLanguage.getCurrentLanguage());
            else if ((Deal_Data.BMS.Status & 0x0020) == 0x0020)
                fm.lab_STATE.Text = rmResource.GetString("charging_" + MultiLanguage.getCurrentLanguage());

            // Status bit 15 drives the limiter on/off label.
            if ((Deal_Data.BMS.Status & 0x8000) == 0x8000)
                fm.lab_limiter.Text = rmResource.GetString("limiter_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("on_" + MultiLanguage.getCurrentLanguage());
            else 
                fm.lab_limiter.Text = rmResource.GetString("limiter_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("off_" + MultiLanguage.getCurrentLanguage());

            // Only cell 1's voltage goes into this text box.
            fm.txt_volt.Text = rmResource.GetString("cell_" + MultiLanguage.getCurrentLanguage()) + " 1: " + Deal_Data.BMS.Volt[0].ToString();
            fm.txt_current.Text = rmResource.GetString("Current_" + MultiLanguage.getCurrentLanguage()) + ": " + Deal_Data.BMS.Current.ToString();

            // Lowercase hex without padding: 26 shows as "0x1a".
            fm.tb_can_status.Text = "0x" + Convert.ToString(Deal_Data.BMS.can_alerts, 16);
            }

        //状态显示
        public static void BMS_Staus_DisPlay(MainForm fm)
        {
            // Maps status bits to indicator colours: a set Alarm bit turns its panel yellow, a set
            // Protect bit turns its panel red, and a clear bit turns it lime. Alarm bits 0x0001 to
            // 0x0800, plus 0x1000, 0x4000 and 0x8000, each have a panel.
            if ((Deal_Data.BMS.Alarm & 0x0001) != 0)
                fm.UVA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.UVA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0002) != 0)
                fm.OVA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.OVA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0004) != 0)
                fm.PAUV.BackColor = System.Drawing.Color.Yellow;
            else
                fm.PAUV.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0008) != 0)
                fm.PAOV.BackColor = System.Drawing.Color.Yellow;
            else
                fm.PAOV.BackColor = System.Drawing.Color.Lime;

            if ((Deal_Data.BMS.Alarm & 0x0010) != 0)
                fm.DHTA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.DHTA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0020) != 0)
                fm.DLTA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.DLTA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0040) != 0)
                fm.CHTA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.CHTA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0080) != 0)
                fm.CLTA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.CLTA.BackColor = System.Drawing.Color.Lime;


            if ((Deal_Data.BMS.Alarm & 0x0100) != 0)
                fm.MOSHTA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.MOSHTA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0200) != 0)
                fm.DOCA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.DOCA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0400) != 0)
                fm.COCA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.COCA.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x0800) != 0)
                fm.CAPLA.BackColor = System.Drawing.Color.Yellow;
            else
                fm.CAPLA.BackColor = System.Drawing.Color.Lime;


            //New Alarm
            if ((Deal_Data.BMS.Alarm & 0x1000) != 0)
                fm.afe_failure.BackColor = System.Drawing.Color.Yellow;
            else
                fm.afe_failure.BackColor = System.Drawing.Color.Lime;

            if ((Deal_Data.BMS.Alarm & 0x4000) != 0)
                fm.ntc_failure.BackColor = System.Drawing.Color.Yellow;
            else
                fm.ntc_failure.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Alarm & 0x8000) != 0)
                fm.low_soh.BackColor = System.Drawing.Color.Yellow;
            else
                fm.low_soh.BackColor = System.Drawing.Color.Lime;


            // Protect bits 0x0001 through 0x2000 map one-to-one onto the protection panels in
            // ascending order.
            if ((Deal_Data.BMS.Protect & 0x0001) != 0)
                fm.UVP.BackColor = System.Drawing.Color.Red;
            else
                fm.UVP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0002) != 0)
                fm.OVP.BackColor = System.Drawing.Color.Red;
            else
                fm.OVP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0004) != 0)
                fm.PPUV.BackColor = System.Drawing.Color.Red;
            else
                fm.PPUV.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0008) != 0)
                fm.PPOV.BackColor = System.Drawing.Color.Red;
            else
                fm.PPOV.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0010) != 0)
                fm.DHTP.BackColor = System.Drawing.Color.Red;
            else
                fm.DHTP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0020) != 0)
                fm.DLTP.BackColor = System.Drawing.Color.Red;
            else
                fm.DLTP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0040) != 0)
                fm.CHTP.BackColor = System.Drawing.Color.Red;
            else
                fm.CHTP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0080) != 0)
                fm.CLTP.BackColor = System.Drawing.Color.Red;
            else
                fm.CLTP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0100) != 0)
                fm.MOSHTP.BackColor = System.Drawing.Color.Red;
            else
                fm.MOSHTP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0200) != 0)
                fm.DOCP1.BackColor = System.Drawing.Color.Red;
            else
                fm.DOCP1.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0400) != 0)
                fm.DOCP2.BackColor = System.Drawing.Color.Red;
            else
                fm.DOCP2.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x0800) != 0)
                fm.SCP.BackColor = System.Drawing.Color.Red;
            else
                fm.SCP.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x1000) != 0)
                fm.COCP1.BackColor = System.Drawing.Color.Red;
            else
                fm.COCP1.BackColor = System.Drawing.Color.Lime;
            if ((Deal_Data.BMS.Protect & 0x2000) != 0)
                fm.COCP2.BackColor = System.Drawing.Color.Red;
            else
                fm.COCP2.BackColor = System.Drawing.Color.Lime;
            // Toggles between lime and green on every call, so the panel blinks once per decoded
            // telemetry frame. Any other starting colour becomes lime.
            if (fm.panel_sample.BackColor == System.Drawing.Color.Lime)
                fm.panel_sample.BackColor = System.Drawing.Color.Green;
            else
                fm.panel_sample.BackColor = System.Drawing.Color.Lime;
        }

        //获取固定信息
        public static void BMS_SYS_Data(MainForm fm, byte start, byte[] rxbuf)//获取基本信息
        {
            // Reads the fixed-information frame from start using cnt as the cursor. The required
            // part is capacity (4 bytes), software version (4), hardware version (4), name length
            // (1), name and a 16-byte serial. Each later field is read only if the array is long
            // enough, but cnt advances past it either way so later offsets stay fixed.
            byte i, cnt;
            uint hex;
            // The name and serial buffers have a 17th byte that is never written, so it stays
            // zero.
            byte[] name_bytes = new byte[17];
            byte[] sn_bytes = new byte[17];
            byte[] prj_name_bytes = new byte[32];

            cnt = start;

            // The design capacity is kept in BMS and also shown in the set_cap box.
            BMS.Design_Capacity = HexToLong(rxbuf, cnt);
            cnt += 4;
            fm.set_cap.Text = BMS.Design_Capacity.ToString();

            //软件版本号
            hex = rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++];
            // A version is shown as lowercase hex without leading zeros: bytes 01 02 03 04 give
            // "1020304".
            fm.soft_ver.Text = Convert.ToString(hex, 16);

            //硬件版本号
            hex = rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++]; hex = hex << 8;
            hex = hex | rxbuf[cnt++];
            fm.hardware_ver.Text = Convert.ToString(hex, 16);


            for (i = 0; i < 17; i++)
            {
                name_bytes[i] = 0x00;
                sn_bytes[i] = 0x00;
            }

            //package名称长度
            i = rxbuf[cnt++];
            // Names are capped at 16 bytes, and cnt advances only by the capped length.
            if (i > 16) { i = 16; }

            for (byte j = 0; j < i; j++)
            {
                name_bytes[j] = rxbuf[cnt++];
            }
            fm.pd_name.Text = System.Text.Encoding.ASCII.GetString(name_bytes);

            // The serial always takes 16 bytes, whatever the name length was.
            for (i = 0; i < 16; i++)
            {	//sn 16 bytes
                sn_bytes[i] = rxbuf[cnt++];
            }
            fm.text_sn.Text = System.Text.Encoding.ASCII.GetString(sn_bytes);

            byte value;
            // Each single-byte field needs itself plus two more bytes in the array. A limiter byte
            // of 0xAA means on, 0x00 means off, and anything else shows as unknown.
            if (cnt + 1 + 2 <= rxbuf.Length)
            {
                value = rxbuf[cnt];
                if (value == 0xAA)
                {
                    fm.lbl_xlmk.Text = rmResource.GetString("limiter_status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("on_" + MultiLanguage.getCurrentLanguage());
                }
                else if (value == 0x00)
                {
                    fm.lbl_xlmk.Text = rmResource.GetString("limiter_status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("off_" + MultiLanguage.getCurrentLanguage());
                }
                else
                {
                    fm.lbl_xlmk.Text = rmResource.GetString("limiter_status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("unknown_" + MultiLanguage.getCurrentLanguage());
                }
            }
            cnt++;

            if (cnt + 1 + 2 <= rxbuf.Length)
            {
                value = rxbuf[cnt];
                // The byte is used as an index into the inverter combo box's item list, whose text
                // becomes the label.
                fm.lbl_inv_type.Text = rmResource.GetString("inverter_type_" + MultiLanguage.getCurrentLanguage()) + fm.cbb_inv_type.Items[value].ToString();
            }
            cnt++;

            if (cnt + 1 + 2 <= rxbuf.Length)
            {
                value = rxbuf[cnt];
                // Address 1 is labelled master and any other address slave.
                if (value == 0x01)
                {
                    fm.lbl_bms_addr.Text = rmResource.GetString("address_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(value) + "(" + rmResource.GetString("Master_" + MultiLanguage.getCurrentLanguage()) + ")";
                }
                else
                    fm.lbl_bms_addr.Text = rmResource.GetString("address_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(value) + "(" + rmResource.GetString("Slave_" + MultiLanguage.getCurrentLanguage()) + ")";
            }
            cnt++;

            if (cnt + 1 + 2 <= rxbuf.Length)
            {
                fm.tbox_parallel_num.Text = Convert.ToString(rxbuf[cnt]);
            }
            cnt++;
            // Skips four bytes that are not displayed.
            cnt += 4;

            // A four-byte group read only when six bytes remain: display type (2 = LCD mode 2, 1 =
            // LCD mode 1, anything else LED), an extra software-version byte, and an RS485
            // inverter type index. The fourth byte is not read.
            if (cnt + 4 + 2 <= rxbuf.Length)
            {
                value = rxbuf[cnt];
                if (value == 0x02)
                {
                    fm.lbl_display_type.Text = rmResource.GetString("current_display_type_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(value) + "(LCD,MODE2)";
                }
                else if (value == 0x01)
                {
                    fm.lbl_display_type.Text = rmResource.GetString("current_display_type_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(value) + "(LCD,MODE1)";
                }
                else
                {
                    fm.lbl_display_type.Text = rmResource.GetString("current_display_type_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(value) + "(LED)";
                }

                // The extra byte is appended as two hex digits, so "1020304" with 0x05 becomes
                // "102030405". Because soft_ver is part of the log file name, this changes which
                // file rows go to.
                if (rxbuf[cnt + 1] < 16)
                    fm.soft_ver.Text += "0";
                fm.soft_ver.Text += Convert.ToString(rxbuf[cnt + 1], 16);

                value = rxbuf[cnt + 2];
                fm.lbl_inv_485_type.Text = rmResource.GetString("inverter_type_" + MultiLanguage.getCurrentLanguage()) + fm.cbb_inv_485_type.Items[value].ToString();
            }
            cnt += 4;

            // 32 bytes of project name are decoded as ASCII with no terminator handling;
            // Save_Monitor_Data uses this text as a folder name.
            if (cnt + 32 + 2 <= rxbuf.Length)
            {
                for (i = 0; i < 32; i++)
                {
                    prj_name_bytes[i] = rxbuf[cnt + i];
                }
                fm.tb_prj_name.Text = System.Text.Encoding.ASCII.GetString(prj_name_bytes);
            }
            cnt += 32;

            // cnt advances past these four bytes only inside this guard. When the guard fails, the
            // next guard also fails, because it needs ten bytes from the same offset.
            if (cnt + 4 + 2 <= rxbuf.Length)
            {
                UInt32 wTemp;
                wTemp = rxbuf[cnt++];
                wTemp = (wTemp << 8) | rxbuf[cnt++];
                wTemp = (wTemp << 8) | rxbuf[cnt++];
                wTemp = (wTemp << 8) | rxbuf[cnt++];
            }

            if (cnt + 8 + 2 <= rxbuf.Length)
            {
                UInt16 max_charge_current;
                UInt16 max_charge_voltage;
                UInt16 min_discharge_voltage;
                UInt16 max_discharge_current;

                // Four big-endian words in order: max charge current, max charge voltage, min
                // discharge voltage, max discharge current.
                max_charge_current = rxbuf[cnt++];
                max_charge_current = (UInt16)((max_charge_current << 8) | rxbuf[cnt++]);
                max_charge_voltage = rxbuf[cnt++];
                max_charge_voltage = (UInt16)((max_charge_voltage << 8) | rxbuf[cnt++]);
                min_discharge_voltage = rxbuf[cnt++];
                min_discharge_voltage = (UInt16)((min_discharge_voltage << 8) | rxbuf[cnt++]);
                max_discharge_current = rxbuf[cnt++];
                max_discharge_current = (UInt16)((max_discharge_current << 8) | rxbuf[cnt++]);

                // Each value is multiplied by 100 in int arithmetic: a word of 36 shows as 3600
                // mV.
                fm.lbl_single_max_chg_volt.Text = rmResource.GetString("single_max_chg_volt_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(max_charge_voltage * 100) + " mV";
                fm.lbl_single_min_dsg_volt.Text = rmResource.GetString("single_min_dsg_volt_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(min_discharge_voltage * 100) + " mV";
                fm.lbl_single_max_chg_current.Text = rmResource.GetString("single_max_chg_current_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(max_charge_current * 100) + " mA";
                fm.lbl_single_max_dsg_current.Text = rmResource.GetString("single_max_dsg_current_" + MultiLanguage.getCurrentLanguage()) + Convert.ToString(max_discharge_current * 100) + " mA";

                fm.tb_single_max_chg_volt.Text = Convert.ToString(max_charge_voltage * 100);
                fm.tb_single_min_dsg_volt.Text = Convert.ToString(min_discharge_voltage * 100);
                fm.tb_single_max_chg_current.Text = Convert.ToString(max_charge_current * 100);
                fm.tb_single_max_dsg_current.Text = Convert.ToString(max_discharge_current * 100);
            }
        }


        #endregion


        #region 保存实时数据
        /// <summary>
        /// Builds the column titles: 15 fixed columns, then one per temperature sensor and one per
        /// cell. It uses temp_num and cell_num as they are when called, so the header matches data
        /// rows only while those counts stay the same.
        /// </summary>
        public static void Init_Excel(MainForm fm)
        {
            SaveDataHeaderString = "";
            //数据头
            SaveDataHeaderString += rmResource.GetString("sample_time_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += rmResource.GetString("total_current_" + MultiLanguage.getCurrentLanguage()) + "(mA)" + ",";
            SaveDataHeaderString += rmResource.GetString("fcc_cap_" + MultiLanguage.getCurrentLanguage()) + "(mAH)" + ",";
            SaveDataHeaderString += rmResource.GetString("fdc_cap_" + MultiLanguage.getCurrentLanguage()) + "(mAH)" + ",";
            SaveDataHeaderString += rmResource.GetString("remain_cap_" + MultiLanguage.getCurrentLanguage()) + "(mAH)" + ",";
            SaveDataHeaderString += rmResource.GetString("total_voltage_" + MultiLanguage.getCurrentLanguage()) + "(V)" + ",";
            SaveDataHeaderString += "RSOC" + "(%)" + ",";
            SaveDataHeaderString += rmResource.GetString("cycle_life_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += rmResource.GetString("protect_status_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += rmResource.GetString("alarm_status_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += rmResource.GetString("work_status_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += "MOS" + rmResource.GetString("temp_" + MultiLanguage.getCurrentLanguage()) + "(°C)" + ",";
            SaveDataHeaderString += rmResource.GetString("env_temp_" + MultiLanguage.getCurrentLanguage()) + "(°C)" + ",";
            SaveDataHeaderString += rmResource.GetString("balance_status_" + MultiLanguage.getCurrentLanguage()) + ",";
            SaveDataHeaderString += rmResource.GetString("can_alerts_" + MultiLanguage.getCurrentLanguage()) + ",";

            // The sensor and cell columns are numbered from 1.
            for (int i = 0; i < Deal_Data.BMS.temp_num; i++)
            {
                SaveDataHeaderString += (rmResource.GetString("temp_" + MultiLanguage.getCurrentLanguage()) + (i + 1).ToString() + "(°C)" + ",");
            }

            for (int i = 0; i < Deal_Data.BMS.cell_num; i++)
            {
                SaveDataHeaderString += (rmResource.GetString("voltage_" + MultiLanguage.getCurrentLanguage()) + (i + 1).ToString() + "(mV)" + ",");
            }
        }
        /// <summary>
        /// Builds one row in the same column order as the header, starting with the current time.
        /// The CAN alert field is followed by per-sensor temperatures, per-cell voltages, then one
        /// field of extension bytes.
        /// </summary>
        public static void GetRTInfoString(MainForm fm)
        {
            SaveDataString = "";
            //存入数据
            SaveDataString += "'" + DateTime.Now.ToString() + ",";
            SaveDataString += Deal_Data.BMS.Current.ToString() + ",";
            SaveDataString += Deal_Data.BMS.FCC_Capacity.ToString() + ",";
            SaveDataString += Deal_Data.BMS.FDC_Capacity.ToString() + ",";
            SaveDataString += Deal_Data.BMS.Remain_Capacity.ToString() + ",";
            SaveDataString += (Deal_Data.BMS.Sum_Volt / 100f).ToString() + ",";
            SaveDataString += Deal_Data.BMS.SOC.ToString() + ",";
            SaveDataString += Deal_Data.BMS.Cycle_Count.ToString() + ",";
            // These three fields are copied from the form text that BMS_Info_DisPlay wrote, not
            // from BMS.
            SaveDataString += fm.prt_byte.Text + ",";
            SaveDataString += fm.alarm_byte.Text + ",";
            SaveDataString += fm.state_byte.Text + ",";
            SaveDataString += Deal_Data.BMS.MOS_Temp.ToString() + ",";
            SaveDataString += Deal_Data.BMS.ENV_Temp.ToString() + ",";
            SaveDataString += Deal_Data.BMS.Balance[0].ToString() + ",";
            SaveDataString += "0x" + Convert.ToString(Deal_Data.BMS.can_alerts, 16) + ",";

            for (int i = 0; i < Deal_Data.BMS.temp_num; i++)
            {
                SaveDataString += Deal_Data.BMS.Temp[i].ToString() + ",";		//single temp sensor temp
            }

            for (int i = 0; i < Deal_Data.BMS.cell_num; i++)
            {
                SaveDataString += Deal_Data.BMS.Volt[i].ToString() + ",";		//single cell voltage
            }


            // Extension bytes are joined into one field with two hex digits each: {0x0A, 0xFF}
            // gives "0aff".
            for (int i = 0; i < Deal_Data.BMS.ext_buf_len; i++)
            {
                SaveDataString += Convert.ToString(Deal_Data.BMS.ext_buf[i], 16).PadLeft(2, '0');
            }

            SaveDataString += ",";
        }

        /* 保存数据到文件 */
        public static void Save_Monitor_Data(MainForm fm)
        {
            //创建文件夹

            string FileName;
            // Builds the folder SaveData\date\project under the start-up folder, so a new folder
            // starts each calendar day and for each project name. The file is named
            // serial_hardware_software plus _CN or _EN. Both the project name and the file name
            // pass through ToPathComponent first.
            string filepath;
            string CreateTime = DateTime.Now.ToString("yyyy-MM-dd");
            filepath = Application.StartupPath + "\\SaveData\\" + "\\" + CreateTime + "\\" + ToPathComponent(fm.tb_prj_name.Text) + "\\";
            if (!Directory.Exists(filepath))
            {
                Directory.CreateDirectory(filepath);
            }
            // Only the exact language code "zh-CN" selects the _CN suffix; every other language
            // uses _EN.
            if ("zh-CN" == MultiLanguage.getCurrentLanguage())
            {
                FileName = fm.text_sn.Text + "_" + fm.hardware_ver.Text + "_" + fm.soft_ver.Text + "_CN.xls";
            }
            else
            {
                FileName = fm.text_sn.Text + "_" + fm.hardware_ver.Text + "_" + fm.soft_ver.Text + "_EN.xls";
            }
            WriteRTInfoData(fm, filepath, ToPathComponent(FileName));
        }

        /// <summary>
        /// Replaces each character not allowed in a file name with '_': "A/B" becomes "A_B". Null
        /// or empty input is returned unchanged.
        /// </summary>
        private static string ToPathComponent(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            string result = sb.ToString();
            // A name made only of spaces and dots, such as "..", has its dots turned into '_',
            // giving "__", so it cannot refer to the current or parent folder.
            if (result.Trim(' ', '.').Length == 0)
                result = result.Replace('.', '_');
            return result;
        }

        /// <summary>
        /// Writes the comma-separated text to the file. A new file gets an info line pair (project,
        /// serial, hardware, software), the header and the first row; an existing file gets only
        /// the new row.
        /// </summary>
        public static void WriteRTInfoData(MainForm fm, string path, string FileName)  //保存文件
        {
            path = path + "\\" + FileName;
            if (!System.IO.File.Exists(path))  //文件不存在,创建
            {
                try
                {
                    // Encoding.UTF8 writes a byte-order mark at the start of the new file.
                    using (System.IO.StreamWriter swObj = new System.IO.StreamWriter(path, true, Encoding.UTF8))
                    {
                        swObj.Write("project name,sn,hardware version,software version");
                        swObj.Write("\r\n");
                        swObj.Write(fm.tb_prj_name.Text + "," + fm.text_sn.Text + "," + fm.hardware_ver.Text + "," + fm.soft_ver.Text);
                        swObj.Write("\r\n");

                        swObj.Write(SaveDataHeaderString);
                        swObj.Write("\r\n");
                        swObj.Write(SaveDataString);
                        swObj.Write("\r\n");

                        swObj.Flush();
                        swObj.Close();
                    }
                }
                catch (Exception)
                {
                    // Any exception is swallowed after a status-bar message, so that row is lost
                    // and sampling carries on.
                    fm.StripStatus2.Text = rmResource.GetString("failed_to_save_data_" + MultiLanguage.getCurrentLanguage());
                }

            }
            else//存在，加入一行数据
            {
                try
                {
                    // Appending uses StreamWriter's default UTF-8 encoding, which adds no
                    // byte-order mark.
                    using (System.IO.StreamWriter swObj = new System.IO.StreamWriter(path, true))
                    {
                        swObj.Write(SaveDataString);
                        swObj.Write("\r\n");
                        swObj.Flush();
                        swObj.Close();
                    }
                }
                catch (Exception)
                {
                    fm.StripStatus2.Text = rmResource.GetString("failed_to_save_data_" + MultiLanguage.getCurrentLanguage());
                }
            }
        }

        /// <summary>
        /// Logs a row only while the form's BTN_Sample flag is set; the row is built before the
        /// file path is chosen.
        /// </summary>
        public static void BMS_Save_Data(MainForm fm)
        {
            if (MainForm.BTN_Sample == true)
            {
                GetRTInfoString(fm);	//获取实时数据
                Save_Monitor_Data(fm);
            }
        }
        #endregion


        /// <summary>
        /// The frame ends in a two-byte CRC over all bytes before it. On a match, byte 0 selects
        /// the handler and payloads for 0x05 and 0x17 are read from offset 4.
        /// </summary>
        public static void BMS_Data_Analysis(MainForm tm, int rx_len, byte[] rx_buf)
        {
            byte command;
            UInt16 crcl;
            UInt16 cal_crc;
            // The received CRC is little-endian: the low byte is at rx_len-2 and the high byte at
            // rx_len-1, so ... 34 12 gives 0x1234.
            crcl = (ushort)((rx_buf[rx_len - 1] & 0xff) << 8 & 0xff00 | rx_buf[rx_len - 2]);

            cal_crc = (ushort)(usbuart.cal_crc16(rx_buf, rx_len - 2) & 0xffff);

            // Any frame with a valid CRC, including an unlisted command, clears the timeout flag
            // and shows normal status.
            if (crcl == cal_crc)
            {
                command = rx_buf[0];
                MainForm.timout_state = false;
                tm.StripStatus2.Text = rmResource.GetString("Communication_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("normal_" + MultiLanguage.getCurrentLanguage());
                switch (command)
                {
                    // These commands are accepted with no further action.
                    case 0x15:
                        break;
                    case 0x16:
                        break;
                    case Upgrade.write_ok:
                        break;

                    case Upgrade.erase_bms:
                        break;

                    case 0x93:
                        break;
                    // Order matters: the display step fills the hex status boxes that the save
                    // step copies into the log row.
                    case 0x05://解析数据
                        BMS_Decode_Data(4, rx_buf);
                        BMS_Info_DisPlay(tm);
                        BMS_Staus_DisPlay(tm);
                        BMS_Save_Data(tm);		//保存数据
                        break;

                    // Calibration, baud-rate and capacity replies use 0x1X for success and 0x9X
                    // for failure, each shown in a modal message box.
                    case 0x11://电流校准
                        MessageBox.Show(rmResource.GetString("Current_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;
                    case 0x91:
                        MessageBox.Show(rmResource.GetString("Current_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x10://电压校准
                        MessageBox.Show(rmResource.GetString("Voltage_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x90:
                        MessageBox.Show(rmResource.GetString("Voltage_calibration_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x12://波特率设置成功
                        MessageBox.Show(rmResource.GetString("Set_baud_rate_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x92://波特率设置失败
                        MessageBox.Show(rmResource.GetString("Set_baud_rate_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    // The fixed information is rendered before the success box appears.
                    case 0x17://获取固定信息
                        BMS_SYS_Data(tm, 4, rx_buf);
                        MessageBox.Show(rmResource.GetString("Read_information_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x13://sn设置成功
                        MessageBox.Show(rmResource.GetString("Set_SN_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x14://额定容量设置成功
                        MessageBox.Show(rmResource.GetString("Set_rated_capacity_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("successful_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    case 0x94://额定容量设置失败
                        MessageBox.Show(rmResource.GetString("Set_rated_capacity_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("failed_" + MultiLanguage.getCurrentLanguage()));
                        break;

                    // Upgrade progress replies are passed to the Upgrade handlers along with the
                    // form.
                    case Upgrade.reseting:
                        //接受复位命令
                        Upgrade.Accept_Reset(tm);
                        break;
                    case Upgrade.reset_ok:
                        //接受复位OK命令
                        Upgrade.Accept_ResetOK(tm);
                        break;
                    case Upgrade.erase:
                        //擦除拷贝区flash
                        Upgrade.Erase_CopyFlash(tm);
                        break;

                    case Upgrade.write_error:
                        //写flash失败
                        Upgrade.Write_Failure(tm);
                        break;

                    case Upgrade.write_complete:
                        //拷贝到程序存储区完成
                        Upgrade.Copy_Complete(tm);
                        break;
                    case Upgrade.start_newapp:
                        //升级完成
                        Upgrade.Upgrade_Complete(tm);
                        break;

                }

            }
            else
            {
                // On a CRC mismatch, nothing is decoded and the timeout flag is left as it was.
                tm.StripStatus2.Text = rmResource.GetString("Communication_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("verification_failed_" + MultiLanguage.getCurrentLanguage());
            }
        }


    }
}
