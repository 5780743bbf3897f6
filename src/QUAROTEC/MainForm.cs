/*
 * Main window of the battery-management tool, serving three links to the board: a serial port,
 * WiFi over UDP and a CAN adapter. Most buttons only raise one of the static request flags below
 * and return. The serial link's timer task turns BTN_ReadSYS into a request on a later tick. PWM,
 * gimbal and upgrade buttons instead call the link code at once. The reply timeout is shared
 * static state: usbuart.Uart_Send arms it and each serial or UDP timer tick counts it. Texts come
 * from the ELLARA resources by key plus language code, and change at run time through
 * switch_language.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace QUAROTEC
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Keys are the text name, an underscore and the language code, so "No_" with "en-001"
        /// looks up "No_en-001"; a key missing for a language gives no text for that language.
        /// </summary>
        static ResourceManager rmResource = new ResourceManager("ELLARA.Properties.Resources", typeof(ELLARA.Properties.Resources).Assembly);

        public static bool CAN_Open = false;
        public static bool Connect_EQU = false;
        public static bool Search_EQU = false;
        /// <summary>
        /// BTN_Sample is a switch that usbuart.Uart_Sample toggles on and off. The BTN_ flags after
        /// it are one-shot requests raised by the click handlers below.
        /// </summary>
        public static bool BTN_Sample = false;
        public static bool BTN_Volt = false;
        public static bool BTN_Current = false;
        public static bool BTN_SetCap = false;
        public static bool BTN_SetRCap = false;
        /// <summary>
        /// Uart_Timer_Task clears this flag when it sends the 0x17 request, but only once the
        /// sample period has run out.
        /// </summary>
        public static bool BTN_ReadSYS = false;
        public static bool BTN_SetSN = false;
        public static bool BTN_Set_XLMK = false;
        public static bool BTN_Set_Bms_Addr = false;
        public static bool BTN_Set_Inv_Type = false;
        public static bool BTN_Set_Display_Type = false;
        public static bool BTN_Set_Inv_485_Type = false;
        public static bool BTN_Set_Inv_Param = false;
        /// <summary>
        /// Uart_Send sets timout_state, com_timout = 5 and timout_count = 0 together;
        /// reply_timeout_tick counts only while timout_state is set.
        /// </summary>
        public static bool timout_state = false;
        public static int com_timout = 5;
        public static int timout_count = 0;
        /// <summary>
        /// samp_count counts timer ticks and samp_timout is the sample period in ticks. A TimeSet
        /// of 1000 gives 1000 / 100 = 10. Both start at 0, so the first due request goes out on the
        /// first tick, because 0 &gt;= 0.
        /// </summary>
        public static int samp_count = 0;
        public static int samp_timout = 0;

        public MainForm()
        {
            // The neutral resources are English; another saved language is applied before the
            // controls read their texts.
            if (MultiLanguage.getCurrentLanguage() != "en-001")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(MultiLanguage.getCurrentLanguage());
            }
            InitializeComponent();
            // Twenty-two rows give load_list_text a row for each text grid_row0 to grid_row21; its
            // loop follows Rows.Count, so changing this count changes which keys it reads.
            dataGridView.Rows.Add(22);
            // The port list is filled once, here at construction.
            cbb_uart_port.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            // The last baud rate in the list is the default choice.
            cbb_uart_baud.SelectedIndex = cbb_uart_baud.Items.Count - 1;
        }

        /// <summary>
        /// Asks for a system-info read, which the next timer tick of the open link sends.
        /// </summary>
        public static void read_sys_info()
        {
            BTN_ReadSYS = true;
        }

        /// <summary>
        /// Receive thread started by wifi_udp.StartReceive: every datagram on Service_Port is
        /// handed to wifi_udp.udp_server_deal on the UI thread.
        /// </summary>
        public void ReceiveMessage(object obj)
        {
            // The client is kept in wifi_udp.receiveUdpClient rather than a local, so code outside
            // this thread can reach it. When Receive fails with a socket error or a disposed
            // client, the catches below return and the thread ends.
            wifi_udp.receiveUdpClient = new UdpClient(new IPEndPoint(IPAddress.Any, wifi_udp.Service_Port));
            // Receive overwrites remote with each datagram's sender; the value is not used after
            // that.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try
                {
                    data = wifi_udp.receiveUdpClient.Receive(ref remote);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                // data is declared inside the loop and Receive returns a new array each time, so
                // every queued delegate keeps its own datagram. BeginInvoke does not wait, so this
                // thread goes straight back to Receive while udp_server_deal runs on the UI
                // thread.
                BeginInvoke((MethodInvoker)delegate { wifi_udp.udp_server_deal(this, data.Length, data); });
            }
        }

        /// <summary>
        /// Texts that LoadLanguage does not reach, in the current language: the device list's
        /// headers, the limiter choices and column 0 of the grid, whose rows 0..15 hold the cells
        /// and 16..19 the temperatures of a sampled board, and rows 0..21 the values of the packs
        /// that the CAN monitor shows.
        /// </summary>
        void load_list_text()
        {
            // The grid row names come from the form's own localized resources for the current UI
            // culture, not from the ELLARA resource set used by the other lines here.
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            for (int i = 0; i < dataGridView.Rows.Count; i++)
            {
                dataGridView.Rows[i].Cells[0].Value = resources.GetString("grid_row" + i);
            }
            wifi_list.Columns[0].Text = rmResource.GetString("No_" + MultiLanguage.getCurrentLanguage());
            wifi_list.Columns[1].Text = rmResource.GetString("Type_" + MultiLanguage.getCurrentLanguage());
            wifi_list.Columns[2].Text = rmResource.GetString("Device_Address_" + MultiLanguage.getCurrentLanguage());
            wifi_list.Columns[3].Text = rmResource.GetString("Device_SN_" + MultiLanguage.getCurrentLanguage());
            // Clearing the items resets the selection to -1, so the index is kept and set again.
            // The two items go back in the same order, 0 closed and 1 open, and an index of -1
            // stays -1.
            int index = box_xlmk.SelectedIndex;
            box_xlmk.Items.Clear();
            box_xlmk.Items.Add(rmResource.GetString("Close_Limiter_" + MultiLanguage.getCurrentLanguage()));
            box_xlmk.Items.Add(rmResource.GetString("Open_Limiter_" + MultiLanguage.getCurrentLanguage()));
            box_xlmk.SelectedIndex = index;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The texts are filled on Load, after the constructor has set the culture and built
            // the controls; the CAN adapter is set up after that.
            load_list_text();
            usbcan.usbcan_init(this);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the form stops UDP reception through wifi_udp.
            wifi_udp.StopReceive();
        }

        /// <summary>
        /// Counts the ticks of a request's reply timeout; at com_timout ticks without a reply the
        /// status strip says so.
        /// </summary>
        void reply_timeout_tick()
        {
            // Uart_Send zeroes the count inside the tick's link task, and the call after that task
            // adds 1 in the same tick. So with com_timout 5 the timeout shows four ticks after the
            // send, unless timout_state is cleared first.
            if (timout_state)
            {
                timout_count++;
                if (timout_count >= com_timout)
                {
                    // Clearing the state writes the timeout text once and stops counting until the
                    // next send arms it again.
                    timout_state = false;
                    StripStatus2.Text = rmResource.GetString("Communication_Status_" + MultiLanguage.getCurrentLanguage()) + rmResource.GetString("Communication_timeout_" + MultiLanguage.getCurrentLanguage());
                }
            }
        }

        private void udp_timer_Tick(object sender, EventArgs e)
        {
            wifi_udp.wifi_timer_task(this);
            // The link task runs first, so a request sent in this tick is already counted once.
            reply_timeout_tick();
        }

        private void uart_timer_Tick(object sender, EventArgs e)
        {
            usbuart.Uart_Timer_Task(this);
            reply_timeout_tick();
        }

        private void can_timer_Tick(object sender, EventArgs e)
        {
            // CAN ticks do not count the reply timeout.
            usbcan.VCI_CAN_Task(this);
        }

        private void btn_search_Click(object sender, EventArgs e)
        {
            wifi_udp.click_udp_monitor(this);
        }

        private void wifi_list_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when the selection is cleared; the count is then 0 and the text
            // boxes keep the last device.
            if (wifi_list.SelectedItems.Count > 0)
            {
                // Subitems 1 to 3 line up with the Type, Device_Address and Device_SN columns that
                // load_list_text names.
                ListViewItem item = wifi_list.SelectedItems[0];
                txt_equtype.Text = item.SubItems[1].Text;
                txt_equip.Text = item.SubItems[2].Text;
                txt_equsn.Text = item.SubItems[3].Text;
            }
        }

        private void btn_select_Click(object sender, EventArgs e)
        {
            wifi_udp.click_udp_connect(this);
        }

        private void btn_uart_open_Click(object sender, EventArgs e)
        {
            usbuart.Uart_Open(this);
        }

        private void btn_StartCAN_Click(object sender, EventArgs e)
        {
            usbcan.usbcan_start(this);
        }

        private void btn_samp_Click(object sender, EventArgs e)
        {
            usbuart.Uart_Sample(this);
        }

        private void btn_readsys_Click(object sender, EventArgs e)
        {
            read_sys_info();
        }

        private void btn_setname_Click(object sender, EventArgs e)
        {
            // This only enables the three set buttons and sends nothing itself.
            btn_setsn.Enabled = true;
            btn_setcap.Enabled = true;
            btn_set_rcap.Enabled = true;
        }

        private void btn_setsn_Click(object sender, EventArgs e)
        {
            // Like the handlers that follow, this only raises a flag; the request is built from
            // the flag elsewhere.
            BTN_SetSN = true;
        }

        private void btn_setcap_Click(object sender, EventArgs e)
        {
            BTN_SetCap = true;
        }

        private void btn_set_rcap_Click(object sender, EventArgs e)
        {
            BTN_SetRCap = true;
        }

        private void btn_volt_Click(object sender, EventArgs e)
        {
            BTN_Volt = true;
        }

        private void btn_current_Click(object sender, EventArgs e)
        {
            BTN_Current = true;
        }

        private void btn_xlmk_Click(object sender, EventArgs e)
        {
            BTN_Set_XLMK = true;
        }

        private void btn_set_bms_addr_Click(object sender, EventArgs e)
        {
            BTN_Set_Bms_Addr = true;
        }

        private void btn_set_inv_type_Click(object sender, EventArgs e)
        {
            BTN_Set_Inv_Type = true;
        }

        private void btn_set_inv_485_type_Click(object sender, EventArgs e)
        {
            BTN_Set_Inv_485_Type = true;
        }

        private void btn_set_display_type_Click(object sender, EventArgs e)
        {
            BTN_Set_Display_Type = true;
        }

        private void btn_set_inv_param_Click(object sender, EventArgs e)
        {
            BTN_Set_Inv_Param = true;
        }

        private void btn_set_pwm_Click(object sender, EventArgs e)
        {
            // Unlike the flag buttons, the PWM and gimbal buttons send at once through
            // Wifi_Send_BMS_Func, which gets the command's function.
            wifi_udp.Wifi_Send_BMS_Func(this, wifi_udp.udp_set_pwm);
        }

        private void btn_dj1_Click(object sender, EventArgs e)
        {
            wifi_udp.Wifi_Send_BMS_Func(this, wifi_udp.udp_ledc_offset);
        }

        private void btn_dj2_Click(object sender, EventArgs e)
        {
            wifi_udp.Wifi_Send_BMS_Func(this, wifi_udp.udp_ledc_max_left);
        }

        private void btn_dj3_Click(object sender, EventArgs e)
        {
            wifi_udp.Wifi_Send_BMS_Func(this, wifi_udp.udp_ledc_max_right);
        }

        private void open_hex_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = rmResource.GetString("file_filter_" + MultiLanguage.getCurrentLanguage());
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            // lines stays null when reading fails with an I/O or access error, so an unreadable
            // file and an empty one get the same message.
            string[] lines = null;
            try
            {
                lines = File.ReadAllLines(dialog.FileName);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (lines == null || lines.Length == 0)
            {
                MessageBox.Show(rmResource.GetString("file_path_error_" + MultiLanguage.getCurrentLanguage()));
                return;
            }
            // A failed pick returns before this line, so the previously loaded lines and the
            // upgrade button's state stay as they were.
            Upgrade.hex_lines = lines;
            txt_hex_path.Text = dialog.FileName;
            btn_updata.Enabled = true;
        }

        private void btn_updata_Click(object sender, EventArgs e)
        {
            Upgrade.Start_Updata(this);
        }

        void switch_language(string lang)
        {
            // The language is saved first so that getCurrentLanguage already returns the new code
            // inside LoadLanguage and load_list_text.
            MultiLanguage.SetDefaultLanguage(lang);
            MultiLanguage.LoadLanguage(this, typeof(MainForm));
            // This runs after LoadLanguage, which resets control texts, so the list, limiter and
            // grid texts end up in the new language.
            load_list_text();
        }

        private void menu_english_Click(object sender, EventArgs e)
        {
            // "en-001" is the code the constructor treats as the neutral language, which needs no
            // culture change.
            switch_language("en-001");
        }

        private void menu_chinese_Click(object sender, EventArgs e)
        {
            switch_language("zh-CN");
        }
    }
}
