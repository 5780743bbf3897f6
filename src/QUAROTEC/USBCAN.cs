/*
 * Talks to a USB-CAN adapter through the ControlCAN library and shows what battery packs report on
 * the bus. usbcan_init fills the selection boxes, and usbcan_start either opens, initialises and
 * starts the chosen channel and its 20 ms can_timer, or closes them again. VCI_CAN_Task, run while
 * CAN_Open is set, drains received frames through timer_rec_Tick into can_data_deal, which decodes
 * them into the shared CAN_BMS array. On every 100th call it sends frame 0x305 and copies CAN_BMS
 * into the form's grid. m_devtype, m_devind and m_canind, chosen when the channel opens, are used
 * by every later library call.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ELLARA.Properties;
using System.Resources;
using System.Reflection;

namespace QUAROTEC
{
    /// <summary>
    /// Buffers sized to match their SizeConst for marshalling. Init must be called first, because a
    /// struct's array fields start out null.
    /// </summary>
    public struct CHGDESIPANDPORT
    {
       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
       public byte[] szpwd;
       [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
       public byte[] szdesip;
       public int desport;

       public void Init()
       {
           this.szpwd = new byte[10];
           this.szdesip = new byte[20];
       }
    }
    /// <summary>
    /// One CAN frame as the adapter's library lays it out (24 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_CAN_OBJ
    {
        /// <summary>
        /// Frame identifier; CAN_Send sends it as a standard frame with ExternFlag 0.
        /// </summary>
        public uint ID;
        public uint TimeStamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;
        public byte ExternFlag;
        public byte DataLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved;
    }

    /// <summary>
    /// Acceptance filter and bit timing for VCI_InitCAN.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VCI_INIT_CONFIG
    {
        /// <summary>
        /// With every AccMask bit set, AccCode does not matter and every frame passes the
        /// acceptance filter.
        /// </summary>
        public uint AccCode;
        public uint AccMask;
        public uint Reserved;
        public byte Filter;
        /// <summary>
        /// Bit timing bytes; usbcan_start takes both from one can_baud entry.
        /// </summary>
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }

    /// <summary>
    /// What one pack reports on the bus, as can_data_deal decodes it.
    /// </summary>
    public struct CAN_INFO
    {
        public UInt16 Charge_Voltage;
        public Int16 Max_Charge_Current;
        public Int16 Max_Discharge_Current;
        public UInt16 Discharge_Voltage;
        public UInt16 RSOC;
        public UInt16 SOH;
        public UInt16 HSOC;
        public UInt16 Sum_Voltage;
        public Int16 Current;
        public Int16 Temp;
        public byte alarm1, alarm2, alarm3, alarm4;
        public byte warning1, warning2, warning3, warning4;
        public string name1;
        public UInt16 model;
        public UInt16 version;
        public string name2;
    }

    /// <summary>
    /// The USB-CAN adapter's library (ControlCAN). Each call returns 1 when done and 0 when it
    /// failed; VCI_GetReceiveNum and VCI_Receive return a frame count.
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// Device type codes passed as DeviceType to each library call; m_arrdevtype maps the combo
        /// box entries to them.
        /// </summary>
        public const uint VCI_USBCAN1 = 3;
        public const uint VCI_USBCAN2 = 4;
        public const uint VCI_USBCAN_E_U = 20;
        public const uint VCI_USBCAN_2E_U = 21;

        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_CloseDevice(uint DeviceType, uint DeviceInd);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_InitCAN(uint DeviceType, uint DeviceInd, uint CANInd, ref VCI_INIT_CONFIG pInitConfig);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_StartCAN(uint DeviceType, uint DeviceInd, uint CANInd);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_ResetCAN(uint DeviceType, uint DeviceInd, uint CANInd);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_GetReceiveNum(uint DeviceType, uint DeviceInd, uint CANInd);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_Receive(uint DeviceType, uint DeviceInd, uint CANInd, IntPtr pReceive, uint Len, int WaitTime);
        [DllImport("ControlCAN.dll")]
        public static extern uint VCI_Transmit(uint DeviceType, uint DeviceInd, uint CANInd, VCI_CAN_OBJ[] pSend, uint Len);
    }

    public class usbcan
    {
        static ResourceManager rmResource = new ResourceManager("ELLARA.Properties.Resources", Assembly.GetExecutingAssembly());
        private static uint m_devtype = Device.VCI_USBCAN2;
        /// <summary>
        /// Calls of VCI_CAN_Task since the last 0x305 frame; reset to 0 when the channel opens and
        /// after each send.
        /// </summary>
        public static uint can_count = 0;
        /// <summary>
        /// Upper bound on frames fetched by one VCI_Receive call, and the size of the unmanaged
        /// buffer behind it.
        /// </summary>
        private const uint max_frame = 50;
        public static uint m_devind = 0;
        public static uint m_canind = 0;

        public static VCI_CAN_OBJ[] m_recobj = new VCI_CAN_OBJ[max_frame];
        /// <summary>
        /// Maps each comboBox_devtype index to a device type code; 20 slots, of which usbcan_init
        /// fills four.
        /// </summary>
        public static uint[] m_arrdevtype = new uint[20];

        /// <summary>
        /// Each entry packs Timing0 in the high byte and Timing1 in the low byte. Example: 0x31C
        /// gives Timing0 0x03 and Timing1 0x1C. The array is indexed by comboBox_Baud, so its order
        /// must match that box's items.
        /// </summary>
        public static uint[] can_baud = {0x14,0x1C,0x11C,0x31C,0x41C,0x91C};

        /// <summary>
        /// Index 0 holds frames with the fixed 0x35x and 0x37x identifiers, and indexes 1 to 14
        /// hold the per-pack 0x7n_ frames. can_data_deal writes these entries and can_info_display
        /// reads them.
        /// </summary>
        public static CAN_INFO[] CAN_BMS = new CAN_INFO[15];

        public static void usbcan_init(MainForm fm)
        {
            fm.comboBox_DevIndex.SelectedIndex = 0;
            fm.comboBox_CANIndex.SelectedIndex = 0;

            // Index 1 selects the can_baud entry 0x1C, that is Timing0 0x00 and Timing1 0x1C.
            fm.comboBox_Baud.SelectedIndex = 1;
            fm.box_xlmk.SelectedIndex = 0;
            fm.cbb_bms_addr.SelectedIndex = 1;
            fm.cbb_inv_type.SelectedIndex = 0;
            fm.cbb_display_type.SelectedIndex = 0;
            fm.cbb_inv_485_type.SelectedIndex = 0;
            fm.TimeSet.SelectedIndex = 0;

            int ind = 0;
            fm.comboBox_devtype.Items.Clear();
            // Items.Add returns the new item's index, which keys m_arrdevtype, so the combo text
            // and the device code stay paired whatever the order.
            ind = fm.comboBox_devtype.Items.Add("VCI_USBCAN1(I+)");
            m_arrdevtype[ind] = Device.VCI_USBCAN1;
            ind = fm.comboBox_devtype.Items.Add("VCI_USBCAN2(II+)");
            m_arrdevtype[ind] = Device.VCI_USBCAN2;
            ind = fm.comboBox_devtype.Items.Add("VCI_USBCAN_E_U");
            m_arrdevtype[ind] = Device.VCI_USBCAN_E_U;
            ind = fm.comboBox_devtype.Items.Add("VCI_USBCAN_2E_U");
            m_arrdevtype[ind] = Device.VCI_USBCAN_2E_U;
            // Index 1 is VCI_USBCAN2, the same type m_devtype starts with.
            fm.comboBox_devtype.SelectedIndex = 1;
            fm.comboBox_devtype.MaxDropDownItems = fm.comboBox_devtype.Items.Count;
            fm.btn_StartCAN.Enabled = true;
            fm.btn_StartCAN.Text = rmResource.GetString("Start_CAN_" + MultiLanguage.getCurrentLanguage());
        }

        /// <summary>
        /// Toggles the channel. When it is open, this stops the timer, then resets and closes the
        /// device and unlocks the settings. When it is closed, it opens, initialises and starts the
        /// selected channel and locks the settings and the UART and search buttons until the next
        /// stop.
        /// </summary>
        public static void usbcan_start(MainForm fm)
        {
            if (MainForm.CAN_Open)
            {
                // The timer is stopped before the device is reset and closed, so no tick runs a
                // receive while the channel shuts down.
                fm.can_timer.Stop();
                fm.can_timer.Enabled = false;
                Device.VCI_ResetCAN(m_devtype, m_devind, m_canind);
                Device.VCI_CloseDevice(m_devtype, m_devind);
                MainForm.CAN_Open = false;
                fm.btn_StartCAN.Text = rmResource.GetString("Start_CAN_" + MultiLanguage.getCurrentLanguage());
                fm.comboBox_devtype.Enabled = true;
                fm.comboBox_DevIndex.Enabled = true;
                fm.comboBox_CANIndex.Enabled = true;
                fm.comboBox_Baud.Enabled = true;
                fm.btn_uart_open.Enabled = true;
                fm.btn_search.Enabled = true;
            }
            else
            {
                // These selections stay in the static fields and are used by every later receive,
                // send and close call.
                m_devtype = m_arrdevtype[fm.comboBox_devtype.SelectedIndex];
                m_devind = (uint)fm.comboBox_DevIndex.SelectedIndex;
                m_canind = (uint)fm.comboBox_CANIndex.SelectedIndex;
                // Any failure below closes what was opened, returns early and leaves CAN_Open
                // false, so the next click tries to open the adapter again.
                if (Device.VCI_OpenDevice(m_devtype, m_devind, 0) == 0)
                {
                    MessageBox.Show(rmResource.GetString("Failed_to_open_the_device_" + MultiLanguage.getCurrentLanguage()),
                                    rmResource.GetString("error_" + MultiLanguage.getCurrentLanguage()), MessageBoxButtons.OK,
                                                         MessageBoxIcon.Exclamation);
                    return;
                }
                VCI_INIT_CONFIG config = new VCI_INIT_CONFIG();
                // Example: baud index 1 gives 0x1C, so Timing0 is 0x00 and Timing1 is 0x1C.
                uint baudrate = can_baud[fm.comboBox_Baud.SelectedIndex];
                config.AccCode = 0x00000000;
                config.AccMask = 0xFFFFFFFF;
                config.Timing0 = (byte)(baudrate >> 8);
                config.Timing1 = (byte)(baudrate);
                config.Filter = 1;
                config.Mode = 0;
                // 初始化参数，严格参照二次开发函数库说明书。
                if (Device.VCI_InitCAN(m_devtype, m_devind, m_canind, ref config) != 1)
                {
                    MessageBox.Show(rmResource.GetString("CAN_init_failed_" + MultiLanguage.getCurrentLanguage()), 
                                    rmResource.GetString("error_" + MultiLanguage.getCurrentLanguage()),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation);
                    Device.VCI_CloseDevice(m_devtype, m_devind);
                    return;
                }
                if (Device.VCI_StartCAN(m_devtype, m_devind, m_canind) != 1)
                {
                    MessageBox.Show(rmResource.GetString("CAN_start_failed_" + MultiLanguage.getCurrentLanguage()),
                                    rmResource.GetString("error_" + MultiLanguage.getCurrentLanguage()),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation);
                    Device.VCI_CloseDevice(m_devtype, m_devind);
                    return;
                }

                MainForm.CAN_Open = true;
                fm.btn_StartCAN.Text = rmResource.GetString("Stop_CAN_" + MultiLanguage.getCurrentLanguage());
                // Polls every 20 ms; can_count starts at 0, so the first 0x305 frame goes out
                // after 100 ticks.
                fm.can_timer.Enabled = true;             
                fm.can_timer.Interval = 20;  
                fm.can_timer.Start();
                can_count = 0;
                fm.comboBox_devtype.Enabled = false;
                fm.comboBox_DevIndex.Enabled = false;
                fm.comboBox_CANIndex.Enabled = false;
                fm.comboBox_Baud.Enabled = false;
                fm.btn_uart_open.Enabled = false;
                fm.btn_search.Enabled = false;
            }
        }
        /// <summary>
        /// Decodes one received frame into CAN_BMS. Each quantity has a fixed identifier that fills
        /// entry 0 and a per-pack form, where (rx_id &amp; 0x70F) picks the quantity and bits 4 to
        /// 7 pick the pack index. Example: 0x725 masks to 0x705, so its bytes go to
        /// CAN_BMS[2].RSOC, SOH and HSOC. Words are little-endian: bytes 0x2C, 0x02 give 0x022C =
        /// 556. All 8 data bytes are read, so rx_buf needs at least 8 bytes.
        /// </summary>
        public static void can_data_deal(uint rx_id, byte[] rx_buf, byte len)
        {
            byte index;
            int temp_num;
            byte[] temp_arr = new byte[8];
            // A 0x7n_ frame whose pack nibble is 15 has no slot in the 15-entry array and is
            // dropped. Example: 0x7F1 has nibble 15, which is not below 15.
            if ((rx_id & 0x700) == 0x700 && ((rx_id >> 4) & 0x0f) >= CAN_BMS.Length)
            {
                return;
            }
            if (rx_id == 0x0351)                // BMS充放电限制信息1
            {
                temp_num = rx_buf[1];
                CAN_BMS[0].Charge_Voltage = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                // The Int16 cast wraps in the default unchecked context, so bytes 0xFF, 0xFF give
                // -1 for a signed current.
                CAN_BMS[0].Max_Charge_Current = (Int16)(temp_num * 256 + rx_buf[2]);
                temp_num = rx_buf[5];
                CAN_BMS[0].Max_Discharge_Current = (Int16)(temp_num * 256 + rx_buf[4]);
                temp_num = rx_buf[7];
                CAN_BMS[0].Discharge_Voltage = (UInt16)(temp_num * 256 + rx_buf[6]);
            }
            else if((rx_id & 0x70F) == 0x701)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                temp_num = rx_buf[1];
                CAN_BMS[index].Charge_Voltage = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                CAN_BMS[index].Max_Charge_Current = (Int16)(temp_num * 256 + rx_buf[2]);
                temp_num = rx_buf[5];
                CAN_BMS[index].Max_Discharge_Current = (Int16)(temp_num * 256 + rx_buf[4]);
                temp_num = rx_buf[7];
                CAN_BMS[index].Discharge_Voltage = (UInt16)(temp_num * 256 + rx_buf[6]);
            }
            if (rx_id == 0x355)                 // BMS状态信息1
            {
                temp_num = rx_buf[1];
                CAN_BMS[0].RSOC = (UInt16)(temp_num * 256 + rx_buf[0]);         // 当前剩余容量
                temp_num = rx_buf[3];
                CAN_BMS[0].SOH = (UInt16)(temp_num * 256 + rx_buf[2]);          // SOH
                temp_num = rx_buf[5];
                CAN_BMS[0].HSOC = (UInt16)(temp_num * 256 + rx_buf[4]);         // 当前满充容量

            }
            else if ((rx_id & 0x70F) == 0x705)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                temp_num = rx_buf[1];
                CAN_BMS[index].RSOC = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                CAN_BMS[index].SOH = (UInt16)(temp_num * 256 + rx_buf[2]);
                temp_num = rx_buf[5];
                CAN_BMS[index].HSOC = (UInt16)(temp_num * 256 + rx_buf[4]);
            }
            if (rx_id == 0x356)                 // BMS状态信息2
            {
                temp_num = rx_buf[1];
                CAN_BMS[0].Sum_Voltage = (UInt16)(temp_num * 256 + rx_buf[0]);  // 总电压
                temp_num = rx_buf[3];
                CAN_BMS[0].Current = (Int16)(temp_num * 256 + rx_buf[2]);       // 总电流
                temp_num = rx_buf[5];
                CAN_BMS[0].Temp = (Int16)(temp_num * 256 + rx_buf[4]);          // 平均温度
            }
            else if ((rx_id & 0x70F) == 0x706)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                temp_num = rx_buf[1];
                CAN_BMS[index].Sum_Voltage = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                CAN_BMS[index].Current = (Int16)(temp_num * 256 + rx_buf[2]);
                temp_num = rx_buf[5];
                CAN_BMS[index].Temp = (Int16)(temp_num * 256 + rx_buf[4]);
            }

            if (rx_id == 0x35A)                 // BMS报警和保护标志
            {
                CAN_BMS[0].alarm1 = rx_buf[0];
                CAN_BMS[0].alarm2 = rx_buf[1];
                CAN_BMS[0].alarm3 = rx_buf[2];
                CAN_BMS[0].alarm4 = rx_buf[3];
                CAN_BMS[0].warning1 = rx_buf[4];
                CAN_BMS[0].warning2 = rx_buf[5];
                CAN_BMS[0].warning3 = rx_buf[6];
                CAN_BMS[0].warning4 = rx_buf[7];
            }

            else if ((rx_id & 0x70F) == 0x70A)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                CAN_BMS[index].alarm1 = rx_buf[0];
                CAN_BMS[index].alarm2 = rx_buf[1];
                CAN_BMS[index].alarm3 = rx_buf[2];
                CAN_BMS[index].alarm4 = rx_buf[3];
                CAN_BMS[index].warning1 = rx_buf[4];
                CAN_BMS[index].warning2 = rx_buf[5];
                CAN_BMS[index].warning3 = rx_buf[6];
                CAN_BMS[index].warning4 = rx_buf[7];
            }

            // The 8 bytes are decoded as ASCII with any zero bytes kept, so a shorter name carries
            // trailing '\0' characters, which the exact "BMS-A001" match in can_info_display does
            // not allow.
            if (rx_id == 0x35E)                 // BMS厂商名称
            {
                CAN_BMS[0].name1 = "";
                for(temp_num = 0;temp_num < 8;temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[0].name1 = System.Text.Encoding.ASCII.GetString(temp_arr);
            }
            else if ((rx_id & 0x70F) == 0x70E)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                CAN_BMS[index].name1 = "";
                for (temp_num = 0; temp_num < 8; temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[index].name1 = System.Text.Encoding.ASCII.GetString(temp_arr);
            }
            if (rx_id == 0x35F)                 // BMS厂家版本
            {
                temp_num = rx_buf[1];
                CAN_BMS[0].model = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                CAN_BMS[0].version = (UInt16)(temp_num * 256 + rx_buf[2]);
            }
            else if ((rx_id & 0x70F) == 0x70F)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                temp_num = rx_buf[1];
                CAN_BMS[index].model = (UInt16)(temp_num * 256 + rx_buf[0]);
                temp_num = rx_buf[3];
                CAN_BMS[index].version = (UInt16)(temp_num * 256 + rx_buf[2]);
            }

            // 0x370 replaces name2 and 0x371 appends to it, so the 16-character name is whole only
            // when 0x370 arrives before 0x371; each further 0x371 appends again.
            if (rx_id == 0x370)                 // BMS厂家名称
            {
                CAN_BMS[0].name2 = "";
                for (temp_num = 0; temp_num < 8; temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[0].name2 = System.Text.Encoding.ASCII.GetString(temp_arr);

            }
            else if ((rx_id & 0x70F) == 0x708)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                CAN_BMS[index].name2 = "";
                for (temp_num = 0; temp_num < 8; temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[index].name2 = System.Text.Encoding.ASCII.GetString(temp_arr);
            }
            if (rx_id == 0x371)                 // BMS厂家名称
            {
                for (temp_num = 0; temp_num < 8; temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[0].name2 += System.Text.Encoding.ASCII.GetString(temp_arr);
            }
            else  if ((rx_id & 0x70F) == 0x709)
            {
                index = (byte)((rx_id >> 4) & 0x0f);
                for (temp_num = 0; temp_num < 8; temp_num++)
                {
                    temp_arr[temp_num] = rx_buf[temp_num];
                }
                CAN_BMS[index].name2 += System.Text.Encoding.ASCII.GetString(temp_arr);
            }
        }

        /// <summary>
        /// Fills grid columns 1 to 8 from CAN_BMS[0] to CAN_BMS[7], but only for entries whose
        /// name1 is exactly "BMS-A001"; other columns keep whatever they showed before. The grid
        /// needs at least 22 rows and 9 columns.
        /// </summary>
        public static void can_info_display(MainForm fm)
        {
            byte k;     
            for (k=0;k<8;k++)
            {
                if(CAN_BMS[k].name1 == "BMS-A001")
                {
                    // Voltages and currents are in tenths: a Charge_Voltage of 556 shows as 55.6V.
                    fm.dataGridView.Rows[0].Cells[k+1].Value = (CAN_BMS[k].Charge_Voltage / 10.0f).ToString() + "V";
                    fm.dataGridView.Rows[1].Cells[k+1].Value = (CAN_BMS[k].Max_Charge_Current / 10.0f).ToString() + "A";
                    fm.dataGridView.Rows[2].Cells[k+1].Value = (CAN_BMS[k].Max_Discharge_Current / 10.0f).ToString() + "A";
                    fm.dataGridView.Rows[3].Cells[k+1].Value = (CAN_BMS[k].Discharge_Voltage / 10.0f).ToString() + "V";

                    fm.dataGridView.Rows[4].Cells[k+1].Value = (CAN_BMS[k].RSOC).ToString() + "%";
                    fm.dataGridView.Rows[5].Cells[k+1].Value = (CAN_BMS[k].SOH).ToString() + "%";
                    // HSOC and Sum_Voltage are in hundredths: a Sum_Voltage of 5320 shows as
                    // 53.2V.
                    fm.dataGridView.Rows[6].Cells[k+1].Value = (CAN_BMS[k].HSOC / 100.0f).ToString() + "%";

                    fm.dataGridView.Rows[7].Cells[k+1].Value = (CAN_BMS[k].Sum_Voltage / 100.0f).ToString() + "V";
                    fm.dataGridView.Rows[8].Cells[k+1].Value = (CAN_BMS[k].Current / 10.0f).ToString() + "A";
                    fm.dataGridView.Rows[9].Cells[k+1].Value = (CAN_BMS[k].Temp / 10.0f).ToString() + "℃";
                    // Alarm and warning bytes show in lower-case hex without padding: 0x05 shows
                    // as 5 and 0xA0 as a0.
                    fm.dataGridView.Rows[10].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].alarm1, 16);
                    fm.dataGridView.Rows[11].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].alarm2, 16);
                    fm.dataGridView.Rows[12].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].alarm3, 16);
                    fm.dataGridView.Rows[13].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].alarm4, 16);
                    fm.dataGridView.Rows[14].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].warning1, 16);
                    fm.dataGridView.Rows[15].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].warning2, 16);
                    fm.dataGridView.Rows[16].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].warning3, 16);
                    fm.dataGridView.Rows[17].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].warning4, 16);
                    fm.dataGridView.Rows[18].Cells[k + 1].Value = CAN_BMS[k].name1;
                    fm.dataGridView.Rows[19].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].model, 16);
                    fm.dataGridView.Rows[20].Cells[k + 1].Value = Convert.ToString(CAN_BMS[k].version, 16);
                    fm.dataGridView.Rows[21].Cells[k + 1].Value = CAN_BMS[k].name2;
                }
            }
        }
        /// <summary>
        /// Reads whatever frames are waiting and passes each to can_data_deal.
        /// </summary>
        public static void timer_rec_Tick()
        {
            uint res = 0;
            uint i = 0;
            res = Device.VCI_GetReceiveNum(m_devtype, m_devind, m_canind);
            // Returns before allocating when nothing is waiting, so an idle bus costs one library
            // call per tick.
            if (res == 0)
            {
                return;
            }

            // Room for max_frame frames of 24 bytes each, 1200 bytes, freed again at the end of
            // this call.
            IntPtr pt = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(Marshal.SizeOf(typeof(VCI_CAN_OBJ)) * max_frame));//分配足够的指针大小空间

            // The return value is the number of frames actually copied, at most max_frame, and
            // bounds the loop below.
            res = Device.VCI_Receive(m_devtype, m_devind, m_canind, pt, max_frame, 100);//调用接收函数
            for (i = 0; i < res; i++)
            {
                // The pointer arithmetic goes through Int64, so it holds for 32-bit and 64-bit
                // processes alike.
                VCI_CAN_OBJ obj = (VCI_CAN_OBJ)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)((Int64)pt + i * Marshal.SizeOf(typeof(VCI_CAN_OBJ))), typeof(VCI_CAN_OBJ));//将pt指针转换成结构体类

                // Each frame is unpacked at offset i times the frame size. Example: the third
                // frame, i = 2, starts 48 bytes into the buffer.
                can_data_deal(obj.ID, obj.Data, obj.DataLen);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pt);//释放指针空间
        }
        /// <summary>
        /// Sends one standard data frame with the given identifier when the channel is open, and
        /// returns silently when it is closed. tx_buf must be 8 bytes long to match the marshalled
        /// Data field. Every failed send opens a message box.
        /// </summary>
        public static void CAN_Send(uint tx_id,byte[] tx_buf,byte len)
        {
            if(!MainForm.CAN_Open) return;
            VCI_CAN_OBJ[] send_obj = new VCI_CAN_OBJ[8];//VCI_CAN_OBJ数组
            send_obj[0].SendType = 0;
            send_obj[0].RemoteFlag = 0;
            send_obj[0].ExternFlag = 0;
            send_obj[0].ID = tx_id;
            send_obj[0].DataLen = len;
            send_obj[0].Data = tx_buf;
            // Len 1 sends only send_obj[0]; the other seven elements are not used.
            if(Device.VCI_Transmit(m_devtype, m_devind, m_canind, send_obj, 1) == 0)
            {
                MessageBox.Show(rmResource.GetString("Send_failed_" + MultiLanguage.getCurrentLanguage()), 
                                rmResource.GetString("error_" + MultiLanguage.getCurrentLanguage()), 
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Drains received frames on every call while the channel is open. On every 100th call it
        /// sends frame 0x305 and refreshes the grid, about every 2 s if it runs on each 20 ms
        /// can_timer tick. The grid is therefore updated only at that pace, however often frames
        /// arrive.
        /// </summary>
        public static void VCI_CAN_Task(MainForm fm)
        {
            if (MainForm.CAN_Open)
            {
                timer_rec_Tick();
                can_count++;
                if (can_count >= 100)
                {
                    byte[] tx_buf = new byte[8];
                    tx_buf[0] = 0x01;
                    tx_buf[1] = 0x00;
                    tx_buf[2] = 0x00;
                    tx_buf[3] = 0x00;
                    tx_buf[4] = 0x00;
                    tx_buf[5] = 0x00;
                    tx_buf[6] = 0x00;
                    tx_buf[7] = 0xFF;
                    CAN_Send(0x305, tx_buf, 8);
                    can_count = 0;
                    can_info_display(fm);
                }
            }
        }
    }
}
